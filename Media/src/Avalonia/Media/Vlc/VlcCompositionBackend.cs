/*
 * Plays media through libvlc and shows its video in an Avalonia composition visual, as a
 * MediaBackend whose State moves through the Slot values. A single libvlc instance is built once
 * in the static constructor from platform options. Each backend takes a pooled or new
 * VlcMediaPlayer in DoInitializeAsync, wires its events and the video lock, unlock, display,
 * format and cleanup callbacks, and returns the player to the pool on uninitialize or dispose.
 * DoSetSourceAsync attaches a VlcMedia and DoPrepareAsync waits for parsing on local files. VLC's
 * format callback then sizes a VideoDisplayContext and frame chain, which SetVideoTarget hands to
 * the custom visual on the UI thread. Player events arrive on VLC threads and are queued with a
 * captured source generation, so work left over from a replaced media is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Media.Vlc.Interop;
using Avalonia.Media.Vlc.Managed;
using Avalonia.Media.Vlc.Managed.Event;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;

namespace Avalonia.Media.Vlc
{
    /// <summary>
    /// Uses VlcCompositionMediaRenderer as its renderer type. The base class calls the two factory
    /// methods below, and the Do*Async overrides carry out its requested state changes.
    /// </summary>
    internal class VlcCompositionBackend : MediaBackend<VlcCompositionMediaRenderer>, IDisposable
    {
            /// <summary>
            /// Passes the base class's attach and detach actions straight through to the renderer.
            /// </summary>
            protected override VlcCompositionMediaRenderer CreateRenderer(Action onAttach, Action onDetach)
            {
                return new VlcCompositionMediaRenderer(onAttach, onDetach);
            }

            /// <summary>
            /// Builds a renderer with no attach or detach actions, for the base class's standalone
            /// path.
            /// </summary>
            protected override VlcCompositionMediaRenderer DeferredCreateStandaloneRenderer()
            {
                return new VlcCompositionMediaRenderer();
            }

            /// <summary>
            /// Builds the libvlc instance arguments from the platform, then the configured
            /// verbosity, then any extra arguments, in that order. For example, Linux with
            /// LogVerbosity 2 and no extra arguments gives --no-video-title,
            /// --no-sub-autodetect-file, --aout=alsa, --verbose=2.
            /// </summary>
            public static string[] VlcPlatformParameters() 
            {
                List<string> options = ["" ];

                // Windows
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) 
                {
                    // On every platform the video title overlay and automatic loading of subtitle
                    // files are turned off. Windows also selects DirectSound for audio output.
                    options = [
                            "--no-video-title",
                            "--no-sub-autodetect-file",
                            "--aout=directsound"
                        ];
                }

                // Linux
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) 
                {
                    // Linux selects ALSA for audio output.
                    options = [
                            "--no-video-title",
                            "--no-sub-autodetect-file",
                            "--aout=alsa"
                        ];
                }

                // OSX
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) 
                {
                    // No --aout is given here, so libvlc picks its own audio output.
                    options = [
                            "--no-video-title",
                            "--no-sub-autodetect-file",
                        ];
                }

                // --- VLC Options Configuration ---
                var opts = PlayerConfiguration.Current?.VlcOptions;

                // Logging
                if (opts != null && opts.LogVerbosity > 0)
                {
                    // The verbosity is passed through as given, so 2 becomes --verbose=2. Zero, a
                    // negative value or a missing configuration takes the --quiet branch instead.
                    options.Add($"--verbose={opts.LogVerbosity}");
                }
                else
                {
                    options.Add($"--quiet");
                }

                // Additional Arguments
                if (opts != null && opts.AdditionalArgs != null && opts.AdditionalArgs.Length > 0)
                {
                    // Extra arguments are appended after the platform and logging flags.
                    options.AddRange(opts.AdditionalArgs);
                }
                return options.ToArray();
            }
            
            /// <summary>
            /// A collection of VLC initialization flags.
            /// </summary>
            private static readonly string[] _vlcOptions;
            /// <summary>
            /// The libvlc instance shared by every backend. Media are later created through each
            /// player's VlcInstance.
            /// </summary>
            private static readonly VlcObject _vlc;
            
            /// <summary>
            /// Held in a static field so the delegate handed to libvlc_log_set stays reachable for
            /// as long as the native instance may call it.
            /// </summary>
            private static readonly libvlc_log_cb _nativeLogCallback;
            
            /// <summary>
            /// The number of displayed frames that VideoDisplayCallback pushes to the visual after
            /// a seek or time update, while State is not Slot.Slot7.
            /// </summary>
            private readonly int _positionInvalidationFrames = 10;
            /// <summary>
            /// Holds players handed back by DoUnInitializeAsync and Dispose. DoInitializeAsync
            /// takes one from here before creating a new player.
            /// </summary>
            private static readonly ConcurrentBag<VlcMediaPlayer> s_playerPool = new();

            private MediaSource? _source;
            private VlcMediaPlayer? _vlcMediaPlayer;
            private VlcMedia? _currentMedia;
            private VlcBitmapFrameChain? _frameChain;
            /// <summary>
            /// The framebuffer lock and frame-chain lease are taken in VideoLockCallback and
            /// released in VideoUnlockCallback, so together they span the writing of one decoded
            /// frame.
            /// </summary>
            private ILockedFramebuffer? _bitmapLock;
            private IDisposable? _frameLease;

            /// <summary>
            /// The callback delegates live in fields so they are not collected while libvlc holds
            /// their function pointers.
            /// </summary>
            private libvlc_video_lock_cb? _lockCallback;
            private libvlc_video_unlock_cb? _unlockCallback;
            private libvlc_video_display_cb? _displayCallback;
            private libvlc_video_format_cb? _formatCallback;
            private libvlc_video_cleanup_cb? _cleanupCallback;

            /// <summary>
            /// Holds 0 or 1 and is changed only through Interlocked. It is 1 while a loop restart
            /// started in HandleVlcStateChangeAsync is in progress.
            /// </summary>
            private int _loopRestartPending;

            /// <summary>
            /// Normal GCHandles on the delegates above. They are freed in DoUnInitializeAsync or
            /// Dispose, after the player's callbacks have been cleared.
            /// </summary>
            private GCHandle _lockCallbackHandle;
            private GCHandle _unlockCallbackHandle;
            private GCHandle _displayCallbackHandle;
            private GCHandle _formatCallbackHandle;
            private GCHandle _cleanupCallbackHandle;

            /// <summary>
            /// Created when VLC reports 0 % cache and dropped at 100 %. It feeds
            /// UpdateBufferProgress and ResetBufferProgress.
            /// </summary>
            private BufferingSession? _bufferingSession;
            /// <summary>
            /// _mediaSize is the display size found by the format callback. _activeMediaSize is the
            /// size SetVideoTarget last passed on, and comparing the two lets repeat calls skip
            /// work.
            /// </summary>
            private Avalonia.Size? _mediaSize;
            private Avalonia.Size? _activeMediaSize;
            
            /// <summary>
            /// Runs once, before the first backend is used. It initializes the interop layer if
            /// needed, then builds the shared instance from VlcPlatformParameters, so configuration
            /// changed after this point does not alter the instance options.
            /// </summary>
            static unsafe VlcCompositionBackend()
            {
                if (!ApiManager.IsInitialized)
                {
                    ApiManager.Initialize();
                }

                _vlcOptions = VlcPlatformParameters();

                _vlc = new VlcObject(_vlcOptions);

                // Initialize an instance LOG callback handler
                _nativeLogCallback = NativeVlcLogCallback;
                // Installing this callback sends libvlc's log output to NativeVlcLogCallback in
                // place of libvlc's default handling.
                LibVlc.libvlc_log_set(_vlc.InstancePointer, _nativeLogCallback, null);
            }

            private static unsafe void NativeVlcLogCallback(void* data, libvlc_log_level level, vlc_log_t* ctx, byte* fmt, void* args)
            {
                // This callback is triggered on the VLC core thread.
                // Do NOT call managed logging functions here.
            }

            /// <summary>
            /// Raised from SetVideoTarget on the UI thread, with the display size, each time that
            /// method gets past its early returns.
            /// </summary>
            public override event EventHandler<NaturalSizeChangedEventArgs>? NaturalSizeChanged;

            public override MediaSource Source {get => _source;}

            /// <summary>
            /// DoSetSourceAsync calls this inside its UI-thread block, after the previous source
            /// has been disposed.
            /// </summary>
            private void SetSource(MediaSource source) => SetProperty(ref _source, source, nameof(Source));
            
            public override TimeSpan Position
            {
                get => _position;
                // A seek is applied only when there is a player, a known duration and State is
                // Slot.Slot6, Slot.Slot7 or Slot.Slot8. In any other case the value is dropped
                // without changing _position.
                set
                {
                    if (_vlcMediaPlayer == null || !Duration.HasValue || State is not
                            (Slot.Slot6 or Slot.Slot7 or Slot.Slot8))
                        return;

                    _position = value;
                    // libvlc positions are fractions of the length, so seeking to 30 s in a 120 s
                    // media sets 0.25.
                    _vlcMediaPlayer.Position = (float)(_position.TotalSeconds / Duration.Value.TotalSeconds);

                    // Re-arms the frame counter so the display callback shows frames at the new
                    // position even when State is not Slot.Slot7.
                    _positionInvalidate = _positionInvalidationFrames;
                }
            }

            public override TimeSpan? Duration {get => _duration;}

            public override bool IsSeekable { get => _isSeekable; }

            public override bool IsBuffering { get => _isBuffering; }

            public override double? BufferProgress { get => _bufferProgress; }

            public override bool HasVideo { get => _hasVideox; }

            public override double Volume 
            { 
                get => _volume;
                set 
                {
                    // The value is stored before any check, so a volume set while muted takes
                    // effect when IsMuted is cleared.
                    _volume = value;

                    if (_isMuted) 
                        return;
                     
                    // The player is changed only while State lies from Slot.Slot3 up to, but not
                    // including, Slot.Slot11 in enum order.
                    if (State is < Slot.Slot3 or >= Slot.Slot11)
                        return;

                    if (_vlcMediaPlayer is null) 
                    {
                        RaiseError("Backend _vlcMediaPlayer is already null."); 
                        return;
                    }
                
                    // libvlc takes volume as a percentage, so 0.75 becomes 75.
                    _vlcMediaPlayer.Volume = (int)(_volume * 100.0);
                }
            }

            public override bool IsLoopingEnabled 
            { 
                get => _loop;
                set 
                { 
                    if (_loop == value)
                        return;

                    _loop = value;
                    
                    // Clearing the pending flag lets HandleVlcStateChangeAsync handle Stopped and
                    // Ended events normally again, and makes a restart already underway stop after
                    // its Stop call.
                    if (!value)
                        Interlocked.Exchange(ref _loopRestartPending, 0);

                    RaisePropertyChanged(nameof(IsLoopingEnabled));
                }
            }

            public override bool IsMuted 
            { 
                get => _isMuted;
                set 
                { 
                    // Uses the same state range as the Volume setter. Outside that range, and when
                    // there is no player, _isMuted is left unchanged.
                    if (State is < Slot.Slot3 or >= Slot.Slot11)
                        return; 

                    // In most cases, Backend is always going to be available.
                    if (_vlcMediaPlayer is null)
                    {
                        RaiseError("Backend _vlcMediaPlayer is already null.");   
                        return;
                    }
                    
                    _isMuted = value;
                    
                    if (_isMuted)
                    {
                        // Muting sets the player volume to 0 but keeps _volume, so unmuting with a
                        // stored 0.5 restores a player volume of 50.
                        _vlcMediaPlayer.Volume = 0;
                        return;
                    }
                                 
                    _vlcMediaPlayer.Volume = (int)(_volume * 100.0); 
                }
            }
            
            internal MediaStats? Stats {get => null;}
            
            public override MediaStatistics Statistics 
            { 
                get => null;
            }

            /// <summary>
            /// Sets up one player for this backend. It moves through Slot.Slot2 and ends in
            /// Slot.Slot3 even when the setup raised an error.
            /// </summary>
            protected override async Task DoInitializeAsync()
            {
                if (_vlc is null)
                {
                    RaiseError("VLC is not initialized.");
                    return;
                }

                await ChangeStateAsync(Slot.Slot2);

                try
                {
                    // A player returned by an earlier backend is reused when the pool has one.
                    if (!s_playerPool.TryTake(out _vlcMediaPlayer))
                    {
                        _vlcMediaPlayer = _vlc.CreateMediaPlayer();
                    }
                    
                    // The delegates are stored in fields and pinned below, because libvlc keeps
                    // only their function pointers.
                    _lockCallback = VideoLockCallback;
                    _unlockCallback = VideoUnlockCallback;
                    _displayCallback = VideoDisplayCallback;
                    _formatCallback = VideoFormatCallback2; 
                    _cleanupCallback = VideoCleanupCallback;
                    
                    _lockCallbackHandle        = GCHandle.Alloc(_lockCallback);
                    _unlockCallbackHandle      = GCHandle.Alloc(_unlockCallback);
                    _displayCallbackHandle     = GCHandle.Alloc(_displayCallback);
                    _formatCallbackHandle      = GCHandle.Alloc(_formatCallback);
                    _cleanupCallbackHandle     = GCHandle.Alloc(_cleanupCallback);

                    // Events are wired before the video callbacks are installed. Each handler
                    // queues its work instead of running it on VLC's thread.
                    _vlcMediaPlayer.MediaStateChanged += VlcMediaPlayerMediaStateChanged;
                    _vlcMediaPlayer.PositionChanged += VlcMediaPlayerPositionChanged;
                    _vlcMediaPlayer.StatsChanged += VlcMediaPlayerStatsChanged;
                    _vlcMediaPlayer.TimeChanged += VlcMediaPlayerTimeChanged;
                    _vlcMediaPlayer.SeekableChanged += VlcMediaPlayerSeekableChanged;
                    _vlcMediaPlayer.LengthChanged += VlcMediaPlayerLengthChanged;
                    _vlcMediaPlayer.MediaPlayerBuffering += VlcMediaPlayerOnMediaPlayerBuffering;

                    // The opaque pointer is zero, because each callback reaches this instance
                    // through its delegate.
                    _vlcMediaPlayer.SetVideoDecodeCallback(
                            _lockCallback, _unlockCallback, _displayCallback, IntPtr.Zero
                    );

                    // The format callback sizes the buffers before the first lock, and the cleanup
                    // callback is paired with it.
                    _vlcMediaPlayer.SetVideoFormatCallback(_formatCallback, _cleanupCallback);
                }
                catch (Exception ex)
                {          
                    RaiseError(ex.Message);   
                }
                
                await ChangeStateAsync(Slot.Slot3);
            }

            /// <summary>
            /// libvlc calls this to release what the format callback set up. The work is queued
            /// rather than done on VLC's thread.
            /// </summary>
            private unsafe void VideoCleanupCallback(void* opaque)
            {
                EnqueueAsync(HandleVideoCleanupAsync);
            }

            private async Task HandleVideoCleanupAsync()
            {
                // Resets only when the player reports Stopped or Ended, so a cleanup that happens
                // during playback leaves Position and HasVideo alone.
                if (_vlcMediaPlayer != null && _vlcMediaPlayer.State is MediaState.Stopped or MediaState.Ended)
                {
                    await RunOnUIAsync(() => 
                    {
                        SetProperty(ref _position, TimeSpan.Zero, nameof(Position));
                        SetProperty(ref _hasVideox, false, nameof(HasVideo));
                        // Tells the visual to clear its frame.
                        SendMessage(new VlcDrawPayload(HandlerCommand.Clear, null, default));
                    });
                }
            }
            
            /// <summary>
            /// Incremented on each source change and each rebuild of the stream media for replay.
            /// Handlers read it on VLC's thread and later drop their queued work if it has moved
            /// on.
            /// </summary>
            int _sourceGeneration;

            private void VlcMediaPlayerStatsChanged(object? sender, EventArgs e)
            {
                // The generation is captured before queuing, so statistics from a replaced media
                // never raise Statistics.
                var gen = Volatile.Read(ref _sourceGeneration);
                Enqueue(() =>
                {
                    if (gen != Volatile.Read(ref _sourceGeneration)) return Task.CompletedTask;
                    NotifyPropertyLater(nameof(Statistics));

                    return Task.CompletedTask;
                });
            }

            /// <summary>
            /// Tears down what DoInitializeAsync built, moving through Slot.Slot13 to Slot.Slot14.
            /// A call that arrives already in either of those states only raises an error.
            /// </summary>
            protected override async Task DoUnInitializeAsync()
            {
                if (State is Slot.Slot13 or Slot.Slot14)
                {
                    RaiseError("Backend is already uninitializing or uninitialized.");
                    return;
                }

                await ChangeStateAsync(Slot.Slot13);

                if (_vlcMediaPlayer == null)
                {
                    await ChangeStateAsync(Slot.Slot14);
                    return;
                }
                
                // Unsubscribing comes before the stop, so the player's own stop events do not
                // queue work on a backend that is being torn down.
                _vlcMediaPlayer.MediaStateChanged -= VlcMediaPlayerMediaStateChanged;
                _vlcMediaPlayer.PositionChanged -= VlcMediaPlayerPositionChanged;
                _vlcMediaPlayer.StatsChanged -= VlcMediaPlayerStatsChanged;
                _vlcMediaPlayer.TimeChanged -= VlcMediaPlayerTimeChanged;
                _vlcMediaPlayer.SeekableChanged -= VlcMediaPlayerSeekableChanged;
                _vlcMediaPlayer.LengthChanged -= VlcMediaPlayerLengthChanged;
                _vlcMediaPlayer.MediaPlayerBuffering -= VlcMediaPlayerOnMediaPlayerBuffering;

                // DoStopAsync stops the player only from Slot.Slot7, Slot.Slot8 or Slot.Slot10,
                // and does nothing in other states.
                await DoStopAsync();
                
                // The renderer's Dispose message is awaited before the frame chain it draws from
                // is disposed further down.
                await PostMessageAsync(
                        new VlcDrawPayload(HandlerCommand.Dispose, null, default)
                );

                var player = _vlcMediaPlayer;
                // The field is cleared first, so queued handlers that test _vlcMediaPlayer for
                // null stop acting on this player.
                _vlcMediaPlayer = null;
                try
                {
                    player.Stop();
                    // The callbacks are removed before the player enters the pool, so a later
                    // owner's playback does not call into this instance.
                    player.SetVideoDecodeCallback(null, null, null, IntPtr.Zero);
                    player.SetVideoFormatCallback(null, null);
                    var oldMedia = _currentMedia;
                    _currentMedia = null;
                    // The media is detached from the player before it is disposed.
                    player.Media = null;
                    oldMedia?.StopParse();
                    oldMedia?.Dispose();
                    s_playerPool.Add(player);

                    // The handles are freed only after the player no longer holds the delegates'
                    // function pointers.
                    if (_lockCallbackHandle.IsAllocated)
                        _lockCallbackHandle.Free();

                    if(_unlockCallbackHandle.IsAllocated)
                        _unlockCallbackHandle.Free();

                    if (_displayCallbackHandle.IsAllocated)
                        _displayCallbackHandle.Free();

                    if(_formatCallbackHandle.IsAllocated)
                        _formatCallbackHandle.Free();

                    if(_cleanupCallbackHandle.IsAllocated)
                        _cleanupCallbackHandle.Free();
                    
                    // The frame resources and context are dropped last. A later format callback
                    // would have to build new ones.
                    _bitmapLock?.Dispose();
                    _bitmapLock = null;
                    _frameChain?.DisposeAll();
                    _frameChain = null;
                    _context = null;
                }
                catch (Exception e)
                {
                    RaiseError(e.Message);
                }

                await ChangeStateAsync(Slot.Slot14);
            }
            
            /// <summary>
            /// Replaces the media on the player. Errors are raised, not thrown, and State ends at
            /// Slot.Slot4 on success.
            /// </summary>
            protected override async Task DoSetSourceAsync(MediaSource? inSource)
            {
                if (inSource is null)
                {
                    RaiseError("Source cannot be null.");
                    return;
                }

                // Only these three source kinds are accepted. Each one is handled by a branch
                // below.
                if (inSource is not UriSource and not StreamSource and not StorageFileSource)
                {
                    RaiseError(
                            $@"VLC Backend only supports {nameof(UriSource)}, {nameof(StreamSource)} and {nameof(StorageFileSource)} media sources at the moment."
                    );
                    return;
                }

                // Uses the same range as Volume: from Slot.Slot3 up to, but not including,
                // Slot.Slot11.
                if (State is < Slot.Slot3 or >= Slot.Slot11)
                {
                    RaiseError("The backend is in an invalid state to set a media source.");
                    return;
                }

                if (_vlcMediaPlayer == null || _vlc == null)
                {
                    RaiseError("Backend _vlcMediaPlayer is null.");
                    return;
                }

                // If we are setting up a new media, we stop the player first so it is not running
                // while the old media is unwired. Also, kill the old media object to keep memory usage low.
                if (State is Slot.Slot6 or Slot.Slot7 or Slot.Slot8 or Slot.Slot10)
                {
                    if (_vlcMediaPlayer.State is not (MediaState.NothingSpecial or MediaState.Stopped))
                    {
                        _vlcMediaPlayer.Stop();
                    }

                    // Slot.Slot9 marks the stop while the old media is torn down. Slot.Slot4
                    // follows once the new media is attached.
                    await ChangeStateAsync(Slot.Slot9);
                }
                
                // Events already queued for the old media now fail their generation check.
                Interlocked.Increment(ref _sourceGeneration);
                // The frame buffers and context are dropped, so the next format callback builds
                // ones sized for the new media and SetVideoTarget sends the new chain to the
                // visual.
                _bitmapLock?.Dispose();
                _bitmapLock = null;
                _frameLease?.Dispose();
                _frameLease = null;
                _frameChain?.DisposeAll();
                _frameChain = null;
                _frameChainSentToRenderer = false;
                _context = null;

                try
                {                    
                    var oldMedia = _currentMedia;
                    if (oldMedia is not null)
                    {
                        // The old media's handlers are removed before parsing stops, so its late
                        // events do not reach this backend.
                        oldMedia.StateChanged -= NewMediaOnStateChanged;
                        oldMedia.ParsedChanged -= NewMediaOnParsedChanged;
                        oldMedia.StopParse();
                        oldMedia.Dispose();
                        _currentMedia = null;
                    }
                    
                    VlcMedia? newMedia = null;
                    if (inSource is UriSource uriSource)
                    {
                        // VlcInstance is never null since it is a non-nullable field for VlcMediaPlayer.
                        // VlcMedia will dispose itself at finalize. The MRL is the escaped form, as
                        // for a file source below.
                        newMedia = _vlcMediaPlayer!.VlcInstance.CreateMediaFromLocation(uriSource.Source.AbsoluteUri);
                    }
                    else if (inSource is StreamSource streamSource)
                    {
                        // The stream is handed to VLC as it is. No prepare wait is created for it,
                        // because its MRL is not a file URI.
                        newMedia = _vlcMediaPlayer!.VlcInstance.CreateMediaFromStream(streamSource.TargetStream);
                    }
                    else if (inSource is StorageFileSource fileSource)
                    {
                        // PreferStream opens a new read stream from the storage file. Otherwise
                        // the file's URI is used as a location.
                        if (fileSource.Priority == StorageFileSourcePriority.PreferStream)
                        {
                            var instance = _vlcMediaPlayer!.VlcInstance;
                            var stream = await fileSource.Source.OpenReadAsync();
                            newMedia = instance.CreateMediaFromStream(stream);
                        }
                        else
                        {
                            // Path may be null, which gives a null MRL; that is reported as an
                            // error, as is a blank one.
                            var mrl = fileSource.Source.Path?.AbsoluteUri;
                            if (string.IsNullOrWhiteSpace(mrl))
                            {
                                RaiseError("StorageFileSource URI is empty.");
                                return;
                            }

                            newMedia = _vlcMediaPlayer!.VlcInstance.CreateMediaFromLocation(mrl);
                        }
                    }
                    else
                    {
                        RaiseError("Unsupported source type.");
                        return;
                    }

                    if (newMedia is null)
                        throw new NullReferenceException(nameof(newMedia));
                    
                    // Wires and parses the media before the visual is cleared and State changes.
                    AttachMedia(newMedia);
                    
                    // Clears the old media's last frame from the visual.
                    await PostMessageAsync(new VlcDrawPayload(HandlerCommand.Clear, null, default));

                    // The state, the disposal of the previous source and the assignment of the new
                    // one happen together on the UI thread. The previous source is disposed before
                    // it is replaced.
                    await RunOnUIAsync(() => 
                    {
                        State = Slot.Slot4;
                        Source?.Dispose();
                        
                        // MS API on setting source, resets a lot of properties, so we need to follow suite.
                        SetSource(inSource);
                    });
                }
                catch (Exception ex)
                {
                    RaiseError(ex.Message);
                }
            }
            
            /// <summary>
            /// Volatile because queued state handling reads it while the property setter may change
            /// it.
            /// </summary>
            private volatile bool _loop;

            bool _hasVideox;

            private TimeSpan? _duration;
            
            private double? _bufferProgress; 
            
            private bool _isSeekable;

            /// <summary>
            /// True only for a StorageFileSource opened as a stream while State is Slot.Slot9 or
            /// Slot.Slot10, the states that stopping and reaching the end leave. Replay then opens
            /// a fresh stream and media.
            /// </summary>
            private bool ShouldRecreateStorageStreamMediaForReplay()
            {
                if (Source is not StorageFileSource { Priority: StorageFileSourcePriority.PreferStream })
                    return false;

                return State is Slot.Slot9 or Slot.Slot10;
            }

            private void AttachMedia(VlcMedia media)
            {
                // The same instance arguments are also added to each media.
                if (_vlcOptions is not null && _vlcOptions.Length > 0)
                {
                    media.AddOptions(_vlcOptions);
                }
                
                // Handlers are wired before the media is set on the player.
                media.StateChanged += NewMediaOnStateChanged;
                media.ParsedChanged += NewMediaOnParsedChanged;

                _vlcMediaPlayer!.Media = media;
                _currentMedia = media;
                
                // Ensure we wait for ParsedChanged on local playback: we need the decoded size BEFORE attaching the custom visual handler.
                var uri = media.Mrl;
                // Only file MRLs create a prepare wait, which DoPrepareAsync awaits. For streams
                // and network locations no wait exists, and the size comes later from the format
                // callback. Each call replaces any earlier wait.
                if (uri != null && new Uri(uri).Scheme == Uri.UriSchemeFile)
                    _prepareTcs = new TaskCompletionSource();
                else 
                    _prepareTcs = null;

                // Parsing starts only now that the handlers and the prepare wait exist, so a parse
                // that finishes at once is not missed.
                // This API is slow and can return bad results for media that are not in the playlist or media library.
                // (https://www.videolan.org/developers/vlc/doc/doxygen/html/group__libvlc__media.html)
                // NOTE: In LibVLC4 this API is being renamed to `libvlc_media_parse_request`, and calls are changed from sync to async.
                media.ParseWithOption(MediaParseOption.ParseNetwork, 0);
            }

            /// <summary>
            /// Does for the media what DoSetSourceAsync does, without changing State or Source. It
            /// bumps the generation, disposes the current media, and attaches one built on a newly
            /// opened stream.
            /// </summary>
            private async Task RecreateStorageStreamMediaForReplayAsync(StorageFileSource storageFileSource)
            {
                if (_vlcMediaPlayer == null)
                    throw new InvalidOperationException("Backend _vlcMediaPlayer is null.");

                // The bump makes events from the media being replaced fail their generation check.
                Interlocked.Increment(ref _sourceGeneration);

                var oldMedia = _currentMedia;
                if (oldMedia is not null)
                {
                    oldMedia.StateChanged -= NewMediaOnStateChanged;
                    oldMedia.ParsedChanged -= NewMediaOnParsedChanged;
                    oldMedia.StopParse();
                    oldMedia.Dispose();
                    _currentMedia = null;
                }

                var instance = _vlcMediaPlayer.VlcInstance;
                var stream = await storageFileSource.Source.OpenReadAsync();
                var newMedia = instance.CreateMediaFromStream(stream);

                AttachMedia(newMedia);
            }
            
            private void VlcMediaPlayerOnMediaPlayerBuffering(object? sender, MediaPlayerBufferingEventArgs e)
            {
                // NewCache is VLC's cache fill as a percentage. It is copied here, on VLC's
                // thread, before queuing.
                var prog = e.NewCache;
                var gen = Volatile.Read(ref _sourceGeneration);
                Enqueue(() =>
                {
                    if (gen != Volatile.Read(ref _sourceGeneration)) return Task.CompletedTask;
                    // A report of 0 % starts a new session and disposes any unfinished one.
                    if ((int)prog == 0)
                    {
                        _bufferingSession?.Dispose();
                        _bufferingSession = new BufferingSession(UpdateBufferProgress, ResetBufferProgress);
                    }
                    _bufferingSession?.AddProgress(prog);

                    // At 100 % or more the session completes and is dropped. Later reports then
                    // reach no session until the next 0 %.
                    if ((int)prog >= 100)
                    {
                        _bufferingSession?.Complete();
                        _bufferingSession?.Dispose();
                        _bufferingSession = null;
                    }

                    return Task.CompletedTask;
                });
            }

            /// <summary>
            /// Turns a percentage into a 0 to 1 value: 45 gives 0.45, and 120 is clamped to 1.0.
            /// </summary>
            private void UpdateBufferProgress(double progress)
            {
                SetBufferProgress(Math.Clamp(progress / 100.0, 0.0, 1.0));
                // IsBuffering stays true for any value below 100.
                SetStateFlag(progress < 100);
                // Only marks the buffer properties dirty. OnFlushDirtyProperties publishes them
                // together.
                MarkDirty(DirtyFlags.Secondary);
            }
            
            private void ResetBufferProgress()
            {
                SetStateFlag(false);
                SetBufferProgress(null);
                MarkDirty(DirtyFlags.Secondary);
            }
            
            /// <summary>
            /// Publishes the dirty values in batches. Primary refreshes Position from the value
            /// SetPosition stored, and Secondary refreshes BufferProgress and IsBuffering.
            /// </summary>
            protected override void OnFlushDirtyProperties(DirtyFlags dirties)
            {
                if (dirties.HasFlag(DirtyFlags.Primary))
                    SetProperty(ref _position, GetPosition(), nameof(Position));

                if (dirties.HasFlag(DirtyFlags.Secondary))
                {
                    SetProperty(ref _bufferProgress, GetBufferProgress(), nameof(BufferProgress));
                    SetProperty(ref _isBuffering, GetStateFlag(), nameof(IsBuffering));
                }
            }

            /// <summary>
            /// Completes or cancels the prepare wait that AttachMedia created for file media.
            /// </summary>
            private void NewMediaOnParsedChanged(object? sender, MediaParsedStatusChangedEventArgs e)
            {
                switch (e.Status)
                {
                    case MediaParsedStatus.Skipped:
                        RaiseError("Media was skipped while parsing.");
                        break;
                    case MediaParsedStatus.Failed:
                        RaiseError("Media failed to parse.");
                        break; 
                    case MediaParsedStatus.Timeout:
                        RaiseError("Media timed-out while parsing.");
                        break;
                    case MediaParsedStatus.Done:
                    {
                        // When parsing is done and a wait exists, SetVideoTarget is queued first
                        // and the wait is then completed, which releases DoPrepareAsync.
                        if (_prepareTcs is not null) 
                        {
                            OnTargetVisualUpdated();
                            _prepareTcs.TrySetResult();
                        }
                        return;
                    }
                    default:
                        RaiseError("Invalid media parse status.");
                        break;
                }
                
                // Every status other than Done reaches this line and cancels any pending wait.
                // That ends DoPrepareAsync's await with a cancellation.
                _prepareTcs?.TrySetCanceled();
            }

            protected override void OnTargetVisualUpdated()
            {
                // Posts instead of calling directly, because the format callback reaches this on
                // VLC's thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(SetVideoTarget);
            }

            // Handles CompositionCustomVisual init and it's content buffers.
            private void SetVideoTarget()
            {
                // Snapshots of fields that the format callback writes from VLC's thread.
                var ctx    = _context;
                var mps    = _mediaSize;
                
                // Ensure the metadata from event handlers are ready.
                if (!mps.HasValue || ctx is null)
                    return;
                
                if (TargetVisual is null)
                {
                    RaiseError("Backend needs a target visual for video presentation.");  
                    return;
                }

                // Composition counts as ready when the target's child visual is the handler
                // already stored.
                bool isCompositionReady =
                    Avalonia.Rendering.Composition.ElementComposition.GetElementChildVisual(TargetVisual) as
                        CompositionCustomVisual == _customVisualHandler;

                if (isCompositionReady is false)
                {
                    // A renderer is created only when none exists, before the visual is attached.
                    if (Renderer is null)
                    {
                        ResetRenderer();
                    }

                    AttachCompositionVisual();
                    _customVisualHandler = Avalonia.Rendering.Composition.ElementComposition.GetElementChildVisual(TargetVisual) as CompositionCustomVisual;
                }
                
                // Nothing changed since the last buffer was handed to the CompositionCustomVisual.
                if (isCompositionReady 
                    && _activeMediaSize == _mediaSize 
                    && _customVisualHandler is not null && _frameChain is not null && _frameChainSentToRenderer)
                {
                    return;
                }
                
                // Create custom visual explicitly to the current Avalonia Engine state, if the handshake didn't handle it.
                if (_customVisualHandler is null)
                {
                    if (Avalonia.Rendering.Composition.ElementComposition.GetElementVisual(TargetVisual)?.Compositor is null)
                    {
                        RaiseError("Compositor can't be null.");
                        return;
                    }

                    ResetRenderer();
                    AttachCompositionVisual();
                    _customVisualHandler = Avalonia.Rendering.Composition.ElementComposition.GetElementChildVisual(TargetVisual) as CompositionCustomVisual;
                }

                // The chain is sent once. The flag is reset wherever a new chain is created or the
                // source changes.
                if (_frameChain is not null && !_frameChainSentToRenderer)
                {
                    _customVisualHandler?.SendHandlerMessage(new VlcDrawPayload(HandlerCommand.Update, _frameChain.CompositorContext, new Rect(_mediaSize.Value)));
                    _frameChainSentToRenderer = true;
                }
                _activeMediaSize = _mediaSize;
                NaturalSizeChanged?.Invoke(this, new NaturalSizeChangedEventArgs((_mediaSize)));
                // Start is sent on every pass that gets this far.
                _customVisualHandler?.SendHandlerMessage(new VlcDrawPayload(HandlerCommand.Start, null, default));
            }
            
            private void NewMediaOnStateChanged(object? sender, MediaStateChangedEventArgs e)
            {
                // Only the Error state is acted on, and it is raised on the UI thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {   
                    if (e.State == MediaState.Error)
                    {
                        RaiseError("The media source raised an error event.");
                    }
                });
            }

            /// <summary>
            /// Accepts Slot.Slot4 or Slot.Slot9 and moves through Slot.Slot5 to Slot.Slot6. Any
            /// other state only raises an error.
            /// </summary>
            protected override async Task DoPrepareAsync()
            {
                if (State is Slot.Slot4 or Slot.Slot9)
                {
                    // Raising Volume here publishes the stored value once the media is being
                    // prepared.
                    await RunOnUIAsync(() => { State = Slot.Slot5; RaisePropertyChanged(nameof(Volume)); });
                    
                    // Local playback: wait for the first ParsedChanged event so the decoded size is known.
                    if (_prepareTcs is not null)
                    {
                        // Present only for file media. If parsing does not finish with Done, the
                        // wait is cancelled and this await ends with that cancellation.
                        await _prepareTcs.Task;
                    }
                    
                    await ChangeStateAsync(Slot.Slot6);
                    // With a LoadedBehavior of Play, preparation continues straight into playback.
                    if (LoadedBehavior == MediaPlayerLoadedBehavior.Play)
                    {
                        await DoPlayAsync();
                    }
                }
                else
                {
                    RaiseError("Cannot prepare in current state.");
                }
            }

            protected override async Task DoPlayAsync()
            {
                // Returns without an error at Slot.Slot3 or below in enum order, and when State is
                // already Slot.Slot7.
                if (State is <= Slot.Slot3 or Slot.Slot7)
                    return;

                if (State 
                        is Slot.Slot6 
                        or Slot.Slot8
                        or Slot.Slot9
                        or Slot.Slot10)
                {
                    try
                    {
                        // A stream-backed storage source that was stopped or ended gets a fresh
                        // stream and media before playing.
                        if (ShouldRecreateStorageStreamMediaForReplay() &&
                            Source is StorageFileSource storageFileSource)
                        {
                            await RecreateStorageStreamMediaForReplayAsync(storageFileSource);
                        }

                        _vlcMediaPlayer!.Play();
                        
                        // The visual is told to resume and State moves to Slot.Slot7 together, on
                        // the UI thread.
                        await RunOnUIAsync(() =>
                        {
                            SendMessage(new VlcDrawPayload(HandlerCommand.Resume, null, default));
                            State = Slot.Slot7;
                        });
                    }
                    catch (Exception ex)
                    {
                        RaiseError(ex.Message);
                    }
                }
                else
                {
                    RaiseError($"Cannot play in current state {State}");
                }
            }

            protected override async Task DoPauseAsync()
            {
                // Returns without an error at Slot.Slot3 or below, and in Slot.Slot8, Slot.Slot9
                // or Slot.Slot10. Only Slot.Slot7 actually pauses.
                if (State is <= Slot.Slot3 or Slot.Slot8 or Slot.Slot9 or Slot.Slot10)
                    return;

                if (State is Slot.Slot7)
                {
                    try
                    {
                        _vlcMediaPlayer!.Pause();
                        await RunOnUIAsync(() =>
                        {
                            // Pausing the visual keeps it from presenting frames until a resume.
                            // The display callback lifts this briefly after a seek.
                            SendMessage(new VlcDrawPayload(HandlerCommand.Pause, null, default));
                            State = Slot.Slot8;
                        });
                    }
                    catch (Exception ex)
                    {
                        RaiseError(ex.Message);
                    }
                }
                else
                {
                    RaiseError($"Cannot pause in current state {State}");
                }
            }

            protected override async Task DoStopAsync()
            {
                // Does nothing, and raises no error, outside Slot.Slot7, Slot.Slot8 and
                // Slot.Slot10. It ends in Slot.Slot9.
                if (State is Slot.Slot7 or Slot.Slot8 or Slot.Slot10)
                {
                    try
                    {
                        // The player is asked to stop only if it is not already stopped.
                        if (_vlcMediaPlayer != null && _vlcMediaPlayer.State != MediaState.Stopped)
                        {
                            _vlcMediaPlayer.Stop();
                        }

                        await ChangeStateAsync(Slot.Slot9);
                    }
                    catch (Exception ex)
                    {
                        RaiseError(ex.Message);
                    }
                }
            }
            
            protected override async Task DoReleaseAsync()
            {
                // Accepts Slot.Slot7, Slot.Slot8, Slot.Slot9, Slot.Slot10 or Slot.Slot12. It
                // passes through Slot.Slot11 back to Slot.Slot3, where a new source can be set,
                // and keeps the player and its callbacks.
                if (State 
                        is Slot.Slot7 
                        or Slot.Slot8 
                        or Slot.Slot9
                        or Slot.Slot10
                        or Slot.Slot12)
                {
                    try
                    {
                        if (_vlcMediaPlayer == null)
                        {
                            RaiseError("Backend _vlcMediaPlayer is null.");   
                            return;
                        }

                        // Playing or paused media is stopped before the state leaves those
                        // states, since Stop acts only from them.
                        if (State is Slot.Slot7 or Slot.Slot8)
                        {
                            await DoStopAsync();
                        }

                        await ChangeStateAsync(Slot.Slot11);

                        await ChangeStateAsync(Slot.Slot3);
                    }
                    catch (Exception ex)
                    {
                        RaiseError(ex.Message);
                    }
                }
                else
                {
                    RaiseError($"Cannot release in current state {State}");
                }
            }

            /// <summary>
            /// Runs on VLC's decoding thread for each frame. It returns null without a buffer until
            /// the format callback has made a context and a chain.
            /// </summary>
            private unsafe void* VideoLockCallback(void* opaque, void** planes)
            {
                var ctx = _context;
                var chain = _frameChain;
                if (ctx is null || chain is null)
                    return null;

                IDisposable? lease = null;
                try
                {
                    // Leases a writable bitmap of the context's buffer size from the chain. The
                    // lease and the framebuffer lock stay in fields until the unlock callback.
                    lease = chain.ObtainWritable(ctx.BufferSize, out WriteableBitmap bitmap);
                    var framebuffer = bitmap.Lock();
                    _bitmapLock = framebuffer;
                    _frameLease = lease;
                    // The framebuffer address becomes plane 0. It is also returned as the picture
                    // pointer that libvlc passes back to unlock and display.
                    return *planes = framebuffer.Address.ToPointer();
                }
                catch
                {
                    // On any failure the lease is returned and null is handed back, so nothing is
                    // thrown on VLC's thread.
                    lease?.Dispose();
                    return null;
                }
            }
            

            private unsafe void VideoUnlockCallback(void* opaque, void* picture, void** planes)
            {
                // The order is framebuffer lock, then lease, then staging of the written frame in
                // the chain.
                _bitmapLock?.Dispose();
                _bitmapLock = null;
                _frameLease?.Dispose();
                _frameLease = null;
                
                // Seal but defer emission to display.
                _frameChain?.StageSealedAwaitingSend();
            }
            
            // we defer as much as needed.
            private int _positionInvalidate;
            bool _frameChainSentToRenderer;

            private unsafe void VideoDisplayCallback(void* opaque, void* picture)
            {
                // In Slot.Slot7 frames reach the visual without help. In other states only the
                // counted frames after a seek or time update are pushed, and with a count of 0
                // nothing happens.
                if (State == Slot.Slot7 || _positionInvalidate <= 0)
                    return;

                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    SendMessage(new VlcDrawPayload(HandlerCommand.Resume, null, default));
                }, Avalonia.Threading.DispatcherPriority.Default);
                
                // With a count of 10, the next ten frames each post Resume, and the tenth also
                // posts Pause once the count reaches 0.
                _positionInvalidate--;
                if (_positionInvalidate == 0)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        SendMessage(new VlcDrawPayload(HandlerCommand.Pause, null, default));
                    }, Avalonia.Threading.DispatcherPriority.Default);
                }
            }

            // After call back, VLC should provide terminated raw buffer memory heap space for us to write at.
            // It should have format {video_width x video_height x BYTES_PER_PIXEL }
            private unsafe uint VideoFormatCallback2(void** opaque, byte* chroma, uint* width, uint* height, uint* pitches, uint* lines)
            {                
                // libvlc calls this on its own thread when it sets up the output. width and height
                // arrive holding the proposed size and are overwritten with the size of the buffer
                // this backend supplies.
                if (_vlcMediaPlayer == null)
                {
                    throw new Exception("_vlcMediaPlayer can't be null here");
                }

                var media = _currentMedia;
                uint videoTrackWidth = 0;
                uint videoTrackHeight = 0;
                uint giveWidth = *width;
                uint giveHeight = *height;

                // Only the first video track is used. If no track is video, the previous context
                // is kept; if there is none, the proposed size makes one.
                MediaTrack[] tracks = media?.GetTracks() ?? Array.Empty<MediaTrack>();
                foreach (MediaTrack track in tracks)
                {
                    if (track.Type == TrackType.Video)
                    {
                        // The cast relies on Type being TrackType.Video.
                        VideoTrack? vt = (VideoTrack)track;
                        
                        // Report the decoded *display* (SAR-applied) size to Avalonia
                        // as the media's Defined Dimension.
                        // VLC decodes storage at (videoTrackWidth x videoTrackHeight); Apply 
                        // storage-pixel aspect ratio (SAR: sar_num/sar_den). If SAR is 1:1, streaming
                        // will be normal, otherwise: storage-aspect stretch.
                        videoTrackWidth = vt.Width;
                        videoTrackHeight = vt.Height;
                        
                        
                        if (vt.SarDen != 0)
                        {
                            // With 720x576 storage and a SAR of 8:9 the width becomes 640, giving
                            // a 640x576 display size. A SarDen of 0 leaves the width unscaled.
                            float sar = (float)vt.SarNum / vt.SarDen;
                            videoTrackWidth = (uint)(videoTrackWidth * sar);
                        }

                        // Clamp to the callback's proposed size so our declared size never
                        // exceeds the decode buffer VLC allocates for this format request.
                        if (videoTrackWidth > giveWidth)
                            videoTrackWidth = giveWidth;
                        
                        if (videoTrackHeight > giveHeight) 
                            videoTrackHeight = giveHeight;

                        // A size that scaled to zero falls back to the proposed size. Because the
                        // values are unsigned, <= 0 matches only 0.
                        if (videoTrackWidth <= 0)
                            videoTrackWidth = giveWidth;
                        
                        if (videoTrackHeight <= 0)
                            videoTrackHeight = giveHeight;
                        
                        var ctx = _context;
                        // When the existing context already has this display size, its buffer
                        // layout is reported again. The context, the frame chain and _mediaSize
                        // are all kept.
                        if (ctx is not null
                                && ctx.DisplaySize.Width == (int)videoTrackWidth
                                && ctx.DisplaySize.Height == (int)videoTrackHeight)
                        {
                            // The four-character chroma code BGRA matches ChromaType.BGRA in the
                            // context.
                            chroma[0] = (byte)'B';
                            chroma[1] = (byte)'G';
                            chroma[2] = (byte)'R';
                            chroma[3] = (byte)'A';
                            
                            *width  = (uint)ctx.BufferSize.Width;
                            *height = (uint)ctx.BufferSize.Height;
                            *pitches = (uint)ctx.Stride;
                            *lines  = (uint)ctx.BufferSize.Height;

                            return (uint)ctx.ByteSize;
                        }

                        // Otherwise a new context is built from the proposed size and the display
                        // size, and only the first video track is considered.
                        _context = (new VideoDisplayContext((int)giveWidth, (int)giveHeight, (int)videoTrackWidth, (int)videoTrackHeight, ChromaType.BGRA));
                        
                        break;
                    }
                }
                
                if(_context is null)
                {
                    // The tracks of a network or stream source may not be known yet: the size VLC
                    // proposed is used, rather than throwing on VLC's thread.
                    _context = new VideoDisplayContext((int)giveWidth, (int)giveHeight, (int)giveWidth, (int)giveHeight, ChromaType.BGRA);
                }

                // A chain is built only when none exists, so one left from an earlier format is
                // reused. A new chain is marked unsent, so SetVideoTarget delivers it.
                if (_frameChain is null)
                {
                    _frameChain = new (_context.PixelFormat);
                    _frameChainSentToRenderer = false;
                }

                chroma[0] = (byte)'B';
                chroma[1] = (byte)'G';
                chroma[2] = (byte)'R';
                chroma[3] = (byte)'A';
                
                *width  = (uint)_context.BufferSize.Width;
                *height = (uint)_context.BufferSize.Height;
                *pitches = (uint)_context.Stride;
                *lines  = (uint)_context.BufferSize.Height;

                // When no track was video, both sizes are still 0. _mediaSize is then 0x0 while
                // the context uses the proposed size.
                _mediaSize = new Avalonia.Size(videoTrackWidth, videoTrackHeight);

                // Set here from VLC's thread and reset by HandleVideoCleanupAsync.
                SetProperty(ref _hasVideox, true, nameof(HasVideo));
                // Queues SetVideoTarget, which now finds both a size and a context.
                OnTargetVisualUpdated();


                // Caller should allocate the returned frame size to write to.
                return (uint)_context.ByteSize;
            }
            
            private void VlcMediaPlayerLengthChanged(object? sender, MediaPlayerValueChangedEventArgs<TimeSpan> e)
            {
                // The new length is read before queuing, and Duration is then set on the UI
                // thread.
                var value = e.NewValue;
                var gen = Volatile.Read(ref _sourceGeneration);
                Enqueue(() =>
                {
                    if (gen != Volatile.Read(ref _sourceGeneration)) return Task.CompletedTask;
                    // Don't assert State during handshake; but ignore stale events after source changes.
                    if (_vlcMediaPlayer is not null)
                    {
                        PostToUI(() => SetProperty(ref _duration, value, nameof(Duration)));
                    }

                    return Task.CompletedTask;
                });
            }
            
            private void VlcMediaPlayerSeekableChanged(object? sender, MediaPlayerValueChangedEventArgs<bool> e)
            {
                // Copied before queuing. IsSeekable decides whether HandleVlcStateChangeAsync
                // rewinds at the end of the media.
                var value = e.NewValue;
                var gen = Volatile.Read(ref _sourceGeneration);
                Enqueue(() =>
                {
                    if (gen != Volatile.Read(ref _sourceGeneration)) return Task.CompletedTask;
                    PostToUI(() => SetProperty(ref _isSeekable, value, nameof(IsSeekable)));
                    return Task.CompletedTask;
                });
            }

            private void VlcMediaPlayerTimeChanged(object? sender, MediaPlayerValueChangedEventArgs<TimeSpan> e)
            {
                var gen = Volatile.Read(ref _sourceGeneration);
                // Ignores the event's own time.
                Enqueue(() =>
                {
                    if (gen != Volatile.Read(ref _sourceGeneration)) return Task.CompletedTask;
                    if (Duration.HasValue)
                    {
                        if (_vlcMediaPlayer != null)
                            SetPosition(TimeSpan.FromSeconds(_vlcMediaPlayer.Position * Duration.Value.TotalSeconds));
                    }

                    _positionInvalidate = _positionInvalidationFrames;
                    // Only marks Position dirty. OnFlushDirtyProperties publishes it in a batch.
                    MarkDirty(DirtyFlags.Primary);

                    return Task.CompletedTask;
                });
            }
            
            private void VlcMediaPlayerPositionChanged(object? sender, MediaPlayerValueChangedEventArgs<float> e)
            {
                var gen = Volatile.Read(ref _sourceGeneration);
                Enqueue(() =>
                {
                    if (gen != Volatile.Read(ref _sourceGeneration)) return Task.CompletedTask;
                    // Only re-arms the display frame counter. The position itself comes from
                    // TimeChanged.
                    _positionInvalidate = _positionInvalidationFrames;

                    return Task.CompletedTask;
                });
            }

            private void VlcMediaPlayerMediaStateChanged(object? sender, MediaStateChangedEventArgs e)
            {
                // Reads the player's current state rather than the event's, and queues it with the
                // captured generation.
                var state = _vlcMediaPlayer?.State;
                if (state is null) return;

                var capturedGeneration = Volatile.Read(ref _sourceGeneration);
                Enqueue(() => HandleVlcStateChangeAsync(state.Value, capturedGeneration));
            }			

            private bool _disposed = false;
            private bool _isMuted = false;
            double _volume = 1.0;
            
            /// <summary>
            /// Volatile because the format callback writes it on VLC's thread while the lock
            /// callback and SetVideoTarget read it.
            /// </summary>
            private volatile VideoDisplayContext? _context;
                                  
            /// <summary>
            /// The custom visual that SetVideoTarget last found or attached on the target. Draw
            /// messages go to it.
            /// </summary>
            CompositionCustomVisual? _customVisualHandler;
            
            private TimeSpan _position;
            
            /// <summary>
            /// Created by AttachMedia for file media, completed or cancelled by
            /// NewMediaOnParsedChanged, and awaited by DoPrepareAsync.
            /// </summary>
            private TaskCompletionSource? _prepareTcs;
            bool _isBuffering;
            
            /// <summary>
            /// Runs queued. It turns the player's Playing, Stopped and Ended states into a loop
            /// restart, or into a stop with a rewind at the end of the media.
            /// </summary>
            private async Task HandleVlcStateChangeAsync(MediaState state, int generation)
            {
                if (_vlcMediaPlayer is null)
                    return;

                // Stopped and Ended from a replaced media are ignored. Other states still pass
                // after the generation has changed.
                if (generation != Volatile.Read(in _sourceGeneration)
                        && state is MediaState.Stopped or MediaState.Ended)
                    return;

                // While a restart is pending, Stopped and Ended are skipped. The next Playing
                // moves State to Slot.Slot7 and clears the flag.
                if (Volatile.Read(in _loopRestartPending) != 0)
                {
                    if (state == MediaState.Playing)
                    {
                        await ChangeStateAsync(Slot.Slot7);
                        Interlocked.Exchange(ref _loopRestartPending, 0);
                        return;
                    }

                    if (state is MediaState.Stopped or MediaState.Ended)
                    {
                        return;
                    }
                }

                if(_loop is true && state == MediaState.Ended)
                {
                    // Any buffering session is disposed on the UI thread, ahead of the restart.
                    PostToUI(() =>
                    {
                        _bufferingSession?.Dispose();
                    });
                    
                    // Seekable media are rewound to 0 and Position is reset. Media that cannot
                    // seek restart through Stop and Play alone.
                    if (IsSeekable)
                    {
                        _vlcMediaPlayer.Position = 0.0f;
                        await RunOnUIAsync(() => SetProperty(ref _position, TimeSpan.Zero, nameof(Position)));
                    }
                    
                    // The compare-exchange lets only one Ended start a restart while the flag is
                    // 0.
                    if (Interlocked.CompareExchange(ref _loopRestartPending, 1, 0) == 0)
                    {
                        var player = _vlcMediaPlayer;
                        try
                        {
                            player.Stop();
                            // Looping may have been turned off while Stop ran. The restart is then
                            // abandoned and the flag cleared.
                            if (!_loop)
                            {
                                Interlocked.Exchange(ref _loopRestartPending, 0);
                                return;
                            }

                            // A stream-backed storage source needs a fresh stream and media before
                            // Play.
                            if (Source is StorageFileSource fileSource &&
                                fileSource.Priority == StorageFileSourcePriority.PreferStream)
                            {
                                await RecreateStorageStreamMediaForReplayAsync(fileSource);
                            }

                            player.Play();
                        }
                        catch (Exception ex)
                        {
                            // A failed restart clears the flag, so later Stopped and Ended events
                            // are handled normally.
                            RaiseError(ex.Message);
                            Interlocked.Exchange(ref _loopRestartPending, 0);
                        }
                    }
                }
                else if (state is MediaState.Stopped or MediaState.Ended)
                {
                    PostToUI(() =>
                    {
                        _bufferingSession?.Dispose();
                    });
                    // DoStopAsync moves Slot.Slot7, Slot.Slot8 or Slot.Slot10 to Slot.Slot9.
                    await DoStopAsync();
                    
                    // At the end of the media, seekable media are rewound, Position is reset, and
                    // State is set to Slot.Slot10, a state DoPlayAsync accepts for replay.
                    if (state == MediaState.Ended)
                    {
                        if (IsSeekable)
                        {
                            _vlcMediaPlayer.Position = 0.0f;
                        }
                        
                        await RunOnUIAsync(() => 
                        {
                            SetProperty(ref _position, TimeSpan.Zero, nameof(Position));
                            State = Slot.Slot10; 
                        });
                    }
                }
            }

            /// <summary>
            /// Repeat calls return at once. Unlike DoUnInitializeAsync it changes no state and
            /// sends the renderer nothing. It clears the player's callbacks and media,
            /// unsubscribes, and returns the player to the pool before freeing the handles and
            /// frame buffers.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                    return;

                _disposed = true;

                try
                {
                    if (_vlcMediaPlayer != null)
                    {
                        // The callbacks are cleared before the player goes back to the pool, as in
                        // DoUnInitializeAsync.
                        _vlcMediaPlayer.Stop();
                        _vlcMediaPlayer.SetVideoDecodeCallback(null, null, null, IntPtr.Zero);
                        _vlcMediaPlayer.SetVideoFormatCallback(null, null);
                        var cur    = _currentMedia;
                        _currentMedia = null;
                        _vlcMediaPlayer.Media = null;
                        cur?.StopParse();
                        cur?.Dispose();
                        

                        _vlcMediaPlayer.MediaStateChanged -= VlcMediaPlayerMediaStateChanged;
                        _vlcMediaPlayer.PositionChanged -= VlcMediaPlayerPositionChanged;
                        _vlcMediaPlayer.StatsChanged -= VlcMediaPlayerStatsChanged;
                        _vlcMediaPlayer.TimeChanged -= VlcMediaPlayerTimeChanged;
                        _vlcMediaPlayer.SeekableChanged -= VlcMediaPlayerSeekableChanged;
                        _vlcMediaPlayer.LengthChanged -= VlcMediaPlayerLengthChanged;
                        _vlcMediaPlayer.MediaPlayerBuffering -= VlcMediaPlayerOnMediaPlayerBuffering;

                        s_playerPool.Add(_vlcMediaPlayer);
                        _vlcMediaPlayer = null;
                    }
                    
                    // These frees run even when there is no player, for example after
                    // DoUnInitializeAsync has already released it; IsAllocated keeps a handle from
                    // being freed twice.
                    if (_lockCallbackHandle.IsAllocated)
                        _lockCallbackHandle.Free();

                    if(_unlockCallbackHandle.IsAllocated)
                        _unlockCallbackHandle.Free();

                    if (_displayCallbackHandle.IsAllocated)
                        _displayCallbackHandle.Free();

                    if(_formatCallbackHandle.IsAllocated)
                        _formatCallbackHandle.Free();

                    if(_cleanupCallbackHandle.IsAllocated)
                        _cleanupCallbackHandle.Free();
                    
                    _bitmapLock?.Dispose();
                    _bitmapLock = null;
                    _frameChain?.DisposeAll();
                    _frameChain = null;
                    _context = null;
                }
                catch (Exception)
                {
                    // Don't let unsubscription errors affect disposal
                }
                
                GC.SuppressFinalize(this);
            }
    }
}
