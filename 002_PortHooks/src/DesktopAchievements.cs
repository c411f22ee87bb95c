using System.Collections.Generic;
using System.Diagnostics;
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

}
