/*
 * Two kinds of test live here. The first attaches a MediaVisualHandler to a headless 32×32 window,
 * sends it the command messages VideoView would send and reads the centre pixel of captured frames
 * after each step. The second exercises ResourcePool through a subclass that records every
 * resource it is asked to free, so reuse and release can be checked by identity.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(HandlerTests))]

public class HandlerTests
{
    // Colours that read the same in BGRA and in the capture's RGBA; a transparent draw shows the
    // window's white.
    private const uint Magenta = 0xFFFF00FF, Green = 0xFF00FF00, White = 0xFFFFFFFF;

    /// <summary>
    /// Headless drawing is turned off so Skia really renders and CaptureRenderedFrame returns
    /// actual pixels to compare.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [AvaloniaFact]
    public void DrawsSoftwareFramesThroughTheCommands()
    {
        var window = new Window { Width = 32, Height = 32 };
        window.Show();
        // Attached as VideoView attaches it; VideoView itself needs Direct3D for its player.
        var compositor = ElementComposition.GetElementVisual(window)!.Compositor;
        var handler = new MediaVisualHandler(compositor);
        var initialized = false;
        handler.Initialized += (_, _) => initialized = true;
        var visual = compositor.CreateCustomVisual(handler);
        visual.Size = new Vector(32, 32);
        ElementComposition.SetElementChildVisual(window, visual);
        // Capturing a frame makes the compositor run, which is what raises Initialized and settles
        // RenderMode before the asserts.
        window.CaptureRenderedFrame();
        Assert.True(initialized);
        Assert.Equal(TextureImportMode.Software, handler.RenderMode);

        // Frames are filled by hand: the engine's copy into them needs Direct3D.
        using var pool = new SoftwareFrameFactory(new PixelSize(4, 4), null!);
        var entry = pool.Rent(new PixelSize(4, 4));
        Fill(entry.Target!.Image, Magenta);
        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Start));
        // An Update that carries an entry is what puts the entry's bitmap on screen after Start.
        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Update, entry));
        Assert.Equal(Magenta, Pixel(window));

        Fill(entry.Target.Image, Green);
        // Only the entry's contents change here, with no further message, so the new colour shows
        // that a commit alone redraws the frame.
        entry.Commit();
        Assert.Equal(Green, Pixel(window));

        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Pause));
        // While paused, an Update with no entry and a Step are both expected to leave the last
        // frame showing.
        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Update));
        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Step));
        Assert.Equal(Green, Pixel(window));

        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Clear));
        Assert.Equal(White, Pixel(window));
        // Clear returns the entry to its pool as well as blanking the window, which is why its
        // Target becomes null.
        Assert.Null(entry.Target);

        var next = pool.Rent(new PixelSize(4, 4));
        Fill(next.Target!.Image, Magenta);
        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Resume));
        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Update, next));
        Assert.Equal(Magenta, Pixel(window));

        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Dispose));
        visual.SendHandlerMessage(new DrawPayload(HandlerCommand.Step));
        Assert.Equal(White, Pixel(window));
        Assert.Null(next.Target);
    }

    [Fact]
    public void PoolReusesEqualKeysFreesOthersAndReportsCommits()
    {
        var pool = new Pool();
        var first = pool.Rent(1);
        var resource = first.Target;
        first.Dispose();
        // A second Dispose of the same entry must be harmless.
        first.Dispose();
        Assert.Null(first.Target);
        var again = pool.Rent(1);
        Assert.Same(resource, again.Target);
        Assert.Empty(pool.Freed);

        again.Dispose();
        // Key 2 does not match the idle key-1 resource, so the pool frees that one and creates
        // another.
        var other = pool.Rent(2);
        Assert.NotSame(resource, other.Target);
        Assert.Equal([resource!], pool.Freed);

        // Release is expected to report true exactly once for each Commit.
        Assert.False(other.Release());
        other.Commit();
        Assert.True(other.Release());
        Assert.False(other.Release());

        // Once the pool is gone, an entry handed back frees its own resource.
        pool.Dispose();
        var last = other.Target;
        other.Dispose();
        Assert.Equal([resource!, last!], pool.Freed);
    }

    private static unsafe void Fill(WriteableBitmap bitmap, uint color)
    {
        using var buffer = bitmap.Lock();
        for (var y = 0; y < buffer.Size.Height; y++)
            new System.Span<uint>((byte*)buffer.Address + y * buffer.RowBytes, buffer.Size.Width).Fill(color);
    }

    private static uint Pixel(Window window)
    {
        // The first frame delivers the messages; the handler draws in the next.
        window.CaptureRenderedFrame();
        using var buffer = window.CaptureRenderedFrame()!.Lock();
        // Row 16 and pixel 16 at 4 bytes each give the centre of the 32×32 window.
        return (uint)Marshal.ReadInt32(buffer.Address + 16 * buffer.RowBytes + 16 * 4);
    }

    private class Pool : ResourcePool<object, int>
    {
        public List<object> Freed { get; } = [];

        /// <summary>
        /// The key is ignored, because the tests only compare resources by identity.
        /// </summary>
        protected override object CreateResource(int key) => new();

        protected override void DisposeResource(object target) => Freed.Add(target);
    }
}
