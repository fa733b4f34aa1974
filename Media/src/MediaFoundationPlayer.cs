/*
 * Plays media through a Media Foundation engine and shows its frames in an Avalonia composition
 * visual. SetSource creates the engine, and engine events arrive in HandleMediaEvent, which moves
 * status and property changes to the UI thread and drives a timer. Timer ticks go through
 * RequestFrameUpdate to RenderFrames on a dedicated polling thread. RenderFrames copies each new
 * frame into a producer whose consumer end was handed to the visual by ResetTextureRenderer. That
 * producer is shared state, and it is replaced or disposed only while the engine object is locked.
 * InitializeAsync must run before SetSource, because it creates the D3D11 device and the DXGI
 * device manager that the engine is built on.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

internal class MediaFoundationPlayer : MediaBackendBase, IMediaPlayer, ICompositionHost, System.ComponentModel.INotifyPropertyChanged
{
    private readonly PollingThread _dispatcher;
    /// <summary>
    /// Holds the producer end of whichever frame pool matches the current render mode, or null.
    /// RenderFrames type-tests it, so a producer left over from another mode simply skips
    /// rendering.
    /// </summary>
    private object? _textureRenderer;
    /// <summary>
    /// Coalesces frame requests: while a RenderFrames pass is queued, further timer ticks and seeks
    /// add no second pass.
    /// </summary>
    private bool _frameUpdateQueued;
    private MediaEngineWrapper? _mediaPlayer;
    private ICompositionGpuInterop? _gpuInterop;
    private MediaVisualHandler? _visualHandler;
    private TimeSpan _position;
    private SurfaceFactory? _surfaceFactory;
    private System.Timers.Timer? _timer;
    private bool _isBackendMuted;
    private MediaSource? _source;
    private IMFDXGIDeviceManager? _deviceManager;
    /// <summary>
    /// The engine's native video size, used both to size frame buffers and as the target size of
    /// every transfer. UpdateVideoFrame compares against it to skip work when the size is
    /// unchanged.
    /// </summary>
    private PixelSize _naturalVideoSize;

    /// <summary>
    /// With no visual handler yet, frames are rendered as if in software mode.
    /// </summary>
    private RenderMode CurrentRenderMode => _visualHandler?.RenderMode ?? RenderMode.Software;

    static MediaFoundationPlayer()
    {
        // Media Foundation is started once per process, before any engine is created. A startup
        // failure throws here, with its cause, rather than later from the engine.
        MediaFactory.MFStartup(false).CheckError();
    }

    public MediaSource? Source
    {
        get => _source;
        private set => SetAndRaise(ref _source, value, nameof(Source));
    }
    public TimeSpan Position
    {
        get => _position;
        set
        {
            // Outside these conditions the assignment is dropped entirely; _position keeps its old
            // value.
            if (_mediaPlayer is not null && Duration.HasValue
                && Status is PlaybackState.Ready or PlaybackState.Playing or PlaybackState.Paused)
            {
                _position = value;
                _dispatcher.Invoke(() =>
                {
                    _mediaPlayer!.CurrentTime = _position.TotalSeconds;
                    // When paused, the timer runs slowly and no Play event follows, so a frame
                    // pass is requested explicitly to show the frame at the new time.
                    if (Status == PlaybackState.Paused)
                        RequestFrameUpdate();
                });
            }
        }
    }
    public TimeSpan? Duration => _duration;
    public bool HasVideo => _mediaPlayer?.HasVideo ?? false;
    public bool CanSeek => _mediaPlayer?.CanSeek ?? false;
    /// <summary>
    /// Reports 0 rather than null while no engine exists.
    /// </summary>
    public double? BufferedPercent => _mediaPlayer?.BufferedPercent ?? 0d;
    public override double Volume
    {
        get => _volume;
        set
        {
            _volume = value;
            // While muted, only the stored volume changes; unmuting applies it to the engine.
            if (_isBackendMuted)
                return;
            // Relies on the enum order: any status before Initialized or after Finished only
            // stores the value.
            if (Status is < PlaybackState.Initialized or > PlaybackState.Finished)
                return;
            if(_mediaPlayer is null)
                return;
            _dispatcher.Invoke(() => _mediaPlayer!.Volume = _volume);
        }
    }
    public bool IsMuted
    {
        get => _isBackendMuted;
        set
        {
            // Unlike Volume, a value set outside the Initialized to Finished range is not stored
            // at all.
            if (Status is < PlaybackState.Initialized or > PlaybackState.Finished)
                return;
            if(_mediaPlayer is null)
            {
                Error("Backend _mediaPlayer is already null.");
                return;
            }
            _isBackendMuted = value;
            _dispatcher.Invoke(() =>
            {
                _mediaPlayer!.IsMuted = _isBackendMuted;
                // Re-applies the stored volume, since Volume assignments made while muted never
                // reached the engine.
                if (!_isBackendMuted)
                    _mediaPlayer.Volume = _volume;
            });
        }
    }
    public bool IsReady => _mediaPlayer?.IsReady ?? false;
    public MediaStatistics? Statistics => _mediaPlayer?.Statistics;

    public event EventHandler<NaturalSizeChangedEventArgs>? NaturalSizeChanged;

    public MediaFoundationPlayer()
    {
        _duration = TimeSpan.Zero;
        _volume = 1;
        // The polling thread is only created here; InitializeAsync starts it.
        _dispatcher = new PollingThread("MFPollingThread");
    }

    public Task InitializeAsync()
    {
        if (Status is PlaybackState.Initializing or PlaybackState.Initialized)
        {
            Error("Backend is already initializing or initialized.");
            return Task.CompletedTask;
        }
        _dispatcher.Start();

        _surfaceFactory = SurfaceFactory.Create();
        // Multithread protection serializes use of the shared D3D11 device context across threads,
        // such as the polling thread and the engine's own work.
        using var multithread = _surfaceFactory.Device.QueryInterface<ID3D11Multithread>();
        if (multithread != null)
        {
            multithread.GetMultithreadProtected();
            multithread.SetMultithreadProtected(true);
        }

        _deviceManager = MediaFactory.MFCreateDXGIDeviceManager();
        // The engine created in SetSource receives this manager, so it decodes on the same device
        // that owns the frame surfaces.
        _deviceManager.ResetDevice(_surfaceFactory.Device).CheckError();

        Status = PlaybackState.Initialized;
        return Task.CompletedTask;
    }

    private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        RequestFrameUpdate();
    }

    private void HandleMediaEvent(object? sender, MediaPlayerEventArgs e)
    {
        switch (e.Event)
        {
            case MediaEngineEvent.Error:
                if (e is not MediaErrorEventArgs errorArgs) break;
                Error(errorArgs.Error); 
                break; 
            case MediaEngineEvent.Play:
                // Frames are polled every 8 ms while playing, which is 125 checks per second.
                if (_timer is not null)
                {
                    _timer.Start();
                    _timer.Interval = 8;
                }
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _compositionChildVisual?
                        .SendHandlerMessage(new HandlerMessage(HandlerCommand.Resume, null));
                    Status = PlaybackState.Playing;
                });
                break;
            case MediaEngineEvent.Pause:
                // PauseAsync sets Paused before pausing the engine, so a pause it started does not
                // post a second status change here.
                if (Status == PlaybackState.Playing)
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _compositionChildVisual?
                            .SendHandlerMessage(new HandlerMessage(HandlerCommand.Pause, null));
                        Status = PlaybackState.Paused;
                    });
                }
                // While paused, polling slows to every 100 ms, which still lets seeks show new
                // frames.
                if (_timer is not null && Status != PlaybackState.Stopped)
                    _timer.Interval = 100;
                break;
            case MediaEngineEvent.Playing:
                Dispatcher.UIThread.InvokeAsync(() => { Status = PlaybackState.Playing; });
                break;
            case MediaEngineEvent.CanPlay:
                Dispatcher.UIThread.InvokeAsync(() => { SetAndRaise(ref _hasVideo, HasVideo, nameof(HasVideo)); });
                
                // With StartBehavior 0 the engine plays as soon as it can; any other value leaves
                // starting to PlayAsync.
                if (StartBehavior != 0)
                    break;
                _mediaPlayer?.Play();
                break;
            case MediaEngineEvent.Seeked:
                RequestFrameUpdate();
                break;
            case MediaEngineEvent.TimeUpdate:
            {
                if (_mediaPlayer is null) break;
                // Duration and position are read on the event's thread. Only the copied values go
                // to the UI thread, and the position is published only when the engine reports a
                // duration.
                RaisePropertyChanged(nameof(Statistics));
                var duration = _mediaPlayer.Duration;
                var position = _mediaPlayer.CurrentTime;
                // Unlike the other cases, this uses a blocking Invoke, so the engine event waits
                // until the UI thread has updated Position.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (duration.HasValue)
                        SetAndRaise(ref _position, TimeSpan.FromSeconds(position), nameof(Position));
                });
                break;
            }
            case MediaEngineEvent.Ended:
                // Stops frame polling. PlayAsync later rewinds the engine and builds a new
                // renderer.
                _timer?.Stop();
                
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _compositionChildVisual?
                        .SendHandlerMessage(new HandlerMessage(HandlerCommand.Clear, null));
                    // Under the engine lock, like StopAsync, so no frame write is under way.
                    lock ((object?)_mediaPlayer ?? this)
                    {
                        (_textureRenderer as IDisposable)?.Dispose();
                        _textureRenderer = null;
                    }
                    Status = PlaybackState.Finished;
                });
                break;
            case MediaEngineEvent.DurationChange:
            {
                if (_mediaPlayer is null) break;
                var dur = _mediaPlayer.Duration;
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SetAndRaise(ref _duration, dur, nameof(Duration));
                });
                break;
            }
            case MediaEngineEvent.LoadedMetadata:
            case MediaEngineEvent.FormatChange:
                // Runs the size check on the polling thread. The visual and renderer are rebuilt
                // only when the native size actually changed.
                _dispatcher.Invoke(() => UpdateVideoFrame());
                break;
            case MediaEngineEvent.Progress:
            case MediaEngineEvent.BufferingStarted:
            case MediaEngineEvent.BufferingEnded:
                RaiseBufferingProperties();
                break;
            default:
                break;
        }
    }

    private void RequestFrameUpdate()
    {
        // The flag is cleared at the start of RenderFrames, so a request that arrives during a
        // pass queues another one.
        if (!_frameUpdateQueued)
        {
            _frameUpdateQueued = true;
            _dispatcher.Invoke(RenderFrames);
        }
    }

    /// <summary>
    /// Drains every pending engine frame in one pass, and copies each one into a buffer leased from
    /// the current producer. Any exception ends the pass and is reported through Error with its
    /// message only.
    /// </summary>
    private void RenderFrames()
    {
        try
        {
            _frameUpdateQueued = false;
            if (_mediaPlayer is null)
                return;

            // Taking the engine lock keeps StopAsync, the Ended handler and ResetTextureRenderer
            // from disposing the producer while a frame is being written.
            lock (_mediaPlayer)
            {
                while (true)
                {
                    // Re-read on every iteration, because CloseAsync may set the field to null
                    // between frames.
                    var player = _mediaPlayer;
                    // The loop ends when no new frame is pending, or when playback is in any state
                    // other than Playing or Paused. For example, StopAsync sets Stopped first,
                    // which ends it.
                    if (player is null || !player.HasNewFrame || _surfaceFactory is null || !IsReady
                        || Status != PlaybackState.Playing && Status != PlaybackState.Paused)
                        break;

                    switch (CurrentRenderMode)
                    {
                        case RenderMode.Software:
                        {
                            // A missing producer, or one built for another mode, ends the whole
                            // pass rather than just this frame.
                            if (_textureRenderer is not ResourceLeaseBase<FrameBuffer, PixelSize>.ProducerHandle producer)
                                return;
                            using (producer.Acquire(_naturalVideoSize, out var frameBuffer))
                            {
                                var surface = frameBuffer.Surface;
                                var staging = surface.StagingSurface;
                                if (staging is null)
                                    return;
                                // The engine writes into a GPU texture, which is then copied to a
                                // CPU-readable staging surface and mapped for reading.
                                player.TransferVideoFrame(surface.Texture, _naturalVideoSize);
                                surface.CopyToStaging();
                                var mapped = surface.StagingSurface.Map(Vortice.DXGI.MapFlags.Read);
                                try
                                {
                                    if (frameBuffer.Bitmap is not null)
                                    {
                                        using (var locked = frameBuffer.Bitmap.Lock())
                                        {
                                            CopyFrame(mapped, locked);
                                        }
                                    }
                                }
                                finally
                                {
                                    // Unmapped in finally, so a failing copy does not leave the
                                    // staging surface mapped.
                                    staging.Unmap();
                                }
                            }
                            break;
                        }
                        case RenderMode.SharedTexture:
                        {
                            if (_textureRenderer is not ResourceLeaseBase<SharedTextureFrame, PixelSize>.ProducerHandle producer)
                                return;
                            using (producer.Acquire(_naturalVideoSize, out var frame))
                            {
                                lock (frame.SyncRoot)
                                {
                                    frame.BeginWrite();
                                    var surface = frame.Surface;
                                    // The keyed mutex is acquired with key 0 before the engine
                                    // writes into the shared texture, and released with key 1 for
                                    // the frame consumer once the frame is written.
                                    surface.KeyedMutex?.AcquireSync(0, int.MaxValue);
                                    player.TransferVideoFrame(surface.Texture, _naturalVideoSize);
                                    surface.KeyedMutex?.ReleaseSync(1);
                                    frame.EndWrite();
                                }
                            }
                            break;
                        }
                        case RenderMode.Vulkan:
                        {
                            if (_textureRenderer is not ResourceLeaseBase<VulkanTextureFrame, PixelSize>.ProducerHandle producer)
                                return;
                            using (producer.Acquire(_naturalVideoSize, out var frame))
                            {
                                lock (frame.SyncRoot)
                                {
                                    // The Vulkan device lock is held for the whole write and
                                    // semaphore sequence, so no other Vulkan use on that device
                                    // interleaves with it.
                                    using (VulkanDevice.Current.Lock())
                                    {
                                        frame.BeginWrite();
                                        var surface = frame.Surface;
                                        surface.KeyedMutex?.AcquireSync(0, int.MaxValue);
                                        player.TransferVideoFrame(surface.Texture, _naturalVideoSize);
                                        surface.KeyedMutex?.ReleaseSync(1);
                                        frame.Interop.Semaphore?.Signal(1);
                                        frame.EndWrite();
                                        frame.Interop.Semaphore?.Wait(0);
                                    }
                                }
                            }
                            break;
                        }
                    }

                    // While paused, the visual does not advance by itself. Each frame drawn here
                    // is presented by an explicit Step message.
                    if (Status == PlaybackState.Paused)
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Step, null));
                        });
                    }
                }
            }
        }
        catch (Exception e)
        {
            Error(e.Message);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe void CopyFrame(Vortice.DataRectangle source, ILockedFramebuffer target)
    {
        // Row by row, since the mapped source pitch may be padded beyond the target's row. For
        // example, 1920 px at 4 bytes per pixel gives 7680 bytes per row.
        var length = Math.Min((int)source.Pitch, target.RowBytes);
        // The row count comes from the target bitmap's height, and the destination capacity is its
        // RowBytes.
        for (int y = 0; y < target.Size.Height; y++)
            Buffer.MemoryCopy((byte*)source.DataPointer + (long)y * source.Pitch, (byte*)target.Address + (long)y * target.RowBytes, target.RowBytes, length);
    }

    /// <summary>
    /// Reacts to a new native video size, for example 1280x720 becoming 1920x1080. With newVisual
    /// false, an unchanged size returns early and a changed one rebuilds the composition visual.
    /// With true, the size check and the rebuild are skipped and only the renderer is recreated.
    /// </summary>
    private void UpdateVideoFrame(bool newVisual = false)
    {
        if (_mediaPlayer is null)
            return;
        var newSize = _mediaPlayer.NativeVideoSize;
        if (!newVisual && newSize == _naturalVideoSize)
            return;

        _naturalVideoSize = newSize;
        if (!newVisual)
            SetupCompositionVisual();
        
        RaisePropertyChanged(nameof(IsReady));
        // On the UI thread, the visual is cleared and listeners get the new size at scale 1. The
        // visual is started again only if the engine is ready, before a renderer for the new size
        // is created.
        Dispatcher.UIThread.Invoke(() =>
        {
            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Clear, null));
            NaturalSizeChanged?.Invoke(this, new NaturalSizeChangedEventArgs(_naturalVideoSize.ToSize(1.0)));
            if (IsReady)
            {
                _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Start, null));
            }
        });
        ResetTextureRenderer();
    }

    /// <summary>
    /// Replaces the frame pool with one sized to the current native size for the current render
    /// mode. The producer end is kept for RenderFrames, and the consumer end is sent to the visual.
    /// </summary>
    private void ResetTextureRenderer()
    {
        if (!IsReady)
            return;

        object? consumer = null;
        if (_mediaPlayer is null) return;
        
        // The old producer is disposed and the new one stored under the engine lock, so
        // RenderFrames never sees a half-swapped renderer.
        lock (_mediaPlayer)
        {
#pragma warning disable CA2000
            (_textureRenderer as IDisposable)?.Dispose();
            _textureRenderer = null;
            // For a render mode not listed here, _textureRenderer stays null and RenderFrames
            // renders nothing.
            switch (CurrentRenderMode)
            {
                case RenderMode.Software:
                {
                    var handler = new BitmapPool(_naturalVideoSize, _surfaceFactory!);
                    _textureRenderer = handler.Producer;
                    consumer = handler.Consumer;
                    break;
                }
                case RenderMode.SharedTexture:
                {
                    var handler = new PixelSizeLease(_naturalVideoSize, _surfaceFactory!);
                    _textureRenderer = handler.Producer;
                    consumer = handler.Consumer;
                    break;
                }
                case RenderMode.Vulkan:
                {
                    var handler = new PixelSizeProvider(_naturalVideoSize, _surfaceFactory!);
                    _textureRenderer = handler.Producer;
                    consumer = handler.Consumer;
                    break;
                }
            }
#pragma warning restore CA2000

            // This is sent before the lock is released, so the visual has the new consumer before
            // RenderFrames can write a frame into the new producer.
            Dispatcher.UIThread.Invoke(() =>
            {
                _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Update, consumer));
            });
        }
    }

    public override async Task PlayAsync()
    {
        if (Status <= PlaybackState.Initialized)
            return;

        switch (Status)
        {
            case PlaybackState.Ready:
            case PlaybackState.Paused:
            case PlaybackState.Stopped:
            case PlaybackState.Finished:
                break;
            case PlaybackState.Playing:
                return;
            default:
                Error($"Cannot play in current state {Status}");
                return;
        }

        try
        {
            // Stop and Ended dispose the renderer, so replaying rewinds the engine to zero and
            // builds a fresh one.
            if (Status is PlaybackState.Stopped or PlaybackState.Finished)
            {
                _dispatcher.Invoke(() =>
                {
                    _mediaPlayer!.Stop();
                    _mediaPlayer.CurrentTime = 0;
                });
                ResetTextureRenderer();
            }

            await _dispatcher.InvokeAsync(_mediaPlayer!.Play);

            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Resume, null));
            // Status is also set to Playing on the UI thread when the engine's Play event arrives.
            Status = PlaybackState.Playing;
        }
        catch (Exception e)
        {
            Error(e.Message);
        }
    }

    public async Task PauseAsync()
    {
        if (Status <= PlaybackState.Initialized)
            return;

        if (Status != PlaybackState.Playing)
        {
            if (Status is PlaybackState.Paused or PlaybackState.Stopped or PlaybackState.Finished)
                return;
            Error($"Cannot pause in current state {Status}");
            return;
        }

        try
        {
            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Pause, null));
            // Status changes before the engine pauses, so RenderFrames stops drawing frames as
            // soon as its loop checks the status again.
            Status = PlaybackState.Paused;

            await _dispatcher.InvokeAsync(_mediaPlayer!.Pause);
        }
        catch (Exception e)
        {
            Error(e.Message);
        }
    }

    public async Task StopAsync()
    {
        if (Status <= PlaybackState.Initialized)
            return;

        if (Status is not PlaybackState.Playing and not PlaybackState.Paused)
        {
            if (Status is PlaybackState.Stopped or PlaybackState.Finished)
                return;
            Error($"Cannot stop in current state {Status}");
            return;
        }

        try
        {
            // Setting Stopped first ends any RenderFrames loop at its next check, before the
            // renderer is disposed.
            Status = PlaybackState.Stopped;
            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Clear, null));
            // The engine lock is the one RenderFrames holds, so no frame write is under way.
            lock (_mediaPlayer!)
            {
                (_textureRenderer as IDisposable)?.Dispose();
                _textureRenderer = null;
            }

            await _dispatcher.InvokeAsync(_mediaPlayer!.Stop);

            _timer?.Stop();

            // Listeners re-read Position after the engine has stopped.
            RaisePropertyChanged(nameof(Position));
        }
        catch (Exception e)
        {
            Error(e.Message);
        }
    }

    private void RaiseBufferingProperties()
    {
        RaisePropertyChanged(nameof(BufferedPercent));
        RaisePropertyChanged(nameof(CanSeek));
    }

    /// <summary>
    /// Has nothing to discard and completes at once.
    /// </summary>
    public Task Flush()
    {
        return Task.CompletedTask;
    }

    public void SetSource(MediaSource? source)
    {
        if (source is null)
        {
            Error("Source cannot be null.");
            return;
        }

        if (source is not (UriSource or StreamSource or StorageFileSource))
        {
            Error("MediaFoundation Backend only supports UriSource, StreamSource and StorageFileSource media sources at the moment.");
            return;
        }

        // Sources passed in states before Initialized or after Finished are ignored without an
        // error.
        if (Status is < PlaybackState.Initialized or > PlaybackState.Finished)
        {
            return;
        }

        if (_mediaPlayer is not null)
        {
            // The old engine is unsubscribed before it is disposed, so its late events cannot
            // alter this player's state.
            _mediaPlayer.PlaybackEvent -= HandleMediaEvent;
            _dispatcher.Invoke(_mediaPlayer.Dispose);
        }

        _mediaPlayer = new MediaEngineWrapper(_deviceManager!);
        _mediaPlayer.PlaybackEvent += HandleMediaEvent;

        try
        {
            // The stored volume goes to the new engine before the source is set. The mute flag is
            // not passed on to it.
            _mediaPlayer.Volume = _volume;
            _mediaPlayer.SetSource(source);
            Status = PlaybackState.Opening;
            Source = source;
        }
        catch (Exception e)
        {
            Error(e.Message);
        }
    }

    /// <summary>
    /// Replaces the composition child visual on the UI thread. The old visual is disposed first and
    /// the old handler unsubscribed, and a new handler and visual are created only when the engine
    /// is ready. The new handler's render mode then decides which frame pool ResetTextureRenderer
    /// builds.
    /// </summary>
    private void SetupCompositionVisual()
    {
        if (_visual is null)
        {
            Error("MediaFoundation Backend needs a target visual for video presentation.");
            return;
        }

        Dispatcher.UIThread.Invoke(async () =>
        {
            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Dispose, null));
            _compositionChildVisual = null;

            var elementVisual = ElementComposition.GetElementVisual(_visual);
            var compositor = elementVisual?.Compositor;
            if (compositor is null)
            {
                Error("Compositor can't be null.");
                return;
            }

            _gpuInterop = await compositor.TryGetCompositionGpuInterop();

            if (_visualHandler is not null)
                _visualHandler.NewFrame -= OnCustomVisualNewFrame;

            if (!IsReady)
                return;

            _visualHandler = new MediaVisualHandler(compositor);
            _visualHandler.NewFrame += OnCustomVisualNewFrame;

            _compositionChildVisual = compositor.CreateCustomVisual(_visualHandler);
            ElementComposition.SetElementChildVisual(_visual, _compositionChildVisual);
            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Start, null));
        });
    }
    
    /// <summary>
    /// Runs when the visual handler raises NewFrame. It replaces any frame timer with a fresh one
    /// ticking every 8 ms. It then recreates the renderer with newVisual true, which does not call
    /// SetupCompositionVisual and so creates no further handler.
    /// </summary>
    private void OnCustomVisualNewFrame(object? sender, EventArgs e)
    {
        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Elapsed -= OnTimerElapsed;
            _timer.Dispose();
            _timer = null;
        }
        
        _timer = new System.Timers.Timer(8);
        _timer.Elapsed += OnTimerElapsed;
        _timer.Start();
        
        _dispatcher.Invoke(() => UpdateVideoFrame(true));
    }

    /// <summary>
    /// Tears down in dependency order: the timer goes first so no more frame passes are requested.
    /// The engine is disposed on the polling thread before that thread shuts down, then the frame
    /// producer and visual go. The surface factory and device manager the engine and frames were
    /// built on are disposed last.
    /// </summary>
    public Task CloseAsync()
    {
        try
        {
            if (_timer is not null)
            {
                _timer.Stop();
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Dispose();
                _timer = null;
            }

            Status = PlaybackState.Closing;

            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Clear, null));

            if (_mediaPlayer is not null)
                _dispatcher.Invoke(_mediaPlayer.Dispose);
            // Clearing the field also ends any RenderFrames loop that re-reads it.
            _mediaPlayer = null;

            _dispatcher.Shutdown();

#pragma warning disable CA2000
            (_textureRenderer as IDisposable)?.Dispose();
#pragma warning restore CA2000

            _compositionChildVisual?.SendHandlerMessage(new HandlerMessage(HandlerCommand.Dispose, null));
            _compositionChildVisual = null;
            _surfaceFactory?.Dispose();
            _deviceManager?.Dispose();

            Status = PlaybackState.Closed;
        }
        catch (Exception e)
        { 
            Error(e.Message);
        }
        // All work is synchronous; the returned task is already complete.
        return Task.CompletedTask;
    }
}
