/*
 * Turns any non-success VkResult, positive status codes included, into a VulkanException whose
 * message names the result.
 */
using TerraFX.Interop.Vulkan;

internal static class VkResultExtensions
{
    public static void ThrowIfFailed(this VkResult result)
    {
        if (result != VkResult.VK_SUCCESS)
            throw new VulkanException(result);
    }
}

internal class VulkanException : Exception
{
    public VulkanException(VkResult result)
        : base($"Vulkan call failed: {result}")
    {
    }
}
