/*
 * Time range given by a start CMTime plus a duration CMTime.
 */
namespace Avalonia.Media.AVFoundation.Interop.CoreMedia;

internal struct CMTimeRange
{
    public CMTime Start;
    public CMTime Duration;
}
