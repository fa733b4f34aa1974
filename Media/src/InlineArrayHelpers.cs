/*
 * Views an inline fixed-size buffer struct as a span of its elements.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal sealed class InlineArrayHelpers
{
    /// <summary>
    /// The span aliases the buffer's memory, so writes change the buffer; length must not exceed
    /// its element count.
    /// </summary>
    internal static Span<TElement> InlineArrayAsSpan<TBuffer, TElement>(ref TBuffer buffer, int length) =>
        MemoryMarshal.CreateSpan(ref Unsafe.As<TBuffer, TElement>(ref buffer), length);
}
