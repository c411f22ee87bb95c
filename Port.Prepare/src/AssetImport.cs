/*
 * Immutable records describe an asset import: the chosen phone XAP and optional art paths, a
 * preview of sizes and versions, and the paths of the active asset set.
 */
namespace Port.Prepare;

public sealed record ArtImport(string Kind, string Path);
public sealed record AssetImportSelection(string? PhoneXap, ArtImport? Normal, ArtImport? Viking);
public sealed record AssetImportPreview(
    string PhoneVersion,
    long SourceBytes,
    long EstimatedPeakBytes,
    long AvailableBytes,
    string? NormalVersion,
    string? VikingVersion);
public sealed record ActiveAssetSet(
    string Root,
    string DllPath,
    string ContentRoot,
    string ArtRoot,
    string PhoneVersion);
