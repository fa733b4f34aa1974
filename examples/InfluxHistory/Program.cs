// Prints the InfluxDB history of a Signal K path as the InfluxDB plug-in reads it: the host's part,
// which the program itself does not show. With SIGNALK_ADDRESS set, values are converted from the
// path's units to the preferred display units.
//   dotnet run --project examples/InfluxHistory -- <address> <database> <path>              (InfluxDB 1)
//   dotnet run --project examples/InfluxHistory -- <address> <bucket> <path> <org> <token>  (InfluxDB 2)
using Skipper;
using Skipper.Converters;
using Skipper.Core;
using Skipper.Core.Configuration;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using Skipper.DataModels;
using Skipper.InfluxDb.Configuration;
using Skipper.Interfaces;
using Skipper.Models.Connection;
using Splat;

if (args.Length is not (3 or 5))
{
    Console.WriteLine("usage: <address> <database or bucket> <path> [<org> <token>]");
    return 1;
}

var log = new Log();
log.EnableConsole();
var services = Locator.CurrentMutable;
var configuration = new MemoryConfiguration();
services.RegisterConstant<ILog>(log);
services.RegisterConstant<IConfiguration>(configuration);
services.RegisterConstant<IUnitConversionService>(new UnitConversionService());
services.RegisterConstant<IConverterFactory>(new ConverterFactory());
services.RegisterConstant<IHistoryDataSetsManager>(new HistoryDataSetsManager());
var signalK = new SignalKService();
signalK.UpdateServerAddress(Environment.GetEnvironmentVariable("SIGNALK_ADDRESS"), false, false);
services.RegisterConstant<ISignalKService>(signalK);
await new PluginManager(new ServiceDirectory()).Initialize();

var influx = configuration.GetSection<InfluxConfiguration>();
influx.Version = args.Length == 5 ? InfluxDbVersion.V2 : InfluxDbVersion.V1;
(influx.Address, influx.ObjectName) = (args[0], args[1]);
if (args.Length == 5)
    (influx.Organization, influx.Token) = (args[3], args[4]);

var dataSet = new HistoryDataSet { Name = args[2], Provider = "InfluxDB", Binding = $"$Binding path={args[2]}", Interval = 3_600_000, SampleInterval = 60_000, RefreshInterval = 10_000 };
var manager = Locator.Current.GetService<IHistoryDataSetsManager>()!;
manager.AddNewDataSet(dataSet);
var provider = manager.GetProvider(dataSet)!;
var data = await provider.GetHistoryData();
data.Updated += (_, _) =>
{
    Console.WriteLine($"{DateTime.Now:T} {data.Status} {data.ErrorMessage}");
    foreach (var point in data.Points)
        Console.WriteLine($"  {point.Time:u}  {point.Value}");
};
provider.OnAttached();

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
Console.WriteLine("Reading every 10 s the last hour by minute; Ctrl+C stops.");
await stop.Task;
provider.OnDetached();
return 0;

/// <summary>
/// The host's configuration, kept in memory.
/// </summary>
class MemoryConfiguration : IConfiguration
{
    private readonly List<ConfigurationSection> _sections = new();

    public IReadOnlyList<ConfigurationSection> Sections => _sections;

    public T GetSection<T>() where T : ConfigurationSection, new()
    {
        if (_sections.OfType<T>().FirstOrDefault() is not { } section)
            _sections.Add(section = Build<T>());
        return section;
    }

    public T Build<T>() where T : ConfigurationSection, new() => new();

    public void Save(ConfigurationSection configuration) { }

    public Task SaveConfiguration() => Task.CompletedTask;
}
