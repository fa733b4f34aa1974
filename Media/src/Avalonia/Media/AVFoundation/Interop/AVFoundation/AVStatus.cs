/*
 * Int-backed copies of AVFoundation's key-value, player item and player status codes, whose
 * numbers must match the native values.
 */
namespace Avalonia.Media.AVFoundation.Interop.AVFoundation;

internal enum AVKeyValueStatus
{
    Unknown = 0,
    Loading = 1,
    Loaded = 2,
    Failed = 3,
    Cancelled = 4
}

internal enum AVPlayerItemStatus
{
    Unknown = 0,
    ReadyToPlay = 1,
    Failed = 2
}

internal enum AVPlayerStatus
{
    Unknown = 0,
    ReadyToPlay = 1,
    Failed = 2
}
