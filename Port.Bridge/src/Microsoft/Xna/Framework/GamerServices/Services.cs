/*
 * Recreates the phone gamer-services surface on top of local data. Message boxes run on a
 * thread-pool task, and the chosen button comes back through that task. Achievement, award and
 * leaderboard calls finish at once through CompletedResult, which invokes the callback before
 * Begin returns. One local gamer stands for player one. Its achievement states lay BridgeRuntime's
 * flag copy over AchievementCatalog, and leaderboard pages read the best LocalScores runs, each
 * labeled by play time. Members with no desktop backing throw BridgeApiUnavailableException.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices;
#pragma warning restore IDE0130

public sealed class GamerServicesComponent : GameComponent
{
    /// <summary>
    /// Attaching registers the game with BridgeRuntime, so later achievement reads look at this
    /// game's profile.
    /// </summary>
    public GamerServicesComponent(Game game) : base(game) => Port.Bridge.BridgeRuntime.Attach(game);
}

public sealed class GameUpdateRequiredException : Exception
{
    public GameUpdateRequiredException() : base("The original phone service requested an update.") { }
}

public enum MessageBoxIcon { None, Error, Warning, Alert }

public static class Guide
{
    private static bool screenSaverEnabled = true;

    public static bool IsVisible => false;
    public static bool IsScreenSaverEnabled { get => screenSaverEnabled; set => screenSaverEnabled = value; }
    public static bool IsTrialMode => false;
    public static bool SimulateTrialMode => false;

    public static IAsyncResult BeginShowMessageBox(string? title, string? text, System.Collections.Generic.IEnumerable<string> buttons,
                                                   int focusButton, MessageBoxIcon icon, AsyncCallback? callback, object? state)
    {
        var choices = buttons.ToArray();
        Trace.TraceInformation($"Guide.BeginShowMessageBox title={title} choices={choices.Length}");
        // Only the exact main-menu quit prompt matches: this title and text, with the buttons Quit
        // then Cancel in that order. It is answered with index 0 (Quit) and shows no dialog; any
        // other prompt goes to DesktopPhoneFallback.ShowChoice.
        var mainMenuQuit = title == "Quit game?" && text == "Exit to phone?" &&
                           choices.AsSpan().SequenceEqual(["Quit", "Cancel"]);
        if (mainMenuQuit)
            Trace.TraceInformation("Main menu Back requested quit; exiting without a desktop dialog.");
        // The task itself is the returned IAsyncResult, with state as its AsyncState, so
        // EndShowMessageBox can cast it back; the dialog runs off the calling thread.
        var task = Task.Factory.StartNew<int?>(
            _ => mainMenuQuit ? 0 : Port.Bridge.DesktopPhoneFallback.ShowChoice(title, text, choices, focusButton),
            state, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        // The callback gets the finished task, so it runs only after the choice is known.
        if (callback is not null)
            task.ContinueWith(completed => callback(completed), TaskScheduler.Default);
        return task;
    }

    public static int? EndShowMessageBox(IAsyncResult result)
    {
        if (result is not Task<int?> task) throw new ArgumentException("Unexpected message box result.", nameof(result));
        // Blocks until the choice is made, and an exception from the dialog is rethrown here
        // unwrapped; results from other Begin methods are rejected above.
        return task.GetAwaiter().GetResult();
    }

    public static void ShowMarketplace(PlayerIndex player) => Port.Bridge.DesktopPhoneFallback.MarketplaceUnavailable("Guide.ShowMarketplace(PlayerIndex)");
}

public class Gamer
{
    public static SignedInGamerCollection SignedInGamers => SignedInGamerCollection.LocalGamers;
    public virtual string Gamertag => Port.Bridge.PlayerIdentity.Name;
    public LeaderboardWriter LeaderboardWriter => Port.Bridge.Unavailable.Api<LeaderboardWriter>("Gamer.LeaderboardWriter");
}

public sealed class SignedInGamer : Gamer
{
    public bool IsSignedInToLive => false;

    public IAsyncResult BeginGetAchievements(AsyncCallback? callback, object? state)
    {
        // Flags are copied fresh on each call, so a change to the profile shows up only in the
        // next BeginGetAchievements.
        return CompletedResult<AchievementCollection>.Create(new AchievementCollection(Port.Bridge.BridgeRuntime.AchievementFlags()), callback, state);
    }

    public AchievementCollection EndGetAchievements(IAsyncResult result) => CompletedResult<AchievementCollection>.End(result);

    public IAsyncResult BeginAwardAchievement(string key, AsyncCallback? callback, object? state)
    {
        // Nothing is recorded here; the award completes at once with true.
        return CompletedResult<bool>.Create(true, callback, state);
    }

    public void EndAwardAchievement(IAsyncResult result) => CompletedResult<bool>.End(result);
}

public sealed class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
{
    /// <summary>
    /// One shared gamer instance backs every SignedInGamers lookup.
    /// </summary>
    internal static SignedInGamerCollection LocalGamers { get; } = new([new SignedInGamer()]);
    internal SignedInGamerCollection(System.Collections.Generic.IList<SignedInGamer> gamers) : base(gamers) { }
    /// <summary>
    /// Only PlayerIndex.One maps to the single gamer; any other index throws.
    /// </summary>
    public SignedInGamer this[PlayerIndex player] => player == PlayerIndex.One ? base[0] : throw new ArgumentOutOfRangeException(nameof(player));
}

public enum LeaderboardKey { BestScoreLifeTime, BestScoreRecent, BestTimeLifeTime, BestTimeRecent }

public readonly struct LeaderboardIdentity
{
    internal int GameMode { get; }
    private LeaderboardIdentity(int gameMode) => GameMode = gameMode;
    /// <summary>
    /// The key is dropped, so identities differ only by game mode, which LocalScores.Top filters
    /// on; every key for the same mode reads the same list.
    /// </summary>
    public static LeaderboardIdentity Create(LeaderboardKey key, int gameMode) => new(gameMode);
}

public sealed class LeaderboardReader
{
    private readonly ReadOnlyCollection<LeaderboardEntry> entries;
    private LeaderboardReader(LeaderboardIdentity identity, int pageSize)
    {
        // Rows are copied once at construction; pageSize caps the count, and a negative size gives
        // an empty page.
        entries = new(Port.Bridge.LocalScores.Top(identity.GameMode, pageSize).Select(row => new LeaderboardEntry(row.Name, row.Score)).ToList());
    }
    /// <summary>
    /// gamers and pivot are ignored; the page is built and the callback invoked before this
    /// returns.
    /// </summary>
    public static IAsyncResult BeginRead(LeaderboardIdentity identity, System.Collections.Generic.IEnumerable<Gamer> gamers, Gamer? pivot, int pageSize, AsyncCallback? callback, object? state)
        => CompletedResult<LeaderboardReader>.Create(new LeaderboardReader(identity, pageSize), callback, state);
    public static LeaderboardReader EndRead(IAsyncResult result) => CompletedResult<LeaderboardReader>.End(result);
    public ReadOnlyCollection<LeaderboardEntry> Entries => entries;
}

public sealed class LeaderboardEntry
{
    private readonly Gamer gamer;
    private long rating;
    /// <summary>
    /// The entry's gamer tag is the run's label, which is its formatted play time.
    /// </summary>
    internal LeaderboardEntry(string label, long score) { gamer = new LocalRunGamer(label); rating = score; }
    public Gamer Gamer => gamer;
    public long Rating { get => rating; set => rating = value; }
}

internal sealed class LocalRunGamer : Gamer
{
    private readonly string label;
    public LocalRunGamer(string label) => this.label = label;
    public override string Gamertag => label;
}

public sealed class LeaderboardWriter
{
    public LeaderboardEntry GetLeaderboard(LeaderboardIdentity identity) => Port.Bridge.Unavailable.Api<LeaderboardEntry>("LeaderboardWriter.GetLeaderboard(LeaderboardIdentity)");
}

public sealed class AchievementCollection
{
    private readonly Achievement[] achievements;
    internal AchievementCollection(bool[] flags)
    {
        // Builds one Achievement per catalog key, in catalog order. A flag array shorter than the
        // catalog leaves the missing slots unearned, so 18 flags leave kill10000 and mega
        // unearned; extra flags are ignored.
        achievements = Port.Bridge.AchievementCatalog.Keys
            .Select((key, index) => new Achievement(index, key, index < flags.Length && flags[index]))
            .ToArray();
    }
    public int Count => achievements.Length;
    public Achievement this[int index] => achievements[index];
}

public sealed class Achievement
{
    private readonly int index;
    private readonly string key;
    private readonly bool earned;
    internal Achievement(int index, string key, bool earned) { this.index = index; this.key = key; this.earned = earned; }
    /// <summary>
    /// Name, HowToEarn and Description look up the catalog by the same index as Keys, so the
    /// catalog arrays must stay aligned.
    /// </summary>
    public string Name => Port.Bridge.AchievementCatalog.Names[index];
    public int GamerScore => 0;
    public string Key => key;
    public bool IsEarned => earned;
    public string HowToEarn => Port.Bridge.AchievementCatalog.Conditions[index];
    public string Description => Port.Bridge.AchievementCatalog.Conditions[index];
}

internal sealed class CompletedResult<T> : IAsyncResult
{
    /// <summary>
    /// One shared, already-signaled event serves every result, so waiting on AsyncWaitHandle
    /// returns at once.
    /// </summary>
    private static readonly System.Threading.ManualResetEvent CompletedEvent = new(true);
    private readonly T value;
    private CompletedResult(T value, object? state) { this.value = value; AsyncState = state; }
    public object? AsyncState { get; }
    public System.Threading.WaitHandle AsyncWaitHandle => CompletedEvent;
    public bool CompletedSynchronously => true;
    public bool IsCompleted => true;
    internal static IAsyncResult Create(T value, AsyncCallback? callback, object? state)
    {
        // The callback runs synchronously on the caller's thread, before the result is handed
        // back.
        var result = new CompletedResult<T>(value, state); callback?.Invoke(result); return result;
    }
    /// <summary>
    /// T must match exactly, so passing a BeginGetAchievements result to EndAwardAchievement throws
    /// ArgumentException.
    /// </summary>
    internal static T End(IAsyncResult result) => result is CompletedResult<T> completed ? completed.value : throw new ArgumentException("Unexpected service result.", nameof(result));
}
