/*
 * Keeps a capped history of game runs in a JSON file and serves the best runs per mode to
 * leaderboards. Configure picks the file and loads it, Record appends, trims and rewrites it, and
 * Top reads the in-memory list. All three hold Gate, so one thread's recording and another's
 * reading see a consistent list. Record before Configure is ignored.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Port.Bridge;

public static class LocalScores
{
    private static readonly object Gate = new();
    private static string? path;
    private static List<Run> runs = [];

    private sealed record Run(int Mode, long Score, DateTimeOffset PlayedAt);

    public static void Configure(string directory)
    {
        lock (Gate)
        {
            path = Path.Combine(directory, "leaderboard-runs.json");
            // The list is reset first, so a missing or failed load leaves it empty instead of
            // keeping runs from an earlier directory.
            runs = [];
            try
            {
                if (File.Exists(path))
                    runs = JsonSerializer.Deserialize<List<Run>>(File.ReadAllText(path)) ?? [];
                // Values are never copied into diagnostics; the file stays untouched.
                runs = runs.Where(run => run.Mode is >= 0 and <= 2 && run.Score >= 0).TakeLast(1000).ToList();
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            { Console.Error.WriteLine("LOCAL_SCORES_LOAD_SKIPPED " + exception.GetType().Name); }
        }
    }

    public static void Record(int mode, long score)
    {
        // Out-of-range modes and negative scores are dropped silently, matching the load filter.
        if (mode is < 0 or > 2 || score < 0) return;
        lock (Gate)
        {
            if (path is null) return;
            runs.Add(new(mode, score, DateTimeOffset.Now));
            runs = runs.TakeLast(1000).ToList();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a temporary file and then moving it over the real one leaves the
                // previous file whole if the write fails.
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(runs));
                File.Move(temporary, path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { Console.Error.WriteLine("LOCAL_SCORES_SAVE_FAILED " + exception.GetType().Name); }
        }
    }

    internal static ReadOnlyCollection<(string Name, long Score)> Top(int mode, int count)
    {
        lock (Gate)
            return runs.Where(run => run.Mode == mode).OrderByDescending(run => run.Score).Take(Math.Max(0, count))
                .Select(run => (run.PlayedAt.ToLocalTime().ToString("MMM d, HH:mm", CultureInfo.InvariantCulture), run.Score)).ToList().AsReadOnly();
    }
}
