using System.Globalization;
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.Connection.Model;
using Skipper.InfluxDb.Configuration;
using Skipper.InfluxDb.Interfaces;
using Skipper.InfluxDb.Models;
using Skipper.Interfaces;
using Splat;

namespace Skipper.InfluxDb.Services;

/// <summary>
/// The configured InfluxDB: v1 through InfluxQL over HTTP /query, v2 through InfluxDB.Client and
/// Flux. Measurements are Signal K paths with the field "value"; values go as parameters.
/// </summary>
public class InfluxDbService : IInfluxDbService
{
    /// <summary>
    /// fill(none) leaves out groups with no points, so every returned row has a mean value.
    /// </summary>
    private const string V1Query =
        "SELECT mean(\"value\") FROM $path WHERE time >= $from AND time <= $to GROUP BY time($every) fill(none)";

    /// <summary>
    /// createEmpty: false drops empty windows, matching fill(none) in the v1 query. The string
    /// parameters are turned into a time and a duration inside Flux.
    /// </summary>
    private const string V2Query =
        "from(bucket: params.bucket)" +
        " |> range(start: time(v: params.start), stop: time(v: params.stop))" +
        " |> filter(fn: (r) => r._measurement == params.path and r._field == \"value\")" +
        " |> aggregateWindow(every: duration(v: params.every), fn: mean, createEmpty: false)";

    /// <summary>
    /// One shared client with a 15 second timeout. A timeout surfaces as a TaskCanceledException
    /// while the caller's token is not cancelled, so UpdateData reports it as a failure.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Read on every call, so saved changes apply to the next request.
    /// </summary>
    private static InfluxConfiguration Configuration => Locator.Current.GetService<IConfiguration>()!.GetSection<InfluxConfiguration>();

    /// <summary>
    /// v1: the database answers with its retention policies (user and password when authorization
    /// is on); v2: the server's health passes.
    /// </summary>
    public async Task<Result> ValidateConnection()
    {
        var configuration = Configuration;
        try
        {
            if (configuration.Version == InfluxDbVersion.V1)
            {
                // An empty params object is sent because this query has no placeholders.
                await QueryV1(configuration, "SHOW RETENTION POLICIES", new JObject(), CancellationToken.None);
            }
            else
            {
                using var client = new InfluxDBClient(configuration.Address, configuration.Token);
                var health = await client.HealthAsync();
                if (health.Status != HealthCheck.StatusEnum.Pass)
                    return Result.Error(health.Message ?? $"InfluxDB health is {health.Status}");
            }
            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Error(ex);
        }
    }

    public async Task<UpdateDataResult> UpdateData(InfluxDbHistoryProvider provider, HistoryData historyData, CancellationToken token)
    {
        try
        {
            var configuration = Configuration;
            // An unconfigured provider throws here, and that is returned as a failed result.
            var path = provider.Binding!.Value.Path;
            var to = DateTime.UtcNow;
            var from = to - provider.Interval;
            // For example, a 5000 ms sampling interval gives "5000ms". Fractions of a millisecond
            // are dropped.
            var every = $"{(long)provider.SamplingInterval.TotalMilliseconds}ms";
            var points = configuration.Version == InfluxDbVersion.V1
                ? await ReadV1(configuration, path, from, to, every, token)
                : await ReadV2(configuration, path, from, to, every, token);

            // The whole window is read on every pass and replaces the data, so nothing is
            // appended.
            historyData.SetPoints(points.Select(p => new HistoryPoint<object>(p.Time, provider.Converter.Convert(new ConvertContext
            {
                Input = new JValue(p.Value),
                Key = path,
                Path = provider.PathInfo,
                Options = provider.ConverterFormatOptions,
                Units = provider.Binding.Value.Unit
            }))));
            return new UpdateDataResult { IsSuccess = true };
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            return new UpdateDataResult { Exception = ex };
        }
    }

    /// <summary>
    /// The "Z" is literal, so the value must already be UTC; both callers pass times based on
    /// DateTime.UtcNow.
    /// </summary>
    private static string Rfc3339(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    private static async Task<List<(DateTime Time, double Value)>> ReadV1(InfluxConfiguration configuration, string path, DateTime from, DateTime to, string every, CancellationToken token)
    {
        // The typed objects make the server bind path as an identifier and every as a duration,
        // not as plain strings.
        var parameters = new JObject
        {
            ["path"] = new JObject { ["identifier"] = path },
            ["from"] = Rfc3339(from),
            ["to"] = Rfc3339(to),
            ["every"] = new JObject { ["duration"] = every }
        };
        var result = await QueryV1(configuration, V1Query, parameters, token);
        // A result with no series, meaning no points in the window, gives an empty list. Column 0
        // is the time and column 1 the mean.
        return (result["series"] as JArray ?? [])
            .SelectMany(s => s["values"]!)
            .Select(v => (v[0]!.Value<DateTime>().ToUniversalTime(), v[1]!.Value<double>()))
            .ToList();
    }

    /// <summary>
    /// The first statement's result; an error of the server or of the statement throws.
    /// </summary>
    private static async Task<JToken> QueryV1(InfluxConfiguration configuration, string query, JObject parameters, CancellationToken token)
    {
        var arguments = new Dictionary<string, string>
        {
            ["db"] = configuration.ObjectName ?? "",
            ["q"] = query,
            ["params"] = parameters.ToString(Formatting.None)
        };
        if (configuration.IsAuthorizationRequired)
        {
            arguments["u"] = configuration.Login ?? "";
            arguments["p"] = configuration.Password ?? "";
        }
        var uri = new Uri(new Uri(configuration.Address), "query?" + string.Join("&", arguments.Select(a => a.Key + "=" + Uri.EscapeDataString(a.Value))));
        using var response = await s_http.GetAsync(uri, token);
        var text = await response.Content.ReadAsStringAsync(token);
        JObject json;
        try
        {
            // A body that is not JSON, such as a proxy error page, is reported with the status
            // code and the body.
            json = JObject.Parse(text);
        }
        catch (JsonException)
        {
            throw new HttpRequestException($"InfluxDB answered {(int)response.StatusCode}: {text}");
        }
        // Errors in the body are checked before the status code, so the server's own message wins
        // over a bare HTTP error.
        var error = json["error"] ?? json["results"]?[0]?["error"];
        if (error != null)
            throw new InvalidOperationException(error.Value<string>());
        response.EnsureSuccessStatusCode();
        return json["results"]![0]!;
    }

    private static async Task<List<(DateTime Time, double Value)>> ReadV2(InfluxConfiguration configuration, string path, DateTime from, DateTime to, string every, CancellationToken token)
    {
        // A new client per read, disposed when the read returns.
        using var client = new InfluxDBClient(configuration.Address, configuration.Token);
        var query = new Query(query: V2Query, _params: new Dictionary<string, object>
        {
            ["bucket"] = configuration.ObjectName,
            ["path"] = path,
            ["start"] = Rfc3339(from),
            ["stop"] = Rfc3339(to),
            ["every"] = every
        }, dialect: new Dialect(header: true, delimiter: ",", commentPrefix: "#",
            annotations: [Dialect.AnnotationsEnum.Datatype, Dialect.AnnotationsEnum.Group, Dialect.AnnotationsEnum.Default]));
        var tables = await client.GetQueryApi().QueryAsync(query, configuration.Organization, token);
        return tables.SelectMany(t => t.Records)
            .Select(r => (r.GetTimeInDateTime()!.Value, Convert.ToDouble(r.GetValue(), CultureInfo.InvariantCulture)))
            .ToList();
    }
}
