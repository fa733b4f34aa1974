namespace Skipper.Connection.Model
{
    // Types that only appear in ISignalKService signatures whose members the program does not call.
    public class BoatRoute { }
    public class ChartModel { }
    public class PathValue { }
    public class NotificationSubscription { }
    public class SignalKHistoryProvider { }
    public class HistoryPoint<T1, T2> { }
}

namespace Skipper.Connection.Model
{
    /// <summary>
    /// One value of a path at a time.
    /// </summary>
    public record HistoryPoint<T>(DateTime Time, T Value);
}
