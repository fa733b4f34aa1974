using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Threading;
using Skipper.Configuration;
using Skipper.Controls;
using Skipper.Core.Enums;
using Skipper.Core.Interfaces;
using Skipper.Desktop.Configuration;
using Skipper.Desktop.Services;
using Skipper.Interfaces;
using Skipper.Views;
using Splat;

namespace Skipper.Tests;

public class ShellTests
{
    /// <summary>
    /// Shows the view in a real headless window so it gets laid out and its modal host can be used.
    /// </summary>
    internal static MainView ShowMainView()
    {
        var view = new MainView();
        new Window { Content = view, Width = 1024, Height = 700 }.Show();
        return view;
    }

    /// <summary>
    /// Polls up to 200 times with a 25 ms pause, about 5 seconds, running queued UI jobs each time
    /// so posted work completes. The final assert makes a timeout fail the test.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Exposes the protected Close so a test can end a modal with a chosen result.
    /// </summary>
    private class ResultModal : Modal
    {
        public void Finish(bool result) => Close(result);
    }

    [AvaloniaFact]
    public async Task SectionIsSavedAndReadBackThroughConfiguration()
    {
        var configuration = Locator.Current.GetService<IConfiguration>()!;
        var desktop = configuration.GetSection<DesktopConfiguration>();
        desktop.KeyBindings[Key.F2] = AppAction.OpenSettings;
        Assert.True(await desktop.Save());

        var text = await File.ReadAllTextAsync(Path.Combine(TestApp.Folder, "configuration.json"));
        Assert.Contains("\"F2\": \"OpenSettings\"", text);
        Assert.DoesNotContain("OpenSystemInformation", text);

        var reloaded = new JsonConfiguration(new DesktopSystemServices(TestApp.Folder));
        await reloaded.Load();
        Assert.Equal(AppAction.OpenSettings, reloaded.GetSection<DesktopConfiguration>().KeyBindings[Key.F2]);
        // GetSection returns one cached instance per section type, while Build makes a new one on
        // every call.
        Assert.Same(reloaded.GetSection<DesktopConfiguration>(), reloaded.GetSection<DesktopConfiguration>());
        Assert.NotSame(reloaded.Build<DesktopConfiguration>(), reloaded.GetSection<DesktopConfiguration>());
    }

    [AvaloniaFact]
    public async Task SettingsListSectionsAndSaveEditedValues()
    {
        var view = ShowMainView();
        Locator.Current.GetService<IUI>()!.ShowSettings();
        await Until(() => view.Modals.Children.Count == 1);
        var settings = (SettingsView)((Border)view.Modals.Children[0]).Child!;

        // Take(2) fixes only the order of the first two groups, so more groups can be added
        // without breaking this test.
        Assert.Equal(new[] { "Signal K", "Desktop" }, settings.Groups.Select(g => g.Title).Take(2));
        var address = settings.Groups[0].Settings[0];
        Assert.Equal("Server address (host:port)", address.Description);
        var box = Assert.IsType<TextBox>(address.Editor);
        Assert.NotNull(settings.Groups[1].Settings.Single(s => s.Description == "System information").ClickCommand);

        box.Text = "boat.local:3000";
        settings.DoneCommand.Execute(null);
        await Until(() => view.Modals.Children.Count == 0);

        // A fresh configuration reads from disk, so this checks what Done saved, not the in-memory
        // section.
        var reloaded = new JsonConfiguration(new DesktopSystemServices(TestApp.Folder));
        await reloaded.Load();
        Assert.Equal("boat.local:3000", reloaded.GetSection<SignalKConfiguration>().ServerAddress);
    }

    [AvaloniaFact]
    public async Task ModalReturnsTheValueOfCloseAndOpenHomeClosesModals()
    {
        var view = ShowMainView();
        var modal = new ResultModal();
        var shown = modal.Show();
        Assert.Same(modal, ((Border)view.Modals.Children.Single()).Child);
        Assert.True(view.Modals.IsVisible);
        modal.Finish(true);
        // The task from Show completes with the value given to Close.
        Assert.True(await shown);
        Assert.Empty(view.Modals.Children);
        Assert.False(view.Modals.IsVisible);

        var other = new ResultModal().Show();
        // OpenHome closes every open modal, and a closed modal's task completes with false.
        Locator.Current.GetService<IUI>()!.InvokeAction(AppAction.OpenHome);
        Assert.False(await other);
        Assert.Empty(view.Modals.Children);
    }

    [AvaloniaFact]
    public async Task ActionsOpenSettingsAndSwitchTheTheme()
    {
        var view = ShowMainView();
        var ui = Locator.Current.GetService<IUI>()!;
        ui.InvokeAction(AppAction.OpenSettings);
        await Until(() => view.Modals.Children.Count == 1);
        Assert.IsType<SettingsView>(((Border)view.Modals.Children[0]).Child);
        ui.InvokeAction(AppAction.OpenHome);
        await Until(() => view.Modals.Children.Count == 0);

        ui.InvokeAction(AppAction.SetDayTheme);
        Assert.Equal(ThemeVariant.Light, Avalonia.Application.Current!.RequestedThemeVariant);
        ui.InvokeAction(AppAction.ToggleTheme);
        Assert.Equal(ThemeVariant.Dark, Avalonia.Application.Current.RequestedThemeVariant);
        ui.InvokeAction(AppAction.ToggleTheme);
        Assert.Equal(ThemeVariant.Light, Avalonia.Application.Current.RequestedThemeVariant);
        // With no assert, this only has to return without throwing.
        ui.InvokeAction(AppAction.MapZoomIn);
    }
}
