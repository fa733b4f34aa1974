/*
 * Imports a shared Direct3D 11 texture into Vulkan as an image through its global shared handle,
 * and wraps that image's memory in an ImportedKeyedMutex. Initialize must run before Image or
 * ImportedMutex are used. Dispose releases the Vulkan image and then the owned D3D texture.
 */
using System;
using System.Runtime.Versioning;
using Avalonia.OpenGL;
using TerraFX.Interop.Vulkan;
using static TerraFX.Interop.Vulkan.VkExternalMemoryHandleTypeFlags;
using static TerraFX.Interop.Vulkan.VkStructureType;

namespace Avalonia.Media.MediaFoundation;

[SupportedOSPlatform("windows")]
internal class ImportedVulkanImage(D3DTexture d3DTexture) : IDisposable
{
    private D3DTexture? _d3DTexture = d3DTexture;
    private VulkanImage? _image;

    public ImportedKeyedMutex? ImportedMutex { get; private set; }

    public VulkanImage? Image
    {
        get => _image;
        set => _image = value;
    }

    public void Dispose()
    {
        _image?.Dispose();
        _image = null;
        _d3DTexture?.Dispose();
        _d3DTexture = null;
    }

    public unsafe void Initialize()
    {
        var externalMemoryInfo = new VkExternalMemoryImageCreateInfo
        {
            sType = VK_STRUCTURE_TYPE_EXTERNAL_MEMORY_IMAGE_CREATE_INFO,
            handleTypes = VK_EXTERNAL_MEMORY_HANDLE_TYPE_D3D11_TEXTURE_BIT
        };

#pragma warning disable CA1416
        var importInfo = new VkImportMemoryWin32HandleInfoKHR
        {
            sType = VK_STRUCTURE_TYPE_IMPORT_MEMORY_WIN32_HANDLE_INFO_KHR,
            handleType = VK_EXTERNAL_MEMORY_HANDLE_TYPE_D3D11_TEXTURE_BIT,
            handle = _d3DTexture!.InteropHandle.ToPointer()
        };
#pragma warning restore CA1416

        _image = VulkanImage.Create((int)_d3DTexture.Width, (int)_d3DTexture.Height, importInfo, externalMemoryInfo,
            true, false, 0u);

        // Created after _image is set, because the mutex constructor reads Image.Memory.
        ImportedMutex = new ImportedKeyedMutex(this);
    }
}
