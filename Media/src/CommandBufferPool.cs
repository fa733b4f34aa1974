/*
 * Hands out single-use Vulkan command buffers from one command pool and tracks them until the GPU
 * finishes with them. Begin first reclaims finished buffers, then allocates a new buffer and fence
 * and starts recording. Disposing the buffer calls Submit, which ends recording, resets the fence,
 * submits to the queue and enqueues the buffer. ReclaimCompleted later frees queued buffers in
 * submission order once their fences have signalled.
 */
using System.Collections.Concurrent;
using TerraFX.Interop.Vulkan;
using static TerraFX.Interop.Vulkan.Vulkan;

internal class CommandBufferPool
{
    private readonly VkCommandPool _commandPool;
    /// <summary>
    /// Holds submitted buffers that await completion, in submission order; reclaiming stops at the
    /// first unfinished one, so a finished buffer queued behind it stays allocated until that one
    /// completes.
    /// </summary>
    private readonly ConcurrentQueue<PooledCommandBuffer> _freeCommandBuffers;
    private readonly VkQueue queue;

    public unsafe CommandBufferPool(VkDevice device, VkQueue queue, uint queueFamilyIndex)
    {
        this.Device = device;
        this.queue = queue;

        var commandPoolCreateInfo = new VkCommandPoolCreateInfo
        {
            sType = VkStructureType.VK_STRUCTURE_TYPE_COMMAND_POOL_CREATE_INFO,
            queueFamilyIndex = queueFamilyIndex,
            flags = VkCommandPoolCreateFlags.VK_COMMAND_POOL_CREATE_RESET_COMMAND_BUFFER_BIT
        };

        fixed (VkCommandPool* pCommandPool = &_commandPool)
            vkCreateCommandPool(device, &commandPoolCreateInfo, null, pCommandPool);

        _freeCommandBuffers = new ConcurrentQueue<PooledCommandBuffer>();
    }

    public VkDevice Device { get; }

    public VkQueue Queue => queue;

    public unsafe PooledCommandBuffer Begin()
    {
        // Releases finished buffers and their fences each time new work starts, so cleanup happens
        // as new work is begun.
        ReclaimCompleted();

        var commandBufferBeginInfo = new VkCommandBufferBeginInfo
        {
            sType = VkStructureType.VK_STRUCTURE_TYPE_COMMAND_BUFFER_BEGIN_INFO,
            flags = VkCommandBufferUsageFlags.VK_COMMAND_BUFFER_USAGE_ONE_TIME_SUBMIT_BIT
        };

        // Each call allocates a fresh command buffer and fence; nothing from earlier submissions
        // is reused.
        var commandBuffer = new PooledCommandBuffer(this);

        vkBeginCommandBuffer(commandBuffer.CommandBuffer, &commandBufferBeginInfo);

        return commandBuffer;
    }

    public void ReclaimCompleted()
    {
        // Peeking keeps an unfinished buffer at the head; a buffer leaves the queue only after its
        // resources are freed.
        while (_freeCommandBuffers.TryPeek(out var commandBuffer) && commandBuffer.IsComplete)
        {
            commandBuffer.Free();

            _freeCommandBuffers.TryDequeue(out _);
        }
    }

    public unsafe void Submit(
        PooledCommandBuffer commandBuffer,
        ReadOnlySpan<VkSemaphore> waitSemaphores,
        ReadOnlySpan<VkSemaphore> signalSemaphores,
        VkFence? fence = null,
        nint pNext = 0)
    {
        vkEndCommandBuffer(commandBuffer.CommandBuffer);

        // A caller-supplied fence takes precedence, and storing it in SubmitFence makes IsComplete
        // poll the fence actually passed to the queue. The reset is needed because vkQueueSubmit
        // requires an unsignaled fence.
        var submitFence = fence ?? commandBuffer.Fence;
        commandBuffer.SubmitFence = submitFence;
        vkResetFences(Device, 1, &submitFence);

        // Building native arrays
        var waitSemaphorePtr = stackalloc VkSemaphore[waitSemaphores.Length];
        // Copied into stack memory because VkSubmitInfo takes raw pointers; an empty span gives a
        // count of zero.
        for (var i = 0; i < waitSemaphores.Length; i++)
            waitSemaphorePtr[i] = waitSemaphores[i];

        var signalSemaphorePtr = stackalloc VkSemaphore[signalSemaphores.Length];
        for (var i = 0; i < signalSemaphores.Length; i++)
            signalSemaphorePtr[i] = signalSemaphores[i];

        var commandBufferHandle = commandBuffer.CommandBuffer;

        // The single stage entry pairs with the wait semaphore; Dispose passes at most one, which
        // matches this one entry.
        var waitDestStageMask = stackalloc VkPipelineStageFlags[1];
        waitDestStageMask[0] = VkPipelineStageFlags.VK_PIPELINE_STAGE_ALL_GRAPHICS_BIT;

        var submitInfo = new VkSubmitInfo
        {
            sType = VkStructureType.VK_STRUCTURE_TYPE_SUBMIT_INFO,
            commandBufferCount = 1,
            waitSemaphoreCount = (uint)waitSemaphores.Length,
            pWaitSemaphores = waitSemaphorePtr,
            pSignalSemaphores = signalSemaphorePtr,
            signalSemaphoreCount = (uint)signalSemaphores.Length,
            pCommandBuffers = &commandBufferHandle,
            pWaitDstStageMask = waitDestStageMask,
            pNext = (void*)pNext
        };

        // Submission does not block; the fence reports completion later, and enqueueing hands the
        // buffer to ReclaimCompleted.
        vkQueueSubmit(this.queue, 1, &submitInfo, submitFence);

        _freeCommandBuffers.Enqueue(commandBuffer);
    }

    /// <summary>
    /// Owns one primary command buffer and one fence created unsignaled. Disposing submits the
    /// buffer rather than freeing it; the pool calls Free after its fence has signalled.
    /// </summary>
    public class PooledCommandBuffer : IDisposable
    {
        private readonly CommandBufferPool _vulkanCommandService;
        private readonly VkCommandBuffer _commandBuffer;
        private VkFence _fence;

        public PooledCommandBuffer(CommandBufferPool commandService)
        {
            _vulkanCommandService = commandService;

            var commandBufferAllocateInfo = new VkCommandBufferAllocateInfo
            {
                sType = VkStructureType.VK_STRUCTURE_TYPE_COMMAND_BUFFER_ALLOCATE_INFO,
                commandBufferCount = 1,
                commandPool = commandService._commandPool,
                level = VkCommandBufferLevel.VK_COMMAND_BUFFER_LEVEL_PRIMARY
            };

            unsafe
            {
                fixed (VkCommandBuffer* pCommandBuffer = &_commandBuffer)
                    vkAllocateCommandBuffers(commandService.Device, &commandBufferAllocateInfo, pCommandBuffer);
            }

            var fenceCreateInfo = new VkFenceCreateInfo()
            {
                sType = VkStructureType.VK_STRUCTURE_TYPE_FENCE_CREATE_INFO,
                flags = 0,
            };

            unsafe
            {
                fixed (VkFence* pFence = &_fence)
                    vkCreateFence(commandService.Device, &fenceCreateInfo, null, pFence);
            }
        }

        public VkCommandBuffer CommandBuffer => _commandBuffer;

        public VkFence Fence => _fence;

        public VkFence SubmitFence
        {
            get;
            set;
        }

        public nint NextChain { get; set; }

        public VulkanSemaphoreSet Semaphores { get; set; }

        /// <summary>
        /// False before submission, while SubmitFence is still default; afterwards VK_SUCCESS from
        /// vkGetFenceStatus means the fence has signalled.
        /// </summary>
        public bool IsComplete => SubmitFence != default && vkGetFenceStatus(_vulkanCommandService.Device, SubmitFence) == VkResult.VK_SUCCESS;

        public void Dispose()
        {
            // Semaphores may be null and default handles are dropped, so a submit can wait on or
            // signal nothing.
            VkSemaphore[] semaphoreWaits = Semaphores != null && Semaphores.Wait != default
                ? [Semaphores.Wait]
                : [];
            VkSemaphore[] semaphoreSignals = Semaphores != null && Semaphores.Signal != default
                ? [Semaphores.Signal]
                : [];

            // Passing its own fence makes SubmitFence equal _fence, so Wait and IsComplete look at
            // the same fence.
            _vulkanCommandService.Submit(this, semaphoreWaits, semaphoreSignals, _fence, NextChain);
        }

        public unsafe void Wait()
        {
            // Skipped once Free has cleared _fence or when already complete; a timeout of
            // ulong.MaxValue blocks until the fence signals.
            if (_fence != default && !IsComplete)
            {
                var fence = _fence;
                vkWaitForFences(_vulkanCommandService.Device, 1, &fence, 1, ulong.MaxValue);
            }
        }

        public unsafe void Free()
        {
            fixed (VkCommandBuffer* pCommandBuffer = &_commandBuffer)
                vkFreeCommandBuffers(_vulkanCommandService.Device, _vulkanCommandService._commandPool, 1, pCommandBuffer);

            // Clearing the handle afterwards makes later Wait calls return at once.
            vkDestroyFence(_vulkanCommandService.Device, _fence, null);

            _fence = default;
        }
    }
}
