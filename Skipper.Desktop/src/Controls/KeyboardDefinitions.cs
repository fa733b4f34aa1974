using System.Text.Json.Serialization;
using Avalonia.Input.TextInput;

namespace Skipper.Desktop.Controls;

/// <summary>
/// The touch keyboards of Resources/KeyboardLayout.json, one per kind of text input.
/// </summary>
public class KeyboardDefinitions
{
    public List<KeyboardLayout> Keyboards { get; set; } = new();
}

/// <summary>
/// A keyboard: its named layouts ("normal", "symbols").
/// </summary>
public class KeyboardLayout
{
    public TextInputContentType Kind { get; set; }
    public Dictionary<string, KeyboardPage> Layouts { get; set; } = new();
}

public class KeyboardPage
{
    public List<KeyboardRow> Rows { get; set; } = new();
}

public class KeyboardRow
{
    public List<KeyDefinition> Keys { get; set; } = new();
}

/// <summary>
/// A key: the text it types (with shift: ShiftValue, else AltValue), or an action (shift,
/// backspace, space, enter, symbols, normal); Flex is its relative width.
/// </summary>
public class KeyDefinition
{
    public string Value { get; set; } = "";
    public string? ShiftValue { get; set; }
    public string? AltValue { get; set; }
    public string? Action { get; set; }
    public double? Flex { get; set; }
}

[JsonSerializable(typeof(KeyboardDefinitions))]
internal partial class TouchKeyboardSerializationContext : JsonSerializerContext
{
}
