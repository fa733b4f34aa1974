// Stand-in for an InfluxDB 2 server, which is not served here. It answers what the InfluxDB plug-in
// calls: GET /health, POST /api/v2/write (line protocol, kept in memory) and POST /api/v2/query for
// the one Flux query the plug-in sends (the mean of a measurement's "value" per window), computed
// from the written points. Requests other than /health need "Authorization: Token <--token>".
// Run: dotnet InfluxDb2.dll --urls http://127.0.0.1:<port> --token <token>
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var token = app.Configuration["token"] ?? "";
var points = new Dictionary<(string Bucket, string Measurement, string Field), List<(long Time, double Value)>>();

IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);
bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() == "Token " + token;

app.MapGet("/health", () => Results.Json(new { name = "influxdb", message = "ready for queries and writes", status = "pass", checks = Array.Empty<object>(), version = "stand-in" }));

app.MapPost("/api/v2/write", async (HttpRequest request) =>
{
    if (!Authorized(request))
        return Error(401, "unauthorized", "unauthorized access");
    var bucket = request.Query["bucket"].ToString();
    long scale = request.Query["precision"].ToString() switch { "s" => 1_000_000_000, "ms" => 1_000_000, "us" => 1_000, _ => 1 };
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    lock (points)
    {
        foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var measurement = parts[0].Split(',')[0];
            var time = parts.Length > 2 ? long.Parse(parts[2], CultureInfo.InvariantCulture) * scale : DateTime.UtcNow.Ticks * 100 - DateTime.UnixEpoch.Ticks * 100;
            foreach (var field in parts[1].Split(','))
            {
                var (name, value) = (field[..field.IndexOf('=')], field[(field.IndexOf('=') + 1)..].TrimEnd('i'));
                var key = (bucket, measurement, name);
                if (!points.TryGetValue(key, out var list))
                    points[key] = list = new();
                list.Add((time, double.Parse(value, CultureInfo.InvariantCulture)));
            }
        }
    }
    return Results.NoContent();
});

app.MapPost("/api/v2/query", async (HttpRequest request) =>
{
    if (!Authorized(request))
        return Error(401, "unauthorized", "unauthorized access");
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
    var query = body["query"]?.GetValue<string>() ?? "";
    var parameters = body["params"];
    if (!query.StartsWith("from(bucket: params.bucket)") || !query.Contains("aggregateWindow(every: duration(v: params.every), fn: mean") || parameters == null)
        return Error(400, "invalid", "this stand-in only answers the history query of the InfluxDB plug-in");

    var bucket = parameters["bucket"]!.GetValue<string>();
    var path = parameters["path"]!.GetValue<string>();
    long Nanos(string name) => (DateTime.Parse(parameters[name]!.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).Ticks - DateTime.UnixEpoch.Ticks) * 100;
    var (start, stop) = (Nanos("start"), Nanos("stop"));
    var every = parameters["every"]!.GetValue<string>();
    var unit = every.TrimStart("0123456789".ToCharArray());
    long window = long.Parse(every[..^unit.Length], CultureInfo.InvariantCulture) * unit switch
    {
        "ns" => 1L, "us" => 1_000L, "ms" => 1_000_000L, "s" => 1_000_000_000L, "m" => 60_000_000_000L, "h" => 3_600_000_000_000L,
        _ => throw new FormatException("unknown duration unit " + unit)
    };

    List<(long Time, double Value)> values;
    lock (points)
    {
        if (!points.Keys.Any(k => k.Bucket == bucket))
            return Error(404, "not found", $"failed to initialize execute state: could not find bucket \"{bucket}\"");
        values = points.GetValueOrDefault((bucket, path, "value"), []).Where(p => p.Time >= start && p.Time < stop).ToList();
    }

    string Rfc3339(long nanos) => DateTime.UnixEpoch.AddTicks(nanos / 100).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
    var csv = new StringBuilder();
    if (values.Count > 0)
    {
        csv.Append("#datatype,string,long,dateTime:RFC3339,dateTime:RFC3339,dateTime:RFC3339,double,string,string\r\n")
           .Append("#group,false,false,true,true,false,false,true,true\r\n")
           .Append("#default,_result,,,,,,,\r\n")
           .Append(",result,table,_start,_stop,_time,_value,_field,_measurement\r\n");
        foreach (var group in values.GroupBy(p => p.Time - ((p.Time % window) + window) % window).OrderBy(g => g.Key))
        {
            var mean = group.Average(p => p.Value).ToString("R", CultureInfo.InvariantCulture);
            csv.Append($",,0,{Rfc3339(start)},{Rfc3339(stop)},{Rfc3339(Math.Min(group.Key + window, stop))},{mean},value,{path}\r\n");
        }
    }
    csv.Append("\r\n");
    return Results.Text(csv.ToString(), "text/csv; charset=utf-8");
});

app.Run();
