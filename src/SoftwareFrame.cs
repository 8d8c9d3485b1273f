using System;

using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Vortice.Direct3D11;
using Vortice.DXGI;

/// <summary>
/// The frame of TextureImportMode.Software: Image is the bitmap the handler draws. The engine
/// writes a GPU texture, which is copied through a CPU-readable staging texture into Image. The
/// textures are made on the first Transfer, so a frame that is filled otherwise needs no device.
/// </summary>
internal class SoftwareFrame(TextureDevice _device, PixelSize _size) : IDisposable
{
    private ID3D11Texture2D? _texture;
    private ID3D11Texture2D? _staging;

    public WriteableBitmap Image { get; } = new(_size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);

    public unsafe void Transfer(MediaEnginePlayer player)
    {
        _texture ??= _device.CreateTexture(_size, BindFlags.RenderTarget);
        _staging ??= _device.CreateTexture(_size, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);
        using (var surface = _texture.QueryInterface<IDXGISurface>())
            player.TransferFrame(surface, _size);

        var context = _device.Device.ImmediateContext;
        context.CopyResource(_staging, _texture);
        var mapped = context.Map(_staging, 0, MapMode.Read);
        try
        {
            using var buffer = Image.Lock();
            for (var y = 0; y < _size.Height; y++)
                Buffer.MemoryCopy((byte*)mapped.DataPointer + y * mapped.RowPitch, (byte*)buffer.Address + y * buffer.RowBytes, buffer.RowBytes, _size.Width * 4);
        }
        finally
        {
            context.Unmap(_staging, 0);
        }
    }

    public void Dispose()
    {
        _texture?.Dispose();
        _staging?.Dispose();
        Image.Dispose();
    }
}
