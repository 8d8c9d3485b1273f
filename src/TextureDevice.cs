using System;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Platform;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using static Vortice.Direct3D11.D3D11;
using static Vortice.MediaFoundation.MediaFactory;

/// <summary>
/// The Direct3D 11 device that the media engine decodes on and that makes the textures frames are
/// written into. It is multithread protected because the engine, the producer on the UI thread and
/// the handler on the render thread all reach its immediate context.
/// </summary>
internal class TextureDevice : IDisposable
{
    public TextureDevice()
    {
        Device = D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0]);
        using (var multithread = Device.QueryInterface<ID3D11Multithread>())
            multithread.SetMultithreadProtected(true);
        Manager = MFCreateDXGIDeviceManager();
        Manager.ResetDevice(Device);
    }

    public ID3D11Device Device { get; }

    public IMFDXGIDeviceManager Manager { get; }

    /// <summary>
    /// A texture that the engine can write and that another device opens through its NT handle,
    /// guarded by a keyed mutex.
    /// </summary>
    public SharedTexture CreateSharedTexture(uint width, uint height) =>
        new(CreateTexture(new PixelSize((int)width, (int)height), BindFlags.RenderTarget | BindFlags.ShaderResource, options: ResourceOptionFlags.SharedNTHandle | ResourceOptionFlags.SharedKeyedMutex));

    public ID3D11Texture2D CreateTexture(PixelSize size, BindFlags bind, ResourceUsage usage = ResourceUsage.Default, CpuAccessFlags cpu = CpuAccessFlags.None, ResourceOptionFlags options = ResourceOptionFlags.None) =>
        Device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)size.Width, (uint)size.Height, 1, 1, bind, usage, cpu, 1, 0, options));

    public void Dispose()
    {
        Manager.Dispose();
        Device.Dispose();
    }
}

/// <summary>
/// One shared texture: the surface the engine writes, the keyed mutex that passes it between the
/// producer (key 0) and Avalonia's snapshot (key 1), and the NT handle the renderer imports.
/// </summary>
internal class SharedTexture : IDisposable
{
    public SharedTexture(ID3D11Texture2D texture)
    {
        Texture = texture;
        Surface = texture.QueryInterface<IDXGISurface>();
        KeyedMutex = texture.QueryInterface<IDXGIKeyedMutex>();
        using (var resource = texture.QueryInterface<IDXGIResource1>())
            NtHandle = resource.CreateSharedHandle(null, Vortice.DXGI.SharedResourceFlags.Read | Vortice.DXGI.SharedResourceFlags.Write, null);
        var description = texture.Description;
        Size = new PlatformGraphicsExternalImageProperties
        {
            Width = (int)description.Width,
            Height = (int)description.Height,
            Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
        };
    }

    public ID3D11Texture2D Texture { get; }

    public IDXGISurface Surface { get; }

    public IDXGIKeyedMutex? KeyedMutex { get; }

    public IntPtr NtHandle { get; }

    public PlatformGraphicsExternalImageProperties Size { get; }

    public void Dispose()
    {
        KeyedMutex?.Dispose();
        Surface.Dispose();
        Texture.Dispose();
        CloseHandle(NtHandle);
    }

    [DllImport("kernel32")]
    private static extern bool CloseHandle(IntPtr handle);
}
