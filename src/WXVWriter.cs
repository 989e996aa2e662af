/*
 * Creates a WXV file, writes its 32-byte header, then appends one chunk per call in the order the
 * calls arrive. Everything is little-endian, as BinaryWriter writes it. The header is written as
 * given, so its ChunkCount must already hold the number of chunks that will follow.
 */
using System.Text;

namespace WXV.WetPaintVideo;

public sealed class WXVWriter : IDisposable
{
    private readonly BinaryWriter writer;

    /// <summary>
    /// Header layout: 3 magic bytes, version (1), width and height (4 each), frame rate as a float
    /// (4), sample rate (4), duration ticks (8) and chunk count (4) = 32 bytes.
    /// </summary>
    public WXVWriter(string path, WXVHeader header)
    {
        writer = new BinaryWriter(File.Create(path), Encoding.ASCII, false);
        writer.Write(Encoding.ASCII.GetBytes(WXVHeader.Magic));
        writer.Write(header.Version);
        writer.Write(header.Width);
        writer.Write(header.Height);
        writer.Write(header.FrameRate);
        writer.Write(header.SampleRate);
        writer.Write(header.DurationTicks);
        writer.Write(header.ChunkCount);
    }

    public void WriteVideoFrame(long timestamp, byte[] data, bool keyframe) =>
        WriteChunk(new Chunk { Type = keyframe ? ChunkType.VideoKeyframe : ChunkType.VideoFrame, Timestamp = timestamp, Data = data });

    public void WriteAudioFrame(long timestamp, byte[] data, bool keyframe) =>
        WriteChunk(new Chunk { Type = keyframe ? ChunkType.AudioKeyframe : ChunkType.AudioFrame, Timestamp = timestamp, Data = data });

    /// <summary>
    /// Chunk layout: type (1), timestamp (8), data length (4), then the data bytes.
    /// </summary>
    private void WriteChunk(Chunk chunk)
    {
        writer.Write((byte)chunk.Type);
        writer.Write(chunk.Timestamp);
        writer.Write(chunk.Data.Length);
        writer.Write(chunk.Data);
    }

    public void Dispose() => writer.Dispose();
}
