/*
 * Desktop system services, adding a call that updates a window's location and returns a bool.
 */
using Avalonia.Controls;

namespace Skipper.Core.Interfaces;

public interface IDesktopSystemServices : ISystemServices
{
    bool UpdateWindowLocation(Window mainWindow);
}
