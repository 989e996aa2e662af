/*
 * Converts an MP4 into a WXV file in stages. First ffprobe reports the dimensions, the frame rate
 * and whether there is audio. One ffmpeg run then writes the first video stream as raw BGRA frames
 * and the first audio stream as mono 16-bit PCM into a temporary folder, and PxvaEncoder turns the
 * PCM into a PXVA file. WriteWxv reads both files, reorders each frame's pixels, and interleaves
 * video frames and audio packets by timestamp through WXVWriter. The output is written to a
 * temporary file beside the target and moved into place only after writing finishes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WXV.WetPaintVideo;

public static class Mp4ToWxvConverter
{
    /// <summary>
    /// ffmpeg resamples the audio to this rate. PxvaEncoder is given it, the PXVA header is checked
    /// against it, and it turns sample counts into time.
    /// </summary>
    private const uint AudioSampleRate = 44100;
    /// <summary>
    /// Four bytes per pixel matches both ffmpeg's bgra output and the reordered WXV frame layout.
    /// </summary>
    private const int BytesPerPixel = 4;

    /// <summary>
    /// Checks the paths, then runs the probe, extraction, audio encoding and writing stages in
    /// order. Each stage needs the files or values that the one before it produced.
    /// </summary>
    public static void Convert(string inputPath, string outputPath)
    {
        if (string.IsNullOrWhiteSpace(inputPath))
            throw new ArgumentException("An MP4 input path is required.", nameof(inputPath));
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new ArgumentException("A WXV output path is required.", nameof(outputPath));

        string fullInputPath = Path.GetFullPath(inputPath);
        string fullOutputPath = Path.GetFullPath(outputPath);

        if (!File.Exists(fullInputPath))
            throw new FileNotFoundException("The MP4 input file was not found.", fullInputPath);
        // The comparison ignores case, so paths that differ only in letter case are also rejected
        // and the final move cannot replace the input.
        if (string.Equals(fullInputPath, fullOutputPath, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Input and output paths must be different.");

        // Creating the target's directory first lets the temporary output be placed beside it.
        string outputDirectory = Path.GetDirectoryName(fullOutputPath)!;
        Directory.CreateDirectory(outputDirectory);

        string workingDirectory = Path.Combine(Path.GetTempPath(), $"WetPaintVideo-{Guid.NewGuid():N}");
        // The temporary file has a random name in the target folder, so a run that fails partway
        // leaves nothing under the real output name.
        string temporaryOutputPath = Path.Combine(outputDirectory,
            $".{Path.GetFileName(fullOutputPath)}.{Guid.NewGuid():N}.tmp");
        Directory.CreateDirectory(workingDirectory);

        try
        {
            MediaInfo media = Probe(fullInputPath);
            // checked guards the product, although Probe has already rejected sizes above
            // int.MaxValue. For example, 1920x1080 gives 8,294,400 bytes per frame.
            int frameBytes = checked(media.Width * media.Height * BytesPerPixel);
            string videoPath = Path.Combine(workingDirectory, "video.bgra");
            string pcmPath = Path.Combine(workingDirectory, "audio.s16le");
            string pxvaPath = Path.Combine(workingDirectory, "audio.pxva");

            ExtractStreams(fullInputPath, media, videoPath, pcmPath);

            long videoFileLength = new FileInfo(videoPath).Length;
            // The raw file must hold a whole number of frames. A length of zero, or a remainder,
            // means ffmpeg wrote nothing or stopped in the middle of a frame.
            if (videoFileLength == 0 || videoFileLength % frameBytes != 0)
                throw new InvalidDataException("FFmpeg produced incomplete video frames.");

            long videoFrameCount = videoFileLength / frameBytes;
            if (videoFrameCount > uint.MaxValue)
                throw new InvalidDataException("The video has too many frames for WXV.");

            uint audioFrameCount = 0;
            long audioSampleCount = 0;

            if (media.HasAudio)
            {
                long pcmLength = new FileInfo(pcmPath).Length;
                // s16le samples are two bytes each, so an odd length means the last sample was cut
                // short.
                if ((pcmLength & 1) != 0)
                    throw new InvalidDataException("FFmpeg produced a partial audio sample.");

                // The sample count sets the audio duration in WriteWxv. For example, 88,200 bytes
                // is 44,100 samples, which is one second.
                audioSampleCount = pcmLength / sizeof(short);
                // The returned frame count tells WriteWxv how many PXVA packets to read.
                audioFrameCount = PxvaEncoder.EncodePcmFile(pcmPath, pxvaPath, AudioSampleRate);
            }

            // WriteWxv writes each video frame and each audio frame as its own chunk, so their sum
            // must also fit in a uint.
            if (videoFrameCount + audioFrameCount > uint.MaxValue)
                throw new InvalidDataException("The WXV file would contain too many chunks.");

            WriteWxv(temporaryOutputPath, videoPath, pxvaPath, media, frameBytes,
                videoFrameCount, audioFrameCount, audioSampleCount);

            // An existing output file is overwritten only after the whole new file has been
            // written.
            File.Move(temporaryOutputPath, fullOutputPath, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes it only
            // when a step failed.
            if (File.Exists(temporaryOutputPath)) File.Delete(temporaryOutputPath);
            if (Directory.Exists(workingDirectory)) Directory.Delete(workingDirectory, true);
        }
    }

    /// <summary>
    /// Asks ffprobe for JSON stream descriptions, keeps the first video stream and notes whether
    /// any audio stream exists. A missing video stream, bad dimensions or an unusable frame rate
    /// throw InvalidDataException.
    /// </summary>
    private static MediaInfo Probe(string inputPath)
    {
        ProcessStartInfo startInfo = CreateProcessStartInfo("ffprobe");
        startInfo.RedirectStandardOutput = true;
        AddArguments(startInfo, "-v", "error",
            "-show_entries", "stream=codec_type,width,height,avg_frame_rate,r_frame_rate",
            "-of", "json", inputPath);

        using JsonDocument document = JsonDocument.Parse(RunProcess(startInfo));
        if (!document.RootElement.TryGetProperty("streams", out JsonElement streams))
            throw new InvalidDataException("FFprobe did not report any media streams.");

        JsonElement? video = null;
        bool hasAudio = false;

        foreach (JsonElement stream in streams.EnumerateArray())
        {
            string? codecType = ReadString(stream, "codec_type");
            // Only the first video stream is kept, which matches the 0:v:0 mapping in
            // ExtractStreams. Any audio stream sets hasAudio, and 0:a:0 later picks the first one.
            if (codecType == "video" && video is null) video = stream;
            else if (codecType == "audio") hasAudio = true;
        }

        if (video is null) throw new InvalidDataException("The input file does not contain a video stream.");

        JsonElement videoStream = video.Value;
        int width = ReadPositiveInt(videoStream, "width");
        int height = ReadPositiveInt(videoStream, "height");
        // Casting to long before multiplying lets oversized dimensions be detected instead of
        // overflowing int.
        if ((long)width * height * BytesPerPixel > int.MaxValue)
            throw new InvalidDataException("The video dimensions are too large for WXV frames.");

        string? frameRateText = ReadString(videoStream, "avg_frame_rate");
        // avg_frame_rate is tried first. r_frame_rate is used when it is missing, unparsable or
        // has a zero denominator; for example, 0/0 falls back.
        if (!TryParseFrameRate(frameRateText, out double frameRate))
        {
            frameRateText = ReadString(videoStream, "r_frame_rate");
            if (!TryParseFrameRate(frameRateText, out frameRate))
                throw new InvalidDataException("FFprobe returned an invalid video frame rate.");
        }
        if (frameRate > 1000) throw new InvalidDataException("The video frame rate is too high.");

        // The text form, such as 30000/1001, is kept so ffmpeg's fps filter gets the exact
        // fraction. The double, about 29.97, drives the timestamps and the duration.
        return new MediaInfo(width, height, frameRateText!, frameRate, hasAudio);
    }

    /// <summary>
    /// Builds a single ffmpeg command with two outputs, each preceded by its own -map and format
    /// options, so one decode pass writes both raw files.
    /// </summary>
    private static void ExtractStreams(string inputPath, MediaInfo media, string videoPath, string pcmPath)
    {
        ProcessStartInfo startInfo = CreateProcessStartInfo("ffmpeg");
        // -nostdin stops ffmpeg from reading the console, and -y lets it overwrite without asking.
        // The fps filter forces a constant rate, so frame n belongs at n divided by FrameRate.
        AddArguments(startInfo, "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
            "-i", inputPath,
            "-map", "0:v:0", "-vf", "fps=" + media.FrameRateText,
            "-pix_fmt", "bgra", "-f", "rawvideo", videoPath);

        if (media.HasAudio)
        {
            // -vn keeps video out of this second output. Audio is downmixed to one channel and
            // resampled to AudioSampleRate as signed 16-bit little-endian samples.
            AddArguments(startInfo, "-map", "0:a:0", "-vn",
                "-ac", "1", "-ar", AudioSampleRate.ToString(CultureInfo.InvariantCulture),
                "-f", "s16le", pcmPath);
        }

        RunProcess(startInfo);
    }

    /// <summary>
    /// The duration is the longer of the video and audio lengths. For example, 300 frames at 30 fps
    /// and 441,000 samples are both 10 s, giving 100,000,000 ticks.
    /// </summary>
    private static void WriteWxv(string outputPath, string videoPath, string pxvaPath, MediaInfo media,
        int frameBytes, long videoFrameCount, uint audioFrameCount, long audioSampleCount)
    {
        double videoSeconds = videoFrameCount / media.FrameRate;
        double audioSeconds = audioSampleCount / (double)AudioSampleRate;
        ulong durationTicks = checked((ulong)Math.Round(Math.Max(videoSeconds, audioSeconds) * TimeSpan.TicksPerSecond));

        WXVHeader header = new()
        {
            Width = (uint)media.Width,
            Height = (uint)media.Height,
            FrameRate = (float)media.FrameRate,
            SampleRate = media.HasAudio ? AudioSampleRate : 0,
            DurationTicks = durationTicks,
            ChunkCount = (uint)(videoFrameCount + audioFrameCount)
        };

        using FileStream videoStream = new(videoPath, FileMode.Open, FileAccess.Read);
        using BinaryReader videoReader = new(videoStream);
        using WXVWriter writer = new(outputPath, header);
        using BinaryReader? audioReader = audioFrameCount == 0 ? null : new(File.OpenRead(pxvaPath));

        if (audioReader is not null)
        {
            // Only the first nine bytes are checked: the signature, the version and the sample
            // rate. The position reset skips the rest of the header up to offset 21.
            string signature = Encoding.ASCII.GetString(audioReader.ReadBytes(4));
            byte version = audioReader.ReadByte();
            uint sampleRate = audioReader.ReadUInt32();
            audioReader.BaseStream.Position = PxvaEncoder.HeaderSize; // Return to the first frame after the header.
            if (signature != "PXVA" || version != 3 || sampleRate != AudioSampleRate)
                throw new InvalidDataException("The C# PXVA encoder produced an invalid header.");
        }

        // Both buffers are reused for every frame, so no new frame-sized array is allocated in the
        // loop.
        byte[] source = new byte[frameBytes];
        byte[] destination = new byte[frameBytes];
        long videoFramesWritten = 0;
        uint audioFramesWritten = 0;

        // Merge video and audio in timestamp order because WXVWriter appends chunks sequentially.
        while (videoFramesWritten < videoFrameCount || audioFramesWritten < audioFrameCount)
        {
            // A stream that has run out gets long.MaxValue, so the other stream is always chosen
            // from then on.
            long videoTimestamp = videoFramesWritten < videoFrameCount
                ? ToTicks(videoFramesWritten, media.FrameRate)
                : long.MaxValue;
            // Audio timestamps advance 1,024 samples per frame. For example, frame 1 is at
            // round(1024 × 10,000,000 / 44,100) = 232,200 ticks.
            long audioTimestamp = audioFramesWritten < audioFrameCount
                ? ToTicks(audioFramesWritten * PxvaEncoder.HopSize, AudioSampleRate)
                : long.MaxValue;

            // Ties go to audio, so at timestamp 0 the first audio packet is written before the
            // first video frame.
            if (audioTimestamp <= videoTimestamp)
            {
                byte[] packet = ReadPxvaPacket(audioReader!);
                writer.WriteAudioFrame(audioTimestamp, packet, true);
                audioFramesWritten++;
            }
            else
            {
                // Frames are read strictly in order, so video frame n is the nth frameBytes-sized
                // block of the raw file.
                ReadExactly(videoReader, source);
                ConvertBgraToWxvLayout(source, destination, media.Width, media.Height);
                // Only the first video frame passes true as the third argument, while every audio
                // packet passes true.
                writer.WriteVideoFrame(videoTimestamp, destination, videoFramesWritten == 0);
                videoFramesWritten++;
            }
        }
    }

    /// <summary>
    /// Finds a packet's length by walking its fields, then rewinds and copies the whole span. The
    /// fields are a flags byte, a voice count, 4 noise-band bytes plus 7 per voice, a transient
    /// count, and 3 bytes per transient. For example, one voice and no transients gives
    /// 1+1+11+1 = 14 bytes.
    /// </summary>
    private static byte[] ReadPxvaPacket(BinaryReader reader)
    {
        long start = reader.BaseStream.Position;
        byte flags = reader.ReadByte();
        if (flags != 0) throw new InvalidDataException("Expected a PXVA keyframe packet.");

        byte voiceCount = reader.ReadByte();
        // Both counts are single bytes, so the skip is at most 4 + 255 × 7 = 1,789 and cannot
        // overflow int.
        SkipExactly(reader, 4 + voiceCount * 7);
        byte transientCount = reader.ReadByte();
        SkipExactly(reader, transientCount * 3);

        long end = reader.BaseStream.Position;
        // Rewinding lets the packet be copied byte for byte, its count fields included.
        reader.BaseStream.Position = start;
        int length = checked((int)(end - start));
        byte[] packet = reader.ReadBytes(length);
        if (packet.Length != length) throw new EndOfStreamException("Unexpected end of PXVA packet data.");
        return packet;
    }

    /// <summary>
    /// Moves pixels from row-major to column-major order. For example, in a 1920x1080 frame, pixel
    /// x=1, y=0 moves from byte 4 to byte (1 × 1080 + 0) × 4 = 4,320.
    /// </summary>
    private static void ConvertBgraToWxvLayout(byte[] source, byte[] destination, int width, int height)
    {
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int sourceIndex = (y * width + x) * BytesPerPixel;
                int destinationIndex = (x * height + y) * BytesPerPixel;

                // FFmpeg supplies BGRA; this frame format stores a column-major buffer in A,R,G,B order.
                destination[destinationIndex] = source[sourceIndex + 3];
                destination[destinationIndex + 1] = source[sourceIndex + 2];
                destination[destinationIndex + 2] = source[sourceIndex + 1];
                destination[destinationIndex + 3] = source[sourceIndex];
            }
        }
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than requested. A return of zero before the buffer
    /// is full means the file ended in the middle of a frame.
    /// </summary>
    private static void ReadExactly(BinaryReader reader, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = reader.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) throw new EndOfStreamException("Unexpected end of FFmpeg video output.");
            offset += read;
        }
    }

    private static void SkipExactly(BinaryReader reader, int byteCount)
    {
        // ReadBytes returns a shorter array at end of stream instead of throwing, so the length
        // check is what detects truncation.
        if (reader.ReadBytes(byteCount).Length != byteCount) throw new EndOfStreamException("Unexpected end of PXVA packet data.");
    }

    private static long ToTicks(long units, double unitsPerSecond)
    {
        // Multiplying before dividing keeps precision, and checked covers the long product too.
        // For example, frame 1 at 30000/1001 fps gives round(333,666.67) = 333,667 ticks.
        return checked((long)Math.Round(units * TimeSpan.TicksPerSecond / unitsPerSecond));
    }

    private static int ReadPositiveInt(JsonElement element, string propertyName)
    {
        // Missing, non-integer, zero and negative values are all rejected the same way.
        if (!element.TryGetProperty(propertyName, out JsonElement value) ||
            !value.TryGetInt32(out int result) || result <= 0)
        {
            throw new InvalidDataException($"FFprobe returned an invalid {propertyName}.");
        }
        return result;
    }

    private static string? ReadString(JsonElement element, string propertyName)
    {
        // Returns null when the property is absent. GetString throws if the value is neither a
        // string nor null.
        return element.TryGetProperty(propertyName, out JsonElement value) ? value.GetString() : null;
    }

    /// <summary>
    /// Accepts a fraction such as 30000/1001 or a plain number. Any other number of slashes falls
    /// through to plain parsing, which fails for input like 1/2/3.
    /// </summary>
    private static bool TryParseFrameRate(string? value, out double frameRate)
    {
        frameRate = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;

        string[] fraction = value.Split('/');
        if (fraction.Length == 2)
        {
            if (!double.TryParse(fraction[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double numerator) ||
                !double.TryParse(fraction[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double denominator) ||
                denominator == 0)
            {
                return false;
            }

            frameRate = numerator / denominator;
        }
        else if (!double.TryParse(value, NumberStyles.Float,
                     CultureInfo.InvariantCulture, out frameRate))
        {
            return false;
        }

        // Rejects NaN, infinity, zero and negative rates, so 0/1 returns false.
        return double.IsFinite(frameRate) && frameRate > 0;
    }

    /// <summary>
    /// Standard error is always redirected so RunProcess can put the tool's message into its
    /// exception. Standard output is redirected only by callers that need it.
    /// </summary>
    private static ProcessStartInfo CreateProcessStartInfo(string executable)
    {
        return new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
    }

    private static void AddArguments(ProcessStartInfo startInfo, params string[] arguments)
    {
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
    }

    /// <summary>
    /// Starts the process and returns its standard output. Standard error is read asynchronously
    /// while standard output is read synchronously, so neither pipe can fill up and stall the
    /// child. A nonzero exit code throws with the trimmed error text.
    /// </summary>
    private static string RunProcess(ProcessStartInfo startInfo)
    {
        using Process process = new() { StartInfo = startInfo };

        try
        {
            if (!process.Start()) throw new InvalidOperationException($"Failed to start {startInfo.FileName}.");
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException(
                $"{startInfo.FileName} must be installed and available on PATH.", exception);
        }

        Task<string> errorText = process.StandardError.ReadToEndAsync();
        string output = startInfo.RedirectStandardOutput ? process.StandardOutput.ReadToEnd() : string.Empty;
        process.WaitForExit();
        string error = errorText.GetAwaiter().GetResult();

        if (process.ExitCode != 0)
            throw new InvalidDataException($"{startInfo.FileName} failed: {error.Trim()}");

        return output;
    }

    /// <summary>
    /// FrameRateText keeps the unparsed fraction for ffmpeg, and FrameRate holds its value as a
    /// double.
    /// </summary>
    private sealed record MediaInfo(int Width, int Height, string FrameRateText, double FrameRate, bool HasAudio);
}
