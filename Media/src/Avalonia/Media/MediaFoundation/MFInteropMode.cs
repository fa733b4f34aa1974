/*
 * Interop mode choices, where None is zero and so the default value.
 */
namespace Avalonia.Media.MediaFoundation;

internal enum MFInteropMode
{
    None = 0,
    Bitmap = 1,
    D3d = 2,
    Vulkan = 3,
    Wgl = 4
}
