/*
 * Supplies frames for the DrawSurface base as WriteableBitmaps in one fixed pixel format, created
 * at the requested pixel size and disposed when released.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Collections.Concurrent;

namespace Avalonia.Media.Vlc
{
    internal class VlcBitmapFrameChain : DrawSurface<WriteableBitmap, PixelSize>
    {
        private readonly PixelFormat _framePixelFormat;

        public VlcBitmapFrameChain(PixelFormat format)
        {
            _framePixelFormat = format;
        }

        protected override WriteableBitmap CreateFrame(PixelSize size)
        {
            // Every frame is created at 96 DPI.
            var vector = new global::Avalonia.Vector(96, 96);
            return new WriteableBitmap(size, vector, _framePixelFormat);
        }

        protected override void FreeFrame(WriteableBitmap frame)
        {
            frame?.Dispose();
        }
    }
}
