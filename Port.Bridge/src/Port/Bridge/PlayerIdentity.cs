/*
 * Keeps one process-wide player display name, persisted as player-name.json in a save directory.
 * Configure must run first: it sets the path, resets the name to the default and loads a stored
 * name only if it passes IsValid. Read or parse failures are logged and leave the default.
 * TrySetName validates, writes a temporary file, moves it over the target, and updates the
 * in-memory name only after that succeeds.
 */
using System.Text.Json;

namespace Port.Bridge;

/// <summary>
/// Durable display name for the single local profile exposed to the game.
/// </summary>
public static class PlayerIdentity
{
    public const int MaxLength = 16;
    public const string DefaultName = "Local Player";

    private static string name = DefaultName;
    private static string? path;

    public static string Name => name;

    public static void Configure(string saveDirectory)
    {
        path = Path.Combine(saveDirectory, "player-name.json");
        // Resetting first means a missing, unreadable or invalid file yields the default rather
        // than a name kept from an earlier Configure call.
        name = DefaultName;

        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            // A file containing the JSON literal null deserializes to null, hence the check below.
            var file = JsonSerializer.Deserialize<PlayerNameFile>(
                File.ReadAllText(path));
            if (file is not null && IsValid(file.Name))
            {
                name = file.Name;
            }
        }
        catch (Exception exception) when (
            exception is IOException or
            JsonException or
            UnauthorizedAccessException)
        {
            Console.Error.WriteLine(
                "PLAYER_NAME_LOAD_SKIPPED " + exception.GetType().Name);
        }
    }

    public static bool IsValid(string? value)
    {
        // Accepts 1–16 ASCII letters, digits, spaces, underscores, hyphens or apostrophes, with no
        // leading or trailing space; "Ann-Marie O'Neil" (16 chars) passes, " Ann" fails.
        return value is
        { Length: > 0 and <= MaxLength } &&
            value[0] != ' ' &&
            value[^1] != ' ' &&
            value.All(c =>
                char.IsAsciiLetterOrDigit(c) ||
                c is ' ' or '_' or '-' or '\'');
    }

    public static bool TrySetName(string value)
    {
        if (!IsValid(value))
        {
            return false;
        }
        // Validation runs first, so an invalid name returns false even before Configure.
        if (path is null)
        {
            throw new InvalidOperationException(
                "Player identity has not been configured.");
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing the temporary file and then moving it with overwrite replaces the existing
            // file in a single move, so it is never left partly written.
            var temporary = path + ".tmp";
            File.WriteAllText(
                temporary,
                JsonSerializer.Serialize(new PlayerNameFile(value)) + "\n");
            File.Move(temporary, path, overwrite: true);
            // Set only after the move succeeds; on failure the previous name stays in effect.
            name = value;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(
                "PLAYER_NAME_SAVE_FAILED " + exception.GetType().Name);
            return false;
        }
    }

    private sealed record PlayerNameFile(string Name);
}
