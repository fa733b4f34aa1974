/*
 * Wraps an Objective-C object handle, passing the ownership flag to NSObject.
 */
using System;
using Avalonia.Media.Apple.CoreMedia;

namespace Avalonia.Media.AVFoundation.Interop;

internal class NSObservedChange(nint handle, bool owns) : NSObject(handle, owns)
{
}
