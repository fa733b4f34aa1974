using System;
using Skipper.Core.Models;

namespace Skipper.Core.Helper;

public static class ObjectHelpers
{
    public static double? GetDouble(this object? value)
    {
        switch (value)
        {
            case null: return null;
            case NumberWithUnits numberWithUnits: return numberWithUnits.Value;
            case ValueWithUnits valueWithUnits:
                try
                {
                    if (valueWithUnits.Value == null)
                        return null;
                        
                    return Convert.ToDouble(valueWithUnits.Value);
                }
                catch
                {
                    return null;
                }
        }

        try
        {
            // Strings parse with the current culture, so the decimal separator depends on locale.
            return Convert.ToDouble(value);
        }
        catch
        {
            return null;
        }
    }
}
