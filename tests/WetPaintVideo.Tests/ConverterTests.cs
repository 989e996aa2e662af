/*
 * Runs conversion end to end: ffmpeg builds small clips in a per-test temporary folder,
 * Program.Main converts them with stdout captured, and WxvReader reads the result back to check
 * header fields, chunk order and pixel layout. Failure cases call Mp4ToWxvConverter.Convert
 * directly and check that nothing is left behind. A last test feeds PxvaEncoder raw PCM files of
 * chosen sizes.
 */
using System.Diagnostics;

namespace WXV.WetPaintVideo.Tests;

public sealed class ConverterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// removes with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("WetPaintVideoTests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Makes a one-second MP4 with ffmpeg: 64x48 at 10 fps, red on top and blue on the bottom
    /// half, with a 440 Hz tone at 48000 Hz when audio is asked for.
    /// </summary>
    private string MakeMedia(string name, bool video, bool audio)
    {
        string path = Path.Combine(folder, name);
        ProcessStartInfo startInfo = new("ffmpeg") { RedirectStandardError = true };
        // -nostdin keeps ffmpeg off the console input and -y lets it overwrite; only errors reach
        // stderr, which becomes the assert message.
        List<string> arguments = ["-hide_banner", "-loglevel", "error", "-nostdin", "-y"];
        // The drawbox fills rows 24 to 47 with blue, so the top 24 rows stay red.
        if (video) arguments.AddRange(["-f", "lavfi", "-i",
            "color=c=red:s=64x48:r=10:d=1,drawbox=x=0:y=24:w=64:h=24:color=blue:t=fill"]);
        if (audio) arguments.AddRange(["-f", "lavfi", "-i", "sine=f=440:sample_rate=48000:d=1"]);
        arguments.AddRange(["-pix_fmt", "yuv420p", path]);
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        using Process process = Process.Start(startInfo)!;
        // Stderr is read to the end before waiting, so a full pipe cannot stall ffmpeg while this
        // side waits for it to exit.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    private (WXVHeader Header, List<Chunk> Chunks) RunConvert(string input)
    {
        // The out subfolder does not exist yet, so a pass also shows that conversion creates it.
        string output = Path.Combine(folder, "out", "video.wxv");
        TextWriter previous = Console.Out;
        StringWriter captured = new();
        try
        {
            Console.SetOut(captured);
            Assert.Equal(0, Program.Main(["convert", input, output]));
        }
        finally
        {
            // Restored in finally so a failing Main does not leave later tests writing into the
            // capture.
            Console.SetOut(previous);
        }
        Assert.Equal($"Converted {input} to {output}.", captured.ToString().Trim());
        var file = WxvReader.Read(output);
        Assert.Equal((64u, 48u, 10f), (file.Header.Width, file.Header.Height, file.Header.FrameRate));
        Assert.Equal(file.Chunks.Count, (int)file.Header.ChunkCount);
        return file;
    }

    [Fact]
    public void ConvertsMp4WithAudio()
    {
        var (header, chunks) = RunConvert(MakeMedia("with-audio.mp4", true, true));

        // The tone is made at 48000 Hz, yet the header must report 44100, so the converter is
        // expected to resample.
        Assert.Equal(44100u, header.SampleRate);
        Assert.Equal((ChunkType.AudioKeyframe, 0L), (chunks[0].Type, chunks[0].Timestamp));
        // Order is a stable sort, so equality means timestamps never go down across the file.
        Assert.Equal(chunks.Select(chunk => chunk.Timestamp).Order(), chunks.Select(chunk => chunk.Timestamp));
        Assert.All(chunks.Where(IsAudio), chunk => Assert.Equal(ChunkType.AudioKeyframe, chunk.Type));

        List<Chunk> video = chunks.Where(chunk => !IsAudio(chunk)).ToList();
        Assert.Equal(10, video.Count);
        Assert.Equal(ChunkType.VideoKeyframe, video[0].Type);
        Assert.All(video.Skip(1), chunk => Assert.Equal(ChunkType.VideoFrame, chunk.Type));
        Assert.All(video, chunk => Assert.Equal(64 * 48 * 4, chunk.Data.Length));

        // Column-major A,R,G,B: x=0, y=47 (blue) sits at byte 47 × 4, where a row-major layout
        // would hold the red pixel x=47, y=0.
        byte[] pixel = video[0].Data[(47 * 4)..(48 * 4)];
        Assert.Equal(255, pixel[0]);
        // Loose bounds because yuv420p encoding shifts colours slightly; red must be low and blue
        // high.
        Assert.True(pixel[1] < 64 && pixel[3] > 192, string.Join(",", pixel));
    }

    [Fact]
    public void ConvertsMp4WithoutAudio()
    {
        var (header, chunks) = RunConvert(MakeMedia("silent.mp4", true, false));

        Assert.Equal(0u, header.SampleRate);
        Assert.Equal(10, chunks.Count);
        Assert.DoesNotContain(chunks, IsAudio);
    }

    [Fact]
    public void ConvertRejectsBadInputs()
    {
        string input = MakeMedia("audio-only.mp4", false, true);
        string output = Path.Combine(folder, "out.wxv");
        // Counted beforehand so the final check shows that failed conversions remove their
        // WetPaintVideo-* working folders.
        int workingFolders = Directory.GetDirectories(Path.GetTempPath(), "WetPaintVideo-*").Length;

        Assert.Throws<ArgumentException>(() => Mp4ToWxvConverter.Convert("", output));
        Assert.Throws<FileNotFoundException>(() => Mp4ToWxvConverter.Convert(Path.Combine(folder, "missing.mp4"), output));
        Assert.Throws<ArgumentException>(() => Mp4ToWxvConverter.Convert(input, input));
        Assert.Throws<InvalidDataException>(() => Mp4ToWxvConverter.Convert(input, output));

        // Only the input remains: none of the failed calls left an output file.
        Assert.Equal([input], Directory.GetFileSystemEntries(folder));
        Assert.Equal(workingFolders, Directory.GetDirectories(Path.GetTempPath(), "WetPaintVideo-*").Length);
    }

    [Fact]
    public void PxvaEncoderRefusesPartialSampleAndRoundsFramesUp()
    {
        string pcm = Path.Combine(folder, "audio.s16le"), pxva = Path.Combine(folder, "audio.pxva");

        // 3001 bytes is not a whole number of 2-byte s16le samples.
        File.WriteAllBytes(pcm, new byte[3001]);
        Assert.Throws<InvalidDataException>(() => PxvaEncoder.EncodePcmFile(pcm, pxva, 44100));

        File.WriteAllBytes(pcm, new byte[3000 * 2]);
        // 6000 bytes are 3000 samples, which must come back as 3 frames.
        Assert.Equal(3u, PxvaEncoder.EncodePcmFile(pcm, pxva, 44100));
    }

    private static bool IsAudio(Chunk chunk) => chunk.Type is ChunkType.AudioFrame or ChunkType.AudioKeyframe;
}
