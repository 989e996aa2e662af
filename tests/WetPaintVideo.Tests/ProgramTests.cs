// Tests change the working directory and the console, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WXV.WetPaintVideo.Tests;

/// <summary>
/// Drives Program.Main with no arguments and with too few, each run inside its own temporary folder
/// as working directory.
/// </summary>
public class ProgramTests
{
    [Fact]
    public void NoArgumentsWritesTenFrameTestFileFourLevelsUp()
    {
        string root = Directory.CreateTempSubdirectory("WetPaintVideoTests-").FullName;
        string previous = Directory.GetCurrentDirectory();
        try
        {
            // Four nested folders make the working directory, so the file written four levels up
            // lands in root.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(root, "a", "b", "c", "d")).FullName);
            Assert.Equal(0, Program.Main([]));
            string path = Path.Combine(root, "video.wxv");

            var (header, chunks) = WxvReader.Read(path);
            // Ten frames at 60 fps give 10 × 10,000,000 / 60 = 1,666,666.67 ticks, truncated; 20
            // chunks are one video and one audio chunk per frame.
            Assert.Equal((1920u, 1080u, 60f, 44100u, 20u, 1666666ul),
                (header.Width, header.Height, header.FrameRate, header.SampleRate, header.ChunkCount, header.DurationTicks));
            Assert.Equal(20, chunks.Count);
            for (int frame = 0; frame < 10; frame++)
            {
                // Chunks alternate video then audio for each frame.
                Chunk video = chunks[frame * 2], audio = chunks[frame * 2 + 1];
                // Integer division truncates, so frame 1 gives 166666 ticks.
                long timestamp = frame * TimeSpan.TicksPerSecond / 60;
                Assert.Equal(frame == 0 ? ChunkType.VideoKeyframe : ChunkType.VideoFrame, video.Type);
                Assert.Equal(frame == 0 ? ChunkType.AudioKeyframe : ChunkType.AudioFrame, audio.Type);
                Assert.Equal((timestamp, timestamp), (video.Timestamp, audio.Timestamp));
            }
            // Each chunk adds 13 bytes (1 type, 8 timestamp, 4 length) plus its data after the
            // 32-byte header, so the sizes must sum to the file length.
            Assert.Equal(32 + chunks.Sum(chunk => 13L + chunk.Data.Length), new FileInfo(path).Length);
        }
        finally
        {
            // Restored first so root is no longer the working directory when it is deleted.
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void WrongArgumentsPrintUsageAndWriteNothing()
    {
        string root = Directory.CreateTempSubdirectory("WetPaintVideoTests-").FullName;
        string previous = Directory.GetCurrentDirectory();
        TextWriter error = Console.Error;
        StringWriter captured = new();
        try
        {
            Directory.SetCurrentDirectory(root);
            Console.SetError(captured);
            // One argument after convert is a usage error with exit code 2.
            Assert.Equal(2, Program.Main(["convert", "a.mp4"]));
            Assert.Contains("Usage: WetPaintVideo convert", captured.ToString());
            Assert.Empty(Directory.EnumerateFileSystemEntries(root));
        }
        finally
        {
            Console.SetError(error);
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(root, true);
        }
    }
}
