/*
 * Runs the macOS launcher. It shows the flashing warning, then builds the preparation tools and a
 * persistent asset store under Application Support. AssetSessionCoordinator then drives the import
 * dialogs and starts the game as a child process. The exit code is 2 off macOS, 1 after any
 * failure, and 0 otherwise. Any exception is written to stderr and then shown in an error dialog.
 */
using System.Diagnostics;
using Port.Host;
using Port.Prepare;

internal static class MacHost
{
    public static async Task<int> StartAsync()
    {
        if (!OperatingSystem.IsMacOS()) { Console.Error.WriteLine("The macOS host requires macOS."); return 2; }
        string program = AppContext.BaseDirectory;
        try
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home)) throw new IOException("macOS home folder is unavailable.");
            string data = Path.Combine(home, "Library", "Application Support", "z0mb1es-rec0mp1led");
            string assetRoot = Path.Combine(data, "assets"), saveRoot = Path.Combine(data, "saves"), pictureRoot = Path.Combine(data, "pictures");
            // A false answer from the warning ends the launcher with 0 before this method creates
            // the data folder.
            if (!await MacFlashingWarning.ShowAsync(saveRoot)) return 0;
            Directory.CreateDirectory(data);
            // ConverterHash runs here, so a converter that doesn't match its manifest throws
            // before any preparation can start.
            var tools = new GamePreparationTools(Path.Combine(program, "tools", "inspect_assembly"), Path.Combine(program, "tools", "abi", "abi_check"), program, Path.Combine(program, "config", "supported-versions.json"), Path.Combine(program, "FNA.dll"), Path.Combine(program, "Port.Bridge.dll"), Path.Combine(program, "Port.Hooks.dll"), Path.Combine(program, "tools", "port-audio-converter"), ConverterHash(program));
            IOptionalArtImporter? artImporter = null;
            string importer = Path.Combine(program, "tools", "Port.AssetImporter");
            // Optional art import is enabled only when the importer tool is packaged. The same
            // flag tells the view whether to offer the art sources.
            if (File.Exists(importer)) artImporter = new ExternalOptionalArtImporter(importer, Path.Combine(program, "tools", "decode_360_xnb"), Path.Combine(program, "FNA.dll"), Path.Combine(data, "art-work"));
            var store = new PersistentAssetStore(assetRoot, saveRoot, (xap, work, progress, token) => GamePreparationPipeline.Prepare(xap, work, tools, progress, cancellationToken: token), artImporter);
            var view = new MacImportView(program, artImporter is not null);
            bool launchFailure = false;
            await AssetSessionCoordinator.RunAsync(store, view, view, async (active, token) =>
            {
                var psi = new ProcessStartInfo(Path.Combine(program, "Z0MB1ES")) { UseShellExecute = false, WorkingDirectory = program };
                // The program directory goes first so the packaged dylibs are found. An unset
                // variable contributes an empty string after the colon.
                psi.Environment["DYLD_LIBRARY_PATH"] = program + ":" + Environment.GetEnvironmentVariable("DYLD_LIBRARY_PATH");
                foreach (var argument in new[] { "--run-managed", active.DllPath, "--content", active.ContentRoot, "--save-dir", saveRoot, "--pictures-dir", pictureRoot, "--art-store", active.ArtRoot })
                    psi.ArgumentList.Add(argument);
                using var process = Process.Start(psi) ?? throw new IOException("Could not start the game.");
                await process.WaitForExitAsync(token);
                // An exit code of 10 returns true and 0 returns false. Any other code sets the
                // failure flag, shows an error and returns false.
                if (process.ExitCode is not (0 or 10)) { launchFailure = true; view.Error("The game could not start. See the app's log for details."); return false; }
                return process.ExitCode == 10;
            });
            // The flag is needed because the coordinator returns normally even when the game
            // failed to start.
            return launchFailure ? 1 : 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            // A failure to show the dialog is only logged, so the method still returns 1.
            try { await MacDialogs.ShowAsync(program, CancellationToken.None, "error", exception.Message); } catch (Exception uiException) { Console.Error.WriteLine(uiException); }
            return 1;
        }
    }

    /// <summary>
    /// Takes the first space-separated token of the manifest, for example "&lt;hash&gt;
    /// port-audio-converter". It requires exactly 64 hex digits, hashes the converter file with
    /// SHA-256 and compares the two without regard to case. It returns the manifest hash in
    /// lowercase.
    /// </summary>
    private static string ConverterHash(string program)
    {
        string expected = File.ReadAllText(Path.Combine(program, "config", "macos-converter.sha256")).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        if (expected.Length != 64 || !expected.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid packaged converter hash.");
        using var stream = File.OpenRead(Path.Combine(program, "tools", "port-audio-converter"));
        string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Packaged macOS converter differs from its manifest.");
        return expected.ToLowerInvariant();
    }
}
