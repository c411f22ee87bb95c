using Port.Analysis;

namespace Port.Prepare;

/// <summary>Descriptors and hashes for an immutable prepared source.</summary>
public sealed record GamePreparationResult(
    PackageIdentity Identity, string ExtractedRoot, string PreparedDllDirectory,
    string ContentDirectory);
