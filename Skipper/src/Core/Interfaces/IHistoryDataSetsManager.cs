using System;
using System.Collections.Generic;
using Skipper.Core.Content;
   
namespace Skipper.Core.Interfaces;

public interface IHistoryDataSetsManager
{
    /// <summary>
    /// Both GetProvider overloads return null when no provider matches.
    /// </summary>
    IList<HistoryDataSet> GetHistoryDataSets();
        
    /// <summary>
    /// Tries to find and initialize a provider with a name, provided by HistoryDataSet.ProviderName property.
    /// </summary>
    IHistoryDataProvider? GetProvider(string name);

    /// <summary>
    /// Tries to find and initialize a provider with a name, provided by HistoryDataSet.ProviderName property.
    /// </summary>
    IHistoryDataProvider? GetProvider(HistoryDataSet historyDataSet);
    
    void LoadHistoryDataSets(IEnumerable<HistoryDataSet> historyDataSets);
    /// <summary>
    /// Providers are created through new(), so T needs a parameterless constructor.
    /// </summary>
    void RegisterHistoryProvider<T>(String displayName, String name) where T : IHistoryDataProvider, new();
    IEnumerable<HistoryProviderDescription> GetHistoryProviders();
    void DeleteDataSet(HistoryDataSet dataSet);
    HistoryDataSet? GetHistoryDataSet(Guid historyDataSetId);
    void AddNewDataSet(HistoryDataSet dataSet);
}
