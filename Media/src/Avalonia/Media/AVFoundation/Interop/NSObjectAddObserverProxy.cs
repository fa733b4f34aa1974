/*
 * Registers a runtime Objective-C class whose key-value observation method is a managed
 * unmanaged-callable function, so change notifications can reach a managed callback. The static
 * constructor creates the class once; each instance holds one key and one callback. A notification
 * goes to the callback only when it carries this instance's key object and its own handle as
 * context; every other notification is passed on to the superclass implementation.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Avalonia.Media.AVFoundation.Interop;

internal sealed class NSObjectAddObserverProxy : NSManagedObjectBase
{
    private readonly NSString _key;
    private readonly Action<NSObservedChange> _callback;

    private static readonly nint s_class;
    private static readonly unsafe delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint, void> s_observeValue;

    static unsafe NSObjectAddObserverProxy()
    {
        s_observeValue = &ObserveValue;
        // The type encoding describes a void return, self, selector, three object arguments and a
        // void pointer for the context.
        s_class = CreateManagedClass("NSObjectAddObserverProxy",
            (Libobjc.sel_getUid("observeValueForKeyPath:ofObject:change:context:"), (nint)s_observeValue, "v@:@@@^v"));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void ObserveValue(nint self, nint selector, nint keyPath, nint object1, nint change, nint context)
    {
        var @this = NSManagedObjectBase.ReadManagedSelf<NSObjectAddObserverProxy>(self);
        // Handles are compared by identity, not string content, so only this exact NSString object
        // and this proxy's handle as context count as a match.
        if (keyPath == @this?._key.Handle && context == @this.Handle)
        {
            @this._callback(new NSObservedChange(change, false));
            return;
        }

        Libobjc.void_objc_msgSendSuper(@this!.GetSuperRef(), selector, keyPath, object1, change, context);
    }

    public NSObjectAddObserverProxy(NSString key, Action<NSObservedChange> callback) : base(s_class)
    {
        _key = key;
        _callback = callback;

        Init();
    }
}
