/*
 * Reads a raw little-endian 16-bit mono PCM file and writes a PXVA stream: a fixed header, then
 * one variable-length record per hop of 1024 samples. Each 2048-sample frame is modelled in stages
 * that share one residual buffer. Sinusoids are fitted from an FFT and subtracted, then at most
 * one transient burst is detected and a synthetic version subtracted, and what remains is
 * summarised as four band RMS levels. The order matters, because each stage measures what the
 * earlier stages left in the residual.
 */
using System.Numerics;
using System.Text;

namespace WXV.WetPaintVideo;

internal static class PxvaEncoder
{
    /// <summary>
    /// Byte count of the header written by EncodePcmFile: 4 magic + 1 version + 4 sample rate +
    /// four ushorts (8) + 4 frame count = 21.
    /// </summary>
    internal const int HeaderSize = 21;
    /// <summary>
    /// Must stay a power of two because Transform is radix-2; with HopSize at half of it,
    /// neighbouring frames share 1024 samples.
    /// </summary>
    internal const int FrameSize = 2048;
    internal const int HopSize = 1024;

    /// <summary>
    /// Also written as the byte-sized voice count in each record, so it must stay at most 255.
    /// </summary>
    private const int MaxVoices = 48;
    private const ushort KeyframePeriod = 32;
    private const double TwoPi = Math.PI * 2;
    private const double MinVoiceAmplitude = 0.001;

    /// <summary>
    /// Returns the number of frames written. That count is the sample count divided by the hop,
    /// rounded up: 3000 samples give 2 full hops plus a remainder, so 3 frames. An empty file
    /// yields a header with frame count 0 and no records.
    /// </summary>
    internal static uint EncodePcmFile(string inputPath, string outputPath, uint sampleRate)
    {
        if (sampleRate == 0 || sampleRate > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        using var pcm = new FileStream(inputPath, FileMode.Open, FileAccess.Read);
        // An odd byte length would leave a trailing half sample.
        if ((pcm.Length & 1L) != 0) throw new InvalidDataException("PCM audio contains a partial sample.");
        var sampleCount = pcm.Length / 2;
        var frameCount = sampleCount / HopSize + (sampleCount % HopSize == 0 ? 0 : 1);
        // The frame loop counter is an int, so the count must fit in one.
        if (frameCount > int.MaxValue) throw new InvalidDataException("Audio is too long for the PXVA frame count.");
        using var output = new BinaryWriter(File.Create(outputPath), Encoding.UTF8, false);
        // Header fields follow in order, little-endian as BinaryWriter writes them.
        output.Write(Encoding.ASCII.GetBytes("PXVA"));
        output.Write((byte)3);
        output.Write(sampleRate);
        output.Write((ushort)FrameSize);
        output.Write((ushort)HopSize);
        output.Write((ushort)MaxVoices);
        output.Write(KeyframePeriod);
        output.Write((uint)frameCount);
        var window = CreateHannWindow();
        var pcmBytes = new byte[FrameSize * 2];
        for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            // Each frame is fetched by seeking, so the half overlap with the previous frame is
            // re-read from the file rather than kept in memory.
            var encodedFrame = EncodeKeyframe(ReadFrame(pcm, pcmBytes, frameIndex), sampleRate, window, frameIndex);
            output.Write(encodedFrame);
        }
        return (uint)frameCount;
    }

    /// <summary>
    /// Seeks to frameIndex × 1024 samples and reads up to 2048 samples; a read past the end leaves
    /// zeros, so the final frames are zero-padded. Byte pairs combine low byte first into a signed
    /// short, scaled to [-1, 1).
    /// </summary>
    private static double[] ReadFrame(FileStream pcm, byte[] pcmBytes, int frameIndex)
    {
        // The buffer is reused across frames, so without clearing, a short read would leave the
        // previous frame's bytes in the tail.
        Array.Clear(pcmBytes);
        pcm.Position = (long)frameIndex * HopSize * 2;
        int read = 0;
        // Read may return fewer bytes than requested, so keep reading until the buffer is full or
        // the stream ends.
        while (read < pcmBytes.Length)
        {
            int r = pcm.Read(pcmBytes, read, pcmBytes.Length - read);
            if (r == 0) break;
            read += r;
        }
        var frame = new double[FrameSize];
        for (var i = 0; i + 1 < read; i += 2) { short s = (short)(pcmBytes[i] | pcmBytes[i + 1] << 8); frame[i / 2] = s / 32768.0; }
        return frame;
    }

    /// <summary>
    /// Record layout: byte 0, voice count, four noise bytes, 7 bytes per voice (id, frequency×10,
    /// amplitude×65535, phase), transient count, 3 bytes per transient. With 48 voices and one
    /// transient this is 1+1+4+336+1+3 = 346 bytes.
    /// </summary>
    private static byte[] EncodeKeyframe(double[] frame, uint sampleRate, double[] window, int frameIndex)
    {
        var voices = FindVoices(frame, sampleRate, window);
        // The copy keeps the input frame intact while the subtract steps modify the residual in
        // place.
        var residual = (double[])frame.Clone();
        SubtractVoices(residual, voices, sampleRate);
        var transients = DetectTransients(residual);
        for (var i = 0; i < transients.Count; i++) SubtractTransient(residual, transients[i], frameIndex, i);
        var noiseBands = EncodeNoiseBands(residual, sampleRate);
        using var body = new MemoryStream();
        using var writer = new BinaryWriter(body);
        writer.Write((byte)0);
        writer.Write((byte)voices.Count);
        writer.Write(noiseBands);
        foreach (var voice in voices)
        {
            writer.Write(voice.Id);
            writer.Write(voice.FrequencyQ);
            writer.Write(voice.AmplitudeQ);
            writer.Write(voice.PhaseQ);
        }
        writer.Write((byte)transients.Count);
        foreach (var transient in transients)
        {
            writer.Write(transient.Position);
            writer.Write(transient.Energy);
            writer.Write(transient.Width);
        }
        return body.ToArray();
    }

    /// <summary>
    /// Windowed FFT peaks supply candidate frequencies, strongest first. Each candidate's amplitude
    /// and phase come from a least-squares fit of a sine/cosine pair to the frame, weighted by the
    /// Hann window. Every candidate is fitted against the original frame, not a residual.
    /// </summary>
    private static List<Voice> FindVoices(double[] frame, uint sampleRate, double[] window)
    {
        var windowed = new Complex[FrameSize];
        for (var i = 0; i < FrameSize; i++) windowed[i] = new Complex(frame[i] * window[i], 0);
        Transform(windowed, false);
        var magnitudes = new double[FrameSize / 2 + 1];
        for (var i = 0; i < magnitudes.Length; i++) magnitudes[i] = windowed[i].Magnitude;
        var peaks = new List<(double Magnitude, int Bin)>();
        // Frequency is stored in tenths of a hertz in a ushort, so nothing above 6553.5 Hz is
        // representable; Nyquist is the other limit.
        var maxAudibleHz = Math.Min(65535.0 / 10, sampleRate / 2.0);
        for (var i = 1; i < magnitudes.Length - 1; i++)
        {
            // A peak must exceed its left neighbour and at least equal its right, so a flat top of
            // two equal bins counts once, at its left bin.
            if (magnitudes[i] <= magnitudes[i - 1] || magnitudes[i] < magnitudes[i + 1]) continue;
            // At 48000 Hz the bin spacing is 23.44 Hz, so bin 1 is the lowest bin that passes the
            // 20 Hz floor.
            var frequency = i * (double)sampleRate / FrameSize;
            if (frequency < 20 || frequency > maxAudibleHz) continue;
            peaks.Add((magnitudes[i], i));
        }
        peaks.Sort((left, right) => right.Magnitude.CompareTo(left.Magnitude));
        var coherentGain = window.Sum();
        var voices = new List<Voice>();
        // Up to 192 candidates are tried, since some drop out after refinement or fall below the
        // amplitude floor.
        foreach (var (seedMagnitude, seedBin) in peaks.Take(MaxVoices * 4))
        {
            double refinedBin = seedBin;
            // Parabolic interpolation on log magnitudes: left −1, centre 0, right −3 give
            // denominator −4 and offset 0.5×2/−4 = −0.25, a quarter bin toward the stronger left
            // side. The 1e-12 floor avoids log of zero.
            var left = Math.Log(Math.Max(magnitudes[seedBin - 1], 1e-12));
            var center = Math.Log(Math.Max(magnitudes[seedBin], 1e-12));
            var right = Math.Log(Math.Max(magnitudes[seedBin + 1], 1e-12));
            var denominator = left - 2 * center + right;
            if (Math.Abs(denominator) > 1e-12) refinedBin += Math.Clamp(0.5 * (left - right) / denominator, -0.5, 0.5);
            var frequency = refinedBin * sampleRate / FrameSize;
            if (frequency < 20 || frequency > maxAudibleHz) continue;
            var angleStep = TwoPi * frequency / sampleRate;
            double sineNorm = 0, cosineNorm = 0, crossTerm = 0;
            double sineProjection = 0, cosineProjection = 0;
            // Sine and cosine of the test frequency advance each sample by rotating through
            // angleStep, avoiding 2048 Sin/Cos calls.
            double angleSine = Math.Sin(angleStep), angleCosine = Math.Cos(angleStep);
            double harmonicSine = 0, harmonicCosine = 1;
            for (var i = 0; i < FrameSize; i++)
            {
                // sineNorm accumulates Σw·sin² and cosineNorm Σw·cos²; crossTerm is Σw·sin·cos,
                // and the last two sums project the frame onto sin and cos.
                sineNorm += window[i] * harmonicSine * harmonicSine;
                cosineNorm += window[i] * harmonicCosine * harmonicCosine;
                crossTerm += window[i] * harmonicSine * harmonicCosine;
                sineProjection += frame[i] * window[i] * harmonicSine;
                cosineProjection += frame[i] * window[i] * harmonicCosine;
                var nextSin = harmonicSine * angleCosine + harmonicCosine * angleSine;
                harmonicCosine = harmonicCosine * angleCosine - harmonicSine * angleSine;
                harmonicSine = nextSin;
            }
            // Cramer's rule gives gain a on sin and b on cos; a·sin x + b·cos x = A·sin(x+φ) with
            // A = √(a²+b²) and φ = atan2(b, a), the form SubtractVoices rebuilds.
            var determinant = sineNorm * cosineNorm - crossTerm * crossTerm;
            double sineGain, cosineGain, amplitude, phase;
            if (determinant > 1e-12)
            {
                sineGain = (sineProjection * cosineNorm - cosineProjection * crossTerm) / determinant;
                cosineGain = (cosineProjection * sineNorm - sineProjection * crossTerm) / determinant;
                amplitude = Math.Sqrt(sineGain * sineGain + cosineGain * cosineGain);
                phase = Math.Atan2(cosineGain, sineGain);
            }
            else
            {
                // For a singular system, the peak magnitude ×2 ÷ window sum (1023.5 here)
                // estimates sine amplitude; the phase is unknown, so it is set to 0.
                amplitude = seedMagnitude * 2.0 / Math.Max(coherentGain, 1e-12);
                phase = 0;
            }
            if (amplitude < MinVoiceAmplitude) continue;
            // Ids count up in acceptance order. The quantized fields are written out, while the
            // double fields drive subtraction, so the residual reflects unquantized parameters.
            voices.Add(new((byte)voices.Count,
                QuantizeUInt16(frequency * 10.0), QuantizeUInt16(amplitude * 65535.0), QuantizePhase(phase),
                frequency, amplitude, phase));
            if (voices.Count == MaxVoices) break;
        }
        return voices;
    }

    /// <summary>
    /// For each voice, subtracts A·sin(φ + n·step) over the whole frame, advancing the angle by
    /// rotation.
    /// </summary>
    private static void SubtractVoices(double[] residual, IReadOnlyList<Voice> voices, uint sampleRate)
    {
        foreach (var voice in voices)
        {
            var angleStep = TwoPi * voice.Frequency / sampleRate;
            var phaseSine = Math.Sin(voice.Phase);
            var phaseCosine = Math.Cos(voice.Phase);
            var angleSine = Math.Sin(angleStep);
            var angleCosine = Math.Cos(angleStep);
            for (var i = 0; i < residual.Length; i++)
            {
                residual[i] -= voice.Amplitude * phaseSine;
                var next = phaseSine * angleCosine + phaseCosine * angleSine;
                phaseCosine = phaseCosine * angleCosine - phaseSine * angleSine;
                phaseSine = next;
            }
        }
    }

    /// <summary>
    /// Finds at most one transient: the largest absolute residual sample, kept only if it is at
    /// least 0.05 and at least 4.5 × the frame RMS. Its span is the contiguous run around the peak
    /// that stays at or above a quarter of the peak.
    /// </summary>
    private static List<Transient> DetectTransients(double[] residual)
    {
        var peakIndex = 0;
        double peak = 0, energy = 0;
        for (var i = 0; i < residual.Length; i++)
        {
            var magnitude = Math.Abs(residual[i]);
            if (magnitude > peak)
            {
                peak = magnitude;
                peakIndex = i;
            }
            energy += residual[i] * residual[i];
        }
        var rms = Math.Sqrt(energy / residual.Length);
        if (peak < 0.05 || peak < 4.5 * rms) return new List<Transient>();
        var threshold = peak * 0.25;
        int start = peakIndex;
        while (start > 0 && Math.Abs(residual[start - 1]) >= threshold) start--;
        int end = peakIndex;
        while (end + 1 < residual.Length && Math.Abs(residual[end + 1]) >= threshold) end++;
        // Index 1024 maps to 127.56 → 128. A run of 80 samples gives width 9.96 → 10. Energy is
        // peak ×255, clamped, so peaks above 1.0 store 255.
        var position = (byte)Math.Clamp(Math.Round(peakIndex * 255.0 / (residual.Length - 1)), 0, 255);
        var width = (byte)Math.Clamp(Math.Max(1, Math.Round((end - start + 1) * 255.0 / residual.Length)), 1, 255);
        var transientEnergy = (byte)Math.Clamp(Math.Round(peak * 255.0), 1, 255);
        return new List<Transient> { new(position, transientEnergy, width) };
    }

    /// <summary>
    /// Rebuilds the burst from the byte fields: seeded Gaussian noise under a Gaussian envelope at
    /// the position, scaled so its largest absolute sample is Energy/255. Dividing width by 2.355
    /// treats it as the envelope's full width at half maximum.
    /// </summary>
    private static void SubtractTransient(double[] residual, Transient transient, int frameIndex, int transientIndex)
    {
        var center = transient.Position * (FrameSize - 1) / 255.0;
        var width = Math.Max(2.0, transient.Width * FrameSize / 255.0);
        var sigma = Math.Max(1.0, width / 2.355);
        // The seed depends only on frame and transient index, so repeated encodes of a frame draw
        // the same noise sequence.
        var random = new Random(unchecked(0x50585434 + frameIndex * 4 + transientIndex));
        var basis = new double[FrameSize];
        var basisPeak = 0.0;
        for (var i = 0; i < basis.Length; i++)
        {
            var normalized = (i - center) / sigma;
            basis[i] = NextGaussian(random) * Math.Exp(-0.5 * normalized * normalized);
            basisPeak = Math.Max(basisPeak, Math.Abs(basis[i]));
        }
        // An all-near-zero basis would make the scale divide by zero, so nothing is subtracted.
        if (basisPeak <= 1e-12) return;
        var amplitude = transient.Energy / 255.0 / basisPeak;
        for (var i = 0; i < residual.Length; i++) residual[i] -= basis[i] * amplitude;
    }

    /// <summary>
    /// Measures four bands (below 500 Hz, 500–3000, 3000–8000, 8000 and up) by keeping only their
    /// FFT bins, inverting, and taking the RMS of the real part ×255. No window is applied here.
    /// </summary>
    private static byte[] EncodeNoiseBands(double[] residual, uint sampleRate)
    {
        var spectrum = new Complex[FrameSize];
        for (var i = 0; i < FrameSize; i++) spectrum[i] = new(residual[i], 0);
        Transform(spectrum, false);
        (double Low, double High)[] bands = { (0, 500), (500, 3000), (3000, 8000), (8000, double.PositiveInfinity) };
        var encoded = new byte[bands.Length];
        for (var bandIndex = 0; bandIndex < bands.Length; bandIndex++)
        {
            var (low, high) = bands[bandIndex];
            var band = new Complex[FrameSize];
            for (var bin = 0; bin < spectrum.Length; bin++)
            {
                // Folding with N−bin keeps each bin with its mirror, so the band's inverse is
                // real. DC lands in the lowest band, and when Nyquist is below 8000 Hz the top
                // band encodes 0.
                var distance = Math.Min(bin, FrameSize - bin);
                var frequency = distance * (double)sampleRate / FrameSize;
                if (frequency >= low && frequency < high) band[bin] = spectrum[bin];
            }
            Transform(band, true);
            double sumSquares = 0;
            foreach (var sample in band) sumSquares += sample.Real * sample.Real;
            var rms = Math.Sqrt(sumSquares / band.Length);
            encoded[bandIndex] = (byte)Math.Clamp(Math.Round(rms * 255.0), 0, 255);
        }
        return encoded;
    }

    private static double[] CreateHannWindow()
    {
        var window = new double[FrameSize];
        // Symmetric Hann with divisor N−1: both end samples are 0 and the frame sum is 1023.5.
        for (var i = 0; i < window.Length; i++) window[i] = .5 - .5 * Math.Cos(TwoPi * i / (FrameSize - 1));
        return window;
    }

    /// <summary>
    /// Rounds ties to even, then clamps: 440.25 Hz ×10 = 4402.5 → 4402; amplitudes above 1.0 clamp
    /// to 65535.
    /// </summary>
    private static ushort QuantizeUInt16(double value) => (ushort)Math.Clamp((int)Math.Round(value), 0, ushort.MaxValue);

    /// <summary>
    /// Wraps into [0, 2π) over 65536 steps: −π/2 becomes 3π/2 → 49152, and a result rounding to
    /// 65536 masks to 0.
    /// </summary>
    private static ushort QuantizePhase(double phase)
    {
        var normalized = phase % TwoPi;
        if (normalized < 0) normalized += TwoPi;
        return (ushort)((int)Math.Round(normalized * (65536.0 / TwoPi)) & 0xFFFF);
    }

    /// <summary>
    /// Twelve uniforms minus 6 approximate a standard normal (mean 0, variance 1), bounded to ±6.
    /// </summary>
    private static double NextGaussian(Random random)
    { var sum = -6.0; for (var i = 0; i < 12; i++) sum += random.NextDouble(); return sum; }

    /// <summary>
    /// In-place iterative radix-2 FFT; the length must be a power of two. Bit-reversal reordering
    /// comes first, then butterflies of doubling length with twiddles stepped by multiplication.
    /// Forward uses e^(−2πi/len); the inverse flips the sign and divides by n.
    /// </summary>
    private static void Transform(Complex[] data, bool inverse)
    {
        var n = data.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (data[i], data[j]) = (data[j], data[i]);
        }
        for (var length = 2; length <= n; length <<= 1)
        {
            var angle = (inverse ? TwoPi : -TwoPi) / length;
            var step = new Complex(Math.Cos(angle), Math.Sin(angle));
            var half = length >> 1;
            for (var start = 0; start < n; start += length)
            {
                var current = Complex.One;
                for (var i = 0; i < half; i++)
                {
                    var even = data[start + i];
                    var odd = data[start + i + half] * current;
                    data[start + i] = even + odd;
                    data[start + i + half] = even - odd;
                    current *= step;
                }
            }
        }
        if (!inverse) return;
        for (var i = 0; i < n; i++) data[i] /= n;
    }

    private readonly record struct Voice(byte Id, ushort FrequencyQ, ushort AmplitudeQ, ushort PhaseQ,
        double Frequency, double Amplitude, double Phase);
    /// <summary>
    /// SubtractTransient rebuilds its burst from these quantized bytes, not from the detected
    /// values.
    /// </summary>
    private readonly record struct Transient(byte Position, byte Energy, byte Width);
}
