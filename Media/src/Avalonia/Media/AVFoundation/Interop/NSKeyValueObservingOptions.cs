/*
 * Observing option bits, where OldNew is New and Old combined (1 | 2 = 3).
 */
namespace Avalonia.Media.AVFoundation.Interop;

[Flags]
internal enum NSKeyValueObservingOptions : ulong
{
    New = 1,
    Old = 2,
    OldNew = 3,
    Initial = 4,
    Prior = 8
}
