/*
 * The kind of payload a chunk carries, written as the first byte of each chunk.
 */
namespace WXV.WetPaintVideo;

public enum ChunkType : byte
{
    VideoFrame = 0,
    VideoKeyframe = 1,
    AudioFrame = 2,
    AudioKeyframe = 3
}
