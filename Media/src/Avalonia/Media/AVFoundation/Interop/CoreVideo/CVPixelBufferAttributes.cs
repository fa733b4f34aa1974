/*
 * Typed view over a pixel-buffer attribute dictionary that stores the pixel format as an unsigned
 * number under CoreVideo's key.
 */
namespace Avalonia.Media.AVFoundation.Interop.CoreVideo;

internal class CVPixelBufferAttributes : DictionaryContainer
{
    public CVPixelFormatType PixelFormatType
    {
        get => (CVPixelFormatType)GetUIntValue(CVPixelBuffer.PixelFormatTypeKey);
        set => SetNumberValue(CVPixelBuffer.PixelFormatTypeKey, (uint)value);
    }
}
