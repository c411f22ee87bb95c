/*
 * Shows a macOS dialog by running a packaged AppleScript through osascript with an action name and
 * arguments. It returns the script's trimmed output, or null when the script prints its cancel
 * marker. Any non-zero exit becomes an IOException carrying the script's error text.
 */
using System.Diagnostics;

internal static class MacDialogs {
	public static async Task<string?> ShowAsync(string program, CancellationToken token, string action,
			params string[] arguments) {
		string script = Path.Combine(program, "dialogs.applescript");
		if (!File.Exists(script)) throw new FileNotFoundException("macOS dialog script is missing.", script);
		var info = new ProcessStartInfo("/usr/bin/osascript") {
			UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
		};
		info.ArgumentList.Add(script);
		info.ArgumentList.Add(action);
		foreach (string argument in arguments) info.ArgumentList.Add(argument);
		using var process = Process.Start(info) ?? throw new IOException("Could not start macOS dialog.");
		// On cancellation the whole osascript process tree is killed. An InvalidOperationException
		// from a process that is already gone is ignored. The registration is declared after the
		// process, so it is disposed first, and the callback cannot touch a disposed process.
		using var registration = token.Register(() => {
			try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
		});
		var output = process.StandardOutput.ReadToEndAsync(token);
		var error = process.StandardError.ReadToEndAsync(token);
		await process.WaitForExitAsync(token);
		if (process.ExitCode == 0) {
			string value = (await output).TrimEnd('\r', '\n');
			// Cancelling is reported by this marker on a successful exit, since every other exit
			// code throws below.
			return value is "__CANCELLED__" ? null : value;
		}
		throw new IOException("macOS dialog failed: " + (await error).Trim());
	}
}
