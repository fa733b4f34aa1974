/*
 * App-wide commands with explicit numeric values, where zero, the default, means no action.
 */
namespace Skipper.Core.Enums;

public enum AppAction
{
    None = 0,
    OpenHome = 1,
    OpenSettings = 2,
    OpenNotifications = 3,
    OpenTrackRoutes = 4,
    OpenPages = 5,
    ToggleTheme = 6,
    ToggleSoundMute = 7,
    SetDayTheme = 8,
    SetNightTheme = 9,
    PageLeft = 10,
    PageRight = 11,
    MapZoomIn = 12,
    MapZoomOut = 13,
    MapFollowBoat = 14,
    OpenStartupPage = 15
}
