/*
 * Wraps an Avalonia Vulkan platform graphics context by converting its native handles into TerraFX
 * types. It builds a device memory cache and a command buffer pool while holding the device lock.
 * Initialize sets one shared Current instance.
 */
using Avalonia.Vulkan;

using static TerraFX.Interop.Vulkan.Vulkan;

using TerraFX.Interop.Vulkan;

internal class VulkanContext
{
    private readonly IVulkanPlatformGraphicsContext _context;
    private static VulkanContext s_current;

    public static VulkanContext Current
    {
        get => s_current;
        set => s_current = value;
    }

    public VkDevice Device { get; }

    public VkPhysicalDevice PhysicalDevice { get; }

    public VkInstance Instance { get; }

    public uint QueueFamilyIndex { get; }

    public VulkanDeviceMemory ResourceCache { get; }

    public CommandBufferPool CommandPool { get; }

    public static void Initialize(IVulkanPlatformGraphicsContext context)
    {
        // ??= keeps the first context on later calls; only the Current setter can replace it.
        Current ??= new VulkanContext(context);
    }

    public unsafe VulkanContext(IVulkanPlatformGraphicsContext context)
    {
        Device = new VkDevice((void*)context.Device.Handle);
        PhysicalDevice = new VkPhysicalDevice((void*)context.Device.PhysicalDeviceHandle);
        Instance = new VkInstance((void*)context.Instance.Handle);
        QueueFamilyIndex = context.Device.GraphicsQueueFamilyIndex;

        _context = context;

        // The lock is held during setup, and ResourceCache must exist before the pool because the
        // pool uses its graphics queue.
        using (_ = LockDevice())
        {
            ResourceCache = new VulkanDeviceMemory(_context.Device);
            CommandPool = new CommandBufferPool(Device, ResourceCache.GraphicsQueue, context.Device.GraphicsQueueFamilyIndex);
        }
    }

    /// <summary>
    /// Callers dispose the returned object to release the device lock.
    /// </summary>
    public IDisposable LockDevice() => _context.Device.Lock();
}
