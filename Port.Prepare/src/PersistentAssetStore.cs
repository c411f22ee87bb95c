/*
 * Keeps a prepared game asset set under a root directory as a "current" set plus one "previous"
 * backup, each described by a manifest that lists every file's size and SHA-256. Preview validates
 * a selection and estimates the disk space an import needs. Import builds a new set in a staging
 * directory, verifies it, then swaps it in with directory moves and keeps the old set as the
 * backup. TryOpen verifies the current set and falls back to the backup when the current set fails
 * its checks. Every public entry point first checks that the asset and save locations do not
 * overlap.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Port.Prepare;

/// <summary>
/// prepare receives the XAP path, a scratch work directory, the progress callback and the token.
/// When optionalArt is null, any optional art selection is rejected.
/// </summary>
public sealed class PersistentAssetStore(string assetDirectory,string saveDirectory,Func<string,string,Action<string>?,CancellationToken,GamePreparationResult> prepare,IOptionalArtImporter? optionalArt=null)
{
    /// <summary>
    /// Written into every manifest; Verify rejects a manifest with any other number.
    /// </summary>
    private const int Format=1;
    /// <summary>
    /// Both paths are made absolute once, so CheckPaths can compare them by prefix.
    /// </summary>
    private readonly string root=Path.GetFullPath(assetDirectory),saves=Path.GetFullPath(saveDirectory);
    private string Active=>Path.Combine(root,"current");
    private string Previous=>Path.Combine(root,"previous");
    public AssetImportPreview Preview(AssetImportSelection selection)
    {
        CheckPaths();var active=TryOpen();
        // With no valid current set there is nothing to reuse, so a XAP is mandatory.
        if(selection.PhoneXap is null&&active is null)throw new InvalidDataException("A supported phone XAP is required for the first import or repair.");
        var phone=selection.PhoneXap is null?null:PreparationEngine.ValidateXap(selection.PhoneXap);
        var manifest=active is null?null:ReadManifest(Active);
        if(selection.Normal is not null and not {Kind:"i-maed-steam"or"i-maed-360"})throw new ArgumentException("Unsupported I MAED source kind.");
        if(selection.Viking is not null and not {Kind:"time-viking-360"})throw new ArgumentException("Unsupported Time Viking source kind.");
        if((selection.Normal is not null||selection.Viking is not null)&&optionalArt is null)throw new InvalidOperationException("This host has no optional art importer.");
        var normal=selection.Normal is null?((string Name,long Bytes)?)null:optionalArt!.Preview(selection.Normal.Kind,selection.Normal.Path);
        var viking=selection.Viking is null?((string Name,long Bytes)?)null:optionalArt!.Preview(selection.Viking.Kind,selection.Viking.Path);
        // Worked example: old set 100 bytes, XAP 50 bytes unpacking to 200, no art gives
        // 100*2+200*3+50*2=900. Without a XAP the old size stands in for the unpacked size, so 100
        // old bytes give 500.
        var oldBytes=manifest?.Files.Sum(file=>file.Bytes)??0;var selected=(phone?.XapBytes??0)+(normal?.Bytes??0)+(viking?.Bytes??0);
        // checked makes an overflowing estimate throw OverflowException instead of wrapping.
        var peak=checked(oldBytes*2+(phone?.UncompressedBytes??oldBytes)*3+selected*2);
        // The root may not exist yet, so the walk climbs to the nearest existing ancestor for
        // DriveInfo.
        var existing=new DirectoryInfo(root);while(!existing.Exists&&existing.Parent is not null)existing=existing.Parent;
        var drive=new DriveInfo(existing.FullName);
        // When no XAP was given, the check at the top guarantees a current set, so manifest is
        // non-null here.
        return new(phone?.SupportedVersion??manifest!.PhoneVersion,selected,peak,drive.AvailableFreeSpace,normal?.Name,viking?.Name);
    }

    public ActiveAssetSet? TryOpen()
    {
        CheckPaths();
        // When current is missing but previous exists, the backup is promoted before verification.
        if(!Directory.Exists(Active)&&Directory.Exists(Previous))Directory.Move(Previous,Active);
        if(!Directory.Exists(Active))return null;
        // Only the listed exception types trigger recovery; any other exception propagates to the
        // caller.
        try{return Verify(Active);}
        catch(Exception error) when(error is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or KeyNotFoundException)
        {
            Console.Error.WriteLine("ASSET_REPAIR_REQUIRED "+error.Message);
            if(Directory.Exists(Previous))
            {try
             {
                Verify(Previous);
                // The damaged set is moved aside under a unique name so the backup can take its
                // path.
                var failed=Path.Combine(root,".damaged-"+Guid.NewGuid().ToString("N"));
                Directory.Move(Active,failed);
                // If promoting the backup fails, the damaged set is put back and the error
                // rethrown into the filter below.
                try{Directory.Move(Previous,Active);}
                catch{Directory.Move(failed,Active);throw;}
                DeleteTree(failed);
                return Verify(Active);
             }
             catch(Exception rollback) when(rollback is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
             {
                Console.Error.WriteLine("ASSET_BACKUP_UNAVAILABLE "+rollback.Message);
             }
            }
            return null;
        }
    }

    public ActiveAssetSet Import(AssetImportSelection selection,Action<string>? progress=null,CancellationToken cancellationToken=default)
    {
        // Uses the same estimate Preview reports and refuses to start when it exceeds free space.
        var preview=Preview(selection);if(preview.EstimatedPeakBytes>preview.AvailableBytes)throw new IOException("Not enough free space for a safe import.");
        cancellationToken.ThrowIfCancellationRequested();Directory.CreateDirectory(root);
        // Stage and work sit under the root, so activation is a move within one volume. activated
        // tells the finally block whether the backup still needs restoring.
        var stage=Path.Combine(root,".stage-"+Guid.NewGuid().ToString("N"));var work=Path.Combine(root,".work-"+Guid.NewGuid().ToString("N"));var activated=false;
        try
        {
            Directory.CreateDirectory(stage);
            string phoneVersion,xapHash;
            if(selection.PhoneXap is not null)
            {
                progress?.Invoke("prepare-phone");cancellationToken.ThrowIfCancellationRequested();
                // Output of prepare is copied into the stage. The work directory is removed in the
                // finally block.
                var result=prepare(selection.PhoneXap,work,progress,cancellationToken);
                CopyTree(result.ExtractedRoot,Path.Combine(stage,"phone-original"),cancellationToken);
                CopyTree(result.PreparedDllDirectory,Path.Combine(stage,"game"),cancellationToken);
                CopyTree(result.ContentDirectory,Path.Combine(stage,"content"),cancellationToken);
                phoneVersion=result.Identity.SupportedVersion;xapHash=result.Identity.XapSha256;
            }
            else
            {
                progress?.Invoke("reuse-phone");var manifest=ReadManifest(Active);
                foreach(var directory in new[]{"phone-original","game","content"})CopyTree(Path.Combine(Active,directory),Path.Combine(stage,directory),cancellationToken);
                phoneVersion=manifest.PhoneVersion;xapHash=manifest.PhoneXapSha256;
            }
            var oldArt=Path.Combine(Active,"optional-art");var art=Path.Combine(stage,"optional-art");
            // Existing art is carried over only when the current set verifies; this TryOpen call
            // may also repair from the backup.
            if(TryOpen()is not null&&Directory.Exists(oldArt))CopyTree(oldArt,art,cancellationToken);
            if(selection.Normal is not null)
            {
                // A new normal source replaces both normal-kind folders and endless-360 before the
                // importer writes fresh output.
                foreach(var known in new[]{"i-maed-steam","i-maed-360","endless-360"})DeleteTree(Path.Combine(art,known));
                Directory.CreateDirectory(art);
                // Recorded so ReadNormalKind can put the kind into the manifest.
                File.WriteAllText(Path.Combine(art,"normal-source.json"),JsonSerializer.Serialize(new{kind=selection.Normal.Kind})+"\n");
                optionalArt!.Prepare(selection.Normal.Kind,selection.Normal.Path,Path.Combine(stage,"phone-original"),art,progress,cancellationToken);
            }
            if(selection.Viking is not null)
            {DeleteTree(Path.Combine(art,"time-viking-360"));DeleteTree(Path.Combine(art,"endless-360"));
             optionalArt!.Prepare(selection.Viking.Kind,selection.Viking.Path,Path.Combine(stage,"phone-original"),art,progress,cancellationToken);}
            // Compose runs whenever an art folder exists, including art that was only carried
            // over.
            if(optionalArt is not null&&Directory.Exists(art))optionalArt.Compose(Path.Combine(stage,"phone-original"),art,progress,cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();progress?.Invoke("verify");
            PreparedGameVerifier.Verify(Path.Combine(stage,"game","ZombiesWP7.dll"),Path.Combine(stage,"content"));
            ValidateNoLinks(stage);
            // Paths are relative with forward slashes and sorted ordinally, matching the form
            // Verify compares against.
            var files=Directory.EnumerateFiles(stage,"*",SearchOption.AllDirectories).Select(file=>new Entry(Path.GetRelativePath(stage,file).Replace('\\','/'),new FileInfo(file).Length,Hash(file))).OrderBy(file=>file.Path,StringComparer.Ordinal).ToList();
            // The manifest does not list itself; Verify exempts it from the unlisted-file check.
            File.WriteAllText(Path.Combine(stage,"asset-manifest.json"),JsonSerializer.Serialize(new Manifest(Format,phoneVersion,xapHash,ReadNormalKind(art),Directory.Exists(Path.Combine(art,"time-viking-360"))?"time-viking-360":null,files))+"\n");
            Verify(stage);cancellationToken.ThrowIfCancellationRequested();progress?.Invoke("activate");
            // Activation order: drop the old backup, demote current to previous, then move the
            // stage into current. A failed final move restores previous.
            if(Directory.Exists(Previous))DeleteTree(Previous);
            if(Directory.Exists(Active))Directory.Move(Active,Previous);
            try{Directory.Move(stage,Active);}catch{if(!Directory.Exists(Active)&&Directory.Exists(Previous))Directory.Move(Previous,Active);throw;}
            ActiveAssetSet set;
            // A new current set that fails verification is deleted and the backup restored.
            try{set=Verify(Active);}catch{DeleteTree(Active);if(Directory.Exists(Previous))Directory.Move(Previous,Active);throw;}
            activated=true;return set;
        }
        finally
        {
            BestEffortDelete(stage);BestEffortDelete(work);
            // Restores the backup whenever activation did not finish and current has gone missing.
            if(!activated&&!Directory.Exists(Active)&&Directory.Exists(Previous))Directory.Move(Previous,Active);
        }
    }

    private ActiveAssetSet Verify(string directory)
    {
        ValidateNoLinks(directory);var manifest=ReadManifest(directory);
        // The manifest needs the matching format and a non-empty file list with no repeated path.
        if(manifest.Format!=Format||manifest.Files is null||manifest.Files.Count==0||manifest.Files.Select(file=>file.Path).Distinct(StringComparer.Ordinal).Count()!=manifest.Files.Count)throw new InvalidDataException("Invalid asset manifest.");
        var listed=new HashSet<string>(StringComparer.Ordinal);
        foreach(var record in manifest.Files)
        {
            if(!Safe(record.Path)||!listed.Add(record.Path))throw new InvalidDataException("Unsafe or duplicate asset path.");
            var full=Path.Combine(directory,record.Path.Replace('/',Path.DirectorySeparatorChar));
            // Each listed file must exist, be no reparse point, and match its recorded size and
            // hash.
            if(!File.Exists(full)||new FileInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint)||new FileInfo(full).Length!=record.Bytes||Hash(full)!=record.Sha256)throw new InvalidDataException("Asset hash differs: "+record.Path);
        }
        // Any file on disk missing from the manifest fails the set. Separators are normalised to
        // match manifest paths.
        if(Directory.EnumerateFiles(directory,"*",SearchOption.AllDirectories).Any(path=>Path.GetRelativePath(directory,path)!="asset-manifest.json"&&!listed.Contains(Path.GetRelativePath(directory,path).Replace('\\','/'))))throw new InvalidDataException("Unlisted asset file.");
        var dll=Path.Combine(directory,"game","ZombiesWP7.dll");var content=Path.Combine(directory,"content");
        PreparedGameVerifier.Verify(dll,content);
        return new ActiveAssetSet(directory,dll,content,Path.Combine(directory,"optional-art"),manifest.PhoneVersion);
    }

    /// <summary>
    /// A JSON null manifest becomes InvalidDataException, so TryOpen's filter treats it as damage.
    /// </summary>
    private static Manifest ReadManifest(string directory)=>JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(directory,"asset-manifest.json")))??throw new InvalidDataException("Empty asset manifest.");

    private void CheckPaths()
    {
        // Paths are compared case-insensitively on Windows and exactly elsewhere.
        var comparison=OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal;
        // Root /data/assets with saves /data/assets/saves is rejected. /data/assets2 passes
        // because a separator is appended before the prefix test.
        if(root.Equals(saves,comparison)||root.StartsWith(saves+Path.DirectorySeparatorChar,comparison)||saves.StartsWith(root+Path.DirectorySeparatorChar,comparison))throw new ArgumentException("Asset and save locations must be separate.");
    }

    /// <summary>
    /// "game/a.dll" passes. "../a", "a//b", "a\\b" and "c:x" fail on a dot-dot, empty, backslash or
    /// colon part.
    /// </summary>
    private static bool Safe(string path)=>path.Length>0&&!Path.IsPathRooted(path)&&path.Split('/').All(part=>part.Length>0&&part is not "."and not".."&&!part.Contains('\\')&&!part.Contains(':'));
    /// <summary>
    /// Returns null when no source file exists. A file without "kind" throws KeyNotFoundException.
    /// </summary>
    private static string? ReadNormalKind(string art){var file=Path.Combine(art,"normal-source.json");if(!File.Exists(file))return null;using var document=JsonDocument.Parse(File.ReadAllText(file));return document.RootElement.GetProperty("kind").GetString();}
    /// <summary>
    /// Lowercase hex, the form stored in manifest entries.
    /// </summary>
    private static string Hash(string file){using var stream=File.OpenRead(file);return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}
    private static void CopyTree(string source,string target,CancellationToken token)
    {
        if(!Directory.Exists(source))throw new DirectoryNotFoundException(source);
        // File.Copy without overwrite throws when the destination already exists.
        foreach(var file in Directory.EnumerateFiles(source,"*",SearchOption.AllDirectories)){token.ThrowIfCancellationRequested();var destination=Path.Combine(target,Path.GetRelativePath(source,file));Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Copy(file,destination);}
    }
    private static void DeleteTree(string path){if(Directory.Exists(path))Directory.Delete(path,true);}
    /// <summary>
    /// Cleanup failures are logged, not thrown, so they never mask the import's own result or
    /// exception.
    /// </summary>
    private static void BestEffortDelete(string path){try{DeleteTree(path);}catch(Exception error) when(error is IOException or UnauthorizedAccessException){Console.Error.WriteLine("ASSET_CLEANUP_DEFERRED "+path+": "+error.Message);}}
    private static void ValidateNoLinks(string directory)
    {
        // Iterative depth-first walk. It throws on a reparse point before pushing it, so linked
        // directories are never entered.
        var pending=new Stack<string>();pending.Push(directory);
        while(pending.TryPop(out var current))
        foreach(var entry in Directory.EnumerateFileSystemEntries(current))
        {
            var attributes=File.GetAttributes(entry);
            if(attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Linked asset path is forbidden: "+entry);
            if(attributes.HasFlag(FileAttributes.Directory))pending.Push(entry);
        }
    }
    private sealed record Entry(string Path,long Bytes,string Sha256);
    private sealed record Manifest(int Format,string PhoneVersion,string PhoneXapSha256,string? NormalKind,string? VikingKind,List<Entry> Files);
}
