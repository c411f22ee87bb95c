using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Port.Hooks;

/// <summary>
/// Drives the game from the main menu into one mode, one step per call to Update: it turns the
/// carousel to the mode, taps into the mode screen, taps into play, keeps playing and then opens
/// the pause menu; every failed check throws, so the run stops at the first mismatch, and the
/// probe ends the game itself once the pause menu is checked.
/// </summary>
internal sealed class ModeProbe(Microsoft.Xna.Framework.Game game, Type gameType, string mode)
{
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private readonly Type menuType = gameType.Assembly.GetType("IMAK3Z0MB1EGAEM.menu.Menu", true)!;
    private readonly FieldInfo stateField = gameType.Assembly.GetType("IMAK3Z0MB1EGAEM.director.GameState", true)!.GetField("state", Static)
        ?? throw new MissingFieldException("GameState.state");
    // The carousel slots and game states are the ones DesktopInput and DesktopDisplay read: slot
    // 0/1/2 for normal/viking/endless, mode screen then play as 2/3, 4/5 and 6/7.
    private readonly (int Slot, int Screen, int Play) target = mode switch
    {
        "normal" => (0, 2, 3),
        "viking" => (1, 4, 5),
        "endless" => (2, 6, 7),
        _ => throw new ArgumentException("Unknown probe mode " + mode + ".", nameof(mode)),
    };
    private int menuOpenedAt = -1;
    private int tappedAt = -1;
    private int screenAt = -1;
    private int pausedAt = -1;
    private bool modeMenuCaptured;
    private bool splashCaptured;
    private bool captured;
    private bool pauseCaptured;
    public string Mode => mode;
    public bool Verified { get; private set; }
    public int PlayStartedAt { get; private set; } = -1;
    /// <summary>
    /// Each capture waits 25 updates after its screen opened so it has faded in; the gameplay
    /// capture comes 30 updates into play, before the art toggle probe switches art at +60.
    /// </summary>
    public bool ShouldCaptureModeMenu(int updates) => menuOpenedAt >= 0 && tappedAt < 0 && !modeMenuCaptured && updates - menuOpenedAt >= 25;
    public void MarkModeMenuCaptured() => modeMenuCaptured = true;
    public bool ShouldCaptureSplash(int updates) => screenAt >= 0 && PlayStartedAt < 0 && !splashCaptured && updates - screenAt >= 25;
    public void MarkSplashCaptured() => splashCaptured = true;
    public bool ShouldCapture(int updates) => PlayStartedAt >= 0 && pausedAt < 0 && !captured && updates - PlayStartedAt >= 30;
    public void MarkCaptured() => captured = true;
    public bool ShouldCapturePause(int updates) => pausedAt >= 0 && !pauseCaptured && updates - pausedAt >= 25;
    public void MarkPauseCaptured() => pauseCaptured = true;

    public void Update(int updates, bool mainMenuReady)
    {
        if (Verified || !mainMenuReady && menuOpenedAt < 0) return;
        var state = (int)stateField.GetValue(null)!;
        // The carousel is turned on the first ready update, through the same scene video time the
        // desktop input sets when it returns to a mode's slot.
        if (menuOpenedAt < 0)
        {
            if (state != 1) throw new InvalidOperationException($"Mode probe expected the main menu, found state {state}.");
            var menu = gameType.GetField("mainMenu", Static)!.GetValue(null) ?? throw new InvalidOperationException("Original main menu is missing.");
            var scene = menu.GetType().GetField("sceneMgr", Instance)!.GetValue(menu) ?? throw new InvalidOperationException("Main menu scene is missing.");
            var video = scene.GetType().GetField("video", Instance)!.GetValue(scene) ?? throw new InvalidOperationException("Main menu carousel is missing.");
            video.GetType().GetField("time", Instance)!.SetValue(video, (float)target.Slot);
            menuOpenedAt = updates;
            Console.WriteLine($"MODE_PROBE mode={mode} step=menu slot={target.Slot} update={updates}");
            return;
        }
        // The menu and the mode screen are each left 32 updates after they open, so their
        // captures have normally happened before the tap.
        if (tappedAt < 0)
        {
            if (updates - menuOpenedAt < 32) return;
            if (state != 1 || !modeMenuCaptured) throw new InvalidOperationException($"Mode probe main menu did not remain for {mode}.");
            Tap(updates);
            return;
        }
        if (screenAt < 0)
        {
            if (state == target.Screen)
            {
                screenAt = updates;
                Console.WriteLine($"MODE_PROBE mode={mode} step=screen state={state} update={updates}");
            }
            else if (state != 1 || updates - tappedAt > 120) throw new InvalidOperationException($"Mode probe expected state {target.Screen} for {mode}, found {state}.");
            return;
        }
        if (PlayStartedAt < 0)
        {
            if (tappedAt < screenAt)
            {
                if (updates - screenAt < 32) return;
                if (state != target.Screen || !splashCaptured) throw new InvalidOperationException($"Mode probe {mode} screen did not remain visible.");
                Tap(updates);
                return;
            }
            if (state == target.Play)
            {
                PlayStartedAt = updates;
                Console.WriteLine($"MODE_PROBE mode={mode} step=play state={state} update={updates}");
            }
            else if (state != target.Screen || updates - tappedAt > 300) throw new InvalidOperationException($"Mode probe expected state {target.Play} for {mode}, found {state}.");
            return;
        }
        if (state != target.Play) throw new InvalidOperationException($"Mode probe {mode} left play (state {state}).");
        // Play stays unpaused through play +180 (the art toggle probe) and through update 454 (the
        // resize probe and its capture); the pause menu, level 2, opens after both.
        if (pausedAt < 0)
        {
            if (updates - PlayStartedAt <= 180 || updates < 455) return;
            if (!captured) throw new InvalidOperationException($"Mode probe {mode} gameplay was not rendered.");
            menuType.GetMethod("SetLevel", Static)!.Invoke(null, [2]);
            pausedAt = updates;
            Console.WriteLine($"MODE_PROBE mode={mode} step=pause update={updates}");
            return;
        }
        if (updates - pausedAt < 32) return;
        var pause = ((System.Collections.IDictionary)menuType.GetField("menuLevel", Static)!.GetValue(null)!)[2]
            ?? throw new InvalidOperationException("Original pause menu is missing.");
        var active = (bool)pause.GetType().BaseType!.GetField("active", Instance)!.GetValue(pause)!;
        var alpha = (float)pause.GetType().BaseType!.GetField("alpha", Instance)!.GetValue(pause)!;
        if (!active || alpha < 0.9f || !pauseCaptured) throw new InvalidOperationException($"Mode probe {mode} pause menu did not remain visible.");
        Console.WriteLine($"MODE_PROBE mode={mode} verified=True play={PlayStartedAt} pause={pausedAt}");
        // SetLevel(−1) closes the pause menu before the exit.
        menuType.GetMethod("SetLevel", Static)!.Invoke(null, [-1]);
        Verified = true;
        game.Exit();
    }

    /// <summary>
    /// Queues one tap at the scene centre, the same gesture the desktop input sends for Enter in
    /// the main menu and on a mode screen.
    /// </summary>
    private void Tap(int updates)
    {
        var gestures = (Queue<GestureSample>)typeof(DesktopInput).GetField("gestures", Static)!.GetValue(null)!;
        gestures.Enqueue(new GestureSample(GestureType.Tap, TimeSpan.Zero, DesktopDisplay.SceneSize / 2, Vector2.Zero, Vector2.Zero, Vector2.Zero));
        tappedAt = updates;
    }
}
