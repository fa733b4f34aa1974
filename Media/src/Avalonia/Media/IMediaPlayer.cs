using System.ComponentModel;

namespace Avalonia.Media;

/// <summary>
/// Represents a media player that can play audio and video sources.
/// </summary>
internal interface IMediaPlayer : INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when the natural size of a video changes.
    /// </summary>
    event EventHandler<NaturalSizeChangedEventArgs>? NaturalSizeChanged;

    /// <summary>
    /// Null when no renderer is attached, which is typical for audio-only playback.
    /// </summary>
    MediaRenderer? Renderer { get; }

    /// <summary>
    /// Non-nullable; even when nothing is loaded, the player still exposes a source object.
    /// </summary>
    MediaSource Source { get; }

    /// <summary>
    /// Settable; writing a new value is how callers seek.
    /// </summary>
    TimeSpan Position { get; set; }

    /// <summary>
    /// Nullable, so a source whose length is not known can report no value rather than a misleading
    /// zero.
    /// </summary>
    TimeSpan? Duration { get; }

    bool IsSeekable { get; }

    bool IsBuffering { get; }

    /// <summary>
    /// Nullable, separate from IsBuffering, so a backend that cannot measure progress can still
    /// report that it is buffering.
    /// </summary>
    double? BufferProgress { get; }

    double Volume { get; set; }

    bool IsLoopingEnabled { get; set; }

    bool IsMuted { get; set; }

    bool HasVideo { get; }

    MediaStatistics Statistics { get; }

    Task PlayAsync();

    Task PauseAsync();

    Task PlayOrPauseAsync();

    /// <summary>
    /// Overload that switches to the given source before playing. A null argument is accepted by
    /// the signature.
    /// </summary>
    Task PlayAsync(MediaSource? source);

    Task StopAsync();

    Task StepPlayAsync();

    Task StepBackAsync();

    /// <summary>
    /// Every command returns a Task, so callers can await the backend finishing the command before
    /// issuing the next one.
    /// </summary>
    Task ResetAsync();
}
