/*
 * Holds one chunk's type, its timestamp and its payload bytes, which start out empty.
 */
namespace WXV.WetPaintVideo;

public class Chunk
{
    public ChunkType Type;
    public long Timestamp; // Timestamps use the same ticks as .NET: 1/10,000,000 of a second.
    public byte[] Data = Array.Empty<byte>();
}
