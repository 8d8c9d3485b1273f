/*
 * Declares the message, command and mode types that drive the composition visual handler, plus two
 * resource pools keyed by PixelSize that build software frames or shared textures on one
 * TextureDevice.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;

internal record struct DrawPayload(HandlerCommand HandlerCommand, object? Consumer = null);

internal enum HandlerCommand
{
    Update,
    Start,
    Clear,
    Pause,
    Step,
    Resume,
    Dispose,
}

/// <summary>
/// Software, the default, is what the handler keeps when neither GPU import applies.
/// </summary>
internal enum TextureImportMode
{
    Software,
    D3D11SharedHandle,
    VulkanOpaqueHandle,
}

/// <summary>
/// Each pooled resource is built from the dimensions the pool passes in, while PixelSize only
/// reports the size given at construction.
/// </summary>
internal class SharedTextureFactory(PixelSize _pixelSize, TextureDevice _device) : ResourcePool<SharedTextureResource, PixelSize>
{
    public PixelSize PixelSize => _pixelSize;

    protected override SharedTextureResource CreateResource(PixelSize dimensions) => new(_device, dimensions);

    protected override void DisposeResource(SharedTextureResource target) => target?.Dispose();
}

internal class SoftwareFrameFactory(PixelSize _pixelSize, TextureDevice _device) : ResourcePool<SoftwareFrame, PixelSize>
{
    public PixelSize PixelSize => _pixelSize;

    protected override SoftwareFrame CreateResource(PixelSize dimensions) => new(_device, dimensions);

    protected override void DisposeResource(SoftwareFrame target) => target?.Dispose();
}

/// <summary>
/// Wraps an existing IBitmapImpl, such as an imported GPU snapshot, as a Bitmap that DrawBitmap
/// accepts.
/// </summary>
internal class SnapshotBitmap : Avalonia.Media.Imaging.Bitmap
{
    public SnapshotBitmap(IBitmapImpl impl) : base(impl)
    {
    }
}
