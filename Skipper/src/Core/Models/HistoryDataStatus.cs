/*
 * Three states for history data; NoData is value 0, so it is the default.
 */
namespace Skipper.Core.Models
{
    public enum HistoryDataStatus
    {
        NoData,
        Error,
        HasData
    }
}
