using Skipper.Core.Models;
using Skipper.InfluxDb.Models;

namespace Skipper.InfluxDb.Interfaces;

/// <summary>
/// Talks to the configured InfluxDB server.
/// </summary>
public interface IInfluxDbService
{
    Task<Result> ValidateConnection();

    /// <summary>
    /// Reads the provider's path over its Interval, grouped by its SamplingInterval, and replaces
    /// the points of the history data with the converted values.
    /// </summary>
    Task<UpdateDataResult> UpdateData(InfluxDbHistoryProvider provider, HistoryData historyData, CancellationToken token);
}
