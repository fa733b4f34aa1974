/*
 * Android system services, adding a full-screen toggle to ISystemServices.
 */
namespace Skipper.Core.Interfaces;

public interface IAndroidSystemServices : ISystemServices
{
    void ToggleFullScreen();
}
