// Stand-in for Media Foundation's media engine (Windows' own, not rebuilt), shaped as the
// Vortice.MediaFoundation bindings expose it. It decodes nothing: loading reads the duration and
// the video size from the source's bytes through TagLib, a clock plays the timeline, and the
// engine's events are raised on a thread of its own, in order, as the real engine does.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.MediaFoundation;

/// <summary>
/// Every member stands on this class; IMFMediaEngineEx is the same engine under the wider name.
/// </summary>
public class IMFMediaEngine : IDisposable
{
    // TagLib reads no frame rate, so video frames fall due at this fixed rate.
    private const double FrameRate = 30;
    private static readonly HttpClient Http = new();
    private readonly object _sync = new();
    private readonly BlockingCollection<(MediaEngineEvent, nuint, int)> _events = new();
    private readonly Stopwatch _watch = new();
    private readonly Timer _clock;
    private string? _url;
    // Each load counts up, so a load that a newer source or Shutdown replaced is dropped.
    private int _load;
    private bool _loading, _loaded, _hasVideo, _playing, _muted, _loop, _autoPlay, _shutdown;
    private double _anchor, _duration, _volume = 1, _rate = 1;
    private long _bytes, _lastFrame = -1, _dueFrame;
    private uint _rendered, _due;
    private SizeI _size;

    internal IMFMediaEngine(Action<MediaEngineEvent, nuint, int> callback)
    {
        new Thread(() =>
        {
            foreach (var (e, param1, param2) in _events.GetConsumingEnumerable())
                callback(e, param1, param2);
        }) { IsBackground = true, Name = "Media engine events" }.Start();
        _clock = new Timer(_ => Tick(), null, 100, 100);
    }

    public T QueryInterface<T>() where T : IMFMediaEngine => (T)this;

    public bool AutoPlay
    {
        get { lock (_sync) return _autoPlay; }
        set { lock (_sync) _autoPlay = value; }
    }

    /// <summary>
    /// The clock runs only while playing a loaded source; _anchor is where it last stood still.
    /// </summary>
    private double Position => _playing && _loaded ? Math.Min(_anchor + _watch.Elapsed.TotalSeconds * _rate, _duration) : _anchor;

    public double CurrentTime
    {
        get { lock (_sync) return Position; }
        set
        {
            lock (_sync)
            {
                Raise(MediaEngineEvent.Seeking);
                Anchor(Math.Clamp(value, 0, _duration));
                _dueFrame = _lastFrame = Frame(_anchor) - 1;
                Raise(MediaEngineEvent.TimeUpdate);
                Raise(MediaEngineEvent.Seeked);
            }
        }
    }

    public double Duration { get { lock (_sync) return _duration; } }

    public double Volume
    {
        get { lock (_sync) return _volume; }
        set { lock (_sync) { _volume = value; Raise(MediaEngineEvent.VolumeChange); } }
    }

    public bool Muted
    {
        get { lock (_sync) return _muted; }
        set { lock (_sync) { _muted = value; Raise(MediaEngineEvent.VolumeChange); } }
    }

    public double PlaybackRate
    {
        get { lock (_sync) return _rate; }
        set { lock (_sync) { Anchor(Position); _rate = value; Raise(MediaEngineEvent.RateChange); } }
    }

    public bool Loop
    {
        get { lock (_sync) return _loop; }
        set { lock (_sync) _loop = value; }
    }

    public SizeI NativeVideoSize { get { lock (_sync) return _size; } }

    // The whole source is read on load, so all of it is buffered and seekable.
    public IMFMediaTimeRange Seekable => Buffered;

    public IMFMediaTimeRange Buffered { get { lock (_sync) return _loaded ? new((0, _duration)) : new(); } }

    public bool HasVideo() { lock (_sync) return _loaded && _hasVideo; }

    public void SetSource(string url) { lock (_sync) _url = url; }

    public void Load()
    {
        string? url;
        lock (_sync) url = _url;
        if (url is not null)
            StartLoad(url, null);
    }

    public void SetSourceFromByteStream(MFByteStream byteStream, string url) => StartLoad(url, byteStream.Stream);

    public void Play()
    {
        lock (_sync)
        {
            if (_playing)
                return;
            // Playing from the end starts over, as after Ended.
            Anchor(_loaded && _anchor >= _duration ? 0 : _anchor);
            _playing = true;
            Raise(MediaEngineEvent.Play);
            if (_loaded)
                Raise(MediaEngineEvent.Playing);
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (!_playing)
                return;
            Anchor(Position);
            _playing = false;
            Raise(MediaEngineEvent.TimeUpdate);
            Raise(MediaEngineEvent.Pause);
        }
    }

    /// <summary>
    /// Pauses and moves one frame interval forward or back.
    /// </summary>
    public void FrameStep(bool forward)
    {
        lock (_sync)
        {
            if (!_loaded)
                return;
            Anchor(Math.Clamp((Frame(Position) + (forward ? 1 : -1)) / FrameRate, 0, _duration));
            _playing = false;
            Raise(MediaEngineEvent.TimeUpdate);
            Raise(MediaEngineEvent.FrameStepCompleted);
        }
    }

    /// <summary>
    /// Ok once for each frame interval that the clock has entered; False while it stays in the
    /// one last answered.
    /// </summary>
    public Result OnVideoStreamTick_(out long pts)
    {
        lock (_sync)
        {
            pts = (long)(Position * 10_000_000);
            var frame = Frame(Position);
            if (!_loaded || !_hasVideo || frame == _lastFrame)
                return Result.False;
            _lastFrame = frame;
            return Result.Ok;
        }
    }

    /// <summary>
    /// Writes no pixel: it counts the frame as rendered.
    /// </summary>
    public void TransferVideoFrame(IDXGISurface surface, Rect? source, RectI destination, Color? border)
    {
        lock (_sync)
            _rendered++;
    }

    public Variant GetStatistics(MediaEngineStatistic statistic)
    {
        lock (_sync)
        {
            CountDue();
            var shown = Math.Min(_rendered, _due);
            return new(statistic switch
            {
                MediaEngineStatistic.BytesDownloaded => (object)(ulong)_bytes,
                MediaEngineStatistic.FramesRendered => _rendered,
                MediaEngineStatistic.FramesDropped => _due - shown,
                MediaEngineStatistic.FramesPerSecond => _due == 0 ? 0f : (float)(FrameRate * shown / _due),
                _ => throw new ArgumentOutOfRangeException(nameof(statistic)),
            });
        }
    }

    // As on Windows, a second Shutdown fails with MF_E_SHUTDOWN; releasing the engine does not.
    public void Shutdown()
    {
        lock (_sync)
        {
            if (_shutdown)
                throw new SharpGenException(new Result(unchecked((int)0xC00D3E85)));
            Close();
        }
    }

    public void Dispose()
    {
        lock (_sync)
            if (!_shutdown)
                Close();
    }

    private void Close()
    {
        if (_loading)
            Raise(MediaEngineEvent.Error, (nuint)MediaEngineErr.Aborted);
        _shutdown = true;
        _clock.Dispose();
        _events.CompleteAdding();
    }

    // The small margin keeps a position set to a frame's start, such as k / 30, in that frame.
    private static long Frame(double seconds) => (long)Math.Floor(seconds * FrameRate + 1e-9);

    private void Anchor(double position)
    {
        _anchor = position;
        _watch.Restart();
    }

    // Frames that the clock has passed count as due, transferred or not.
    private void CountDue()
    {
        var frame = Frame(Position);
        if (_hasVideo && frame > _dueFrame)
        {
            _due += (uint)(frame - _dueFrame);
            _dueFrame = frame;
        }
    }

    private void Raise(MediaEngineEvent e, nuint param1 = 0, int param2 = 0)
    {
        if (!_shutdown)
            _events.Add((e, param1, param2));
    }

    private void Tick()
    {
        lock (_sync)
        {
            if (!_playing || !_loaded || _shutdown)
                return;
            CountDue();
            if (Position >= _duration && _loop)
            {
                Anchor(0);
                _dueFrame = _lastFrame = -1;
            }
            else if (Position >= _duration)
            {
                Anchor(_duration);
                _playing = false;
            }
            // TimeUpdate comes first, so that the position is current when Ended is handled.
            Raise(MediaEngineEvent.TimeUpdate);
            if (!_playing)
            {
                Raise(MediaEngineEvent.Pause);
                Raise(MediaEngineEvent.Ended);
            }
        }
    }

    private void StartLoad(string url, Stream? stream)
    {
        int load;
        lock (_sync)
        {
            load = ++_load;
            _loading = true;
            _loaded = false;
            _lastFrame = _dueFrame = -1;
            _rendered = _due = 0;
            Anchor(0);
        }

        Task.Run(async () =>
        {
            TagLib.Properties? properties = null;
            long bytes = 0;
            uint error = 0;
            try
            {
                (properties, bytes) = await Read(url, stream);
            }
            catch (Exception ex)
            {
                error = ex switch
                {
                    FileNotFoundException or DirectoryNotFoundException => 0xC00D001A,
                    HttpRequestException => 0xC00D0035,
                    UriFormatException => 0xC00D36C3,
                    _ => 0xC00D36C4,
                };
            }

            lock (_sync)
            {
                if (load != _load || _shutdown)
                    return;
                _loading = false;
                if (properties is null)
                {
                    Raise(MediaEngineEvent.Error, (nuint)MediaEngineErr.SrcNotSupported, (int)error);
                    return;
                }
                _loaded = true;
                _bytes = bytes;
                _duration = properties.Duration.TotalSeconds;
                _hasVideo = properties.MediaTypes.HasFlag(TagLib.MediaTypes.Video);
                _size = new SizeI(properties.VideoWidth, properties.VideoHeight);
                Anchor(0);
                foreach (var e in new[] { MediaEngineEvent.DurationChange, MediaEngineEvent.LoadedMetadata, MediaEngineEvent.Progress, MediaEngineEvent.LoadedData, MediaEngineEvent.CanPlay })
                    Raise(e);
                if (_playing)
                    Raise(MediaEngineEvent.Playing);
                else if (_autoPlay)
                    Play();
            }
        });
    }

    /// <summary>
    /// Opens a path, a file URI or an http(s) address, or takes the byte stream, and reads its
    /// properties, the format named by the extension or else sniffed from the first bytes.
    /// </summary>
    private static async Task<(TagLib.Properties, long)> Read(string url, Stream? stream)
    {
        var uri = Uri.TryCreate(url, UriKind.Absolute, out var absolute) ? absolute : null;
        using var opened = stream is not null ? null : uri?.Scheme switch
        {
            null or "file" => (Stream)File.OpenRead(uri?.LocalPath ?? url),
            "http" or "https" => new MemoryStream(await Http.GetByteArrayAsync(uri)),
            _ => throw new UriFormatException(url),
        };
        var source = opened ?? stream!;
        if (!source.CanSeek)
        {
            var copy = new MemoryStream();
            await source.CopyToAsync(copy);
            source = copy;
        }
        source.Position = 0;
        var extension = Path.GetExtension(uri?.AbsolutePath ?? url).TrimStart('.').ToLowerInvariant();
        var format = extension.Length > 0 ? extension : Sniff(source);
        using var file = TagLib.File.Create(new Abstraction(url, source), "taglib/" + format, TagLib.ReadStyle.Average);
        return (file.Properties, source.Length);
    }

    private static string Sniff(Stream source)
    {
        var head = new byte[12];
        source.ReadAtLeast(head, head.Length, false);
        source.Position = 0;
        var text = Encoding.Latin1.GetString(head);
        return text[4..8] == "ftyp" ? "mp4"
            : text.StartsWith("RIFF") ? (text[8..12] == "AVI " ? "avi" : "wav")
            : text.StartsWith("ID3") || head[0] == 0xFF ? "mp3"
            : text.StartsWith("OggS") ? "ogg"
            : text.StartsWith("\u001A\u0045\u00DF\u00A3") ? "mkv"
            : "";
    }

    // Lets TagLib read the stream without closing it: the engine or the byte stream owns it.
    private class Abstraction(string name, Stream stream) : TagLib.File.IFileAbstraction
    {
        public string Name => name;

        public Stream ReadStream => stream;

        public Stream WriteStream => stream;

        public void CloseStream(Stream stream) { }
    }
}

public class IMFMediaEngineEx : IMFMediaEngine
{
    internal IMFMediaEngineEx(Action<MediaEngineEvent, nuint, int> callback) : base(callback) { }
}
