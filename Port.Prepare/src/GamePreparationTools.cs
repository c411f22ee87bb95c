namespace Port.Prepare;

/// <summary>Explicit immutable tools/inputs required to produce an integrity-bound source;
/// no executable discovery or current directory search is represented here.</summary>
public sealed record GamePreparationTools(
    string Inspector, string AbiChecker, string AbiRulesDirectory,
    string SupportedVersions, string FnaAssembly, string BridgeAssembly,
    string HooksAssembly, string AudioConverter, string AudioConverterSha256);
