using Newtonsoft.Json;
using Splat;

namespace Skipper.Interfaces;

/// <summary>
/// Describes a unit, its category, whether it is SI, and the base unit it derives from.
/// </summary>
public class BaseUnitInfo
{
    public string Unit { get; set; }
    public string Category { get; set; }
    public bool IsSiUnit { get; set; }
    public string BaseUnit { get; set; }
}

public class ConversionInfo
{
    /// <summary>
    /// Base unit that is used for conversion.
    /// Base units are those that are fed by one or more signalk paths.
    /// </summary>
    public string BaseUnit { get; set; }
    public string Unit { get; set; }
    public double Offset { get; set; }
    public double Multiply { get; set; }
    public bool MultiplyFirst { get; set; }
    public string Category { get; set; }
    public string NegativeSuffix { get; set; }
    public string PositiveSuffix { get; set; }
    public string Text { get; set; }
    /// <summary>
    /// Adds Offset before multiplying unless MultiplyFirst is set. With input 10, Offset 2 and
    /// Multiply 3 the result is (10 + 2) * 3 = 36, or 10 * 3 + 2 = 32 with MultiplyFirst.
    /// </summary>
    public double GetValue(double input)
    {
        if (!MultiplyFirst)
            return (input + Offset) * Multiply;
        return input * Multiply + Offset;
    }
}
