using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.Utilities;

/// <summary>
/// Base class for some low-level media backend implementations.
/// </summary>
internal abstract partial class MediaBackend<T> : IBackend, IMediaRecorderConsumer, System.ComponentModel.INotifyPropertyChanged
    where T : MediaRenderer
{
    private bool _isRendererExplicit;
    private Visual? _targetVisual;
    private CompositionCustomVisual? _customVisual;
    private int _dirtyFlags;
    private int _syncScheduled;
    private long _positionTicks;
    private int _stateFlagInt;
    private Thread? _worker;
    private Slot _state;
    private T? _mediaRenderer;
    private MediaPlayerLoadedBehavior _loadedBehavior;
    private RendererHandler<T>? _rendererHandler;

    /// <summary>
    /// SingleReader matches the one worker loop that reads the queue.
    /// </summary>
    private readonly Channel<WorkItem> _workQueue =
        Channel.CreateUnbounded<WorkItem>(new UnboundedChannelOptions { SingleReader = true });

    private readonly CancellationTokenSource _workerCts = new CancellationTokenSource();

    public bool IsRendererExplicit
    {
        get => _isRendererExplicit;
        set => _isRendererExplicit = value;
    }

    /// <inheritdoc />
    public abstract double Volume { get; set; }

    /// <inheritdoc />
    public abstract bool IsLoopingEnabled { get; set; }

    /// <inheritdoc />
    public abstract event EventHandler<NaturalSizeChangedEventArgs>? NaturalSizeChanged;


    /// <inheritdoc />
    public abstract MediaSource? Source { get; }

    /// <summary>
    /// Gets or sets the current playback position.
    /// </summary>
    public abstract TimeSpan Position { get; set; }

    /// <summary>
    /// Creates the renderer that is driven through the composition handler.
    /// </summary>
    protected abstract T CreateRenderer(Action beginRender, Action endRender);

    /// <summary>
    /// Creates the renderer used when it is set explicitly.
    /// </summary>
    protected abstract T DeferredCreateStandaloneRenderer();

    /// <summary>
    /// Backing field for thread-safe Position. Backends should use this in their Position
    /// getter/setter instead of reading/writing directly on the owning thread.
    /// </summary>
    protected void SetPosition(TimeSpan value)
    {
        // Ticks in one long let the worker write the position while the UI thread reads it without
        // a lock.
        Volatile.Write(ref _positionTicks, value.Ticks);
    }

    protected TimeSpan GetPosition() =>
        new TimeSpan(Volatile.Read(ref _positionTicks));

    /// <inheritdoc />
    public abstract TimeSpan? Duration { get; }

    /// <inheritdoc />
    public abstract bool IsSeekable { get; }

    /// <inheritdoc />
    public abstract bool IsBuffering { get; }

    /// <inheritdoc />
    public abstract double? BufferProgress { get; }

    /// <inheritdoc />
    public abstract bool IsMuted { get; set; }

    /// <inheritdoc />
    public abstract bool HasVideo { get; }

    /// <inheritdoc />
    public abstract MediaStatistics? Statistics { get; }

    /// <summary>
    /// Sets and gets a backend state flag. Thread-safe.
    /// </summary>
    protected void SetStateFlag(bool value)
    {
        Volatile.Write(ref _stateFlagInt, value ? 1 : 0);
    }

    protected bool GetStateFlag() =>
        Volatile.Read(ref _stateFlagInt) != 0;

    private const long NoBufferProgressBits = long.MinValue;
    private long _bufferProgressBits = NoBufferProgressBits;

    /// <summary>
    /// Sets the backing value for <see cref="BufferProgress"/>. Thread-safe.
    /// Pass <c>null</c> to indicate no buffer data is available.
    /// </summary>
    protected void SetBufferProgress(double? value)
    {
        // The double is kept as its 64-bit pattern, so one atomic exchange carries both the value
        // and "no data" (the sentinel).
        Interlocked.Exchange(ref _bufferProgressBits,
            value.HasValue ? BitConverter.DoubleToInt64Bits(value.Value) : NoBufferProgressBits);
    }

    /// <summary>
    /// Gets backing value for <see cref="BufferProgress"/>.
    /// </summary>
    protected double? GetBufferProgress()
    {
        // Interlocked.Read gives an untorn 64-bit read on 32-bit platforms as well.
        var bits = Interlocked.Read(ref _bufferProgressBits);
        return bits == NoBufferProgressBits ? null : BitConverter.Int64BitsToDouble(bits);
    }

    [Flags]
    protected enum DirtyFlags : int
    {
        None = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 4,
    }

    /// <summary>
    /// Marks the platform backend's properties as dirty and ready for reading while also starting
    /// the process of graceful sync process.
    /// </summary>
    /// <param name="flag">Flag indicating the priority of the properties that are marked as dirty.
    /// <see cref="OnFlushDirtyProperties(DirtyFlags)"/> will be called in the future passing this value.
    /// </param>
    protected void MarkDirty(DirtyFlags flag)
    {
        // This atomically ORs the given property flag into the currently flags.
        int current;
        int updated;

        do
        {
            current = Volatile.Read(ref _dirtyFlags);
            // With current 1 (Primary) and flag Secondary this gives 3. A retry recomputes from
            // the fresh value, so bits set by other threads are kept.
            updated = current | (int)flag;
        }
        // CompareExchange does this atomically:
        // if (_dirtyFlags == current) _dirtyFlags = updated; returns previous value
        // While loop retries if another thread changed _dirtyFlags before us.
        // The operation only succeeds if nothing else happened in between.
        while (Interlocked.CompareExchange(ref _dirtyFlags, updated, current) != current);

        // If dirty flags were empty and sync was not scheduled, then we are the first.
        if (current == 0 && Volatile.Read(ref _syncScheduled) == 0)
        {
            Volatile.Write(ref _syncScheduled, 1);
            Dispatcher.UIThread.Post(FlushDirty, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Called during backend properties syncing process.
    /// </summary>
    /// <param name="flags">Value of <see cref="MarkDirty"/> calls since last flush.</param>
    protected virtual void OnFlushDirtyProperties(DirtyFlags flags)
    {
    }

    internal void FlushDirty()
    {
        // The scheduled flag is cleared before the flags are taken, so a MarkDirty that lands
        // after the exchange sees zero flags and posts a new flush, and no mark is lost.
        Volatile.Write(ref _syncScheduled, 0);
        var flags = (DirtyFlags)Interlocked.Exchange(ref _dirtyFlags, 0);
        if (flags == 0)
        {
            return;
        }

        OnFlushDirtyProperties(flags);
    }

    /// <summary>
    /// Starts the queue worker if not already started.
    /// </summary>
    private void EnsureWorker()
    {
        // Only InitializeAsync and SetSourceAsync start the worker. Work queued by the other entry
        // points waits in the queue until one of them has run.
        if (_worker != null)
        {
            return;
        }

        // As a ThreadStart this lambda is async void, so the thread returns at the first await
        // that does not finish at once and the loop goes on on thread pool threads. Order still
        // holds because only this one loop reads the queue.
        _worker = new Thread(async () =>
        {
            await RunQueueWorkerAsync();
        })
        {
            Name = $"MediaBackend-{GetType().Name}-{GetHashCode()}",
            IsBackground = true
        };
        _worker.Start();
    }

    private async Task RunQueueWorkerAsync()
    {
        var reader = _workQueue.Reader;
        try
        {
            // The unbounded read loop.
            while (await reader.WaitToReadAsync(_workerCts.Token))
            {
                // Items run one at a time and each is awaited before the next is read. This is
                // what keeps start-up, source, prepare, play, pause, stop and release in queue
                // order. A failing item faults only its own completion and the loop goes on.
                while (reader.TryRead(out var item))
                {
                    try
                    {
                        await item.Work();
                        // Completion is null for items from Enqueue, so their exceptions are
                        // caught and dropped.
                        item.Completion?.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        item.Completion?.TrySetException(ex);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // cancellation during read will throw OperationCanceledException given we
            // pass cancellation token to WaitToReadAsync.
        }

        // Some items may already be stored in the channel queue. This is basically
        // draining their completions and making sure no one is endlessly waiting.
        while (reader.TryRead(out var leftoverItem))
        {
            leftoverItem.Completion?.TrySetCanceled();
        }
    }

    /// <summary>
    /// Queues the work and returns a task that completes when the worker finishes it.
    /// </summary>
    protected Task EnqueueAsync(Func<Task> work)
    {
        // Continuations run asynchronously so a caller awaiting this task never runs its code
        // inline on the worker and holds up the next item.
        var item = new WorkItem(work, new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously));
        // An unbounded channel refuses a write only after the writer is completed by
        // ShutdownAsync, and the caller then gets a cancelled task.
        if (!_workQueue.Writer.TryWrite(item))
        {
            // Unable to write to queue (queue stopped/full/etc).
            // Let caller know.
            item.Completion!.TrySetCanceled();
        }
        return item.Completion!.Task;
    }

    /// <summary>
    /// Queues the work without waiting for the worker to finish it.
    /// </summary>
    protected void Enqueue(Func<Task> work)
    {
        var item = new WorkItem(work);
        // Fire and forget: after shutdown the write is refused and the work is dropped without
        // notice.
        _workQueue.Writer.TryWrite(item);
    }

    /// <summary>
    /// Queues the work so that it only runs when the guard accepts the current state.
    /// </summary>
    protected Task EnqueueGuardedAsync(Func<Task> work, Func<Slot, bool> guard,
        [CallerMemberName] string? operationName = null)
    {
        // The guard reads State when the item runs on the worker, not when it is queued, so it
        // sees the state left by earlier queued steps. A rejected item completes its task
        // successfully without running the work.
        return EnqueueAsync(async () =>
        {
            if (!guard(State))
                return;

            await work().ConfigureAwait(false);
        });
    }

    private readonly struct WorkItem(Func<Task> work, TaskCompletionSource<bool>? completion = null)
    {
        public readonly Func<Task> Work = work;
        public readonly TaskCompletionSource<bool>? Completion = completion;
    }

    public Slot State
    {
        get => _state;
        protected set
        {
            // The setter is UI thread only. The worker must go through ChangeStateAsync.
            Dispatcher.UIThread.VerifyAccess();

            if (_state == value)
                return;

            var old = _state;
            _state = value;

            // Entering Slot12 updates the state without raising StateTransitioned. Leaving it
            // raises as usual.
            if (_state != Slot.Slot12)
                RaiseStateChanged(old, value);
        }
    }

    public event EventHandler<MediaPlayerStateChangedEventArgs>? StateTransitioned;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<MediaPlayerErrorEventArgs>? ErrorRaised;

    /// <summary>
    /// Sets the visual that the composition renderer is attached to.
    /// </summary>
    public void SetTargetVisual(Visual? visual)
    {
        // An explicit renderer is driven without a composition visual, so a target visual cannot
        // be combined with it.
        if (IsRendererExplicit)
        {
            throw new InvalidOperationException("Cannot set target visual when media renderer is explicitly set.");
        }

        // The old target's child visual is removed before switching targets.
        if (_targetVisual != null)
        {
            ElementComposition.SetElementChildVisual(_targetVisual, null);
        }

        _targetVisual = visual;
        OnTargetVisualUpdated();
    }

    private static class PropertyChangeArgs
    {
        public static readonly System.ComponentModel.PropertyChangedEventArgs PositionArgs = new("Position");
        public static readonly System.ComponentModel.PropertyChangedEventArgs DurationArgs = new("Duration");
        public static readonly System.ComponentModel.PropertyChangedEventArgs IsBufferingArgs = new("IsBuffering");
        public static readonly System.ComponentModel.PropertyChangedEventArgs IsSeekableArgs = new("IsSeekable");
        public static readonly System.ComponentModel.PropertyChangedEventArgs BufferProgressArgs = new("BufferProgress");
        public static readonly System.ComponentModel.PropertyChangedEventArgs StatisticsArgs = new("Statistics");
        public static readonly System.ComponentModel.PropertyChangedEventArgs HasVideoArgs = new("HasVideo");
        public static readonly System.ComponentModel.PropertyChangedEventArgs VolumeArgs = new("Volume");
        public static readonly System.ComponentModel.PropertyChangedEventArgs IsMutedArgs = new("IsMuted");
        public static readonly System.ComponentModel.PropertyChangedEventArgs IsLoopingEnabledArgs = new("IsLoopingEnabled");
        public static readonly System.ComponentModel.PropertyChangedEventArgs SourceArgs = new("Source");
    }

    private void RaiseStateChanged(Slot previous, Slot current)
    {
        StateTransitioned?.Invoke(this, new MediaPlayerStateChangedEventArgs(previous, current));
    }

    protected virtual void RaisePropertyChanged(
        [CallerMemberName] string? propertyName = null)
    {
        // Cached args avoid an allocation per change for frequent properties such as Position. Any
        // other name allocates new args.
        var args = propertyName switch
        {
            "Position" => PropertyChangeArgs.PositionArgs,
            "Duration" => PropertyChangeArgs.DurationArgs,
            "IsBuffering" => PropertyChangeArgs.IsBufferingArgs,
            "IsSeekable" => PropertyChangeArgs.IsSeekableArgs,
            "BufferProgress" => PropertyChangeArgs.BufferProgressArgs,
            "Statistics" => PropertyChangeArgs.StatisticsArgs,
            "HasVideo" => PropertyChangeArgs.HasVideoArgs,
            "Volume" => PropertyChangeArgs.VolumeArgs,
            "IsMuted" => PropertyChangeArgs.IsMutedArgs,
            "IsLoopingEnabled" => PropertyChangeArgs.IsLoopingEnabledArgs,
            "Source" => PropertyChangeArgs.SourceArgs,
            _ => new System.ComponentModel.PropertyChangedEventArgs(propertyName)
        };
        PropertyChanged?.Invoke(this, args);
    }

    /// <summary>
    /// Sets backing field and raises <see cref="PropertyChanged"/>.
    /// </summary>
    protected void SetProperty<TVal>(
        ref TVal field,
        TVal value,
        string propertyName)
    {
        if (EqualityComparer<TVal>.Default.Equals(field, value))
            return;

        field = value;
        RaisePropertyChanged(propertyName);
    }

    protected void RaiseError(string errorMessage)
    {
        // On the UI thread the event is raised at once. From any other thread it is posted, so
        // handlers always run on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Do not delay error messages.
            ErrorRaised?.Invoke(this, new MediaPlayerErrorEventArgs(errorMessage));
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
                ErrorRaised?.Invoke(this, new MediaPlayerErrorEventArgs(errorMessage)));
        }
    }

    /// <summary>
    /// Invokes given action on UIThread.
    /// </summary>
    protected void PostToUI(Action action)
    {
        Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Invokes given action on UI thread asynchronously.
    /// </summary>
    protected async Task RunOnUIAsync(Action action)
        => await Dispatcher.UIThread.InvokeAsync(action);

    /// <summary>
    /// Invokes given function on UI thread asynchronously.
    /// </summary>
    protected async Task<TResult> RunOnUIAsync<TResult>(Func<TResult> func)
        => await Dispatcher.UIThread.InvokeAsync(func);

    /// <summary>
    /// Sets the <see cref="State"/> property on UI thread.
    /// </summary>
    protected async Task ChangeStateAsync(Slot newState)
        => await Dispatcher.UIThread.InvokeAsync(() => State = newState);

    /// <summary>
    /// Sends the message to the renderer on UI thread asynchronously.
    /// </summary>
    protected async Task PostMessageAsync(object message)
        => await Dispatcher.UIThread.InvokeAsync(() => SendMessage(message));

    /// <summary>
    /// Raises the <see cref="PropertyChanged"/> event on UI thread.
    /// </summary>
    protected void NotifyPropertyLater(string propertyName)
    {
        Dispatcher.UIThread.Post(() => RaisePropertyChanged(propertyName));
    }

    /// <summary>
    /// Sets a field and raises <see cref="PropertyChanged"/> on UI thread asynchronously.
    /// </summary>
    protected async Task SetPropertyAsync<TVal>(Func<TVal> getter,
        Action<TVal> setter, TVal value, string propertyName)
    {
        // The compare and the set run in the same UI callback, so no other UI work can change the
        // value between them.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (EqualityComparer<TVal>.Default.Equals(getter(), value))
                return;

            setter(value);
            RaisePropertyChanged(propertyName);
        });
    }

    /// <summary>
    /// Queues work without waiting for it to finish.
    /// Useful for when the result doesn't matter.
    /// </summary>
    protected void EnqueueAction(Action action)
    {
        // The returned task is discarded, so exceptions from the action are not observed.
        EnqueueAsync(() =>
        {
            action();
            return Task.CompletedTask;
        });
    }

    protected Visual? TargetVisual => _targetVisual;

    /// <summary>
    /// Gets or sets the media renderer for this backend.
    /// </summary>
    public T? Renderer
    {
        get => _mediaRenderer;
        protected set => _mediaRenderer = value;
    }

    MediaRenderer? IMediaRecorderConsumer.BaseRenderer => Renderer;

    /// <inheritdoc />
    public MediaPlayerLoadedBehavior LoadedBehavior
    {
        get => _loadedBehavior;
        set => _loadedBehavior = value;
    }

    /// <summary>
    /// Called when the target visual is updated.
    /// </summary>
    protected virtual void OnTargetVisualUpdated()
    {
    }

    /// <summary>
    /// Initializes the backend asynchronously.
    /// </summary>
    public Task InitializeAsync()
    {
        EnsureWorker();
        return EnqueueGuardedAsync(DoInitializeAsync,
            state => state is Slot.Slot0 or Slot.Slot1,
            nameof(InitializeAsync));
    }

    /// <summary>
    /// Sets the media source for the backend.
    /// </summary>
    /// <param name="source">The media source to set.</param>
    public Task SetSourceAsync(MediaSource? source)
    {
        EnsureWorker();
        return EnqueueGuardedAsync(
            () => DoSetSourceAsync(source),
            state => state is >= Slot.Slot3 and <= Slot.Slot10,
            nameof(SetSourceAsync));
    }

    /// <summary>
    /// Prepares the media for playback asynchronously.
    /// </summary>
    public Task PrepareAsync()
    {
        return EnqueueGuardedAsync(
            DoPrepareAsync,
            state => state is Slot.Slot4 or Slot.Slot9,
            nameof(PrepareAsync));
    }

    /// <summary>
    /// Starts or resumes media playback asynchronously.
    /// </summary>
    public Task PlayAsync()
    {
        return EnqueueGuardedAsync(
            DoPlayAsync,
            state => state is Slot.Slot6 or Slot.Slot8 or Slot.Slot9 or Slot.Slot10,
            nameof(PlayAsync));
    }

    /// <summary>
    /// Pauses media playback asynchronously.
    /// </summary>
    public Task PauseAsync()
    {
        return EnqueueGuardedAsync(
            DoPauseAsync,
            state => state == Slot.Slot7,
            nameof(PauseAsync));
    }

    /// <summary>
    /// Stops media playback and resets position asynchronously.
    /// </summary>
    public Task StopAsync()
    {
        return EnqueueGuardedAsync(
            DoStopAsync,
            state => state is Slot.Slot7 or Slot.Slot8,
            nameof(StopAsync));
    }

    /// <summary>
    /// Releases media resources but keeps backend state asynchronously.
    /// </summary>
    public Task ReleaseAsync()
    {
        return EnqueueGuardedAsync(
            DoReleaseAsync,
            state => state is >= Slot.Slot6 and <= Slot.Slot10 || state == Slot.Slot12,
            nameof(ReleaseAsync));
    }

    /// <summary>
    /// Uninitializes the backend asynchronously.
    /// </summary>
    public Task ShutdownAsync()
    {
        // Shutdown is queued before the writer is completed, so it is the last item accepted and
        // runs in any state. Later writes are refused, and the worker exits once the queue is
        // empty.
        var task = EnqueueAsync(DoUnInitializeAsync);
        _workQueue.Writer.TryComplete();
        return task;
    }

    /// <summary>
    /// Performs the actual backend initialization.
    /// </summary>
    protected virtual Task DoInitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Performs the actual setting of the media source.
    /// </summary>
    protected virtual Task DoSetSourceAsync(MediaSource? source) => Task.CompletedTask;

    /// <summary>
    /// Performs the actual media preparation.
    /// </summary>
    protected virtual Task DoPrepareAsync() => Task.CompletedTask;

    /// <summary>
    /// Performs the actual start of playback.
    /// </summary>
    protected virtual Task DoPlayAsync() => Task.CompletedTask;

    /// <summary>
    /// Performs the actual pause of playback.
    /// </summary>
    protected virtual Task DoPauseAsync() => Task.CompletedTask;

    /// <summary>
    /// Performs the actual stop of playback.
    /// </summary>
    protected virtual Task DoStopAsync() => Task.CompletedTask;

    /// <summary>
    /// Performs the actual release of media resources.
    /// </summary>
    protected virtual Task DoReleaseAsync() => Task.CompletedTask;

    /// <summary>
    /// Performs the actual uninitialization of the backend.
    /// </summary>
    protected virtual Task DoUnInitializeAsync() => Task.CompletedTask;

    protected void ResetRenderer()
    {
        // Explicit renderers are created standalone. Otherwise the renderer's begin and end
        // callbacks go through the composition handler.
        Renderer = IsRendererExplicit
            ? DeferredCreateStandaloneRenderer()
            : CreateRenderer(QueueBeginRenderOnRenderThread, QueueEndRenderOnRenderThread);
    }

    /// <summary>
    /// Sets the composition custom visual renderer onto (visible or hidden) given target visual.
    /// </summary>
    protected void AttachCompositionVisual()
    {
        // With no compositor the target is not yet in a composition tree. The call returns
        // silently and has to be made again later.
        if (IsRendererExplicit || Renderer == null || _targetVisual == null)
            return;

        var compositor = ElementComposition.GetElementVisual(_targetVisual)?.Compositor;
        if (compositor == null)
        {
            return;
        }

        // Detach the previous custom visual before a new handler and visual replace it.
        if (_customVisual != null)
        {
            ElementComposition.SetElementChildVisual(_targetVisual, null);
        }

        // The new handler also becomes the target of the begin and end render callbacks.
        RendererHandlerProperty = new MediaRendererHandler<T>(Renderer, this);

        _customVisual = compositor.CreateCustomVisual(RendererHandlerProperty);
        ElementComposition.SetElementChildVisual(_targetVisual, _customVisual);
    }

    /// <summary>
    /// Helper for ensuring renderer has been created.
    /// </summary>
    public void EnsureRenderer()
    {
        if (Renderer == null && IsRendererExplicit)
        {
            Renderer = DeferredCreateStandaloneRenderer();
        }
    }

    /// <summary>
    /// Sends the message to the renderer on the render thread.
    /// </summary>
    protected void SendMessage(object message)
    {
        // An explicit renderer gets the message directly on the calling thread. Otherwise it goes
        // through the custom visual, and it is dropped while none is attached.
        if (IsRendererExplicit)
        {
            Renderer?.OnMessage(message);
        }
        else
        {
            _customVisual?.SendHandlerMessage(message);
        }
    }

    private void QueueBeginRenderOnRenderThread()
    {
        // Before a visual is attached there is no handler, and these callbacks do nothing.
        if (RendererHandlerProperty is MediaRendererHandler<T> command)
        {
            command.QueueBeginRender();
        }
    }

    private void QueueEndRenderOnRenderThread()
    {
        if (RendererHandlerProperty is MediaRendererHandler<T> command)
        {
            command.QueueEndRender();
        }
    }

    protected RendererHandler<T>? RendererHandlerProperty
    {
        get => _rendererHandler;
        set => _rendererHandler = value;
    }

    internal abstract class RendererHandler<TRenderer> : CompositionCustomVisualHandler
        where TRenderer : MediaRenderer
    {
        public abstract TRenderer Renderer { get; }
    }
}
