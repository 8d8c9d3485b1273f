/*
 * Wraps one shared D3D texture at a fixed size, recreated on demand, and declares the pool that
 * builds Vulkan frames on a TextureDevice.
 */
using System;

using Avalonia;

/// <summary>
/// Holds no texture until Recreate is called. Producers and the renderer must hold SyncRoot while
/// they touch Texture.
/// </summary>
internal class SharedTextureResource : IDisposable
{
    private readonly TextureDevice _device;
    private readonly object _syncRoot;
    private readonly PixelSize _size;

    public SharedTextureResource(TextureDevice device, PixelSize size)
    {
        _device = device;
        _syncRoot = new object();
        _size = size;
    }

    public object SyncRoot => _syncRoot;

    public SharedTexture? Texture { get; private set; }

    public PixelSize Size => _size;

    /// <summary>
    /// Can be called repeatedly, and Texture stays null afterwards until Recreate.
    /// </summary>
    public void Dispose()
    {
        Texture?.Dispose();
        Texture = null;
    }

    /// <summary>
    /// Always frees the previous texture before creating a new one at Size. For example, 1920x1080
    /// is passed as unsigned width and height.
    /// </summary>
    public void Recreate()
    {
        Dispose();
        Texture = _device.CreateSharedTexture((uint)Size.Width, (uint)Size.Height);
    }
}

internal class VulkanTextureFactory(PixelSize _size, TextureDevice _device) : ResourcePool<VulkanFrame, PixelSize>
{
    public PixelSize Size => _size;

    protected override VulkanFrame CreateResource(PixelSize dimensions) => new(_device, dimensions);

    protected override void DisposeResource(VulkanFrame target) => target?.Dispose();
}
