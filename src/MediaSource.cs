using System;
using System.IO;

using Avalonia.Platform.Storage;

/// <summary>
/// What MediaEnginePlayer.SetSource loads.
/// </summary>
internal abstract record MediaSource;

internal record UriSource(Uri Source) : MediaSource;

internal record StorageFileSource(IStorageFile Source, FileAccessPriority Priority) : MediaSource;

internal record StreamSource(Stream TargetStream) : MediaSource;

/// <summary>
/// Buffered reads the file through a byte stream; Direct hands the engine its path.
/// </summary>
internal enum FileAccessPriority
{
    Buffered,
    Direct,
}

internal abstract class MediaStatistics
{
    public abstract int ReadBytes { get; }

    public abstract float InputBitRate { get; }

    public abstract int DemuxReadBytes { get; }

    public abstract float DemuxBitRate { get; }

    public abstract int DemuxCorrupted { get; }

    public abstract int DemuxDiscontinuity { get; }

    public abstract int DecodedVideo { get; }

    public abstract int DecodedAudio { get; }

    public abstract int DisplayedPictures { get; }

    public abstract int LostPictures { get; }

    public abstract int PlayedAudioBuffers { get; }

    public abstract int LostAudioBuffers { get; }

    public abstract int SentPackets { get; }

    public abstract int SentBytes { get; }

    public abstract float SendBitRate { get; }

    public abstract float? FramesPerSecond { get; }
}
