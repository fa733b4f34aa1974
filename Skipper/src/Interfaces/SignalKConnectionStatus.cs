/*
 * Signal K connection states; Disconnected is value 0, so it is the default.
 */
namespace Skipper.Interfaces;

public enum SignalKConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    InvalidToken,
    TokenPendingApproval,
    RateLimited
}
