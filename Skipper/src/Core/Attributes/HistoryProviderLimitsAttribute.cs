/*
 * Class attribute giving a history provider's minimum, default and maximum values for its interval
 * and for its sampling interval.
 */
using System;

namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class HistoryProviderLimitsAttribute : Attribute
{
    /// <summary>
    /// Parameter order is default, minimum, maximum for each pair, unlike the property order, so
    /// positional arguments must follow it; the values are stored as given, with no check that
    /// minimum ≤ default ≤ maximum.
    /// </summary>
    public HistoryProviderLimitsAttribute(
        int defaultInterval,
        int minimumInterval,
        int maximumInterval,
        int defaultSamplingInterval,
        int minimumSamplingInterval,
        int maximumSamplingInterval)
    {
        MinimumInterval = minimumInterval;
        MaximumInterval = maximumInterval;
        DefaultInterval = defaultInterval;

        MinimumSamplingInterval = minimumSamplingInterval;
        MaximumSamplingInterval = maximumSamplingInterval;
        DefaultSamplingInterval = defaultSamplingInterval;
    }

    public int MinimumInterval { get; private set; }
    public int DefaultInterval { get; private set; }
    public int MaximumInterval { get; private set; }

    public int MinimumSamplingInterval { get; private set; }
    public int MaximumSamplingInterval { get; private set; }
    public int DefaultSamplingInterval { get; private set; }

}
