using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Port.Bridge;

namespace Port.Hooks;

public static class DesktopAchievements
{
    private static readonly Queue<int> pending = new();
    /// <summary>
    /// -1 means no toast is showing.
    /// </summary>
    private static int visible = -1;
    private static long visibleUntil;

    public static void Configure()
    {
        pending.Clear();
        visible = -1;
        visibleUntil = 0;
    }

    public static string? CurrentToast()
    {
        var now = Stopwatch.GetTimestamp();
        // Expiry and dequeue happen only when polled, so a toast can overrun while nothing calls
        // this.
        if (visible >= 0 && now >= visibleUntil) visible = -1;
        if (visible < 0 && pending.Count > 0)
        {
            visible = pending.Dequeue();
            // Stopwatch ticks per second times four gives a four-second display, counted from the
            // first poll that shows it.
            visibleUntil = now + 4 * Stopwatch.Frequency;
        }

        return visible >= 0 ? AchievementCatalog.Names[visible] : null;
    }

    /// <summary>
    /// Replaces the game's PlayerProfile.AddAchievable(int) call. An achievable that goes from not
    /// earned to earned is queued for a toast and saved at once, unless the game is a trial, which
    /// the game's own save skips too. Earned flags that were already set show nothing.
    /// </summary>
    public static void AddAchievable(object profile, int index)
    {
        var type = profile.GetType();
        var earned = (bool[]?)type.GetField("achievables")?.GetValue(profile);
        var before = earned is not null && index >= 0 && index < earned.Length && earned[index];
        type.GetMethod("AddAchievable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(int)], null)!
            .Invoke(profile, [index]);
        earned = (bool[]?)type.GetField("achievables")?.GetValue(profile);
        if (before || earned is null || index < 0 || index >= earned.Length || !earned[index]) return;
        pending.Enqueue(index);
        const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        var assembly = type.Assembly;
        if ((bool)assembly.GetType("ZombiesWP7.xdktools.TrialMgr", true)!.GetMethod("IsTrial", statics, Type.EmptyTypes)!.Invoke(null, null)!) return;
        var game = assembly.GetType("ZombiesWP7.Game1", true)!;
        DesktopStorage.Write(profile, game.GetField("player", statics)!.GetValue(null)!, game.GetField("custom", statics)!.GetValue(null)!);
    }
}
