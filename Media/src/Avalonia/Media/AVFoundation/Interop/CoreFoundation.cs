using System.Runtime.InteropServices;

namespace Avalonia.Media.AVFoundation.Interop;

internal static class CoreFoundation
{
    /// <summary>
    /// Absolute path to the system framework binary, so no library search is involved.
    /// </summary>
    private const string Framework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Transfers one +1 retain from the Core Foundation side back to managed ownership. Each call
    /// must pair with an earlier retain, or the object is over-released. CFBridgingRelease is an
    /// inline header function with no symbol; outside ARC it is CFAutorelease, so the retain is
    /// given up when the current autorelease pool drains. obj must not be zero.
    /// </summary>
    [DllImport(Framework, EntryPoint = "CFAutorelease")]
    public static extern nint CFBridgingRelease(nint obj);

    /// <summary>
    /// Adds a +1 retain that the caller owns and must later balance with CFBridgingRelease, or the
    /// object leaks. CFBridgingRetain is an inline header function with no symbol; it is CFRetain,
    /// so obj must not be zero.
    /// </summary>
    [DllImport(Framework, EntryPoint = "CFRetain")]
    public static extern nint CFBridgingRetain(nint obj);
}
