/*
 * Plays media through Media Foundation and feeds decoded video frames to a composition renderer
 * through a frame chain. Engine events from MFPlayer arrive in MediaPlayer_MediaEvent and become
 * state changes, draw payloads (Resume, Pause, Step, Clear, Start, Dispose) and property
 * notifications. Frames are pulled when the renderer calls OnFrameReady, which runs Render: it
 * disposes retired chains, rebuilds the chain when flagged, then draws each ready frame into the
 * producer for the current interop mode and hands back the consumer. While paused, a dispatcher
 * timer enqueues Step payloads every 100 ms. DoInitializeAsync must create the DXGI device manager
 * before DoSetSourceAsync builds a player on it, and DoPrepareAsync then moves Opening or Stopped
 * to Ready.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace Avalonia.Media.MediaFoundation;

internal class MFCompositionBackend : CompositionBackend<MFMediaRenderer>
{
    /// <summary>
    /// Starts as zero rather than null, so Duration.HasValue is true and the Position setter
    /// accepts seeks before the engine reports a duration; DurationChange later replaces it with
    /// the player's value, which may be null.
    /// </summary>
    private TimeSpan? _duration = TimeSpan.Zero;
    /// <summary>
    /// Kept apart from the player so it can be pushed to each new player in DoSetSourceAsync and
    /// restored on unmute.
    /// </summary>
    private double _volume = 1d;
    private const int PausedTimerInterval = 100; // in ms
    private MFPlayer? _mediaPlayer;

    private TimeSpan _position;
    private bool _isSeekable;

    private D3DDevice? _device;
    private bool _isMuted;
    
    private MediaSource? _source;

    /// <summary>
    /// Chains retired by ClearFramechain wait here and are disposed at the start of Render or
    /// during DoUnInitializeAsync; it stays null until DoInitializeAsync runs.
    /// </summary>
    private ConcurrentQueue<IDisposable>? _oldFramechainDisposals;

    private IMFDXGIDeviceManager? _dxgiDeviceManager;

    private PixelSize _mediaSize;
    /// <summary>
    /// Typed as object because the concrete FrameChain producer depends on the interop mode; Render
    /// casts it back per mode and stops drawing on a mismatch.
    /// </summary>
    private object? _producer;
    /// <summary>
    /// Disposes both the producer and the consumer of the current chain in one call.
    /// </summary>
    private IDisposable? _frameChainDisposable;
    private bool _loop;
    /// <summary>
    /// Returned to the renderer by OnFrameReady; null whenever no chain is built.
    /// </summary>
    private object? _consumer;
    /// <summary>
    /// Handle of the paused Step timer; the code paths that start a timer either check it for null
    /// or dispose it first.
    /// </summary>
    private IDisposable? _pauseTimer;

    static MFCompositionBackend()
    {
        // Media Foundation is started once per process before any player is created; a startup
        // failure throws here, with its cause, rather than later when the engine is used.
        MediaFactory.MFStartup(false).CheckError();
    }

    /// <summary>
    /// Without a standalone renderer the mode is None, so RecreateFrameChain builds no producer and
    /// Render leaves its draw loop after one pass.
    /// </summary>
    private MFInteropMode InteropMode => _standaloneRenderer?.Mode ?? MFInteropMode.None;

    public override MediaSource? Source => _source;

    private void SetSource(MediaSource? value)
    {
        SetAndRaise(ref _source, value, nameof(Source));
    }

    /// <summary>
    /// Both renderer factories wire OnUpdate to OnFrameReady, so whichever renderer draws is the
    /// one that drives Render.
    /// </summary>
    protected override MFMediaRenderer CreateRenderer(Action dispose, Action invalidate)
    {
        return new MFMediaRenderer(dispose, invalidate)
        {
            OnUpdate = OnFrameReady
        };
    }

    protected override MFMediaRenderer DeferredCreateStandaloneRenderer()
    {
        return new MFMediaRenderer()
        {
            OnUpdate = OnFrameReady
        };
    }

    public override TimeSpan Position
    {
        get => _position;
        // Ignored unless a player exists, a duration is known and the state is Ready, Playing or
        // Paused; otherwise _position keeps its old value.
        set
        {
            if (_mediaPlayer != null && Duration.HasValue && State is State.Ready or State.Playing or State.Paused)
            {
                _position = value;
                
                // The seek runs on the render thread in seconds, e.g. 00:01:30 becomes 90.0; when
                // paused, a Step timer is started on the main thread so the frame at the new
                // position gets drawn.
                RunOnRenderThread(() =>
                {
                    _mediaPlayer.Position = _position.TotalSeconds;
                    if (State == State.Paused && _pauseTimer == null)
                    {
                        InvokeOnMainThread(() =>
                        {
                            // The callback returns whether the state is still Paused, so the timer
                            // stops by itself once playback resumes or stops.
                            _pauseTimer = DispatcherTimer.Run(() =>
                            {
                                if (State == State.Paused)
                                    EnqueuePayload(new MFDrawPayload(HandlerCommand.Step));
                                return State == State.Paused;
                            }, TimeSpan.FromMilliseconds(PausedTimerInterval), DispatcherPriority.Background);
                        });
                    }
                });
            }
        }
    }

    public override TimeSpan? Duration => _duration;

    /// <summary>
    /// Read live from the player; the _isSeekable field only holds the value last raised on
    /// CanPlay.
    /// </summary>
    public override bool IsSeekable => _mediaPlayer?.IsSeekable ?? false;

    public override bool IsBuffering => _mediaPlayer?.IsBuffering ?? false;

    /// <summary>
    /// Yields 0 rather than null when there is no player or it reports no progress.
    /// </summary>
    public override double? BufferProgress => _mediaPlayer?.BufferingProgess ?? 0d;

    public override double Volume
    {
        get => _volume;
        set
        {
            _volume = value;

            // While muted only the stored volume changes; it is applied to the player again when it
            // is unmuted or a new source is set.
            if (_isMuted)
                return;

            // Relies on the State enum order: states before Initialized or from Closing onward
            // only store the value.
            if (State < State.Initialized || State >= State.Closing)
                return;

            if (_mediaPlayer == null)
                return;

            RunOnRenderThread(() =>
            {
                _mediaPlayer.Volume = _volume;
            });
        }
    }

    public override bool IsLoopingEnabled
    {
        get => _loop;
        set
        {
            _loop = value;

            if (State < State.Initialized || State >= State.Closing)
                return;
            
            // The player is captured now, so the render-thread callback sets Loop on the player
            // that existed when the property was set, even if _mediaPlayer is replaced in between.
            var player = _mediaPlayer;
            if (player != null)
                RunOnRenderThread(() =>
                {
                    player.Loop = _loop;
                });
        }
    }

    public override bool IsMuted
    {
        get => _isMuted;
        // Unlike Volume and IsLoopingEnabled, the flag is not stored at all outside the active
        // states or when there is no player.
        set
        {
            if (State < State.Initialized || State >= State.Closing)
                return;

            if (_mediaPlayer == null)
            {
                RaiseError("Backend _mediaPlayer is already null.");
                return;
            }

            _isMuted = value;
            RunOnRenderThread(() =>
            {
                _mediaPlayer.IsMute = _isMuted;
                // Volume changes made while muted were never pushed, so the stored volume is
                // applied when unmuting.
                if (!_isMuted)
                    _mediaPlayer.Volume = _volume;
            });
        }
    }

    public override bool HasVideo => _mediaPlayer?.HasVideo ?? false;

    public override MediaStatistics? Statistics => _mediaPlayer?.Statistics;

    public override event EventHandler<NaturalSizeChangedEventArgs>? NaturalSizeChanged;

    /// <summary>
    /// Runs at most once per initialization; a second call while Initializing or Initialized only
    /// raises an error.
    /// </summary>
    protected override async Task DoInitializeAsync()
    {
        if (State is State.Initializing or State.Initialized)
        {
            RaiseError($"Backend is already initializing or initialized.");
            return;
        }
        _device = D3DDevice.Current;


        // A null device skips this step; when present, multithread protection serializes calls on
        // the shared D3D11 device, which the device manager hands to Media Foundation.
        var multiThread = _device.Device?.QueryInterface<ID3D11Multithread>();
        if (multiThread != null)
        {
            multiThread.SetMultithreadProtected(true);
            // The protection setting belongs to the device, so the queried interface is released
            // at once.
            multiThread.Dispose();
        }

        _oldFramechainDisposals = new();
        _dxgiDeviceManager = MediaFactory.MFCreateDXGIDeviceManager();
        // Binds the shared device to the manager that each MFPlayer is created with; CheckError
        // throws on failure, before the state becomes Initialized.
        var result = _dxgiDeviceManager.ResetDevice(_device.Device!);
        result.CheckError();
        await SetState(State.Initialized);
    }

    private void MediaPlayer_MediaEvent(object? sender, MediaEngineEventArgs e)
    {
        // Translates Media Foundation engine events into backend state, payloads and
        // notifications; most events are marshalled to the render or main thread before touching
        // state.
        switch (e.EngineEvent)
        {
            case MediaEngineEvent.Error:
                if (e is MediaEngineErrorEventArgs errorEvent)
                    RaiseError(errorEvent.Error);
                break;
            case MediaEngineEvent.Play:
                // The Resume payload and the Playing state are set in the same render-thread
                // callback, so the renderer sees both together.
                RunOnRenderThread(async () =>
                {
                    await RunOnRenderThreadAsync(() =>
                    {
                        EnqueuePayload(new MFDrawPayload(HandlerCommand.Resume));
                        State = State.Playing;
                    });
                });
                break;
            case MediaEngineEvent.Pause:
                RunOnRenderThread(async () =>
                {
                    await RunOnRenderThreadAsync(() =>
                    {
                        // When DoPauseAsync has already set Paused, the engine's own Pause event
                        // finds a non-Playing state here and enqueues no second Pause; a Pause
                        // after Stop or EndOfStream is ignored the same way.
                        if (State == State.Playing)
                        {
                            EnqueuePayload(new MFDrawPayload(HandlerCommand.Pause));
                            State = State.Paused;
                        }
                    });
                });
                break;
            case MediaEngineEvent.Playing:
                RunOnRenderThread(async () =>
                {
                    await SetState(State.Playing);
                });
                break;
            case MediaEngineEvent.CanPlay:
                InvokeOnMainThread(() =>
                {
                    // Caches seekability and raises its change on the UI thread once the engine
                    // can play.
                    SetAndRaise(ref _isSeekable, IsSeekable, nameof(IsSeekable));
                });
                break;
            case MediaEngineEvent.Seeked:
                // After a seek while paused, a Step timer is started if none exists, so the new
                // frame is shown.
                if (State == State.Paused && _pauseTimer == null)
                {
                    InvokeOnMainThread(() =>
                    {
                        _pauseTimer = DispatcherTimer.Run(() =>
                        {
                            if (State == State.Paused)
                                EnqueuePayload(new MFDrawPayload(HandlerCommand.Step));
                            return State == State.Paused;
                        }, TimeSpan.FromMilliseconds(PausedTimerInterval), DispatcherPriority.Background);
                    });
                }
                break;
            case MediaEngineEvent.TimeUpdate:
                // Statistics are always flushed; when the player reports no duration, Position is
                // not updated from the engine.
                if (_mediaPlayer != null)
                {
                    var flags = FlushFlags.Statistics;
                    if (_mediaPlayer.Duration.HasValue)
                    {
                        // Staged as pending and published by Flush through OnFlushDirtyProperties,
                        // e.g. 12.5 seconds becomes 00:00:12.5.
                        SetPendingPosition(TimeSpan.FromSeconds(_mediaPlayer.Position));
                        flags |= FlushFlags.Position;
                    }

                    Flush(flags);
                }
                break;
            case MediaEngineEvent.Ended:
                RunOnRenderThread(HandlePlaybackCompletedAsync);
                break;
            case MediaEngineEvent.DurationChange:
                if (_mediaPlayer != null)
                {
                    // The duration is read now, so the UI-thread update uses the value current at
                    // this event.
                    var dur = _mediaPlayer.Duration;
                    InvokeOnMainThread(() =>
                    {
                        SetAndRaise(ref _duration, dur, nameof(Duration));
                    });
                }
                break;
            // Progress and both buffering events refresh IsBuffering and BufferProgress together.
            case MediaEngineEvent.Progress:
            case MediaEngineEvent.BufferingStarted:
            case MediaEngineEvent.BufferingEnded:
                UpdateBufferingProgress();
                break;
            // These engine events need no handling by this backend.
            case MediaEngineEvent.LoadStart:
            case MediaEngineEvent.Suspend:
            case MediaEngineEvent.Abort:
            case MediaEngineEvent.Emptied:
            case MediaEngineEvent.Stalled:
            case MediaEngineEvent.LoadedData:
            case MediaEngineEvent.Waiting:
            case MediaEngineEvent.CanPlayThrough:
            case MediaEngineEvent.Seeking:
            case MediaEngineEvent.RateChange:
            case MediaEngineEvent.VolumeChange:
            case MediaEngineEvent.PurgeQueuedEvents:
            case MediaEngineEvent.TimelineMarker:
            case MediaEngineEvent.BalanceChange:
            case MediaEngineEvent.DownloadComplete:
            case MediaEngineEvent.FrameStepCompleted:
            case MediaEngineEvent.NotifyStableState:
            case MediaEngineEvent.FirstFrameReady:
            case MediaEngineEvent.TracksChange:
            case MediaEngineEvent.OpmInfo:
            case MediaEngineEvent.ResourceLost:
            case MediaEngineEvent.DelayLoadEventChanged:
            case MediaEngineEvent.StreamRenderingError:
            case MediaEngineEvent.SupportedRatesChanged:
            case MediaEngineEvent.AudioEndpointChange:
                break;
            // Both a format change and loaded metadata reread the video size and rebuild the frame
            // chain.
            case MediaEngineEvent.FormatChange:
            case MediaEngineEvent.LoadedMetadata:
                RunOnRenderThread(OnMediaFormatChangeAsync);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Ignored once shutdown has begun. The current chain is disposed directly rather than queued,
    /// so the next DoPlayAsync finds _frameChainDisposable null and rebuilds through
    /// OnMediaFormatChangeAsync.
    /// </summary>
    private async Task HandlePlaybackCompletedAsync()
    {
        if (State is State.Closing or State.Uninitializing or State.Uninitialized)
            return;

        _frameChainDisposable?.Dispose();
        _frameChainDisposable = null;
        _producer = null;
        _consumer = null;

        await RunOnRenderThreadAsync(() =>
        {
            EnqueuePayload(new MFDrawPayload(HandlerCommand.Clear));
            State = State.EndOfStream;
        });
    }

    /// <summary>
    /// Renderer callback: Render runs first so the returned consumer already holds any frames
    /// produced in this call; null when there is no player.
    /// </summary>
    private object? OnFrameReady()
    {
        if (_mediaPlayer is null)
            return null;
        Render();
        return _consumer;
    }

    /// <summary>
    /// Draw pass run from the renderer's update; every exception is caught and reported through
    /// RaiseError, so a failed frame does not propagate into the renderer.
    /// </summary>
    private void Render()
    {
        try
        {
            if (_oldFramechainDisposals != null)
            {
                while (_oldFramechainDisposals.TryDequeue(out var d))
                    d.Dispose();   
            }

            // A pending rebuild is consumed here; if it leaves no producer (no video yet or mode
            // None), nothing is drawn this call, and RecreateFrameChain sets the flag again when
            // there is no video, so the rebuild is retried.
            if (_recreateFrameChain)
            {
                _recreateFrameChain = false;
                RecreateFrameChain();
                if (_producer == null)
                    return;
            }

            // The chain is also built lazily whenever no producer exists.
            if (_producer == null)
                RecreateFrameChain();

            if (_mediaPlayer is not null)
            {
                // Draws while the player has a new frame, or once while paused right after the
                // visual target changed, so the paused frame appears on the new target; clearing
                // the flag on the first pass limits that case to a single draw.
                while (
                    _mediaPlayer is { } player &&
                    (player.IsFrameReady || State == State.Paused && _visualTargetChanged) &&
                    _device != null &&
                    HasVideo &&
                    State is State.Playing or State.Paused
                )
                {
                    _visualTargetChanged = false;
                    switch (InteropMode)
                    {
                        case MFInteropMode.Bitmap:
                        {
                            // A producer of another type means the mode changed before the chain
                            // was rebuilt, so drawing stops until the next rebuild.
                            if (_producer is not FrameChain<BitmapTextureWrapper, PixelSize>.Producer producer)
                                return;
                            // The checked-out slot is sized to the current media size and held
                            // until the end of this case block.
                            using var locked =
                                producer.Checkout(_mediaSize, out var wrapper);
                            wrapper.Render(player, _mediaSize);
                            break;
                        }
                        case MFInteropMode.D3d:
                        {
                            if (_producer is not FrameChain<D3DImageWrapper, PixelSize>.Producer producer)
                                return;
                            using var locked =
                                producer.Checkout(_mediaSize, out var wrapper);
                            wrapper.Render(player, _mediaSize);
                            break;
                        }
                        case MFInteropMode.Vulkan:
                        {
                            if (_producer is not FrameChain<VulkanImageWrapper, PixelSize>.Producer producer)
                                return;
                            using var locked =
                                producer.Checkout(_mediaSize,
                                    out var wrapper);
                            // Keyed-mutex handshake: D3D acquires key 0, the player renders into
                            // the surface, D3D releases with key 1, the imported Vulkan image
                            // acquires key 1, copies, and releases with key 0 for the next D3D
                            // pass.
                            lock (wrapper.Lock)
                            {
                                // The performance read lock is held across prepare, render and
                                // copy.
                                using var perfLock = PerformanceLock.Instance.GetReadLock();
                                wrapper.Prepare();
                                {
                                    var texture = wrapper.CurrentTexture;
                                    if (texture != null)
                                    {
                                        // A timeout of int.MaxValue milliseconds (about 24.8 days)
                                        // waits without practical limit.
                                        texture.Mutex?.AcquireSync(0, int.MaxValue);
                                        var surface = texture.Surface;
                                        if (surface == null)
                                        {
                                            // Nothing is drawn: key 0 lets the next pass take it.
                                            texture.Mutex?.ReleaseSync(0);
                                        }
                                        else
                                        {
                                            try
                                            {
                                                player.Render(surface, _mediaSize);
                                            }
                                            catch
                                            {
                                                // On a render failure key 0 is released so the next
                                                // pass can still acquire the texture before the
                                                // exception is rethrown.
                                                texture.Mutex?.ReleaseSync(0);
                                                throw;
                                            }
                                            texture.Mutex?.ReleaseSync(1);
                                            wrapper.ImportedVulkanImage.ImportedMutex?.Acquire(1);
                                            wrapper.Copy();
                                            wrapper.ImportedVulkanImage.ImportedMutex?.Release(0);
                                        }
                                    }
                                }
                            }

                            break;
                        }
                    }

                    // With no interop mode nothing was drawn, so the loop exits instead of
                    // repeating while the player keeps reporting a ready frame.
                    if (InteropMode == MFInteropMode.None)
                        break;
                    
                    if (State == State.Paused)
                    {
                        // Checked and created on the main thread, where the other pause timers are
                        // made, so no second timer is started.
                        InvokeOnMainThread(() =>
                        {
                            if (_pauseTimer == null)
                            {
                                _pauseTimer = DispatcherTimer.Run(() =>
                                {
                                    EnqueuePayload(new MFDrawPayload(HandlerCommand.Step));
                                    return State == State.Paused;
                                }, TimeSpan.FromMilliseconds(PausedTimerInterval), DispatcherPriority.Background);
                            }
                        });
                    }
                }
            }
        }
        catch (Exception e)
        {
            RaiseError(e.Message);
        }
    }

    /// <summary>
    /// Reads the new video size, then on the render thread announces HasVideo, clears the view,
    /// raises NaturalSizeChanged (e.g. 1920x1080 pixels becomes a 1920x1080 size at scale 1),
    /// starts drawing if there is video and steps if paused; the chain itself is rebuilt later by
    /// Render.
    /// </summary>
    private async Task OnMediaFormatChangeAsync()
    {
        if (_mediaPlayer != null)
        {
            _mediaSize = _mediaPlayer.VideoSize;

            await RunOnRenderThreadAsync(() =>
                {
                    OnPropertyChanged(nameof(HasVideo));
                    EnqueuePayload(new MFDrawPayload(HandlerCommand.Clear));
                    
                    NaturalSizeChanged?.Invoke(this,
                        new NaturalSizeChangedEventArgs(_mediaSize.ToSize(1d)));

                    if (HasVideo) EnqueuePayload(new MFDrawPayload(HandlerCommand.Start));
                    if (State == State.Paused) EnqueuePayload(new MFDrawPayload(HandlerCommand.Step));
                }
            );

            await RequestFrameChainRecreation();
        }
    }

    /// <summary>
    /// Only raises the flag; the actual rebuild happens inside Render so chain creation and
    /// disposal are sequenced with drawing.
    /// </summary>
    private async Task RequestFrameChainRecreation()
    {
        _recreateFrameChain = true;
    }

    private bool _recreateFrameChain = false;
    /// <summary>
    /// Without video the flag is set again so a later Render retries; otherwise the old chain is
    /// retired and a new one of the current mode is built at _mediaSize on the shared device.
    /// </summary>
    private void RecreateFrameChain()
    {
        if (!HasVideo)
        {
            _recreateFrameChain = true;
            return;
        }

        // Framechain disposal should happen in the render thread
        ClearFramechain();
        
        object? producer = null;
        object? consumer = null;

        if (_mediaPlayer != null)
        {
            switch (InteropMode)
            {
                case MFInteropMode.Bitmap:
                    var bitmapChain = new MFBitmapFrameChain(_mediaSize, _device);
                    producer = bitmapChain.Producer;
                    consumer = bitmapChain.Consumer;
                    break;
                case MFInteropMode.D3d:
                    var d3dChain = new MFD3DFrameChain(_mediaSize, _device);
                    producer = d3dChain.Producer;
                    consumer = d3dChain.Consumer;
                    break;
                case MFInteropMode.Vulkan:
                    var vulkanChain = new MFVulkanFrameChain(_mediaSize, _device);
                    producer = vulkanChain.Producer;
                    consumer = vulkanChain.Consumer;
                    break;
            }

            // The disposable captures the local producer and consumer, so it disposes exactly this
            // chain even after the fields are replaced.
            _frameChainDisposable = Disposable.Create(
                () =>
                {
                    (producer as IDisposable)?.Dispose();
                    (consumer as IDisposable)?.Dispose();
                });

            _producer = producer;
            _consumer = consumer;
        }
    }

    /// <summary>
    /// Calls before Ready are ignored and Playing is a no-op; only Ready, Paused, Stopped and
    /// EndOfStream can start playback. The Playing state itself arrives later through the engine's
    /// Play and Playing events.
    /// </summary>
    protected override async Task DoPlayAsync()
    {
        if (State <= State.Initialized)
            return;
        if (State == State.Playing)
            return;
        if (State is not (State.Ready or State.Paused or State.Stopped or State.EndOfStream))
        {
            RaiseError($"Cannot play in current state {State}");
            return;
        }

        try
        {
            _pauseTimer?.Dispose();
            _pauseTimer = null;

            // After Stop or end of stream the player is stopped and rewound to 0, so playback
            // restarts from the beginning.
            if (State is State.Stopped or State.EndOfStream)
            {
                _mediaPlayer.Stop();
                _mediaPlayer.Position = 0d;
            }

            // Stop and end of stream drop the chain, so the format pass runs again to flag a
            // rebuild before playing.
            if (_frameChainDisposable is null)
            {
                await OnMediaFormatChangeAsync();
            }

            _mediaPlayer.Play();
            await RunOnRenderThreadAsync(() =>
            {
                EnqueuePayload(new MFDrawPayload(HandlerCommand.Resume));
            });
        }
        catch (Exception e)
        {
            RaiseError(e.Message);
        }
    }

    /// <summary>
    /// Already paused, stopped or ended sessions are ignored silently. State and payload change on
    /// the render thread before the player is paused, and the Step timer is then created on the
    /// main thread after disposing any earlier one.
    /// </summary>
    protected override async Task DoPauseAsync()
    {
        if (State <= State.Initialized)
            return;
        if (State is State.Paused or State.Stopped or State.EndOfStream)
            return;
        if (State != State.Playing)
        {
            RaiseError($"Cannot pause in current state {State}");
            return;
        }

        try
        {
            await RunOnRenderThreadAsync(() =>
            {
                _pauseTimer?.Dispose();
                _pauseTimer = null;
                EnqueuePayload(new MFDrawPayload(HandlerCommand.Pause));
                State = State.Paused;

                InvokeOnMainThread(() =>
                {
                    _pauseTimer = DispatcherTimer.Run(() =>
                    {
                        if (State == State.Paused)
                            EnqueuePayload(new MFDrawPayload(HandlerCommand.Step));
                        return State == State.Paused;
                    }, TimeSpan.FromMilliseconds(PausedTimerInterval), DispatcherPriority.Background);
                });
            });
            _mediaPlayer.Pause();
        }
        catch (Exception e)
        {
            RaiseError(e.Message);
        }
    }

    /// <summary>
    /// Only Playing or Paused sessions can stop. The chain is retired to the disposal queue rather
    /// than disposed here, and rewinding to the start happens on the next DoPlayAsync.
    /// </summary>
    protected override async Task DoStopAsync()
    {
        if (State <= State.Initialized)
            return;
        if (State is State.Stopped or State.EndOfStream)
            return;
        if (State is not State.Playing and not State.Paused)
        {
            RaiseError($"Cannot stop in current state {State}");
            return;
        }

        try
        {
            _pauseTimer?.Dispose();
            _pauseTimer = null;

            await RunOnRenderThreadAsync(() =>
            {
                State = State.Stopped;
                EnqueuePayload(new MFDrawPayload(HandlerCommand.Clear));
            });
            ClearFramechain();
            _mediaPlayer.Stop();
            RaisePropertyChanged(nameof(Position));
        }
        catch (Exception e)
        {
            RaiseError(e.Message);
        }
    }

    
    /// <summary>
    /// Stages the buffering pair and flushes it, which raises both properties through
    /// OnFlushDirtyProperties.
    /// </summary>
    private void UpdateBufferingProgress()
    {
        SetPendingBuffering(_mediaPlayer?.IsBuffering ?? false);
        SetPendingBufferProgress(_mediaPlayer?.BufferingProgess);
        Flush(FlushFlags.Buffering);
    }

    /// <summary>
    /// Maps each flushed flag to its notifications; Position is copied from the pending value
    /// staged by the TimeUpdate event.
    /// </summary>
    protected override void OnFlushDirtyProperties(FlushFlags changed)
    {
        if (changed.HasFlag(FlushFlags.Position))
            SetAndRaise(ref _position, GetPendingPosition(), nameof(Position));
        
        if (changed.HasFlag(FlushFlags.Buffering))
        {
            OnPropertyChanged(nameof(BufferProgress));
            OnPropertyChanged(nameof(IsBuffering));
        }
        
        if (changed.HasFlag(FlushFlags.Statistics))
            OnPropertyChanged(nameof(Statistics));
    }

    protected override Task DoReleaseAsync()
    {
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Set by SetTargetVisual and consumed by the first pass of Render's draw loop.
    /// </summary>
    private bool _visualTargetChanged;

    /// <summary>
    /// Only UriSource, StreamSource and StorageFileSource are accepted, and only in active states.
    /// The old chain is retired and a rebuild flagged before the player is replaced.
    /// </summary>
    protected override async Task DoSetSourceAsync(MediaSource source)
    {
        switch (source)
        {
            case null:
                RaiseError("Source cannot be null.");
                return;
            case not (UriSource or StreamSource or StorageFileSource):
                RaiseError("MediaFoundation Backend only supports UriSource, StreamSource and StorageFileSource media sources at the moment.");
                return;
        }
        if (State < State.Initialized || State >= State.Closing)
            return;

        ClearFramechain();
        _recreateFrameChain = true;
        await EnqueuePayloadAsync(new MFDrawPayload(HandlerCommand.Clear));
        
        if (_mediaPlayer != null)
        {
            // Unsubscribing before disposal keeps events of the old player from reaching the
            // handler.
            _mediaPlayer.MediaEvent -= MediaPlayer_MediaEvent;
            _mediaPlayer.Dispose();
        }
        
        _mediaPlayer = new MFPlayer(_dxgiDeviceManager!);
        _mediaPlayer.MediaEvent += MediaPlayer_MediaEvent;
        {
            try
            {
                // Stored volume and loop are applied before SetSource, so the new media opens with
                // them.
                _mediaPlayer.Volume = _volume;
                _mediaPlayer.Loop = _loop;
                _mediaPlayer.SetSource(source);
                
                await RunOnRenderThreadAsync(() =>
                {
                    State = State.Opening;
                    SetSource(source);
                });
            }
            catch (Exception e)
            {
                RaiseError(e.Message);
            }
        }
    }

    /// <summary>
    /// Only Opening or Stopped can prepare: the state passes Open then Ready, and playback starts
    /// at once when PlaybackMode is Play.
    /// </summary>
    protected override async Task DoPrepareAsync()
    {
        if (State is State.Opening or State.Stopped)
        {
            await RunOnRenderThreadAsync(() =>
            {
                State = State.Open;
                OnPropertyChanged(nameof(Volume));
            });
            await SetState(State.Ready);
            if (PlaybackMode == MediaPlayerLoadedBehavior.Play)
            {
                await DoPlayAsync();
            }
        }
        else
        {
            RaiseError("Cannot prepare in current state.");
        }
    }

    /// <summary>
    /// Runs only when a visual exists. The mode handler is detached before being attached again, so
    /// it is never subscribed twice; the old chain is destroyed, a new one created, and the format
    /// pass reruns so the next Render rebuilds at the current size.
    /// </summary>
    private async Task SetTargetVisual()
    {
        if (_visual != null)
        {
            if (_standaloneRenderer != null)
            {
                _standaloneRenderer.ModeChanged -= RendererModeChanged;
                EnqueuePayload(new MFDrawPayload(HandlerCommand.Dispose));
            }

            DestroyFramechain();

            if (_standaloneRenderer != null)
            {
                _standaloneRenderer.ModeChanged += RendererModeChanged;
                CreateFramechain();
                await RunOnRenderThreadAsync(() =>
                {
                    if (HasVideo)
                        EnqueuePayload(new MFDrawPayload(HandlerCommand.Start));
                });
            }

            // Makes Render draw one frame even while paused, so the new target is not left empty.
            _visualTargetChanged = true;
            await OnMediaFormatChangeAsync();
        }
    }

    protected override void OnTargetVisualUpdated()
    {
        base.OnTargetVisualUpdated();

        // Posted to the UI thread after the base update has run.
        Dispatcher.UIThread.Post(async () =>
        {
            await SetTargetVisual();
        });
    }

    private MFInteropMode _currentInteropMode;
    /// <summary>
    /// Repeated notifications of the same mode are ignored; a real change only flags a rebuild on
    /// the render thread. The first comparison is against the enum's default value.
    /// </summary>
    private void RendererModeChanged(object? sender, MFMediaRenderer.ModeChangedEventArgs e)
    {
        if (e.InteropMode == _currentInteropMode)
            return;
        
        _currentInteropMode = e.InteropMode;

        RunOnRenderThread(RequestFrameChainRecreation);
    }

    /// <summary>
    /// Retires the current chain to the disposal queue instead of disposing it, leaving disposal to
    /// Render or DoUnInitializeAsync.
    /// </summary>
    private void ClearFramechain()
    {
        if (_frameChainDisposable != null)
            _oldFramechainDisposals?.Enqueue(_frameChainDisposable);
        _frameChainDisposable = null;
        _producer = null;
        _consumer = null;
    }

    /// <summary>
    /// Teardown order: detach the mode handler, stop the timer and clear on the render thread,
    /// dispose the player before the device manager it was created on, send Dispose, drain retired
    /// chains, dispose the current chain, then clear the source and mark Uninitialized.
    /// </summary>
    protected override async Task DoUnInitializeAsync()
    {
        try
        {
            if (_standaloneRenderer != null)
            {
                _standaloneRenderer.ModeChanged -= RendererModeChanged;
            }
            await RunOnRenderThreadAsync(() =>
            {
                _pauseTimer?.Dispose();
                _pauseTimer = null;

                State = State.Uninitializing;
                EnqueuePayload(new MFDrawPayload(HandlerCommand.Clear));
            });
            
            if (_mediaPlayer != null)
            {
                _mediaPlayer.MediaEvent -= MediaPlayer_MediaEvent;
                _mediaPlayer.Dispose();
            }

            _mediaPlayer = null;

            await EnqueuePayloadAsync(new MFDrawPayload(HandlerCommand.Dispose));

            if (_oldFramechainDisposals != null)
            {
                while (_oldFramechainDisposals.TryDequeue(out var d))
                    d.Dispose();   
            }

            _frameChainDisposable?.Dispose();
            _frameChainDisposable = null;
            _producer = null;
            _consumer = null;
        
            _device = null;
        
            _dxgiDeviceManager?.Dispose();
            _dxgiDeviceManager = null;
            
            await RunOnRenderThreadAsync(() =>
            {
                SetSource(null);
                
                State = State.Uninitialized;
            });
        }
        catch (Exception e)
        {
            RaiseError(e.Message);
        }
    }
}
