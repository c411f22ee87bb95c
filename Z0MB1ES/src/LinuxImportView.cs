/*
 * Drives the Linux import interface through zenity child processes. Each question, list,
 * file-selection and error dialog is its own process, and its exit code and standard output become
 * the answer. Import progress is one long-running pulsating dialog fed over standard input. The
 * progress field holds that process between Progress calls, and FinishProgress closes it;
 * ChooseAsync, Error and Dispose call FinishProgress first. The optionalArt flag drops every
 * artwork choice when no importer is packaged.
 */
using System.Diagnostics;
using Port.Host;
using Port.Prepare;

internal sealed class LinuxImportView(bool optionalArt) : IGameFilePicker, IAssetImportView, IDisposable {
	/// <summary>
	/// Null whenever no progress dialog is open; Progress sets it and FinishProgress clears it.
	/// </summary>
	private Process? progress;
	public static Task<bool> ShowFlashingWarningAsync(string saveDirectory) =>
		FirstLaunchWarning.EnsureAsync(saveDirectory, async enabled => {
			string message = ("This game was designed with flashing visuals as part of its original art style. Reduce Flashing reduces some menu and gameplay effects, but flashing visuals can still occur with that setting enabled.\n\n" +
				"This game is not recommended for people with photosensitive epilepsy or other sensitivity to flashing lights. Continue only if you understand this warning.\n\n" +
				"You can change Reduce Flashing later in Settings → Graphics.").Replace("\n\n", " ");
			string ok = enabled ? "Reduce Flashing & Continue" : "Continue";
			string changeChoice = enabled ? "Standard Effects & Continue" : "Reduce Flashing & Continue";
			string? answer = await Dialog(CancellationToken.None, changeChoice, new[] { "--question", "--default-cancel",
				"--no-markup", "--width=480",
				"--title=Flashing lights warning", "--text=" + message, "--ok-label=" + ok,
				"--cancel-label=Quit", "--extra-button=" + changeChoice });
			// A null answer is returned as null. OK gives empty output, which keeps the current
			// setting. The extra button returns its own label and flips the setting; for example,
			// with enabled true, "Standard Effects & Continue" yields false. Anything else throws.
			return answer switch {
				null => null,
				"" => enabled,
				var value when value == changeChoice => !enabled,
				_ => throw new IOException("Unexpected flashing lights warning response.")
			};
		});
	public async Task<ImportChoices?> ChooseAsync(bool hasValidInstall, CancellationToken token) {
		FinishProgress();
		// On a fresh install the user is asked step by step; otherwise a checklist picks which
		// sources to reimport.
		if (!hasValidInstall) {
			if (!await Question("Import the supported phone XAP to start playing?", "Choose XAP", token)) return null;
			// With no importer, only the phone XAP is imported, and no artwork questions are
			// asked.
			if (!optionalArt) return new(true, false, null, false);
			string? normalKind = await Question("Add optional I MAED artwork now?", "Add artwork", token)
				? await ChooseNormalKind(token) : null;
			bool vikingArt = await Question("Add optional Time Viking artwork now?", "Add artwork", token);
			return new(true, normalKind is not null, normalKind, vikingArt);
		}
		// The checklist prints the checked labels joined by '|'. Cancelling, or checking nothing,
		// yields null or empty, and the method returns null.
		string? selected = await Dialog(token, "--list", "--checklist", "--title=Reimport assets",
			"--text=Select sources to replace or add. Your saves remain intact.",
			"--column=Import", "--column=Source", "--separator=|",
			"FALSE", "Phone XAP", "FALSE", "I MAED artwork", "FALSE", "Time Viking artwork");
		if (selected is null || selected.Length == 0) return null;
		string[] chosen = selected.Split('|');
		bool phone = chosen.Contains("Phone XAP");
		// Artwork picks count only when an importer exists. So checking just "Time Viking artwork"
		// without one falls through to the null return below.
		bool normal = chosen.Contains("I MAED artwork") && optionalArt;
		bool viking = chosen.Contains("Time Viking artwork") && optionalArt;
		if (!phone && !normal && !viking) return null;
		string? kind = normal ? await ChooseNormalKind(token) : null;
		// Cancelling the source-kind choice cancels the whole reimport, not just the artwork.
		if (normal && kind is null) return null;
		return new(phone, normal, kind, viking);
	}
	private static async Task<string?> ChooseNormalKind(CancellationToken token) {
		string? result = await Dialog(token, "--list", "--radiolist", "--title=I MAED source",
			"--text=Select the package you own.", "--column=Choose", "--column=Source",
			"TRUE", "Steam directory", "FALSE", "Xbox 360 LIVE package");
		// Maps the label to the source-kind id that PickOptionalArtAsync later receives. Any other
		// output, including cancel, gives null.
		return result switch { "Steam directory" => "i-maed-steam", "Xbox 360 LIVE package" => "i-maed-360", _ => null };
	}
	public async Task<string?> PickGamePackageAsync(CancellationToken token) =>
		await Dialog(token, "--file-selection", "--title=Select supported phone XAP", "--file-filter=Phone package | *.xap");
	public async Task<string?> PickOptionalArtAsync(string sourceKind, CancellationToken token) =>
		await Dialog(token, "--file-selection", "--title=Select " + sourceKind + " source",
			sourceKind == "i-maed-steam" ? "--directory" : "--file-filter=Xbox LIVE package | *");
	public Task<bool> ConfirmAsync(AssetImportPreview preview, CancellationToken token) =>
		Question($"Source: {preview.PhoneVersion}\n" +
			$"Selected packages: {preview.SourceBytes / 1_048_576} MiB\n" +
			$"Estimated peak storage: {preview.EstimatedPeakBytes / 1_048_576} MiB\n" +
			$"Available: {preview.AvailableBytes / 1_048_576} MiB\n\nImport these assets?",
			"Confirm import", token);
	public void Progress(string stage) {
		// The dialog is started on the first stage only, and later stages reuse it.
		if (progress is null) {
			var info = NewDialog("--progress", "--pulsate", "--no-cancel", "--auto-close",
				"--title=Importing game", "--text=Preparing private assets");
			info.RedirectStandardInput = true;
			progress = Process.Start(info) ?? throw new IOException("Could not show import progress.");
		}
		try {
			// In zenity's progress protocol, a line starting with "#" replaces the dialog text.
			// Hyphens become spaces, so "convert-audio" shows as "convert audio". An IOException
			// from a dialog that already exited is ignored.
			progress.StandardInput.WriteLine("# " + stage.Replace('-', ' '));
			progress.StandardInput.Flush();
		} catch (IOException) { }
	}
	public void Error(string message) {
		FinishProgress();
		Dialog(CancellationToken.None, "--error", "--title=Import failed", "--text=" + message).GetAwaiter().GetResult();
	}
	public void FinishProgress() {
		if (progress is null) return;
		// Writing 100 completes the bar so --auto-close shuts the window, and closing stdin ends
		// the protocol. Write errors from an already-closed dialog are ignored.
		try { progress.StandardInput.WriteLine("100"); progress.StandardInput.Close(); } catch (IOException) { }
		progress.Dispose();
		progress = null;
	}
	public void Dispose() => FinishProgress();
	/// <summary>
	/// Blocks the caller until the error dialog is dismissed.
	/// </summary>
	public static void ShowFatal(string message) =>
		Dialog(CancellationToken.None, "--error", "--title=Z0MB1ES", "--text=" + message).GetAwaiter().GetResult();
	private static async Task<bool> Question(string message, string title, CancellationToken token) =>
		await Dialog(token, "--question", "--title=" + title, "--text=" + message) is not null;
	private static ProcessStartInfo NewDialog(params string[] arguments) {
		// Shell execution is off because stream redirection requires it.
		var info = new ProcessStartInfo("zenity") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string argument in arguments) info.ArgumentList.Add(argument);
		return info;
	}
	private static Task<string?> Dialog(CancellationToken token, params string[] arguments) =>
		Dialog(token, null, arguments);
	/// <summary>
	/// Both output streams are read before waiting on exit, so a full pipe cannot stall the dialog.
	/// Exit 0 returns the trimmed output. Exit 1 returns the output only when it equals
	/// extraButton, and null otherwise. Any other exit code throws with the dialog's stderr.
	/// </summary>
	private static async Task<string?> Dialog(CancellationToken token, string? extraButton, string[] arguments) {
		using var process = Process.Start(NewDialog(arguments)) ?? throw new IOException("Could not open a Linux file dialog.");
		var output = process.StandardOutput.ReadToEndAsync(token);
		var error = process.StandardError.ReadToEndAsync(token);
		// A cancelled wait closes the dialog, so no window stays open behind it.
		try { await process.WaitForExitAsync(token); } catch (OperationCanceledException) { process.Kill(); throw; }
		string value = (await output).TrimEnd('\r', '\n');
		if (process.ExitCode == 0) return value;
		if (process.ExitCode == 1) return value == extraButton ? value : null;
		throw new IOException("Linux dialog failed: " + (await error).Trim());
	}
}
