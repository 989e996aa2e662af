// Test helper: reads back a WXV file in the layout WXVWriter writes and checks that every byte is
// accounted for by the header and the chunks.
using System.Text;

namespace WXV.WetPaintVideo.Tests;

internal static class WxvReader
{
    public static (WXVHeader Header, List<Chunk> Chunks) Read(string path)
    {
        using BinaryReader reader = new(File.OpenRead(path));
        Assert.Equal(WXVHeader.Magic, Encoding.ASCII.GetString(reader.ReadBytes(3)));
        WXVHeader header = new()
        {
            Version = reader.ReadByte(), Width = reader.ReadUInt32(), Height = reader.ReadUInt32(),
            FrameRate = reader.ReadSingle(), SampleRate = reader.ReadUInt32(),
            DurationTicks = reader.ReadUInt64(), ChunkCount = reader.ReadUInt32()
        };
        List<Chunk> chunks = new();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            Chunk chunk = new() { Type = (ChunkType)reader.ReadByte(), Timestamp = reader.ReadInt64() };
            int length = reader.ReadInt32();
            chunk.Data = reader.ReadBytes(length);
            Assert.Equal(length, chunk.Data.Length);
            chunks.Add(chunk);
        }
        return (header, chunks);
    }
}
