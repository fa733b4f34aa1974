using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Skipper.Core.Attributes;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;

namespace Skipper.DataModels;

/// <summary>
/// The registered history providers and the history data sets of the model.
/// </summary>
public class HistoryDataSetsManager : IHistoryDataSetsManager
{
    private readonly Dictionary<string, HistoryProviderDescription> _providers = new();
    private readonly List<HistoryDataSet> _dataSets = new();

    /// <summary>
    /// Reads the provider's limits and editor from its attributes.
    /// </summary>
    public void RegisterHistoryProvider<T>(string displayName, string name) where T : IHistoryDataProvider, new()
    {
        var description = new HistoryProviderDescription { DisplayName = displayName, Name = name, ProviderType = typeof(T) };
        if (typeof(T).GetCustomAttribute<HistoryProviderLimitsAttribute>() is { } limits)
            description.LoadAttribute(limits);
        if (typeof(T).GetCustomAttribute<HistoryDataEditorAttribute>() is { } editor)
            description.LoadAttribute(editor);
        lock (_providers)
            _providers[name] = description;
    }

    public IEnumerable<HistoryProviderDescription> GetHistoryProviders()
    {
        lock (_providers)
            return _providers.Values.ToArray();
    }

    /// <summary>
    /// A new, not configured provider of that name.
    /// </summary>
    public IHistoryDataProvider? GetProvider(string name)
    {
        HistoryProviderDescription? description;
        lock (_providers)
            _providers.TryGetValue(name ?? "", out description);
        return description == null ? null : (IHistoryDataProvider)Activator.CreateInstance(description.ProviderType)!;
    }

    /// <summary>
    /// A new provider configured for the data set; null when none has its name or it refuses the set.
    /// </summary>
    public IHistoryDataProvider? GetProvider(HistoryDataSet historyDataSet)
    {
        var provider = GetProvider(historyDataSet.Provider);
        if (provider != null && !provider.Configure(historyDataSet).GetAwaiter().GetResult())
        {
            provider.Dispose();
            return null;
        }
        return provider;
    }

    public void LoadHistoryDataSets(IEnumerable<HistoryDataSet> historyDataSets)
    {
        lock (_dataSets)
        {
            _dataSets.Clear();
            _dataSets.AddRange(historyDataSets ?? []);
        }
    }

    public IList<HistoryDataSet> GetHistoryDataSets()
    {
        lock (_dataSets)
            return _dataSets.ToList();
    }

    public HistoryDataSet? GetHistoryDataSet(Guid historyDataSetId)
    {
        lock (_dataSets)
            return _dataSets.FirstOrDefault(d => d.Id == historyDataSetId);
    }

    public void AddNewDataSet(HistoryDataSet dataSet)
    {
        lock (_dataSets)
            _dataSets.Add(dataSet);
    }

    public void DeleteDataSet(HistoryDataSet dataSet)
    {
        lock (_dataSets)
            _dataSets.Remove(dataSet);
    }
}
