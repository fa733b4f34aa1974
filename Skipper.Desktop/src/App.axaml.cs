using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Skipper.Desktop.Services;
using Skipper.Views;

namespace Skipper.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var view = new MainView();
            desktop.MainWindow = new Window { Title = "Skipper", Width = 1024, Height = 680, Content = view };
            AttachTouchKeyboard(view);
            // The libinput keyboard service is started only on Linux.
            if (OperatingSystem.IsLinux())
                new LibInputKeyboardService().Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The touch keyboard shows in the view's root grid for the text box that gets focus.
    /// </summary>
    internal static TouchKeyboardService AttachTouchKeyboard(MainView view)
    {
        var keyboard = new TouchKeyboardService();
        keyboard.Initialize(view.RootGrid);
        // The handler is registered on the view, so GotFocus from any descendant reaches it, and
        // only a TextBox source shows the keyboard.
        view.AddHandler(InputElement.GotFocusEvent, (_, e) =>
        {
            if (e.Source is TextBox box)
                keyboard.ShowKeyboard(box);
        });
        return keyboard;
    }
}
