/*
 * Opens files below a configured content root and refuses names that could reach outside it;
 * Configure must run before OpenStream.
 */
namespace Port.Hooks;

public static class GameContent
{
    private static string? root;

    public static void Configure(string contentRoot)
    {
        root = Path.GetFullPath(contentRoot).TrimEnd(Path.DirectorySeparatorChar);
    }

    public static Stream OpenStream(string name)
    {
        if (root is null) throw new InvalidOperationException("Game content root is not configured.");
        if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name))
            throw new InvalidDataException("Invalid game content path.");
        // Both slash styles are accepted; empty, ".", ".." and colon-bearing segments are refused,
        // so "a//b" and "c:x" both fail.
        string normalised = name.Replace('\\', '/');
        if (normalised.Split('/').Any(segment => segment.Length == 0 || segment is "." or ".." ||
            segment.Contains(':')))
            throw new InvalidDataException("Invalid game content path.");
        string path = Path.GetFullPath(Path.Combine(root,
            normalised.Replace('/', Path.DirectorySeparatorChar)));
        // Requiring the separator after root keeps a sibling such as root2 from passing; case is
        // ignored only on Windows.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ?
            StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Game content path escapes its root.");
        return File.OpenRead(path);
    }
}
