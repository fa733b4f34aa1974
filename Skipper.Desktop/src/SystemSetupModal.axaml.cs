/*
 * Opens a centered "System Information" modal whose bindings read from a freshly created
 * SystemInformation model.
 */
using Avalonia.Controls;
using Skipper.Controls;

namespace Skipper.Desktop;

public partial class SystemSetupModal : ModalWithHeaderTimes
{
    public SystemSetupModal()
    {
        InitializeComponent();
        Title = "System Information";
        StartupLocation = ModalStartupLocation.Center;
        DataContext = new Models.SystemInformation();
    }
}
