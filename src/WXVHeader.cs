/*
 * Plain mutable header data with public fields, no validation, and Version defaulting to 1.
 */
namespace WXV.WetPaintVideo;

public sealed class WXVHeader
{
    public const string Magic = "WXV";
    public byte Version = 1;
    public uint Width, Height;
    public float FrameRate;
    public uint SampleRate;
    public ulong DurationTicks;
    public uint ChunkCount;
}
