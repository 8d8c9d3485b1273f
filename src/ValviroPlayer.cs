/*
 * Drives a Media Foundation media engine that decodes on a DXGI device and outputs BGRA frames.
 * Engine events arrive in MediaEventCallback, which refreshes cached fields that the properties
 * read and then re-raises each event through MediaEventRaised. Setters write to the engine first
 * and then update the cache, and later engine events overwrite it. SetSource loads from a URI, a
 * file or a stream, TransferFrame copies the current frame onto a caller's DXGI surface, and
 * Dispose shuts the engine down.
 */
using System;
using System.Diagnostics;
using System.Net;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;
using static Vortice.MediaFoundation.MediaFactory;

internal class MediaEnginePlayer : IDisposable
{
    /// <summary>
    /// Created in the constructor and nulled by Dispose. The property setters dereference it
    /// directly, so they require an undisposed player.
    /// </summary>
    private IMFMediaEngine? _mediaEngine;
    private IMFMediaEngineEx? _mediaEngineEx;
    /// <summary>
    /// Byte stream behind the current stream or buffered file source. SetSource replaces it and
    /// Dispose disposes it.
    /// </summary>
    private MFByteStream? _byteStream;
    private bool _disposed = false;
    private double _volume;
    private MediaStatistics? _statistics;
    private double _duration;
    private bool _muted;
    private PixelSize _size;
    private bool _hasVideo;
    private bool _seekable;
    private bool _isBuffering;
    private double _playbackRate;
    private double _currentTime;
    private bool _looping;
    private double _bufferedRatio;

    /// <summary>
    /// Writing seeks the engine immediately. TimeUpdate, LoadedMetadata and FormatChange events
    /// later refresh the cached value from the engine.
    /// </summary>
    public double CurrentTime 
    {
        get => _currentTime;
        set
        {
            _mediaEngine!.CurrentTime = value;
            _currentTime = value;
        }
    }

    public double Volume 
    {
        get => _volume;
        set
        {
            _mediaEngine!.Volume = value;
            _volume = value;
        }
    }

    public double PlaybackRate
    {
        get => _playbackRate;
        set
        {
            _mediaEngine!.PlaybackRate = value;
            _playbackRate = value;
        }
    }

    public PixelSize VideoSize => _size;

    /// <summary>
    /// An infinite engine duration maps to null. Other values convert from seconds, so 90.5 becomes
    /// 1 min 30.5 s.
    /// </summary>
    public TimeSpan? Duration => _duration == double.PositiveInfinity ? null : TimeSpan.FromSeconds(_duration);

    /// <summary>
    /// True only when OnVideoStreamTick returns S_OK, meaning a new frame is ready to transfer.
    /// </summary>
    public bool HasVideoFrame => _mediaEngine!.OnVideoStreamTick_(out _) == SharpGen.Runtime.Result.Ok;

    public bool IsLooping 
    {
        get => _looping;
        set
        {
            _mediaEngine!.Loop = value;
            _looping = value;
        }
    }

    public bool IsMuted 
    {
        get => _muted;
        set
        {
            _mediaEngine!.Muted = value;
            _muted = value;
        }
    }

    /// <summary>
    /// Null after Dispose. Otherwise it holds the snapshot taken at the last TimeUpdate, which is
    /// null for audio-only media.
    /// </summary>
    public MediaStatistics? Statistics 
    { 
        get
        {
            if (!_disposed)
                return _statistics;

            return null;
        } 
    }

    public bool CanSeek => _seekable;

    public bool HasVideo => _hasVideo;

    public bool IsBuffering => _isBuffering;

    public double BufferedRatio => _bufferedRatio;

    public event EventHandler<MediaEngineEventArgs>? MediaEventRaised;

    public MediaEnginePlayer(IMFDXGIDeviceManager deviceManager)
    {
        using var factory = new IMFMediaEngineClassFactory();

        // Decoding runs on the device behind the DXGI manager, and frames come out as 8-bit BGRA.
        using var attributes = MFCreateAttributes(1);
        attributes.AudioCategory = Vortice.Multimedia.AudioStreamCategory.Media;
        attributes.VideoOutputFormat = Format.B8G8R8A8_UNorm;
        attributes.DxgiManager = deviceManager;


        _mediaEngine = factory.CreateInstance(
            MediaEngineCreateFlags.None, 
            attributes, 
            MediaEventCallback);
        _mediaEngineEx = _mediaEngine.QueryInterface<IMFMediaEngineEx>();
        // With AutoPlay off, loading a source never starts playback. Play must be called
        // explicitly.
        _mediaEngineEx.AutoPlay = false;
    }

    /// <summary>
    /// ul1 and ul2 are the event's two parameters. For Error they are read as the engine error code
    /// and an HRESULT.
    /// </summary>
    private void MediaEventCallback(MediaEngineEvent e, nuint ul1, int ul2)
    {
        MediaEngineEventArgs? eventArg = null;

        try
        {
            switch (e)
            {
                case MediaEngineEvent.Error:
                    var errCode = (MediaEngineErr)(int)ul1;
                    // Default message. Aborted and four SrcNotSupported HRESULTs replace it, and
                    // any other code or HRESULT keeps it.
                    string? error = $"Unknown error oocured: {errCode}";
                    switch (errCode)
                    {
                        case MediaEngineErr.Aborted:
                            error = "Media loading was aborted";
                            break;
                        case MediaEngineErr.SrcNotSupported:
                            switch ((uint)ul2)
                            {
                                case 0xC00D001A:
                                    error = "Source uri was not found";
                                    break;

                                case 0xC00D0035:
                                    error = "Source host could not be accessed";
                                    break;

                                case 0xC00D36C3:
                                    error = "The source uri provided is invalid";
                                    break;

                                case 0xC00D36C4:
                                    error = "Unsupported source format";
                                    break;
                            }
                            break;
                    }
                    eventArg = new MediaEngineErrorEventArgs(e, error);
                    break;
                case MediaEngineEvent.Progress:
                    // Progress refreshes only the buffered ratio, while buffering start and end
                    // also set or clear IsBuffering.
                    _bufferedRatio = ComputeBufferedRatio();
                    break;
                case MediaEngineEvent.LoadedMetadata:
                    // Metadata is the first point where duration, volume and video size are known.
                    // Size is refreshed only when a video stream exists, so audio-only media keep
                    // the previous size.
                    _currentTime = _mediaEngine!.CurrentTime;
                    _duration = _mediaEngine!.Duration;
                    _volume = _mediaEngine!.Volume;
                    _muted = _mediaEngine!.Muted;
                    _hasVideo = _mediaEngine!.HasVideo();
                    if(_hasVideo)
                        _size = new PixelSize(_mediaEngine!.NativeVideoSize.Width, _mediaEngine!.NativeVideoSize.Height);
                    break;
                case MediaEngineEvent.TimeUpdate:
                    _currentTime = _mediaEngine!.CurrentTime;
                    if (_hasVideo)
                    {
                        // Statistics are rebuilt on every time update for video and cleared for
                        // audio-only media.
                        _statistics = new MediaEngineStatistics(_mediaEngineEx!);
                    }
                    else
                        _statistics = null;
                    break;
                case MediaEngineEvent.RateChange:
                    _playbackRate = _mediaEngine!.PlaybackRate;
                    break;
                case MediaEngineEvent.DurationChange:
                    _duration = _mediaEngine!.Duration;
                    break;
                case MediaEngineEvent.VolumeChange:
                    _volume = _mediaEngine!.Volume;
                    _muted = _mediaEngine!.Muted;
                    break;
                case MediaEngineEvent.BufferingStarted:
                    _isBuffering = true;
                    _bufferedRatio = ComputeBufferedRatio();
                    break;
                case MediaEngineEvent.BufferingEnded:
                    _isBuffering = false;
                    _bufferedRatio = ComputeBufferedRatio();
                    break;
                case MediaEngineEvent.CanPlay:
                    // Seekable when the engine reports at least one seekable range.
                    _seekable = _mediaEngine!.Seekable.Length > 0;
                    break;
                case MediaEngineEvent.FormatChange:
                    _currentTime = _mediaEngine!.CurrentTime;
                    _duration = _mediaEngine!.Duration;
                    _hasVideo = _mediaEngine!.HasVideo();
                    if (_hasVideo)
                        _size = new PixelSize(_mediaEngine!.NativeVideoSize.Width, _mediaEngine!.NativeVideoSize.Height);
                    break;
            }
            // Every event is forwarded, with error-specific arguments for Error. Exceptions from
            // engine calls or subscribers are written to debug output and swallowed, so none
            // escape into the engine's callback.
            MediaEventRaised?.Invoke(this, eventArg ?? new MediaEngineEventArgs(e));

        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex);
        }
    }

    /// <summary>
    /// Shutdown runs before the COM objects are released, and the byte stream is released last,
    /// after the engine that reads it. Statistics returns null from here on.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _mediaEngineEx?.Shutdown();
        _mediaEngineEx?.Dispose();
        _mediaEngineEx = null;
        _mediaEngine?.Dispose();
        _mediaEngine = null;
        _byteStream?.Dispose();
        _byteStream = null;
    }

    public void Pause() => _mediaEngineEx?.Pause();

    public void Play() => _mediaEngine?.Play();

    /// <summary>
    /// Pauses and seeks to zero through the CurrentTime setter, which also resets the cached time.
    /// </summary>
    public void Stop()
    {
        _mediaEngine?.Pause();
        CurrentTime = 0;
    }

    /// <summary>
    /// Sums the lengths of the buffered ranges, divides by the duration and rounds to three places.
    /// Example: ranges 0–10 s and 20–25 s of a 60 s clip give 15/60 = 0.25. A zero duration returns
    /// 0, and an infinite one gives 0 through the division.
    /// </summary>
    public double ComputeBufferedRatio()
    {
        if (Duration == TimeSpan.Zero)
            return 0;

        var range = _mediaEngine!.Buffered;
        var total = 0d;
        for (int i = 0; i < range.Length; i++)
        {
            var start = range.GetStart(i);
            var end = range.GetEnd(i);
            total += end - start;
        }

        return Math.Round(total / _duration, 3);
    }

    public void TransferFrame(IDXGISurface surface, PixelSize targetSize)
    {
        // The null source rectangle takes the whole frame. The destination spans targetSize from
        // the origin, so the frame is scaled to fit it.
        _mediaEngine?.TransferVideoFrame(surface, null, new RectI(targetSize.Width, targetSize.Height), null);
    }

    /// <summary>
    /// Pauses first so the old source stops before the new one loads. The using block captures the
    /// previous byte stream and disposes it after the new source is set, even though the field is
    /// reassigned inside.
    /// </summary>
    public void SetSource(MediaSource source)
    {
        Pause();

        using (_byteStream)
        {
            switch(source)
            {
                case UriSource uriSource:
                    
                    // URI and path strings are URL-decoded before being handed to the engine, so
                    // %20 becomes a space.
                    _mediaEngine?.SetSource(WebUtility.UrlDecode(uriSource.Source.OriginalString));
                    _mediaEngineEx?.Load();
                    break;
                case StorageFileSource storageSource:
                    if(storageSource.Priority == FileAccessPriority.Buffered)
                    {
                        // Buffered files are opened synchronously, blocking until the read stream
                        // is available, and are fed through a byte stream instead of a path.
                        _byteStream = new MFByteStream(storageSource.Source.OpenReadAsync().GetAwaiter().GetResult(), false);
                        _mediaEngineEx?.SetSourceFromByteStream(_byteStream, "1");
                    }
                    else
                    {
                        _mediaEngine?.SetSource(WebUtility.UrlDecode(storageSource.Source.Path.ToString()));
                        _mediaEngine?.Load();
                    }
                    break;
                case StreamSource streamSource:
                    _byteStream = new MFByteStream(streamSource.TargetStream, false);
                    _mediaEngineEx?.SetSourceFromByteStream(_byteStream, "1");
                    break;

            }
        }
    }

    /// <summary>
    /// Moves one frame, with the true argument selecting the forward direction.
    /// </summary>
    public void StepFrame()
    {
        _mediaEngineEx?.FrameStep(true);
    }
}

internal class MediaEngineErrorEventArgs : MediaEngineEventArgs
{
    private readonly string _message;

    public MediaEngineErrorEventArgs(MediaEngineEvent e, string message) : base(e)
    {
        _message = message;
    }

    public string Message => _message;
}

internal class MediaEngineEventArgs(MediaEngineEvent e) : EventArgs
{
    private readonly MediaEngineEvent _e = e;

    public MediaEngineEvent EventType => _e;
}

/// <summary>
/// Fills four counters from the engine's statistics, and every other property keeps its default of
/// zero or null.
/// </summary>
internal class MediaEngineStatistics : MediaStatistics
{
    public MediaEngineStatistics(IMFMediaEngineEx mediaEngineEx)
    {
        ReadBytes = (int)((ulong)mediaEngineEx.GetStatistics(MediaEngineStatistic.BytesDownloaded).Value);
        DisplayedPictures = (int)((uint)mediaEngineEx.GetStatistics(MediaEngineStatistic.FramesRendered).Value);
        LostPictures = (int)((uint)mediaEngineEx.GetStatistics(MediaEngineStatistic.FramesDropped).Value);
        FramesPerSecond = (float)mediaEngineEx.GetStatistics(MediaEngineStatistic.FramesPerSecond).Value;
    }

    public override int ReadBytes { get; }

    public override float InputBitRate { get; }

    public override int DemuxReadBytes { get; }

    public override float DemuxBitRate { get; }

    public override int DemuxCorrupted { get; }

    public override int DemuxDiscontinuity { get; }

    public override int DecodedVideo { get; }

    public override int DecodedAudio { get; }

    public override int DisplayedPictures { get; }

    public override int LostPictures { get; }

    public override int PlayedAudioBuffers { get; }

    public override int LostAudioBuffers { get; }

    public override int SentPackets { get; }

    public override int SentBytes { get; }

    public override float SendBitRate { get; }

    public override float? FramesPerSecond { get; }
}
