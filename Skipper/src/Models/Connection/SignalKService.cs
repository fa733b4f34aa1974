using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Connection.Model;
using Skipper.Connection.Services;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Models.Connection;

/// <summary>
/// ISignalKService over the websocket and REST client: keeps the bound paths subscribed, hands
/// each delta to the bindings of its path and caches the paths' meta data.
/// </summary>
public class SignalKService : ISignalKService
{
    /// <summary>
    /// Exposes the protected OnValueChanged so the service can publish status changes.
    /// </summary>
    private class StatusProducer : ValueProducer<SignalKConnectionStatus>
    {
        public void Set(SignalKConnectionStatus status) => OnValueChanged(status);
    }

    private readonly SignalKClient _client = new();
    private readonly StatusProducer _status = new();
    /// <summary>
    /// This dictionary is only touched under lock(_bindings). The caches below use concurrent
    /// dictionaries instead.
    /// </summary>
    private readonly Dictionary<string, List<SKBinding>> _bindings = new();
    private readonly ConcurrentDictionary<string, SignalKPath> _meta = new();
    private readonly ConcurrentDictionary<string, ZonesBindableObject> _zones = new();
    /// <summary>
    /// Serializes Resubscribe, so one unsubscribe-all and subscribe sequence cannot interleave with
    /// another.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionLock = new(1, 1);
    private readonly Timer _cleanupTimer;
    private CancellationTokenSource? _connection;
    private Uri? _serverUri;
    private Exception? _lastException;

    public SignalKService()
    {
        _client.MessageReceived += OnMessage;
        // Runs on a thread-pool thread every ten seconds, first after ten. That is why
        // CleanupBindings and everything it reaches take locks.
        _cleanupTimer = new Timer(_ => CleanupBindings(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Both conditions are needed: the socket may already be closed while the loop has not yet
    /// published Disconnected.
    /// </summary>
    public bool IsConnected => _client.IsOpen && _status.Value == SignalKConnectionStatus.Connected;
    public bool IsConfigured => _serverUri != null;
    public bool IsEnabled => _connection != null;
    public ValueProducer<SignalKConnectionStatus> ConnectionStatus => _status;

    public Exception? GetLastConnectionException() => _lastException;

    /// <summary>
    /// Takes "host:port" or a full http(s) address; the next Connect uses it.
    /// </summary>
    public void UpdateServerAddress(string serverAddress, bool useReadonlyMode, bool acceptAnyServerCertificate)
    {
        _serverUri = string.IsNullOrWhiteSpace(serverAddress) ? null
            : new Uri(serverAddress.Contains("://") ? serverAddress : "http://" + serverAddress.Trim());
        // Meta data from a previous server no longer applies, so the cache is cleared.
        _meta.Clear();
    }

    public string GetServerUri() => _serverUri?.ToString();

    /// <summary>
    /// Connects in the background and connects again five seconds after the stream ends.
    /// </summary>
    public void Connect()
    {
        if (_serverUri == null)
            return;
        // Cancelling the previous loop before starting a new one means only one loop ever
        // reconnects.
        _connection?.Cancel();
        // The local copy keeps this loop's token even after _connection is replaced or set to
        // null.
        var connection = _connection = new CancellationTokenSource();
        // The address is captured now, so a later UpdateServerAddress takes effect only on the
        // next Connect.
        _ = Task.Run(() => KeepConnected(_serverUri, connection.Token));
    }

    public async Task Disconnect(bool clearToken = false)
    {
        // The loop is cancelled first so that it does not reconnect after DisconnectAsync closes
        // the socket.
        _connection?.Cancel();
        _connection = null;
        await _client.DisconnectAsync();
        // Set directly, because the cancelled loop's SetStatus no longer publishes anything.
        _status.Set(SignalKConnectionStatus.Disconnected);
    }

    private async Task KeepConnected(Uri serverUri, CancellationToken token)
    {
        var log = Locator.Current.GetService<ILog>();
        // A loop that a later Connect cancelled leaves the status to the new one.
        void SetStatus(SignalKConnectionStatus status)
        {
            if (!token.IsCancellationRequested)
                _status.Set(status);
        }
        while (!token.IsCancellationRequested)
        {
            var closed = new TaskCompletionSource<Exception?>();
            Action<Exception?> onClosed = e => closed.TrySetResult(e);
            // Attached before ConnectAsync, so a close during connecting or subscribing is not
            // missed. TrySetResult tolerates repeated Closed events.
            _client.Closed += onClosed;
            try
            {
                SetStatus(SignalKConnectionStatus.Connecting);
                await _client.ConnectAsync(serverUri, token);
                SetStatus(SignalKConnectionStatus.Connected);
                log?.LogInformation($"Connected to Signal K server {serverUri}");
                // Paths bound while disconnected are subscribed here as well, after every
                // reconnect.
                await Resubscribe(false);
                // Waits until the client reports Closed, whose exception, or null, becomes the
                // last exception, or until the token is cancelled.
                _lastException = await closed.Task.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                // The loop ends without publishing Disconnected; whoever cancelled it owns the
                // status.
                break;
            }
            catch (Exception ex)
            {
                _lastException = ex;
                log?.LogError($"Unable to connect to Signal K server {serverUri}", ex);
            }
            finally
            {
                _client.Closed -= onClosed;
            }
            SetStatus(SignalKConnectionStatus.Disconnected);
            // Waits five seconds between attempts. Cancelling during the wait ends the loop.
            try { await Task.Delay(5000, token); } catch (OperationCanceledException) { break; }
        }
    }

    public async Task<bool> WaitForConnectedState()
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then reports whatever state it has
        // reached.
        for (int i = 0; i < 100 && !IsConnected; i++)
            await Task.Delay(100);
        return IsConnected;
    }

    /// <summary>
    /// Sets the binding's converter and subscribes the path when it is its first binding.
    /// </summary>
    public void Add(string path, SKBinding binding, SKConverterDescriptor? converter = null)
    {
        // The converter is built outside the lock, even when the path already has bindings.
        binding.Converter = Locator.Current.GetService<IConverterFactory>()!.Build(path, converter?.Type, converter?.Unit, converter?.Argument);
        bool first = false;
        lock (_bindings)
        {
            if (!_bindings.TryGetValue(path, out var list))
            {
                _bindings[path] = list = new List<SKBinding>();
                first = true;
            }
            list.Add(binding);
        }
        // Only the first binding subscribes, because later ones share the same server
        // subscription.
        if (first)
            _ = _client.SubscribeAsync([path]);
    }

    /// <summary>
    /// Removing the last binding of a path unsubscribes it.
    /// </summary>
    public void Remove(string path, SKBinding binding)
    {
        lock (_bindings)
        {
            // Returns unless this call removed the last binding: the path is unknown, the binding
            // is not listed, or others remain.
            if (!_bindings.TryGetValue(path, out var list) || !list.Remove(binding) || list.Count > 0)
                return;
            _bindings.Remove(path);
        }
        // Paths are not unsubscribed one at a time. Everything is unsubscribed, then the remaining
        // paths are subscribed again.
        _ = Resubscribe(true);
    }

    /// <summary>
    /// Removes the bindings that no control observes any more.
    /// </summary>
    public void CleanupBindings()
    {
        List<(string Path, SKBinding Binding)> unused;
        lock (_bindings)
            unused = _bindings.SelectMany(p => p.Value.Where(b => !b.AnyObservers).Select(b => (p.Key, b))).ToList();
        foreach (var (path, binding) in unused)
            Remove(path, binding);
    }

    public IReadOnlyCollection<string> SubscribedPaths { get { lock (_bindings) return _bindings.Keys.ToArray(); } }

    private async Task Resubscribe(bool unsubscribe)
    {
        await _subscriptionLock.WaitAsync();
        try
        {
            if (unsubscribe)
                await _client.UnsubscribeAllAsync();
            // Read after the semaphore is acquired, so the list includes adds and removes made
            // while waiting.
            var paths = SubscribedPaths;
            if (paths.Count > 0)
                await _client.SubscribeAsync(paths);
        }
        finally
        {
            _subscriptionLock.Release();
        }
    }

    private void OnMessage(JObject message)
    {
        // Messages without an updates array carry no values and are ignored.
        if (message["updates"] is not JArray updates)
            return;
        foreach (var update in updates)
        {
            var source = update["$source"]?.Value<string>();
            if (update["values"] is not JArray values)
                continue;
            foreach (var value in values)
            {
                var path = value["path"]?.Value<string>();
                SKBinding[] bindings;
                lock (_bindings)
                {
                    // Values for paths without bindings are skipped; continue also releases the
                    // lock.
                    if (path == null || !_bindings.TryGetValue(path, out var list))
                        continue;
                    // Copied so that ValueChanged runs outside the lock and bindings may be added
                    // or removed during delivery.
                    bindings = list.ToArray();
                }
                // The first value of a path may block here on a REST request for its meta data.
                var info = GetPathInfo(path);
                foreach (var binding in bindings)
                    binding.ValueChanged(new ConvertContext { Input = value["value"], Key = path, Source = source, Path = info });
            }
        }
    }

    /// <summary>
    /// The path's meta data from the REST API, cached; null when the server has no such path.
    /// </summary>
    public SignalKPath GetPathInfo(string path)
    {
        // With no server configured, cached is null, so null is returned.
        if (_meta.TryGetValue(path, out var cached) || _serverUri == null)
            return cached;
        try
        {
            // Task.Run keeps the request's continuations off the caller's synchronization context
            // while this call waits. Dots become slashes, so "a.b" requests
            // ".../vessels/self/a/b".
            var json = Task.Run(() => _client.GetJsonAsync(_serverUri, "/signalk/v1/api/vessels/self/" + path.Replace('.', '/'))).GetAwaiter().GetResult();
            var meta = json["meta"];
            var info = new SignalKPath(path)
            {
                Units = meta?["units"]?.Value<string>(),
                Description = meta?["description"]?.Value<string>(),
                DisplayName = meta?["displayName"]?.Value<string>(),
                Zones = meta?["zones"]?.ToObject<SignalKZone[]>(),
                Sources = (json["values"] as JObject)?.Properties().Select(p => p.Name).ToArray()
                          ?? (json["$source"] is JToken s ? [s.Value<string>()] : null)
            };
            // Only successful lookups are cached, so a failed path is requested again on the next
            // call.
            return _meta[path] = info;
        }
        catch (Exception ex)
        {
            Locator.Current.GetService<ILog>()?.LogWarning($"No meta data of {path}: {ex.Message}");
            return null;
        }
    }

    public ZonesBindableObject GetZonesBindable(string path) =>
        _zones.GetOrAdd(path, p => new ZonesBindableObject { Zones = GetPathInfo(p)?.Zones });

    /// <summary>
    /// Throws synchronously when no server is configured, instead of returning a faulted task.
    /// </summary>
    public Task<JToken> GetServerData(string path) => _client.GetJsonAsync(_serverUri ?? throw new InvalidOperationException("No Signal K server is configured."), path);

    public string InstanceName => throw new NotSupportedException(nameof(InstanceName));
    public bool HasServerApi(string api) => throw new NotSupportedException(nameof(HasServerApi));
    public bool HasPlugin(string name, Version minimalVersion = null) => throw new NotSupportedException(nameof(HasPlugin));
    public Task<Result<IEnumerable<ChartModel>>> GetCharts() => throw new NotSupportedException(nameof(GetCharts));
    public HttpClient GetAuthorizedHttp() => throw new NotSupportedException(nameof(GetAuthorizedHttp));
    public IList<SignalKPath> GetSignalKPaths() => throw new NotSupportedException(nameof(GetSignalKPaths));
    public Task<JObject> GetDataFromServer(string path) => throw new NotSupportedException(nameof(GetDataFromServer));
    public Task UpdateDataOnServer(string path, JObject data) => throw new NotSupportedException(nameof(UpdateDataOnServer));
    public void UpdateInstanceName(string name) => throw new NotSupportedException(nameof(UpdateInstanceName));
    public Task<ActionResponse> SendPutRequest<T>(string path, T value, string? source = null) => throw new NotSupportedException(nameof(SendPutRequest));
    public PathValue? GetLastValue(string path) => throw new NotSupportedException(nameof(GetLastValue));
    public Task<ActionResponse> ReloadModelData() => throw new NotSupportedException(nameof(ReloadModelData));
    public void RegisterHistoryProvider(SignalKHistoryProvider signalKHistoryProvider) => throw new NotSupportedException(nameof(RegisterHistoryProvider));
    public void UnregisterProvider(SignalKHistoryProvider signalKHistoryProvider) => throw new NotSupportedException(nameof(UnregisterProvider));
    public Task<string> GetServerUIVersion() => throw new NotSupportedException(nameof(GetServerUIVersion));
    public Task<ActionResponse> SendValue<T>(string path, T value) => throw new NotSupportedException(nameof(SendValue));
    public NotificationSubscription GetNotificationSubscription(string path) => throw new NotSupportedException(nameof(GetNotificationSubscription));
    public void RemoveNotificationSubscription(NotificationSubscription notificationSubscription) => throw new NotSupportedException(nameof(RemoveNotificationSubscription));
    public Task<ActionResponse> SendPluginPutRequest<T>(string relativeUri, T value) => throw new NotSupportedException(nameof(SendPluginPutRequest));
    public Task<ActionResponse> SendPluginRequest<T>(HttpMethod method, string relativeUri, T value) => throw new NotSupportedException(nameof(SendPluginRequest));
    public Task<ActionResponse<List<HistoryPoint<T>>>> GetHistoryForPath<T>(string path, DateTime fromDate, DateTime toDate, TimeSpan samplingInterval, string? aggregation = null) => throw new NotSupportedException(nameof(GetHistoryForPath));
    public Task<ActionResponse> AcknowledgeNotification(string path) => throw new NotSupportedException(nameof(AcknowledgeNotification));
    public Task<ActionResponse<List<HistoryPoint<T1, T2>>>> GetHistoryForPaths<T1, T2>(string[] paths, DateTime fromDate, DateTime toDate, TimeSpan samplingInterval, string? aggregation = null) => throw new NotSupportedException(nameof(GetHistoryForPaths));
    public Task<ActionResponse<IEnumerable<BoatRoute>>> GetRoutes() => throw new NotSupportedException(nameof(GetRoutes));
    public Task<Result> UpdateRoute(BoatRoute route) => throw new NotSupportedException(nameof(UpdateRoute));
    public Task<Result> DeleteRouteAsync(BoatRoute selectedRoute) => throw new NotSupportedException(nameof(DeleteRouteAsync));
    public Task UpdateSubscriptions() => throw new NotSupportedException(nameof(UpdateSubscriptions));
    public void PauseUpdatingSubscription() => throw new NotSupportedException(nameof(PauseUpdatingSubscription));
}
