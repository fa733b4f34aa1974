/*
 * Immutable value record describing prepared media: video presence, optional video size, optional
 * duration, and seekability.
 */
using Avalonia.Media.AVFoundation.Interop.CoreMedia;

namespace Avalonia.Media.AVFoundation;

internal readonly record struct AvFoundationPreparedInfo(
    bool HasVideo,
    Size? VideoSize,
    CMTime? Duration,
    bool IsSeekable);
