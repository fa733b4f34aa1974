/*
 * Reads a wrapped Objective-C NSValue through objc_msgSend, either as its pointer value or by
 * having getValue: copy its stored bytes into memory supplied by the caller.
 */
using System;
using Avalonia.Media.Apple.CoreMedia;

namespace Avalonia.Media.AVFoundation.Interop;

internal abstract class NSValue(IntPtr handle, bool owns) : NSObject(handle, owns)
{
    public IntPtr PointerValue => ToPointerValue(Handle);

    public static IntPtr ToPointerValue(IntPtr handle)
    {
        return Libobjc.intptr_objc_msgSend(handle, s_pointerValue);
    }

    /// <summary>
    /// Selectors are looked up once and reused by every call.
    /// </summary>
    private static readonly IntPtr s_getValue = Libobjc.sel_getUid("getValue:");
    private static readonly IntPtr s_pointerValue = Libobjc.sel_getUid("pointerValue");

    public static unsafe void StoreValueAtAddress<TValue>(nint handle, out TValue value) where TValue : unmanaged
    {
        // Pinning lets native code write straight into the out variable, so TValue must match the
        // stored value's size.
        fixed (TValue* pv = &value)
        {
            Libobjc.void_objc_msgSend(handle, s_getValue, (IntPtr)pv);
        }
    }

    public static void StoreValueAtAddress(nint handle, nint address)
    {
        Libobjc.void_objc_msgSend(handle, s_getValue, address);
    }


    public void StoreValueAtAddress(nint address)
    {
        Libobjc.void_objc_msgSend(Handle, s_getValue, address);
    }
}
