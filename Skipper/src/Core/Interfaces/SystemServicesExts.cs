/*
 * Extension predicates that classify the device by an exact, case-sensitive comparison of Platform
 * against fixed names.
 */
namespace Skipper.Core.Interfaces;

public static class SystemServicesExts
{
    public static bool IsTablet(this ISystemServices systemServices)
    {
        // A null services argument throws NullReferenceException.
        return systemServices.Platform == "Tablet";
    }

    public static bool IsPhone(this ISystemServices systemServices)
    {
        return systemServices.Platform == "Phone";
    }

    public static bool IsDesktop(this ISystemServices systemServices)
    {
        return systemServices.Platform == "Desktop";
    }
}
