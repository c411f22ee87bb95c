/*
 * Builds a sealed content directory from an extracted XAP with a fixed inventory. Every non-music
 * file is copied and its hash checked, and each WMA track is converted in parallel through an
 * audio converter whose output is then checked for format. Five scene files are duplicated into a
 * second folder. All work happens in a staging sibling directory that is renamed onto the output
 * only after a manifest listing every input and output hash is written. The manifest's SHA-256 is
 * returned as the identity of the whole result, and any failure deletes the staging directory.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Port.Content;

/// <summary>Reconstructs the supported XAP's gameplay audio and seals its exact content boundary.</summary>
public static class ContentPreparer
{
/// <summary>
/// Hashes the converter executable and compares it with the lowercased pinned value before anything
/// runs, so a swapped binary is rejected before any output exists.
/// </summary>
public static string Prepare(string extractionRoot, string outputDirectory, string converterPath,
string expectedConverterSha256, string sourceXapSha256, Action<ContentProgress>? progress = null)
{
var converter = Path.GetFullPath(converterPath);
if (Hash(converter) != expectedConverterSha256.ToLowerInvariant())
throw new InvalidDataException("Audio converter differs from the pinned binary.");
return Prepare(extractionRoot, outputDirectory, new ProcessAudioConverter(converter, expectedConverterSha256.ToLowerInvariant()),
sourceXapSha256, progress);
}
public static string Prepare(string extractionRoot, string outputDirectory,
IContentAudioConverter converter, string sourceXapSha256, Action<ContentProgress>? progress = null)
{
ArgumentNullException.ThrowIfNull(converter);
var source = Path.GetFullPath(extractionRoot);
var output = Path.GetFullPath(outputDirectory);
// Requiring a fresh path lets the final Directory.Move publish the result in one step instead of
// merging into existing files.
if (Path.Exists(output)) throw new InvalidOperationException("Content output must be a new directory.");
if (output.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
throw new InvalidOperationException("Content output must be outside the source extraction.");
var parent = Path.GetDirectoryName(output) ?? throw new InvalidOperationException("Output must not be a drive root.");
// The identity must be exactly 64 hex digits, in either case, because it is lowercased into the
// manifest.
if (converter.ToolSha256.Length != 64 || !converter.ToolSha256.All(Uri.IsHexDigit))
throw new ArgumentException("Audio converter must provide a SHA-256 identity.", nameof(converter));
if (converter.OutputExtension is not (".ogg" or ".qoa"))
throw new ArgumentException("Audio converter must output Ogg Vorbis or QOA.", nameof(converter));
var inputs = ContentInventory.Read(source);
// Each kind count must match exactly; any extra or missing file aborts before anything is written.
if ((from c in inputs where c.Kind == "xnb" select c).Count() != 91
|| (from c in inputs where c.Kind == "wma-companion" select c).Count() != 3
|| (from c in inputs where c.Kind == "companion-data" select c).Count() != 9)
throw new InvalidDataException("Content inventory differs from the supported XAP.");
Directory.CreateDirectory(parent);
// The staging directory sits under the same parent with a random suffix, so concurrent runs cannot
// collide and the final Move is a rename within one directory.
var staging = Path.Combine(parent, $".{Path.GetFileName(output)}.stage-{Guid.NewGuid():N}");
try
{
Directory.CreateDirectory(staging);
var copied = (from c in inputs where c.Kind != "wma-companion" select c).ToArray();
progress?.Invoke(new("copy", 0, copied.Length));
// Index() yields (position, item) pairs, and progress counts completed files, from 0 up to
// copied.Length.
foreach (var (progressItem, asset) in copied.Index())
{
var destination = Path.Combine(staging, asset.Path.Replace('/', Path.DirectorySeparatorChar));
Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
File.Copy(Path.Combine(source, asset.Path.Replace('/', Path.DirectorySeparatorChar)), destination);
if (Hash(destination) != asset.Sha256) throw new InvalidDataException("Copied file changed: " + asset.Path);
progress?.Invoke(new("copy", progressItem + 1, copied.Length));
}
var music = (from c in inputs where c.Kind == "wma-companion" select c).ToArray();
// Durations are looked up before any conversion starts, so an unknown track name throws first, and
// they weight music progress by track length.
var durations = music.Select(DurationMicroseconds).ToArray();
var encoded = new long[music.Length];
var totalDuration = durations.Sum();
var progressLock = new object();
progress?.Invoke(new("music", 0, totalDuration));
// WhenAll waits for every conversion before rethrowing a failure, so no task is still writing when
// the catch block deletes staging.
Task.WhenAll(music.Select((asset, index) => Task.Run(() =>
{
Action<long>? elapsedProgress = progress is null ? null : elapsed =>
{
lock (progressLock)
{
// The lock serializes updates from parallel tasks, and each track's count is clamped to its
// duration and never moves backwards. For example, a report of 400_000_000 for endless.wma counts
// as 302_050_000.
encoded[index] = Math.Max(encoded[index], Math.Clamp(elapsed, 0, durations[index]));
progress(new("music", encoded.Sum(), totalDuration));
}
};
ConvertAudio(converter, source, staging, asset, elapsedProgress);
}))).GetAwaiter().GetResult();
// Each alias must already exist under gfx_2 and be absent under gfx, and the copy is rehashed
// against its source.
foreach (var alias in new[] { "diamond", "face1", "face2", "heart", "viking" })
{
var expanded = Path.Combine([staging, "Content", "gfx_2", "scenes", alias + ".xnb"]);
var compressed = Path.Combine([staging, "Content", "gfx", "scenes", alias + ".xnb"]);
if (!File.Exists(expanded) || File.Exists(compressed)) throw new InvalidDataException("Scene alias precondition failed: " + alias);
Directory.CreateDirectory(Path.GetDirectoryName(compressed)!);
File.Copy(expanded, compressed);
if (Hash(compressed) != Hash(expanded)) throw new InvalidDataException("Scene alias differs from source: " + alias);
}
progress?.Invoke(new("finalize", 0, 1));
// Outputs are listed before the manifest is written, so the manifest never lists itself. Paths use
// '/' and are sorted ordinally so the manifest is deterministic.
var outputs = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
.Select(path => new ContentOutput(Path.GetRelativePath(staging, path).Replace('\\', '/'), new FileInfo(path).Length, Hash(path)))
.OrderBy(asset => asset.Path, StringComparer.Ordinal).ToArray();
var manifest = new ContentManifest(2, sourceXapSha256, converter.ToolSha256.ToLowerInvariant(), inputs, outputs);
File.WriteAllText(Path.Combine(staging, "content-manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }) + "\n");
// If this rename succeeds, staging no longer exists, so a later failure leaves the published
// output in place.
Directory.Move(staging, output);
progress?.Invoke(new("finalize", 1, 1));
// The manifest records every output hash, so its own hash stands for the whole directory.
return Hash(Path.Combine(output, "content-manifest.json"));
}
catch
{
if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
throw;
}
}
/// <summary>
/// Runs the pinned tool with the input and destination paths as its only arguments. It never calls
/// onProgress, so these tracks jump to complete when ConvertAudio finishes.
/// </summary>
private sealed class ProcessAudioConverter(string tool, string hash) : IContentAudioConverter
{
public string ToolSha256 => hash;
public string OutputExtension => ".qoa";
public void Convert(string input, string destination, Action<long>? onProgress)
{
var start = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
start.ArgumentList.Add(input);
start.ArgumentList.Add(destination);
using var process = Process.Start(start) ?? throw new IOException("Could not start audio converter.");
// Standard error is drained asynchronously before waiting, so a full pipe cannot stall the child
// process.
var error = process.StandardError.ReadToEndAsync();
process.WaitForExit();
var message = error.GetAwaiter().GetResult();
if (process.ExitCode != 0) throw new InvalidDataException("Audio conversion failed for " + Path.GetFileName(input) + ": " + message.Trim());
}
}
/// <summary>
/// Produces lowercase hex, the form used by the inventory and the pinned comparisons.
/// </summary>
private static string Hash(string path)
{
using var input = File.OpenRead(path);
return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
}
/// <summary>
/// Matches only the last path segment, exactly and case-sensitively.
/// </summary>
private static long DurationMicroseconds(ContentAsset asset) => asset.Path.Split('/')[^1] switch
{
"endless.wma" => 302_050_000, "epicopus.wma" => 817_950_000, "timeviking.wma" => 907_670_000,
_ => throw new InvalidDataException("Unknown music track: " + asset.Path),
};
/// <summary>
/// The output keeps the input's relative path with its extension swapped, for example a/endless.wma
/// becoming a/endless.qoa. A missing or empty file is rejected before its format is checked.
/// </summary>
private static void ConvertAudio(IContentAudioConverter converter, string source, string staging, ContentAsset asset, Action<long>? onProgress)
{
var input = Path.Combine(source, asset.Path.Replace('/', Path.DirectorySeparatorChar));
var destinationPath = Path.ChangeExtension(asset.Path, converter.OutputExtension);
var destination = Path.Combine(staging, destinationPath.Replace('/', Path.DirectorySeparatorChar));
Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
converter.Convert(input, destination, onProgress);
if (!File.Exists(destination) || new FileInfo(destination).Length == 0) throw new InvalidDataException("Audio conversion failed for " + asset.Path + ".");
if (converter.OutputExtension == ".qoa") VerifyQoa(destination);
else VerifyOggVorbis(destination);
onProgress?.Invoke(DurationMicroseconds(asset));
}
private static void VerifyQoa(string path)
{
// QOA magic, stereo, 44.1 kHz, at most 5120 samples per frame and a file long enough to hold the first frame.
using var input = File.OpenRead(path);
// ReadExactly throws if the file is shorter than 16 bytes.
Span<byte> header = stackalloc byte[16];
input.ReadExactly(header);
var frames = BinaryPrimitives.ReadUInt32BigEndian(header[4..8]);
var frameSize = BinaryPrimitives.ReadUInt16BigEndian(header[12..14]);
var lmsSize = BinaryPrimitives.ReadUInt16BigEndian(header[14..16]);
// The rate is a 24-bit big-endian value, so bytes 00 AC 44 give 0xAC44, which is 44100. Byte 8 is
// the channel count.
if (!header[..4].SequenceEqual("qoaf"u8) || frames == 0 || header[8] != 2 ||
(header[9] << 16 | header[10] << 8 | header[11]) != 44100 ||
frameSize is > 5120 or 0 || lmsSize < 16 || input.Length < 8 + lmsSize)
throw new InvalidDataException("Converted music must be stereo 44.1 kHz QOA: " + path);
}
private static void VerifyOggVorbis(string path)
{
// Decode the first Ogg page and its Vorbis identification packet instead of trusting the extension.
using var input = File.OpenRead(path);
Span<byte> page = stackalloc byte[27];
input.ReadExactly(page);
// The checks cover the capture pattern, stream version 0, the beginning-of-stream flag 0x02 and a
// nonempty segment table.
if (!page[..4].SequenceEqual("OggS"u8) || page[4] != 0 || (page[5] & 2) == 0 || page[26] == 0) throw new InvalidDataException("Converted music is not an Ogg beginning-of-stream page: " + path);
var segmentTable = new byte[page[26]];
input.ReadExactly(segmentTable);
// Only the first lacing value is read as the packet length, and it must be at least 16 to hold the
// fields checked below.
if (segmentTable[0] < 16) throw new InvalidDataException("Converted music lacks a Vorbis identification packet: " + path);
var packet = new byte[segmentTable[0]];
input.ReadExactly(packet);
// The packet must start with type byte 1 and "vorbis"; byte 11 is the channel count and bytes 12
// to 15 are the little-endian sample rate.
if (!packet.AsSpan(0, 7).SequenceEqual("\x01vorbis"u8) || packet[11] != 2 || BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(12, 4)) != 44_100)
throw new InvalidDataException("Converted music must be stereo 44.1 kHz Ogg Vorbis: " + path);
}
/// <summary>
/// Serialized with default options, so manifest keys keep these PascalCase property names.
/// </summary>
private sealed record ContentOutput(string Path, long Bytes, string Sha256);
private sealed record ContentManifest(int SchemaVersion, string SourceXapSha256, string AudioConverterSha256,
IReadOnlyList<ContentAsset> Inputs, IReadOnlyList<ContentOutput> Outputs);
}
