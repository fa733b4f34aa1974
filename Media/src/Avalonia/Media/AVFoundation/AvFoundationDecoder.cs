/*
 * Plays one media source at a time through AVFoundation and hands its video frames to the owner,
 * sending native callbacks back through an owner-supplied marshalling delegate. SetSource builds
 * the player, the item and a BGRA video output, then completes the task from PrepareAsync once the
 * player is ready and some time range has loaded. After that, the owner calls PumpOnce repeatedly
 * to pull the current frame, either to a GPU callback or as rows copied into a bitmap rented from
 * a WriteableBitmapPool. Seeks are serialized: one native seek runs at a time, newer targets
 * replace the queued one, and playback pauses during the chain and resumes when it drains.
 * CleanupPlayerState tears down all per-source native objects and runs from both SetSource and
 * Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.AVFoundation.Interop;
using Avalonia.Media.AVFoundation.Interop.AVFoundation;
using Avalonia.Media.AVFoundation.Interop.CoreGraphics;
using Avalonia.Media.AVFoundation.Interop.CoreMedia;
using Avalonia.Media.AVFoundation.Interop.CoreVideo;
using Avalonia.Media.AVFoundation.Interop.Foundation;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Avalonia.Media.AVFoundation;

internal sealed unsafe class AvFoundationDecoder : IDisposable
{
    private static readonly NSString s_loadedTimeRangesObserverKey = AVPlayer.LoadedTimeRanges;
    private static readonly NSString s_statusObserverKey = AVPlayer.NotificationStatus;
    /// <summary>
    /// Static entry point wrapped into each seek completion block. The instance is recovered from
    /// the GCHandle stored as the block's state, so one pointer serves all decoders.
    /// </summary>
    private static readonly IntPtr s_onSeekCompleted =
        (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, byte, void>)&OnSeekCompletedNative;

    /// <summary>
    /// Native callbacks for playback end and seek completion go through this delegate before they
    /// touch any decoder state.
    /// </summary>
    private readonly Action<Action> _marshalToOwner;

    private bool _disposed;
    private AVPlayer? _player;
    private AVPlayerItem? _playerItem;
    private CustomAVPlayerItemVideoOutput? _videoOutput;
    private AVPlayerItemOutputPullDelegateProxy? _pullDelegate;
    private DispatchQueue? _delegateQueue;
    private DisposableCollection? _disposables;
    private IDisposable? _playbackEndedObserver;
    private WriteableBitmapPool? _writer;
    private Size? _writerSize;
    private Action<CVPixelBuffer, TimeSpan>? _onGpuFrame;
    /// <summary>
    /// Only read in SetSourceImpl, so it affects the next source. Nothing in this class resets it,
    /// while CleanupPlayerState does clear _onGpuFrame.
    /// </summary>
    private bool _requestIoSurface;

    private bool _playing;
    private bool _loop;

    /// <summary>
    /// Seek chain state: _seekInFlight is true while a native seek runs, _pendingSeek keeps only
    /// the latest target, and _wasPlayingBeforeSeek records whether to resume once the chain ends.
    /// </summary>
    private bool _seekInFlight;
    private CMTime? _pendingSeek;
    private bool _wasPlayingBeforeSeek;
    /// <summary>
    /// Allocated per source in SetSourceImpl and freed in CleanupPlayerState. It keeps this
    /// instance reachable as the block state.
    /// </summary>
    private GCHandle _seekCallbackHandle;

    private CMTime? _durationCmTime;
    private TimeSpan? _duration;

    private TaskCompletionSource<AvFoundationPreparedInfo>? _prepareTcs;

    private static readonly NSString s_playerItemDidPlayToEndTimeNotification = new NSString("AVPlayerItemDidPlayToEndTimeNotification");

    public AvFoundationDecoder(Action<Action> marshalToOwner)
    {
        _marshalToOwner = marshalToOwner ?? throw new ArgumentNullException(nameof(marshalToOwner));
    }

    public event Action? PlaybackEnded;
    public event Action? CompositionUpdateNeeded;

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        CleanupPlayerState();
        DisposeWriter();
    }

    public void SetLoopingEnabled(bool value) => _loop = value;

    public void SetVolume(double volume)
    {
        if (_player is { } p)
            p.Volume = (float)Math.Clamp(volume, 0.0, 1.0);
    }

    public void SetMuted(bool muted)
    {
        if (_player is { } p)
            p.Muted = muted;
    }

    /// <summary>
    /// A different pool disposes the old one first. Passing the same instance again only updates
    /// the rent size.
    /// </summary>
    public void SetFrameWriter(WriteableBitmapPool pool, Size? writableSize)
    {
        if (!ReferenceEquals(_writer, pool))
            DisposeWriter();

        _writer = pool;
        _writerSize = writableSize;
    }

    /// <summary>
    /// A non-null callback makes PumpOnce take the GPU path ahead of any writer and disposes the
    /// writer. Passing null later does not bring back a writer or clear the IOSurface request.
    /// </summary>
    public void SetGpuFrameCallback(Action<CVPixelBuffer, TimeSpan>? callback)
    {
        _onGpuFrame = callback;
        if (callback is not null)
        {
            _requestIoSurface = true;
            DisposeWriter();
        }
    }

    public void SetSource(Uri uri, double volume, bool muted, bool loop)
    {
        ArgumentNullException.ThrowIfNull(uri);
        SetSourceImpl(uri, volume, muted, loop);
    }

    /// <summary>
    /// Returns the same task for the current source. It throws before SetSource and after Dispose,
    /// and it is canceled if the source is replaced or the decoder disposed before preparation
    /// finishes.
    /// </summary>
    public Task<AvFoundationPreparedInfo> PrepareAsync()
    {
        if (_prepareTcs is null)
            throw new InvalidOperationException("Source is not set.");
        return _prepareTcs.Task;
    }

    public void Play()
    {
        if (_player is null)
            return;

        _playing = true;
        _player.Play();
    }

    public void Pause()
    {
        if (_player is null)
            return;

        _playing = false;
        _player.Pause();
    }

    /// <summary>
    /// Clearing the seek state first means that a seek completion still in flight reaches
    /// DrainPendingSeek with nothing queued and no resume flag. It only ends the chain and does not
    /// restart playback.
    /// </summary>
    public void StopAndReset()
    {
        if (_player is null)
            return;

        _playing = false;
        _seekInFlight = false;
        _pendingSeek = null;
        _wasPlayingBeforeSeek = false;

        _player.Pause();
        _player.Seek(CMTime.Zero);
    }

    /// <summary>
    /// Example: Seek(10s) starts a native seek at once; Seek(20s) and then Seek(30s) arrive while
    /// it runs, leaving only 30s queued. The completion issues 30s, and the next completion finds
    /// nothing queued and resumes.
    /// </summary>
    public void Seek(CMTime target)
    {
        if (_player is null)
            return;

        _pendingSeek = target;

        if (_seekInFlight)
            return;

        DrainPendingSeek();
    }

    /// <summary>
    /// Called both to start a chain and, through the marshalling delegate, as the continuation of
    /// every completed native seek.
    /// </summary>
    private void DrainPendingSeek()
    {
        if (_player is null)
            return;

        CMTime target;

        if (_pendingSeek is { } pending)
        {
            target = pending;
        }
        else
        {
            // Nothing is queued, so the chain ends here. Playback resumes only if it was paused by
            // the chain, and a redraw is requested.
            _seekInFlight = false;

            if (_wasPlayingBeforeSeek)
            {
                _wasPlayingBeforeSeek = false;
                _playing = true;
                _player.Play();
                _player.Rate = 1.0f;
            }

            RequestMediaDataChangeNotificationImpl();
            return;
        }

        _pendingSeek = null;
        _seekInFlight = true;

        // Only the first seek of a chain records and pauses. _playing stays true throughout, so
        // PumpResult still reports playing during the seek.
        if (_playing && !_wasPlayingBeforeSeek)
        {
            _wasPlayingBeforeSeek = true;
            _player.Pause();
        }

        // Zero tolerances before and after ask for an exact seek. The block carries the GCHandle
        // so the static callback can find this decoder.
        var block = BlockLiteral.GetBlockForFunctionPointer(
            s_onSeekCompleted,
            GCHandle.ToIntPtr(_seekCallbackHandle));
        _player.SeekWithCompletion(target, CMTime.Zero, CMTime.Zero, block);
        BlockLiteral.ReleaseBlock(block);
    }

    public void RequestMediaDataChangeNotification()
    {
        RequestMediaDataChangeNotificationImpl();
    }

    /// <summary>
    /// Maps the host clock to item time and presents the frame for that time if the output has a
    /// new one. It returns default when no source is set.
    /// </summary>
    public PumpResult PumpOnce()
    {
        if (_player is null || _videoOutput is null)
            return default;

        var itemTime = _videoOutput.GetItemTime(MachTime.GetAbsoluteTime().TotalSeconds);
        TimeSpan framePts = TimeSpan.FromSeconds(itemTime.Seconds);

        bool framePresented = false;
        var onGpuFrame = _onGpuFrame;
        if (onGpuFrame is not null)
        {
            if (_videoOutput.HasNewPixelBufferForItemTime(itemTime))
            {
                CMTime actualItemTime = default;
                var pixelBuffer = _videoOutput.CopyPixelBuffer(itemTime, ref actualItemTime);
                if (pixelBuffer is not null)
                {
                    // The copied frame's own item time, not the host clock. It becomes the
                    // reported PTS.
                    var hostTime = TimeSpan.FromSeconds(actualItemTime.Seconds);
                    onGpuFrame(pixelBuffer, hostTime);
                    framePresented = true;
                    framePts = hostTime;
                }
            }
        }
        else if (_writer is { } writer
                 && _writerSize is { } size
                 && _videoOutput.HasNewPixelBufferForItemTime(itemTime))
        {
            CMTime actualItemTime = default;
            // The CPU path disposes the pixel buffer after the copy, and the lease returns the
            // bitmap to the pool at the end of scope. The GPU path passes the buffer to the
            // callback without disposing it here.
            using var pixelBuffer = _videoOutput.CopyPixelBuffer(itemTime, ref actualItemTime);
            using var lease = writer.Rent(size, out var bitmap);
            using var lockedBitmap = bitmap.Lock();

            if (pixelBuffer is not null
                && pixelBuffer.Lock(CVPixelBufferLock.ReadOnly) == CVReturn.Success)
            {
                try
                {
                    var sourceAddress = pixelBuffer.BaseAddress;
                    var targetAddress = lockedBitmap.Address;

                    if (sourceAddress != IntPtr.Zero && targetAddress != IntPtr.Zero)
                    {
                        int sourceRowBytes = pixelBuffer.BytesPerRow;
                        int targetRowBytes = lockedBitmap.RowBytes;
                        // Both strides and heights may differ. Example: a source with 7744 row
                        // bytes and a target with 7680 copies 7680 bytes per row and advances the
                        // source by 7744 each time.
                        int rowCount = Math.Min(pixelBuffer.Height, lockedBitmap.Size.Height);

                        if (sourceRowBytes > 0 && targetRowBytes > 0 && rowCount > 0)
                        {
                            int bytesToCopyPerRow = Math.Min(sourceRowBytes, targetRowBytes);
                            byte* sourceRow = (byte*)sourceAddress.ToPointer();
                            byte* targetRow = (byte*)targetAddress.ToPointer();

                            for (int row = 0; row < rowCount; row++)
                            {
                                // The destination size is the full target stride, so the copy can
                                // never write past one bitmap row.
                                Buffer.MemoryCopy(
                                    sourceRow,
                                    targetRow,
                                    targetRowBytes,
                                    bytesToCopyPerRow);

                                sourceRow += sourceRowBytes;
                                targetRow += targetRowBytes;
                            }

                            framePresented = true;
                            framePts = TimeSpan.FromSeconds(actualItemTime.Seconds);
                        }
                    }
                }
                finally
                {
                    pixelBuffer.Unlock(CVPixelBufferLock.ReadOnly);
                }
            }
        }

        // When paused with no new frame, for instance after seeking while paused, this asks the
        // output to notify on the next media change. The pull delegate then raises
        // CompositionUpdateNeeded.
        if (!framePresented && !_playing)
            _videoOutput.RequestNotificationOfMediaDataChangeWithAdvanceInterval(0);

        // When no frame was presented, the PTS falls back to the item time requested from the
        // clock.
        return new PumpResult(framePts, framePresented, _playing, _duration is not null);
    }

    private void RequestMediaDataChangeNotificationImpl()
    {
        _videoOutput?.RequestNotificationOfMediaDataChangeWithAdvanceInterval(0);
        CompositionUpdateNeeded?.Invoke();
    }

    private void SetSourceImpl(Uri uri, double volume, bool muted, bool loop)
    {
        CleanupPlayerState();

        _loop = loop;
        _playing = false;

        // Continuations run asynchronously, so code awaiting PrepareAsync does not run inside the
        // observer callback that completes it.
        _prepareTcs = new TaskCompletionSource<AvFoundationPreparedInfo>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _disposables = new DisposableCollection();

        _player = new AVPlayer();
        _player.Volume = (float)Math.Clamp(volume, 0.0, 1.0);
        _player.Muted = muted;
        _disposables.Add(_player);

        // Both observers are registered before the item is attached so that status or buffering
        // changes are not missed. They call TryCompletePreparation directly, without marshalling.
        _disposables.Add(_player.AddObserver(
            s_loadedTimeRangesObserverKey,
            NSKeyValueObservingOptions.New,
            _ => TryCompletePreparation()));

        _disposables.Add(_player.AddObserver(
            s_statusObserverKey,
            NSKeyValueObservingOptions.New,
            _ => TryCompletePreparation()));

        // Request BGRA frames. With _requestIoSurface set, also request
        // IOSurface-backed, Metal-compatible pixel buffers.
        var attributes = new CVPixelBufferAttributes
        {
            PixelFormatType = CVPixelFormatType.CV32BGRA
        };
        if (_requestIoSurface)
        {
            // The empty dictionary under the IOSurface key requests IOSurface-backed buffers with
            // default properties.
            attributes.Dictionary.SetObject(
                NSDictionary.WithObjects([], [], 0u),
                CVPixelBuffer.IOSurfacePropertiesKey);
            attributes.Dictionary.SetObject(
                NSNumber.Yes,
                CVPixelBuffer.MetalCompatibilityKey);
        }

        _videoOutput = new CustomAVPlayerItemVideoOutput(attributes.Dictionary);
        _disposables.Add(_videoOutput);

        _pullDelegate = new AVPlayerItemOutputPullDelegateProxy(
            () => CompositionUpdateNeeded?.Invoke());
        _delegateQueue = DispatchQueue.Main;
        // The pull delegate's callback runs on the main dispatch queue and only raises
        // CompositionUpdateNeeded.
        _videoOutput.SetDelegate(_pullDelegate, _delegateQueue);

        // The escaped form, so a path with spaces still makes a valid URL.
        var url = new NSUrl(uri.AbsoluteUri);
        _playerItem = new AVPlayerItem(url);
        _disposables.Add(_playerItem);

        // The output is attached before the item becomes current, so frames are available as soon
        // as playback starts.
        _playerItem.AddOutput(_videoOutput);
        _player.ReplaceCurrentItemWithPlayerItem(_playerItem);

        AttachPlaybackEndObserver();

        // Covers the case where the player is already ready before any observer fires.
        TryCompletePreparation();

        if (_seekCallbackHandle.IsAllocated)
            _seekCallbackHandle.Free();
        _seekCallbackHandle = GCHandle.Alloc(this);
    }

    /// <summary>
    /// Completes the prepare task once, on the first call that finds failure, or readiness plus a
    /// loaded range. Earlier calls return and wait for the next observer notification.
    /// </summary>
    private void TryCompletePreparation()
    {
        if (_prepareTcs is null || _prepareTcs.Task.IsCompleted)
            return;

        if (_player is null)
        {
            _prepareTcs.TrySetException(
                new InvalidOperationException("AVPlayer is null during preparation."));
            return;
        }

        // Failure is checked before readiness. The item's error text is used when it can be read,
        // and the generic message otherwise.
        if (_player.Status == AVPlayerStatus.Failed || _playerItem?.Status == AVPlayerItemStatus.Failed)
        {
            string message = "Failed to load media.";
            try
            {
                var nsError = _playerItem?.Error;
                if (nsError is not null)
                    message = NSError.ToException(nsError.Handle).Message;
            }
            catch
            {
                // Best-effort message extraction; fall back to the generic message.
            }

            _prepareTcs.TrySetException(new InvalidOperationException(message));
            return;
        }

        if (_player.Status != AVPlayerStatus.ReadyToPlay)
            return;

        var item = _player.CurrentItem;
        if (item is null)
            return;

        if (!HasLoadedRanges(item))
            return;

        try
        {
            var info = PrepareInfoFromItem(item);

            _durationCmTime = info.Duration;
            // When the duration has no seconds value, _duration stays null, and PumpResult then
            // reports no known duration.
            _duration = info.Duration?.Seconds is { } seconds
                ? TimeSpan.FromSeconds(seconds)
                : null;

            _prepareTcs.TrySetResult(info);
        }
        catch (Exception ex)
        {
            _prepareTcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Returns true at the first loaded range with positive duration. An empty array gives false.
    /// </summary>
    private static bool HasLoadedRanges(AVPlayerItem item)
    {
        var ranges = item.LoadedTimeRanges;
        var count = ranges.Length;
        for (ulong i = 0; i < (ulong)count; i++)
        {
            NSValue.StoreValueAtAddress(ranges[i], out CMTimeRange range);
            if (range.Duration.Seconds > 0)
                return true;
        }

        return false;
    }

    private static AvFoundationPreparedInfo PrepareInfoFromItem(AVPlayerItem item)
    {
        bool hasVideo = false;
        var tracks = item.Asset.Tracks;
        var tracksCount = (ulong)tracks.Length;

        for (ulong i = 0; i < tracksCount; i++)
        {
            // Wraps the track without owning it. The loop stops at the first track whose media
            // type contains the substring.
            using var track = new AVAssetTrack(tracks[i], owns: false);
            hasVideo = track.MediaType?.Contains("vide") ?? false;
            if (hasVideo)
                break;
        }

        Size? presentationSize = null;
        if (hasVideo)
        {
            var ps = item.PresentationSize;
            presentationSize = new Size(ps.Width, ps.Height);
        }

        var durationCmTime = item.Asset.Duration;

        bool canSeek = false;
        var seekableRanges = item.SeekableTimeRanges;
        for (ulong i = 0; i < (ulong)seekableRanges.Length; i++)
        {
            NSValue.StoreValueAtAddress(seekableRanges[i], out CMTimeRange range);
            // Seeking is allowed when any seekable range has a non-zero duration.
            if ((canSeek = range.Duration.Seconds != 0))
                break;
        }

        return new AvFoundationPreparedInfo(hasVideo, presentationSize, durationCmTime, canSeek);
    }

    private void AttachPlaybackEndObserver()
    {
        _playbackEndedObserver?.Dispose();
        _playbackEndedObserver = null;

        if (_playerItem is null || _disposables is null)
            return;

        // Scoped to this item only. The handler marshals to the owner before OnPlaybackEnded
        // touches state.
        _playbackEndedObserver = NSNotificationCenter.DefaultCenter.AddObserver(
            s_playerItemDidPlayToEndTimeNotification,
            _playerItem,
            _ => _marshalToOwner.Invoke(OnPlaybackEnded));
        _disposables.Add(_playbackEndedObserver);
    }

    /// <summary>
    /// With looping on, it rewinds and plays without raising PlaybackEnded. Otherwise it pauses,
    /// rewinds to zero and raises the event.
    /// </summary>
    private void OnPlaybackEnded()
    {
        if (_player is null)
            return;

        if (_loop)
        {
            _player.Seek(CMTime.Zero);
            _player.Play();
            _playing = true;
            return;
        }

        _playing = false;
        _player.Pause();
        _player.Seek(CMTime.Zero);

        PlaybackEnded?.Invoke();
    }

    /// <summary>
    /// The finished flag is not read, so an interrupted seek continues the chain just like a
    /// completed one.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void OnSeekCompletedNative(IntPtr blockPtr, byte isFinished)
    {
        var state = BlockLiteral.TryGetBlockState(blockPtr);
        if (state == IntPtr.Zero)
            return;
        var handle = GCHandle.FromIntPtr(state);
        if (handle.Target is not AvFoundationDecoder decoder)
            return;
        decoder._marshalToOwner.Invoke(decoder.DrainPendingSeek);
    }

    /// <summary>
    /// Cancels any pending prepare task, detaches the output and item before disposing the
    /// collected native objects, and frees the seek handle. It also clears _onGpuFrame, so a GPU
    /// callback must be set again for the next source.
    /// </summary>
    private void CleanupPlayerState()
    {
        _seekInFlight = false;
        _pendingSeek = null;
        _wasPlayingBeforeSeek = false;

        var prepareTcs = _prepareTcs;
        if (prepareTcs is not null && !prepareTcs.Task.IsCompleted)
            prepareTcs.TrySetCanceled();

        try { _pullDelegate?.Dispose(); } catch { }
        _pullDelegate = null;
        _delegateQueue = null;

        _playbackEndedObserver?.Dispose();
        _playbackEndedObserver = null;

        if (_playerItem is { } item && _videoOutput is { } output)
        {
            try { item.RemoveOutput(output); } catch { }
        }

        // The current item is cleared on the player before the disposables collection releases the
        // player, item and output.
        _player?.ReplaceCurrentItemWithPlayerItem(null);

        _playerItem = null;
        _videoOutput = null;
        _disposables?.Dispose();
        _disposables = null;
        _player = null;

        if (_seekCallbackHandle.IsAllocated)
            _seekCallbackHandle.Free();

        _durationCmTime = null;
        _duration = null;
        _prepareTcs = null;

        _playing = false;
        _onGpuFrame = null;
    }

    /// <summary>
    /// The pool's Dispose is wrapped so that a failure there cannot stop the fields from being
    /// cleared.
    /// </summary>
    private void DisposeWriter()
    {
        try { _writer?.Dispose(); } catch { }
        _writer = null;
        _writerSize = null;
    }
}
