/*
 * Tracks attached games and reads achievement flags from the most recently attached one. Attach
 * puts per-game state into a ConditionalWeakTable and keeps the game through a weak reference;
 * AchievementFlags then copies the profile's flags by reflection.
 */
using Microsoft.Xna.Framework;

namespace Port.Bridge;

/// <summary>Non-owning service attachment for an already-running desktop game.</summary>
public static class BridgeRuntime
{
    // Keep API-owned state away from game types. It is reclaimed when Game is.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Microsoft.Xna.Framework.Game, ServiceState> States = [];
    private static WeakReference<Game>? currentGame;

    internal static void Attach(Game game)
    {
        ArgumentNullException.ThrowIfNull(game);
        // GetValue creates state only on the first attach of a game; attaching again keeps the
        // existing entry.
        States.GetValue(game, _ => new ServiceState());
        currentGame = new(game);
    }

    public static bool IsAttached(Game game) => States.TryGetValue(game, out _);

    internal static bool[] AchievementFlags()
    {
        if (currentGame is null || !currentGame.TryGetTarget(out var game)) return new bool[AchievementCatalog.Keys.Length];
        // Looks for a static field named profile on the game's runtime type, then a public
        // instance field achievables on that object; if either is missing, all-false flags sized
        // to the catalog come back.
        var profile = game.GetType().GetField("profile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
        var flags = (bool[]?)profile?.GetType().GetField("achievables")?.GetValue(profile);
        // The clone keeps callers from changing the profile's own array; its length may differ
        // from the catalog's.
        return flags is null ? new bool[AchievementCatalog.Keys.Length] : (bool[])flags.Clone();
    }

    private sealed class ServiceState;
}
