using Avalonia.Media.Vlc.Managed;

namespace Avalonia.Media
{
    /// <summary>
    /// Represents configuration options for the VLC media player.
    /// </summary>
    /// <remarks>Use this record to specify options that affect how the VLC media player backend is initialized
    /// and behaves, such as logging verbosity or custom command-line arguments. Instances are typically used to
    /// configure or customize the player at startup.</remarks>
    public record VlcMediaPlayerOptions
    {
        /// <summary>
        /// Whether to explicitly specify a media player implementation to use.
        /// </summary>
        public bool ForceVlcBackend { get; init; }

        /// <summary>
        /// The debug log verbosity.
        /// </summary>
        public int LogVerbosity { get; init; }

        /// <summary>
        /// Includes command-line arguments or options that are manually specified.
        /// </summary>
        public string[]? AdditionalArgs { get; init; }
    }
}
