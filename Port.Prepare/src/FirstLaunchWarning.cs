/*
 * Decides whether the flashing-lights warning must be shown and records the player's acceptance in
 * the save directory. A marker file alone means the warning was acknowledged. The checkbox choice
 * is stored as ReduceFlashing inside display.json, and other display settings are kept.
 * EnsureAsync calls the prompt only when the marker is missing and seeds the checkbox from the
 * stored setting.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Port.Prepare;

public static class FirstLaunchWarning
{
    public const string Title = "Flashing lights warning";
    public const string Text = """
        This game was designed with flashing visuals as part of its original art style. Reduce Flashing reduces some menu and gameplay effects, but flashing visuals can still occur with that setting enabled.

        This game is not recommended for people with photosensitive epilepsy or other sensitivity to flashing lights. Continue only if you understand this warning.

        You can change Reduce Flashing later in Settings → Graphics.
        """;
    public const string CheckboxLabel = "Enable Reduce Flashing";

    public static bool IsAcknowledged(string saveDirectory) =>
        File.Exists(Path.Combine(saveDirectory, "flashing-warning-acknowledged"));

    /// <summary>
    /// True only for a JSON boolean true. A missing key, a string or a number all read as false.
    /// </summary>
    public static bool InitialReduceFlashing(string saveDirectory) =>
        ReadDisplay(saveDirectory)["ReduceFlashing"] is JsonValue value
        && value.TryGetValue<bool>(out var reduced) && reduced;

    public static async Task<bool> EnsureAsync(
        string saveDirectory, Func<bool, Task<bool?>> prompt)
    {
        if (IsAcknowledged(saveDirectory)) return true;
        // The prompt returns null when the player declines, otherwise the final checkbox state.
        var checkbox = await prompt(InitialReduceFlashing(saveDirectory));
        // Nothing is written on decline, so the warning appears again next time.
        if (checkbox is not { } reduced) return false;
        Acknowledge(saveDirectory, reduced);
        return true;
    }

    public static void Acknowledge(string saveDirectory, bool reduceFlashing)
    {
        // An existing acknowledgement leaves the stored ReduceFlashing choice untouched.
        if (IsAcknowledged(saveDirectory)) return;
        var display = ReadDisplay(saveDirectory);
        display["ReduceFlashing"] = reduceFlashing;

        Directory.CreateDirectory(saveDirectory);
        // display.json is written before the marker. An interruption between the two writes means
        // the player is prompted again next time.
        WriteAtomic(Path.Combine(saveDirectory, "display.json"),
            display.ToJsonString() + "\n");
        WriteAtomic(Path.Combine(saveDirectory, "flashing-warning-acknowledged"), "acknowledged\n");
    }

    private static JsonObject ReadDisplay(string saveDirectory)
    {
        var path = Path.Combine(saveDirectory, "display.json");
        if (File.Exists(path))
        {
            try
            {
                // Unparsable JSON or a non-object root falls back to defaults. File read errors
                // are not caught.
                if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject display) return display;
            }
            catch (JsonException) { }
        }
        // These defaults also become the body of display.json when Acknowledge runs without an
        // existing file.
        return new JsonObject
        {
            ["Mode"] = "Fullscreen",
            ["Width"] = 600,
            ["Height"] = 360,
            ["VSync"] = true,
        };
    }

    private static void WriteAtomic(string path, string text)
    {
        // A unique temporary name in the same directory keeps concurrent writers apart and lets
        // Move replace the target in one step.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if the write or the move failed, so it is
            // removed here.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
