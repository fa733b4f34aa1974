using System.Windows.Input;
using Avalonia.Input;
using Avalonia.Threading;
using System.Runtime.Serialization;
using ReactiveUI;
using Skipper.Core.Attributes;
using Skipper.Core.Configuration;
using Skipper.Core.Enums;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Desktop.Configuration;

/// <summary>
/// The desktop section: key bindings, System information, and the display brightness when a
/// display control is present.
/// </summary>
[ConfigurationSection("Desktop")]
public class DesktopConfiguration : ConfigurationSection
{
    /// <summary>
    /// Resolved once. Without a display control, Brightness is never described and stays at 1.
    /// </summary>
    private readonly IDisplayControl? _display = Locator.Current.GetService<IDisplayControl>();
    /// <summary>
    /// Stays 1 until the display's value has been read.
    /// </summary>
    private double _brightness = 1;

    public DesktopConfiguration()
    {
        var group = new SettingsGroup("Desktop", "fa-solid fa-desktop");
        // The result of Show is discarded, so the command returns without waiting for the modal to
        // close.
        OpenSystemInformation = ReactiveCommand.Create(() => { _ = new SystemSetupModal().Show(); });
        DescribeProperty(nameof(OpenSystemInformation), "fa-solid fa-circle-info", "System information", clickCommand: OpenSystemInformation, group: group);
        if (_display != null)
        {
            DescribeProperty(nameof(Brightness), "fa-solid fa-sun", $"Brightness of {_display.DisplayName}", BrightnessEditor, group: group);
            // Not awaited, so the constructor returns before the brightness is known. A read
            // failure is only logged.
            _ = ReadBrightness();
        }
    }

    /// <summary>
    /// A key released on the keyboard read through libinput runs the action bound to it.
    /// </summary>
    [DataMember]
    public Dictionary<Key, AppAction> KeyBindings { get; set; } = new();

    public ICommand OpenSystemInformation { get; }

    /// <summary>
    /// The display's brightness from 0 to 1; setting it sets the display's.
    /// </summary>
    public double Brightness
    {
        get => _brightness;
        set
        {
            _brightness = value;
            OnPropertyChanged();
            // The display update is not awaited. If it fails, the error is logged and the stored
            // value keeps the new number.
            _ = _display?.SetBrightness(value).ContinueWith(t => Log(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public override string GetDescription() => "Desktop";

    private async Task ReadBrightness()
    {
        try
        {
            // Writing the field and not the property keeps this read from being sent back to the
            // display.
            _brightness = await _display!.GetBrightness();
            // After the await the code can resume off the UI thread, so the change is raised
            // there.
            Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(Brightness)));
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    private static void Log(Exception? ex) => Locator.Current.GetService<ILog>()?.LogError("Display brightness failed", ex);

    /// <summary>
    /// A two-way binding on the described property keeps the slider and Brightness in step over the
    /// same 0 to 1 range.
    /// </summary>
    private static Avalonia.Controls.Control BrightnessEditor(PropertyDescriptor descriptor, object section) => new Avalonia.Controls.Slider
    {
        Minimum = 0,
        Maximum = 1,
        MinWidth = 200,
        [!Avalonia.Controls.Primitives.RangeBase.ValueProperty] = new Avalonia.Data.Binding(descriptor.Name) { Source = section, Mode = Avalonia.Data.BindingMode.TwoWay }
    };
}
