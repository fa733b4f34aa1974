/*
 * Disposable source of history data that is configured from a data set and then queried for data.
 * It exposes its interval, sampling interval and refresh interval as TimeSpans, flags for being
 * configured and polling its source, and attach and detach hooks.
 */
using System;
using System.Threading.Tasks;
using Skipper.Core.Content;
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces;

public interface IHistoryDataProvider : IDisposable
{
    string Name { get; }
    string DisplayName { get; }

    TimeSpan Interval { get; }
    TimeSpan SamplingInterval { get; }
    TimeSpan RefreshInterval { get; }

    bool IsConfigured { get; }
    bool IsPollingFromSource { get; }

    Task<bool> Configure(HistoryDataSet dataSet);
    Task<HistoryData> GetHistoryData();

    void OnAttached();
    void OnDetached();
}
