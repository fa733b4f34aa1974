/*
 * Declares native bindings for the Objective-C runtime's class and protocol lookups, resolved
 * through the AVFoundation framework path; each returns a handle, which is zero when the name is
 * not registered.
 */
using System.Runtime.InteropServices;

namespace Avalonia.Media.AVFoundation.Interop.AVFoundation;

internal partial class AVFoundation
{
    private const string AVFoundationFramework = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";

    [LibraryImport(AVFoundationFramework, EntryPoint = "objc_getClass", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial IntPtr objc_getClass(string className);
    
    [LibraryImport(AVFoundationFramework, EntryPoint = "objc_getProtocol", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial IntPtr objc_getProtocol(string name);
}
