/*
 * Frame chain of BitmapTextureWrapper frames on one shared device; each frame is disposed when
 * freed, and ByteSize assumes four bytes per pixel.
 */
using Avalonia.OpenGL;

namespace Avalonia.Media.MediaFoundation;

internal class MFBitmapFrameChain(PixelSize size, D3DDevice device) : FrameChain<BitmapTextureWrapper, PixelSize>
{
    public int ByteSize => Size.Width * Size.Height * 4;

    public PixelSize Size { get; } = size;

    protected override BitmapTextureWrapper CreateFrame(PixelSize size) => new(size, device);

    protected override void FreeFrame(BitmapTextureWrapper frame) => frame.Dispose();
}
