/*
 * These tests drive MediaEnginePlayer over files in the output folder's media directory. Raised is
 * the main tool: it subscribes before running an action and blocks until the player reports the
 * wanted event. Loaded uses it to wait for CanPlay before a test starts. Together they cover the
 * source kinds, transport and seeking, settings that read back, statistics, sound-only media and
 * error messages.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Platform.Storage;
using Vortice.MediaFoundation;
using Xunit;

public class PlayerTests
{
    private static string Media(string name) => Path.Combine(AppContext.BaseDirectory, "media", name);

    // TextureDevice adds the Direct3D device to this manager; it needs Windows.
    private static MediaEnginePlayer NewPlayer() => new(MediaFactory.MFCreateDXGIDeviceManager());

    private static MediaEnginePlayer Loaded(string name)
    {
        var player = NewPlayer();
        Raised(player, MediaEngineEvent.CanPlay, () => player.SetSource(new UriSource(new Uri(Media(name)))));
        return player;
    }

    /// <summary>
    /// Runs the action and waits for the engine to raise the event through the player.
    /// </summary>
    private static MediaEngineEventArgs Raised(MediaEnginePlayer player, MediaEngineEvent e, Action action)
    {
        var raised = new TaskCompletionSource<MediaEngineEventArgs>();
        // TrySetResult tolerates the same event arriving more than once.
        EventHandler<MediaEngineEventArgs> handler = (_, args) =>
        {
            if (args.EventType == e)
                raised.TrySetResult(args);
        };
        // Subscribing before the action means an event raised during the action itself is not
        // missed.
        player.MediaEventRaised += handler;
        action();
        // Five seconds bound the wait, and a timeout fails the test by naming the event.
        Assert.True(raised.Task.Wait(5000), $"{e} was not raised");
        player.MediaEventRaised -= handler;
        return raised.Task.Result;
    }

    [Fact]
    public void EachSourceKindLoads()
    {
        var path = Media("video.mp4");
        // The file as Avalonia's storage provider hands one to a caller.
        var file = (IStorageFile)Activator.CreateInstance(typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(path))!;
        var stream = File.OpenRead(path);
        MediaSource[] sources =
        [
            new UriSource(new Uri(path)),
            new StorageFileSource(file, FileAccessPriority.Buffered),
            new StorageFileSource(file, FileAccessPriority.Direct),
            new StreamSource(stream),
        ];
        foreach (var source in sources)
        {
            using var player = NewPlayer();
            // Each source gets a fresh player, and the 2-second duration shows that the media
            // really loaded.
            Raised(player, MediaEngineEvent.CanPlay, () => player.SetSource(source));
            Assert.Equal(TimeSpan.FromSeconds(2), player.Duration);
        }
        // Disposing the player shuts the engine down once and releases the byte stream.
        Assert.False(stream.CanRead);
    }

    [Fact]
    public void PlaysPausesStopsSeeksLoopsAndSteps()
    {
        using var player = Loaded("video.mp4");
        player.Play();
        Thread.Sleep(300);
        Raised(player, MediaEngineEvent.Pause, player.Pause);
        var held = player.CurrentTime;
        // About 300 ms of playback should land between 0.2 and 1 s. The position must then hold
        // while paused.
        Assert.InRange(held, 0.2, 1);
        Thread.Sleep(200);
        Assert.Equal(held, player.CurrentTime);

        player.Stop();
        Assert.Equal(0, player.CurrentTime);
        Raised(player, MediaEngineEvent.FrameStepCompleted, player.StepFrame);
        // The test expects one step to move one frame of a 30 fps video, 1/30 ≈ 0.033333 s,
        // compared to six decimals.
        Assert.Equal(1 / 30.0, player.CurrentTime, 6);

        Raised(player, MediaEngineEvent.Seeked, () => player.CurrentTime = 1.8);
        // Playing from 1.8 s runs to the end, where the position is expected to rest at exactly 2
        // s.
        Raised(player, MediaEngineEvent.Ended, player.Play);
        Assert.Equal(2, player.CurrentTime);

        player.IsLooping = true;
        Raised(player, MediaEngineEvent.Seeked, () => player.CurrentTime = 1.8);
        player.Play();
        // With looping on, playback past 2 s should wrap, so the position falling below 1 s within
        // five seconds shows a restart.
        Assert.True(SpinWait.SpinUntil(() => player.CurrentTime < 1, 5000));
    }

    [Fact]
    public void SettingsReadBackFromTheEngine()
    {
        using var player = Loaded("video.mp4");
        Assert.Equal(1, player.Volume);
        // Each setter waits for its change event before the values are read back below.
        Raised(player, MediaEngineEvent.VolumeChange, () => player.Volume = 0.25);
        Raised(player, MediaEngineEvent.VolumeChange, () => player.IsMuted = true);
        Raised(player, MediaEngineEvent.RateChange, () => player.PlaybackRate = 2);
        Assert.Equal(0.25, player.Volume);
        Assert.True(player.IsMuted);
        Assert.Equal(2, player.PlaybackRate);
    }

    [Fact]
    public void ReportsStateFramesAndStatistics()
    {
        var path = Media("video.mp4");
        using var player = Loaded("video.mp4");
        Assert.Equal(TimeSpan.FromSeconds(2), player.Duration);
        Assert.Equal(new Avalonia.PixelSize(64, 48), player.VideoSize);
        Assert.True(player.HasVideo);
        Assert.True(player.CanSeek);
        // A local file is expected to be fully buffered, so the ratio is 1.
        Assert.Equal(1, player.BufferedRatio);

        // One frame is ready once; the stand-in counts the transfer without a surface to write.
        Assert.True(player.HasVideoFrame);
        Assert.False(player.HasVideoFrame);
        // A null target and the video's own size are passed, and the single call should count as
        // exactly one displayed picture.
        player.TransferFrame(null!, player.VideoSize);
        player.Play();
        Thread.Sleep(300);
        Raised(player, MediaEngineEvent.TimeUpdate, () => { });
        var statistics = player.Statistics!;
        Assert.Equal(new FileInfo(path).Length, statistics.ReadBytes);
        Assert.Equal(1, statistics.DisplayedPictures);
        // After 300 ms of playback with no further transfers, some pictures are expected to be
        // reported lost.
        Assert.True(statistics.LostPictures > 0);

        player.Dispose();
        Assert.Null(player.Statistics);
        // Once disposed, the setters throw instead of being ignored.
        Assert.Throws<NullReferenceException>(() => player.Volume = 1);
        Assert.Throws<NullReferenceException>(() => player.CurrentTime = 1);
    }

    [Fact]
    public void SoundOnlyHasNoVideoOrStatistics()
    {
        using var player = Loaded("sound.mp3");
        Raised(player, MediaEngineEvent.TimeUpdate, player.Play);
        Assert.False(player.HasVideo);
        Assert.False(player.HasVideoFrame);
        Assert.Null(player.Statistics);
    }

    [Theory]
    [InlineData("missing.mp4", "Source uri was not found")]
    [InlineData("notmedia.mp4", "Unsupported source format")]
    [InlineData("ftp://localhost/video.mp4", "The source uri provided is invalid")]
    public void ErrorsCarryTheirMessage(string source, string message)
    {
        using var player = NewPlayer();
        // A value that contains a colon is taken as a full URI. Anything else is a file name in
        // the media folder.
        var uri = new Uri(source.Contains(':') ? source : Media(source));
        var error = Raised(player, MediaEngineEvent.Error, () => player.SetSource(new UriSource(uri)));
        Assert.Equal(message, ((MediaEngineErrorEventArgs)error).Message);
    }
}
