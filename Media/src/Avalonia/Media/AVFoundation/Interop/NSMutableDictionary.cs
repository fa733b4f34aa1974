/*
 * Managed wrapper for an Objective-C mutable dictionary that adds entries by sending
 * setObject:forKey: to the native handle.
 */
using System;

namespace Avalonia.Media.AVFoundation.Interop;

internal class NSMutableDictionary : NSDictionary
{
    private static readonly nint s_class = Libobjc.objc_getClass("NSMutableDictionary");
    private static readonly nint s_dictionaryWithCapacity = Libobjc.sel_getUid("dictionaryWithCapacity:");
    private static readonly nint s_setObjectForKey = Libobjc.sel_getUid("setObject:forKey:");

    /// <summary>
    /// Passes the class to the base constructor, then calls Init to initialize the new instance.
    /// </summary>
    public NSMutableDictionary() : base(s_class)
    {
        Init();
    }

    /// <summary>
    /// Adopts the dictionary returned by the dictionaryWithCapacity: class factory instead of
    /// calling Init.
    /// </summary>
    public NSMutableDictionary(int capacity) : base(Libobjc.intptr_objc_msgSend(s_class, s_dictionaryWithCapacity, capacity), true)
    {
    }

    public void SetObject(NSObject obj, NSObject key)
    {
        // Only obj is checked; a null key fails at key.Handle with a NullReferenceException
        // instead.
        if (obj == null)
        {
            throw new ArgumentNullException(nameof(obj));
        }

        Libobjc.void_objc_msgSend(Handle, s_setObjectForKey, obj.Handle, key.Handle);
    }
}
