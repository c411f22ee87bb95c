/*
 * Installs, verifies, rolls back and finalizes a game directory prepared from one supported XAP
 * package, which is recognised by its SHA-256. Install checks its inputs and restores any leftover
 * ".previous" directory. It then copies the runtime payload into a staging folder beside the
 * target and fills it with content, either reused from a verified existing install or produced by
 * the preparation pipeline. After adding optional art, it writes install-manifest.json, verifies
 * the stage and swaps it into place. The old install stays as target.previous until
 * FinalizeInstall deletes it or Rollback moves it back. Install prints "PROGRESS n" per-mille
 * lines and "STAGE name" lines to standard output.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System;
using Port.Content;
using Port.Prepare;

namespace Port.SetupHelper;

internal static class InstallerEngine
{
    /// <summary>
    /// Expected SHA-256 digests in lowercase hex. They are compared by exact string equality with
    /// Hash output, so they must stay lowercase.
    /// </summary>
    private const string XapHash = "6b88c7fbd95444d2560b4b11e6f35d40a6c0f7abc30706155dcbccd18bc333fe";
    /// <summary>
    /// Must equal the patch manifest's sourceSha256 for a prepared DLL to be accepted.
    /// </summary>
    private const string DllHash = "7b819cb562826ae4d2592ff741877e76da0e57bfbe48192aabb79319fdb36823";
    /// <summary>
    /// Passed to the preparation tools together with the audio converter path.
    /// </summary>
    private const string AudioConverterHash = "2b44c9fa7b25cc74580ccb785eb2fbff50732f014c826c8e6e94d5aeb29607e8";
    /// <summary>
    /// When enabled, writes a default display.json only if none exists, so an existing setting is
    /// kept. FileMode.CreateNew makes the open fail rather than overwrite if the file appears
    /// between the check and the write.
    /// </summary>
    public static void SetInitialFlashing(bool enabled, string saveDirectory)
    {
        if (!enabled) return;
        var saves = Path.GetFullPath(saveDirectory);
        Directory.CreateDirectory(saves);
        var display = Path.Combine(saves, "display.json");
        if (!File.Exists(display))
            using (var stream = new FileStream(display, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
                writer.Write("{\"Mode\":\"Fullscreen\",\"Width\":600,\"Height\":360,\"VSync\":true,\"ReduceFlashing\":true}\n");
    }
    /// <summary>
    /// Checks a directory against its own install-manifest.json: format 1, the supported XAP hash,
    /// at least 100 rows, and each row safe, unique, inside root and matching in size and hash. It
    /// then cross-checks the patch and content manifests and runs PreparedGameVerifier. Any
    /// mismatch throws InvalidDataException. Progress counts Files.Length + 1 steps, and the extra
    /// step covers the final checks.
    /// </summary>
    public static void Verify(string directory, Action<int, int>? progress = null)
    {
        // Trimming the trailing separator lets root + separator act as the containment prefix
        // below; without it a root ending in a separator would give a doubled separator and no
        // file would match.
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var manifest = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(Path.Combine(root, "install-manifest.json"))) ?? throw new InvalidDataException("Install manifest is empty.");
        if (manifest.Format != 1 || manifest.SourceXapSha256 != XapHash || manifest.Files.Length < 100) throw new InvalidDataException("Unsupported install manifest.");
        // Case-insensitive, so "a.txt" and "A.txt" count as the same path and are rejected as a
        // duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        progress?.Invoke(0, manifest.Files.Length + 1);
        int completed = 0;
        foreach (var row in manifest.Files)
        {
            if (!SafeRelative(row.Path) || !seen.Add(row.Path)) throw new InvalidDataException("Invalid manifest path: " + row.Path);
            // Manifest paths use '/', which is converted to the native separator. GetFullPath
            // resolves the result, and the prefix test then rejects anything outside root.
            var fullPath = Path.GetFullPath(Path.Combine(root, row.Path.Replace('/', Path.DirectorySeparatorChar)));
            // The || chain short-circuits, so existence and length are checked before the more
            // costly hash read.
            if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath) || new FileInfo(fullPath).Length != row.Bytes || Hash(fullPath) != row.Sha256)
                throw new InvalidDataException("Installed file failed verification: " + row.Path);
            progress?.Invoke(++completed, manifest.Files.Length + 1);
        }
        // These names are checked through the seen set; their existence and hashes were already
        // confirmed by the loop.
        foreach (var required in new[] { "Z0MB1ES.exe", "ZombiesWP7.dll", "patch-manifest.json", "content-manifest.json", "Content/Arial.xnb" })
            if (!seen.Contains(required)) throw new InvalidDataException("Install is missing " + required + ".");
        using var patch = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "patch-manifest.json")));
        // The prepared DLL must come from the expected source DLL, and its current hash must equal
        // what the patch step recorded.
        if (patch.RootElement.GetProperty("sourceSha256").GetString() != DllHash || patch.RootElement.GetProperty("preparedSha256").GetString() != Hash(Path.Combine(root, "ZombiesWP7.dll")))
            throw new InvalidDataException("Prepared DLL differs from its patch manifest.");
        using var content = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "content-manifest.json")));
        if (content.RootElement.GetProperty("SourceXapSha256").GetString() != XapHash) throw new InvalidDataException("Content manifest has the wrong source.");
        // Duplicates were rejected above, so building a dictionary keyed by path cannot fail on
        // repeated keys.
        var prepared = manifest.Files.ToDictionary(row => row.Path, StringComparer.OrdinalIgnoreCase);
        // Each content output must be a manifest row with the same size and hash, so content files
        // are covered by both manifests.
        foreach (var output in content.RootElement.GetProperty("Outputs").EnumerateArray())
        {
            var path = output.GetProperty("Path").GetString()!;
            if (!SafeRelative(path) || !prepared.TryGetValue(path, out var item) || item.Bytes != output.GetProperty("Bytes").GetInt64() || item.Sha256 != output.GetProperty("Sha256").GetString())
                throw new InvalidDataException("Installed content differs from its preparation manifest: " + path);
        }
        PreparedGameVerifier.Verify(Path.Combine(root, "ZombiesWP7.dll"), root);
        progress?.Invoke(manifest.Files.Length + 1, manifest.Files.Length + 1);
    }

    /// <summary>
    /// Builds the new install in a stage directory and swaps it in only after Verify passes.
    /// Progress runs from 0 to 1000 in bands: 0-30 validation, 30-100 runtime copy, 100-850
    /// content, 850-910 art, 910-990 manifest and verify, 990-1000 commit. Creating cancelFile
    /// makes the next CheckCancelled throw OperationCanceledException; the finally block then
    /// removes the work and stage folders.
    /// </summary>
    public static void Install(string destination, string payload, string xapPath, ArtOptions art, string? cancelFile = null)
    {
        object progressLock = new();
        int lastProgress = -1;
        // Clamped and monotonic: any value at or below the last printed one is dropped, so
        // overlapping bands never move progress backward. The lock guards lastProgress and the
        // output line against concurrent callbacks.
        void Step(int value)
        {
            lock (progressLock)
            {
                value = Math.Clamp(value, 0, 1000);
                if (value <= lastProgress) return;
                lastProgress = value;
                Console.WriteLine($"PROGRESS {value}");
            }
        }
        void CheckCancelled()
        {
            if (cancelFile is not null && File.Exists(cancelFile)) throw new OperationCanceledException("Installation cancelled.");
        }
        Step(0);
        CheckCancelled();
        art.Validate();
        // Resolves the art sources to absolute paths once, so the containment checks and
        // OptionalArt see the same paths.
        art = art with { NormalSource = art.NormalSource is null ? null : Path.GetFullPath(art.NormalSource), VikingSource = art.VikingSource is null ? null : Path.GetFullPath(art.VikingSource) };
        var target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        // A root destination is refused, because target and its .previous sibling are deleted or
        // replaced as whole trees and the staging folders go in parent.
        var parent = Path.GetDirectoryName(target) ?? throw new ArgumentException("Destination cannot be a drive root.");
        if (target == Path.GetPathRoot(target)) throw new ArgumentException("Unsafe destination.");
        var payloadPath = Path.GetFullPath(payload);
        var xap = Path.GetFullPath(xapPath);
        // Art sources inside target would be moved or deleted during the swap.
        foreach (var sourceArt in new[] { art.NormalSource, art.VikingSource }.Where(path => path is not null))
        {
            var source = Path.GetFullPath(sourceArt!);
            if (source.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Move optional source art outside the installation directory.");
        }
        if (art.Normal is "steam" or "360") OptionalArt.ValidateSource(art.Normal == "steam" ? "i-maed-steam" : "i-maed-360", art.NormalSource);
        if (art.Viking == "360") OptionalArt.ValidateSource("time-viking-360", art.VikingSource);
        CheckCancelled();
        // The XAP must lie outside target and target.previous, because both may be deleted or
        // moved before preparation reads it.
        if (xap.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || xap.StartsWith(target + ".previous" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Move the source XAP outside the installation directory before setup.");
        var package = PreparationEngine.ValidateXap(xap);
        CheckCancelled();
        if (package.XapSha256 != XapHash) throw new InvalidDataException("Unsupported XAP.");
        Step(30);
        Directory.CreateDirectory(parent);
        // Random names in target's parent keep the final Directory.Move a rename on the same
        // volume.
        var work = Path.Combine(parent, ".port-work-" + Guid.NewGuid().ToString("N"));
        var stage = Path.Combine(parent, ".port-stage-" + Guid.NewGuid().ToString("N"));
        var previous = target + ".previous";
        // A leftover .previous means an earlier install was never finalized. It is verified first,
        // so if it fails Verify throws before target is touched; otherwise it is restored as
        // target.
        if (Directory.Exists(previous))
        {
            Verify(previous);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(previous, target);
        }
        try
        {
            Directory.CreateDirectory(work);
            Console.WriteLine("STAGE runtime");
            // For example, 50 of 200 files reports 30 + 3500 / 200 = 47.
            CopyTree(Path.Combine(payloadPath, "runtime"), stage, (done, total) => Step(30 + 70 * done / total));
            Step(100);
            CheckCancelled();

            // An existing install that verifies, and whose hook and bridge DLLs match the freshly
            // staged runtime, supplies prepared content without rerunning preparation. Any Verify
            // exception falls back to full preparation.
            bool reusePrepared = Directory.Exists(target);
            if (reusePrepared)
            {
                Console.WriteLine("STAGE reuse-check");
                try { Verify(target, (done, total) => Step(100 + 80 * done / total)); }
                catch { reusePrepared = false; }
                // Preparation takes the staged Port.Bridge.dll and Port.Hooks.dll as inputs, so a
                // differing version forces a fresh preparation.
                if (reusePrepared && (Hash(Path.Combine(target, "Port.Hooks.dll")) != Hash(Path.Combine(stage, "Port.Hooks.dll")) ||
                    Hash(Path.Combine(target, "Port.Bridge.dll")) != Hash(Path.Combine(stage, "Port.Bridge.dll"))))
                    reusePrepared = false;
            }
            // Stays null on the reuse path, where nothing is extracted. OptionalArt.Stage receives
            // it as is.
            string? extracted = null;
            if (reusePrepared)
            {
                Console.WriteLine("STAGE reuse");
                using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(target, "content-manifest.json")));
                var outputs = manifest.RootElement.GetProperty("Outputs").EnumerateArray().ToArray();
                // File.Copy without overwrite throws if the runtime copy already placed a file at
                // that path.
                for (int index = 0; index < outputs.Length; index++)
                {
                    var relative = outputs[index].GetProperty("Path").GetString()!;
                    if (!SafeRelative(relative)) throw new InvalidDataException("Unsafe prepared content path.");
                    var source = Path.Combine(target, relative.Replace('/', Path.DirectorySeparatorChar));
                    var temporary = Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(temporary)!);
                    File.Copy(source, temporary);
                    // For example, output 10 of 40 reports 180 + 5700 / 40 = 322.
                    Step(180 + 570 * (index + 1) / outputs.Length);
                }
                foreach (var file in new[] { "ZombiesWP7.dll", "patch-manifest.json", "content-manifest.json" }) File.Copy(Path.Combine(target, file), Path.Combine(stage, file));
                Step(850);
                CheckCancelled();
            }
            else
            {
                Console.WriteLine("STAGE extract");
            // Prepares into work/base. Named stages map to fixed points, extraction file counts
            // map to 100-330, and copy, music and other sub-steps map to 500-545, 545-790 and
            // 790-810. Every callback also checks for cancellation.
            var prepared = GamePreparationPipeline.Prepare(xap, Path.Combine(work, "base"), new GamePreparationTools(
                Path.Combine(payloadPath, "tools", "inspect_assembly.exe"), Path.Combine(payloadPath, "tools", "abi", "abi_check.exe"),
                Path.Combine(payloadPath, "tools", "abi"), Path.Combine(payloadPath, "config", "supported-versions.json"),
                Path.Combine(stage, "FNA.dll"), Path.Combine(stage, "Port.Bridge.dll"), Path.Combine(stage, "Port.Hooks.dll"),
                Path.Combine(payloadPath, "tools", "port-audio-converter.exe"), AudioConverterHash),
                step => { Console.WriteLine("STAGE " + step); Step(step switch { "extract" => 100, "inspect" => 330, "abi" => 370, "rewrite" => 410, "hook" => 470, _ => 500 }); CheckCancelled(); },
                step => { Step(100 + 230 * step.CompletedFiles / Math.Max(1, step.TotalFiles)); CheckCancelled(); },
                step => { var permille = (int)(step.Completed * 1000L / Math.Max(1L, step.Total));
                    // Permille is computed with long arithmetic, and Math.Max avoids division by
                    // zero. For example, 3 of 12 in "music" gives permille 250 and reports 545 +
                    // 61 = 606.
                    Step(step.Stage switch { "copy" => 500 + 45 * permille / 1000, "music" => 545 + 245 * permille / 1000, _ => 790 + 20 * permille / 1000 });
                    CheckCancelled();
                });
            CheckCancelled();
            extracted = prepared.ExtractedRoot;
            File.Copy(Path.Combine(prepared.PreparedDllDirectory, "ZombiesWP7.dll"), Path.Combine(stage, "ZombiesWP7.dll"));
            File.Copy(Path.Combine(prepared.PreparedDllDirectory, "patch-manifest.json"), Path.Combine(stage, "patch-manifest.json"));
            CopyTree(prepared.ContentDirectory, stage, (done, total) => Step(810 + 40 * done / total));
            Step(850);
            }
            Console.WriteLine("STAGE art");
            // Receives target, work and extracted, which is null when content was reused.
            OptionalArt.Stage(art, xap, payloadPath, stage, target, work, extracted);
            Step(910);
            CheckCancelled();
            Console.WriteLine("STAGE verify");
            // The manifest lists whatever the stage holds, and Verify then rereads it. The stage
            // therefore must already contain the patch manifest, content manifest and required
            // files.
            WriteManifest(stage, package.XapSha256, (done, total) => Step(910 + 45 * done / total));
            Verify(stage, (done, total) => Step(955 + 30 * done / total));
            CheckCancelled();
            Console.WriteLine("STAGE commit");
            Step(990);
            // Commit: the old install becomes .previous and the stage is renamed into target. If
            // that rename fails, the old install is moved back and the error is rethrown.
            if (Directory.Exists(target)) Directory.Move(target, previous);
            try { Directory.Move(stage, target); }
            catch
            {
                if (Directory.Exists(previous)) Directory.Move(previous, target);
                throw;
            }
        }
        finally
        {
            // Runs on success, failure and cancellation. After a successful commit the stage no
            // longer exists, so only work is removed.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
        Step(1000);
    }

    /// <summary>
    /// Without a .previous, the current install is verified and then deleted, so an unrecognised
    /// directory throws instead of being removed. With one, the backup is verified, replaces
    /// target, and is verified again in its new place.
    /// </summary>
    public static void Rollback(string destination)
    {
        var target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        var previous = target + ".previous";
        if (!Directory.Exists(previous))
        {
            if (Directory.Exists(target)) { Verify(target); Directory.Delete(target, true); }
            return;
        }
        Verify(previous);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(previous, target);
        Verify(target);
    }

    /// <summary>
    /// Verifies the current install, then deletes the backup. After this, Rollback can only remove
    /// the install.
    /// </summary>
    public static void FinalizeInstall(string destination)
    {
        var target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        Verify(target);
        var previous = target + ".previous";
        if (Directory.Exists(previous)) Directory.Delete(previous, true);
    }

    /// <summary>
    /// Hashes every file under root, stores relative paths with '/', sorts them ordinally, and
    /// writes format 1 with the given XAP hash. Files are enumerated before the manifest and report
    /// are written, so neither file is listed.
    /// </summary>
    private static void WriteManifest(string root, string sourceHash, Action<int, int>? progress = null)
    {
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToArray();
        var rows = new List<FileRow>(files.Length);
        progress?.Invoke(0, files.Length + 1);
        for (int index = 0; index < files.Length; index++)
        {
            var path = files[index];
            rows.Add(new(Path.GetRelativePath(root, path).Replace('\\', '/'), new FileInfo(path).Length, Hash(path)));
            progress?.Invoke(index + 1, files.Length + 1);
        }
        var manifest = rows.OrderBy(row => row.Path, StringComparer.Ordinal).ToArray();
        File.WriteAllText(Path.Combine(root, "install-manifest.json"), JsonSerializer.Serialize(new InstallManifest(1, sourceHash, manifest), new JsonSerializerOptions { WriteIndented = true }) + "\n");
        File.WriteAllText(Path.Combine(root, "install-report.txt"), $"Supported XAP SHA-256: {sourceHash}\nVerified files: {manifest.Length}\n");
        progress?.Invoke(files.Length + 1, files.Length + 1);
    }

    /// <summary>
    /// Copies every file under source into destination, keeping the relative layout; File.Copy
    /// throws if a file already exists. Starting with a total of at least 1, and reporting (1, 1)
    /// when source is empty, keeps callers' done / total from dividing by zero.
    /// </summary>
    private static void CopyTree(string source, string destination, Action<int, int>? progress = null)
    {
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
        Directory.CreateDirectory(destination);
        var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToArray();
        progress?.Invoke(0, Math.Max(1, files.Length));
        for (int index = 0; index < files.Length; index++)
        {
            var src = files[index];
            var target = Path.Combine(destination, Path.GetRelativePath(source, src));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(src, target);
            progress?.Invoke(index + 1, files.Length);
        }
        if (files.Length == 0) progress?.Invoke(1, 1);
    }
    /// <summary>
    /// Accepts only non-empty, non-rooted, '/'-separated paths with no empty, ".", ".." or
    /// backslash-containing segment. For example, "Content/Arial.xnb" passes, while "Content//a",
    /// "../x" and "a\b" fail.
    /// </summary>
    private static bool SafeRelative(string path) => path.Length > 0 && !Path.IsPathRooted(path) && path.Split('/').All(part => part.Length > 0 && part != "." && part != ".." && !part.Contains('\\'));
    /// <summary>
    /// Lowercase hex SHA-256 of the file contents, the form used by every manifest comparison here.
    /// </summary>
    private static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }
    /// <summary>
    /// The shape of install-manifest.json; System.Text.Json takes the property names from the
    /// record parameters.
    /// </summary>
    private sealed record InstallManifest(int Format, string SourceXapSha256, FileRow[] Files);
    private sealed record FileRow(string Path, long Bytes, string Sha256);
}
