/*
 * Serves content loads from a case-insensitive map of every .xnb file under the content root,
 * built once at construction, so asset names whose casing differs from the files on disk still
 * open. Two files that differ only in casing make construction throw. OpenStream checks the name,
 * appends ".xnb", and logs when the requested casing differs from the disk's.
 */
namespace Port.IosGame;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

/// <summary>
/// Resolves content requests against a case-insensitive index of the XNB files under the content root.
/// </summary>
internal sealed class CaseMappedContentManager : ContentManager
{
    private readonly Action<string>? log;
    /// <summary>
    /// Keys are root-relative, slash-separated and include the extension, as in "gfx/zombie.xnb";
    /// values are full file paths.
    /// </summary>
    private readonly Dictionary<string, string> paths = new(StringComparer.OrdinalIgnoreCase);

    internal CaseMappedContentManager(IServiceProvider services, string root, Action<string>? log = null)
        : base(services, Path.GetFullPath(root))
    {
        this.log = log;
        foreach (var path in Directory.EnumerateFiles(RootDirectory, "*", SearchOption.AllDirectories))
        {
            if (!string.Equals(Path.GetExtension(path), ".xnb", StringComparison.OrdinalIgnoreCase)) continue;
            var relative = Path.GetRelativePath(RootDirectory, path).Replace('\\', '/');
            if (!paths.TryAdd(relative, path))
                throw new InvalidDataException("Ambiguous XNB filename casing: " + relative);
        }
        log?.Invoke("content-name-index=ready xnb=" + paths.Count);
    }

    protected override Stream OpenStream(string assetName)
    {
        var requested = assetName.Replace('\\', '/');
        // Empty names, rooted paths, and names with an empty, ".", ".." or colon-bearing segment
        // throw before lookup, so "a//b" and "../x" both fail.
        if (requested.Length == 0 || Path.IsPathRooted(requested) ||
            requested.Split('/').Any(part => part.Length == 0 || part is "." or ".." ||
                                             part.Contains(':')))
            throw new ContentLoadException("Invalid relative content name: " + assetName);
        var key = requested + ".xnb";
        if (!paths.TryGetValue(key, out var path))
            throw new ContentLoadException("Asset is absent from the verified content index: " + key);
        var actual = Path.GetRelativePath(RootDirectory, path).Replace('\\', '/');
        if (!string.Equals(key, actual, StringComparison.Ordinal))
            log?.Invoke("content-case=" + key + " -> " + actual);
        return File.OpenRead(path);
    }
}
