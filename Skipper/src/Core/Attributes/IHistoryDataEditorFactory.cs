/*
 * Builds an editor control for a given history data set.
 */
using Avalonia.Controls;
using Skipper.Core.Content;
 
namespace Skipper.Core.Attributes;

public interface IHistoryDataEditorFactory
{
    Control Build(HistoryDataSet historyDataSet);
}
