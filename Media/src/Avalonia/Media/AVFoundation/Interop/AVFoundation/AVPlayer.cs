/*
 * Wraps a native AVPlayer object by sending Objective-C messages through typed objc_msgSend
 * bindings. Each selector handle is looked up once, when the type is first used. The constructor
 * gives the class handle to the NSObject base and then calls Init. Each property maps onto a
 * getter and setter selector pair, and the methods forward their arguments unchanged.
 */
using Avalonia.Media.AVFoundation.Interop.CoreMedia;

namespace Avalonia.Media.AVFoundation.Interop.AVFoundation;

internal class AVPlayer : NSObject
{
    /// <summary>
    /// Resolved once for the whole process and shared by every instance.
    /// </summary>
    private static readonly nint s_class = AVFoundation.objc_getClass("AVPlayer");

    /// <summary>
    /// sel_getUid returns the same interned handle for a given name, so caching these static values
    /// is equivalent to looking them up on every call.
    /// </summary>
    private static readonly unsafe nint s_currentItem = Libobjc.sel_getUid("currentItem");

    private static readonly unsafe nint s_volume = Libobjc.sel_getUid("volume");
    private static readonly unsafe nint s_setVolume = Libobjc.sel_getUid("setVolume:");

    /// <summary>
    /// The native getter is named isMuted rather than muted, so the getter and setter selectors
    /// differ in more than the set prefix.
    /// </summary>
    private static readonly unsafe nint s_muted = Libobjc.sel_getUid("isMuted");
    private static readonly unsafe nint s_setMuted = Libobjc.sel_getUid("setMuted:");

    private static readonly unsafe nint s_status = Libobjc.sel_getUid("status");

    private static readonly unsafe nint s_play = Libobjc.sel_getUid("play");
    private static readonly unsafe nint s_pause = Libobjc.sel_getUid("pause");
    private static readonly unsafe nint s_replaceCurrentItemWithPlayerItem = Libobjc.sel_getUid("replaceCurrentItemWithPlayerItem:");

    private static readonly unsafe nint s_seekToTime = Libobjc.sel_getUid("seekToTime:");
    /// <summary>
    /// The four colons in this selector match the four arguments that SeekWithCompletion passes, in
    /// the same order.
    /// </summary>
    private static readonly unsafe nint s_seekToTimeWithTolerance = Libobjc.sel_getUid("seekToTime:toleranceBefore:toleranceAfter:completionHandler:");

    private static readonly unsafe nint s_rate = Libobjc.sel_getUid("rate");
    private static readonly unsafe nint s_setRate = Libobjc.sel_getUid("setRate:");

    public AVPlayer() : base(s_class)
    {
        Init();
    }

    public float Volume
    {
        get => Libobjc.float_objc_msgSend(Handle, s_volume);
        set => Libobjc.void_objc_msgSend(Handle, s_setVolume, value);
    }

    public bool Muted
    {
        // The native BOOL comes back as an int, and only exactly 1 reads as true.
        get => Libobjc.int_objc_msgSend(Handle, s_muted) == 1;
        set => Libobjc.void_objc_msgSend(Handle, s_setMuted, value ? 1 : 0);
    }

    public float Rate
    {
        get => Libobjc.float_objc_msgSend(Handle, s_rate);
        set => Libobjc.void_objc_msgSend(Handle, s_setRate, value);
    }

    /// <summary>
    /// The raw integer is cast without checking, so a value that AVPlayerStatus does not define
    /// passes through unchanged.
    /// </summary>
    public AVPlayerStatus Status => (AVPlayerStatus)Libobjc.int_objc_msgSend(Handle, s_status);

    public AVPlayerItem? CurrentItem
    {
        get
        {
            IntPtr handle = Libobjc.intptr_objc_msgSend(Handle, s_currentItem);
            // A nil current item becomes null instead of a wrapper around a zero handle.
            return handle == IntPtr.Zero ? null : new AVPlayerItem(handle, false);
        }
    }

    public void Seek(CMTime time) => Libobjc.void_objc_msgSend(Handle, s_seekToTime, time);

    /// <summary>
    /// The completion handler is passed on as a raw pointer, so the caller must supply a native
    /// block handle.
    /// </summary>
    public void SeekWithCompletion(CMTime time, CMTime toleranceBefore, CMTime toleranceAfter, nint completionHandler) => Libobjc.void_objc_msgSend(Handle, s_seekToTimeWithTolerance, time, toleranceBefore, toleranceAfter, completionHandler);

    public void Play() => Libobjc.void_objc_msgSend(Handle, s_play);

    public void Pause() => Libobjc.void_objc_msgSend(Handle, s_pause);

    /// <summary>
    /// A null item sends nil, which leaves the player with no current item.
    /// </summary>
    public void ReplaceCurrentItemWithPlayerItem(AVPlayerItem? playerItem) => Libobjc.void_objc_msgSend(Handle, s_replaceCurrentItemWithPlayerItem, playerItem != null ? playerItem.Handle : IntPtr.Zero);
}
