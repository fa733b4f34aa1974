using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using Skipper.Controls;
using Skipper.Core.Content;
using Skipper.Core.Enums;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Views;

/// <summary>
/// The IUI of the program: modals over MainView, messages, progress, settings, theme and the
/// application actions.
/// </summary>
public class UI : IUI
{
    /// <summary>
    /// Holds one entry per open modal, from the start of ShowModal until its finally block.
    /// </summary>
    private readonly List<TaskCompletionSource<bool>> _openModals = new();
    private Theme _theme;

    public Theme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            // Default hands the choice back to the platform theme.
            Application.Current!.RequestedThemeVariant = value switch
            {
                Theme.Light => ThemeVariant.Light,
                Theme.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            };
        }
    }

    /// <summary>
    /// Shows the modal by its StartupLocation until its task ends or OpenHome closes all modals,
    /// then removes it; returns the value its Close gave (false when closed from outside).
    /// </summary>
    public async Task<bool> ShowModal(Modal modal, Task<bool>? modalCompletionTask)
    {
        // Off the UI thread, the whole call runs again on it. The caller awaits the inner task, so
        // it still gets the modal's result.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() => ShowModal(modal, modalCompletionTask));

        var layer = MainView.Instance.Modals;
        // Center centers the modal both ways. Bottom stretches the width and docks it to the
        // bottom. Any other location fills the layer.
        var host = new Border
        {
            Classes = { "modalHost" },
            Child = modal,
            HorizontalAlignment = modal.StartupLocation == ModalStartupLocation.Center ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            VerticalAlignment = modal.StartupLocation switch
            {
                ModalStartupLocation.Bottom => VerticalAlignment.Bottom,
                ModalStartupLocation.Center => VerticalAlignment.Center,
                _ => VerticalAlignment.Stretch
            }
        };
        // Each modal gets its own source, so OpenHome can end it with false even when the caller's
        // task never completes.
        var closed = new TaskCompletionSource<bool>();
        _openModals.Add(closed);
        layer.Children.Add(host);
        layer.IsVisible = true;
        modal.OnAppearing();
        try
        {
            // WhenAny yields the first task to finish; the second await gives its result or
            // rethrows its exception. With a null task, both arguments are the OpenHome source.
            return await await Task.WhenAny(modalCompletionTask ?? closed.Task, closed.Task);
        }
        finally
        {
            // The finally block runs on completion, error or OpenHome. With two modals open,
            // closing one leaves Count at 1, so the layer stays visible.
            _openModals.Remove(closed);
            layer.Children.Remove(host);
            layer.IsVisible = layer.Children.Count > 0;
            modal.OnDisappearing();
        }
    }

    public Task ShowMessageAsync(string message) => ShowMessageAsync(message, "OK");

    public Task ShowMessageAsync(string message, string okButton) =>
        Dispatcher.UIThread.InvokeAsync(() => new MessageModal(message, okButton: okButton).Show());

    public Task ShowErrorMessage(string message, string fullDetails, bool expandDetails = false) =>
        Dispatcher.UIThread.InvokeAsync(() => new MessageModal(message, fullDetails, expandDetails).Show());

    /// <summary>
    /// Shows a progress modal while the task runs.
    /// </summary>
    public async Task<Result> ShowProgress(Func<Task<Result>> task, string? message = null)
    {
        // The modal is built on the UI thread because it creates controls.
        var progress = await Dispatcher.UIThread.InvokeAsync(() => new MessageModal(message ?? "", okButton: null));
        // Show starts before the task runs and is not awaited yet, so the bar stays up while the
        // task runs.
        var shown = Dispatcher.UIThread.InvokeAsync(progress.Show);
        try
        {
            return await task();
        }
        finally
        {
            // Finish runs even when the task throws. Shown is awaited afterwards, so the modal is
            // gone before this method returns or rethrows.
            await Dispatcher.UIThread.InvokeAsync(progress.Finish);
            await shown;
        }
    }

    /// <summary>
    /// Posted, so this returns before the view exists. The task returned by Show is discarded.
    /// </summary>
    public void ShowSettings() => Dispatcher.UIThread.Post(() => _ = new SettingsView().Show());

    /// <summary>
    /// An editor bound two-way to the property of the settings object: a switch for bool, a list
    /// for an enum, a number box for numbers, a text box for the rest.
    /// </summary>
    public Control DefaultSettingEditorFactory(PropertyDescriptor property, object settings)
    {
        // Nullable types use their underlying type; for example, int? gets a number box.
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var binding = new Binding(property.Name) { Source = settings, Mode = BindingMode.TwoWay };
        if (type == typeof(bool))
            return new ToggleSwitch { [!ToggleButton.IsCheckedProperty] = binding };
        if (type.IsEnum)
            return new ComboBox { ItemsSource = Enum.GetValues(type), [!SelectingItemsControl.SelectedItemProperty] = binding };
        // Checked after bool, which IsPrimitive also covers.
        if (type.IsPrimitive || type == typeof(decimal))
            return new NumericUpDown { MinWidth = 160, [!NumericUpDown.ValueProperty] = binding };
        return new TextBox { MinWidth = 220, [!TextBox.TextProperty] = binding };
    }

    /// <summary>
    /// Runs the actions whose screens exist; the others are logged as not available.
    /// </summary>
    public void InvokeAction(AppAction action)
    {
        switch (action)
        {
            case AppAction.OpenHome:
                // ToArray takes a copy because TrySetResult can run the ShowModal finally block
                // inline, and that block removes entries. Each of these modals returns false.
                foreach (var modal in _openModals.ToArray())
                    modal.TrySetResult(false);
                break;
            case AppAction.OpenSettings:
                ShowSettings();
                break;
            case AppAction.ToggleTheme:
                // Under Default the actual variant decides, so toggling while the system theme is
                // dark gives Light.
                Theme = Theme == Theme.Dark || (Theme == Theme.Default && Application.Current!.ActualThemeVariant == ThemeVariant.Dark) ? Theme.Light : Theme.Dark;
                break;
            case AppAction.SetDayTheme:
                Theme = Theme.Light;
                break;
            case AppAction.SetNightTheme:
                Theme = Theme.Dark;
                break;
            default:
                // With no ILog registered, the warning is dropped.
                Locator.Current.GetService<ILog>()?.LogWarning($"Action {action} is not available.");
                break;
        }
    }

    /// <summary>
    /// Every member from here on throws NotSupportedException whenever it is called, including the
    /// Orientation getter.
    /// </summary>
    public Task ShowNotificationAsync(UINotification notification) => throw new NotSupportedException(nameof(ShowNotificationAsync));
    public void ShowNotification(UINotification notification) => throw new NotSupportedException(nameof(ShowNotification));
    public void Tick() => throw new NotSupportedException(nameof(Tick));
    public void NotificationUpdated(UINotification notification) => throw new NotSupportedException(nameof(NotificationUpdated));
    public Task LoadPages(SkipperModel model) => throw new NotSupportedException(nameof(LoadPages));
    public Task SaveUserPages() => throw new NotSupportedException(nameof(SaveUserPages));
    public Task<bool> ShowConfirmAsync(string message) => throw new NotSupportedException(nameof(ShowConfirmAsync));
    public Task<bool> ShowConfirmAsync(string message, string okButton, string cancelButton) => throw new NotSupportedException(nameof(ShowConfirmAsync));
    public Task LoadUserPages() => throw new NotSupportedException(nameof(LoadUserPages));
    public void SetClipboardJson(string json) => throw new NotSupportedException(nameof(SetClipboardJson));
    public string GetJsonFromClipboard() => throw new NotSupportedException(nameof(GetJsonFromClipboard));
    public Task SetStartupPage(SkipperPage page) => throw new NotSupportedException(nameof(SetStartupPage));
    public Task<string> GetUIJson() => throw new NotSupportedException(nameof(GetUIJson));
    public Task LoadUserPagesFromServer() => throw new NotSupportedException(nameof(LoadUserPagesFromServer));
    public Task SaveUserPagesToServer() => throw new NotSupportedException(nameof(SaveUserPagesToServer));
    public string GetStartupPageId() => throw new NotSupportedException(nameof(GetStartupPageId));
    public Task LoadUserPages(JObject userPages) => throw new NotSupportedException(nameof(LoadUserPages));
    public string GetLocalizedText(string resourceKey) => throw new NotSupportedException(nameof(GetLocalizedText));
    public IControlEditor GetCurrentControlEditor() => throw new NotSupportedException(nameof(GetCurrentControlEditor));
    public Task<bool> ShowProgress(Func<Task<bool>> action, string? message = null) => throw new NotSupportedException(nameof(ShowProgress));
    public Task ShowErrorMessage(string message, Exception exception, bool expandDetails = false) => throw new NotSupportedException(nameof(ShowErrorMessage));
    public Task ShowErrorMessage(string message, ActionResponse response) => throw new NotSupportedException(nameof(ShowErrorMessage));
    public Task<ActionResponse> RestoreDefaultUI() => throw new NotSupportedException(nameof(RestoreDefaultUI));
    public Task<ActionResponse<SkipperPageTemplate>> PickPageTemplate() => throw new NotSupportedException(nameof(PickPageTemplate));
    public UINotification? GetNotification(string path) => throw new NotSupportedException(nameof(GetNotification));
    public ApplicationOrientation Orientation => throw new NotSupportedException(nameof(Orientation));
    public Task ShareDataViaPaste(string data, string note, string kind) => throw new NotSupportedException(nameof(ShareDataViaPaste));
    public Task<Result<SharedData>> ShowLoadDataFromPaste() => throw new NotSupportedException(nameof(ShowLoadDataFromPaste));
    public Task<bool> ShowServerMissingFeatures(string description, string[] plugins, string[] features) => throw new NotSupportedException(nameof(ShowServerMissingFeatures));
    public void ShowToast(string text, string? icon = null) => throw new NotSupportedException(nameof(ShowToast));
}
