// Stand-in for the project's absent audio converter tool (tools/port-audio-converter <input.wma> <output.qoa>).
// It hands decoding to the system's ffmpeg (16-bit stereo PCM at 44.1 kHz on a pipe) and writes the
// result as QOA, encoded here after the public QOA format description. Nothing goes to stdout; a
// failure exits non-zero with its reason on stderr.
using System.Buffers.Binary;
using System.Diagnostics;

// Runs ffmpeg, then reads its PCM pipe in chunks of up to 5120 stereo sample pairs and hands each
// chunk to one QoaEncoder, which keeps its predictor history, weights and last scalefactor across
// frames, so each frame continues from the one before. An 8-byte placeholder goes first, and only
// after every frame is written does the code seek back and fill in the "qoaf" magic and the total
// count of samples per channel. If ffmpeg exits non-zero, nothing is decoded, or anything throws,
// the partly written output file is deleted and the exit code is 1.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: port-audio-converter <input> <output.qoa>");
    return 2;
}
try
{
    var start = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var arg in new[] { "-nostdin", "-v", "error", "-i", args[0], "-f", "s16le", "-acodec", "pcm_s16le", "-ac", "2", "-ar", "44100", "pipe:1" })
        start.ArgumentList.Add(arg);
    using var ffmpeg = Process.Start(start) ?? throw new IOException("could not start ffmpeg");
    var errors = ffmpeg.StandardError.ReadToEndAsync();
    var encoder = new QoaEncoder();
    uint total = 0;
    using (var output = File.Create(args[1]))
    {
        output.Write(new byte[8]);
        var pcm = new byte[QoaEncoder.FrameLen * QoaEncoder.Channels * 2];
        int read;
        while ((read = ffmpeg.StandardOutput.BaseStream.ReadAtLeast(pcm, pcm.Length, throwOnEndOfStream: false)) >= 4)
        {
            var samples = new short[read / 4 * 2];
            for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2));
            encoder.WriteFrame(output, samples);
            total += (uint)(samples.Length / 2);
        }
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0) throw new InvalidDataException("ffmpeg failed: " + errors.Result.Trim());
        if (total == 0) throw new InvalidDataException("no audio decoded from " + args[0]);
        var header = new byte[8];
        "qoaf"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), total);
        output.Position = 0;
        output.Write(header);
    }
    return 0;
}
catch (Exception e)
{
    if (File.Exists(args[1])) File.Delete(args[1]);
    Console.Error.WriteLine("port-audio-converter: " + e.Message);
    return 1;
}

/// <summary>QOA frame encoder: per-channel sign-sign LMS prediction, 20-sample slices with a 4-bit scalefactor and 3-bit residuals.</summary>
sealed class QoaEncoder
{
    public const int Channels = 2, FrameLen = 5120;
    const int Rate = 44100, SliceLen = 20;
    static readonly int[] ScaleFactors = [1, 7, 21, 45, 84, 138, 211, 304, 421, 562, 731, 928, 1157, 1419, 1715, 2048];
    static readonly int[] QuantTab = [7, 7, 7, 5, 5, 3, 3, 1, 0, 0, 2, 2, 4, 4, 6, 6, 6];
    static readonly double[] Dequant = [0.75, -0.75, 2.5, -2.5, 4.5, -4.5, 7, -7];
    static readonly int[,] DequantTab = new int[16, 8];
    static QoaEncoder()
    {
        for (var s = 0; s < 16; s++)
            for (var q = 0; q < 8; q++) DequantTab[s, q] = (int)Math.Round(ScaleFactors[s] * Dequant[q], MidpointRounding.AwayFromZero);
    }
    readonly int[][] history = [new int[4], new int[4]];
    readonly int[][] weights = [[0, 0, -(1 << 13), 1 << 14], [0, 0, -(1 << 13), 1 << 14]];
    readonly int[] previousScale = new int[Channels];

    public void WriteFrame(Stream output, short[] samples)
    {
        var length = samples.Length / Channels;
        var slices = (length + SliceLen - 1) / SliceLen;
        var frame = new byte[8 + Channels * 16 + slices * Channels * 8];
        frame[0] = Channels;
        frame[1] = Rate >> 16; frame[2] = (Rate >> 8) & 0xFF; frame[3] = Rate & 0xFF;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)length);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), (ushort)frame.Length);
        var at = 8;
        for (var c = 0; c < Channels; c++)
        {
            for (var i = 0; i < 4; i++) BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(at + i * 2), (short)history[c][i]);
            for (var i = 0; i < 4; i++) BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(at + 8 + i * 2), (short)weights[c][i]);
            at += 16;
        }
        for (var start = 0; start < length; start += SliceLen)
            for (var c = 0; c < Channels; c++)
            {
                var count = Math.Min(SliceLen, length - start);
                ulong best = 0, bestRank = ulong.MaxValue;
                int[] bestHistory = [], bestWeights = [];
                var bestScale = 0;
                // Try every scalefactor, starting from the previous slice's, and keep the one with the least error.
                for (var n = 0; n < 16; n++)
                {
                    var scale = (n + previousScale[c]) % 16;
                    int[] h = (int[])history[c].Clone(), w = (int[])weights[c].Clone();
                    ulong slice = (ulong)scale, rank = 0;
                    for (var i = start; i < start + count; i++)
                    {
                        int sample = samples[i * Channels + c];
                        var predicted = (w[0] * h[0] + w[1] * h[1] + w[2] * h[2] + w[3] * h[3]) >> 13;
                        var residual = sample - predicted;
                        var quantized = QuantTab[Math.Clamp(Divide(residual, scale), -8, 8) + 8];
                        var dequantized = DequantTab[scale, quantized];
                        var reconstructed = Math.Clamp(predicted + dequantized, short.MinValue, short.MaxValue);
                        var penalty = Math.Max(0, (((long)w[0] * w[0] + (long)w[1] * w[1] + (long)w[2] * w[2] + (long)w[3] * w[3]) >> 18) - 0x8ff);
                        long error = sample - reconstructed;
                        rank += (ulong)(error * error + penalty * penalty);
                        if (rank > bestRank) break;
                        var delta = dequantized >> 4;
                        for (var k = 0; k < 4; k++) w[k] += h[k] < 0 ? -delta : delta;
                        h[0] = h[1]; h[1] = h[2]; h[2] = h[3]; h[3] = reconstructed;
                        slice = slice << 3 | (uint)quantized;
                    }
                    if (rank < bestRank) (bestRank, best, bestHistory, bestWeights, bestScale) = (rank, slice, h, w, scale);
                }
                previousScale[c] = bestScale;
                history[c] = bestHistory;
                weights[c] = bestWeights;
                BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(at), best << (SliceLen - count) * 3);
                at += 8;
            }
        output.Write(frame);
    }

    static int Divide(int value, int scale)
    {
        var reciprocal = ((1 << 16) + ScaleFactors[scale] - 1) / ScaleFactors[scale];
        var n = (int)((value * (long)reciprocal + (1 << 15)) >> 16);
        return n + Math.Sign(value) - Math.Sign(n);
    }
}
