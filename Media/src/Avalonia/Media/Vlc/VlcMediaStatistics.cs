/*
 * Adapts a VLC media statistics object to the MediaStatistics base type. Each property reads the
 * wrapped object when it is called, keeping the wrapped field's type.
 */
using Avalonia.Media.Vlc.Managed;

namespace Avalonia.Media.Vlc;

internal class VlcMediaStatistics(MediaStats mediaStats) : MediaStatistics
{
    public override int ReadBytes => mediaStats.ReadBytes;

    public override float InputBitRate => mediaStats.InputBitRate;

    public override int DemuxReadBytes => mediaStats.DemuxReadBytes;

    public override float DemuxBitRate => mediaStats.DemuxBitRate;

    public override int DemuxCorrupted => mediaStats.DemuxCorrupted;

    public override int DemuxDiscontinuity => mediaStats.DemuxDiscontinuity;

    public override int DecodedVideo => mediaStats.DecodedVideo;

    public override int DecodedAudio => mediaStats.DecodedAudio;

    public override int DisplayedPictures => mediaStats.DisplayedPictures;

    public override int LostPictures => mediaStats.LostPictures;

    public override int PlayedAudioBuffers => mediaStats.PlayedAudioBuffers;

    public override int LostAudioBuffers => mediaStats.LostAudioBuffers;

    public override int SentPackets => mediaStats.SentPackets;

    public override int SentBytes => mediaStats.SentBytes;

    public override float SendBitRate => mediaStats.SendBitRate;

    /// <summary>
    /// Always null; none of the wrapped values is mapped to a frame rate.
    /// </summary>
    public override float? FramesPerSecond => null;
}
