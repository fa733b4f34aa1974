/*
 * Declares the client contract for a Signal K server. It covers connection control and status,
 * binding paths to SKBinding targets, reading and sending values, notifications, history queries,
 * routes, charts and plugin requests. Many server calls are async and return an ActionResponse or
 * a Result. ConnectionStatus is published through a ValueProducer, and WaitForConnectedState
 * returns a bool task.
 */
using Newtonsoft.Json.Linq;
using Skipper.Connection.Model;
using Skipper.Core.Models;
using Skipper.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Skipper.Interfaces;

public interface ISignalKService
{
    bool IsConnected { get; }
    bool IsConfigured { get; }
    bool IsEnabled { get; }
    bool HasServerApi(string api);
    /// <summary>
    /// minimalVersion defaults to null, so a caller may pass only the plugin name.
    /// </summary>
    bool HasPlugin(string name, Version minimalVersion = null);

    /// <summary>
    /// Add and Remove are paired by path and SKBinding; only Add takes the optional converter
    /// descriptor.
    /// </summary>
    void Add(string path, SKBinding binding, SKConverterDescriptor? converter = null);
    void Remove(string path, SKBinding binding);
    ZonesBindableObject GetZonesBindable(string path);
    void Connect();
    /// <summary>
    /// clearToken is optional and defaults to false.
    /// </summary>
    Task Disconnect(bool clearToken = false);
    ValueProducer<SignalKConnectionStatus> ConnectionStatus { get; }
    /// <summary>
    /// The return value is nullable, so callers must check for null.
    /// </summary>
    Exception? GetLastConnectionException();
    string InstanceName { get; }
    Task<Result<IEnumerable<ChartModel>>> GetCharts();
    HttpClient GetAuthorizedHttp();
    string GetServerUri();
    IList<SignalKPath> GetSignalKPaths();
    void CleanupBindings();
    Task<JObject> GetDataFromServer(string path);
    Task UpdateDataOnServer(string path, JObject data);
    /// <summary>
    /// The address, the read-only mode flag and the certificate acceptance flag are all passed in
    /// one call.
    /// </summary>
    void UpdateServerAddress(string serverAddress, bool useReadonlyMode, bool acceptAnyServerCertificate);
    void UpdateInstanceName(string name);
    SignalKPath GetPathInfo(string path);
    /// <summary>
    /// source defaults to null; SendValue takes the same kind of generic value but no source.
    /// </summary>
    Task<ActionResponse> SendPutRequest<T>(string path, T value, string? source = null);
    /// <summary>
    /// The return value is nullable, so callers must handle a missing value.
    /// </summary>
    PathValue? GetLastValue(string path);
    Task<ActionResponse> ReloadModelData();
    /// <summary>
    /// Paired with UnregisterProvider, which takes the same SignalKHistoryProvider instance.
    /// </summary>
    void RegisterHistoryProvider(SignalKHistoryProvider signalKHistoryProvider);
    void UnregisterProvider(SignalKHistoryProvider signalKHistoryProvider);
    Task<JToken> GetServerData(string path);
    Task<string> GetServerUIVersion();
    Task<ActionResponse> SendValue<T>(string path, T value);
    /// <summary>
    /// The subscription returned here is the one RemoveNotificationSubscription later takes.
    /// </summary>
    NotificationSubscription GetNotificationSubscription(string path);
    void RemoveNotificationSubscription(NotificationSubscription notificationSubscription);
    Task<ActionResponse> SendPluginPutRequest<T>(string relativeUri, T value);
    /// <summary>
    /// The general form of SendPluginPutRequest, with an explicit HttpMethod.
    /// </summary>
    Task<ActionResponse> SendPluginRequest<T>(HttpMethod method, string relativeUri, T value);
    /// <summary>
    /// samplingInterval sets the spacing of the returned points; aggregation is optional and null
    /// when not given.
    /// </summary>
    Task<ActionResponse<List<HistoryPoint<T>>>> GetHistoryForPath<T>(string path, DateTime fromDate, DateTime toDate, TimeSpan samplingInterval, string? aggregation = null);
    Task<bool> WaitForConnectedState();
    Task<ActionResponse> AcknowledgeNotification(string path);
    /// <summary>
    /// A two-type-parameter variant of GetHistoryForPath that takes an array of paths, with the
    /// same date range, sampling interval and optional aggregation.
    /// </summary>
    Task<ActionResponse<List<HistoryPoint<T1, T2>>>> GetHistoryForPaths<T1, T2>(string[] paths, DateTime fromDate, DateTime toDate, TimeSpan samplingInterval, string? aggregation = null);
    Task<ActionResponse<IEnumerable<BoatRoute>>> GetRoutes();
    Task<Result> UpdateRoute(BoatRoute route);
    Task<Result> DeleteRouteAsync(BoatRoute selectedRoute);
    Task UpdateSubscriptions();
    void PauseUpdatingSubscription();
}
