/*
 * Supplies history data for a single bound path by polling InfluxDB through a shared service, and
 * shows its status and errors on a HistoryData object. Configure parses the data set's binding and
 * builds the intervals, the converter and the target HistoryData; it must succeed before
 * OnAttached runs. OnAttached copies the path's metadata and starts a polling loop, and OnDetached
 * cancels that loop. Each pass brackets one service update between BeginUpdate and EndUpdate, then
 * waits RefreshInterval.
 */
using InfluxDB.Client.Core;
using Newtonsoft.Json;
using Skipper.Core.Attributes;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Skipper.InfluxDb.Interfaces;
using Skipper.InfluxDb.Models;
using Splat;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.InfluxDb;

[HistoryProviderLimits(30000, 30000, 24 * 60 * 60 * 1000 * 14, 5000, 5000, 10000)]
[HistoryDataEditor<InfluxDbHistoryProviderEditor>(true, 2000 * 60)]
public class InfluxDbHistoryProvider : IHistoryDataProvider
{
    private HistoryData _historyData;

    public string Name => "InfluxDB";
    public string DisplayName => "InfluxDB history";

    public TimeSpan Interval { get; private set; }
    public TimeSpan SamplingInterval { get; private set; }

    public bool IsConfigured { get; private set; }

    internal ISignalKConverter Converter { get; private set; }
    internal Skipper.Models.FormatOptions ConverterFormatOptions { get; private set; }

    internal Connection.Model.SignalKPathInfo PathInfo { get; private set; }

    internal BindingInfo? Binding { get; private set; }

    public TimeSpan RefreshInterval { get; private set; }

    private CancellationTokenSource _readerCancellation;


    public bool IsPollingFromSource => true;
    /// <summary>
    /// Returns false and leaves every property as it was when the binding string does not parse.
    /// Otherwise it converts the data set's millisecond intervals to TimeSpans and sets
    /// IsConfigured.
    /// </summary>
    public Task<bool> Configure(HistoryDataSet dataSet)
    {
        bool res = false;

        if (BindingInfo.Parse(dataSet.Binding, out BindingInfo binding))
        {
            SamplingInterval = TimeSpan.FromMilliseconds(dataSet.SampleInterval);
            Interval = TimeSpan.FromMilliseconds(dataSet.Interval);
            RefreshInterval = TimeSpan.FromMilliseconds(dataSet.RefreshInterval);
            _historyData = new HistoryData(binding, Name);
            // The converter is built from the binding's path, converter, unit and argument, so it
            // matches this one series.
            Converter = Locator.Current.GetService<IConverterFactory>().Build(binding.Path,
                binding.Converter, binding.Unit, binding.ConverterArgument);
            ConverterFormatOptions = new Skipper.Models.FormatOptions
            {
                DontConvert = binding.DontConvert,
                Multiply = binding.Multiply,
                NumberFormat = binding.NumberFormat,
                Offset = binding.Offset,
            };
            Binding = binding;
            IsConfigured = true;
            res = true;
        }

        return Task.FromResult(res);
    }


    public void Dispose()
    {
    }

    public Task<HistoryData> GetHistoryData()
    {
        return Task.FromResult(_historyData);
    }

    /// <summary>
    /// Only the first attach after a detach starts a reader; the path info is read before it, so
    /// the reader converts with the path's units.
    /// </summary>
    public async void OnAttached()
    {
        // Binding.Value throws if Configure has not succeeded, so Configure must run first.
        var pathInfo = Locator.Current.GetService<ISignalKService>().GetPathInfo(Binding.Value.Path);

        // A null answer from the service keeps the previous PathInfo.
        if (pathInfo != null)
        {
            PathInfo = new Connection.Model.SignalKPathInfo(pathInfo.Path)
            {
                Description = pathInfo.Description,
                DisplayName = pathInfo.DisplayName,
                Sources = pathInfo.Sources,
                Units = pathInfo.Units,
                Zones = pathInfo.Zones
            };
        }

        if (_readerCancellation == null)
        {
            _readerCancellation = new CancellationTokenSource();
            await RunReader(_readerCancellation.Token);
        }
    }

    private async Task RunReader(CancellationToken token)
    {
        var influxService = Locator.Current.GetService<IInfluxDbService>();

        // After ConfigureAwait(false), the loop no longer runs on the caller's synchronization
        // context.
        await Task.Delay(10).ConfigureAwait(false);

        // Clamps to a one second minimum, so a configured 500 ms refresh polls every 1 s.
        if (RefreshInterval.TotalSeconds < 1)
            RefreshInterval = TimeSpan.FromSeconds(1);

        while (!token.IsCancellationRequested)
        {
            try
            {
                _historyData?.BeginUpdate();
                UpdateDataResult result = await influxService.UpdateData(this, _historyData, token);

                // A failed result is stored as an error on the data, and the status stays as it
                // was.
                if (!result.IsSuccess)
                {
                    _historyData.SetError(result.Exception.Message);
                }
                else if (_historyData != null)
                {
                    _historyData.ClearError();
                    // The status comes from the point count: 0 points gives NoData, and 3 points
                    // gives HasData. It is assigned only when it changes.
                    HistoryDataStatus status = (_historyData?.Count ?? 0) > 0 ? HistoryDataStatus.HasData : HistoryDataStatus.NoData;
                    if (_historyData.Status != status)
                        _historyData.Status = status;
                }
            }
            catch (TaskCanceledException)
            {
                // A cancelled request ends the loop only when this reader's own token was
                // cancelled; other cancellations retry at once.
                if (token.IsCancellationRequested)
                    break;
                continue;
            }
            catch (Exception ex)
            {
                Locator.Current.GetService<ILog>().LogError("Influx DB Api request failed!", ex);
                _historyData?.SetError(ex.Message);
                // The continue skips the refresh wait, so a failing request is retried as soon as
                // EndUpdate has run.
                continue;
            }
            finally
            {
                // The one EndUpdate of the pass, before the wait.
                _historyData?.EndUpdate();
            }

            // A cancelled wait ends the loop through its condition.
            await Task.WhenAny(Task.Delay(RefreshInterval, token));
        }
    }

    /// <summary>
    /// Nulling the source lets the next OnAttached start a fresh reader. The old loop stops at its
    /// next check of the cancelled token.
    /// </summary>
    public void OnDetached()
    {
        try { _readerCancellation?.Cancel(); } catch { }
        _readerCancellation = null;
    }
}
