using System.Collections.ObjectModel;
using Avalonia.Controls;
using ReactiveUI;
using Skipper.Interfaces;
using Skipper.ViewModels;
using Splat;

namespace Skipper.Views;

/// <summary>
/// The main screen: the main menu tiles, and the layer where modals show.
/// </summary>
public partial class MainView : UserControl
{
    public static MainView Instance { get; private set; }

    public ObservableCollection<MainMenuItem> MenuItems { get; } = new();

    /// <summary>
    /// The root grid: row 0 holds the content and the modals, row 1 is free for a keyboard.
    /// </summary>
    public Grid RootGrid => Root;

    public Panel Modals => ModalLayer;

    public MainView()
    {
        InitializeComponent();
        Instance = this;
        MenuItems.Add(new MainMenuItem
        {
            Title = "Settings",
            Icon = "fa-solid fa-gear",
            SortOrder = MainMenuItem.DefaultSortOrder,
            Command = ReactiveCommand.Create(() => Locator.Current.GetService<IUI>()!.ShowSettings())
        });
        DataContext = this;
    }
}
