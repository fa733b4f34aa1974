using System.Globalization;
using Newtonsoft.Json.Linq;
using Skipper.Interfaces;
using Skipper.Models;
using Splat;

namespace Skipper.Converters;

/// <summary>
/// The converter of a binding that names none: turns a number in the path's units into the
/// binding's unit (no unit: the preferred one, "default": none), then applies the binding's
/// format options. Other values pass unchanged.
/// </summary>
public class UnitConverter(string? unit = null) : ISignalKConverter
{
    public string Name => "unit";
    public string Description => "Converts a number to the display unit.";

    public object Convert(ConvertContext context)
    {
        if (context.Input is not JValue { Type: JTokenType.Float or JTokenType.Integer } input)
            return context.Input;

        double value = input.Value<double>();
        var options = context.Options ?? FormatOptions.Default;
        if (!options.DontConvert)
        {
            var units = Locator.Current.GetService<IUnitConversionService>()!;
            var from = context.Path?.Units;
            var to = context.Units ?? unit;
            var conversion = to == null ? units.GetPreferredUnits(from!) : to == "default" ? null : units.GetConversion(from!, to);
            if (conversion != null)
                value = conversion.GetValue(value);
        }

        value = options.ComputeOffset(value);
        return string.IsNullOrEmpty(options.NumberFormat) ? value : value.ToString(options.NumberFormat, CultureInfo.CurrentCulture);
    }
}
