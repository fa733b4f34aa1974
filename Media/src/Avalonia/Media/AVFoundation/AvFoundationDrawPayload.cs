/*
 * Bundles a handler command with an optional frame consumer and display rectangle.
 */
using Avalonia.Media.Imaging;

namespace Avalonia.Media.AVFoundation;

/// <summary>
/// Omitted arguments leave Consumer null and DisplaySize an all-zero Rect.
/// </summary>
internal record struct AvFoundationDrawPayload(
    HandlerCommand HandlerCommand, 
    DrawSurface<WriteableBitmap, Size>.FrameConsumer? Consumer = null, 
    Rect DisplaySize = default);
