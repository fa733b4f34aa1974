/*
 * Lock option flags held in a 64-bit value, where ReadOnly is bit one.
 */
namespace Avalonia.Media.AVFoundation.Interop.CoreVideo;

[Flags]
internal enum CVPixelBufferLock : ulong
{
    None = 0,
    ReadOnly = 1
}
