// Stand-in for the Vortice.MediaFoundation bindings, which no registry here serves: the factory
// functions and the small types around the media engine, with only the members that
// ValviroPlayer.cs and TextureDevice call.
using System;
using System.IO;
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.Multimedia;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new();
}

public class IMFAttributes : IDisposable
{
    public AudioStreamCategory AudioCategory { get; set; }

    public Format VideoOutputFormat { get; set; }

    public IMFDXGIDeviceManager? DxgiManager { get; set; }

    // Releasing the attributes drops their reference to the manager; the engine keeps its own.
    public void Dispose() => DxgiManager = null;
}

/// <summary>
/// Keeps the device that the engine would decode on; the stand-in engine decodes nothing.
/// </summary>
public class IMFDXGIDeviceManager : IDisposable
{
    public ComObject? Device { get; private set; }

    public void ResetDevice(ComObject device) => Device = device;

    public void Dispose() => Device = null;
}

public class IMFMediaEngineClassFactory : IDisposable
{
    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags flags, IMFAttributes attributes, Action<MediaEngineEvent, nuint, int> callback) => new IMFMediaEngineEx(callback);

    public void Dispose() { }
}

/// <summary>
/// A .NET stream handed to the engine as a source. Unless leaveOpen is set, disposing it disposes
/// the stream.
/// </summary>
public class MFByteStream(Stream stream, bool leaveOpen) : IDisposable
{
    public Stream Stream => stream;

    public void Dispose()
    {
        if (!leaveOpen)
            stream.Dispose();
    }
}

/// <summary>
/// Time ranges in seconds, such as the buffered or seekable parts of the source.
/// </summary>
public class IMFMediaTimeRange(params (double Start, double End)[] ranges)
{
    public int Length => ranges.Length;

    public double GetStart(int index) => ranges[index].Start;

    public double GetEnd(int index) => ranges[index].End;
}

public readonly record struct Variant(object Value);

public enum MediaEngineCreateFlags { None = 0 }

// The values are Media Foundation's own, so that error codes passed as numbers map back.
public enum MediaEngineEvent
{
    Progress = 2, Error = 5, Play = 8, Pause = 9, LoadedMetadata = 10, LoadedData = 11, Playing = 13, CanPlay = 14,
    Seeking = 16, Seeked = 17, TimeUpdate = 18, Ended = 19, RateChange = 20, DurationChange = 21, VolumeChange = 22,
    FormatChange = 1000, BufferingStarted = 1005, BufferingEnded = 1006, FrameStepCompleted = 1007,
}

public enum MediaEngineErr { Aborted = 1, SrcNotSupported = 4 }

public enum MediaEngineStatistic { FramesRendered = 0, FramesDropped = 1, BytesDownloaded = 2, FramesPerSecond = 4 }
