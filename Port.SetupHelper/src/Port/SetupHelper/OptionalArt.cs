/*
 * Checks and stages optional replacement artwork for a prepared port. Stage first validates the
 * selection and hashes any new source against pins embedded in the assembly. It then copies kept
 * art from the previous install's optional-art folder into a private store under the work folder.
 * Next it runs an external importer through probe, prepare, compose-endless and a final probe
 * against that store, and copies the store into the staged output. Kept art that fails its probe
 * is dropped with a warning, while a failing new source stops staging with an exception.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Port.Prepare;

namespace Port.SetupHelper;

/// <summary>
/// Normal and Viking are modes, and a source path must be given exactly when the mode imports new
/// art; Viking has no "steam" mode.
/// </summary>
internal sealed record ArtOptions(
    string Normal, string? NormalSource, string Viking, string? VikingSource)
{
    public void Validate()
    {
        // For example, Normal "steam" with a null NormalSource fails because true != false, and
        // Normal "keep" with a source fails the same way.
        if (Normal is not ("keep" or "none" or "steam" or "360")
            || Viking is not ("keep" or "none" or "360")
            || ((Normal is "steam" or "360") != (NormalSource is not null))
            || (Viking == "360") != (VikingSource is not null))
        {
            throw new ArgumentException("Invalid optional art selection.");
        }
    }
}

internal static class OptionalArt
{
    /// <summary>
    /// Returns the summary label that Stage prints after ART_VALID; any absent, linked, resized or
    /// rehashed file throws InvalidDataException before the importer ever runs.
    /// </summary>
    public static string ValidateSource(string kind, string source)
    {
        if (kind == "i-maed-steam")
        {
            using var document = Embedded("supported-steam-versions.json");
            var root = Path.GetFullPath(source);
            // The executable entry supplies both its path relative to the Steam folder and the
            // size and hash pin it is checked against.
            Check(Path.Combine(root, document.RootElement.GetProperty("executable")
                .GetProperty("path").GetString()!),
                document.RootElement.GetProperty("executable"), "Steam I MAED 1.0.0.0");
            foreach (var entry in document.RootElement.GetProperty("requiredTextures")
                .EnumerateArray())
            {
                var rel = entry.GetProperty("path").GetString()!;
                // Pinned texture paths use forward slashes; Safe rejects empty, rooted, dot,
                // backslash or drive segments before they are joined under Content.
                if (!Safe(rel)) throw new InvalidDataException("Unsafe Steam art path.");
                Check(Path.Combine(root, "Content", rel.Replace('/', Path.DirectorySeparatorChar)),
                    entry, "Steam I MAED 1.0.0.0");
            }
            return "I MAED Steam 1.0.0.0; I MAED and Endless artwork";
        }
        if (kind is "i-maed-360" or "time-viking-360")
        {
            using var document = Embedded("supported-360-versions.json");
            var id = kind == "i-maed-360" ? "zombies-360" : "viking-360";
            // Single throws if the pin file lists no title, or more than one, with this sourceId.
            var pin = document.RootElement.GetProperty("titles")
                .EnumerateArray().Single(item => item.GetProperty("sourceId").GetString() == id)
                .GetProperty("package");
            // A 360 source is one package file checked directly, not a folder.
            Check(source, pin, kind == "i-maed-360"
                ? "I MAED 360 LIVE" : "Time Viking 360 LIVE");
            return kind == "i-maed-360"
                ? "I MAED 360 pinned LIVE; 121 mapped artworks"
                : "Time Viking 360 pinned LIVE; 270 mapped artworks";
        }
        throw new ArgumentException("Unsupported optional art source.");
    }

    /// <summary>
    /// The target argument is the existing install whose optional-art folder may be reused, and
    /// work holds the private store. When originalRoot is null, the phone files are extracted from
    /// the xap.
    /// </summary>
    public static void Stage(ArtOptions options, string xap, string payload,
        string staged, string target, string work, string? originalRoot)
    {
        options.Validate();
        if (options.Normal is "steam" or "360")
        {
            Console.WriteLine("ART_VALID " + ValidateSource(options.Normal == "steam"
                ? "i-maed-steam" : "i-maed-360", options.NormalSource!));
        }
        if (options.Viking == "360")
        {
            Console.WriteLine("ART_VALID " + ValidateSource("time-viking-360",
                options.VikingSource!));
        }
        var copied = Path.Combine(target, "optional-art");
        var store = Path.Combine(work, "private", "asset-swap", "prepared");
        var normal = "";
        // The kept kind comes from the normal-source.json that a previous Stage wrote; without it,
        // folder presence decides, preferring i-maed-360 when both exist.
        if (options.Normal == "keep" && Directory.Exists(copied))
        {
            var descriptor = Path.Combine(copied, "normal-source.json");
            if (File.Exists(descriptor))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(descriptor));
                normal = document.RootElement.GetProperty("kind").GetString() ?? "";
            }
            else normal = Directory.Exists(Path.Combine(copied, "i-maed-360")) ? "i-maed-360"
                : Directory.Exists(Path.Combine(copied, "i-maed-steam")) ? "i-maed-steam" : "";
            if (normal is "i-maed-360" or "i-maed-steam")
                CopyTree(Path.Combine(copied, normal), Path.Combine(store, normal));
        }
        if (options.Viking == "keep" && Directory.Exists(Path.Combine(copied, "time-viking-360")))
            CopyTree(Path.Combine(copied, "time-viking-360"), Path.Combine(store, "time-viking-360"));
        // A newly selected source overrides any kind found while keeping.
        if (options.Normal == "steam") normal = "i-maed-steam";
        else if (options.Normal == "360") normal = "i-maed-360";
        // Leaves before the costly phone extraction when nothing is kept and nothing new is
        // requested.
        if (normal.Length == 0 && !Directory.Exists(Path.Combine(store, "time-viking-360"))
            && options.Viking != "360") return;
        if (originalRoot is null)
        {
            Console.WriteLine("STAGE art-phone-source");
            var result = PreparationEngine.Prepare(new PreparationRequest(xap,
                Path.Combine(work, "art-extraction")), null, default);
            originalRoot = Path.Combine(result.OutputDirectory, "original-xap");
        }
        if (options.Normal == "keep" && normal.Length > 0)
        {
            // A kept store that no longer fits the current phone files has its folder deleted and
            // normal cleared, so the later steps skip it.
            try { RunImporter(payload, staged, work, "probe", "--kind", normal,
                "--store", store, "--phone-root", originalRoot); }
            catch (InvalidDataException failure)
            {
                Console.Error.WriteLine("ART_KEEP_UNAVAILABLE " + normal + ": "
                    + failure.Message);
                Directory.Delete(Path.Combine(store, normal), true);
                normal = "";
            }
        }
        if (options.Viking == "keep" && Directory.Exists(Path.Combine(store, "time-viking-360")))
        {
            // Here the store folder alone marks Viking art as present, so deleting it is enough to
            // drop it.
            try { RunImporter(payload, staged, work, "probe", "--kind", "time-viking-360",
                "--store", store, "--phone-root", originalRoot); }
            catch (InvalidDataException failure)
            {
                Console.Error.WriteLine("ART_KEEP_UNAVAILABLE time-viking-360: "
                    + failure.Message);
                Directory.Delete(Path.Combine(store, "time-viking-360"), true);
            }
        }
        // Importer failures for new sources are not caught and abort staging.
        if (options.Normal is "steam" or "360") RunImporter(payload, staged, work,
            "prepare", "--kind", normal, "--source", options.NormalSource!,
            "--store", store, "--phone-root", originalRoot);
        if (options.Viking == "360") RunImporter(payload, staged, work,
            "prepare", "--kind", "time-viking-360", "--source", options.VikingSource!,
            "--store", store, "--phone-root", originalRoot);
        // Reached with nothing left only when every kept store was dropped by its probe.
        if (normal.Length == 0 && !Directory.Exists(Path.Combine(store, "time-viking-360"))) return;
        if (normal.Length > 0 || Directory.Exists(Path.Combine(store, "time-viking-360")))
        {
            // Endless artwork is composed from whichever kinds remain in the store.
            RunImporter(payload, staged, work, "compose-endless",
                "--store", store, "--phone-root", originalRoot);
        }
        Console.WriteLine("STAGE art-verify");
        RunImporter(payload, staged, work, "probe", "--store", store,
            "--phone-root", originalRoot);
        if (normal.Length > 0)
        {
            // Records the kind so that a later "keep" run can find it without guessing from folder
            // names.
            File.WriteAllText(Path.Combine(store, "normal-source.json"),
                JsonSerializer.Serialize(new { kind = normal }) + "\n");
        }
        // File.Copy does not overwrite, so the staged optional-art folder must not already hold
        // the same files.
        CopyTree(store, Path.Combine(staged, "optional-art"));
    }

    /// <summary>
    /// Runs tools/Port.AssetImporter.exe from the payload in the work folder, passing the private
    /// folder, the 360 decoder and the staged FNA.dll through environment variables. A nonzero exit
    /// becomes InvalidDataException carrying stderr, which is what Stage catches for kept art;
    /// stdout is echoed only on success.
    /// </summary>
    private static void RunImporter(string payload, string staged, string work,
        params string[] arguments)
    {
        var importer = Path.Combine(payload, "tools", "Port.AssetImporter.exe");
        if (!File.Exists(importer))
            throw new FileNotFoundException("Optional art importer is absent.", importer);
        var startInfo = new System.Diagnostics.ProcessStartInfo(importer)
        {
            WorkingDirectory = work, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        startInfo.Environment["PORT_ASSET_PRIVATE"] = Path.Combine(work, "private");
        startInfo.Environment["PORT_ASSET_DECODER"] = Path.Combine(payload,
            "tools", "decode_360_xnb.exe");
        startInfo.Environment["PORT_ASSET_FNA"] = Path.Combine(staged, "FNA.dll");
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new IOException("Could not start optional art importer.");
        // Stderr is read alongside stdout, so a child that fills the stderr pipe first cannot
        // block here.
        var errorRead = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        var error = errorRead.GetAwaiter().GetResult();
        // Both streams have ended by now; waiting makes ExitCode available.
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidDataException("Optional art import failed: " + error.Trim());
        if (output.Length > 0) Console.Write(output);
    }

    /// <summary>
    /// The name must match the manifest resource name exactly; the caller disposes the returned
    /// document.
    /// </summary>
    private static JsonDocument Embedded(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidDataException("Missing embedded art pin: " + name);
        return JsonDocument.Parse(stream);
    }

    private static bool Safe(string relative) => relative.Length > 0
        && !Path.IsPathRooted(relative) && relative.Split('/').All(part => part.Length > 0
        && part is not ("." or "..") && !part.Contains('\\') && !part.Contains(':'));

    private static void Check(string path, JsonElement pin, string label)
    {
        var info = new FileInfo(Path.GetFullPath(path));
        // A symbolic link or junction at the file is refused even if its target would match.
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException(label + ": required source is missing or linked: "
                + info.Name);
        // The size is compared first, so a wrong-sized file is rejected without hashing; the
        // lowercase hex digest must equal the pin string exactly.
        if (info.Length != pin.GetProperty("bytes").GetInt64()
            || Hash(info.FullName) != pin.GetProperty("sha256").GetString())
        {
            throw new InvalidDataException(label + ": unsupported or damaged source: " + info.Name);
        }
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Only files are copied, so empty folders in the source are not reproduced.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var output = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            File.Copy(file, output);
        }
    }

}
