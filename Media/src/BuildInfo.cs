/// <summary>
/// Holds one compile-time constant that the build exposes as its timestamp.
/// </summary>
internal static class BuildInfo
{
    public const long BuildTimestamp = 1776729600L;
}
