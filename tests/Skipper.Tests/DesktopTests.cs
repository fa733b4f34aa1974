using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Skipper.Core.Enums;
using Skipper.Core.Interfaces;
using Skipper.Desktop;
using Skipper.Desktop.Actions;
using Skipper.Desktop.Configuration;
using Skipper.Desktop.Controls;
using Skipper.Desktop.Models;
using Skipper.Desktop.Services;
using Skipper.Interfaces;
using Skipper.Views;
using Splat;
using static Skipper.Tests.ShellTests;

namespace Skipper.Tests;

public class DesktopTests
{
    private static Button Key(TouchKeyboard keyboard, string label) =>
        keyboard.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == label);

    private static void Press(TouchKeyboard keyboard, string label) =>
        Key(keyboard, label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task TouchKeyboardTypesIntoTheFocusedBox()
    {
        var view = ShowMainView();
        var keyboardService = App.AttachTouchKeyboard(view);
        var box = new TextBox();
        var number = new NumericUpDown();
        view.RootGrid.Children.Add(new StackPanel { Children = { box, number } });
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        box.Focus();
        var keyboard = view.RootGrid.Children.OfType<TouchKeyboard>().Single();
        Assert.True(keyboardService.IsVisible);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Press(keyboard, "a");
        Press(keyboard, "⇧");
        Press(keyboard, "B");
        Press(keyboard, "b");
        Press(keyboard, "space");
        Press(keyboard, "?123");
        Press(keyboard, "7");
        Press(keyboard, "ABC");
        Press(keyboard, "⌫");
        Assert.Equal("aBb ", box.Text);
        // Keys typed before existing text go in one after the other.
        box.CaretIndex = 0;
        Press(keyboard, "x");
        Press(keyboard, "y");
        Assert.Equal("xyaBb ", box.Text);

        number.Focus();
        await Until(() => keyboard.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "9"));
        Assert.DoesNotContain(keyboard.GetVisualDescendants().OfType<Button>(), b => b.Content as string == "q");

        box.Focus();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Press(keyboard, "⏎");
        Assert.False(keyboardService.IsVisible);
        Assert.DoesNotContain(keyboard, view.RootGrid.Children);
    }

    [AvaloniaFact]
    public async Task BoundKeyReleaseRunsItsAction()
    {
        var view = ShowMainView();
        Locator.Current.GetService<IConfiguration>()!.GetSection<DesktopConfiguration>().KeyBindings[Avalonia.Input.Key.F2] = AppAction.OpenSettings;
        var reader = new LibInputKeyboardService();

        reader.ProcessRawEvent(null, Avalonia.Input.Key.F2, PhysicalKey.F2, "F2", RawKeyEventType.KeyDown);
        reader.ProcessRawEvent(null, Avalonia.Input.Key.F9, PhysicalKey.F9, "F9", RawKeyEventType.KeyUp);
        await Task.Delay(100);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Empty(view.Modals.Children);

        reader.ProcessRawEvent(null, Avalonia.Input.Key.F2, PhysicalKey.F2, "F2", RawKeyEventType.KeyUp);
        await Until(() => view.Modals.Children.Count == 1);
        Locator.Current.GetService<IUI>()!.InvokeAction(AppAction.OpenHome);
    }

    [AvaloniaFact]
    public async Task CommandOutputStreamsAndClosingEndsTheProcess()
    {
        var view = ShowMainView();
        var run = ShellAction.RunShellAction("sh", "-c \"echo out; echo err >&2; exec sleep 30\"", true);
        await Until(() => view.Modals.Children.Count == 1);
        var output = (CommandOutput)((Border)view.Modals.Children[0]).Child!;
        var text = output.GetVisualDescendants().OfType<TextBox>().Single();
        await Until(() => text.Text?.Contains("out\n") == true && text.Text.Contains("err\n"));
        Assert.False(run.IsCompleted);

        output.CloseCommand.Execute(null);
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Empty(view.Modals.Children);

        var missing = ShellAction.RunShellAction("no-such-program-here", null, true);
        await Until(() => view.Modals.Children.Count == 1);
        output = (CommandOutput)((Border)view.Modals.Children[0]).Child!;
        Assert.StartsWith("Unable to start no-such-program-here:", output.GetVisualDescendants().OfType<TextBox>().Single().Text);
        output.CloseCommand.Execute(null);
        await missing;
    }

    [AvaloniaFact]
    public void SystemInformationListsThisMachine()
    {
        var information = new SystemInformation();
        Assert.Contains("linux", information.OperatingSystem.System);
        Assert.NotEqual("N/A", information.Memory.Total);
        Assert.Contains(information.NetworkInterfaces, n => n.Name == "lo" && n.IPAddress == "127.0.0.1");
        Assert.Equal(4, information.Commands.Count);
        information.RefreshCommand.Execute(null);
        Assert.Equal(4, information.Commands.Count);
    }

    private class TestBacklight(string path) : RaspberryPiDisplayControlService
    {
        public override string GetControlFilePath() => path;
    }

    [AvaloniaFact]
    public async Task BrightnessSliderSetsTheRaspberryPiBacklightFile()
    {
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "51");
        var display = new TestBacklight(file);
        Locator.CurrentMutable.RegisterConstant<IDisplayControl>(display);
        try
        {
            var section = Locator.Current.GetService<IConfiguration>()!.Build<DesktopConfiguration>();
            var slider = Assert.IsType<Slider>(section.GetSettingsGroups().Single().Settings.Single(s => s.Description.StartsWith("Brightness")).Editor);
            await Until(() => Math.Abs(slider.Value - 0.2) < 1e-6);
            slider.Value = 0.5;
            await Until(() => File.ReadAllText(file) == "128");
        }
        finally
        {
            Locator.CurrentMutable.UnregisterCurrent(typeof(IDisplayControl));
        }
        Assert.Equal(128 / 255.0, await display.GetBrightness(), 6);
        await File.WriteAllTextAsync(file, "bright");
        await Assert.ThrowsAsync<InvalidOperationException>(display.GetBrightness);
        File.Delete(file);
    }

    private class TestMap4 : OBPMap4DisplayControlService
    {
        public string Command(double brightness) => SetBrightnessCommand(brightness);
        public bool Parse(string response, out double value) => ParseBrightnessResponse(response, out value);
        public bool ParseSet(string response) => ParseSetBrightnessResponse(response);
    }

    [Fact]
    public void ObpMap4CommandsAndResponses()
    {
        var display = new TestMap4();
        Assert.Equal("#lcd-pwm=0445\r", display.Command(0.5));
        Assert.Equal("#lcd-pwm=0002\r", display.Command(0));
        Assert.True(display.ParseSet("OK\r"));
        Assert.False(display.ParseSet("ERR\r"));
        Assert.True(display.Parse(" 445\r", out var value));
        Assert.Equal(0.5, value, 6);
        Assert.False(display.Parse("n/a", out _));
    }
}
