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

/// <summary>
/// Unit conversions from the embedded table of Signal K base units and their display units.
/// </summary>
public class UnitConversionService : IUnitConversionService
{
    private class UnitTable
    {
        public Dictionary<string, string> Preferred { get; set; } = new();
        public List<ConversionInfo> Conversions { get; set; } = new();
    }

    private readonly UnitTable _table;

    public UnitConversionService()
    {
        using var stream = typeof(UnitConversionService).Assembly.GetManifestResourceStream("Skipper.Resources.Units.json")!;
        using var reader = new StreamReader(stream);
        _table = JsonConvert.DeserializeObject<UnitTable>(reader.ReadToEnd())!;
    }

    /// <summary>
    /// Null when there is no conversion between the two units.
    /// </summary>
    public ConversionInfo? GetConversion(string fromUnit, string toUnit) =>
        _table.Conversions.FirstOrDefault(c => c.BaseUnit == fromUnit && c.Unit == toUnit);

    /// <summary>
    /// The conversion to the given display unit from its base unit; null for an unknown unit.
    /// </summary>
    public ConversionInfo? GetConversion(string unit) => _table.Conversions.FirstOrDefault(c => c.Unit == unit);

    public bool IsSignalKDefaultUnits(string units) => units != null && _table.Preferred.ContainsKey(units);

    public ConversionInfo? GetPreferredUnits(string units) =>
        units != null && _table.Preferred.TryGetValue(units, out var preferred) ? GetConversion(units, preferred) : null;

    public IEnumerable<Skipper.Core.Models.UnitPreset> UnitPresets => throw new NotSupportedException(nameof(UnitPresets));
    public BaseUnitInfo[] GetBaseUnits() => throw new NotSupportedException(nameof(GetBaseUnits));
    public Skipper.Core.Models.SuggestionPath GetSuggestionPath(Skipper.Core.Models.SignalKPath path) => throw new NotSupportedException(nameof(GetSuggestionPath));
    public IList<Skipper.Core.Models.SuggestionsGroup> GetSuggestionsGroups() => throw new NotSupportedException(nameof(GetSuggestionsGroups));
    public List<ConversionInfo> GetConversions(string category) => throw new NotSupportedException(nameof(GetConversions));
}
