/*
 * Bundles a handler command with an optional consumer into one value.
 */
namespace Avalonia.Media.MediaFoundation;

/// <summary>
/// Consumer defaults to null; being a record struct, it compares by value.
/// </summary>
internal record struct MFDrawPayload(HandlerCommand HandlerCommand, object? Consumer = null);
