using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Port.Hooks;
using Port.Bridge;

/// <summary>
/// Holds the running game instance, used for Exit, services and window state. Also holds its
/// runtime type, whose assembly supplies the menu types looked up by name.
/// </summary>
internal sealed class MenuProbe(Microsoft.Xna.Framework.Game game, Type gameType)
{
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// GetType with throwOnError true makes construction fail immediately when the menu type is
    /// absent, instead of failing later with a null.
    /// </summary>
    private readonly Type menuType = gameType.Assembly.GetType("IMAK3Z0MB1EGAEM.menu.Menu", true)!;
    /// <summary>
    /// The game's static menuLevel dictionary, read lazily on the first ready Update and then
    /// reused. It is keyed by level numbers 0 to 16.
    /// </summary>
    private System.Collections.IDictionary? levels;
    /// <summary>
    /// Level currently under test. A value of -1 means nothing has been opened yet, so the next
    /// ready Update opens level 0.
    /// </summary>
    private int current = -1;
    /// <summary>
    /// Update count at which the current level or level 5 sub-page was opened. Every wait threshold
    /// is measured from this value.
    /// </summary>
    private int openedAt;
    private bool captured;
    private bool touchOpened;
    private bool touchCaptured;
    private bool touchpadOpened;
    private bool touchpadCaptured;
    private bool gameplayOpened;
    private bool gameplayCaptured;
    private bool displayOpened;
    private bool displayCaptured;
    private bool assetOpened;
    private bool assetCaptured;
    public bool Verified { get; private set; }
    public int CurrentLevel => current;
    /// <summary>
    /// The capture window opens 25 updates after a level opens, while Update checks only after 32,
    /// so MarkCaptured must arrive between those points. Example: opened at 100, capturable from
    /// 125, checked at 132. Levels 11 and 16 are excluded because they are expected to redirect
    /// instead of showing.
    /// </summary>
    public bool ShouldCapture(int updates) => current >= 0 && current < 17 && current != 11 && current != 16 && !captured && updates - openedAt >= 25;
    public void MarkCaptured() => captured = true;
    /// <summary>
    /// This and the following four predicates cover the level 5 sub-pages. Each one becomes true 2
    /// updates after its page was opened by Update and stays true until its Mark method runs.
    /// </summary>
    public bool ShouldCaptureTouch(int updates) => current == 5 && touchOpened && !touchCaptured && updates - openedAt >= 2;
    public void MarkTouchCaptured() => touchCaptured = true;
    public bool ShouldCaptureTouchpad(int updates) => current == 5 && touchpadOpened && !touchpadCaptured && updates - openedAt >= 2;
    public void MarkTouchpadCaptured() => touchpadCaptured = true;
    public bool ShouldCaptureGameplay(int updates) => current == 5 && gameplayOpened && !gameplayCaptured && updates - openedAt >= 2;
    public void MarkGameplayCaptured() => gameplayCaptured = true;
    public bool ShouldCaptureDisplay(int updates) => current == 5 && displayOpened && !displayCaptured && updates - openedAt >= 2;
    public void MarkDisplayCaptured() => displayCaptured = true;
    public bool ShouldCaptureAsset(int updates) => current == 5 && assetOpened && !assetCaptured && updates - openedAt >= 2;
    public void MarkAssetCaptured() => assetCaptured = true;

    /// <summary>
    /// Called every update. Returns early until the main menu is ready and until 32 updates have
    /// passed since the last open, then verifies the current page and either opens the next step or
    /// exits.
    /// </summary>
    public void Update(int updates, bool mainMenuReady)
    {
        if (!mainMenuReady) return;
        // The ?. on GetField folds a missing field and a null value into the same exception.
        levels ??= (System.Collections.IDictionary?)menuType.GetField("menuLevel", Static)?.GetValue(null)
            ?? throw new InvalidOperationException("Original menu has not been initialized.");
        // The probe relies on exactly 17 entries. The walk hard-codes 16 as the final level, and
        // 11, 12 and 16 as the redirect cases.
        if (levels.Count != 17) throw new InvalidOperationException("Original menu level count changed.");
        if (current == -1) { Open(0, updates); return; }
        if (current >= 17 || updates - openedAt < 32) return;
        var level = levels[current] ?? throw new InvalidOperationException($"Missing original menu level {current}.");
        // active and alpha are looked up on the level's base type. Every level therefore has to
        // inherit them from one common base class.
        var baseType = level.GetType().BaseType!;
        var active = (bool)baseType.GetField("active", Instance)!.GetValue(level)!;
        var alpha = (float)baseType.GetField("alpha", Instance)!.GetValue(level)!;
        // Levels 11 and 16 pass only when they are inactive and level 12 is active, meaning the
        // game forwarded them to level 12. No capture is required for them.
        if (current is 11 or 16)
        {
            var thanks = levels[12]!;
            var thanksActive = (bool)thanks.GetType().BaseType!.GetField("active", Instance)!.GetValue(thanks)!;
            if (active || !thanksActive) throw new InvalidOperationException($"Menu probe level {current} did not follow the original full-game redirect.");
            Console.WriteLine($"MENU_PROBE level={current} type={level.GetType().Name} redirected=ThanksUpsell trial=False");
            if (current == 16)
            {
                menuType.GetMethod("SetLevel", Static)!.Invoke(null, [-1]);
                Verified = true;
                game.Exit();
                return;
            }
            Open(current + 1, updates);
            return;
        }
        // Normal levels must still be active, nearly fully faded in (alpha of at least 0.9), and
        // already captured.
        if (!active || alpha < 0.9f || !captured) throw new InvalidOperationException($"Menu probe level {current} did not remain visible.");
        // Levels 2 and 3 must have three items whose X positions step by 100 then 100 (level 2) or
        // 100 then 110 (level 3). Their midpoint must sit on the scene center in menu units.
        // Example with SceneSize.X 600 and MENUSCALE 2: center is 150, so level 3 items at 97.5,
        // 197.5 and 307.5 give a midpoint of 202.5, which fails.
        if (current is 2 or 3)
        {
            var items = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            var menuScale = (float)game.GetType().GetField("MENUSCALE", Static)!.GetValue(null)!;
            var center = DesktopDisplay.SceneSize.X / (2f * menuScale);
            var positions = items.Cast<object>().Select(row => (Vector2)row.GetType().GetField("loc", Instance)!.GetValue(row)!).ToArray();
            var min = positions.Min(position => position.X);
            var max = positions.Max(position => position.X);
            if (positions.Length != 3 || MathF.Abs((min + max) / 2f - center) > .01f
                || MathF.Abs(positions[1].X - positions[0].X - 100f) > .01f
                || MathF.Abs(positions[2].X - positions[1].X - (current == 2 ? 100f : 110f)) > .01f)
                throw new InvalidOperationException($"Menu {current} lost its staggered, centered layout.");
        }
        // First step of the level 5 chain. It checks the Settings page layout, enters Gameplay,
        // verifies that page, then returns so the Gameplay page can be captured.
        if (current == 5 && !gameplayOpened)
        {
            var settingsItems = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            // The FieldInfo comes from item 5's type and is reused for other rows and for the
            // Gameplay page. Reflection requires every row read this way to be an instance of that
            // field's declaring type.
            var textField = settingsItems.GetValue(5)!.GetType().GetField("text", Instance)!;
            if (settingsItems.Length != 8 || (string)textField.GetValue(settingsItems.GetValue(5))! != "GRAPH1CS"
                || (string)textField.GetValue(settingsItems.GetValue(6))! != "AUD10" || (string)textField.GetValue(settingsItems.GetValue(7))! != "GAMEPLAY")
                throw new InvalidOperationException("Settings category order differs.");
            var categoryPositions = Enumerable.Range(5, 3).Select(index => (Vector2)settingsItems.GetValue(index)!.GetType().GetField("loc", Instance)!.GetValue(settingsItems.GetValue(index))!).ToArray();
            var menuScale = (float)game.GetType().GetField("MENUSCALE", Static)!.GetValue(null)!;
            var sceneCenter = DesktopDisplay.SceneSize.X / (2f * menuScale);
            // Category X positions are fixed offsets from the scene center: GRAPH1CS at -85, AUD10
            // at +115, GAMEPLAY at -15.
            if (MathF.Abs(categoryPositions[0].X - (sceneCenter - 85f)) > .01f || MathF.Abs(categoryPositions[1].X - (sceneCenter + 115f)) > .01f || MathF.Abs(categoryPositions[2].X - (sceneCenter - 15f)) > .01f)
                throw new InvalidOperationException("Settings categories lost their staggered layout.");
            // Click takes the visible row text, so these labels must match the menu's text
            // exactly.
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["GAMEPLAY"]);
            if (!DesktopDisplay.IsGameplayPage) throw new InvalidOperationException("Settings Gameplay entry did not open.");
            var gameplayItems = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            if (gameplayItems.Length != 4 || (string)textField.GetValue(gameplayItems.GetValue(0))! != "PLAYER NAME" || (string)textField.GetValue(gameplayItems.GetValue(1))! != "  " + PlayerIdentity.Name || (string)textField.GetValue(gameplayItems.GetValue(2))! != "1NPUT")
                throw new InvalidOperationException("Gameplay settings rows differ.");
            // Expected X offsets from the scene center for the four Gameplay rows, in row order.
            float[] gameplayOffsets = [-45f, 40f, -30f, 25f];
            for (var index = 0; index < gameplayItems.Length; index++)
                if (MathF.Abs(((Vector2)gameplayItems.GetValue(index)!.GetType().GetField("loc", Instance)!.GetValue(gameplayItems.GetValue(index))!).X
                    - (sceneCenter + gameplayOffsets[index])) > .01f)
                    throw new InvalidOperationException("Gameplay rows lost their staggered layout.");
            // Row 0 must be recognised as the static label and row 1 must not be, because row 1 is
            // the editable name.
            if (!DesktopDisplay.IsStaticPlayerNameLabel(gameplayItems.GetValue(0)!) || DesktopDisplay.IsStaticPlayerNameLabel(gameplayItems.GetValue(1)!))
                throw new InvalidOperationException("Player Name label selection differs.");
            var playerNameLabel = gameplayItems.GetValue(0)!;
            var playerNamePosition = (Vector2)playerNameLabel.GetType().GetField("loc", Instance)!.GetValue(playerNameLabel)!;
            // loc is stored in unscaled menu units, so it is multiplied by MENUSCALE to form the
            // point passed to TryClick. A true result means the label reacted to a click on
            // itself, which fails the check.
            if ((bool)playerNameLabel.GetType().GetMethod("TryClick", Instance)!.Invoke(
                playerNameLabel, [playerNamePosition * menuScale, level])!)
                throw new InvalidOperationException("Player Name label still accepts clicks.");
            // openedAt restarts here, so ShouldCaptureGameplay opens 2 updates later and the next
            // Update branch waits 32.
            gameplayOpened = true;
            openedAt = updates;
            return;
        }
        // Second level 5 step, reached after the Gameplay page was captured. It exercises name
        // editing, then navigates to the Input page.
        if (current == 5 && !touchOpened)
        {
            if (!gameplayCaptured || !DesktopDisplay.IsGameplayPage) throw new InvalidOperationException("Gameplay settings page was not rendered.");
            var gameplayItems = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            var playerName = (string)gameplayItems.GetValue(1)!.GetType().GetField("text", Instance)!.GetValue(gameplayItems.GetValue(1))!;
            // Clicking the name row by its current text starts editing. Both the menu's input
            // capture and native text input must report active afterwards.
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, [playerName]);
            if (!DesktopDisplay.CapturesInput) throw new InvalidOperationException("Player Name did not capture text input.");
            if (!TextInputEXT.IsTextInputActive()) throw new InvalidOperationException("Player Name did not start native text input.");
            // OnTextInput is invoked by reflection to feed characters as if typed.
            var onTextInput = typeof(TextInputEXT).GetMethod("OnTextInput", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;
            // Seventeen 'A' characters are fed. Only PlayerIdentity.MaxLength of them may appear,
            // followed by a trailing underscore.
            for (var index = 0; index < 17; index++) onTextInput.Invoke(null, ['A']);
            if ((string)gameplayItems.GetValue(1)!.GetType().GetField("text", Instance)!.GetValue(gameplayItems.GetValue(1))! != "  " + new string('A', PlayerIdentity.MaxLength) + "_")
                throw new InvalidOperationException("Player Name did not enforce the 16-character limit.");
            // A carriage return commits the edit. DesktopDisplay.Update runs before the check, and
            // both the stored identity and the game's static gamerName must then equal the
            // truncated name.
            onTextInput.Invoke(null, ['\r']);
            DesktopDisplay.Update();
            var expectedName = new string('A', PlayerIdentity.MaxLength);
            var gamerName = ((StringBuilder?)game.GetType().GetField("gamerName", Static)!.GetValue(null));
            if (PlayerIdentity.Name != expectedName || gamerName?.ToString() != expectedName) throw new InvalidOperationException("Software Return did not save and immediately refresh the displayed player name.");
            // Reconfiguring from the save directory rereads the name, showing the edit was
            // persisted rather than only held in memory.
            PlayerIdentity.Configure(DesktopStorage.SaveDirectory);
            if (PlayerIdentity.Name != expectedName) throw new InvalidOperationException("Edited player name did not reload from the save directory.");
            // Cancel leaves Gameplay for Settings. The page is then re-entered and Input opened,
            // because the touch step starts from the Input page.
            level.GetType().GetMethod("Cancel", Instance)!.Invoke(level, null);
            if (DesktopDisplay.IsGameplayPage) throw new InvalidOperationException("Player Name cancel did not return to Settings.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["GAMEPLAY"]);
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["1NPUT"]);
            if (!DesktopDisplay.IsTouchPage) throw new InvalidOperationException("Gameplay Input entry did not open.");
            touchOpened = true;
            openedAt = updates;
            return;
        }
        // Runs in two passes. The first opens the Touchpads page and returns for its capture. The
        // second checks Touchpads, Audio and Graphics, then returns for the Graphics capture.
        if (current == 5 && !displayOpened)
        {
            if (!touchpadOpened)
            {
                if (!touchCaptured || !DesktopDisplay.IsTouchPage)
                    throw new InvalidOperationException("Input settings page was not rendered.");
                level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["T0UCHPADS"]);
                if (!DesktopDisplay.IsTouchpadPage) throw new InvalidOperationException("Touchpads category did not open.");
                touchpadOpened = true;
                openedAt = updates;
                return;
            }
            if (!touchpadCaptured || !DesktopDisplay.IsTouchpadPage)
                throw new InvalidOperationException("Touchpads settings page was not rendered.");
            var touchpadItems = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            var textField = touchpadItems.GetValue(0)!.GetType().GetField("text", Instance)!;
            if (touchpadItems.Length != 4 || (string)textField.GetValue(touchpadItems.GetValue(0))! != "RELATIVE CONTR0LS"
                || (string)textField.GetValue(touchpadItems.GetValue(1))! != "SH0W T0UCHPADS")
                throw new InvalidOperationException("Touchpad settings rows differ.");
            // The size row's text is reread before each click because every click changes it.
            // After three clicks it must be back at its starting text.
            var sizeText = (string)textField.GetValue(touchpadItems.GetValue(2))!;
            for (var step = 0; step < 3; step++)
            {
                var sizeLabel = (string)textField.GetValue(touchpadItems.GetValue(2))!;
                level.GetType().GetMethod("Click", Instance)!.Invoke(level, [sizeLabel]);
            }
            if ((string)textField.GetValue(touchpadItems.GetValue(2))! != sizeText)
                throw new InvalidOperationException("Touchpad size did not complete its three-choice cycle.");
            // Each BACK climbs one page: Touchpads to Input, Input to Gameplay, Gameplay to
            // Settings. The page flags are checked after every step.
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["BACK"]);
            if (!DesktopDisplay.IsTouchPage || DesktopDisplay.IsTouchpadPage) throw new InvalidOperationException("Touchpad settings did not return to Input.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["BACK"]);
            if (DesktopDisplay.IsTouchPage || !DesktopDisplay.IsGameplayPage) throw new InvalidOperationException("Input settings page did not return to Gameplay.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["BACK"]);
            if (DesktopDisplay.IsGameplayPage) throw new InvalidOperationException("Gameplay settings page did not return to Settings.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["AUD10"]);
            var audioItems = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            if (audioItems.Length != 6 || (string)audioItems.GetValue(3)!.GetType().GetField("text", Instance)!.GetValue(audioItems.GetValue(3))! != "SFX"
                || (string)audioItems.GetValue(4)!.GetType().GetField("text", Instance)!.GetValue(audioItems.GetValue(4))! != "BGM")
                throw new InvalidOperationException("Audio settings page differs.");
            // Leaves Audio for Settings so the Graphics category can be clicked.
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["BACK"]);
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["GRAPH1CS"]);
            if (!DesktopDisplay.IsDisplayPage) throw new InvalidOperationException("Settings Graphics entry did not open.");
            var items = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            var resolutionText = items.GetValue(1)!.GetType().GetField("text", Instance)!;
            if (items.Length != 7 || !((string)resolutionText.GetValue(items.GetValue(1))!).StartsWith("RES0LUTI0N:", StringComparison.Ordinal)
                || !((string)resolutionText.GetValue(items.GetValue(4))!).StartsWith("SAFE AREA:", StringComparison.Ordinal)
                || (string)resolutionText.GetValue(items.GetValue(5))! != "ASSETS") throw new InvalidOperationException("Graphics category rows differ.");
            var graphics = (GraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))!;
            var vsync = graphics.SynchronizeWithVerticalRetrace;
            // Each toggle below clicks the row by its current label, checks that the setting
            // flipped, then clicks the flipped label and checks it is back. The user's VSync, safe
            // area and flashing choices end up unchanged.
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, [vsync ? "VSYNC: ON" : "VSYNC: OFF"]);
            if (graphics.SynchronizeWithVerticalRetrace == vsync) throw new InvalidOperationException("Settings VSync click did not apply.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, [vsync ? "VSYNC: OFF" : "VSYNC: ON"]);
            if (graphics.SynchronizeWithVerticalRetrace != vsync) throw new InvalidOperationException("Settings VSync did not restore.");
            var safeArea = DesktopDisplay.SafeAreaEnabled;
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, [safeArea ? "SAFE AREA: ON" : "SAFE AREA: OFF"]);
            if (DesktopDisplay.SafeAreaEnabled == safeArea) throw new InvalidOperationException("Safe Area did not toggle.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, [safeArea ? "SAFE AREA: OFF" : "SAFE AREA: ON"]);
            if (DesktopDisplay.SafeAreaEnabled != safeArea) throw new InvalidOperationException("Safe Area did not restore.");
            var flashing = DesktopDisplay.ReduceFlashing;
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, [flashing ? "R3DUCE FLASH1NG: ON" : "R3DUCE FLASH1NG: OFF"]);
            if (DesktopDisplay.ReduceFlashing == flashing) throw new InvalidOperationException("Reduce Flashing did not toggle.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, [flashing ? "R3DUCE FLASH1NG: OFF" : "R3DUCE FLASH1NG: ON"]);
            if (DesktopDisplay.ReduceFlashing != flashing) throw new InvalidOperationException("Reduce Flashing did not restore.");
            // Forces a known 1280x720 windowed state first, so the mode click has a defined
            // starting point. That click must then produce a borderless, non-fullscreen window.
            if (!DesktopDisplay.ApplyForProbe("Windowed", 1280, 720)) throw new InvalidOperationException("Live display resize did not apply.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["M0DE: WINDOWED"]);
            if (!game.Window.IsBorderlessEXT || game.GraphicsDevice.PresentationParameters.IsFullScreen)
                throw new InvalidOperationException("Settings mode click did not apply borderless mode.");
            // Returns to windowed 1280x720 before the Graphics page capture.
            if (!DesktopDisplay.ApplyForProbe("Windowed", 1280, 720))
                throw new InvalidOperationException("Display mode did not restore after the click.");
            displayOpened = true;
            openedAt = updates;
            return;
        }
        // Fourth level 5 step. It cycles the resolution row through every preset plus AUTO, checks
        // label fit, then opens Assets.
        if (current == 5 && !assetOpened)
        {
            if (!displayCaptured || !DesktopDisplay.IsDisplayPage) throw new InvalidOperationException("Graphics settings page was not rendered.");
            var items = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            var resolutionRow = items.GetValue(1)!;
            var resolutionText = resolutionRow.GetType().GetField("text", Instance)!;
            var click = level.GetType().GetMethod("Click", Instance)!;
            var display = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            var presets = DesktopDisplay.AvailablePresets(display.Width, display.Height);
            // FindIndex returns -1 when the render resolution matches no preset, which the modulo
            // below treats as starting on AUTO.
            var presetIndex = Array.FindIndex(presets, preset => preset == DesktopDisplay.RenderResolution);
            // presets.Length + 1 clicks go through every choice once and land back on the start.
            // Example with 3 presets and a start index of 1: steps give 2, 3 (AUTO), 0, 1. With a
            // start of -1: 0, 1, 2, then 3 (AUTO).
            for (var step = 1; step <= presets.Length + 1; step++)
            {
                click.Invoke(level, [(string)resolutionText.GetValue(resolutionRow)!]);
                var presetIndexNext = (presetIndex + step) % (presets.Length + 1);
                var expected = presetIndexNext == presets.Length
                    ? DesktopDisplay.ResolveResolution(true, 600, 360, display.Width, display.Height)
                    : presets[presetIndexNext];
                var presentation = game.GraphicsDevice.PresentationParameters;
                var label = presetIndexNext == presets.Length ? "RES0LUTI0N: AUTO" : $"RES0LUTI0N: {expected.Width} X {expected.Height}";
                // Comparing the item array by reference checks that the click updated the page in
                // place rather than rebuilding it. Label, render resolution and backbuffer must
                // all match the expected choice.
                if (!DesktopDisplay.IsDisplayPage || (string)resolutionText.GetValue(resolutionRow)! != label
                    || baseType.GetField("item", Instance)!.GetValue(level) != items || DesktopDisplay.RenderResolution != expected
                    || presentation.BackBufferWidth != expected.Width || presentation.BackBufferHeight != expected.Height)
                    throw new InvalidOperationException($"Settings preset cycle expected {expected.Width}x{expected.Height}, got {presentation.BackBufferWidth}x{presentation.BackBufferHeight}.");
            }
            // In borderless mode, stepping from the first preset to the second must change only
            // the render resolution. The backbuffer stays at the desktop display size.
            if (presets.Length > 1)
            {
                if (!DesktopDisplay.ApplyForProbe("Borderless", presets[0].Width, presets[0].Height))
                    throw new InvalidOperationException("Borderless probe setup failed.");
                click.Invoke(level, [(string)resolutionText.GetValue(resolutionRow)!]);
                var presentation = game.GraphicsDevice.PresentationParameters;
                var expected = presets[1];
                if (DesktopDisplay.RenderResolution != expected || presentation.BackBufferWidth != display.Width || presentation.BackBufferHeight != display.Height)
                    throw new InvalidOperationException("Borderless preset did not change the render resolution within the desktop backbuffer.");
            }
            // Restores a windowed display at the logical size before the layout checks.
            if (!DesktopDisplay.ApplyForProbe("Windowed", DesktopDisplay.LogicalWidth, DesktopDisplay.LogicalHeight)) throw new InvalidOperationException("Display size did not restore.");
            var widthMethod = game.GetType().Assembly.GetType("IMAK3Z0MB1EGAEM.Text", true)!.GetMethod("GetStringWidth", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, [typeof(string)])!;
            var scale = (float)game.GetType().GetField("MENUSCALE", Static)!.GetValue(null)!;
            var position = (Vector2)resolutionRow.GetType().GetField("loc", Instance)!.GetValue(resolutionRow)!;
            var layer = (float)resolutionRow.GetType().GetField("layer", Instance)!.GetValue(resolutionRow)!;
            // The resolution row sits 40 menu units right of the scene center.
            if (MathF.Abs(position.X - (DesktopDisplay.SceneSize.X / (2f * scale) + 40f)) > .01f)
                throw new InvalidOperationException("Graphics Resolution row lost its staggered position.");
            // Checks AUTO and every preset offered for a 3840x2160 display. Each label's width
            // (text width × layer × MENUSCALE) centred on the row's scaled X must stay inside 0 to
            // SceneSize.X.
            foreach (var label in new[] { "RES0LUTI0N: AUTO" }.Concat(DesktopDisplay.AvailablePresets(3840, 2160).Select(preset => $"RES0LUTI0N: {preset.Width} X {preset.Height}")))
            {
                var halfWidth = (float)widthMethod.Invoke(null, [label])! * layer * scale / 2f;
                var resolutionCenter = position.X * scale;
                if (resolutionCenter - halfWidth < 0f || resolutionCenter + halfWidth > DesktopDisplay.SceneSize.X)
                    throw new InvalidOperationException($"Graphics Resolution label does not fit at 600x360: {label} (center={resolutionCenter}, halfWidth={halfWidth}, scale={scale}).");
            }
            // Cycling resolutions must not have left the Graphics page.
            if (!DesktopDisplay.IsDisplayPage) throw new InvalidOperationException("Resolution selection left Graphics.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["ASSETS"]);
            if (!DesktopDisplay.IsAssetPage) throw new InvalidOperationException("Assets entry did not open.");
            assetOpened = true;
            openedAt = updates;
            return;
        }
        // Final level 5 step after the Assets capture. It checks the Assets rows, toggles the
        // selection, then backs out twice to Settings so level 5 can finish like any other level.
        if (current == 5)
        {
            if (!assetCaptured || !DesktopDisplay.IsAssetPage) throw new InvalidOperationException("Assets page was not rendered.");
            var items = (Array)baseType.GetField("item", Instance)!.GetValue(level)!;
            if (items.Length != 5 || !((string)items.GetValue(0)!.GetType().GetField("text", Instance)!.GetValue(items.GetValue(0))!).StartsWith("I MAED:", StringComparison.Ordinal)
                || (string)items.GetValue(3)!.GetType().GetField("text", Instance)!.GetValue(items.GetValue(3))! != "REIMPORT")
                throw new InvalidOperationException("Assets rows differ.");
            var importedBefore = AssetChoices.NormalImported;
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["I MAED:"]);
            // The toggle is required only when AssetChoices reports the option as available.
            // Otherwise an unchanged value is accepted.
            if (AssetChoices.NormalAvailable && AssetChoices.NormalImported == importedBefore) throw new InvalidOperationException("I MAED selection did not toggle.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["BACK"]);
            if (!DesktopDisplay.IsDisplayPage || DesktopDisplay.IsAssetPage) throw new InvalidOperationException("Assets Back did not return to Graphics.");
            level.GetType().GetMethod("Click", Instance)!.Invoke(level, ["BACK"]);
            if (DesktopDisplay.IsDisplayPage) throw new InvalidOperationException("Graphics Back did not return to Settings.");
        }
        // One log line per verified level, written just before the probe advances or finishes.
        Console.WriteLine($"MENU_PROBE level={current} type={level.GetType().Name} active={active} alpha={alpha} captured={captured}");
        // After the last level the menu is cleared with SetLevel(-1), Verified is set, and the
        // game is asked to exit. No further level is opened.
        if (current == 16)
        {
            menuType.GetMethod("SetLevel", Static)!.Invoke(null, [-1]);
            Verified = true;
            game.Exit();
            return;
        }
        Open(current + 1, updates);
    }

    /// <summary>
    /// Prepares and shows one level, then resets the per-level timing and capture state.
    /// </summary>
    private void Open(int key, int updates)
    {
        var level = levels![key] ?? throw new InvalidOperationException($"Missing original menu level {key}.");
        var type = level.GetType();
        // Levels 5 and 10 get SetFromPlayer and levels 7 to 9 get Init before being shown. For
        // other levels the lookup name matches no method, and the ?. call skips invocation.
        type.GetMethod(key is 5 or 10 ? "SetFromPlayer" : key is 7 or 8 or 9 ? "Init" : "__none__", Instance)?.Invoke(level, null);
        menuType.GetMethod("SetLevel", Static)!.Invoke(null, [key]);
        current = key;
        openedAt = updates;
        // Clears only the main capture flag. The level 5 sub-page flags are never reset, so that
        // chain runs once per probe instance.
        captured = false;
        Console.WriteLine($"MENU_PROBE_OPEN level={key} type={type.Name} update={updates}");
    }
}
