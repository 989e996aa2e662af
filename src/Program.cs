/*
 * With "convert" and two paths, runs Mp4ToWxvConverter. With no arguments, writes a ten-frame
 * 1920x1080 test file of gradient pictures, each paired with a generated audio packet at the same
 * timestamp. Any other arguments print usage and return 2.
 */
namespace WXV.WetPaintVideo;

public class Program
{
    /// <summary>
    /// Twenty chunks, because each of the frameCount iterations writes one video chunk and one
    /// audio chunk.
    /// </summary>
    private const uint chunkCount = 20;
    private const uint frameCount = 10;
    private const uint Width = 1920;
    private const uint Height = 1080;
    private const uint frameRate = 60;
    private const uint sampleRate = 44100;

    public static int Main(string[] args)
    {
        if (args.Length != 0)
        {
            if (args.Length == 3 && args[0] == "convert")
            {
                string inputPath = args[1];
                string outputPath = args[2];
                Mp4ToWxvConverter.Convert(inputPath, outputPath);
                Console.WriteLine($"Converted {inputPath} to {outputPath}.");
                return 0;
            }

            Console.Error.WriteLine("Usage: WetPaintVideo convert <input.mp4> <output.wxv>");
            return 2;
        }

        // 1666666 ticks is ten frames at 60 fps: 10/60 s × 10,000,000.
        WXVHeader header = new()
        {
            ChunkCount = chunkCount, Width = Width, Height = Height,
            FrameRate = frameRate, SampleRate = sampleRate, DurationTicks = 1666666
        };

        using WXVWriter file = new("../../../../video.wxv", header);

        for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            // Audio and video share each timestamp, with video written first. For example, frame 3
            // is at 3 × 10,000,000 / 60 = 500,000 ticks.
            long timestamp = frameIndex * TimeSpan.TicksPerSecond / frameRate;
            file.WriteVideoFrame(timestamp, GenerateFrame(frameIndex), frameIndex == 0);
            file.WriteAudioFrame(timestamp, GenerateAudioFrame(frameIndex), frameIndex == 0);
        }

        return 0;
    }

    private static byte[] GenerateFrame(int frameIndex)
    {
        int frameWidth = (int)Width;
        int frameHeight = (int)Height;

        byte[] pixelData = new byte[frameWidth * frameHeight * 4];

        for (int x = 0; x < frameWidth; x++)
        {
            for (int y = 0; y < frameHeight; y++)
            {
                // Pixels are stored column-major in A,R,G,B order, the layout
                // ConvertBgraToWxvLayout produces. Blue reaches 9 × 255 / 10 = 229 on the last
                // frame.
                int index = (x * frameHeight + y) * 4;
                pixelData[index] = 255; // Alpha
                pixelData[index + 1] = (byte)(x * 255 / frameWidth); // Red
                pixelData[index + 2] = (byte)(y * 255 / frameHeight); // Green
                pixelData[index + 3] = (byte)(frameIndex * 255 / frameCount); // Blue
            }
        }

        return pixelData;
    }

    /// <summary>
    /// Builds one 14-byte packet in the layout ReadPxvaPacket walks. The bytes are flags 0, a voice
    /// count of 1, four zero noise-band bytes, one seven-byte voice, and a transient count of 0.
    /// </summary>
    private static byte[] GenerateAudioFrame(int frameIndex)
    {
        // The angle 440 × 2π × 1024 × frameIndex / sampleRate is reduced modulo 2π, then scaled by
        // a fixed factor and rounded into a ushort. Frame 0 gives 0.
        ushort phase = (ushort)Math.Round(
            440 * 2 * Math.PI * 1024 * frameIndex / sampleRate % (2 * Math.PI) * 10430.378350470453);

        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write((byte)0);
        writer.Write((byte)1);
        writer.Write(new byte[4]);
        // This byte and the three ushorts that follow make up the single seven-byte voice.
        writer.Write((byte)0);
        writer.Write((ushort)4400);
        writer.Write((ushort)16000);
        writer.Write(phase);
        writer.Write((byte)0);

        return stream.ToArray();
    }
}
