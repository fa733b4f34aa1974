using Skipper.Core.Attributes;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.InfluxDb.Configuration;
using Skipper.InfluxDb.Interfaces;
using Skipper.InfluxDb.Services;

[assembly: PluginTypes(typeof(Skipper.InfluxDb.InfluxDbPlugin))]

namespace Skipper.InfluxDb;

/// <summary>
/// Adds the InfluxDB configuration section, the InfluxDB history provider and the service.
/// </summary>
public class InfluxDbPlugin : IPlugin
{
    public string Name => "InfluxDB";

    /// <summary>
    /// The null-forgiving operator assumes the assembly carries a version.
    /// </summary>
    public Version Version => typeof(InfluxDbPlugin).Assembly.GetName().Version!;

    public void Initialize(IServiceDirectory serviceProvider)
    {
        // The returned section is discarded; the call is made only for its effect on the
        // configuration.
        serviceProvider.GetService<IConfiguration>().GetSection<InfluxConfiguration>();
        serviceProvider.GetService<IHistoryDataSetsManager>().RegisterHistoryProvider<InfluxDbHistoryProvider>("InfluxDB history", "InfluxDB");
    }

    /// <summary>
    /// The service is created once, when this list is built.
    /// </summary>
    public IEnumerable<ServiceDefinition> GetServices() => [new ServiceDefinition(typeof(IInfluxDbService), new InfluxDbService())];
}
