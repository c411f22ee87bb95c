/*
 * Writes one plain XNB and one LZX-compressed XNB with the same body, runs the decode_360_xnb tool
 * on the folder with FNA.dll, and expects both outputs, including the one in a subfolder, to equal
 * the plain file byte for byte.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace Port.Tests.Decode;

public sealed class DecodeXnbTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("decode-").FullName;

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Builds an "XNBx" file with version 5, the given flags byte and the total length at offset 6;
    /// the body follows from byte 10, and flags 0x80 marks it as compressed.
    /// </summary>
    private static byte[] Xnb(byte flags, byte[] rest)
    {
        var bytes = new byte[10 + rest.Length];
        "XNBx"u8.CopyTo(bytes); bytes[4] = 5; bytes[5] = flags;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(6), bytes.Length);
        rest.CopyTo(bytes, 10);
        return bytes;
    }

    private static byte[] Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }

    [Fact]
    public void DecodeKeepsUncompressedXnbAndExpandsLzx()
    {
        var body = Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray();
        // One uncompressed LZX block: intel flag 0, type 3 and the 24-bit length in two
        // most-significant-bit-first 16-bit little-endian words, then R0-R2 and the raw bytes.
        var header = (uint)(3 << 28 | body.Length << 4);
        var lzx = new byte[] { (byte)(header >> 16), (byte)(header >> 24), (byte)header, (byte)(header >> 8), 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 }
            .Concat(body).ToArray();
        // 0xff introduces an explicit frame size, here body.Length, followed by the block size
        // lzx.Length, each as two big-endian bytes.
        var compressed = new byte[] { 0, 0, 0, 0, 0xff, 0, (byte)body.Length, 0, (byte)lzx.Length }.Concat(lzx).ToArray();
        // The first four bytes are the decompressed size that a compressed XNB puts before the LZX
        // data.
        BinaryPrimitives.WriteInt32LittleEndian(compressed, body.Length);
        var input = Path.Combine(temp, "Content");
        var plain = Write(Path.Combine(input, "plain.xnb"), Xnb(0, body));
        Write(Path.Combine(input, "gfx", "packed.xnb"), Xnb(0x80, compressed));
        var output = Path.Combine(temp, "private", "decoded");

        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "decode_360_xnb"),
            [Path.Combine(AppContext.BaseDirectory, "FNA.dll"), input, output]) { RedirectStandardError = true };
        // PORT_ASSET_PRIVATE is set to the folder that contains the output folder.
        start.Environment["PORT_ASSET_PRIVATE"] = Path.Combine(temp, "private");
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.True(process.ExitCode == 0, error);
        Assert.Equal(plain, File.ReadAllBytes(Path.Combine(output, "plain.xnb")));
        Assert.Equal(plain, File.ReadAllBytes(Path.Combine(output, "gfx", "packed.xnb")));
    }
}
