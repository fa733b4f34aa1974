using System;

namespace Skipper.Core.Runtime;

/// <summary>
/// Members are bit flags, so a parameter can accept several kinds at once.
/// </summary>
[Flags]
public enum ArgumentType
{
    /// <summary>
    /// Text in doublequote
    /// </summary>
    Text = 1,

    /// <summary>
    /// JavaScript number
    /// </summary>
    Number = 2,

    /// <summary>
    /// SignalKBinding
    /// </summary>
    Binding = 4,

    /// <summary>
    /// Keyword may be user for special tokens
    /// </summary>
    Keyword = 8,

    /// <summary>
    /// Value for progress bars usually 0..1
    /// </summary>
    Range = 16,

    /// <summary>
    /// Color value "#RRGGBB" "#AARRGGBB" "LinearGradientBrush(..)"
    /// </summary>
    Color = 32,
    /// <summary>
    /// Path or material icon
    /// </summary>
    Icon = Range | Color,

    /// <summary>
    /// Not included in Any, so an action argument must be requested explicitly.
    /// </summary>
    ActionDefinition = 64,

    /// <summary>
    /// Indicate possible text, numbers, bindings, ranges and colors.
    /// </summary>
    Any = Text | Number | Binding | Range | Color,
    /// <summary>
    /// Any is 1|2|4|16|32 = 55, and removing Binding (4) gives 51. Icon is 16|32 = 48, so a HasFlag
    /// check for Range or Color is also true for Icon. Keyword (8) and ActionDefinition (64) are in
    /// neither Any nor Value.
    /// </summary>
    Value = Any & ~Binding,
}
