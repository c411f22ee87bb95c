/*
 * Runs a prepared ZombiesWP7 game assembly under a platform host and reports the outcome as
 * console lines and an exit code. Start parses and cross-checks the arguments, then verifies the
 * prepared files. It resolves the save and picture folders from the flags or from locations.ini,
 * configures the platform adapter, and constructs Game1 by reflection. A RunMonitor component is
 * attached before the game runs and supplies the figures for the RUN_END summary and the pass/fail
 * result. Exit codes are 2 for a bad command line, 0 for success or a declined warning, 1 for
 * failure, and 10 when a reimport was requested.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Port.Hooks;
using Port.Host;

internal static class RunSession {
    public static int Start(string[] args, bool enableReimport = false) {
        // Positions are fixed: args[0] is the mode switch, args[1] the prepared DLL, args[2] the
        // literal --content, and args[3] the content root. Optional flags start at index 4.
        if (args.Length < 4 || args[2] != "--content") {
            Console.Error.WriteLine("Usage: Z0MB1ES --run <prepared.dll> --content <prepared-content-root> [--frames N] [--windowed] [--save-dir <directory>] [--pictures-dir <directory>] [--probe-services] [--probe-mode normal|endless|viking] [--probe-art-toggle] [--probe-menus] [--probe-resize WIDTHxHEIGHT] [--art-store <prepared-art-root>] [--art-normal original|steam|360] [--art-viking original|360] [--art-endless original|imported]");
            return 2;
        }
        int? frames = null;
        bool windowed = false;
        bool serviceProbe = false;
        bool menuProbe = false;
        bool artToggleProbe = false;
        string? probeMode = null;
        string? saveDirectory = null;
        string? pictureDirectory = null;
        string? artStore = null;
        string? artNormal = null;
        string? artViking = null;
        string? artEndless = null;
        (int Width, int Height)? resizeProbe = null;
        for (int index = 4; index < args.Length; index++) {
            if (args[index] == "--windowed") {
                windowed = true;
            } else if (args[index] == "--probe-services") {
                serviceProbe = true;
            } else if (args[index] == "--probe-menus") {
                menuProbe = true;
            } else if (args[index] == "--probe-art-toggle") {
                artToggleProbe = true;
            } else if (args[index] == "--probe-mode" && ++index < args.Length && args[index] is "normal" or "endless" or "viking") {
                probeMode = args[index];
            } else if (args[index] == "--frames" && ++index < args.Length && int.TryParse(args[index], out int value) && value > 0) {
                frames = value;
            } else if (args[index] == "--save-dir" && ++index < args.Length && !string.IsNullOrWhiteSpace(args[index])) {
                saveDirectory = args[index];
            } else if (args[index] == "--pictures-dir" && ++index < args.Length && !string.IsNullOrWhiteSpace(args[index])) {
                pictureDirectory = args[index];
            } else if (args[index] == "--art-store" && ++index < args.Length && !string.IsNullOrWhiteSpace(args[index])) {
                artStore = args[index];
            } else if (args[index] == "--art-normal" && ++index < args.Length && args[index] is "original" or "steam" or "360") {
                artNormal = args[index];
            } else if (args[index] == "--art-viking" && ++index < args.Length && args[index] is "original" or "360") {
                artViking = args[index];
            } else if (args[index] == "--art-endless" && ++index < args.Length && args[index] is "original" or "imported" or "360") {
                artEndless = args[index];
            } else if (args[index] == "--probe-resize") {
                if (++index < args.Length) {
                    // The value is split on 'x'. For example, "800x480" gives width 800 and height
                    // 480, and is accepted only if both are at least DesktopDisplay's logical
                    // size.
                    string[] parts = args[index].Split('x');
                    if (parts.Length != 2 || !int.TryParse(parts[0], out int width) || !int.TryParse(parts[1], out int height) || width < DesktopDisplay.LogicalWidth || height < DesktopDisplay.LogicalHeight) {
                        Console.Error.WriteLine("RUN_FAIL --probe-resize expects WIDTHxHEIGHT, at least 600x360");
                        return 2;
                    }
                    resizeProbe = (width, height);
                    continue;
                }
                Console.Error.WriteLine("RUN_FAIL invalid command line");
                return 2;
            } else {
                Console.Error.WriteLine("RUN_FAIL invalid command line");
                return 2;
            }
        }
        // Mode and menu probes both need --save-dir, and service, mode and menu probes are
        // mutually exclusive. Resize and art-toggle probes are only valid alongside --probe-mode.
        // For example, --probe-resize 800x480 without --probe-mode is rejected here.
        if ((probeMode != null || menuProbe) && (saveDirectory == null || probeMode != null && serviceProbe || menuProbe && serviceProbe || menuProbe && probeMode != null) || (resizeProbe != null || artToggleProbe) && probeMode == null) {
            Console.Error.WriteLine("RUN_FAIL diagnostic probes require an isolated --save-dir and cannot be combined");
            return 2;
        }
        // Exceptions that escape on any thread are reported as stage unhandled-thread, using the
        // same output format as failures inside the try.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) => Report("unhandled-thread", eventArgs.ExceptionObject as Exception);
        // Trace output goes to the console's error stream and is flushed after every write.
        Trace.Listeners.Add(new ConsoleTraceListener(true));
        Trace.AutoFlush = true;
        try {
            bool reimportRequested = false;
            string assemblyPath = Path.GetFullPath(args[1]);
            string content = Path.GetFullPath(args[3]);
            Port.Prepare.PreparedGameVerifier.Verify(assemblyPath, content);
            // locations.ini is looked up in the parent of the content root. Folders given on the
            // command line take precedence over it.
            string location = Path.Combine(Path.GetDirectoryName(content)!, "locations.ini");
            saveDirectory ??= InstalledFolder(location, "Saves");
            pictureDirectory ??= InstalledFolder(location, "Pictures");
            var paths = new HostPaths(AppContext.BaseDirectory, content, saveDirectory, pictureDirectory, AppContext.BaseDirectory).FullPaths();
            IGameHostAdapter host = OperatingSystem.IsLinux()
                ? new LinuxGameHostAdapter()
                : OperatingSystem.IsMacOS()
                    ? new MacGameHostAdapter()
                    : new WindowsGameHostAdapter();
            host.ConfigureNativeLibraries(paths);
            host.ConfigureStorage(paths);
            // The macOS and Linux warnings read DesktopStorage.SaveDirectory, so they must come
            // after ConfigureStorage. If the user declines, the run ends with exit code 0.
            if (OperatingSystem.IsMacOS() && !MacFlashingWarning.ShowAsync(DesktopStorage.SaveDirectory).GetAwaiter().GetResult()) return 0;
            if (OperatingSystem.IsLinux() && !LinuxImportView.ShowFlashingWarningAsync(DesktopStorage.SaveDirectory).GetAwaiter().GetResult()) return 0;
            GameContent.Configure(content);
            AssetChoices.Initialize(artStore, artNormal, artViking, artEndless);
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            // The assembly's identity is checked before Game1 is looked up. Passing true to
            // GetType makes a missing type throw instead of returning null.
            if (assembly.GetName().Name != "ZombiesWP7") throw new InvalidDataException("Prepared assembly identity is not ZombiesWP7.");
            var gameType = assembly.GetType("ZombiesWP7.Game1", true)!;
            using Game game = (Game)(Activator.CreateInstance(gameType) ?? throw new InvalidDataException("Game1 construction returned null."));
            game.IsMouseVisible = false;
            game.Window.AllowUserResizing = true;
            host.ConfigureWindow(game);
            // Reimport is wired only when the caller enables it. The callback records the request
            // and exits the game loop, which turns into exit code 10 below.
            DesktopDisplay.ReimportRequested = enableReimport ? () => { reimportRequested = true; game.Exit(); } : null;
            DesktopAchievements.Configure();
            host.ConfigureInput(game);
            string contentPath = Path.Combine(content, "Content");
            if (OperatingSystem.IsLinux()) {
                // On Linux the default content manager is disposed and replaced by a case-mapped
                // manager rooted at the same Content folder. Other platforms just repoint the
                // existing manager.
                game.Content.Dispose();
                game.Content = new Port.IosGame.CaseMappedContentManager(game.Services, contentPath, Console.WriteLine);
            } else {
                game.Content.RootDirectory = contentPath;
            }
            var monitor = new RunMonitor(game, gameType, frames, windowed, serviceProbe, probeMode, menuProbe, artToggleProbe, resizeProbe);
            game.Components.Add(monitor);
            Console.WriteLine("RUN_START original=ZombiesWP7.Game1 method=Run");
            // The primary exception is logged before it is rethrown, so the outer catch can add
            // its JSON report on top of the full trace.
            try { game.Run(); } catch (Exception ex) { Console.Error.WriteLine($"RUN_PRIMARY_EXCEPTION {ex}"); throw; }
            Console.WriteLine($"RUN_END updates={monitor.Updates} frames={monitor.Frames} menuReached={monitor.MenuReached} menuAnimated={monitor.MenuAnimated} rendered={monitor.RenderedMenu} serviceScreens={monitor.ServiceScreens} serviceVerified={monitor.ServiceStatesVerified} modeProbe={probeMode} modeVerified={monitor.ModeVerified} artToggleVerified={monitor.ArtToggleVerified} menusVerified={monitor.MenusVerified} artDraws={AssetDraw.Replacements} originalDraws={AssetDraw.OriginalDraws} artUnique={AssetDraw.UsedCount} artSample={AssetDraw.UsedSample} inputSamples={DesktopInput.Samples} activeSamples={DesktopInput.ActiveSamples} mouseSamples={DesktopInput.MouseSamples} keyboardSamples={DesktopInput.KeyboardSamples} movementSeen={monitor.MovementSeen} aimSeen={monitor.AimSeen} clickSeen={monitor.ClickSeen} backSeen={monitor.BackSeen} pauseSeen={monitor.PauseSeen} hostQuit={monitor.HostQuit} timedOut={monitor.TimedOut}");
            if (reimportRequested) return 10;
            // A plain run with no frame limit and no probes succeeds whenever Run returns,
            // whatever the monitor saw.
            if (frames == null && !serviceProbe && !menuProbe && probeMode == null) return 0;
            // Otherwise success requires the menu to be reached, animated and rendered, at least 2
            // frames, no timeout, and every requested probe verified. For example, --probe-mode
            // endless with ModeVerified false returns 1.
            return monitor.MenuReached && monitor.MenuAnimated && monitor.RenderedMenu && monitor.Frames >= 2 && !monitor.TimedOut && (!serviceProbe || monitor.ServiceStatesVerified) && (probeMode == null || monitor.ModeVerified) && (!artToggleProbe || monitor.ArtToggleVerified) && (!menuProbe || monitor.MenusVerified) ? 0 : 1;
        } catch (Exception ex) {
            Report("run", ex);
            return 1;
        }
    }

    /// <summary>
    /// Reads a key only from the [Folders] section, matching section and key case-insensitively.
    /// The first match wins, and an empty value counts as absent. For example, after "[Folders]",
    /// the line "Saves= out" yields "out". An unreadable file only writes a trace warning and
    /// yields null.
    /// </summary>
    private static string? InstalledFolder(string file, string key) {
        if (!File.Exists(file)) return null;
        try {
            bool folders = false;
            foreach (string raw in File.ReadLines(file)) {
                string trimmed = raw.Trim();
                if (trimmed.StartsWith('[')) folders = trimmed.Equals("[Folders]", StringComparison.OrdinalIgnoreCase);
                else if (folders && trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return trimmed[(key.Length + 1)..].Trim() is { Length: > 0 } value ? value : null;
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Trace.TraceWarning("Could not read installed folder choices: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Writes the full exception text first, followed by a single JSON line naming the base
    /// exception's type and message. When no Exception object is available, as with a non-exception
    /// unhandled object, the type is "unknown" and the message is "Unknown error".
    /// </summary>
    private static void Report(string stage, Exception? error) {
        Exception? cause = error?.GetBaseException();
        if (error != null) Console.Error.WriteLine($"RUN_EXCEPTION {error}");
        Console.Error.WriteLine(JsonSerializer.Serialize(new { type = "run-failure", stage, exception = cause?.GetType().FullName ?? "unknown", message = cause?.Message ?? "Unknown error" }));
    }
}
