/*
 * Pairs a handler command with an optional frame consumer and display rectangle.
 */
using Avalonia.Media.Imaging;

namespace Avalonia.Media.Vlc;

/// <summary>
/// Omitted arguments leave Consumer null and DisplaySize a zero Rect.
/// </summary>
internal record struct VlcDrawPayload(
    HandlerCommand HandlerCommand,
    DrawSurface<WriteableBitmap, PixelSize>.FrameConsumer? Consumer = null,
    Rect DisplaySize = default);
