using System;
using System.Numerics;
using System.Threading;

using Avalonia;
using Avalonia.Vulkan;
using Vortice.DXGI;
using Vortice.Vulkan;
using static Vortice.Vulkan.Vulkan;

/// <summary>
/// Avalonia's Vulkan context, kept for the handler's Vulkan branch and for the frames that import
/// their textures on its device.
/// </summary>
internal class VulkanContextHolder(IVulkanPlatformGraphicsContext _context)
{
    public static VulkanContextHolder Instance { get; set; } = null!;

    public IVulkanPlatformGraphicsContext Context => _context;

    public uint Index => _context.Device.GraphicsQueueFamilyIndex;

    public IDisposable Lock() => _context.Device.Lock();
}

/// <summary>
/// What the handler hands Skia to wrap a VkImage.
/// </summary>
internal record VulkanImage(VkImage? Image, VkDeviceMemory? Memory, ulong MemorySize, int Width, int Height)
{
    public VkImageTiling ImageTiling => VkImageTiling.Optimal;

    public VkFormat Format => VkFormat.B8G8R8A8Unorm;

    public VkImageLayout ImageLayout => VkImageLayout.Undefined;

    public uint LevelCount => 1;

    public VkImageUsageFlags UsageFlags => VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.ColorAttachment;

    public VkSharingMode SharingMode => VkSharingMode.Exclusive;
}

/// <summary>
/// A shared D3D11 texture that the engine writes, imported through its NT handle into a VkImage on
/// Avalonia's Vulkan device. Writing and drawing take turns under one lock, so the renderer always
/// sees the frame the producer last finished.
/// </summary>
internal unsafe class VulkanFrame : IDisposable
{
    private readonly TextureDevice _device;
    private readonly SharedTexture _texture;
    private readonly VkDeviceApi _api;
    private readonly object _sync = new();

    public VulkanFrame(TextureDevice device, PixelSize size)
    {
        _device = device;
        _texture = device.CreateSharedTexture((uint)size.Width, (uint)size.Height);
        var context = VulkanContextHolder.Instance.Context;
        vkInitialize().CheckResult();
        _api = GetApi(new VkInstance(context.Instance.Handle), new VkDevice(context.Device.Handle));

        VkExternalMemoryImageCreateInfo external = new() { handleTypes = VkExternalMemoryHandleTypeFlags.D3D11Texture };
        VkImageCreateInfo info = new()
        {
            pNext = &external,
            imageType = VkImageType.Image2D,
            format = VkFormat.B8G8R8A8Unorm,
            extent = new VkExtent3D(size.Width, size.Height, 1),
            mipLevels = 1,
            arrayLayers = 1,
            samples = VkSampleCountFlags.Count1,
            tiling = VkImageTiling.Optimal,
            usage = VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.ColorAttachment,
            sharingMode = VkSharingMode.Exclusive,
            initialLayout = VkImageLayout.Undefined,
        };
        _api.vkCreateImage(&info, out VkImage image).CheckResult();
        _api.vkGetImageMemoryRequirements(image, out var requirements);
        VkMemoryWin32HandlePropertiesKHR handleProperties = new();
        _api.vkGetMemoryWin32HandlePropertiesKHR(VkExternalMemoryHandleTypeFlags.D3D11Texture, _texture.NtHandle, &handleProperties).CheckResult();

        VkImportMemoryWin32HandleInfoKHR import = new() { handleType = VkExternalMemoryHandleTypeFlags.D3D11Texture, handle = _texture.NtHandle };
        VkMemoryDedicatedAllocateInfo dedicated = new() { pNext = &import, image = image };
        VkMemoryAllocateInfo allocate = new()
        {
            pNext = &dedicated,
            allocationSize = requirements.size,
            memoryTypeIndex = (uint)BitOperations.TrailingZeroCount(requirements.memoryTypeBits & handleProperties.memoryTypeBits),
        };
        _api.vkAllocateMemory(&allocate, out VkDeviceMemory memory).CheckResult();
        _api.vkBindImageMemory(image, memory, 0).CheckResult();
        Image = new VulkanImage(image, memory, requirements.size, size.Width, size.Height);
    }

    public VulkanImage? Image { get; private set; }

    public IDXGISurface Surface => _texture.Surface;

    /// <summary>
    /// Writes the engine's frame; the flush sends the copy to the GPU before the renderer may
    /// sample the image.
    /// </summary>
    public void Transfer(MediaEnginePlayer player)
    {
        lock (_sync)
        {
            _texture.KeyedMutex?.AcquireSync(0, Timeout.Infinite);
            player.TransferFrame(Surface, new PixelSize(Image!.Width, Image.Height));
            _texture.KeyedMutex?.ReleaseSync(0);
            _device.Device.ImmediateContext.Flush();
        }
    }

    /// <summary>
    /// Gives the renderer the last finished frame and keeps the producer off it until disposed.
    /// </summary>
    public IDisposable SwapBuffers()
    {
        Monitor.Enter(_sync);
        return new Turn(_sync);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (Image is { } image)
            {
                _api.vkDestroyImage(image.Image!.Value);
                _api.vkFreeMemory(image.Memory!.Value);
            }
            Image = null;
            _texture.Dispose();
        }
    }

    private class Turn(object _sync) : IDisposable
    {
        public void Dispose() => Monitor.Exit(_sync);
    }
}
