using Avalonia.Controls;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Skipper.Interfaces;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Skipper.Desktop.Controls;

public partial class TouchKeyboard : UserControl
{
    /// <summary>
    /// Parsed once per process and shared by every keyboard. Any failure is logged and leaves the
    /// dictionary empty, so no layout is found later and no keys are built.
    /// </summary>
    private static Lazy<Dictionary<TextInputContentType, KeyboardLayout>> s_keyboardLayouts = new(() =>
    {
        var result = new Dictionary<TextInputContentType, KeyboardLayout>();
        try
        {
            var assembly = typeof(TouchKeyboard).Assembly;
            var resourceName = "Skipper.Desktop.Resources.KeyboardLayout.json";
            // Enum values must be camelCase names, matched case-insensitively. Numeric enum values
            // are rejected, and that exception lands in the catch below.
            var jsonSerializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                TypeInfoResolver = TouchKeyboardSerializationContext.Default,
                Converters =
                {
                    new System.Text.Json.Serialization.JsonStringEnumConverter(
                        System.Text.Json.JsonNamingPolicy.CamelCase, false)
                }
            };

            KeyboardDefinitions? definitions = null;

            // The embedded resource is tried first. Only when it is absent is
            // Resources/KeyboardLayout.json beside the executable read. If neither exists, the
            // result stays empty.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var filePath = Path.Combine(baseDir, "Resources", "KeyboardLayout.json");
                if (File.Exists(filePath))
                {
                    var jsonContent = File.ReadAllText(filePath);
                    definitions = JsonSerializer.Deserialize<KeyboardDefinitions>(jsonContent, jsonSerializerOptions);
                }
            }
            else
            {
                using var streamReader = new StreamReader(stream);
                var jsonContent = streamReader.ReadToEnd();
                definitions = JsonSerializer.Deserialize<KeyboardDefinitions>(jsonContent, jsonSerializerOptions);
            }

            if (definitions is not null)
            {
                foreach (var keyboard in definitions.Keyboards)
                {
                    // If two keyboards share a Kind, the later one in the file wins.
                    result[keyboard.Kind] = keyboard;
                }
            }
        }
        catch (Exception ex)
        {
            Locator.Current.GetService<ILog>()?.LogError("Failed to load keyboard layout", ex);
        }

        return result;
    });

    private KeyboardLayout? _layout;
    private bool _shiftActive;
    /// <summary>
    /// Only "normal" and "symbols" are ever assigned. The choice carries over when the target box
    /// changes.
    /// </summary>
    private string _currentLayoutName = "normal";
    private TextBox? _targetTextBox;
    private readonly ContentControl[] _rows;

    public event EventHandler<string>? KeyPressed;
    public event EventHandler? CloseRequested;

    public TouchKeyboard()
    {
        InitializeComponent();
        
        _rows = [Row0, Row1, Row2, Row3, Row4];
        
        CloseButton.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public async void SetTargetTextBox(TextBox textBox)
    {
        _targetTextBox = textBox;
        if (textBox is not null)
        {
#pragma warning disable IL3050
            var kind = TextInputOptions.GetContentType(textBox);
#pragma warning restore IL3050
            // A text box inside a NumericUpDown always gets the Number layout, whatever content
            // type it declares.
            var numeric = textBox.FindAncestorOfType<NumericUpDown>();
            if (numeric is not null)
            {
                kind = TextInputContentType.Number;
            }

            LoadKeyboardLayout(kind);
            BuildKeyboard();
            
            // BringIntoView runs 500 ms after the new layout is built. Because the method is async
            // void, the caller is not held up by the wait.
            await Task.Delay(500);
            textBox.BringIntoView();
        }
    }

    private void LoadKeyboardLayout(TextInputContentType kind)
    {
        // Falls back to the Normal layout. If that is missing too, _layout ends up null and
        // BuildKeyboard draws nothing.
        if (!s_keyboardLayouts.Value.TryGetValue(kind, out _layout))
        {
            if (!s_keyboardLayouts.Value.TryGetValue(TextInputContentType.Normal, out _layout))
            {
                Locator.Current.GetService<ILog>().LogWarning($"Unable to find keyboard for kind {kind}!");
            }
        }
    }

    private void BuildKeyboard()
    {
        if (_layout?.Layouts is null || !_layout.Layouts.ContainsKey(_currentLayoutName))
            return;

        var layout = _layout.Layouts[_currentLayoutName];
        
        foreach (var row in _rows)
        {
            if (row.Content is not null)
            {
                row.Content = null;
            }
        }

        // Only five rows exist, so any rows past the fifth in a layout are ignored.
        for (int rowIndex = 0; rowIndex < _rows.Length && rowIndex < layout.Rows.Count; rowIndex++)
        {
            var rowDef = layout.Rows[rowIndex];
            
            var grid = new Grid();
            var columnDefs = new ColumnDefinitions();
                        
            foreach (var keyDef in rowDef.Keys)
            {
                // Flex becomes a star width. For example, a flex 2 key beside two flex 1 keys
                // takes half the row.
                var flex = keyDef.Flex ?? 1.0;
                columnDefs.Add(new ColumnDefinition(new GridLength(flex, GridUnitType.Star)));
            }
            
            grid.ColumnDefinitions = columnDefs;

            for (int colIndex = 0; colIndex < rowDef.Keys.Count; colIndex++)
            {
                var keyDef = rowDef.Keys[colIndex];
                var button = CreateKeyButton(keyDef);
                Grid.SetColumn(button, colIndex);
                grid.Children.Add(button);
            }

            _rows[rowIndex].Content = grid;
        }
    }

    private Button CreateKeyButton(KeyDefinition keyDef)
    {
        var button = new Button
        {
            Classes = { "touchkey" },
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Focusable = false
        };

        var displayText = GetKeyDisplayText(keyDef);
        button.Content = displayText;

        button.Click += (s, e) =>
        {
            OnKeyButtonClick(keyDef);
        };

        return button;
    }

    private string GetKeyDisplayText(KeyDefinition keyDef)
    {
        // Shift prefers ShiftValue, then AltValue, then Value. The same lookup is used when
        // inserting, so the inserted text always matches the label.
        if (_shiftActive)
        {
            if (!string.IsNullOrEmpty(keyDef.ShiftValue))
                return keyDef.ShiftValue;
            if (!string.IsNullOrEmpty(keyDef.AltValue))
                return keyDef.AltValue;
        }

        return keyDef.Value;
    }

    private void OnKeyButtonClick(KeyDefinition keyDef)
    {
        if (!string.IsNullOrEmpty(keyDef.Action))
        {
            HandleAction(keyDef.Action);
            return;
        }

        var text = GetKeyDisplayText(keyDef);

        InsertText(text);
        
        // Shift is one-shot: it clears after a single character, and the keys are rebuilt to
        // relabel them. Action keys leave it as it is.
        if (_shiftActive)
        {
            _shiftActive = false;
            BuildKeyboard();
        }
    }

    private void HandleAction(string action)
    {
        // Action names are case-insensitive. Unknown actions do nothing.
        switch (action.ToLower())
        {
            case "shift":
                _shiftActive = !_shiftActive;
                BuildKeyboard();
                break;

            case "backspace":
                if (_targetTextBox is not null)
                {
                    var text = _targetTextBox.Text ?? "";
                    var caretIndex = _targetTextBox.CaretIndex;
                    // Removes the character before the caret. For example, "abc" with the caret at
                    // 2 becomes "ac" with the caret at 1. At position 0 nothing happens.
                    if (caretIndex > 0 && text.Length > 0)
                    {
                        _targetTextBox.Text = text.Remove(caretIndex - 1, 1);
                        _targetTextBox.CaretIndex = caretIndex - 1;
                    }
                }
                break;

            case "space":
                InsertText(" ");
                break;

            case "enter":
                // Only multi-line boxes get a newline. Otherwise enter closes the keyboard.
                if (_targetTextBox is not null && _targetTextBox.AcceptsReturn)
                {
                    InsertText("\n");
                }
                else
                {
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
                break;

            case "symbols":
                _currentLayoutName = "symbols";
                BuildKeyboard();
                break;

            case "normal":
                _currentLayoutName = "normal";
                BuildKeyboard();
                break;
        }
    }

    private void InsertText(string text)
    {
        if (_targetTextBox is not null)
        {
            // The caret goes after the text that replaces the selection, counted from its start.
            var newCaretIndex = Math.Min(_targetTextBox.SelectionStart, _targetTextBox.SelectionEnd);
            _targetTextBox.SelectedText = text;
            _targetTextBox.CaretIndex = newCaretIndex + text.Length;
        }
        
        // Raised even when no target box is set.
        KeyPressed?.Invoke(this, text);
    }
}
