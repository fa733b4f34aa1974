/*
 * Describes the memory layout of a decoded video frame from its chroma type. The chroma type is
 * mapped to an Avalonia pixel format, whose bit depth gives the bytes per pixel. From that come a
 * tightly packed stride and the total buffer size. The display size is kept apart from the buffer
 * size.
 */
using System;
using Avalonia.Media.Vlc.Managed;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.Utilities;
using SharpGen.Runtime;

namespace Avalonia.Media.Vlc
{
    internal class VideoDisplayContext
    {
        /// <summary>
        /// Only the five RGB-style chroma types listed are accepted; any other value throws
        /// NotSupportedException.
        /// </summary>
        public static PixelFormat GetPixelFormat(ChromaType type)
        {
            switch (type)
            {
                case ChromaType.RV15:
                    return PixelFormats.Bgr555;
                case ChromaType.RV16:
                    return PixelFormats.Bgr565;
                case ChromaType.RV24:
                    return PixelFormats.Bgr24;
                case ChromaType.RV32:
                    return PixelFormats.Bgr32;
                case ChromaType.BGRA:
                    return PixelFormats.Bgra8888;
                default:
                    throw new NotSupportedException($"Not support pixel format: {type}");
            }
        }

        public VideoDisplayContext(int width, int height, int dispWidth, int dispHeight, ChromaType type)
        {
            ChromaType = type;
            PixelFormat = GetPixelFormat(type);
            // For example, RV24 maps to Bgr24, which is 24 bits and so 3 bytes; a 1280×720 buffer
            // then gets a stride of 3840 and a ByteSize of 2,764,800.
            var bytePerPixel = PixelFormat.BitsPerPixel / 8;
            ByteSize = width * height * bytePerPixel;
            BufferSize = new PixelSize(width, height);
            DisplaySize = new PixelSize(dispWidth, dispHeight);
            // The stride carries no row padding, so rows follow each other directly in the buffer.
            Stride = width * bytePerPixel;
        }

        public int ByteSize { get; }
        public PixelSize BufferSize { get; }
        public PixelSize DisplaySize { get; }
        public int Stride { get; }
        public PixelFormat PixelFormat { get; }
        public ChromaType ChromaType { get; }
    }
}
