/*
 * Finds the installed folder of Steam app 1800730 by walking Steam roots, each root's library
 * folders and the app manifest in each library. Roots come from the caller or from the Windows
 * registry. Library paths and manifest fields are pulled out of the text with regexes rather than
 * a full parser. Unreadable files and registry values are skipped, and the first existing game
 * folder wins.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Port.SetupHelper;

internal static class SteamArtLocator
{
    private const string AppId = "1800730";
    /// <summary>
    /// Matches the "path" key of newer library files; the value may contain backslash escapes such
    /// as \\ or \".
    /// </summary>
    private static readonly Regex LibraryPath = new(
        "\"path\"\\s*\"(?<value>(?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches numbered keys from the older layout, where each value is a library path.
    /// </summary>
    private static readonly Regex LegacyLibraryPath = new(
        "\"\\d+\"\\s*\"(?<value>(?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
    private static readonly Regex ManifestAppId = new(
        "\"appid\"\\s*\"" + AppId + "\"", RegexOptions.IgnoreCase);
    private static readonly Regex InstallDirectory = new(
        "\"installdir\"\\s*\"(?<value>[^\"]+)\"", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the full path of the game's folder in the first Steam library whose app manifest
    /// names it, or null. Without a given root the registered roots are searched.
    /// </summary>
    public static string? Find(string? steamRoot)
    {
        // A given root is made absolute; registry roots are used as stored.
        foreach (var root in steamRoot is null ? RegisteredRoots() : new[] { Path.GetFullPath(steamRoot) })
        {
            foreach (var library in Libraries(root))
            {
                // The legacy pattern also matches values that are not paths, such as app sizes keyed by app id.
                if (!Path.IsPathRooted(library)) continue;
                string text;
                // A missing manifest raises FileNotFoundException, an IOException, so that library
                // is skipped.
                try { text = File.ReadAllText(Path.Combine(library, "steamapps", "appmanifest_" + AppId + ".acf")); }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                    { continue; }
                var installDirectory = InstallDirectory.Match(text);
                // Both the app id and an installdir value must be present; otherwise the library
                // is skipped.
                if (!ManifestAppId.IsMatch(text) || !installDirectory.Success) continue;
                var game = Path.Combine(library, "steamapps", "common", installDirectory.Groups["value"].Value);
                if (Directory.Exists(game)) return Path.GetFullPath(game);
            }
        }
        return null;
    }

    private static IEnumerable<string> RegisteredRoots()
    {
        // Off Windows no roots are yielded, so Find without a root returns null.
        if (!OperatingSystem.IsWindows()) yield break;
        foreach (var (key, value) in new[]
        {
            ("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath"),
            ("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath"),
            ("HKEY_LOCAL_MACHINE\\SOFTWARE\\Valve\\Steam", "InstallPath")
        })
        {
            string? path;
            try { path = Microsoft.Win32.Registry.GetValue(key, value, null) as string; }
            catch (Exception failure) when (failure is System.Security.SecurityException
                or UnauthorizedAccessException) { continue; }
            // The same folder can come from several keys and is then searched again.
            if (!string.IsNullOrWhiteSpace(path)) yield return path;
        }
    }

    private static IEnumerable<string> Libraries(string root)
    {
        // The root itself is always tried as a library, even without libraryfolders.vdf.
        yield return root;
        var library = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(library)) yield break;
        string text;
        try { text = File.ReadAllText(library); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            { yield break; }
        foreach (Match match in LibraryPath.Matches(text).Cast<Match>()
            .Concat(LegacyLibraryPath.Matches(text).Cast<Match>()))
        {
            // Undoes VDF escaping, so the text D:\\SteamLibrary becomes D:\SteamLibrary; a path
            // matched by both patterns is yielded twice.
            yield return match.Groups["value"].Value.Replace("\\\\", "\\");
        }
    }
}
