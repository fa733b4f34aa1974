/*
 * Wraps a CoreVideo pixel buffer handle and reaches the native buffer through direct P/Invoke
 * calls for locking, dimensions, row stride, base address and backing IOSurface. No property
 * caches anything, so each read queries the native buffer again. The static constructor loads the
 * framework once and reads three attribute-key string constants, which attribute dictionaries such
 * as CVPixelBufferAttributes use as their keys. Callers lock the buffer before reading through
 * BaseAddress and unlock it afterwards with the same flags. Dispose releases the buffer only when
 * this wrapper was created as its owner.
 */
using System;
using System.Runtime.InteropServices;

namespace Avalonia.Media.AVFoundation.Interop.CoreVideo;

internal class CVPixelBuffer : IDisposable
{
    public static readonly NSString PixelFormatTypeKey;
    public static readonly NSString IOSurfacePropertiesKey;
    public static readonly NSString MetalCompatibilityKey;

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static CVReturn CVPixelBufferLockBaseAddress(nint pixelBuffer, CVPixelBufferLock lockFlags);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static CVReturn CVPixelBufferUnlockBaseAddress(nint pixelBuffer, CVPixelBufferLock lockFlags);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static nint CVPixelBufferGetHeight(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static nint CVPixelBufferGetWidth(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static nint CVPixelBufferGetBytesPerRow(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static nint CVPixelBufferGetBaseAddress(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static nint CVPixelBufferGetIOSurface(nint pixelBuffer);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    extern static nint CVPixelBufferRelease(nint pixelBuffer);

    /// <summary>
    /// Fixed at construction; decides whether Dispose releases the native buffer or leaves it to
    /// whoever handed it over.
    /// </summary>
    private bool _ownsHandle;

    static CVPixelBuffer()
    {
        // The library handle is needed only to look up the exported key symbols below by name.
        var handle = Dlfcn.dlopen("/System/Library/Frameworks/CoreVideo.framework/CoreVideo", 0);
        PixelFormatTypeKey = Dlfcn.GetStringConstant(handle, "kCVPixelBufferPixelFormatTypeKey");
        IOSurfacePropertiesKey = Dlfcn.GetStringConstant(handle, "kCVPixelBufferIOSurfacePropertiesKey");
        MetalCompatibilityKey = Dlfcn.GetStringConstant(handle, "kCVPixelBufferMetalCompatibilityKey");
    }

    public CVPixelBuffer(nint handle, bool ownsHandle)
    {
        _ownsHandle = ownsHandle;
        Handle = handle;
    }

    public nint Handle { get; }

    public CVReturn Lock(CVPixelBufferLock lockFlags) => CVPixelBufferLockBaseAddress(Handle, lockFlags);

    public CVReturn Unlock(CVPixelBufferLock lockFlags) => CVPixelBufferUnlockBaseAddress(Handle, lockFlags);

    /// <summary>
    /// The native-sized result is narrowed to int, as for Width and BytesPerRow.
    /// </summary>
    public int Height => (int)CVPixelBufferGetHeight(Handle);

    public int Width => (int)CVPixelBufferGetWidth(Handle);

    /// <summary>
    /// Rows may be padded, so this can exceed Width times bytes per pixel; step through pixel rows
    /// by this value.
    /// </summary>
    public int BytesPerRow => (int)CVPixelBufferGetBytesPerRow(Handle);

    /// <summary>
    /// CoreVideo expects a Lock call before this address is read and a matching Unlock afterwards.
    /// </summary>
    public nint BaseAddress => CVPixelBufferGetBaseAddress(Handle);

    public nint IOSurface => CVPixelBufferGetIOSurface(Handle);

    public void Dispose()
    {
        // A wrapper built with ownsHandle false leaves the buffer alone, so wrapping a borrowed
        // buffer does not release it.
        if (_ownsHandle)
        {
            CVPixelBufferRelease(Handle);
        }
    }
}
