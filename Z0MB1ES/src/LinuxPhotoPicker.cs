/*
 * Lets the user choose image files through a zenity multi-file dialog and returns at most the
 * requested number of paths.
 */
using System.Diagnostics;
using Port.Host;

internal sealed class LinuxPhotoPicker : IGamePhotoPicker {
	public async Task<IReadOnlyList<string>> PickPhotosAsync(int maximumCount, CancellationToken cancellationToken) {
		var info = new ProcessStartInfo("zenity") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string argument in new[] { "--file-selection", "--multiple", "--separator=|",
			"--title=Choose creator photos", "--file-filter=Images | *.png *.jpg *.jpeg" }) info.ArgumentList.Add(argument);
		using var process = Process.Start(info) ?? throw new IOException("Could not open the Linux photo picker.");
		// Both streams are read before waiting, so a full pipe cannot block the picker's exit.
		var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
		var error = process.StandardError.ReadToEndAsync(cancellationToken);
		// A cancelled wait closes the picker, so no window stays open behind it.
		try { await process.WaitForExitAsync(cancellationToken); } catch (OperationCanceledException) { process.Kill(); throw; }
		// Cancelling gives an empty list rather than null or an error.
		if (process.ExitCode == 1) return [];
		if (process.ExitCode != 0) throw new IOException("Linux photo picker failed: " + (await error).Trim());
		// Paths are split on '|' with empty entries dropped, then silently truncated. For example,
		// seven picks with maximumCount 5 keep the first five.
		return (await output).TrimEnd('\r', '\n').Split('|', StringSplitOptions.RemoveEmptyEntries).Take(maximumCount).ToArray();
	}
}
