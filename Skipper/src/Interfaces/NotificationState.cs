/*
 * Notification severities; the values rise from 0 to 5 in declaration order, with Nominal first.
 */
namespace Skipper.Interfaces;

public enum NotificationState
{
    Nominal,
    Normal,
    Warn,
    Alert,
    Alarm,
    Emergency
}
