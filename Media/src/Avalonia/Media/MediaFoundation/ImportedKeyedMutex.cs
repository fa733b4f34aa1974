/*
 * Lets Vulkan acquire or release the Win32 keyed mutex of a Direct3D 11 texture imported into
 * Vulkan memory. Each call takes the current pooled command buffer and records an all-commands
 * pipeline barrier. It then attaches a keyed-mutex structure for that memory and key to the
 * buffer's PNext.
 */
using System;
using System.Runtime.Versioning;
using TerraFX.Interop.Vulkan;

namespace Avalonia.Media.MediaFoundation;

[SupportedOSPlatform("windows")]
internal class ImportedKeyedMutex
{
    private readonly VkDeviceMemory _imageMemory;
    
    public ImportedKeyedMutex(ImportedVulkanImage image)
    {
        _imageMemory = image.Image!.Memory;
    }
    
    public unsafe void Acquire(int key)
    {
        using var commandBuffer = VulkanCommandBufferPool.Instance.Current.Get();

        Vulkan.vkCmdPipelineBarrier(commandBuffer.Handle,
            VkPipelineStageFlags.VK_PIPELINE_STAGE_ALL_COMMANDS_BIT,
            VkPipelineStageFlags.VK_PIPELINE_STAGE_ALL_COMMANDS_BIT,
            0, 0, null, 0, null, 0, null);

        // Equals the Win32 INFINITE value, so the acquire waits without a time limit.
        var timeout = uint.MaxValue;

        var keys = stackalloc ulong[1];
        *keys = (ulong)key;
            
        var mem = stackalloc VkDeviceMemory[1];
        *mem = _imageMemory;
            
        var acquireReleaseInfoKhr = new VkWin32KeyedMutexAcquireReleaseInfoKHR
        {
            sType = VkStructureType.VK_STRUCTURE_TYPE_WIN32_KEYED_MUTEX_ACQUIRE_RELEASE_INFO_KHR,
            acquireCount = 1,
            pAcquireKeys = keys,
            pAcquireSyncs = mem,
            pAcquireTimeouts = &timeout,
            releaseCount = 0,
        };

        // The command buffer is disposed at the end of this method, while the struct and
        // stackalloc arrays it points to are still in scope.
        commandBuffer.PNext = (nint)(&acquireReleaseInfoKhr);
    }

    /// <summary>
    /// Mirrors Acquire with one release entry and no acquire entries; a release takes no timeout.
    /// </summary>
    public unsafe void Release(int key)
    {
        using var commandBuffer = VulkanCommandBufferPool.Instance.Current.Get();

        Vulkan.vkCmdPipelineBarrier(commandBuffer.Handle,
            VkPipelineStageFlags.VK_PIPELINE_STAGE_ALL_COMMANDS_BIT,
            VkPipelineStageFlags.VK_PIPELINE_STAGE_ALL_COMMANDS_BIT,
            0, 0, null, 0, null, 0, null);

        var keys = stackalloc ulong[1];
        *keys = (ulong)key;
            
        var mem = stackalloc VkDeviceMemory[1];
        *mem = _imageMemory;
        
        var acquireReleaseInfoKhr = new VkWin32KeyedMutexAcquireReleaseInfoKHR
        {
            sType = VkStructureType.VK_STRUCTURE_TYPE_WIN32_KEYED_MUTEX_ACQUIRE_RELEASE_INFO_KHR,
            acquireCount = 0,
            pReleaseKeys = keys,
            pReleaseSyncs = mem,
            releaseCount = 1,
        };

        commandBuffer.PNext = (nint)(&acquireReleaseInfoKhr);
    }
}
