/*
 * Tests the setup helper through SteamArtLocator and through its command-line verbs. Run invokes
 * those verbs via the assembly entry point with both console streams captured. The cases cover
 * finding a game folder from libraryfolders.vdf and app manifests, and writing the initial
 * flashing setting only once. They also cover the order of install argument checks before the pin,
 * and the message validate-xap gives for each kind of bad package.
 */
using System.IO.Compression;
using Port.SetupHelper;

namespace Port.Tests.Setup;

public class SetupHelperTests
{
    private static (int Code, string Output) Run(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var captured = new StringWriter();
        Console.SetOut(captured); Console.SetError(captured);
        // The helper's Main is called by reflection with the arguments as one array, and its int
        // exit code is unboxed.
        try { return ((int)typeof(InstallerEngine).Assembly.EntryPoint!.Invoke(null, [args])!, captured.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    [Theory]
    [InlineData("new", true)]
    [InlineData("legacy", true)]
    [InlineData("no-manifest", false)]
    [InlineData("relative", false)]
    public void FindReadsLibraryFoldersAndAppManifest(string layout, bool found)
    {
        // "new" and "legacy" are the two libraryfolders.vdf layouts. "no-manifest" omits the app
        // manifest and "relative" writes the library path as relative; both must fail to find the
        // game.
        var root = Directory.CreateTempSubdirectory("setup-").FullName;
        var library = Path.Combine(root, "library");
        var game = Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Game")).FullName;
        if (layout != "no-manifest")
            File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_1800730.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"1800730\"\n\t\"installdir\"\t\t\"Game\"\n}\n");
        // The steam root is the folder holding steamapps, where libraryfolders.vdf is written.
        var steam = Directory.CreateDirectory(Path.Combine(root, "steam", "steamapps")).Parent!.FullName;
        // A relative value would resolve from the working directory if it were not skipped.
        var value = (layout == "relative" ? Path.GetRelativePath(Environment.CurrentDirectory, library) : library).Replace("\\", "\\\\");
        // The new layout nests each library under a numbered key with "path" and an "apps" list.
        // The legacy layout puts the path directly on a numbered key beside unrelated keys.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), layout == "new"
            ? $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{value}\"\n\t\t\"apps\"\n\t\t{{\n\t\t\t\"1800730\"\t\t\"123\"\n\t\t}}\n\t}}\n}}\n"
            : $"\"LibraryFolders\"\n{{\n\t\"TimeNextStatsReport\"\t\t\"1593464356\"\n\t\"ContentStatsID\"\t\t\"-60064782\"\n\t\"1\"\t\t\"{value}\"\n}}\n");
        Assert.Equal(found ? game : null, SteamArtLocator.Find(steam));
        // The find-steam-art verb reports the same result, as STEAM_ART_FOUND with the folder or
        // as STEAM_ART_NOT_FOUND.
        Assert.Contains(found ? "STEAM_ART_FOUND " + game : "STEAM_ART_NOT_FOUND", Run("find-steam-art", "--steam-root", steam).Output);
    }

    [Fact]
    public void SetInitialFlashingWritesDisplayOnceAndOnlyWhenEnabled()
    {
        var saves = Path.Combine(Directory.CreateTempSubdirectory("setup-").FullName, "saves");
        // A disabled run writes nothing, not even the folder, while an enabled run writes
        // display.json.
        Assert.Equal(0, Run("set-initial-flashing", "--enabled", "false", "--save-dir", saves).Code);
        Assert.False(Directory.Exists(saves));
        Assert.Equal(0, Run("set-initial-flashing", "--enabled", "true", "--save-dir", saves).Code);
        var display = Path.Combine(saves, "display.json");
        Assert.True(Port.Prepare.FirstLaunchWarning.InitialReduceFlashing(saves));
        // Replacing display.json with "{}" shows that a later enabled run keeps an existing file
        // untouched.
        File.WriteAllText(display, "{}");
        Assert.Equal(0, Run("set-initial-flashing", "--enabled", "true", "--save-dir", saves).Code);
        Assert.Equal("{}", File.ReadAllText(display));
        // A value such as "yes" is rejected with exit 2.
        Assert.Equal(2, Run("set-initial-flashing", "--enabled", "yes", "--save-dir", saves).Code);
    }

    /// <summary>
    /// Each command is formatted with the temporary root. Usage errors exit 2 and the rest exit 1.
    /// The last case passes every argument check and fails only at the version check, and no case
    /// may create the destination.
    /// </summary>
    [Theory]
    [InlineData("install --destination {0}/d --payload {0}/p", 2, "Usage:")]
    [InlineData("install --destination {0}/d --payload {0}/p --xap {0}/x.xap --xap {0}/x.xap", 1, "Duplicate setup option.")]
    [InlineData("install --destination {0}/d --payload {0}/p --normal none", 1, "Invalid setup options.")]
    [InlineData("install --destination {0}/d --payload {0}/p --xap {0}/x.xap --other x", 1, "Invalid setup options.")]
    [InlineData("install --destination {0}/d --payload {0}/p --xap {0}/x.xap --normal none --normal-source {0}", 1, "Invalid optional art selection.")]
    [InlineData("install --destination {0}/d --payload {0}/p --xap {0}/x.xap --viking 360", 1, "Invalid optional art selection.")]
    [InlineData("install --destination {0}/d --payload {0}/p --xap {0}/d/x.xap", 1, "Move the source XAP outside")]
    [InlineData("install --destination {0}/d --payload {0}/p --xap {0}/x.xap", 1, "The XAP is not the supported version.")]
    public void InstallChecksArgumentsBeforeThePin(string command, int code, string message)
    {
        var root = Directory.CreateTempSubdirectory("setup-").FullName;
        // x.xap is a readable zip with one entry, so it can pass the archive checks but never the
        // version check.
        using (var zip = ZipFile.Open(Path.Combine(root, "x.xap"), ZipArchiveMode.Create)) zip.CreateEntry("a.txt");
        var (exit, output) = Run(string.Format(command, root).Split(' '));
        Assert.Equal(code, exit);
        Assert.Contains(message, output);
        Assert.False(Directory.Exists(Path.Combine(root, "d")));
    }

    [Theory]
    [InlineData("corrupted", "The XAP archive is corrupted or incomplete.")]
    [InlineData("unsupported", "This is a readable XAP, but its version is unsupported.")]
    [InlineData("resembles", "This package resembles the supported version but its bytes differ")]
    [InlineData("missing", "SETUP_FAILED FileNotFoundException")]
    public void ValidateXapNamesWhyAPackageFailed(string kind, string message)
    {
        var xap = Path.Combine(Directory.CreateTempSubdirectory("setup-").FullName, "game.xap");
        // Four kinds are tried. 4096 zero bytes are not a zip, and a single empty entry is
        // readable but unsupported. A missing file surfaces as SETUP_FAILED with the exception
        // name.
        if (kind == "corrupted") File.WriteAllBytes(xap, new byte[4096]);
        else if (kind != "missing")
            using (var zip = ZipFile.Open(xap, ZipArchiveMode.Create))
            {
                // 127 entries holding 76993533 bytes together is the supported package's shape.
                for (int index = 0; index < (kind == "resembles" ? 126 : 1); index++) zip.CreateEntry("e" + index);
                // The data is written in 1 MiB chunks, the last cut to what remains: 73 full
                // chunks give 76546048 bytes, plus one of 447485. Fastest compression keeps the
                // zeros quick to write.
                if (kind == "resembles")
                    using (var big = zip.CreateEntry("big", CompressionLevel.Fastest).Open())
                        for (int left = 76993533; left > 0; left -= 1 << 20) big.Write(new byte[Math.Min(left, 1 << 20)]);
            }
        // Every kind exits 1, so only the message tells them apart.
        var (code, output) = Run("validate-xap", "--xap", xap);
        Assert.Equal(1, code);
        Assert.Contains(message, output);
    }
}
