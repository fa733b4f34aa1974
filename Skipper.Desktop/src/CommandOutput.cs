/*
 * Modal that shows command output, which any thread can append to while the view stays scrolled to
 * the newest text; it can optionally be set to fill the screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Skipper.Controls;

namespace Skipper.Desktop;

public partial class CommandOutput : ModalWithHeaderTimes
{
    public CommandOutput()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns the same instance so the call can be chained.
    /// </summary>
    public CommandOutput ShowFullScreen()
    {
        StartupLocation = ModalStartupLocation.Fill;
        return this;
    }

    public void AppendText(string text)
    {
        // Runs on the UI thread and blocks the caller until the text is added.
        Dispatcher.UIThread.Invoke(() =>
        {
            TextOutput.Text += text;
            // Moving the caret to the end keeps the newest output in view.
            TextOutput.CaretIndex = TextOutput.Text?.Length ?? 0;
        });
    }
}
