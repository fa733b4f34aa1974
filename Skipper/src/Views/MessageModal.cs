using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI;
using Skipper.Controls;

namespace Skipper.Views;

/// <summary>
/// A message with optional details and an OK button; without a button text it shows progress.
/// </summary>
internal class MessageModal : Modal
{
    public MessageModal(string message, string? details = null, bool expandDetails = false, string? okButton = "OK")
    {
        StartupLocation = ModalStartupLocation.Center;
        var panel = new StackPanel { Spacing = 12, MaxWidth = 520, Margin = new Avalonia.Thickness(16) };
        // An empty message or empty details add nothing, so a progress modal without a message
        // shows only the bar.
        if (!string.IsNullOrEmpty(message))
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(details))
            panel.Children.Add(new Expander { Header = "Details", IsExpanded = expandDetails, Content = new SelectableTextBlock { Text = details, TextWrapping = TextWrapping.Wrap } });
        // A null okButton shows a bar and no button, so the modal closes only from code, for
        // example through Finish.
        panel.Children.Add(okButton == null
            ? new ProgressBar { IsIndeterminate = true, MinWidth = 200 }
            : new Button { Content = okButton, Classes = { "modal" }, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Command = ReactiveCommand.Create(() => Close(true)) });
        Content = panel;
    }

    public void Finish() => Close(true);
}
