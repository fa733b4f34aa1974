/*
 * Plays media on Apple platforms by driving an AvFoundationDecoder and showing its frames in one
 * of two ways. One way is a GPU presenter whose visual is attached as a child composition visual.
 * The other is draw payloads sent to a custom visual handler that reads from a frame chain.
 * Initialization creates the decoder and probes for the GPU presenter. Setting a source hands a
 * URI to the decoder and moves to Idle. Preparing waits for the decoder's metadata, publishes it
 * and wires the frame path through RefreshHandler. Play, pause and stop then switch the decoder
 * and the active frame path together.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Rendering.Composition;
using Avalonia.Media.AVFoundation.Interop.CoreMedia;
using Avalonia.Media.AVFoundation.Interop.CoreVideo;

namespace Avalonia.Media.AVFoundation;

internal class AvFoundationCompositionBackend
    : CompositionVisualSurfaceMediaBackend<AvFoundationMediaRenderer>
{
    /// <summary>
    /// Null on any other OS; DoInitializeAsync then fails at once, and the value also appears in
    /// source-validation error messages.
    /// </summary>
    private static readonly string? s_platformName = OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsIOS() ? "iOS" : null;

    private MediaSource? _source;
    private TimeSpan _position;
    private bool _isMuted;
    private bool _hasVideo;
    /// <summary>
    /// Starts true, but CleanupCurrentPlaybackState sets it to false until DoPrepareAsync publishes
    /// the decoder's own answer.
    /// </summary>
    private bool _isSeekable = true;
    private TimeSpan? _duration;
    private bool _isLoopingEnabled;
    /// <summary>
    /// Native duration kept beside the TimeSpan so the Position setter can build a seek target in
    /// the media's own timescale.
    /// </summary>
    private CMTime? _durationCgTime;
    /// <summary>
    /// Null until preparation succeeds; RefreshHandler, SetCustomVisualHandler and
    /// AttachGpuVisualToCurrentTarget do nothing while it is null.
    /// </summary>
    private Size? _mediaSize;
    private double _volume = 1;

    private AvFoundationDecoder? _decoder;
    private AvFoundationGpuPresenter? _gpuPresenter;
    private CompositionSurfaceVisual? _gpuVisual;
    /// <summary>
    /// Chosen once in DoInitializeAsync from whether a GPU presenter could be created; every later
    /// branch between GPU and draw-payload presentation reads it.
    /// </summary>
    private bool _useGpuPath;
    /// <summary>
    /// Read by GpuPumpCallback to decide whether to re-register itself, so clearing it ends the
    /// per-refresh chain.
    /// </summary>
    private bool _gpuPumping;
    private Compositor? _compositor;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so that at most one pump is pending on the control thread
    /// at a time.
    /// </summary>
    private int _pumpQueued;

    /// <summary>
    /// The renderer gets QueuePump so that render-side requests also pull the next decoded frame.
    /// </summary>
    protected override AvFoundationMediaRenderer CreateRenderer(
        Action renderRequested,
        Action stopRequested)
        => new(renderRequested, stopRequested, QueuePump);

    protected override AvFoundationMediaRenderer DeferredCreateStandaloneRenderer()
        => new(QueuePump);

    public override event EventHandler<NaturalSizeChangedEventArgs>? NaturalSizeChanged;

    /// <summary>
    /// Coalesces pump requests: the first caller sets the flag to 1 and posts work, and later
    /// callers see 1 and return. For example, three calls made before the control thread runs
    /// produce one PumpOnce. The flag is reset in finally, so an exception in PumpOnce does not
    /// block later pumps.
    /// </summary>
    private void QueuePump()
    {
        if (Interlocked.Exchange(ref _pumpQueued, 1) == 1)
            return;

        PostControl(() =>
        {
            try
            {
                if (_decoder is null)
                    return;

                var result = _decoder.PumpOnce();

                // Position is only published when the decoder knows the duration; it is marked
                // dirty and copied into the field later by OnFlushDirtyProperties.
                if (result.HasDuration)
                {
                    SetCurrentPosition(result.Position);
                    AddDirtyProperty(BackendProperty.Position);
                }

                // While playing, presentation continues by itself; a frame written while not
                // playing (such as after a seek) needs a single Step to show.
                if (result.WroteFrame && !result.IsPlaying)
                    PostRender(OnPausedFrameReady);
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _pumpQueued, 0);
            }
        });
    }

    protected override void OnFlushDirtyProperties(BackendProperty changedProperties)
    {
        // Stopped and Ended keep the zero position set by their own handlers instead of taking the
        // decoder's current position.
        if (changedProperties.HasFlag(BackendProperty.Position) &&
            PlaybackState is not PlaybackState.Stopped and not PlaybackState.Ended)
        {
            SetField(ref _position, GetCurrentPosition(), nameof(Position));
        }
    }
    
    public override MediaSource? Source => _source;

    private void SetSource(MediaSource? source) =>
        SetField(ref _source, source, nameof(Source));

    public override TimeSpan Position
    {
        get => _position;
        set
        {
            // Writes are ignored unless the decoder exists, both forms of the duration are known,
            // and the state is Ready, Playing or Paused. The stored field changes without a change
            // notification.
            if (_decoder is null || !Duration.HasValue || !_durationCgTime.HasValue ||
                PlaybackState is not PlaybackState.Ready and not PlaybackState.Playing and not PlaybackState.Paused)
                return;

            _position = value;

            // Maps the target to the native timescale through a fraction of the duration. For
            // example, a duration of 6000 at timescale 600 (10 s) and a target of 2.5 s give 0.25,
            // so 6000 × 0.25 = 1500 and the result is CMTime(1500, 600).
            var targetNormalized =
                (float)(_position.TotalSeconds / Duration.Value.TotalSeconds);

            var timeScale = _durationCgTime.Value.TimeScale;
            var newCmVal = (long)(_durationCgTime.Value.Value * targetNormalized);

            var newCmTime = new CMTime(newCmVal, timeScale);

            // The seek itself runs on the control thread, so it is ordered with pumps and other
            // decoder calls posted there.
            PostControl(() =>
            {
                _decoder?.Seek(newCmTime);
            });
        }
    }

    public override TimeSpan? Duration => _duration;
    public override bool IsSeekable => _isSeekable;
    public override bool IsBuffering => false;
    public override double? BufferProgress { get; }
    public override bool HasVideo => _hasVideo;

    public override double Volume
    {
        get => _volume;
        set
        {
            // Always stored, so a value set before a source exists still reaches the decoder
            // through SetSource later.
            _volume = value;

            if (_isMuted)
                return;

            // Relies on the declared order of PlaybackState: only states from Unloaded up to, but
            // not including, Unloading forward the volume.
            if (PlaybackState is < PlaybackState.Unloaded or >= PlaybackState.Unloading)
                return;

            _decoder?.SetVolume(_volume);
        }
    }

    public override bool IsLoopingEnabled
    {
        get => _isLoopingEnabled;
        set
        {
            // Skips the decoder call and the notification when the value is unchanged; the decoder
            // is also given the stored value when a source is set.
            if (_isLoopingEnabled == value)
                return;

            _isLoopingEnabled = value;
            _decoder?.SetLoopingEnabled(_isLoopingEnabled);

            OnPropertyChanged(nameof(IsLoopingEnabled));
        }
    }

    public override bool IsMuted
    {
        get => _isMuted;
        set
        {
            // Unlike Volume, a value set with no decoder or outside the active state range is
            // dropped, not stored.
            if (PlaybackState is < PlaybackState.Unloaded or >= PlaybackState.Unloading || _decoder is null)
                return;
            _isMuted = value;
            _decoder.SetMuted(_isMuted);
        }
    }
    
    internal AVFoundationMediaStats Stats => new();
    public override MediaStatistics? Statistics => null;
    
    protected override async Task DoInitializeAsync()
    {
        if (s_platformName is null)
        {
            FailMediaStream($"s_platformName is null. The backend has been initialized from an unsupported platform.");
            return;
        }
        // Only None or Uninitialized may proceed; Loading and Unloaded are reported as duplicate
        // initialization, and every other state is rejected below.
        if (PlaybackState is PlaybackState.Loading or PlaybackState.Unloaded)
        {
            FailMediaStream($"Backend is already initializing or initialized.");
            return;
        }
        
        if (PlaybackState is PlaybackState.None or PlaybackState.Uninitialized)
        {
            await SetPlaybackStateAsync(PlaybackState.Loading);
            
            try
            {
                DisposeMediaResources();

                // The decoder receives PostControl so that its own work can be marshalled to the
                // control thread.
                _decoder = new AvFoundationDecoder(PostControl);
                // End of playback is handed to HandlePlaybackCompletedAsync through Post and is
                // not handled inside the decoder's callback.
                _decoder.PlaybackEnded += () => Post(HandlePlaybackCompletedAsync);
                // A decoder request for a new frame becomes a pump on the GPU path or a Wake
                // command to the custom visual handler on the render path.
                _decoder.CompositionUpdateNeeded += delegate
                {
                    if (_useGpuPath)
                    {
                        QueuePump();
                    }
                    else
                    {
                        PostRender(() => SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Wake, null, default)));
                    }
                };

                // The GPU presenter is only tried when attached to a target visual. The compositor
                // is read on the control thread and the presenter is created on the UI thread; a
                // null presenter leaves the draw-payload path in use.
                if (!IsStandaloneMode && TargetVisual is not null)
                {
                    await PostControlAsync(() =>
                    {
                        var visual = ElementComposition.GetElementVisual(TargetVisual);
                        _compositor = visual?.Compositor;
                    });

                    if (_compositor != null)
                    {
                        _gpuPresenter = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                            () => AvFoundationGpuPresenter.TryCreateAsync(_compositor));
                    }
                }
                _useGpuPath = _gpuPresenter != null;

                if (_useGpuPath)
                {
                    // Registers a callback that discards frames; RefreshHandler replaces it with a
                    // presenting one once the video size is known.
                    _decoder.SetGpuFrameCallback((_, _) => { });
                }

                await SetPlaybackStateAsync(PlaybackState.Unloaded);
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
            
        }
        else
        {
            FailMediaStream($"Backend is in an invalid state {PlaybackState} to call InitializeAsync with.");
        }
    }

    private async Task HandlePlaybackCompletedAsync()
    {
        // Does nothing during teardown, so a late end-of-playback notification cannot move a
        // closing backend to Ended.
        if (PlaybackState is PlaybackState.Unloading or PlaybackState.Closing or PlaybackState.Closed)
            return;

        SetCurrentPosition(TimeSpan.Zero);

        await PostControlAsync(() =>
        {
            if (_useGpuPath)
            {
                _gpuPresenter?.Clear();
                // Dropping the visual means the next play creates a fresh one through
                // AttachGpuVisualToCurrentTarget.
                _gpuVisual = null;
            }
            else
            {
                SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Clear, null, default));
            }

            SetField(ref _position, TimeSpan.Zero, nameof(Position));
            PlaybackState = PlaybackState.Ended;
        });
    }

    private void OnPausedFrameReady()
    {
        // Only the draw-payload path needs an explicit Step; the GPU path presents through its
        // frame callback.
        if (PlaybackState == PlaybackState.Paused && !_useGpuPath)
        {
            SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Step, null, default));
        }
    }
    

    private async Task CleanupCurrentPlaybackState(bool clearVisual = true)
    {
        // Both frame outputs are detached first, so the decoder stops delivering frames before the
        // visuals and cached size are cleared.
        _decoder?.SetGpuFrameCallback(null);
        _decoder?.SetFrameWriter(null, null);

        _mediaSize = null;
        _durationCgTime = null;

        SetCurrentPosition(TimeSpan.Zero);

        // Published properties change on the control thread, with the same thread rules as the
        // other SetField calls.
        await PostControlAsync(() =>
        {
            SetField(ref _hasVideo, false, nameof(HasVideo));
            SetField(ref _duration, null, nameof(Duration));
            SetField(ref _isSeekable, false, nameof(IsSeekable));
            SetField(ref _position, TimeSpan.Zero, nameof(Position));

            if (clearVisual)
            {
                if (_useGpuPath)
                {
                    _gpuPresenter?.Clear();
                    _gpuVisual = null;
                }
                else
                {
                    SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Clear, null, default));
                }
            }
        });
    }

    protected override async Task DoPrepareAsync()
    {
        // Idle is reached through DoSetSourceAsync and Stopped through DoStopAsync; any other
        // state fails.
        if (PlaybackState is PlaybackState.Stopped or PlaybackState.Idle)
        {
            if (_decoder is null)
            {
                FailMediaStream($"Decoder is not initialized.");
                return;
            }

            await PostControlAsync(()  =>
            {
                PlaybackState = PlaybackState.Buffering;
                // Raised so that listeners read Volume again when buffering starts.
                OnPropertyChanged(nameof(Volume));
            });

            try
            {
                // Races the decoder against a delay that is cancelled after 30 seconds. If the
                // delay's task finishes first, preparation is reported as timed out. Nothing here
                // cancels prepareTask itself.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                
                var prepareTask = _decoder.PrepareAsync();
                var prepareCompletedTask = await Task.WhenAny(
                    prepareTask,
                    Task.Delay(Timeout.Infinite, cts.Token));

                if (!ReferenceEquals(prepareCompletedTask, prepareTask))
                {
                    FailMediaStream($"Media preparation timed out.");
                    return;
                }

                // Awaiting the finished task again gives its result and rethrows its exception
                // into the catch below.
                AvFoundationPreparedInfo info = await prepareTask;
                
                _mediaSize = info.VideoSize;
                _durationCgTime = info.Duration;

                await PostControlAsync(() =>
                {
                    SetField(ref _hasVideo, info.HasVideo, nameof(HasVideo));
                    SetField(ref _isSeekable, info.IsSeekable, nameof(IsSeekable));
                    SetField(ref _duration, info.Duration is not null
                        ? TimeSpan.FromSeconds(info.Duration.Value.Seconds)
                        : null, nameof(Duration));
                });

                // The frame path is wired before Ready is announced, so a play that follows
                // already has somewhere to draw.
                await RefreshHandler();

                await SetPlaybackStateAsync(PlaybackState.Ready);

                // Only the default LoadedBehavior starts playback automatically; any other value
                // leaves the media Ready.
                if (LoadedBehavior != default)
                    return;

                await DoPlayAsync();
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
        }
        else
        {
            FailMediaStream($"Cannot prepare in current state.");
        }
    }

    protected override async Task DoPlayAsync()
    {
        // Calls at or below Unloaded, or while already playing, are ignored; Idle, Buffering and
        // similar states fall through to the failure below.
        if (PlaybackState is <= PlaybackState.Unloaded or PlaybackState.Playing)
            return;

        if (PlaybackState is PlaybackState.Ended or PlaybackState.Paused or PlaybackState.Stopped or PlaybackState.Ready)
        {
            try
            {
                _decoder?.Play();

                await PostControlAsync(() =>
                {
                    // The GPU visual is created again each time playback starts, because Ended and
                    // Stop clear or drop it, and then the per-refresh pump starts.
                    if (_useGpuPath)
                    {
                        _gpuPresenter?.Resume();
                        AttachGpuVisualToCurrentTarget();
                        StartGpuPump();
                    }
                    else
                    {
                        SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Resume, null, default));
                    }

                    PlaybackState = PlaybackState.Playing;
                });
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
        }
        else
        {
            FailMediaStream($"Cannot play in current state {PlaybackState}");
        }
    }

    protected override async Task DoPauseAsync()
    {
        // Repeated or harmless pauses are ignored; only Playing can actually pause, and other
        // states fail.
        if (PlaybackState is <= PlaybackState.Unloaded or PlaybackState.Paused or PlaybackState.Stopped or PlaybackState.Ended)
            return;

        if (PlaybackState is PlaybackState.Playing)
        {
            try
            {
                _decoder?.Pause();

                await PostControlAsync(() =>
                {
                    if (_useGpuPath)
                    {
                        // On the GPU path, stopping the pump is enough; the last presented frame
                        // stays in the visual.
                        StopGpuPump();
                    }
                    else
                    {
                        SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Pause, null, default));
                    }

                    PlaybackState = PlaybackState.Paused;
                });
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
        }
        else
        {
            FailMediaStream($"Cannot pause in current state {PlaybackState}");
        }
    }

    protected override async Task DoStopAsync()
    {
        // Already stopped or ended is a no-op; only Playing or Paused can stop.
        if (PlaybackState is <= PlaybackState.Unloaded or PlaybackState.Stopped or PlaybackState.Ended)
            return;

        if (PlaybackState is PlaybackState.Playing or PlaybackState.Paused)
        {
            try
            {
                _decoder?.StopAndReset();

                // The decoder-side position is reset before the published field, so a flush of
                // dirty properties cannot restore an old position.
                SetCurrentPosition(TimeSpan.Zero);
                await PostControlAsync(() =>
                {
                    SetField(ref _position, TimeSpan.Zero, nameof(Position));

                    if (_useGpuPath)
                    {
                        StopGpuPump();
                        // The pump is stopped before the presenter is cleared, so no further frame
                        // is pulled into the cleared visual.
                        _gpuPresenter?.Clear();
                    }
                    else
                    {
                        SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Clear, null, default));
                    }

                    PlaybackState = PlaybackState.Stopped;
                });
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
        }
        else
        {
            FailMediaStream($"Cannot stop in current state {PlaybackState}");
        }
    }

    protected override async Task DoReleaseAsync()
    {
        if (PlaybackState is PlaybackState.Stopped or PlaybackState.Ended or PlaybackState.Paused or PlaybackState.Failed or PlaybackState.Playing)
        {
            // Playing or Paused media goes through the full stop first, so the visual is cleared
            // and the state is Stopped before unloading.
            bool needsStop = PlaybackState is PlaybackState.Playing or PlaybackState.Paused;
            if (needsStop)
            {
                await DoStopAsync();
            }

            // The decoder is kept, so after Unloaded a new source can be set without initializing
            // again.
            await SetPlaybackStateAsync(PlaybackState.Unloading);

            try
            {
                await SetPlaybackStateAsync(PlaybackState.Unloaded);
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
        }
        else
        {
            FailMediaStream($"Cannot release in current state {PlaybackState}");
        }
    }

    private async Task RefreshHandler()
    {
        // Before preparation there is no size for a frame chain or visual, so nothing is wired.
        if (_mediaSize is null)
        {
            return;
        }

        // GPU path: attach a visual sized to the media and present each decoded pixel buffer on
        // the UI thread.
        if (_useGpuPath && _gpuPresenter is not null && TargetVisual is not null)
        {
            await PostControlAsync(() =>
            {
                AttachGpuVisualToCurrentTarget();
            });

            // The size is captured as a local because CleanupCurrentPlaybackState nulls _mediaSize
            // while callbacks may still be queued.
            var mediaSize = _mediaSize.Value;
            _decoder?.SetGpuFrameCallback((pixelBuffer, timestamp) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    async () =>
                    {
                        try
                        {
                            await _gpuPresenter!.PresentAsync(pixelBuffer, mediaSize);
                        }
                        catch
                        {
                            // If presenting fails, the buffer is disposed here; on success,
                            // disposing it is left to PresentAsync.
                            pixelBuffer.Dispose();
                        }
                    });
            });
        }
        else
        {
            // Draw-payload path: outside standalone mode, the custom visual handler is rebuilt; a
            // frame chain sized to the video then becomes the decoder's write target.
            if (!IsStandaloneMode)
                await PostControlAsync(() =>
                {
                    DisposeMediaResources();
                    CreateCustomVisualHandler();
                });

            var frameChain = new AvFoundationFrameChain(_mediaSize.Value);

            _decoder?.SetFrameWriter(frameChain.Writer, _mediaSize.Value);

            // The Update payload gives the handler the chain's message and a drawing rectangle of
            // the full video size.
            await UpdateDrawPayloadAsync(new AvFoundationDrawPayload(HandlerCommand.Update, frameChain.Message, new Rect(_mediaSize.Value)));
        }

        await PostControlAsync(() =>
        {
            // _mediaSize is not null here because of the check at the top, and the event is raised
            // on the control thread.
            NaturalSizeChanged?.Invoke(this, new NaturalSizeChangedEventArgs(_mediaSize.Value));

            // Presentation is restarted to match the current state: Playing resumes or starts the
            // pump, and the draw-payload path is otherwise paused, with one Step when Paused so a
            // frame is visible.
            if (PlaybackState == PlaybackState.Playing)
            {
                if (_useGpuPath)
                {
                    StartGpuPump();
                }
                else
                {
                    SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Resume, null, default));
                }
            }
            else if (!_useGpuPath)
            {
                SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Pause, null, default));

                if (PlaybackState == PlaybackState.Paused)
                    SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Step, null, default));
            }
        });
    }

    protected override async Task DoUnInitializeAsync()
    {
        if (PlaybackState is PlaybackState.Closing or PlaybackState.Closed)
        {
            FailMediaStream($"Backend is already uninitializing or uninitialized.");
            return;
        }

        // Order matters: frame outputs are detached and the visual cleared before the source and
        // decoder are disposed.
        await SetPlaybackStateAsync(PlaybackState.Closing);

        try
        {
            await CleanupCurrentPlaybackState(clearVisual: true);

            _source?.Dispose();
            await PostControlAsync(() =>
            {
                SetSource(null);
            });

            _decoder?.Dispose();
            _decoder = null;

            // The pump is stopped before the presenter goes, and the field is nulled before the
            // await so other code no longer sees a presenter being disposed.
            StopGpuPump();
            if (_gpuPresenter is not null)
            {
                var presenter = _gpuPresenter;
                _gpuPresenter = null;
                _gpuVisual = null;
                // The presenter is disposed on the UI thread, the same thread it was created on.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await presenter.DisposeAsync();
                });
            }

            _useGpuPath = false;

            await SetPlaybackStateAsync(PlaybackState.Closed);
        }
        catch (Exception e)
        {
            FailMediaStream(e.Message);
        }
    }

    protected override async Task DoSetSourceAsync(MediaSource? inSource)
    {
        if (inSource is null)
        {
            FailMediaStream($"Source cannot be null.");
            return;
        }

        if (inSource is not (UriSource or StorageFileSource))
        {
            FailMediaStream($"Backend only supports UriSource or StorageFileSource media sources at the moment.");
            return;
        }

        // Sources are accepted from Unloaded up to, but not including, Unloading; playing or
        // paused media is stopped first.
        if (PlaybackState is >= PlaybackState.Unloaded and < PlaybackState.Unloading)
        {
            if (_decoder is null)
            {
                FailMediaStream("Decoder is not initialized.");
                return;
            }

            if (PlaybackState is PlaybackState.Playing or PlaybackState.Paused)
            {
                await DoStopAsync();
            }

            try
            {
                await CleanupCurrentPlaybackState();

                Uri? uri = null;
                switch (inSource)
                {
                    case StorageFileSource storageFileSource:
                        uri = storageFileSource.Source.Path;
                        break;
                    case UriSource uriSource:
                        uri = uriSource.Source;
                        break;
                    case StreamSource streamSource:
                        if (!streamSource.IsSeekable)
                        {
                            FailMediaStream($"Unseekable streams not supported in {s_platformName} for now.");
                        }
                        FailMediaStream($"Stream sources are not supported by the AVFoundation backend yet.");
                        return;
                }

                if (uri is null)
                {
                    FailMediaStream($"Source provided an empty Uri.");
                    return;
                }

                // The prefix checks on the scheme accept file, http and https.
                if (!uri.Scheme.StartsWith("file") && !uri.Scheme.StartsWith("http"))
                {
                    FailMediaStream($"Only file:// and http(s):// Uri schemes are supported in {s_platformName}.");
                    return;
                }

                // Stored volume, mute and looping values are passed here, so settings changed
                // before the source existed take effect.
                _decoder.SetSource(uri, _volume, _isMuted, _isLoopingEnabled);

                await PostControlAsync(() =>
                {
                    // Idle is the state that DoPrepareAsync accepts; the previous source is
                    // disposed before it is replaced.
                    PlaybackState = PlaybackState.Idle;
                    Source?.Dispose();
                    SetSource(inSource);
                });
            }
            catch (Exception e)
            {
                FailMediaStream(e.Message);
            }
        }
        else
        {
            FailMediaStream($"The backend is in an invalid state to set a media source.");
            return;
        }
    }

    protected override void OnTargetVisualUpdated()
    {
        // Base handling and handler refresh run on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            base.OnTargetVisualUpdated();
            SetCustomVisualHandler();
        });
    }

    private void SetCustomVisualHandler()
    {
        // Before preparation there is nothing to present, so the target change is simply absorbed.
        if (_mediaSize is null)
            return;

        if (TargetVisual is null)
        {
            FailMediaStream("Backend needs a target visual for video presentation.");
            return;
        }

        // The old handler is told to dispose before RefreshHandler builds a new one;
        // RefreshHandler is started without being awaited.
        SendDrawPayload(new AvFoundationDrawPayload(HandlerCommand.Dispose, null, default));
        _ = RefreshHandler();
    }

    private void AttachGpuVisualToCurrentTarget()
    {
        if (_gpuPresenter is null || _compositor is null || TargetVisual is null || _mediaSize is null)
            return;

        // Each call creates a new visual sized to the media and installs it as the target's child
        // visual, replacing the previous one.
        _gpuVisual = _gpuPresenter.CreateVisual(_compositor, _mediaSize.Value);
        ElementComposition.SetElementChildVisual(TargetVisual, _gpuVisual);

    }

    private void StartGpuPump()
    {
        // The flag stops a second callback chain from starting when the pump is already running.
        if (_gpuPumping || _compositor is null)
            return;

        _gpuPumping = true;
        _compositor.RequestCompositionUpdate(GpuPumpCallback);
    }

    private void StopGpuPump()
    {
        // Only the flag changes; the registered callback sees false on its next run and does not
        // re-register, so the chain ends.
        _gpuPumping = false;
    }

    // Fires once per screen refresh during Playing — pull latest frame into the visual.
    private void GpuPumpCallback()
    {
        // Ends the chain once StopGpuPump has run or no compositor is available.
        if (!_gpuPumping || _compositor is null)
            return;

        // Because QueuePump coalesces, refreshes faster than the control thread never pile up more
        // than one pending frame pull.
        QueuePump();

        _compositor.RequestCompositionUpdate(GpuPumpCallback);
    }
}
