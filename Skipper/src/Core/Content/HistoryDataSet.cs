/*
 * Plain settings record for one history data set. Each new instance gets a fresh Guid as its Id
 * unless another one is assigned.
 */
using Skipper.Models;

namespace Skipper.Core.Content;

public class HistoryDataSet
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Binding { get; set; }
    public string Name { get; set; }
    public string Provider { get; set; }
    public string ProviderConfiguration { get; set; }
    public int SampleInterval { get; set; }
    public int Interval { get; set; }
    public int RefreshInterval { get; set; }
}
