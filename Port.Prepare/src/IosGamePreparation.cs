/*
 * Builds a prepared iOS game from a XAP in a fresh workspace. It validates the package, refuses an
 * existing workspace and checks the runtime DLL set against a pinned catalog digest. It then runs
 * extraction, inventory, ABI report, IL rewrite, hook patching, content conversion and
 * verification in a fixed order, each stage reading files the earlier ones wrote. The optional
 * stage callback gets each stage name and the ABI report digest.
 */
using System.Security.Cryptography;
using Port.Analysis;
using Port.Content;

namespace Port.Prepare;
public static class IosGamePreparation
{
    /// <summary>
    /// Passed to the ABI report writer as the runtime identity.
    /// </summary>
    public const string RuntimeIdentity = ".NET 10.0.10 ios-arm64 (metadata catalog)";
    /// <summary>
    /// Compared with the lowercase hex SHA-256 of the catalog text built in Prepare.
    /// </summary>
    private const string RuntimeCatalogHash = "9a86961dec1b4e8f7ec92c8b2804ed506793975230d1c1fdd955d61cf2f236bc";

    public static GamePreparationResult Prepare(
        string xap,
        string workspace,
        string inputs,
        IContentAudioConverter converter,
        Action<string>? stage = null,
        CancellationToken cancellationToken = default)
    {
        // The XAP is validated before any runtime input tree is trusted or created.
        var package = PreparationEngine.ValidateXap(xap, cancellationToken);
        // Path.Exists is true for a file or a directory, so any existing entry stops the run
        // before anything is written.
        if (Path.Exists(workspace))
            throw new IOException("Preparation workspace must be new.");
        var abiRoot = Path.Combine(inputs, "abi-runtime");
        // Ordinal sorting by name makes the catalog text, and so its digest, independent of
        // enumeration order.
        var abiFiles = Directory.GetFiles(abiRoot, "*.dll").OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray();
        // Count names and file bytes, not just names, before any metadata report reads the catalog.
        var catalog = string.Concat(abiFiles.Select(path => Path.GetFileName(path) + " " + Hash(path) + "\n"));
        if (Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(catalog))).ToLowerInvariant() != RuntimeCatalogHash)
            throw new PreparationException("The iOS runtime metadata catalog differs from the reviewed input.");
        var preparation = Path.Combine(inputs, "preparation");
        var fna = Path.Combine(preparation, "FNA.dll");
        var bridge = Path.Combine(preparation, "Port.Bridge.dll");
        var hooksPath = Path.Combine(preparation, "Port.Hooks.dll");
        var versionsPath = Path.Combine(preparation, "supported-versions.json");
        stage?.Invoke("extract");
        var extracted = PreparationEngine.Prepare(new PreparationRequest(xap, Path.Combine(workspace, "extraction")), cancellationToken: cancellationToken);
        var xapOriginal = Path.Combine(extracted.OutputDirectory, "original-xap");
        var core = Path.Combine(xapOriginal, "ZombiesWP7.dll");
        var evidence = Path.Combine(workspace, "evidence.json");
        var abiPath = Path.Combine(workspace, "ios-abi-report.json");
        stage?.Invoke("inspect-in-process");
        GameAnalysis.WriteInventory(xap, versionsPath, evidence);
        // Cancellation is checked only between stages; the in-process analysis calls get no token.
        cancellationToken.ThrowIfCancellationRequested();
        stage?.Invoke("abi-in-process");
        GameAnalysis.WriteAbiReport(evidence, core, fna, bridge, abiPath, versionsPath, abiFiles, RuntimeIdentity);
        stage?.Invoke("ios-abi-report-sha256=" + Hash(abiPath));
        // The rewrite plan is read back from the report just written, together with the FNA,
        // bridge and runtime inputs.
        var plan = IlRewriter.ReadPinnedPlan(abiPath, fna, bridge, abiRoot);
        var outputRoot = Path.Combine(workspace, "private/prepared");
        stage?.Invoke("rewrite");
        var rewritten = IlRewriter.Rewrite(core, Path.Combine(outputRoot, "rewrite"), plan, outputRoot);
        cancellationToken.ThrowIfCancellationRequested();
        stage?.Invoke("hook");
        // Patching takes the rewritten assembly as input, alongside the unmodified core.
        var patched = GameplayPatcher.Apply(core, Path.Combine(rewritten.OutputDirectory, "ZombiesWP7.dll"), hooksPath, Path.Combine(outputRoot, "hook"), outputRoot);
        stage?.Invoke("content-in-process");
        var contentRoot = Path.Combine(workspace, "content");
        // Content comes from the extracted XAP tree and is tied to the package's XAP hash.
        ContentPreparer.Prepare(xapOriginal, contentRoot, converter, package.XapSha256, null);
        cancellationToken.ThrowIfCancellationRequested();
        // The final patched assembly and the content are verified together before a result is
        // returned.
        PreparedGameVerifier.Verify(Path.Combine(patched.OutputDirectory, "ZombiesWP7.dll"), contentRoot);
        stage?.Invoke("verified");
        return new GamePreparationResult(package, xapOriginal, patched.OutputDirectory, contentRoot);
    }

    private static string Hash(string path)
    {
        // The file is hashed as a stream rather than read fully into memory.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
