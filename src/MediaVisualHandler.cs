/*
 * Renders video frames into an Avalonia composition visual. DrawPayload messages set the play
 * state and swap in the newest pooled frame, and while running, each animation frame invalidates
 * the visual and registers for the next one. The first OnRender only picks how frames are imported
 * (D3D11 shared handle, Vulkan opaque handle or software) and raises Initialized, drawing nothing.
 * Later renders draw the current payload in that mode and hand the pool entry back with Release. A
 * private lock serialises rendering and disposal.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.Vulkan;

using SkiaSharp;

using System;
using System.Linq;

using Bitmap = Avalonia.Media.Imaging.Bitmap;

internal class MediaVisualHandler : CompositionCustomVisualHandler
{
    private readonly Compositor _compositor;
    private bool _running;
    private bool _stopping;
    /// <summary>
    /// Guards OnRender and Dispose, so a frame is never drawn while its resources are being
    /// released.
    /// </summary>
    private readonly object _lock;
    private bool _disposed = false;
    private IExternalObjectsRenderInterfaceContextFeature? _externalObjects;
    /// <summary>
    /// Latest pooled frame entry from an Update message. Its pool type must match RenderMode,
    /// otherwise OnRender draws nothing for it.
    /// </summary>
    private object? _payload;
    /// <summary>
    /// Adds up composition time between rendered frames, and Dispose resets it and _lastUpdate to
    /// zero.
    /// </summary>
    private TimeSpan _updateElapsed;
    private TimeSpan _lastUpdate;
    private bool _modeDetected;
    private TextureImportMode _mode;
    /// <summary>
    /// Cached bitmap of the last imported D3D11 frame, with _srcImage as its snapshot source. Both
    /// are disposed together once the pool entry is released.
    /// </summary>
    private Bitmap? _bitmap;
    private IBitmapImpl? _srcImage;

    public MediaVisualHandler(Compositor compositor)
    {
        _compositor = compositor;
        _lock = new object();
    }

    public TextureImportMode RenderMode
    {
        get => _mode;
        private set => _mode = value;
    }

    public event EventHandler? Initialized;

    /// <summary>
    /// Ignores anything but DrawPayload. Update with a null consumer is dropped, and every other
    /// command returns from inside the switch, so only a real Update reaches the swap below.
    /// </summary>
    public override void OnMessage(object message)
    {
        if (!(message is DrawPayload m))
            return;

        switch (m.HandlerCommand)
        {
            case HandlerCommand.Update:
                if (m.Consumer is null)
                    return;
                break;
            case HandlerCommand.Start:
                // Resets the time base so the first elapsed delta is measured from the start
                // rather than from an earlier frame.
                _lastUpdate = CompositionNow;
                _running = true;
                _stopping = false;
                RegisterForNextAnimationFrameUpdate();
                return;

            case HandlerCommand.Clear:
                _running = false;
                // _stopping makes OnRender paint transparent and drop the cached bitmap until
                // Start or Resume clears it.
                _stopping = true;
                (_payload as IDisposable)?.Dispose();
                _payload = null;
                Invalidate();
                return;

            case HandlerCommand.Pause:
                // Stops the animation-frame loop, while the single Invalidate still draws the
                // current payload once.
                _running = false;
                Invalidate();
                return;

            case HandlerCommand.Step:
                Invalidate();
                return;

            case HandlerCommand.Resume:
                _running = true;
                _stopping = false;
                Invalidate();
                RegisterForNextAnimationFrameUpdate();
                return;
            case HandlerCommand.Dispose:
                _running = false;
                Dispose();
                return;
            default:
                return;
        }

        (_payload as IDisposable)?.Dispose();
        _payload = m.Consumer;
    }

    /// <summary>
    /// Runs as a loop: each call invalidates and re-registers until Pause, Clear or Dispose clears
    /// _running.
    /// </summary>
    public override void OnAnimationFrameUpdate()
    {
        if (!_running || _disposed)
            return;

        Invalidate();
        RegisterForNextAnimationFrameUpdate();
    }

    public override void OnRender(ImmediateDrawingContext drawingContext)
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            // Detection order: D3D11 shared handles win if the GPU interop lists them. Otherwise
            // Vulkan is chosen only when the Skia lease exposes a Vulkan context and the interop
            // lists opaque NT handles. If neither holds, the mode stays Software.
            if(!_modeDetected && RenderMode == default)
            {
                // .Result blocks the render thread until the feature query completes.
                _externalObjects = _compositor.TryGetRenderInterfaceFeature(typeof(IExternalObjectsRenderInterfaceContextFeature)).Result as IExternalObjectsRenderInterfaceContextFeature;

                var supported = _compositor.TryGetCompositionGpuInterop().Result?.SupportedImageHandleTypes;
                if (supported is not null && supported.Contains(KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureGlobalSharedHandle))
                {
                    RenderMode = TextureImportMode.D3D11SharedHandle;
                }
                else
                {
                    var sk = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>();
                    if (sk != null)
                    {
                        using var skLease = sk.Lease();
                        using var lease = skLease.TryLeasePlatformGraphicsApi();

                        if (lease?.Context is IVulkanPlatformGraphicsContext vulkanContext &&           // check for valid context
                            supported is not null &&                                                    // check for support from server
                            supported.Contains(KnownPlatformGraphicsExternalImageHandleTypes.VulkanOpaqueNtHandle))
                        {
                            RenderMode = TextureImportMode.VulkanOpaqueHandle;
                            // Stores the device context globally so the Vulkan branch can later
                            // fill in the queue index and lock the device.
                            VulkanContextHolder.Instance = new(vulkanContext);
                        }
                    }
                }
                // Raised on the render thread with the lock held and RenderMode already final, and
                // this render then returns without drawing.
                Initialized?.Invoke(this, EventArgs.Empty);
                _modeDetected = true;
                return;
            }    

            var rc = GetRenderBounds().Size;
            var target = new Rect(rc);

            // With no payload, or after Clear, a transparent rectangle is painted over the bounds
            // and the cached bitmap is freed.
            if (_payload is null || _stopping)
            {
                drawingContext.DrawRectangle((IImmutableBrush)Brushes.Transparent, null, target);
                _bitmap?.Dispose();
                _bitmap = null;
                return;
            }

            try
            {
                // Example: renders at 1.000 s and 1.016 s add 16 ms to _updateElapsed.
                _updateElapsed += CompositionNow - _lastUpdate;
                _lastUpdate = CompositionNow;

                switch (RenderMode)
                {
                    case TextureImportMode.Software:

                        {
                            // A payload from another pool type was not produced for this mode, so
                            // nothing is drawn.
                            if (_payload is not ResourcePool<SoftwareFrame, PixelSize>.PoolEntry source)
                                return;

                            var state = source.Target;
                            if (state?.Image is { } image)
                                drawingContext.DrawBitmap(image, new Rect(image.Size), target);

                            // A true result from Release requests another render.
                            if (source.Release())
                                Invalidate();
                            break;
                        }
                    case TextureImportMode.D3D11SharedHandle:
                        {
                            if (_payload is not ResourcePool<SharedTextureResource, PixelSize>.PoolEntry source)
                                return;

                            var state = source.Target;
                            // A cached bitmap means this entry was imported on an earlier render,
                            // so it is redrawn without another import.
                            if (state is not null && _bitmap is not null)
                            {
                                drawingContext.DrawBitmap(_bitmap, new Rect(_bitmap.Size), target);
                            }
                            else if (state is not null)
                            {
                                // Held so a producer cannot swap or dispose the texture during the
                                // import.
                                lock (state.SyncRoot)
                                {
                                    if (state.Texture is SharedTexture texture)
                                    {
                                        // Releases the keyed mutex with key 1 before importing,
                                        // then snapshots under the keyed mutex with keys 1 and 0.
                                        // The snapshot is kept in _srcImage and wrapped in a
                                        // SnapshotBitmap for reuse.
                                        texture.KeyedMutex?.ReleaseSync(1);
                                        using var srcImage = _externalObjects!.ImportImage(new PlatformHandle(texture.NtHandle, KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureGlobalSharedHandle), texture.Size);
                                        _srcImage = srcImage.SnapshotWithKeyedMutex(1, 0);

                                        _bitmap = new SnapshotBitmap(_srcImage);
                                        drawingContext.DrawBitmap(_bitmap, new Rect(_bitmap.Size), target);
                                    }

                                    // Disposing the resource frees its texture, so the producer
                                    // must call Recreate before writing the next frame.
                                    state.Dispose();
                                }
                            }

                            // Once the entry is released, the cached import is dropped so the next
                            // payload is imported fresh.
                            if (source.Release())
                            {
                                _bitmap?.Dispose();
                                _srcImage?.Dispose();

                                _bitmap = null;
                                _srcImage = null;
                                Invalidate();
                            }
                            break;
                        }
                    case TextureImportMode.VulkanOpaqueHandle:
                        {
                            if (_payload is not ResourcePool<VulkanFrame, PixelSize>.PoolEntry source)
                                return;

                            var state = source.Target;
                            if (_bitmap is not null)
                            {
                                drawingContext.DrawBitmap(_bitmap, new Rect(_bitmap.Size), target);
                            }
                            else if (state?.Image is { } image)
                            {
                                var sk = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>();
                                // Without a Skia lease nothing is drawn and the entry is not
                                // released on this render.
                                if (sk is null)                                     // already checked for support in the beginning
                                    return;

                                using var lease = sk.Lease();
                                {
                                    // Queue family comes from the context stored during detection,
                                    // and every other field comes from the frame.
                                    var imageInfo = new GRVkImageInfo()               // instance of vulkan image info
                                    {
                                        ImageTiling = (uint)image.ImageTiling,        // tilling of the image
                                        Format = (uint)image.Format,                  // format of the image
                                        ImageLayout = (uint)image.ImageLayout,        // layout of the image
                                        SampleCount = 1,                              // sample count of the image
                                        CurrentQueueFamily = VulkanContextHolder.Instance.Index,    // device queue index
                                        LevelCount = image.LevelCount,                // mipmap levels of the image
                                        Image = image.Image.Value,                    // instance of the image
                                        ImageUsageFlags = (uint)image.UsageFlags,     // usage of the image
                                        SharingMode = (uint)image.SharingMode,        // shared across multiple queues or not
                                        Alloc = new GRVkAlloc()                       // allocation handle of the image
                                        {
                                            Memory = image.Memory.Value,              // memory of the image
                                            Size = image.MemorySize,                  // size of the memory
                                        },

                                        // Protected status of the imported resource              
                                        Protected = false,
                                    };

                                    // lock the device 
                                    using var context = VulkanContextHolder.Instance.Lock();

                                    //instance of GrBackendTexture
                                    using var backendTexture = new GRBackendTexture(image.Width, image.Height, imageInfo);

                                    // instance of Image
                                    using var srcImage = SKImage.FromTexture(lease.GrContext, backendTexture, GRSurfaceOrigin.TopLeft, SKColorType.Bgra8888);
                                    // A null image means Skia could not wrap the texture, so
                                    // drawing is skipped but the entry is still released below.
                                    if (srcImage != null)
                                    {
                                        // The buffer lease is held while the image is drawn and
                                        // flushed, and is disposed at the end of this block.
                                        using var buff = source.Target!.SwapBuffers();

                                        // Draws straight onto the Skia canvas, scaled to the
                                        // render bounds, and flushes so the GPU work is submitted
                                        // while the device lock is still held.
                                        lease.SkCanvas.DrawImage(srcImage, new SKRect(0, 0, (float)rc.Width, (float)rc.Height));
                                        lease.SkCanvas.Flush();
                                    }
                                }
                            }

                            if (source.Release())
                            {
                                _bitmap?.Dispose();
                                _srcImage?.Dispose();

                                _bitmap = null;
                                _srcImage = null;

                                Invalidate();
                            }

                            break;
                        }
                }
            

            }
            catch (Exception)
            {
                // Any exception drops the rest of this render, and nothing further is drawn for
                // it.
                return;
            }
        }
    }

    /// <summary>
    /// Runs once under the lock: the first call disposes the payload and cached images and resets
    /// the timing, and later calls return at once. After it, OnRender and OnAnimationFrameUpdate do
    /// nothing.
    /// </summary>
    private void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;

            (_payload as IDisposable)?.Dispose();
            _payload = null;

            _bitmap?.Dispose();
            _srcImage?.Dispose();

            _bitmap = null;
            _srcImage = null;

            _disposed = true;

            _updateElapsed = TimeSpan.Zero;
            _lastUpdate = TimeSpan.Zero;

            _running = false;
        }
    }
}
