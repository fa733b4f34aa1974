using System.Runtime.CompilerServices;
using Avalonia.Controls.MediaPlayer.Abstractions;

namespace Avalonia.Controls.MediaPlayer;

internal static class AccelerateXpfInteropInitializer
{
    /// <summary>
    /// Runs when the module loads, so the factory is registered before any player is requested.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        // Each factory call creates a new player.
        AccelerateMediaPlayerRegistry.RegisterFactory(() => new XpfMediaPlayer());
    }
}
