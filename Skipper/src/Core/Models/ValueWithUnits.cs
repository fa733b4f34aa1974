namespace Skipper.Core.Models
{
    /// <summary>
    /// A value, text or number, with the display text of its units.
    /// </summary>
    public record ValueWithUnits(object Value, string Units)
    {
        public static ValueWithUnits Empty { get; } = new(null, null);
        public static ValueWithUnits New(string value, string units) => new(value, units);
        public static ValueWithUnits New(double value, string units) => new(value, units);
    }

    public record NumberWithUnits(double Value, string Units);

    public record ValueWithText<T>(T Value, string Text);

    public class SuggestionPath
    {
        public string ShortName { get; set; }
        public string LongName { get; set; }
    }

    // Types that only appear in signatures whose members the program does not call.
    public class UnitPreset { }
    public class SuggestionsGroup { }
    public class SharedData { }
    public class SharedDataLink { }
    public class SkipperLayoutCommand { }
    public class UserPageContext { }
}
