/*
 * Builds a fake app package tree in a temp folder and runs ContentPreparer.Prepare on it with the
 * built port-audio-converter and its SHA-256. The tests check the converted QOA tracks, the
 * renamed gfx folder and the manifest hash on success. On failure, the pinned hash, the file
 * counts, the track names, the converter's exit code and its output header are each broken in
 * turn, and no output folder may be left behind.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using Port.Content;

namespace Port.Tests.Content;

public sealed class ContentPreparerTests : IDisposable
{
    /// <summary>
    /// The converter program copied next to the test binaries; its hash is passed as the pinned
    /// value.
    /// </summary>
    private static readonly string Converter = Path.Combine(AppContext.BaseDirectory, "port-audio-converter");
    private static readonly string[] Tracks = ["endless.wma", "epicopus.wma", "timeviking.wma"];
    private readonly string temp = Directory.CreateTempSubdirectory("content-").FullName;
    private string Root => Path.Combine(temp, "xap");
    private string Output => Path.Combine(temp, "out");

    public ContentPreparerTests()
    {
        // A tree that meets ContentInventory's counts: 91 xnb, 3 named music tracks, 9 other files.
        var xnbs = new[] { "Arial", "gfx_2/scenes/diamond", "gfx_2/scenes/face1", "gfx_2/scenes/face2", "gfx_2/scenes/heart", "gfx_2/scenes/viking" }
            .Concat(Enumerable.Range(0, 85).Select(i => $"misc/asset{i}"));
        foreach (var name in xnbs) WriteXnb(Path.Combine(Root, "Content", name + ".xnb"));
        for (var i = 0; i < 9; i++) Write(Path.Combine(Root, "Content", "data", $"level{i}.txt"), [(byte)i]);
        Directory.CreateDirectory(Path.Combine(Root, "Content", "music"));
        // ffmpeg must be on PATH; it makes a 0.4-second 440 Hz stereo sine as WMA v2, and the
        // other two tracks are copies of it.
        Run("ffmpeg", "-nostdin", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=0.4", "-ac", "2", "-c:a", "wmav2", Track(Tracks[0]));
        foreach (var track in Tracks[1..]) File.Copy(Track(Tracks[0]), Track(track));
    }

    public void Dispose() => Directory.Delete(temp, recursive: true);

    private string Track(string name) => Path.Combine(Root, "Content", "music", name);

    private static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    private static void WriteXnb(string path)
    {
        using var body = new MemoryStream();
        using var writer = new BinaryWriter(body);
        // Writes the "XNBw" header, version 5, flags 0 and a zero size, then one type reader with
        // a length-prefixed name and reader version 0.
        writer.Write("XNBw"u8); writer.Write((byte)5); writer.Write((byte)0); writer.Write(0);
        writer.Write((byte)1); writer.Write("Microsoft.Xna.Framework.Content.Texture2DReader"); writer.Write(0);
        writer.Flush();
        var bytes = body.ToArray();
        // The size field at offset 6 is patched afterwards with the full byte count.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(6), bytes.Length);
        Write(path, bytes);
    }

    /// <summary>
    /// Stderr is read asynchronously while stdout is copied, so neither pipe can fill up and stall
    /// the tool; a non-zero exit fails the test with stderr as the message.
    /// </summary>
    private static byte[] Run(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        using var output = new MemoryStream();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error.Result);
        return output.ToArray();
    }

    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    private string FakeConverter(string body)
    {
        var path = Path.Combine(temp, "fake-converter");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // 0b111_101_101 is mode 0755, needed so the shell script can be run; Windows has no Unix
        // mode to set.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    [Fact]
    public void PrepareConvertsTracksToQoaAndSealsManifest()
    {
        // Prepare returns the SHA-256 of the manifest it wrote, and the manifest records the
        // converter's hash.
        var manifestHash = ContentPreparer.Prepare(Root, Output, Converter, Sha256(Converter), "xap-hash");

        Assert.Equal(Sha256(Path.Combine(Output, "content-manifest.json")), manifestHash);
        Assert.Contains(Sha256(Converter), File.ReadAllText(Path.Combine(Output, "content-manifest.json")));
        // The source folder gfx_2 comes out as gfx.
        Assert.True(File.Exists(Path.Combine(Output, "Content", "gfx", "scenes", "viking.xnb")));
        Assert.Empty(Directory.GetFiles(Output, "*.wma", SearchOption.AllDirectories));
        foreach (var track in Tracks)
            Assert.Equal("qoaf"u8.ToArray(), File.ReadAllBytes(Path.Combine(Output, "Content", "music", Path.ChangeExtension(track, ".qoa")))[..4]);
    }

    [Theory]
    [InlineData("hash", "differs from the pinned binary")]
    [InlineData("count", "inventory differs")]
    [InlineData("track", "Unknown music track")]
    [InlineData("exit", "wma: decoder broke")]
    [InlineData("header", "must be stereo 44.1 kHz QOA")]
    public void PrepareRefusesAndWritesNothing(string fault, string message)
    {
        var converter = Converter;
        var hash = Sha256(Converter);
        switch (fault)
        {
            // The five faults are: an all-zero hash that matches no binary, one xnb fewer than 91,
            // a track renamed to a name not listed, a converter that exits 3 after writing to
            // stderr, and a converter that writes a short fixed file which Prepare rejects by its
            // header.
            case "hash": hash = new string('0', 64); break;
            case "count": File.Delete(Path.Combine(Root, "Content", "misc", "asset0.xnb")); break;
            case "track": File.Move(Track("endless.wma"), Track("bonus.wma")); break;
            case "exit": converter = FakeConverter("echo decoder broke >&2; exit 3"); break;
            case "header": converter = FakeConverter("printf 'qoaf\\000\\000\\020\\000\\001\\000\\254\\104\\024\\000\\000\\050' > \"$2\""); break;
        }
        // A fake converter gets its own real hash, so only the intended fault is hit.
        if (converter != Converter) hash = Sha256(converter);

        var error = Assert.ThrowsAny<Exception>(() => ContentPreparer.Prepare(Root, Output, converter, hash, "xap-hash"));

        Assert.Contains(message, error.Message);
        // After a refusal, temp holds only the source tree, so no output folder is left.
        Assert.Equal(new[] { Root }, Directory.GetDirectories(temp));
    }
}
