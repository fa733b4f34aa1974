/*
 * Class attribute naming the editor factory type for a history data set, plus whether to show a
 * refresh interval and that interval's maximum, which default to false and 0.
 */
using System;
using Skipper.Core.Content;
 
namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class HistoryDataEditorAttribute(Type editorType, bool showRefreshInterval = false, int refreshIntervalMax = 0)
    : Attribute
{
    public bool ShowRefreshInterval { get; } = showRefreshInterval;
    public int RefreshIntervalMaximum { get; } = refreshIntervalMax;
    public Type EditorType { get; } = editorType;
    
    /// <summary>
    /// Creates a new factory on each call; a type that doesn't implement IHistoryDataEditorFactory
    /// yields null instead of an editor.
    /// </summary>
    public Avalonia.Controls.Control? Build(HistoryDataSet dataSet) =>
        (Activator.CreateInstance(EditorType) as IHistoryDataEditorFactory)?.Build(dataSet);
}

/// <summary>
/// The generic form checks at compile time that T is such a factory with a parameterless
/// constructor.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class HistoryDataEditorAttribute<T>(bool showRefreshInterval = false, int maximumRefreshInterval = 0)
    : HistoryDataEditorAttribute(typeof(T), showRefreshInterval, maximumRefreshInterval)
    where T : IHistoryDataEditorFactory, new();
