/*
 * Checks that a prepared DLL and its content folder match each other and a supported source
 * package. It reads patch-manifest.json beside the DLL and content-manifest.json in the content
 * root, and checks the schema versions. It asks PreparationEngine.IsSupportedIdentity about the
 * XAP and source hash pair and compares the DLL's hash. It then confirms that every listed output
 * is safe, unique, inside the root and equal in size and SHA-256. Any mismatch throws
 * InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Port.Prepare;

public static class PreparedGameVerifier
{
    public static void Verify(string dllPath, string contentRoot)
    {
        var dll = Path.GetFullPath(dllPath);
        // The trailing separator is trimmed so the containment check below appends exactly one:
        // "/c/" becomes "/c", giving the prefix "/c/".
        var content = Path.GetFullPath(contentRoot).TrimEnd(Path.DirectorySeparatorChar);
        using var patch = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(dll)!, "patch-manifest.json")));
        if (patch.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
            throw new InvalidDataException("Unsupported patch manifest.");
        var source = patch.RootElement.GetProperty("sourceSha256").GetString();
        var expectedDll = patch.RootElement.GetProperty("preparedSha256").GetString();

        using var manifestDocument = JsonDocument.Parse(File.ReadAllText(Path.Combine(content, "content-manifest.json")));
        var root = manifestDocument.RootElement;
        var schema = root.GetProperty("SchemaVersion").GetInt32();
        if (schema is not (1 or 2)) throw new InvalidDataException("Unsupported content manifest.");
        var xap = root.GetProperty("SourceXapSha256").GetString();
        // A missing preparedSha256 is null and never equals a hex hash, so that case also fails
        // here.
        if (xap is null || source is null || !PreparationEngine.IsSupportedIdentity(xap, source) || expectedDll != Hash(dll))
            throw new InvalidDataException("Prepared DLL and content do not match a supported XAP.");
        var outputs = root.GetProperty("Outputs").EnumerateArray().ToArray();
        // Fewer than 100 entries is rejected before any file is hashed.
        if (outputs.Length < 100) throw new InvalidDataException("Prepared content manifest is incomplete.");
        // The set ignores case, so "Content/A.xnb" and "content/a.xnb" count as duplicates even on
        // case-sensitive file systems.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var output in outputs)
        {
            var relative = output.GetProperty("Path").GetString() ?? throw new InvalidDataException("Content manifest has an empty output path.");
            if (!IsSafeRelative(relative) || !seen.Add(relative))
                throw new InvalidDataException("Invalid content path: " + relative);
            var file = Path.GetFullPath(Path.Combine(content, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The full-path prefix test backs up IsSafeRelative. The size is compared before
            // hashing, so a file of the wrong length fails without being read.
            if (!file.StartsWith(content + Path.DirectorySeparatorChar, PathComparison) || !File.Exists(file)
                || new FileInfo(file).Length != output.GetProperty("Bytes").GetInt64()
                || Hash(file) != output.GetProperty("Sha256").GetString())
                throw new InvalidDataException("Prepared content differs from its manifest: " + relative);
        }
        if (!seen.Contains("Content/Arial.xnb")) throw new InvalidDataException("Prepared content is missing Arial.xnb.");
    }

    /// <summary>
    /// Paths must use only '/' and have non-empty segments with no "." or ".." and no ':'. For
    /// example, "a//b" and "Content/../x" are both rejected.
    /// </summary>
    private static bool IsSafeRelative(string path) =>
        path.Length > 0 && !Path.IsPathRooted(path) && !path.Contains('\\')
        && path.Split('/').All(part => part.Length > 0 && part is not ("." or "..") && !part.Contains(':'));
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// The hash is lowercase hex so it can be compared with the manifest strings by plain ordinal
    /// equality.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
