using System.IO;
using System.Text.RegularExpressions;

namespace Port.SetupHelper;

internal static class SteamArtLocator
{
    /// <summary>
    /// Steam app id used to find this game's manifest in each library.
    /// </summary>
    private const string AppId = "1800730";
    private static readonly Regex LibraryPath = new(
        "\"path\"\\s*\"(?<value>(?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches the older flat format, where libraries are listed as numbered keys with plain path
    /// values.
    /// </summary>
    private static readonly Regex LegacyLibraryPath = new(
        "\"\\d+\"\\s*\"(?<value>(?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
    private static readonly Regex ManifestAppId = new(
        "\"appid\"\\s*\"" + AppId + "\"", RegexOptions.IgnoreCase);
    private static readonly Regex InstallDirectory = new(
        "\"installdir\"\\s*\"(?<value>[^\"]+)\"", RegexOptions.IgnoreCase);

    /// <summary>
    /// Steam install roots read from the registry. Per-user is checked before machine-wide.
    /// Unreadable keys are skipped, and duplicates are not removed.
    /// </summary>
    private static IEnumerable<string> RegisteredRoots()
    {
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
            if (!string.IsNullOrWhiteSpace(path)) yield return path;
        }
    }

    private static IEnumerable<string> Libraries(string root)
    {
        // The Steam root is itself a library even when libraryfolders.vdf is missing.
        yield return root;
        var library = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(library)) yield break;
        string text;
        try { text = File.ReadAllText(library); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            { yield break; }
        // Both patterns run on the same text, so a path can be yielded more than once.
        foreach (Match match in LibraryPath.Matches(text).Cast<Match>()
            .Concat(LegacyLibraryPath.Matches(text).Cast<Match>()))
        {
            // VDF escapes a backslash as two backslashes, so "C:\\\\Games" becomes "C:\\Games".
            yield return match.Groups["value"].Value.Replace("\\\\", "\\");
        }
    }
}
