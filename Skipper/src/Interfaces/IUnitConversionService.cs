/*
 * Declares unit presets, base units, conversion lookups by unit pair, single unit or category, and
 * suggestion data for Signal K paths.
 */
using Skipper.Core.Models;
using System.Collections.Generic;

namespace Skipper.Interfaces
{
    public interface IUnitConversionService
    {
        IEnumerable<UnitPreset> UnitPresets { get; }        
        BaseUnitInfo[] GetBaseUnits();
        /// <summary>
        /// The two-unit overload; the next one takes a single unit.
        /// </summary>
        ConversionInfo GetConversion(string fromUnit, string toUnit);
        ConversionInfo GetConversion(string unit);
        bool IsSignalKDefaultUnits(string units);
        ConversionInfo GetPreferredUnits(string units);
        SuggestionPath GetSuggestionPath(SignalKPath path);
        IList<SuggestionsGroup> GetSuggestionsGroups();
        List<ConversionInfo> GetConversions(string category);
    }
}
