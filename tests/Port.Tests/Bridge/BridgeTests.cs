/*
 * Tests the bridge that replaces phone services: the player name saved in player-name.json, local
 * leaderboard runs read back through LeaderboardReader, achievements taken from the attached
 * game's profile, the quit message box, and the error paths. Every test gets its own temp folder,
 * deleted in Dispose. Calling Configure again on the same folder stands in for a restart, because
 * the bridge state is static.
 */
using Microsoft.Devices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Port.Bridge;

namespace Port.Tests.Bridge;

/// <summary>
/// PlayerIdentity and LocalScores are static, so their tests share this one (sequential) class.
/// </summary>
public sealed class BridgeTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("bridge-").FullName;

    public void Dispose() => Directory.Delete(temp, recursive: true);

    /// <summary>
    /// Reads the lifetime best-score board of one mode through the Begin/End pair and returns the
    /// ratings in board order; for example, after runs of 500 and 900 in mode 0 it gives [900,
    /// 500].
    /// </summary>
    private static long[] Board(int mode, int pageSize = 10)
    {
        var result = LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, mode), [], null, pageSize, null, null);
        return LeaderboardReader.EndRead(result).Entries.Select(entry => entry.Rating).ToArray();
    }

    /// <summary>
    /// Writes the run file format by hand; the seconds field is i % 60, so beyond 60 runs the
    /// timestamps repeat (run 60 and run 0 both get second 00).
    /// </summary>
    private static string Runs(params (int Mode, long Score)[] runs) =>
        "[" + string.Join(",", runs.Select((run, i) => $"{{\"Mode\":{run.Mode},\"Score\":{run.Score},\"PlayedAt\":\"2024-01-01T00:00:{i % 60:00}+00:00\"}}")) + "]";

    [Fact]
    public void SavedPlayerNameIsTheGamertagAfterRestart()
    {
        PlayerIdentity.Configure(temp);
        Assert.True(PlayerIdentity.TrySetName("Ann O'Neil_2-b"));
        // A folder with no saved name gives the default gamertag, and going back to the first
        // folder reads the saved name again.
        PlayerIdentity.Configure(Path.Combine(temp, "elsewhere"));
        Assert.Equal(PlayerIdentity.DefaultName, Gamer.SignedInGamers[PlayerIndex.One].Gamertag);

        PlayerIdentity.Configure(temp);
        Assert.Equal("Ann O'Neil_2-b", Gamer.SignedInGamers[PlayerIndex.One].Gamertag);
    }

    /// <summary>
    /// The cases shown accept 1 to 16 characters and reject 17, empty, null, leading or trailing
    /// spaces, 'ë' and '.'; the restart test shows that apostrophes, underscores, hyphens, digits
    /// and inner spaces are accepted.
    /// </summary>
    [Theory]
    [InlineData("A", true)]
    [InlineData("abcdefghijklmnop", true)]
    [InlineData("abcdefghijklmnopq", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData(" Ann", false)]
    [InlineData("Ann ", false)]
    [InlineData("Zoë", false)]
    [InlineData("a.b", false)]
    public void PlayerNameRule(string? name, bool valid) => Assert.Equal(valid, PlayerIdentity.IsValid(name));

    [Theory]
    [InlineData("{\"Name\":\" Ann\"}")]
    [InlineData("{\"Name\":null}")]
    [InlineData("not json")]
    public void BadPlayerNameFileGivesTheDefault(string content)
    {
        PlayerIdentity.Configure(temp);
        Assert.True(PlayerIdentity.TrySetName("Bob"));
        // A valid name is saved first, so the default can only come from rejecting the overwritten
        // file: a leading space, null, or text that is not JSON.
        File.WriteAllText(Path.Combine(temp, "player-name.json"), content);

        PlayerIdentity.Configure(temp);
        Assert.Equal(PlayerIdentity.DefaultName, PlayerIdentity.Name);
    }

    [Fact]
    public void RefusedOrFailedNameSaveKeepsTheOldName()
    {
        PlayerIdentity.Configure(temp);
        Assert.True(PlayerIdentity.TrySetName("Bob"));
        Assert.False(PlayerIdentity.TrySetName("Bob!"));
        Assert.Equal("Bob", PlayerIdentity.Name);

        // The save folder lies under a file, so it cannot be created.
        File.WriteAllText(Path.Combine(temp, "file"), "");
        PlayerIdentity.Configure(Path.Combine(temp, "file", "saves"));
        Assert.False(PlayerIdentity.TrySetName("Carl"));
        // The new folder has no saved name, so the default is in effect, and the failed save does
        // not replace it.
        Assert.Equal(PlayerIdentity.DefaultName, PlayerIdentity.Name);
    }

    [Fact]
    public void RecordedRunsAreTheBoardOfTheirModeAfterRestart()
    {
        LocalScores.Configure(temp);
        LocalScores.Record(0, 500);
        LocalScores.Record(0, 900);
        LocalScores.Record(1, 700);
        LocalScores.Configure(temp);

        // Boards hold only their own mode, highest first; pageSize cuts the list, and a negative
        // pageSize gives an empty board.
        Assert.Equal([900, 500], Board(0));
        Assert.Equal([700], Board(1));
        Assert.Equal([900], Board(0, pageSize: 1));
        Assert.Empty(Board(0, pageSize: -1));
    }

    [Fact]
    public void RunsOutsideTheRulesAreNotKept()
    {
        LocalScores.Configure(temp);
        // Modes outside 0 to 2 and negative scores are dropped before any write, so no run file is
        // created at all.
        LocalScores.Record(-1, 10);
        LocalScores.Record(3, 10);
        LocalScores.Record(0, -1);
        Assert.False(File.Exists(Path.Combine(temp, "leaderboard-runs.json")));

        // The same rules apply on load: (3, 10) and (2, -5) are dropped, and only (2, 5) remains.
        File.WriteAllText(Path.Combine(temp, "leaderboard-runs.json"), Runs((3, 10), (2, -5), (2, 5)));
        LocalScores.Configure(temp);
        Assert.Equal([5], Board(2));
        Assert.Empty(Board(3));
    }

    [Fact]
    public void OnlyTheNewest1000RunsAreLoaded()
    {
        // Scores 0 to 1000 are written in file order; 1000 survive and the smallest is 1, so the
        // first run in the file, with score 0, is the one left out.
        File.WriteAllText(Path.Combine(temp, "leaderboard-runs.json"), Runs(Enumerable.Range(0, 1001).Select(i => (0, (long)i)).ToArray()));
        LocalScores.Configure(temp);

        var board = Board(0, pageSize: 2000);
        Assert.Equal(1000, board.Length);
        Assert.Equal(1, board.Min());
    }

    [Fact]
    public void BrokenOrUnwritableScoreFileDoesNotThrow()
    {
        // "[{" is broken JSON; loading gives an empty board instead of throwing.
        File.WriteAllText(Path.Combine(temp, "leaderboard-runs.json"), "[{");
        LocalScores.Configure(temp);
        Assert.Empty(Board(0));

        File.WriteAllText(Path.Combine(temp, "file"), "");
        // The save folder lies under a file, so the write fails, but the recorded run still shows
        // on the board held in memory.
        LocalScores.Configure(Path.Combine(temp, "file", "saves"));
        LocalScores.Record(0, 42);
        Assert.Equal([42], Board(0));
    }

    /// <summary>
    /// The profile sits in a static field of the Game subclass and keeps its flags in a field named
    /// achievables; the test depends on the bridge reaching it from the game passed to
    /// GamerServicesComponent.
    /// </summary>
    private sealed class ProfileGame : Game
    {
        private static readonly Profile profile = new();
        public static bool[] Flags { set => profile.achievables = value; }
    }

    private sealed class Profile
    {
#pragma warning disable CS0649
        public bool[]? achievables;
#pragma warning restore CS0649
    }

    [Fact]
    public void AchievementsAreReadFromTheAttachedGamesProfile()
    {
        using var game = new ProfileGame();
        ProfileGame.Flags = [false, true];
        _ = new GamerServicesComponent(game);
        var gamer = Gamer.SignedInGamers[PlayerIndex.One];
        var achievements = gamer.EndGetAchievements(gamer.BeginGetAchievements(null, null));

        // The list covers the whole catalog; only the first two entries come from the two flags,
        // and every later one is unearned.
        Assert.Equal(AchievementCatalog.Keys.Length, achievements.Count);
        Assert.Equal([false, true], Enumerable.Range(0, 2).Select(i => achievements[i].IsEarned));
        Assert.All(Enumerable.Range(2, achievements.Count - 2), i => Assert.False(achievements[i].IsEarned));
        Assert.Equal(AchievementCatalog.Names[1], achievements[1].Name);
    }

    [Theory]
    [InlineData("Quit game?", "Exit to phone?", new[] { "Quit", "Cancel" }, 0)]
    [InlineData("Quit game?", "Exit to phone?", new[] { "Quit", "Stay" }, null)]
    [InlineData("Quit?", "Leave?", new[] { "A", "B", "C", "D" }, null)]
    public void OnlyTheMainMenuQuitBoxAnswersWithoutADialog(string title, string text, string[] buttons, int? choice)
    {
        var result = Guide.BeginShowMessageBox(title, text, buttons, 0, MessageBoxIcon.None, null, null);
        Assert.Equal(choice, Guide.EndShowMessageBox(result));
    }

    [Fact]
    public void ServiceErrorPaths()
    {
        // Passing a leaderboard result to EndShowMessageBox throws ArgumentException, a negative
        // vibration time is out of range, and an unsupported API throws with its name in Api.
        Assert.Throws<ArgumentException>(() => Guide.EndShowMessageBox(LeaderboardReader.BeginRead(default, [], null, 1, null, null)));
        Assert.Throws<ArgumentOutOfRangeException>(() => VibrateController.Default.Start(TimeSpan.FromSeconds(-1)));
        var error = Assert.Throws<BridgeApiUnavailableException>(() => Gamer.SignedInGamers[PlayerIndex.One].LeaderboardWriter);
        Assert.Equal("Gamer.LeaderboardWriter", error.Api);
    }
}
