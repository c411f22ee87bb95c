/*
 * Walks every file under the extraction root in ordinal path order, skips a fixed set of package
 * files, and records each file's relative path, kind, size and lowercase SHA-256 hex digest. XNB
 * files are also header-checked, and their platform, version, flags and first type reader name are
 * captured.
 */
using System.Security.Cryptography;

namespace Port.Content;

public sealed record ContentAsset(
    string Path,
    string Kind,
    long Bytes,
    string Sha256,
    string? Reader,
    char? Platform,
    byte? Version,
    byte? Flags);

public static class ContentInventory
{
    public static IReadOnlyList<ContentAsset> Read(string extractionRoot)
    {
        var root = Path.GetFullPath(extractionRoot);
        var content = Path.Combine(root, "Content");
        // Only the existence of Content is required; enumeration still starts at root, so files
        // outside Content are listed too.
        if (!Directory.Exists(content))
            throw new DirectoryNotFoundException("Content directory is missing: " + content);
        var assets = new List<ContentAsset>();
        // Ordinal sorting keeps the output order independent of culture.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
            // The exact match against the relative path means only top-level files with these
            // names are skipped.
            if (rel is "ZombiesWP7.dll" or "Background.png" or "AppManifest.xaml" or "MDILFileList.xml" or "WMAppManifest.xml" or "GameThumbnail.png" or "ZombiesWP7.gameconfig" or "content-manifest.json") continue;
            var extension = Path.GetExtension(file).ToLowerInvariant();
            var kind = extension switch { ".xnb" => "xnb", ".wma" => "wma-companion", ".ogg" => "ogg-companion", _ => "companion-data" };
            string? reader = null; char? platform = null; byte? version = null; byte? flags = null;
            if (extension == ".xnb")
            {
                using var input = File.OpenRead(file);
                using var xnb = new BinaryReader(input);
                if (xnb.ReadByte() != 'X' || xnb.ReadByte() != 'N' || xnb.ReadByte() != 'B')
                    throw new InvalidDataException("Invalid XNB magic: " + rel);
                platform = (char)xnb.ReadByte(); version = xnb.ReadByte(); flags = xnb.ReadByte();
                var declaredLength = xnb.ReadInt32();
                // The declared size must equal the actual file length, rejecting truncated or
                // padded files.
                if (declaredLength != input.Length) throw new InvalidDataException("Invalid XNB length: " + rel);
                // Bit 0x80 marks a compressed body, where the reader table cannot be read
                // directly.
                if ((flags & 0x80) != 0) throw new InvalidDataException("Compressed XNB requires separate inspection: " + rel);
                var readerCount = Read7BitInt(xnb);
                if (readerCount is < 1 or > 32) throw new InvalidDataException("Invalid XNB reader count: " + rel);
                // Only the first reader's name is kept, even when the count is above 1.
                reader = xnb.ReadString();
            }
            // A fresh stream hashes the whole file from offset zero, regardless of how far the
            // header parse read.
            using var opened = File.OpenRead(file);
            assets.Add(new ContentAsset(rel, kind, opened.Length, Convert.ToHexString(SHA256.HashData(opened)).ToLowerInvariant(), reader, platform, version, flags));
        }
        return assets;
    }

    /// <summary>
    /// Little-endian 7-bit groups, high bit meaning more follow; bytes 0x85 0x01 give 5 | (1
    /// &lt;&lt; 7) = 133. A fifth byte with its high bit still set throws.
    /// </summary>
    private static int Read7BitInt(BinaryReader input)
    {
        var result = 0;
        for (var shift = 0; shift < 35; shift += 7)
        {
            var value = input.ReadByte();
            result |= (value & 0x7F) << shift;
            if ((value & 0x80) == 0) return result;
        }
        throw new InvalidDataException("Invalid XNB reader count encoding.");
    }
}
