/*
 * Immutable records carrying a plan string, hash fields and an array of patches.
 */
namespace Port.Prepare;

/// <summary>
/// Only ExpectedBodySha256 is nullable.
/// </summary>
public sealed record PatchRecord(
    string Kind,
    string SourceSha256,
    string TargetSignature,
    string? ExpectedBodySha256,
    string NewTarget,
    string Postcondition);

public sealed record PatchManifest(
    int SchemaVersion,
    string ToolVersion,
    string SourceSha256,
    string PreparedSha256,
    string Plan,
    PatchRecord[] Patches);
