/*
 * Shows a native macOS flashing-lights alert with a Reduce Flashing checkbox by running a
 * JavaScript for Automation script through osascript. ShowAsync passes a callback to
 * FirstLaunchWarning.EnsureAsync, which supplies the checkbox's starting state and takes the
 * callback's answer. The callback returns the final checkbox state as true or false, or null when
 * the player presses Quit.
 */
using System.Diagnostics;

internal static class MacFlashingWarning
{
    /// <summary>
    /// The script takes four arguments in order: title, body, checkbox label, and the starting
    /// checkbox state as the text 'true' or 'false'. The accessory activation policy lets the alert
    /// be brought to the front without a Dock icon. Any button other than the first, Continue,
    /// prints 'cancel'.
    /// </summary>
    internal const string Script = """
ObjC.import('Cocoa');
function run(argv) {
    const app = $.NSApplication.sharedApplication;
    app.setActivationPolicy($.NSApplicationActivationPolicyAccessory);
    app.activateIgnoringOtherApps(true);
    const alert = $.NSAlert.alloc.init;
    alert.messageText = argv[0];
    alert.informativeText = argv[1];
    alert.addButtonWithTitle('Continue');
    alert.addButtonWithTitle('Quit');
    alert.showsSuppressionButton = true;
    alert.suppressionButton.title = argv[2];
    alert.suppressionButton.state = argv[3] === 'true' ? 1 : 0;
    if (Number(alert.runModal) !== Number($.NSAlertFirstButtonReturn)) return 'cancel';
    return Number(alert.suppressionButton.state) === 1 ? 'true' : 'false';
}
""";

    public static Task<bool> ShowAsync(string saveDirectory) =>
        Port.Prepare.FirstLaunchWarning.EnsureAsync(saveDirectory, async initial =>
        {
            var psi = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-l", "JavaScript", "-e", Script, "Flashing lights warning", "This game was designed with flashing visuals as part of its original art style. Reduce Flashing reduces some menu and gameplay effects, but flashing visuals can still occur with that setting enabled.\n\nThis game is not recommended for people with photosensitive epilepsy or other sensitivity to flashing lights. Continue only if you understand this warning.\n\nYou can change Reduce Flashing later in Settings → Graphics.", "Enable Reduce Flashing", initial ? "true" : "false" })
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi) ?? throw new IOException("Could not show the flashing lights warning.");
            // Both output streams are read at the same time, before waiting for exit, so a full
            // pipe on either stream cannot block the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new IOException("Could not show the flashing lights warning: " + (await error).Trim());
            // Output is trimmed before matching because the script's result ends with a newline.
            // Any text other than the three known words throws.
            return (await output).Trim() switch
            {
                "true" => true,
                "false" => false,
                "cancel" => null,
                var result => throw new IOException("Unexpected flashing lights warning response."),
            };
        });
}
