/*
 * Declares the immutable records that carry a preparation request, the source package's identity
 * (hashes, sizes and archive counts), progress reports and the final result. It also declares a
 * contract for importing optional art, and an exception that carries only a message.
 */
namespace Port.Prepare;

public sealed record PreparationRequest(string XapPath, string OutputDirectory);
public sealed record PackageIdentity(string SupportedVersion, string XapSha256, long XapBytes, string DllSha256, long DllBytes, int ArchiveEntries, long UncompressedBytes);
public sealed record PreparationProgress(string Stage, int CompletedFiles, int TotalFiles, string Path);
public sealed record PreparationResult(string OutputDirectory, PackageIdentity Input, int ExtractedFiles, string ProvenanceSha256);

public interface IOptionalArtImporter
{
    (string Name, long Bytes) Preview(string kind, string path);
    void Prepare(string kind, string path, string phoneRoot, string artRoot, Action<string>? progress, System.Threading.CancellationToken cancellationToken);
    void Compose(string phoneRoot, string artRoot, Action<string>? progress, System.Threading.CancellationToken cancellationToken);
}

public sealed class PreparationException(string message) : Exception(message);
