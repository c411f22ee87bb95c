/*
 * Linux launcher that resolves a per-user data folder, shows the flashing-lights warning and
 * builds the asset preparation tools and store, then hands control to AssetSessionCoordinator. For
 * each active asset set the coordinator supplies, the callback starts the packaged Z0MB1ES
 * executable as a child process, passes it that set's paths and waits for it to exit. The callback
 * returns true only for exit code 10 and records any code other than 0 or 10 as a launch failure.
 * It returns 2 when not on Linux, 1 on a failure or exception, and 0 otherwise.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Port.Host;
using Port.Prepare;

internal static class LinuxHost {
	public static async Task<int> StartAsync() {
		if (!OperatingSystem.IsLinux()) {
			Console.Error.WriteLine("The Linux host requires Linux.");
			return 2;
		}
		try {
			string program = AppContext.BaseDirectory;
			string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			// A blank or relative XDG_DATA_HOME is ignored, as the XDG base directory spec treats
			// relative paths as invalid. For example, XDG_DATA_HOME=data falls back to
			// $HOME/.local/share.
			if (string.IsNullOrWhiteSpace(dataHome) || !Path.IsPathFullyQualified(dataHome)) {
				dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
			}
			string data = Path.Combine(dataHome, "z0mb1es-rec0mp1led");
			string assetRoot = Path.Combine(data, "assets");
			string saveRoot = Path.Combine(data, "saves");
			string pictureRoot = Path.Combine(data, "pictures");
			// A false result ends the launch with 0 before the data directory is even created.
			if (!await LinuxImportView.ShowFlashingWarningAsync(saveRoot)) return 0;
			Directory.CreateDirectory(data);
			// LinuxConverterHash runs while the tools are built, so a converter that fails its
			// hash check throws here and lands in the catch below.
			var tools = new GamePreparationTools(Path.Combine(program, "tools", "inspect_assembly"),
				Path.Combine(program, "tools", "abi", "abi_check"),
				program, Path.Combine(program, "config", "supported-versions.json"),
				Path.Combine(program, "FNA.dll"), Path.Combine(program, "Port.Bridge.dll"),
				Path.Combine(program, "Port.Hooks.dll"), Path.Combine(program, "tools", "port-audio-converter"),
				LinuxConverterHash(program));
			IOptionalArtImporter? optionalArt = null;
			string importer = Path.Combine(program, "tools", "Port.AssetImporter");
			// Without the packaged importer, optionalArt stays null, and the view is told to hide
			// the artwork choices.
			if (File.Exists(importer)) {
				optionalArt = new ExternalOptionalArtImporter(importer,
					Path.Combine(program, "tools", "decode_360_xnb"), Path.Combine(program, "FNA.dll"),
					Path.Combine(data, "art-work"));
			}
			var store = new PersistentAssetStore(assetRoot, saveRoot,
				(xap, work, progress, token) => GamePreparationPipeline.Prepare(xap, work, tools, progress,
					cancellationToken: token),
				optionalArt);
			using var view = new LinuxImportView(optionalArt is not null);
			bool launchFailure = false;
			await AssetSessionCoordinator.RunAsync(store, view, view, async (active, token) => {
				view.FinishProgress();
				var info = new ProcessStartInfo(Path.Combine(program, "Z0MB1ES")) {
					UseShellExecute = false, WorkingDirectory = program
				};
				// The program directory comes first, so the child resolves the packaged native
				// libraries ahead of any inherited search path.
				info.Environment["LD_LIBRARY_PATH"] = program + ":" + Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
				foreach (string argument in new[] { "--run-managed", active.DllPath, "--content", active.ContentRoot,
						"--save-dir", saveRoot, "--pictures-dir", pictureRoot, "--art-store", active.ArtRoot }) {
					info.ArgumentList.Add(argument);
				}
				using Process process = Process.Start(info) ?? throw new IOException("Could not start the game.");
				await process.WaitForExitAsync(token);
				// Exit 0 returns false and exit 10 returns true. Any other code shows a fatal
				// dialog and makes StartAsync return 1 after the coordinator finishes.
				if (process.ExitCode is not 0 and not 10) {
					launchFailure = true;
					Console.Error.WriteLine($"Game process exited with code {process.ExitCode}.");
					LinuxImportView.ShowFatal("The game exited with an error. See the app's log for details.");
					return false;
				}
				return process.ExitCode == 10;
			});
			// Closes a progress dialog that may still be open when the coordinator returns.
			view.FinishProgress();
			return launchFailure ? 1 : 0;
		} catch (Exception e) {
			Console.Error.WriteLine(e);
			LinuxImportView.ShowFatal(e.Message);
			return 1;
		}
	}
	/// <summary>
	/// Takes the first whitespace-separated token of the manifest, as in "hash  filename" lines,
	/// and requires exactly 64 hex digits. It then hashes the converter and compares the two
	/// without regard to case. The lowercase hash is returned; a bad format or a mismatch throws
	/// InvalidDataException.
	/// </summary>
	private static string LinuxConverterHash(string program) {
		string expected = File.ReadAllText(Path.Combine(program, "config", "linux-converter.sha256")).Trim()
			.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
		if (expected.Length != 64 || !expected.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid packaged converter hash.");
		using var stream = File.OpenRead(Path.Combine(program, "tools", "port-audio-converter"));
		if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Packaged Linux converter differs from its manifest.");
		return expected.ToLowerInvariant();
	}
}
