using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;

/// <summary>
/// Consumer is read only for Update commands. Every other command ignores it.
/// </summary>
internal record struct DrawPayload(HandlerCommand HandlerCommand, object? Consumer = null);

/// <summary>
/// PixelSize reports the constructor's size. The pool creates each resource from the dimensions
/// passed to CreateResource.
/// </summary>
internal class SharedTextureFactory(PixelSize _pixelSize, TextureDevice _device) : ResourcePool<SharedTextureResource, PixelSize>
{
    public PixelSize PixelSize => _pixelSize;

    protected override SharedTextureResource CreateResource(PixelSize dimensions) => new(_device, dimensions);

    protected override void DisposeResource(SharedTextureResource target) => target?.Dispose();
}

internal class SnapshotBitmap : Avalonia.Media.Imaging.Bitmap
{
    public SnapshotBitmap(IBitmapImpl impl) : base(impl)
    {
    }
}
