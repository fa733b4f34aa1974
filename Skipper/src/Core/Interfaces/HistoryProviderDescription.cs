/*
 * Holds metadata that describes a history data provider: its names, provider type, interval and
 * sampling limits, refresh-interval settings and editor factory type. The two internal
 * LoadAttribute overloads copy values from the editor and limits attributes. The private-setter
 * properties are set only there, so they keep their default values until the matching attribute is
 * loaded, and a later load overwrites earlier values.
 */
using System;
using Skipper.Core.Attributes;

namespace Skipper.Core.Interfaces;

public class HistoryProviderDescription
{
    public string DisplayName { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Gets the Type of the History Data provider
    /// </summary>
    public Type ProviderType { get; set; }

    public int MinimumInterval { get; set; }

    public int DefaultInterval { get; set; }

    public int MaximumInterval { get; set; }

    public int MinimumSamplingInterval { get; set; }

    public int MaximumSamplingInterval { get; set; }

    public int DefaultSamplingInterval { get; private set; }

    public bool ShowRefreshInterval { get; private set; }

    public int RefreshIntervalMaximum { get; private set; }

    /// <summary>
    /// The factory to create the history providers editor
    /// </summary>
    public Type EditorFactory { get; private set; }

    internal void LoadAttribute(HistoryDataEditorAttribute attribute)
    {
        ShowRefreshInterval = attribute.ShowRefreshInterval;
        RefreshIntervalMaximum = attribute.RefreshIntervalMaximum;
        EditorFactory = attribute.EditorType;
    }

    /// <summary>
    /// Copies the six bounds as given, with no check that minimum, default and maximum are in
    /// order.
    /// </summary>
    internal void LoadAttribute(HistoryProviderLimitsAttribute attribute)
    {
        DefaultInterval = attribute.DefaultInterval;
        DefaultSamplingInterval = attribute.DefaultSamplingInterval;
        MinimumInterval = attribute.MinimumInterval;
        MaximumInterval = attribute.MaximumInterval;

        MinimumSamplingInterval = attribute.MinimumSamplingInterval;
        MaximumSamplingInterval = attribute.MaximumSamplingInterval;
    }
}
