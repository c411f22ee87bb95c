/*
 * Rewrites every XNB file under an input folder as an uncompressed XNB in a new output folder,
 * keeping the relative paths. It loads an LZX decoder type by reflection from the given assembly
 * and calls its Decompress method once per compressed block. The output folder must lie inside a
 * private root and must not exist yet. For each file it checks the header, takes the payload as-is
 * or decompresses it, then rebuilds the header with the compression bit cleared and the size
 * updated.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

internal class Program {
    private static void Main(string[] args) {
        if (args.Length != 3)
            throw new ArgumentException("Usage: decode_360_xnb <FNA.dll> <input-content-dir> <new-private-output-dir>");

        Type decoderType = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetType(
            "Microsoft.Xna.Framework.Content.LzxDecoder", true
        )!;
        ConstructorInfo constructor = decoderType.GetConstructor([typeof(int)])!;
        MethodInfo decompress = decoderType.GetMethod(
            "Decompress", BindingFlags.Public | BindingFlags.Instance
        )!;
        string inputRoot = Path.GetFullPath(args[1]);
        string outputRoot = Path.GetFullPath(args[2]);
        string privateRoot = Path.GetFullPath(
            Environment.GetEnvironmentVariable("PORT_ASSET_PRIVATE")
                ?? Path.Combine(Environment.CurrentDirectory, "private")
        );
        // Appending the separator rejects the private root itself and siblings such as "private2",
        // so only a path strictly inside it passes. Case is ignored.
        if (!outputRoot.StartsWith(privateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Decoded game bytes must stay in the ignored private/ directory.");
        // Refusing an existing folder keeps earlier output from being overwritten or mixed in.
        if (Directory.Exists(outputRoot))
            throw new IOException("Output directory exists: " + outputRoot);
        Directory.CreateDirectory(outputRoot);

        foreach (string inputPath in Directory.EnumerateFiles(inputRoot, "*.xnb", SearchOption.AllDirectories)) {
            string relativePath = Path.GetRelativePath(inputRoot, inputPath);
            string outputPath = Path.Combine(outputRoot, relativePath);
            byte[] original = File.ReadAllBytes(inputPath);
            // Bytes 6–9 hold the little-endian total file size, which must equal the real length.
            if (original.Length < 10 || original[0] != 'X' || original[1] != 'N' || original[2] != 'B' ||
                BinaryPrimitives.ReadInt32LittleEndian(original.AsSpan(6, 4)) != original.Length)
                throw new InvalidDataException("Invalid XNB: " + relativePath);
            byte[] payload;
            // Bit 0x80 of byte 5 marks compression. Without it, the payload is everything after
            // the 10-byte header.
            if ((original[5] & 0x80) == 0)
                payload = original[10..];
            else {
                // Bytes 10–13 give the decompressed size and the blocks start at byte 14. The
                // output stream has a fixed size and cannot grow past it.
                int decompressedSize = BinaryPrimitives.ReadInt32LittleEndian(original.AsSpan(10, 4));
                using MemoryStream compressed = new(original, 14, original.Length - 14, writable: false);
                using MemoryStream raw = new(new byte[decompressedSize], writable: true);
                object decoder = constructor.Invoke([16]);
                while (compressed.Position < compressed.Length) {
                    int high = compressed.ReadByte();
                    int low = compressed.ReadByte();
                    if (high < 0 || low < 0) throw new EndOfStreamException(relativePath);
                    // Each block starts with big-endian lengths. For example, 12 34 means 4660
                    // compressed bytes with the default 32768 uncompressed. A first byte of 0xff
                    // means three more bytes follow and give explicit sizes.
                    int compressedLength = (high << 8) | low;
                    int uncompressedLength = 0x8000;
                    if (high == 0xff) {
                        uncompressedLength = (low << 8) | compressed.ReadByte();
                        compressedLength = (compressed.ReadByte() << 8) | compressed.ReadByte();
                    }
                    // A zero length ends the block loop.
                    if (compressedLength == 0 || uncompressedLength == 0) break;
                    long blockEnd = compressed.Position + compressedLength;
                    int result = (int)decompress.Invoke(decoder, [
                        compressed, compressedLength, raw, uncompressedLength
                    ])!;
                    if (result != 0) throw new InvalidDataException($"LZX error {result}: {relativePath}");
                    // Seeking to the end position saved before the call puts the stream on the
                    // next block header, however far the decoder read.
                    compressed.Position = blockEnd;
                }
                // The blocks must fill exactly the declared size.
                if (raw.Position != decompressedSize)
                    throw new InvalidDataException("Decompressed size mismatch: " + relativePath);
                payload = raw.ToArray();
            }
            // Preserve the TypeReader manifest and version while clearing XNA's compression flag.
            byte[] decoded = new byte[10 + payload.Length];
            Array.Copy(original, decoded, 6);
            decoded[5] &= 0x7f;
            // A 100-byte payload gives a new size of 110.
            BinaryPrimitives.WriteInt32LittleEndian(decoded.AsSpan(6, 4), decoded.Length);
            payload.CopyTo(decoded, 10);
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            File.WriteAllBytes(outputPath, decoded);
            Console.WriteLine($"{relativePath}: {original.Length} -> {decoded.Length}");
        }
    }
}
