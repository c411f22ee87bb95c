/*
 * Turns keyboard, mouse and gamepad state into the touch points, gestures and Back presses the
 * game reads, and drives its menus by reflecting into the game's private fields. Configure must
 * run first: it resets all static state and resolves every field and method by name, which
 * ReadMode, the menu helpers and the carousel helpers then use. GetGamePadState turns back-style
 * input into a single-frame Back press. GetState filters real touches, then appends four synthetic
 * contacts and queues synthetic taps, and IsGestureAvailable and ReadGesture serve those taps
 * after any native gestures. Previous-frame button states are kept in static fields, so presses
 * fire only on the frame they begin.
 */
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Port.Bridge;

namespace Port.Hooks;

/// <summary>
/// Supplies the four virtual controls from keyboard/mouse input.
/// </summary>
public static class DesktopInput
{
    /// <summary>
    /// Both sets include non-public members, so the game's private fields and methods can be
    /// resolved.
    /// </summary>
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
        Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// When NativeBackButtonEnabled is set, it removes the on-screen back button's own touch points
    /// and gestures from the stream and reports its presses.
    /// </summary>
    private static readonly TouchBackButton touchBack = new();
    /// <summary>
    /// Native gestures that touchBack did not consume, held until ReadGesture serves them ahead of
    /// the synthetic taps.
    /// </summary>
    private static readonly Queue<GestureSample> nativeGestures = new();
    /// <summary>
    /// Synthetic taps, from Contact releases and from Enter or A presses on menus.
    /// </summary>
    private static readonly Queue<GestureSample> gestures = new();
    /// <summary>
    /// Slot 0 is the left stick, 1 the right-stick aim, 2 the mouse attack and 3 pointer clicks on
    /// menus and the pause button. Each has its own fixed id, 100 to 103.
    /// </summary>
    private static readonly Contact[] contacts = { new(100), new(101), new(102), new(103) };
    private static Game? game;
    /// <summary>
    /// Previous-frame states for edge detection. suppressLeftClick stays set from a back-button
    /// click until the left button is released, so that same press neither attacks nor clicks.
    /// </summary>
    private static bool previousAccept, previousBack, previousRightMouse, previousLeftMouse, suppressLeftClick;
    private static int previousWheel;
    private static Point previousMousePosition;
    /// <summary>
    /// The device that produced input most recently. It decides cursor visibility, mouse-hover
    /// focus, the touch pause button and the screen keyboard.
    /// </summary>
    private static CursorSource cursorSource;
    /// <summary>
    /// focusedLevel and focusedItems hold the level and item-array references that focus was last
    /// computed for; a change in either resets focus.
    /// </summary>
    private static object? focusedLevel, focusedItems, focusedItem;
    /// <summary>
    /// focusedIndex indexes the focusable list and is -1 for none. previousDirection is the last
    /// navigation code (±1 horizontal, ±2 vertical, 0 none).
    /// </summary>
    private static int focusedIndex, previousDirection;
    /// <summary>
    /// Stopwatch timestamp before which a held direction does not repeat.
    /// </summary>
    private static long nextNavigationTick;
    private static bool focusVisible, carouselAnimating;
    private const float CarouselSwipeSeconds = 0.36f;
    private static float carouselStart;
    private static int carouselTarget;
    private static long carouselStartedAt;
    /// <summary>
    /// Video-time slot to restore on the next return to mode 1, or null when there is nothing to
    /// restore.
    /// </summary>
    private static int? returnCarouselSlot;
    private enum CursorSource { None, Mouse, Keyboard, Controller, Touch }
    /// <summary>
    /// These stay null until Configure. ReadMode, MenuIsActive and ActiveMenuLevel use ?. on them,
    /// while GetState reaches the ! accesses only after game has been set.
    /// </summary>
    private static FieldInfo? modeField, viewScaleField, menuLevelsField, menuLevelActiveField, menuLevelAlphaField, menuLevelItemsField,
        menuLevelScrollField, menuLevelScrollMaxField, leaderboardReadingField, frameTimeField, menuItemFlagField, menuItemPositionField,
        menuItemClickFrameField, menuItemTextField, menuItemCheckTextField, menuItemLayerField, menuScaleField,
        mainMenuField, mainMenuSceneField, mainMenuSwipeField, mainMenuInFrameField, mainMenuOutFrameField,
        sceneVideoField, videoTimeField;
    private static MethodInfo? menuActiveMethod, leaderboardClickMethod, textWidthMethod;
    /// <summary>
    /// Closures that return a character's screen position, used as the attack origin: vikingOrigin
    /// in mode 5, zombieOrigin otherwise.
    /// </summary>
    private static Func<Vector2?>? zombieOrigin, vikingOrigin;

    /// <summary>
    /// When true, real touches and gestures pass through touchBack, which can also raise Back for
    /// player one.
    /// </summary>
    public static bool NativeBackButtonEnabled { get; set; }
    /// <summary>
    /// Diagnostic counters, zeroed by Configure: every GetState call, calls with the window active,
    /// mouse presses inside the scene, and frames with movement or Enter keys held.
    /// </summary>
    public static int Samples { get; private set; }
    public static int ActiveSamples { get; private set; }
    public static int MouseSamples { get; private set; }
    public static int KeyboardSamples { get; private set; }

    /// <summary>
    /// Resets every piece of static state, then resolves names. A missing type throws through
    /// TypeOf, and a missing field or method throws here, so a mismatch fails at setup instead of
    /// on a later frame.
    /// </summary>
    public static void Configure(Game runningGame)
    {
        game = runningGame;
        NativeBackButtonEnabled = false;
        touchBack.Reset();
        nativeGestures.Clear();
        gestures.Clear();
        foreach (Contact contact in contacts) contact.Reset();
        previousAccept = previousBack = previousRightMouse = previousLeftMouse = suppressLeftClick = false;
        // Seeding from the current mouse gives the first GetState a zero wheel delta and no
        // apparent movement.
        MouseState initialMouse = Mouse.GetState();
        previousWheel = initialMouse.ScrollWheelValue;
        previousMousePosition = new Point(initialMouse.X, initialMouse.Y);
        cursorSource = CursorSource.None;
        focusedLevel = focusedItems = focusedItem = null;
        focusVisible = false;
        focusedIndex = previousDirection = 0;
        nextNavigationTick = 0;
        carouselAnimating = false;
        carouselStart = carouselTarget = 0;
        carouselStartedAt = 0;
        returnCarouselSlot = null;
        Samples = ActiveSamples = MouseSamples = KeyboardSamples = 0;
        Assembly assembly = runningGame.GetType().Assembly;
        modeField = TypeOf(assembly, "IMAK3Z0MB1EGAEM.director.GameState").GetField("state", Static) ?? throw new MissingFieldException("GameState.state");
        viewScaleField = Field(runningGame.GetType(), "VIEWSCALE", Static);
        Type menu = TypeOf(assembly, "IMAK3Z0MB1EGAEM.menu.Menu");
        menuLevelsField = menu.GetField("menuLevel", Static) ?? throw new MissingFieldException("Menu.menuLevel");
        menuActiveMethod = menu.GetMethod("GetActive", Static) ?? throw new MissingMethodException("Menu.GetActive");
        Type level = TypeOf(assembly, "IMAK3Z0MB1EGAEM.menu.MenuLevel");
        menuLevelActiveField = Field(level, "active", Instance);
        menuLevelAlphaField = Field(level, "alpha", Instance);
        menuLevelItemsField = Field(level, "item", Instance);
        menuLevelScrollField = Field(level, "scroll", Instance);
        menuLevelScrollMaxField = Field(level, "scrollMax", Instance);
        Type leaderboards = TypeOf(assembly, "IMAK3Z0MB1EGAEM.menu.Leaderboards");
        leaderboardReadingField = Field(leaderboards, "reading", Instance);
        leaderboardClickMethod = leaderboards.GetMethod("Click", Instance) ?? throw new MissingMethodException("Leaderboards.Click");
        frameTimeField = Field(runningGame.GetType(), "frameTime", Static);
        Type item = TypeOf(assembly, "ZombiesWP7.menu.MenuItem");
        menuItemFlagField = Field(item, "flag", Instance);
        menuItemPositionField = Field(item, "tiltLoc", Instance);
        menuItemClickFrameField = Field(item, "clickFrame", Instance);
        menuItemTextField = Field(item, "text", Instance);
        menuItemCheckTextField = Field(item, "checkText", Instance);
        menuItemLayerField = Field(item, "layer", Instance);
        // Only the single-string overload is taken; HoveredItem uses it to size hit boxes.
        textWidthMethod = TypeOf(assembly, "IMAK3Z0MB1EGAEM.Text").GetMethod("GetStringWidth", Static, new[] { typeof(string) }) ?? throw new MissingMethodException("Text.GetStringWidth");
        menuScaleField = Field(runningGame.GetType(), "MENUSCALE", Static);
        mainMenuField = Field(runningGame.GetType(), "mainMenu", Static);
        Type mainMenu = TypeOf(assembly, "Viking_x86.main.MainMenu");
        mainMenuSceneField = Field(mainMenu, "sceneMgr", Instance);
        mainMenuSwipeField = Field(mainMenu, "swipeCoast", Instance);
        mainMenuInFrameField = Field(mainMenu, "inFrame", Instance);
        mainMenuOutFrameField = Field(mainMenu, "outFrame", Instance);
        sceneVideoField = Field(TypeOf(assembly, "SceneEdit.scene.SceneMgr"), "video", Instance);
        videoTimeField = Field(TypeOf(assembly, "SceneEdit.scene.Video"), "time", Instance);
        FieldInfo heroes = TypeOf(assembly, "IMAK3Z0MB1EGAEM.character.CharMan").GetField("hero", Static) ?? throw new MissingFieldException("CharMan.hero");
        FieldInfo heroLoc = TypeOf(assembly, "IMAK3Z0MB1EGAEM.character.Hero").GetField("loc", Instance) ?? throw new MissingFieldException("Hero.loc");
        MethodInfo zombieScreen = ScreenMethod(TypeOf(assembly, "IMAK3Z0MB1EGAEM.ScrollMan"));
        // Takes hero[0]'s loc through GetScreenLoc with 1 as its float argument. A null array or
        // null first hero yields null, which disables the attack contact.
        zombieOrigin = () => ScreenPosition((heroes.GetValue(null) as Array)?.GetValue(0), heroLoc, zombieScreen);
        FieldInfo vgame = runningGame.GetType().GetField("vgame", Static) ?? throw new MissingFieldException("Game1.vgame");
        FieldInfo manager = TypeOf(assembly, "Viking_x86.VikingGame").GetField("charMgr", Instance) ?? throw new MissingFieldException("VikingGame.charMgr");
        FieldInfo characters = TypeOf(assembly, "Viking_x86.character.CharacterMgr").GetField("character", Instance) ?? throw new MissingFieldException("CharacterMgr.character");
        FieldInfo characterLoc = TypeOf(assembly, "Viking_x86.character.Character").GetField("loc", Instance) ?? throw new MissingFieldException("Character.loc");
        MethodInfo vikingScreen = ScreenMethod(TypeOf(assembly, "Viking_x86.VScroll"));
        // A null at any step of vgame, charMgr, character[0] yields a null origin.
        vikingOrigin = () =>
        {
            // Read on every call rather than cached, because the static can change after
            // Configure.
            object? vikingGame = vgame.GetValue(null);
            object? characterManager = vikingGame is null ? null : manager.GetValue(vikingGame);
            return ScreenPosition(characterManager is null ? null : (characters.GetValue(characterManager) as Array)?.GetValue(0), characterLoc, vikingScreen);
        };
        // Path to the vibration preference: player.settings.vibration.
        FieldInfo player = Field(runningGame.GetType(), "player", Static), settings = Field(player.FieldType, "settings", Instance), vibration = Field(settings.FieldType, "vibration", Instance);
        // The callback reads the preference each time it is called and returns false while the
        // player or settings is null.
        GameVibration.Configure(runningGame, () =>
        {
            object? profile = player.GetValue(null), preferences = profile is null ? null : settings.GetValue(profile);
            return preferences is not null && (bool)vibration.GetValue(preferences)!;
        });
    }

    /// <summary>
    /// Returns a state with only Back pressed on a frame where a new back action starts. Otherwise
    /// it passes the pad through, except that a held physical Back is blanked, so Back reaches the
    /// game only through this edge-triggered path.
    /// </summary>
    public static GamePadState GetGamePadState(PlayerIndex player)
    {
        DesktopDisplay.RefreshLayout();
        // While the display captures input, nothing is pressed and the previous-frame flags are
        // left untouched.
        if (DesktopDisplay.CapturesInput) return default;
        GamePadState pad = GamePad.GetState(player);
        KeyboardState state = Keyboard.GetState();
        MouseState pointer = Mouse.GetState();
        Vector2? point = game is null ? null : DesktopDisplay.MapPointer(pointer.X, pointer.Y, game.Window.ClientBounds);
        // A back-button click needs the pointer mapped into the scene, the button visible, and the
        // point inside BackButtonBounds.
        bool backButtonClick = game?.IsActive == true && point is Vector2 position && BackButtonVisible()
            && BackButtonBounds(DesktopDisplay.SceneSize).Contains(new Point((int)position.X, (int)position.Y));
        bool rightMouse = game?.IsActive == true && pointer.RightButton == ButtonState.Pressed,
            leftMouseDown = game?.IsActive == true && pointer.LeftButton == ButtonState.Pressed;
        // Only a left press that starts on the button counts; a new right-button press also means
        // Back.
        bool backButtonPressedNow = backButtonClick && leftMouseDown && !previousLeftMouse,
            mouseBack = (rightMouse && !previousRightMouse) || backButtonPressedNow;
        // Releasing the left button ends suppression; a press on the back button starts it.
        // GetState reads the flag to stop the same press from attacking or clicking.
        if (!leftMouseDown) suppressLeftClick = false;
        if (backButtonPressedNow) suppressLeftClick = true;
        previousRightMouse = rightMouse;
        previousLeftMouse = leftMouseDown;
        int mode = ReadMode();
        bool playing = IsPlaying(mode);
        // Backspace and Escape always count. While playing, Start counts, and B or Back count too
        // when a menu is active; otherwise B or Back count.
        bool keyboardBack = game?.IsActive == true && (state.IsKeyDown(Keys.Back) || state.IsKeyDown(Keys.Escape) ||
            (playing ? pad.Buttons.Start == ButtonState.Pressed || (MenuIsActive() && (pad.Buttons.B == ButtonState.Pressed || pad.Buttons.Back == ButtonState.Pressed))
                     : pad.Buttons.B == ButtonState.Pressed || pad.Buttons.Back == ButtonState.Pressed));
        // Only player one reads the native button, and touchBack is told whether the button can
        // currently be hit.
        bool platformBack = NativeBackButtonEnabled && player == PlayerIndex.One && touchBack.Sample(TouchPanel.GetState(), DesktopDisplay.SceneSize, game?.IsActive == true && BackButtonVisible());
        // Drops queued gestures so the touch that hit the back button does not also act as a tap.
        if (platformBack) { nativeGestures.Clear(); gestures.Clear(); Console.WriteLine("native-back=pressed"); }
        // && binds tighter, so this is (keyboardBack && !previousBack) || mouseBack ||
        // platformBack. Holding Escape for three frames yields Back on the first frame only.
        bool back = keyboardBack && !previousBack || mouseBack || platformBack;
        previousBack = keyboardBack;
        return back ? new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, Buttons.Back)
            : pad.Buttons.Back == ButtonState.Pressed ? new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0) : pad;
    }

    /// <summary>
    /// Builds the frame's touches: real touches minus back-button ones, plus synthetic contacts. It
    /// also updates menu focus, leaderboard and carousel navigation, and queues accept taps.
    /// Carousel restore runs first so later steps see the restored video time.
    /// </summary>
    public static TouchCollection GetState()
    {
        DesktopDisplay.RefreshLayout();
        int mode = ReadMode();
        RestoreCarouselOnReturn(mode);
        // Counted even on captured frames.
        Samples++;
        // When captured, returns no touches, re-seeds the wheel and position so nothing jumps
        // afterwards, and clears contacts without emitting Released samples.
        if (DesktopDisplay.CapturesInput)
        {
            DesktopPictures.UpdateMapperControls(null, null, false, default, 0, default);
            MouseState released = Mouse.GetState();
            previousWheel = released.ScrollWheelValue;
            previousMousePosition = new(released.X, released.Y);
            cursorSource = CursorSource.None;
            gestures.Clear();
            foreach (Contact contact in contacts) contact.Reset();
            return new TouchCollection(Array.Empty<TouchLocation>());
        }
        TouchCollection actual = TouchPanel.GetState();
        // Before Configure, real touches pass straight through.
        if (game is null) return actual;
        List<TouchLocation> touches = new(actual.Count + contacts.Length);
        foreach (TouchLocation location in actual)
            if (!NativeBackButtonEnabled || !touchBack.Consumes(location.Id)) touches.Add(location);
        // Holds only the filtered real touches; it goes to the mapper controls, while the returned
        // collection also carries the synthetic contacts.
        TouchCollection collection = new(touches.ToArray());
        bool active = game.IsActive;
        if (active) ActiveSamples++;
        // An inactive window reads as default states, with no keys or sticks.
        KeyboardState state = active ? Keyboard.GetState() : default;
        GamePadState pad = active ? GamePad.GetState(PlayerIndex.One) : default;
        // The pause menu counts as not playing, so sticks and attack stop while it is open.
        bool playing = IsPlaying(mode) && !MenuIsActive();
        Vector2 keyboardMove = Direction(state, Keys.A, Keys.D, Keys.W, Keys.S);
        // Stick Y is negated because stick-up is positive while screen Y grows downward. W already
        // gives -1 through Direction.
        Vector2 stickMove = keyboardMove + new Vector2(pad.ThumbSticks.Left.X, -pad.ThumbSticks.Left.Y);
        Vector2 keyboardAim = Direction(state, Keys.Left, Keys.Right, Keys.Up, Keys.Down);
        Vector2 stickAim = keyboardAim + new Vector2(pad.ThumbSticks.Right.X, -pad.ThumbSticks.Right.Y);
        float viewScale = (float)viewScaleField!.GetValue(null)!;
        Vector2 size = DesktopDisplay.SceneSize;
        Vector2 left = VirtualStickCenter(size, viewScale, false), right = VirtualStickCenter(size, viewScale, true);
        // The 0.04 threshold on squared length is a 0.2 dead zone. For example, W+D gives (1,-1),
        // clamped to (0.707,-0.707), so the contact sits 56.6 px right of and above the center.
        // The first frame presses at the center itself.
        contacts[0].Sample(active && playing && stickMove.LengthSquared() > 0.04F, left + Clamp(stickMove) * 80F, touches, null, left);
        contacts[1].Sample(active && playing && stickAim.LengthSquared() > 0.04F, right + Clamp(stickAim) * 80F, touches, null, right);
        MouseState pointer = Mouse.GetState();
        // Wheel movement since the previous call; the baseline is updated before any early use.
        int wheelDelta = pointer.ScrollWheelValue - previousWheel;
        previousWheel = pointer.ScrollWheelValue;
        Vector2? windowPoint = DesktopDisplay.MapPointer(pointer.X, pointer.Y, game.Window.ClientBounds);
        bool inside = active && windowPoint.HasValue;
        UpdateCursorSource(actual.Count > 0, pointer, state, wheelDelta, inside && mode != 0);
        bool backButtonHovered = inside && windowPoint is Vector2 hoverPoint && BackButtonVisible() && BackButtonBounds(size).Contains(new Point((int)hoverPoint.X, (int)hoverPoint.Y));
        // Not limited to inside, so a pointer over the pause area still blocks attack.
        bool pauseHovered = windowPoint is Vector2 pausePoint && PauseHitTest(pausePoint, size);
        if (inside && (pointer.LeftButton == ButtonState.Pressed || pointer.RightButton == ButtonState.Pressed)) MouseSamples++;
        if (state.IsKeyDown(Keys.W) || state.IsKeyDown(Keys.A) || state.IsKeyDown(Keys.S) || state.IsKeyDown(Keys.D) || state.IsKeyDown(Keys.Enter) ||
            state.IsKeyDown(Keys.Left) || state.IsKeyDown(Keys.Right) || state.IsKeyDown(Keys.Up) || state.IsKeyDown(Keys.Down)) KeyboardSamples++;
        // A left press attacks only while playing, away from the pause and back buttons, and when
        // not suppressed by a back-button click.
        bool attack = inside && playing && !pauseHovered && !backButtonHovered && !suppressLeftClick && pointer.LeftButton == ButtonState.Pressed;
        Vector2? origin = attack ? (mode == 5 ? vikingOrigin?.Invoke() : zombieOrigin?.Invoke()) : null;
        Vector2 aim = windowPoint is Vector2 target && origin.HasValue ? AimDirection(target, origin.Value) : Vector2.Zero;
        // Mouse aim becomes a right-stick drag 80 px from its center. A pointer within 1 px of the
        // character gives zero aim and no contact.
        contacts[2].Sample(attack && origin.HasValue && aim != Vector2.Zero, right + aim * 80F, touches, null, right);
        // Left presses while not playing, or over the pause button, become a contact at the
        // pointer. Its taps are queued only inside the scene.
        bool controlAttack = inside && !suppressLeftClick && !backButtonHovered && pointer.LeftButton == ButtonState.Pressed && (!playing || pauseHovered);
        contacts[3].Sample(controlAttack, windowPoint ?? Vector2.Zero, touches, inside ? gestures : null);
        object? frontLevel = active ? ActiveMenuLevel() : null;
        // The CustomMapper level is passed on only once its alpha exceeds 0.9.
        object? menuMapper = frontLevel?.GetType().FullName == "IMAK3Z0MB1EGAEM.menu.CustomMapper" && (float)menuLevelAlphaField!.GetValue(frontLevel)! > 0.9F ? frontLevel : null;
        DesktopPictures.UpdateMapperControls(menuMapper, windowPoint, controlAttack, pad,
            (float)frameTimeField!.GetValue(null)!, active ? collection : default);
        bool leaderboardMenu = frontLevel?.GetType().FullName == "IMAK3Z0MB1EGAEM.menu.Leaderboards";
        // The wheel and right stick scroll the achievements and credits levels.
        if (frontLevel?.GetType().FullName is "IMAK3Z0MB1EGAEM.menu.Achievements" or "IMAK3Z0MB1EGAEM.menu.Credits")
            ScrollLongMenu(frontLevel, inside ? wheelDelta : 0, pad.ThumbSticks.Right.Y, (float)frameTimeField!.GetValue(null)!);
        // While the leaderboard is reading, its scroll is pinned to 0 every frame.
        if (leaderboardMenu && frontLevel is not null && LeaderboardIsReading(frontLevel)) menuLevelScrollField!.SetValue(frontLevel, 0F);
        // Wheel input scrolls when scrollMax is positive; otherwise it turns pages, with wheel
        // down (negative) giving ">".
        if (leaderboardMenu && frontLevel is not null && inside && wheelDelta != 0 && !LeaderboardIsReading(frontLevel))
        {
            if ((float)menuLevelScrollMaxField!.GetValue(frontLevel)! > 0F) ScrollLeaderboards(frontLevel, wheelDelta, 0, 0);
            else TurnLeaderboard(frontLevel, wheelDelta < 0 ? 1 : -1);
        }
        List<(object Item, Vector2 Position)> items = frontLevel is null ? new() : ClickableItems(frontLevel);
        // The leaderboard has no focusable items; navigation turns or scrolls it instead.
        List<(object Item, Vector2 Position)> focusable = leaderboardMenu ? new() : items;
        object? currentItemsForFocus = frontLevel is null ? null : menuLevelItemsField!.GetValue(frontLevel);
        // Item arrays are compared by reference, so swapping the array resets focus to the
        // top-left item. The leaderboard ignores array changes.
        if (frontLevel != focusedLevel || (!leaderboardMenu && currentItemsForFocus != focusedItems))
        {
            focusedLevel = frontLevel;
            focusedItems = currentItemsForFocus;
            focusedIndex = InitialFocus(focusable);
            previousDirection = 0;
            nextNavigationTick = 0;
        }
        else if (focusedIndex < 0 && focusable.Count > 0 || focusedIndex >= focusable.Count)
            focusedIndex = InitialFocus(focusable);
        Vector2 menu = active ? MenuNavigation.Direction(state, pad) : Vector2.Zero;
        // Horizontal wins over vertical: X maps to ±1 and Y to ±2, so a change of axis also counts
        // as a new direction.
        int direction = menu.X < 0 ? -1 : menu.X > 0 ? 1 : menu.Y < 0 ? -2 : menu.Y > 0 ? 2 : 0;
        long now = Stopwatch.GetTimestamp();
        bool changedDirection = direction != previousDirection;
        // A new direction acts at once. A held one repeats once nextNavigationTick passes, except
        // horizontal input on the leaderboard, which never repeats.
        if (direction != 0 && (changedDirection || !(leaderboardMenu && menu.X != 0) && now >= nextNavigationTick))
        {
            if (frontLevel is not null)
            {
                if (leaderboardMenu)
                {
                    if (menu.X != 0) TurnLeaderboard(frontLevel, (int)menu.X);
                    else if (menu.Y != 0) ScrollLeaderboards(frontLevel, 0, (int)menu.Y, 0);
                }
                else
                {
                    focusedIndex = MenuNavigation.Next(focusable.Select(item => item.Position).ToArray(), focusedIndex, (int)menu.X, (int)menu.Y);
                    focusVisible = true;
                }
            }
            else if (mode == 1 && menu.X != 0) MoveCarousel((int)menu.X);
            // previousDirection is not yet updated here. Holding Down steps at 0 s, 0.35 s, 0.47
            // s, 0.59 s and so on.
            nextNavigationTick = now + (long)(Stopwatch.Frequency * (direction != previousDirection ? .35 : .12));
        }
        previousDirection = direction;
        // A right stick at 0.2 or more scrolls the leaderboard every frame, without the repeat
        // delay.
        if (leaderboardMenu && frontLevel is not null && MathF.Abs(pad.ThumbSticks.Right.Y) >= .2F) ScrollLeaderboards(frontLevel, 0, 0, pad.ThumbSticks.Right.Y);
        if (inside && mode == 1 && frontLevel is null && wheelDelta != 0) MoveCarousel(wheelDelta < 0 ? 1 : -1);
        // Real touches or a control press stop the animation flag, leaving the video time wherever
        // it was.
        if (active && mode == 1 && frontLevel is null && actual.Count == 0 && !controlAttack) AdvanceCarousel(now);
        else carouselAnimating = false;
        // Mouse hover is tested only when the mouse is the cursor source and the level has faded
        // in past 0.9 alpha.
        int hover = cursorSource == CursorSource.Mouse && inside && windowPoint is Vector2 menuPointer && frontLevel is not null &&
            (float)menuLevelAlphaField!.GetValue(frontLevel)! > 0.9F ? HoveredItem(items, menuPointer) : -1;
        if (cursorSource == CursorSource.Mouse && frontLevel is not null)
        {
            // Under the mouse, focus follows hover, and no hover hides focus. The leaderboard
            // keeps focusedIndex unchanged.
            focusedItem = hover >= 0 ? items[hover].Item : null;
            focusVisible = focusedItem is not null;
            if (!leaderboardMenu && hover >= 0) focusedIndex = hover;
        }
        else if (frontLevel is not null && focusedIndex >= 0 && focusedIndex < focusable.Count) focusedItem = focusable[focusedIndex].Item;
        else focusedItem = null;
        // Keeps the focused item's clickFrame at 0.07 or more on every frame.
        if (focusedItem is not null && (float)menuItemClickFrameField!.GetValue(focusedItem)! < .07F) menuItemClickFrameField.SetValue(focusedItem, .07F);
        bool accept = active && (state.IsKeyDown(Keys.Enter) || pad.Buttons.A == ButtonState.Pressed);
        if (accept && !previousAccept)
        {
            // Item positions are unscaled, as in HoveredItem, so the tap is multiplied by
            // MENUSCALE.
            if (frontLevel is not null && focusedIndex >= 0 && focusedIndex < focusable.Count && (float)menuLevelAlphaField!.GetValue(frontLevel)! > .9F)
                gestures.Enqueue(Tap(focusable[focusedIndex].Position * (float)menuScaleField!.GetValue(null)!));
            else if (frontLevel is null && mode is 1 or 2 or 4 or 6)
            {
                // Snaps the carousel to its target first, so the centre tap acts on the final
                // slot.
                if (mode == 1) FinishCarousel();
                gestures.Enqueue(Tap(size / 2));
            }
        }
        previousAccept = accept;
        return new TouchCollection(touches.ToArray());
    }

    /// <summary>
    /// With the native button enabled, this drains TouchPanel into nativeGestures, so it must be
    /// read before ReadGesture in that mode.
    /// </summary>
    public static bool IsGestureAvailable
    {
        get
        {
            if (DesktopDisplay.CapturesInput) return false;
            if (NativeBackButtonEnabled)
            {
                while (TouchPanel.IsGestureAvailable)
                {
                    GestureSample sample = TouchPanel.ReadGesture();
                    if (!touchBack.Consumes(sample)) nativeGestures.Enqueue(sample);
                }
                return nativeGestures.Count > 0 || gestures.Count > 0;
            }
            return TouchPanel.IsGestureAvailable || gestures.Count > 0;
        }
    }

    public static GestureSample ReadGesture()
    {
        // Queue.Dequeue throws when the queue is empty, so callers must check IsGestureAvailable
        // first.
        if (!NativeBackButtonEnabled) return TouchPanel.IsGestureAvailable ? TouchPanel.ReadGesture() : gestures.Dequeue();
        return nativeGestures.Count > 0 ? nativeGestures.Dequeue() : gestures.Dequeue();
    }

    private static GestureSample Tap(Vector2 position) =>
        new(GestureType.Tap, TimeSpan.Zero, position, Vector2.Zero, Vector2.Zero, Vector2.Zero);

    /// <summary>
    /// True only for the item focused in the current frame, and only while focus is shown.
    /// </summary>
    public static bool IsFocusedMenuItem(object? item)
    {
        return focusVisible && ReferenceEquals(item, focusedItem);
    }

    public static bool CursorVisible => game?.IsActive == true && ReadMode() != 0 && cursorSource == CursorSource.Mouse;

    public static bool ShouldShowTouchPause() => cursorSource == CursorSource.Touch;

    /// <summary>
    /// The screen keyboard is needed on mobile, after touch input, or when no keyboard is present.
    /// </summary>
    public static bool NeedsScreenKeyboard(bool mobile, bool hasKeyboard) =>
        mobile || cursorSource == CursorSource.Touch || !hasKeyboard;

    /// <summary>
    /// Priority is touch, then mouse activity inside the scene, then any key, then a controller;
    /// with none, the source stays as it was. The position is recorded every call, so movement
    /// outside the scene is not counted later.
    /// </summary>
    private static void UpdateCursorSource(bool touchActive, MouseState mouse, KeyboardState keyboard, int wheelDelta, bool inside)
    {
        bool mouseMoved = mouse.X != previousMousePosition.X || mouse.Y != previousMousePosition.Y;
        previousMousePosition = new(mouse.X, mouse.Y);
        if (touchActive) { cursorSource = CursorSource.Touch; return; }
        if (inside && (mouseMoved || wheelDelta != 0 || mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed || mouse.MiddleButton == ButtonState.Pressed)) { cursorSource = CursorSource.Mouse; return; }
        if (keyboard.GetPressedKeys().Length != 0) { cursorSource = CursorSource.Keyboard; return; }
        if (ControllerActive()) cursorSource = CursorSource.Controller;
    }

    private static bool ControllerActive()
    {
        // Checks all four pads; stick length above 0.3 or trigger above 0.15 counts.
        for (PlayerIndex player = PlayerIndex.One; player <= PlayerIndex.Four; player++)
        {
            GamePadState pad = GamePad.GetState(player);
            if (pad.IsConnected && (pad.ThumbSticks.Left.LengthSquared() > .09F || pad.ThumbSticks.Right.LengthSquared() > .09F ||
                pad.Triggers.Left > .15F || pad.Triggers.Right > .15F || pad.Buttons.A == ButtonState.Pressed ||
                pad.Buttons.B == ButtonState.Pressed || pad.Buttons.X == ButtonState.Pressed || pad.Buttons.Y == ButtonState.Pressed ||
                pad.Buttons.Start == ButtonState.Pressed || pad.Buttons.Back == ButtonState.Pressed ||
                pad.Buttons.LeftShoulder == ButtonState.Pressed || pad.Buttons.RightShoulder == ButtonState.Pressed ||
                pad.DPad.Up == ButtonState.Pressed || pad.DPad.Down == ButtonState.Pressed || pad.DPad.Left == ButtonState.Pressed || pad.DPad.Right == ButtonState.Pressed)) return true;
        }
        return false;
    }

    public static bool BackButtonVisible()
    {
        object? menu = ActiveMenuLevel();
        // An active menu level shows the button once its alpha exceeds 0.9; with no active level,
        // modes 2, 4 and 6 show it.
        return menu is not null ? (float)menuLevelAlphaField!.GetValue(menu)! > .9F :
            ReadMode() is 2 or 4 or 6;
    }

    /// <summary>
    /// For a 1280×720 scene: 0.05×1280 = 64, width = max(44, 76) = 76, so the rectangle is (26,
    /// 628, 76, 40). Width never drops below 44.
    /// </summary>
    public static Rectangle BackButtonBounds(Vector2 size)
    {
        int width = Math.Max(44, (int)(size.X * .05F) + 12);
        return new((int)(size.X * .05F) - width / 2, (int)(size.Y * .9F) - 20, width, 40);
    }

    /// <summary>
    /// Returns positive minus negative per axis; opposite keys held together cancel to 0.
    /// </summary>
    private static Vector2 Direction(KeyboardState state, Keys negativeX, Keys positiveX, Keys negativeY, Keys positiveY) =>
        new((state.IsKeyDown(positiveX) ? 1 : 0) - (state.IsKeyDown(negativeX) ? 1 : 0),
            (state.IsKeyDown(positiveY) ? 1 : 0) - (state.IsKeyDown(negativeY) ? 1 : 0));

    /// <summary>
    /// Stick and key input are summed, so a sum longer than 1 is normalized back onto the unit
    /// circle.
    /// </summary>
    private static Vector2 Clamp(Vector2 vector) => vector.LengthSquared() <= 1 ? vector : Vector2.Normalize(vector);

    private static void ScrollLongMenu(object level, int wheelDelta, float rightStickY, float frameTime)
    {
        // The scroll maximum passes through DesktopDisplay.MenuScrollLimit before MenuNavigation
        // computes the new offset.
        float current = (float)menuLevelScrollField!.GetValue(level)!, maximum = DesktopDisplay.MenuScrollLimit((float)menuLevelScrollMaxField!.GetValue(level)!, level);
        menuLevelScrollField.SetValue(level, MenuNavigation.AchievementScroll(current, maximum, wheelDelta, rightStickY, frameTime));
    }

    private static void ScrollLeaderboards(object level, int wheelDelta, int verticalStep, float rightStickY)
    {
        if (LeaderboardIsReading(level)) return;
        float current = (float)menuLevelScrollField!.GetValue(level)!, maximum = DesktopDisplay.MenuScrollLimit((float)menuLevelScrollMaxField!.GetValue(level)!, level);
        menuLevelScrollField.SetValue(level, MenuNavigation.LeaderboardScroll(current, maximum, wheelDelta, verticalStep, rightStickY, (float)frameTimeField!.GetValue(null)!));
    }

    /// <summary>
    /// Resets scroll and pages by invoking the level's Click with "&gt;" or "&lt;"; it does nothing
    /// while reading.
    /// </summary>
    private static void TurnLeaderboard(object level, int direction)
    {
        if (LeaderboardIsReading(level)) return;
        menuLevelScrollField!.SetValue(level, 0F);
        leaderboardClickMethod!.Invoke(level, new object[] { direction > 0 ? ">" : "<" });
    }

    private static bool LeaderboardIsReading(object level) => (bool)leaderboardReadingField!.GetValue(level)!;

    public static Vector2 VirtualStickCenter(Vector2 size, float viewScale, bool right)
    {
        // With viewScale 1 on 1280×720, the centres start at (120, 600) and (1160, 600) before the
        // safe-area adjustments.
        float inset = 120 * viewScale;
        return right ? DesktopDisplay.SafeRightStickCenter(size.X - inset, size.Y - inset)
            : DesktopDisplay.SafeLeftStickCenter(inset, size.Y - inset);
    }

    public static bool PauseHitTest(Vector2 point, Vector2 size)
    {
        // The hit area is a 60×60 square around the safe pause position near the top-right corner.
        Vector2 center = DesktopDisplay.SafePausePosition(size.X - 40, 30);
        return Math.Abs(point.X - center.X) < 30 && Math.Abs(point.Y - center.Y) < 30;
    }

    /// <summary>
    /// Starts a timed swipe of the main-menu video to the next of 6 slots. It skips while the
    /// menu's in or out frame is positive, and zeros swipeCoast before starting.
    /// </summary>
    private static void MoveCarousel(int direction)
    {
        object? menu = mainMenuField?.GetValue(null);
        if (menu is null || (float)mainMenuInFrameField!.GetValue(menu)! > 0 || (float)mainMenuOutFrameField!.GetValue(menu)! > 0) return;
        object? scene = mainMenuSceneField!.GetValue(menu);
        object? video = scene is null ? null : sceneVideoField!.GetValue(scene);
        if (video is null) return;
        float position = (float)videoTimeField!.GetValue(video)!;
        // Chains from the pending target while animating; otherwise it rounds the video time, so
        // 2.4 gives Floor(2.9) = 2.
        int from = carouselAnimating ? carouselTarget : (int)MathF.Floor(position + .5F);
        int target = MenuNavigation.CarouselNext(from, direction, 6);
        if (target == from) return;
        mainMenuSwipeField!.SetValue(menu, Vector2.Zero);
        carouselStart = position;
        carouselTarget = target;
        carouselStartedAt = Stopwatch.GetTimestamp();
        carouselAnimating = true;
    }

    private static void AdvanceCarousel(long now)
    {
        if (!carouselAnimating) return;
        object? menu = mainMenuField?.GetValue(null);
        object? scene = menu is null ? null : mainMenuSceneField!.GetValue(menu);
        object? video = scene is null ? null : sceneVideoField!.GetValue(scene);
        if (video is null) { carouselAnimating = false; return; }
        // Fraction of the 0.36 s swipe: 0.18 s elapsed gives 0.5.
        float elapsed = (float)((now - carouselStartedAt) / (Stopwatch.Frequency * (double)CarouselSwipeSeconds));
        videoTimeField!.SetValue(video, MenuNavigation.CarouselSwipePosition(carouselStart, carouselTarget, elapsed));
        if (elapsed >= 1) carouselAnimating = false;
    }

    private static void FinishCarousel()
    {
        // Sets the video time straight to the target slot and ends the animation.
        if (!carouselAnimating) return;
        object? menu = mainMenuField?.GetValue(null);
        object? scene = menu is null ? null : mainMenuSceneField!.GetValue(menu);
        object? video = scene is null ? null : sceneVideoField!.GetValue(scene);
        if (video is not null) videoTimeField!.SetValue(video, (float)carouselTarget);
        carouselAnimating = false;
    }

    private static void RestoreCarouselOnReturn(int mode)
    {
        // Remembers slot 1 after modes 4 or 5 and slot 2 after 6 or 7, and forgets it on 2 or 3.
        // On mode 1 the slot is applied once, and retried on later calls while the video is null.
        if (mode is 4 or 5) returnCarouselSlot = 1;
        else if (mode is 6 or 7) returnCarouselSlot = 2;
        else if (mode is 2 or 3) returnCarouselSlot = null;
        else if (mode == 1 && returnCarouselSlot is int slot)
        {
            object? menu = mainMenuField?.GetValue(null);
            object? scene = menu is null ? null : mainMenuSceneField!.GetValue(menu);
            object? video = scene is null ? null : sceneVideoField!.GetValue(scene);
            if (video is null) return;
            videoTimeField!.SetValue(video, (float)slot);
            carouselAnimating = false;
            returnCarouselSlot = null;
        }
    }

    private static object? ActiveMenuLevel()
    {
        // Returns the first entry whose active flag is set. If the dictionary changes during
        // enumeration, it returns null for that frame.
        if (menuLevelsField?.GetValue(null) is not IDictionary dictionary) return null;
        try
        {
            foreach (DictionaryEntry entry in dictionary)
                if (entry.Value is object level && (bool)menuLevelActiveField!.GetValue(level)!) return level;
        }
        catch (InvalidOperationException) { return null; }
        return null;
    }

    private static List<(object Item, Vector2 Position)> ClickableItems(object level)
    {
        List<(object, Vector2)> result = new();
        if (menuLevelItemsField!.GetValue(level) is not Array items) return result;
        foreach (object? item in items)
        {
            // Skips null items, static player-name labels, and flags other than 0 or 1; items with
            // negative positions are dropped too.
            if (item is null || DesktopDisplay.IsStaticPlayerNameLabel(item) || (int)menuItemFlagField!.GetValue(item)! is not 0 and not 1) continue;
            Vector2 position = (Vector2)menuItemPositionField!.GetValue(item)!;
            if (position.X >= 0 && position.Y >= 0) result.Add((item, position));
        }
        return result;
    }

    private static int HoveredItem(List<(object Item, Vector2 Position)> items, Vector2 pointer)
    {
        float scale = (float)menuScaleField!.GetValue(null)!;
        for (int index = 0; index < items.Count; index++)
        {
            object item = items[index].Item;
            // Flag 1 items are measured by their first checkText entry. The box is text width ×
            // layer × scale wide and 5 × layer × scale tall, and the first hit wins.
            string text = (int)menuItemFlagField!.GetValue(item)! == 1 ? ((string[])menuItemCheckTextField!.GetValue(item)!)[0] : (string)menuItemTextField!.GetValue(item)!;
            float width = (float)textWidthMethod!.Invoke(null, new object[] { text })!;
            float layer = (float)menuItemLayerField!.GetValue(item)!;
            if (MenuNavigation.HitTest(pointer, items[index].Position * scale, width * layer * scale, 5 * layer * scale)) return index;
        }
        return -1;
    }

    private static int InitialFocus(List<(object Item, Vector2 Position)> items)
    {
        // Picks the topmost item, with the leftmost breaking ties, and returns -1 for an empty
        // list.
        int best = -1;
        for (int index = 0; index < items.Count; index++)
            if (best < 0 || items[index].Position.Y < items[best].Position.Y || items[index].Position.Y == items[best].Position.Y && items[index].Position.X < items[best].Position.X) best = index;
        return best;
    }

    public static Vector2 AimDirection(Vector2 pointer, Vector2 player)
    {
        Vector2 delta = pointer - player;
        // Returns a unit vector toward the pointer, or zero within 1 px, which suppresses the
        // attack contact.
        return delta.LengthSquared() < 1 ? Vector2.Zero : Vector2.Normalize(delta);
    }

    /// <summary>
    /// Returns 0 before Configure or when the field holds null.
    /// </summary>
    internal static int ReadMode() => (int?)modeField?.GetValue(null) ?? 0;
    private static bool IsPlaying(int mode) => mode is 3 or 5 or 7;
    private static bool MenuIsActive() => menuLevelsField?.GetValue(null) is not null && (bool)(menuActiveMethod?.Invoke(null, null) ?? false);

    private static Type TypeOf(Assembly assembly, string name) => assembly.GetType(name, throwOnError: true)!;
    private static FieldInfo Field(Type type, string name, BindingFlags flags) =>
        type.GetField(name, flags) ?? throw new MissingFieldException(type.FullName, name);
    /// <summary>
    /// Single throws unless exactly one static GetScreenLoc(Vector2, float) exists.
    /// </summary>
    private static MethodInfo ScreenMethod(Type type) => type.GetMethods(Static)
        .Single(method => method.Name == "GetScreenLoc" && method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(new[] { typeof(Vector2), typeof(float) }));
    private static Vector2? ScreenPosition(object? actor, FieldInfo location, MethodInfo transform) =>
        actor is null ? null : (Vector2)transform.Invoke(null, new[] { location.GetValue(actor)!, 1F })!;

    /// <summary>
    /// Letterboxes target into client. For a 1920×1200 client and a 1280×720 target, scale =
    /// min(1.5, 1.667) = 1.5, giving a 1920×1080 viewport with 60 px bars, so (960, 600) maps to
    /// (640, 360) and y = 30 maps to null.
    /// </summary>
    public static Vector2? MapPointer(int x, int y, Rectangle client, Vector2 target)
    {
        if (client.Width <= 0 || client.Height <= 0 || target.X <= 0 || target.Y <= 0) return null;
        float scale = Math.Min(client.Width / target.X, client.Height / target.Y);
        float viewportWidth = target.X * scale, viewportHeight = target.Y * scale;
        float left = x - (client.Width - viewportWidth) / 2, top = y - (client.Height - viewportHeight) / 2;
        return left >= 0 && top >= 0 && left < viewportWidth && top < viewportHeight
            ? new Vector2(left / scale, top / scale) : null;
    }

    /// <summary>
    /// Turns a per-frame pressed flag into a Pressed, Moved…, Released touch sequence, and
    /// optionally queues a tap on release.
    /// </summary>
    private sealed class Contact
    {
        // Each contact keeps one stable touch id for the whole press, so the
        // first sample is reported as Pressed before any Moved sample follows.
        private readonly int id; private bool down; private Vector2 previous, start; private int frames;
        public Contact(int id) => this.id = id;
        /// <summary>
        /// Clears state without emitting a Released sample.
        /// </summary>
        public void Reset() { down = false; previous = start = Vector2.Zero; frames = 0; }
        public void Sample(bool pressed, Vector2 position, List<TouchLocation> output,
            Queue<GestureSample>? tapQueue = null, Vector2? pressOrigin = null)
        {
            if (pressed)
            {
                // A relative stick takes its first press from its visible origin.
                if (!down && pressOrigin is Vector2 origin) position = origin;
                // The first sample is Pressed with an Invalid previous state; later samples are
                // Moved with the prior position.
                output.Add(new(id, down ? TouchLocationState.Moved : TouchLocationState.Pressed,
                    position, down ? TouchLocationState.Moved : TouchLocationState.Invalid, previous));
                if (!down) { start = position; frames = 0; }
                down = true; previous = position; frames++;
            }
            else if (down)
            {
                // The release is reported on the first unpressed frame, at the last pressed
                // position. 225 is 15 px squared, so a tap must last at most 30 frames.
                output.Add(new(id, TouchLocationState.Released, previous,
                    TouchLocationState.Moved, previous));
                // A tap must also be short and must not have moved far.
                if (tapQueue is not null && frames <= 30 && Vector2.DistanceSquared(start, previous) <= 225)
                    tapQueue.Enqueue(Tap(previous));
                down = false;
            }
        }
    }
}
