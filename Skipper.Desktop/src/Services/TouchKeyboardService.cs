/*
 * Shows one shared on-screen keyboard over a root grid for whichever TextBox asked for it.
 * Initialize must be called first; until then ShowKeyboard does nothing. ShowKeyboard builds the
 * keyboard on first use and adds it to the grid only while it is hidden. Losing focus on the
 * current box, or a close request from the keyboard, leads to HideKeyboard. The visibility flag
 * and the single LostFocus subscription are kept in step so the keyboard is never added twice and
 * a stale box cannot hide it.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Skipper.Desktop.Controls;
using System;

namespace Skipper.Desktop.Services;

public class TouchKeyboardService
{
    private TouchKeyboard? _keyboard;
    private TextBox? _currentTextBox;
    private Grid? _rootLayout;
    private bool _isVisible = false;

    public event EventHandler<bool>? KeyboardVisibilityChanged;

    public void Initialize(Grid rootLayout)
    {
        _rootLayout = rootLayout;
    }

    public void ShowKeyboard(TextBox textBox)
    {
        if (_rootLayout == null) return;

        // Stop listening to the previous textbox.
        if(_currentTextBox is not null)
        {
            _currentTextBox.LostFocus -= CurrentTextBox_LostFocus;
        }

        // Only one TextBox is tracked at a time, so only the latest box's focus loss hides the
        // keyboard.
        _currentTextBox = textBox;

        _currentTextBox.LostFocus += CurrentTextBox_LostFocus;

        if (_keyboard == null)
        {
            _keyboard = new TouchKeyboard();
            Grid.SetRow(_keyboard, 1); // Adjust based on your layout

            // Hide keyboard when close is requested
            _keyboard.CloseRequested += (s, e) => HideKeyboard();

            _keyboard.VerticalAlignment = VerticalAlignment.Bottom;
            _keyboard.HorizontalAlignment = HorizontalAlignment.Left;

            // A grid with no definitions still has one implicit row or column, hence the fallback
            // to 1. The spans are set once at creation, so later changes to the grid's definitions
            // are not picked up.
            int totalColumns = _rootLayout.ColumnDefinitions.Count > 0
                ? _rootLayout.ColumnDefinitions.Count
                : 1;

            int totalRows = _rootLayout.RowDefinitions.Count > 0
                ? _rootLayout.RowDefinitions.Count
                : 1;

            // Set it to span everything
            Grid.SetColumnSpan(_keyboard, totalColumns);
            Grid.SetRowSpan(_keyboard, totalRows);

        }

        // The keyboard is retargeted even when already shown, so moving to another box keeps it
        // visible.
        _keyboard.SetTargetTextBox(textBox);

        // The flag stops the same control from being added to Children a second time.
        if (!_isVisible)
        {
            _rootLayout.Children.Add(_keyboard);
            _isVisible = true;
            KeyboardVisibilityChanged?.Invoke(this, true);
        }
    }

    private void CurrentTextBox_LostFocus(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        HideKeyboard();
    }

    /// <summary>
    /// Safe to call repeatedly: removal and the false notification happen only while the keyboard
    /// is shown.
    /// </summary>
    public void HideKeyboard()
    {
        // The target TextBox is always cleared, together with its LostFocus handler.
        if (_keyboard != null && _rootLayout != null && _isVisible)
        {
            _rootLayout.Children.Remove(_keyboard);
            _isVisible = false;
            KeyboardVisibilityChanged?.Invoke(this, false);
        }

        // Unsubscribing means a box that loses focus later no longer hides a keyboard shown for
        // another box.
        if (_currentTextBox is not null)
            _currentTextBox.LostFocus -= CurrentTextBox_LostFocus;
        _currentTextBox = null;
    }

    public bool IsVisible => _isVisible;
}
