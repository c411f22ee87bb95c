/*
 * Renders the game into an off-screen render target and letterboxes it onto the back buffer. The
 * target is sized to a logical canvas that is at least 600×360 on each axis. By reflection it also
 * writes the canvas size into the game's viewport fields, moves menu items, fits the camera zoom
 * in portrait, and adds its own settings pages to the game's settings menu. Configure must run
 * first, because it binds the game, the graphics manager and the reflected members and then loads
 * preferences. After that, BeginFrame redirects drawing, the Begin overloads add the canvas
 * transform, and EndFrame presents the result and draws overlays. All state is static and shared
 * by these methods, and display preferences persist to display.json.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Port.Bridge;
using SDL3;

namespace Port.Hooks;

public static partial class DesktopDisplay
{
    /// <summary>
    /// Design size of the game. CanvasSize keeps the canvas at least this large on both axes, and
    /// Valid uses these values as the lower bounds for a stored resolution.
    /// </summary>
    public const int LogicalWidth = 600;
    public const int LogicalHeight = 360;
    /// <summary>
    /// Binding flags for the instance fields read from game objects such as achievement items and
    /// menu levels.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Resolutions cycled by the RES0LUTI0N row. AvailablePresets drops those larger than the
    /// desktop, and stepping past the last one returns to Auto.
    /// </summary>
    private static readonly (int Width, int Height)[] Presets =
    [
        (600, 360),
        (1280, 720),
        (1920, 1080),
        (2560, 1080),
        (2560, 1440),
        (3440, 1440),
        (3840, 1600),
        (3840, 2160)
    ];

    /// <summary>
    /// Set by Configure. It selects which graphics rows exist, forces Auto and VSync on through
    /// MobilePreferences, and enables back-buffer syncing and orientation handling.
    /// </summary>
    private static bool mobile;
    private static Game? game;
    private static GraphicsDeviceManager? graphics;
    /// <summary>
    /// Render target that all game drawing goes into between BeginFrame and EndFrame. Its pixel
    /// size is ActiveResolution, not the logical canvas size.
    /// </summary>
    private static RenderTarget2D? scene;
    /// <summary>
    /// Logical canvas in game units, derived by CanvasSize from the active resolution.
    /// SyncSceneSize copies it into the game's viewport and screen-size fields.
    /// </summary>
    private static (int Width, int Height) sceneSize = (LogicalWidth, LogicalHeight);
    private static SpriteBatch? batch;
    /// <summary>
    /// 1×1 white texture created lazily on first use. The achievement backdrop, the toast and the
    /// crosshair all share it.
    /// </summary>
    private static Texture2D? overlayPixel;
    /// <summary>
    /// The game's six-parameter DrawString overload, whose last parameter is an alignment enum.
    /// centerAlignment holds that enum's Center value.
    /// </summary>
    private static MethodInfo? drawAlignedText;
    private static object? centerAlignment;
    private static FieldInfo? viewportField;
    private static FieldInfo? gameFontField;
    private static FieldInfo? gamerNameField;
    private static FieldInfo? zombieScreenField;
    private static FieldInfo? vikingScreenField;
    private static FieldInfo? cameraZoomField;
    private static FieldInfo? cameraScrollField;
    private static FieldInfo? mapSizeField;
    private static FieldInfo? gameStateField;
    private static FieldInfo? viewScaleField;
    private static FieldInfo? vikingZoomField;
    private static MethodInfo? endlessTopLeft;
    private static MethodInfo? endlessBottomRight;
    private static MethodInfo? endlessDrawableRect;
    private static FieldInfo? endlessUpdateField;
    /// <summary>
    /// The portrait factor already multiplied into the VScroll zoom. When the factor changes,
    /// FitGameCamera rescales that zoom by the ratio of new to old, and VikingLandscapeZoom divides
    /// it back out.
    /// </summary>
    private static float vikingCameraScale = 1;
    /// <summary>
    /// Camera zoom saved on the first portrait frame so it can be restored when the canvas returns
    /// to landscape. portraitCameraMode records which game state that zoom belongs to.
    /// </summary>
    private static float? landscapeCameraZoom;
    private static int portraitCameraMode;
    /// <summary>
    /// Desktop display size recorded by ApplyStartup. It stays zero until then, and
    /// ActiveResolution and Apply use it when no back buffer or mobile pixel size is available.
    /// </summary>
    private static (int Width, int Height) desktopSize;
    private static DisplayPreferences preferences = new("Fullscreen", LogicalWidth, LogicalHeight);
    private static object? settingsMenu;
    private static FieldInfo? itemsField;
    private static FieldInfo? titleField;
    private static FieldInfo? infosField;
    private static FieldInfo? itemTextField;
    private static FieldInfo? itemFlagField;
    private static FieldInfo? itemLocationField;
    private static FieldInfo? itemTiltField;
    private static FieldInfo? menuScaleField;
    /// <summary>
    /// The game's menu levels keyed by integer id, set once the settings menu is attached.
    /// </summary>
    private static IDictionary? menuLevels;
    /// <summary>
    /// Offset, layout height and panel that CenterMenuItems last applied. Comparing against them
    /// lets it skip work when nothing has changed.
    /// </summary>
    private static float menuOffsetApplied;
    private static int menuHeightApplied = LogicalHeight;
    /// <summary>
    /// Unmoved layout position of each menu item, keyed by object identity. LayoutFixedItem always
    /// computes the on-screen position from this anchor, so repeated layouts do not accumulate
    /// offsets.
    /// </summary>
    private static readonly Dictionary<object, Vector2> menuAnchors = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The five items the game's own settings menu started with. The other arrays are the page item
    /// lists that the Show methods swap into the menu's item field.
    /// </summary>
    private static Array? originalItems;
    private static Array? settingsItems;
    private static Array? audioItems;
    private static Array? touchItems;
    private static Array? touchpadItems;
    private static Array? gameplayItems;
    private static Array? displayItems;
    private static Array? assetItems;
    /// <summary>
    /// The menu's info text saved when leaving the main settings page. CloseDisplayPage puts it
    /// back.
    /// </summary>
    private static object? previousInfos;
    /// <summary>
    /// captureInput makes Update poll the keyboard and gamepad so that held Enter, Escape, A or B,
    /// or the left mouse button, is absorbed until released. The page flags record which page's
    /// items are in the menu; all false means the main settings page.
    /// </summary>
    private static bool captureInput, displayPage, touchPage, touchpadPage, gameplayPage, audioPage, assetPage;
    /// <summary>
    /// -1 when no field is being edited, 1 while the player name is being typed.
    /// </summary>
    private static int editing = -1;
    private static string nameText = "Local Player";
    private static KeyboardState previousKeyboard;
    private static GamePadState previousPad;
    /// <summary>
    /// Set by the text-input callback and acted on during the next UpdateNameInput. Once either is
    /// set, further typed characters are ignored.
    /// </summary>
    private static bool saveNameRequested, cancelNameRequested, nameInputActive;
    /// <summary>
    /// SDL's on-screen keyboard hint as it was before editing began. StopEditingName restores it,
    /// or resets the hint when it was null.
    /// </summary>
    private static string? previousScreenKeyboardHint;
    private static Action? dismissSystemKeyboard;

    /// <summary>
    /// Serialized as-is to display.json. Mode is one of Windowed, Borderless or Fullscreen. Width
    /// and Height matter only when Auto is false. A null SafeArea falls back to the mobile default,
    /// and TouchpadSize cycles through Original, Small and Smallest.
    /// </summary>
    private sealed record DisplayPreferences(string Mode, int Width, int Height)
    {
        public bool Auto { get; init; } = true;
        public bool VSync { get; init; } = true;
        public bool ResponsiveOrientation { get; init; }
        public bool ReduceFlashing { get; init; }
        public bool? SafeArea { get; init; }
        public string TouchpadSize { get; init; } = "Original";
    }

    /// <summary>
    /// Greedy word wrap. Each word is appended to the current line until the scaled width is
    /// exceeded, then a new line starts. For example, three words where only two fit become "a
    /// b\nc". Text with no words returns an empty string.
    /// </summary>
    private static string WrapAchievement(SpriteFont font, string text, float scale, float width)
    {
        var lines = new List<string>();
        var current = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            // Checking current.Length first means a line's first word is always kept, even when it
            // alone is wider than the limit, so no empty lines are produced.
            if (current.Length > 0 && font.MeasureString(candidate).X * scale > width)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }
        if (current.Length > 0) lines.Add(current);
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Y is the row's offset from the top of the scrolling list, before scroll is subtracted.
    /// Height includes 22 units of spacing below the row.
    /// </summary>
    private sealed record AchievementRow(string Key, string Name, string Description, bool Earned, float Y, float Height);
    /// <summary>
    /// Cached portrait layout. It is reused while the item array, font, canvas size and HUD margin
    /// are unchanged. Maximum is the largest scroll value that still shows the last row.
    /// </summary>
    private sealed record AchievementList(Array Items, SpriteFont Font, Vector2 Size, Vector2 Margin, float Top, float Bottom, float Maximum, AchievementRow[] Rows);
    private static AchievementList? achievementList;
    private static RasterizerState? achievementClip;

    /// <summary>
    /// Returns null unless the canvas is portrait, the level is of type Achievements, and both its
    /// item array and the game font can be read. Returning null lets callers fall back to the
    /// game's own drawing and scroll limit.
    /// </summary>
    private static AchievementList? PortraitAchievements(object? level)
    {
        if (sceneSize.Height <= sceneSize.Width ||
            level?.GetType().Name != "Achievements" ||
            itemsField?.GetValue(level) is not Array items ||
            gameFontField?.GetValue(null) is not SpriteFont font)
            return null;

        var margin = HudMargin;
        // Items and Font are compared by reference and the vectors by value, so the rows are
        // measured again only when one of these actually changes.
        if (achievementList is { } cached && cached.Items == items && cached.Font == font && cached.Size == SceneSize && cached.Margin == margin)
            return cached;

        // Visible band for the list in canvas units. For a 600×1067 canvas with a margin of (24,
        // 12): top is 100, bottom is min(1031, 880.3) = 880.3, and text width is 600 − 48 − 68 =
        // 484. The 68 units are the icon column.
        var top = margin.Y + 88;
        var bottom = Math.Min(sceneSize.Height - margin.Y - 24, sceneSize.Height * 0.9f - 80);
        var width = sceneSize.Width - 2 * Math.Max(24, margin.X) - 68;
        var rows = new List<AchievementRow>();
        var doc = 0f;
        foreach (var item in items)
        {
            if (item is null) continue;
            var type = item.GetType();
            var name = (string)type.GetField("text", Fields)!.GetValue(item)!;
            // Drops a trailing "(0G)" tag and the whitespace before it from the displayed name.
            if (name.EndsWith("(0G)", StringComparison.Ordinal))
                name = name[..^4].TrimEnd();
            name = WrapAchievement(font, name, 1.05f, width);
            var description = WrapAchievement(font, (string)type.GetField("desc", Fields)!.GetValue(item)!, 0.85f, width);
            // Row height is the name block plus 8 units plus the description block, but never less
            // than 56 so the 52-unit icon fits. Another 22 units of spacing are then added.
            var height = Math.Max(56, font.MeasureString(name).Y * 1.05f + 8 + font.MeasureString(description).Y * 0.85f) + 22;
            rows.Add(new((string)type.GetField("aIDx", Fields)!.GetValue(item)!, name, description,
                (bool)type.GetField("earned", Fields)!.GetValue(item)!, doc, height));
            doc += height;
        }
        // Maximum is total row height minus visible height, floored at 0. For example, rows
        // totalling 1200 in a band of 780.3 give about 419.7.
        return achievementList = new(items, font, SceneSize, margin, top, bottom, Math.Max(0, doc - (bottom - top)), [.. rows]);
    }

    private static float? PortraitAchievementScrollLimit(object? level) =>
        PortraitAchievements(level)?.Maximum;

    /// <summary>
    /// Takes over drawing of the achievements level while the caller's sprite batch is open. It
    /// ends that batch, draws its own passes, and reopens the batch with additive blending before
    /// returning true. A false return, before anything is drawn, leaves drawing to the game.
    /// </summary>
    public static bool DrawPortraitAchievements(object? level, SpriteBatch sprite)
    {
        var list = PortraitAchievements(level);
        if (list is null || game is null || scene is null) return false;
        var device = sprite.GraphicsDevice;
        var alpha = (float)level!.GetType().GetField("alpha", Fields)!.GetValue(level)!;
        var scrollField = level.GetType().GetField("scroll", Fields)!;
        // The game's scroll value is clamped to the portrait limit and written back, so the
        // level's own scrolling cannot run past the last row.
        var scroll = Math.Clamp((float)scrollField.GetValue(level)!, 0, list.Maximum);
        scrollField.SetValue(level, scroll);
        sprite.End();

        if (overlayPixel is null)
        {
            overlayPixel = new Texture2D(device, 1, 1);
            overlayPixel.SetData([Color.White]);
        }
        // Goes through Begin so the scene transform applies and coordinates stay in canvas units.
        Begin(sprite, SpriteSortMode.Deferred, BlendState.AlphaBlend);
        sprite.Draw(overlayPixel, new Rectangle(0, 0, sceneSize.Width, sceneSize.Height), Color.Black * (0.95f * alpha));
        drawAlignedText!.Invoke(null, [sprite, "ach1evements", new Vector2(sceneSize.Width / 2f, list.Margin.Y + 25), 6.5f,
            Color.White * alpha, centerAlignment!]);
        sprite.End();

        var previousScissor = device.ScissorRectangle;
        // The scissor rectangle is in render-target pixels, unlike the canvas-unit drawing. The
        // list band is mapped through the same scale and origin that SceneTransform uses. For
        // example, with a 1080×1920 target and a 600×1067 canvas, the scale is 1.8, so a top of
        // 100 becomes pixel row 180 plus the origin.
        var presentation = Presentation(scene.Width, scene.Height, sceneSize);
        device.ScissorRectangle = new(0, (int)(presentation.Origin.Y + list.Top * presentation.Scale),
            scene.Width, Math.Max(1, (int)((list.Bottom - list.Top) * presentation.Scale)));
        // Created once and reused. Scissor testing only takes effect through a rasterizer state
        // that enables it.
        achievementClip ??= new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };
        Begin(sprite, SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, achievementClip);
        var textures = (IDictionary)game.GetType().GetField("achieveTextures", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(null)!;
        var x = Math.Max(24, list.Margin.X);
        foreach (var row in list.Rows)
        {
            var y = list.Top + row.Y - scroll;
            // Rows entirely above or below the band are skipped. Partly visible rows are drawn and
            // clipped by the scissor.
            if (y + row.Height < list.Top || y > list.Bottom) continue;
            // Unearned achievements are drawn at 70% of the level's fade alpha.
            var color = Color.White * (alpha * (row.Earned ? 1 : 0.7f));
            if (textures[row.Key] is Texture2D icon)
                sprite.Draw(icon, new Rectangle((int)x, (int)y + 2, 52, 52), color);
            var textPosition = new Vector2(x + 68, y);
            sprite.DrawString(list.Font, row.Name, textPosition, color, 0, Vector2.Zero, 1.05f, SpriteEffects.None, 0);
            textPosition.Y += list.Font.MeasureString(row.Name).Y * 1.05f + 8;
            sprite.DrawString(list.Font, row.Description, textPosition, Color.LightGray * alpha, 0, Vector2.Zero, 0.85f,
                SpriteEffects.None, 0);
        }
        // The previous scissor is restored before the batch is reopened, so later drawing is not
        // clipped to the list.
        sprite.End();
        device.ScissorRectangle = previousScissor;
        Begin(sprite, SpriteSortMode.Deferred, BlendState.Additive);
        return true;
    }

    /// <summary>
    /// Runs every frame from BeginFrame. In state 5 it keeps the VScroll zoom scaled for portrait.
    /// In states 3 and 7 on a portrait canvas it raises the camera zoom until the world covers the
    /// canvas and keeps the view inside the world. Otherwise it restores any zoom saved before
    /// portrait.
    /// </summary>
    private static void FitGameCamera()
    {
        if (game is null) return;
        // gameStateField doubles as the "already resolved" marker. Configure sets it to null so
        // these lookups run again for a new game. The type lookups pass true and so throw if a
        // type is absent.
        if (gameStateField is null)
        {
            var assembly = game.GetType().Assembly;
            var scrollMan = assembly.GetType("IMAK3Z0MB1EGAEM.ScrollMan", true)!;
            cameraZoomField = scrollMan.GetField("zoom", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            cameraScrollField = scrollMan.GetField("scroll", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            mapSizeField = assembly.GetType("IMAK3Z0MB1EGAEM.map.MapMan", true)!
                .GetField("mapSize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            gameStateField = assembly.GetType("IMAK3Z0MB1EGAEM.director.GameState", true)!
                .GetField("state", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            viewScaleField = game.GetType()
                .GetField("VIEWSCALE", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            vikingZoomField = assembly.GetType("Viking_x86.VScroll", true)!
                .GetField("zoom", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var zombieGame = assembly.GetType("IMAK3Z0MB1EGAEM.ZombieGame", true)!;
            endlessTopLeft = zombieGame
                .GetMethod("GetEndlessRoomTL", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            endlessBottomRight = zombieGame
                .GetMethod("GetEndlessRoomBR", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            endlessUpdateField = zombieGame
                .GetField("endlessUpdate", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            endlessDrawableRect = endlessUpdateField!.FieldType
                .GetMethod("UpdateDrawableRect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        var state = (int)gameStateField!.GetValue(null)!;
        if (state == 5)
        {
            var currentScale = VikingPortraitScale;
            // For example, a portrait canvas of 600×1067 gives a scale of 1067/600 ≈ 1.778. A zoom
            // of 1 applied at scale 1 becomes about 1.778, and going back to scale 1 divides it
            // out again.
            if (currentScale != vikingCameraScale)
            {
                vikingZoomField!.SetValue(null, (float)vikingZoomField.GetValue(null)! * currentScale /
                    vikingCameraScale);
            }
            vikingCameraScale = currentScale;
        }
        else vikingCameraScale = 1;
        // Landscape canvas, or a state other than 3 or 7. The saved zoom is restored only if it
        // was saved for this same state, and is then discarded either way.
        if (sceneSize.Height <= sceneSize.Width || state is not (3 or 7))
        {
            if (landscapeCameraZoom is { } landscapeZoom && state == portraitCameraMode)
                cameraZoomField!.SetValue(null, landscapeZoom);
            landscapeCameraZoom = null;
            // The endless drawable rectangle is refreshed in state 7 even in landscape, so its
            // culling follows the current view.
            if (state == 7) RefreshEndlessDrawable();
            return;
        }

        var zoom = (float)cameraZoomField!.GetValue(null)!;
        // The zoom is saved only on the first portrait frame, or when the state changes. Later
        // frames would otherwise save the already-raised zoom.
        if (landscapeCameraZoom is null || portraitCameraMode != state)
        {
            landscapeCameraZoom = zoom;
            portraitCameraMode = state;
        }
        // In state 7 the bounds come from the endless room's corners, both shifted by 64.
        // Otherwise they run from the origin to the map size.
        var topLeft = state == 7
            ? (Vector2)endlessTopLeft!.Invoke(null, null)! - new Vector2(64)
            : Vector2.Zero;
        var bottomRight = state == 7
            ? (Vector2)endlessBottomRight!.Invoke(null, null)! - new Vector2(64)
            : (Vector2)mapSizeField!.GetValue(null)!;
        var world = bottomRight - topLeft;
        var viewScale = (float)viewScaleField!.GetValue(null)!;
        // A degenerate world or scale would divide by zero in ZombieCoverZoom, so the camera is
        // left untouched.
        if (world.X <= 0 || world.Y <= 0 || viewScale <= 0) return;

        // The zoom is only ever raised, never lowered. For example, a 600×1067 canvas, a 2000×1000
        // world and a view scale of 1 need max(0.3, 1.067) = 1.067.
        zoom = Math.Max(zoom, ZombieCoverZoom(SceneSize, world, viewScale));
        cameraZoomField.SetValue(null, zoom);
        var center = (Vector2)cameraScrollField!.GetValue(null)!;
        // Visible world size is canvas size divided by total scale. The centre is then clamped so
        // that view stays inside the bounds.
        cameraScrollField.SetValue(null,
            ClampCameraToWorld(center, SceneSize / (zoom * viewScale), topLeft, bottomRight));
        if (state == 7) RefreshEndlessDrawable();
    }

    private static void RefreshEndlessDrawable()
    {
        var update = endlessUpdateField!.GetValue(null);
        if (update is not null) endlessDrawableRect!.Invoke(update, null);
    }

    /// <summary>
    /// The width and height arguments are ignored; the endless view always spans the current
    /// canvas.
    /// </summary>
    public static Vector2 EndlessViewSize(float width, float height) => SceneSize;

    /// <summary>
    /// Converts a canvas pixel to world coordinates: its offset from the canvas centre is divided
    /// by the combined zoom, view scale and extra scale, then the camera centre is added. For
    /// example, pixel (400, 180) on a 600×360 canvas at a total scale of 2 with centre (1000, 500)
    /// gives (1050, 500).
    /// </summary>
    public static Vector2 EndlessCullWorld(Vector2 pixel, float scale)
    {
        var zoom = (float)cameraZoomField!.GetValue(null)!;
        var viewScale = (float)viewScaleField!.GetValue(null)!;
        return (pixel - SceneSize / 2) / (zoom * viewScale * scale) +
            (Vector2)cameraScrollField!.GetValue(null)!;
    }

    /// <summary>
    /// 1 in landscape. In portrait it is canvas height over 600, so a 1067-unit-tall canvas gives
    /// about 1.778.
    /// </summary>
    private static float VikingPortraitScale => sceneSize.Height <= sceneSize.Width
        ? 1
        : sceneSize.Height / (float)LogicalWidth;

    public static float VikingPortraitZoom(float original) => original * VikingPortraitScale;
    /// <summary>
    /// Divides out the factor FitGameCamera last applied, recovering the zoom as it would be in
    /// landscape.
    /// </summary>
    public static float VikingLandscapeZoom(float actual) => actual / vikingCameraScale;

    /// <summary>
    /// Keeps the centre at least half a view away from each edge. With bounds 0..1000 and a view
    /// 400 wide, the centre is clamped to [200, 800].
    /// </summary>
    public static Vector2 ClampCameraToWorld(Vector2 center, Vector2 visibleWorld,
        Vector2 topLeft, Vector2 bottomRight)
    {
        var half = visibleWorld / 2;
        // Math.Clamp throws when min exceeds max, so the upper bound is raised to the lower one. A
        // view 1200 wide on bounds 0..1000 therefore pins the centre at 600, against the top-left
        // edge.
        return new(
            Math.Clamp(center.X, topLeft.X + half.X, Math.Max(topLeft.X + half.X, bottomRight.X - half.X)),
            Math.Clamp(center.Y, topLeft.Y + half.Y, Math.Max(topLeft.Y + half.Y, bottomRight.Y - half.Y)));
    }

    /// <summary>
    /// Takes the larger of the two per-axis zooms, so both axes of the viewport are covered by the
    /// world rather than just one.
    /// </summary>
    public static float ZombieCoverZoom(Vector2 viewport, Vector2 world, float viewScale) =>
        Math.Max(viewport.X / (world.X * viewScale), viewport.Y / (world.Y * viewScale));

    public static bool CapturesInput => captureInput;
    public static Vector2 SceneSize => new(sceneSize.Width, sceneSize.Height);
    public static float EndlessMaskRightEdge() => sceneSize.Width;
    public static float EndlessMaskBottomEdge() => sceneSize.Height;
    public static bool IsDisplayPage => displayPage;
    public static (int Width, int Height) RenderResolution => ActiveResolution;
    public static bool IsTouchPage => touchPage;
    public static bool IsTouchpadPage => touchpadPage;
    public static bool IsGameplayPage => gameplayPage;
    /// <summary>
    /// The gameplay page's first item is the fixed "PLAYER NAME" label, compared by reference.
    /// </summary>
    public static bool IsStaticPlayerNameLabel(object? item) =>
        gameplayPage && gameplayItems is not null && gameplayItems.GetValue(0) == item;
    public static bool IsAssetPage => assetPage;
    public static Action? ReimportRequested { get; set; }
    /// <summary>
    /// Zero until Configure has bound a game.
    /// </summary>
    internal static nint GameWindowHandle => game?.Window.Handle ?? nint.Zero;

    /// <summary>
    /// Binds a game instance and resets every piece of static state for it, so calling it again for
    /// a new game does not carry over old menus or resources. Missing reflected members throw right
    /// away, rather than failing later during a frame.
    /// </summary>
    public static void Configure(Game runningGame, bool mobile = false)
    {
        StopEditingName();
        // Handlers are removed from the previous game and graphics manager first, so repeated
        // calls do not subscribe twice.
        if (game is not null)
        {
            game.Exiting -= OnGameExiting;
            game.Window.ClientSizeChanged -= OnWindowResized;
            game.Window.OrientationChanged -= OnWindowResized;
        }
        if (graphics is not null) graphics.PreparingDeviceSettings -= PrepareMobileDevice;
        DesktopDisplay.mobile = mobile;
        game = runningGame;
        game.Exiting += OnGameExiting;
        game.Window.ClientSizeChanged += OnWindowResized;
        game.Window.OrientationChanged += OnWindowResized;
        graphics = runningGame.Services.GetService(typeof(IGraphicsDeviceManager)) as GraphicsDeviceManager
            ?? throw new InvalidOperationException("Game has no graphics manager.");
        // These objects belong to the old graphics device. They are disposed and set to null, and
        // each is rebuilt lazily on the new device.
        scene?.Dispose(); scene = null;
        batch?.Dispose(); batch = null;
        overlayPixel?.Dispose(); overlayPixel = null;
        achievementClip?.Dispose(); achievementClip = null; achievementList = null;

        var assembly = runningGame.GetType().Assembly;
        var textType = assembly.GetType("IMAK3Z0MB1EGAEM.Text", true)!;
        // Single throws unless exactly one static DrawString overload has six parameters, takes a
        // string second and an enum last.
        drawAlignedText = textType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(method => method.Name == "DrawString" && method.GetParameters().Length == 6 &&
                method.GetParameters()[1].ParameterType == typeof(string) &&
                method.GetParameters()[5].ParameterType.IsEnum);
        centerAlignment = Enum.Parse(drawAlignedText.GetParameters()[5].ParameterType, "Center");
        viewportField = runningGame.GetType().GetField("VIEWPORT", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException("Game1.VIEWPORT");
        gameFontField = runningGame.GetType().GetField("arial", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException("Game1.arial");
        gamerNameField = runningGame.GetType().GetField("gamerName", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException("Game1.gamerName");
        menuScaleField = runningGame.GetType().GetField("MENUSCALE", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException("Game1.MENUSCALE");
        zombieScreenField = assembly.GetType("IMAK3Z0MB1EGAEM.ScrollMan", true)!.GetField("screenSize",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingFieldException("ScrollMan.screenSize");
        vikingScreenField = assembly.GetType("Viking_x86.VScroll", true)!.GetField("screenSize",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingFieldException("VScroll.screenSize");
        sceneSize = (LogicalWidth, LogicalHeight);
        desktopSize = default;
        settingsMenu = null; itemTextField = null; infosField = null; titleField = null;
        itemsField = null; itemTiltField = null; itemLocationField = null; itemFlagField = null;
        menuLevels = null; menuOffsetApplied = 0; menuHeightApplied = LogicalHeight;
        menuAnchors.Clear();
        menuPanelApplied = default;
        assetItems = displayItems = gameplayItems = touchpadItems = touchItems = audioItems = settingsItems = originalItems = null;
        previousInfos = null;
        captureInput = assetPage = audioPage = gameplayPage = touchpadPage = touchPage = displayPage = false;
        editing = -1;
        // Preferences are reset to defaults before Load, because Load merges the file over the
        // current preferences. Without this, a previous game's settings would fill in any keys the
        // file lacks.
        preferences = new DesktopDisplay.DisplayPreferences("Fullscreen", LogicalWidth, LogicalHeight);
        preferences = MobilePreferences(Load());
        // The edit buffer starts as the stored player name.
        nameText = PlayerIdentity.Name;
        mobileSafeInsets = Vector4.Zero;
        landscapeCameraZoom = null;
        vikingCameraScale = 1;
        // Clearing this makes FitGameCamera resolve its camera fields again from the new game's
        // assembly.
        gameStateField = null;
        if (mobile)
        {
            // On mobile the window must accept resizes for orientation changes to resize the back
            // buffer. PrepareMobileDevice then sizes the device to the native pixel size.
            game.Window.AllowUserResizing = true;
            graphics.PreparingDeviceSettings += PrepareMobileDevice;
        }
        ApplyOrientationPolicy();
    }

    /// <summary>
    /// Must run after Configure. It records the desktop mode that Apply and ActiveResolution fall
    /// back on. A windowed start overrides only the mode and is not saved, so the stored mode
    /// survives.
    /// </summary>
    public static void ApplyStartup(bool windowed)
    {
        var display = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
        desktopSize = (display.Width, display.Height);
        Apply(windowed ? preferences with { Mode = "Windowed" } : preferences, save: false);
    }

    /// <summary>
    /// For a 1920×1080 display this keeps the first three presets, up to 1920×1080 itself.
    /// 2560×1080 is too wide for it.
    /// </summary>
    public static (int Width, int Height)[] AvailablePresets(int displayWidth, int displayHeight) =>
        Presets.Where(preset => preset.Width <= displayWidth && preset.Height <= displayHeight).ToArray();

    /// <summary>
    /// With Auto off the stored size is returned unchanged. With Auto on, the display's own aspect
    /// ratio is kept and scaled up only as far as needed to reach the logical size on both axes.
    /// Portrait displays use the swapped 360×600.
    /// </summary>
    public static (int Width, int Height) ResolveResolution(bool auto, int width, int height,
        int displayWidth, int displayHeight)
    {
        if (!auto) return (width, height);
        if (displayWidth <= 0 || displayHeight <= 0) return (LogicalWidth, LogicalHeight);
        var portrait = displayHeight > displayWidth;
        var virtualWidth = portrait ? (double)LogicalHeight : LogicalWidth;
        var virtualHeight = portrait ? (double)LogicalWidth : LogicalHeight;
        // For example, 1920×1080 gives required = max(1, 0.3125, 0.333) = 1, so the size stays
        // 1920×1080. A 400×300 display gives 1.5 and therefore 600×450.
        var required = Math.Max(1, Math.Max(virtualWidth / displayWidth, virtualHeight / displayHeight));
        return ((int)Math.Ceiling(displayWidth * required), (int)Math.Ceiling(displayHeight * required));
    }

    public static StringBuilder[] BuildVersionInfo()
    {
        var informational = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Anything after '+' in the informational version is dropped. Without that attribute the
        // three-part assembly version is used, and "unknown" if neither exists.
        var version = (informational ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown").Split('+')[0];
        return [new StringBuilder("Version " + version)];
    }

    public static void AttachSettingsMenu()
    {
        if (game is null) return;
        // Called from every RefreshLayout, so the pages are attached as soon as the game has
        // created its menus.
        AttachSettingsMenu(game.GetType().Assembly);
    }

    /// <summary>
    /// Waits until the game's menu dictionary holds 17 levels and level 5 exists. It attaches only
    /// once per settings-menu instance. If the settings menu does not hold exactly five items it
    /// throws rather than building pages on an unexpected layout.
    /// </summary>
    private static void AttachSettingsMenu(Assembly assembly)
    {
        var menu = assembly.GetType("IMAK3Z0MB1EGAEM.menu.Menu", true)!;
        var levels = menu.GetField("menuLevel", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as IDictionary;
        if (levels is null || levels.Count != 17 || levels[5] is not { } settings) return;
        if (settingsMenu == settings) return;
        // The item, title and info fields are declared on the settings menu's base type.
        var settingsType = settings.GetType().BaseType!;
        itemsField = settingsType.GetField("item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        titleField = settingsType.GetField("title", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        infosField = settingsType.GetField("infos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (itemsField!.GetValue(settings) is not Array original || original.Length != 5) throw new InvalidOperationException("Original Settings menu item layout differs.");
        originalItems = original;
        var item = assembly.GetType("ZombiesWP7.menu.MenuItem", true)!;
        itemTextField = item.GetField("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        itemFlagField = item.GetField("flag", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        itemLocationField = item.GetField("loc", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        itemTiltField = item.GetField("tiltLoc", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var layer = item.GetField("layer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
        layer.SetValue(original.GetValue(0), 4.5f);
        layer.SetValue(original.GetValue(1), 3.5f);
        layer.SetValue(original.GetValue(2), 3.5f);
        menuLevels = levels;
        // Applied state is reset so the next CenterMenuItems pass lays out every item against the
        // newly found menus. CenterGameMenus then reads the anchors that pass records.
        menuOffsetApplied = 0; menuHeightApplied = LogicalHeight; menuAnchors.Clear(); menuPanelApplied = default; CenterMenuItems();
        CenterGameMenus();
        var constructor = item.GetConstructor([typeof(string), typeof(Vector2), typeof(float)])
            ?? throw new MissingMethodException("MenuItem(string, Vector2, float)");
        // The main page keeps the five original items at indexes 0–4, hidden by ShowSettingsPage,
        // and adds three entries at indexes 5–7.
        settingsItems = Array.CreateInstance(item, 8);
        Array.Copy(original, settingsItems, 5);
        // x starts at the logical centre in menu units plus a per-item offset, and y is in unmoved
        // menu units. The anchor is stored before layout, so LayoutFixedItem treats this point,
        // not the constructor's position, as the base.
        object NewItem(string text, float y, float xOffset = 0, float scale = 0.9f)
        {
            var point = new Vector2(LogicalWidth / (2f * MenuScale) + xOffset, y);
            var result = constructor.Invoke([text, point, scale]);
            menuAnchors[result] = point;
            LayoutFixedItem(result);
            return result;
        }
        settingsItems.SetValue(NewItem("GRAPH1CS", 150, -85), 5);
        settingsItems.SetValue(NewItem("AUD10", 200, 115), 6);
        settingsItems.SetValue(NewItem("GAMEPLAY", 250, -15), 7);
        gameplayItems = Array.CreateInstance(item, 4);
        gameplayItems.SetValue(NewItem("PLAYER NAME", 105, -45, 0.7f), 0);
        // The two leading spaces mark this as the editable name row. HandleSettingsClick
        // recognises it by that prefix, and RefreshLabels rewrites it the same way.
        gameplayItems.SetValue(NewItem("  " + nameText, 145, 40, 0.7f), 1);
        gameplayItems.SetValue(NewItem("1NPUT", 195, -30), 2);
        gameplayItems.SetValue(NewItem("BACK", 245, 25), 3);
        audioItems = Array.CreateInstance(item, 6);
        Array.Copy(original, audioItems, 5);
        audioItems.SetValue(NewItem("BACK", 250, -15), 5);
        // The touch and touchpad pages reuse original items 0–2. PlaceOriginal makes them visible
        // at page-specific positions.
        touchItems = Array.CreateInstance(item, 3);
        touchItems.SetValue(original.GetValue(0), 0);
        touchItems.SetValue(NewItem("T0UCHPADS", 180, 20), 1);
        touchItems.SetValue(NewItem("BACK", 240, -15), 2);
        touchpadItems = Array.CreateInstance(item, 4);
        touchpadItems.SetValue(original.GetValue(1), 0);
        touchpadItems.SetValue(original.GetValue(2), 1);
        touchpadItems.SetValue(NewItem("TOUCHPAD SIZE: ORIGINAL", 190, -65, 0.7f), 2);
        touchpadItems.SetValue(NewItem("BACK", 235, 15), 3);
        // DisplayRows picks label indexes: five rows on mobile and seven on desktop. Rows are 31
        // units apart on mobile and 28 on desktop, so the last desktop row sits at y = 95 + 6 × 28
        // = 263.
        displayItems = Array.CreateInstance(item, DisplayRows.Length);
        var displayText = new[] { "M0DE", "RES0LUTI0N", "VSYNC", "R3DUCE FLASH1NG", "SAFE AREA", "ASSETS", "BACK", "AUTO R0TATE" };
        var xOffsets = mobile ? new[] { -60f, 40f, -45f, -50f, 35f, -55f, 10f, 30f } : new[] { -60f, 40f, -45f, 50f, -35f, 55f, -10f, 30f };
        for (var i = 0; i < DisplayRows.Length; i++)
        {
            var y = mobile ? 95 + i * 31 : 95 + i * 28;
            displayItems.SetValue(NewItem(displayText[DisplayRows[i]], y, xOffsets[DisplayRows[i]], 0.7f), i);
        }
        // Created with placeholder text. RefreshLabels writes the real labels, and AssetLabels has
        // four or five entries, which assetXOffsets covers.
        assetItems = Array.CreateInstance(item, AssetLabels.Length);
        var assetXOffsets = new[] { -35f, 35f, -25f, 30f, -15f };
        for (var i = 0; i < assetItems.Length; i++)
            assetItems.SetValue(NewItem("BACK", 75 + i * 45, assetXOffsets[i], 0.7f), i);
        settingsMenu = settings;
        previousInfos = null; editing = -1; captureInput = false;
        // Starts on the main settings page with every label filled in, and with no edit or input
        // capture carried over.
        ShowSettingsPage();
        RefreshLabels();
    }

    /// <summary>
    /// Moves the anchors of levels 2 and 3 sideways so the midpoint of their items' x range lands
    /// on the canvas centre in menu units. Actual locations already include TextMenuOffset, so the
    /// shift in anchor terms is the logical centre minus the old midpoint.
    /// </summary>
    private static void CenterGameMenus()
    {
        foreach (var level in new[] { 2, 3 })
        {
            if (menuLevels![level] is not { } menu || itemsField!.GetValue(menu) is not Array items || items.Length == 0)
                throw new InvalidOperationException($"Original menu {level} layout differs.");
            var positions = items.Cast<object>()
                .Select(item => (Vector2)itemLocationField!.GetValue(item)!).ToArray();
            var left = positions.Min(position => position.X);
            var right = positions.Max(position => position.X);
            var delta = new Vector2(CenteredMenuX - (left + right) / 2, 0);
            foreach (var item in items)
            {
                // The += reads an existing anchor. It relies on the CenterMenuItems pass just
                // before it having recorded one for each visible fixed-row item.
                menuAnchors[item] += delta;
                LayoutFixedItem(item);
            }
        }
    }

    /// <summary>
    /// Visible items get a new anchor and a forced layout. Hidden ones are parked at −1000, which
    /// CenterMenuItems and LayoutMenuLevel skip through their −900 check.
    /// </summary>
    private static void PlaceOriginal(int index, bool visible, Vector2 position)
    {
        var item = originalItems!.GetValue(index)!;
        if (visible)
        {
            menuAnchors[item] = position;
            LayoutFixedItem(item, force: true);
            return;
        }
        itemLocationField!.SetValue(item, new Vector2(-1000, -1000));
        itemTiltField!.SetValue(item, new Vector2(-1000, -1000));
    }

    /// <summary>
    /// All five original items are hidden on the main page. Only the three entries added at indexes
    /// 5–7 appear alongside them.
    /// </summary>
    private static void ShowSettingsPage()
    {
        assetPage = audioPage = displayPage = gameplayPage = touchpadPage = touchPage = false;
        for (var i = 0; i < 3; i++) PlaceOriginal(i, false, Vector2.Zero);
        PlaceOriginal(3, false, Vector2.Zero);
        PlaceOriginal(4, false, Vector2.Zero);
        itemsField!.SetValue(settingsMenu, settingsItems);
        titleField!.SetValue(settingsMenu, "s3tt1ngs");
    }

    private static void ShowTouchPage()
    {
        assetPage = audioPage = displayPage = gameplayPage = touchpadPage = false;
        touchPage = true;
        // 27.5 units left of the logical centre. The touchpad page below places its two items
        // ±27.5 around that centre at different heights.
        PlaceOriginal(0, true, new Vector2(LogicalWidth / (2f * MenuScale) - 27.5f, 120));
        PlaceOriginal(1, false, Vector2.Zero);
        PlaceOriginal(2, false, Vector2.Zero);
        PlaceOriginal(3, false, Vector2.Zero);
        PlaceOriginal(4, false, Vector2.Zero);
        itemsField!.SetValue(settingsMenu, touchItems);
        titleField!.SetValue(settingsMenu, "1nput");
    }

    private static void ShowTouchpadPage()
    {
        touchPage = false;
        touchpadPage = true;
        PlaceOriginal(0, false, Vector2.Zero);
        PlaceOriginal(1, true, new Vector2(LogicalWidth / (2f * MenuScale) - 27.5f, 100));
        PlaceOriginal(2, true, new Vector2(LogicalWidth / (2f * MenuScale) + 27.5f, 145));
        itemsField!.SetValue(settingsMenu, touchpadItems);
        titleField!.SetValue(settingsMenu, "t0uchpads");
        RefreshLabels();
    }

    private static void ShowGameplayPage()
    {
        assetPage = audioPage = displayPage = touchpadPage = touchPage = false;
        gameplayPage = true;
        itemsField!.SetValue(settingsMenu, gameplayItems);
        titleField!.SetValue(settingsMenu, "gameplay");
        RefreshLabels();
    }

    private static void ShowAudioPage()
    {
        assetPage = gameplayPage = touchpadPage = touchPage = displayPage = false;
        audioPage = true;
        for (var i = 0; i < 3; i++) PlaceOriginal(i, false, Vector2.Zero);
        PlaceOriginal(3, true, new Vector2(LogicalWidth / (2f * MenuScale) - 72.5f, 135));
        PlaceOriginal(4, true, new Vector2(LogicalWidth / (2f * MenuScale) + 72.5f, 190));
        itemsField!.SetValue(settingsMenu, audioItems);
        titleField!.SetValue(settingsMenu, "aud10");
    }

    private static void ShowDisplayPage()
    {
        assetPage = audioPage = gameplayPage = touchpadPage = touchPage = false;
        displayPage = true;
        titleField!.SetValue(settingsMenu, "graph1cs");
        itemsField!.SetValue(settingsMenu, displayItems);
        RefreshLabels();
    }

    private static void ShowAssetPage()
    {
        AssetChoices.Refresh();
        audioPage = gameplayPage = touchpadPage = touchPage = displayPage = false;
        assetPage = true;
        titleField!.SetValue(settingsMenu, "assets");
        itemsField!.SetValue(settingsMenu, assetItems);
        RefreshLabels();
    }

    /// <summary>
    /// Returns true when the click was consumed here and false to let the game handle it. Page
    /// flags are checked before any row text, so the same label, such as BACK, means a different
    /// step back on each page.
    /// </summary>
    public static bool HandleSettingsClick(object settings, string text)
    {
        if (settings != settingsMenu) return false;
        if (!displayPage && !touchPage && !touchpadPage && !gameplayPage && !audioPage && !assetPage)
        {
            if (text is not ("GRAPH1CS" or "AUD10" or "GAMEPLAY")) return false;
            // The main page's info text is saved and cleared on the way into a sub-page, then
            // restored by CloseDisplayPage.
            previousInfos = infosField!.GetValue(settings);
            infosField.SetValue(settings, null);
            if (text == "GAMEPLAY") ShowGameplayPage();
            else if (text == "AUD10") ShowAudioPage();
            else ShowDisplayPage();
            return true;
        }
        if (audioPage)
        {
            if (text != "BACK") return false;
            CloseDisplayPage();
            return true;
        }
        if (touchPage)
        {
            if (text == "T0UCHPADS") ShowTouchpadPage();
            else if (text == "BACK") ReturnToGameplayPage();
            else return false;
            return true;
        }
        if (touchpadPage)
        {
            if (text.StartsWith("TOUCHPAD SIZE:", StringComparison.Ordinal))
            {
                // An unknown stored size gives IndexOf −1, so (−1 + 1) % 3 = 0 and the cycle
                // restarts at Original.
                string[] sizes = { "Original", "Small", "Smallest" };
                var index = Array.IndexOf(sizes, preferences.TouchpadSize);
                preferences = preferences with { TouchpadSize = sizes[(index + 1) % sizes.Length] };
                Save(); RefreshLabels();
            }
            else if (text == "BACK") ReturnToTouchPage();
            else return false;
            return true;
        }
        if (gameplayPage)
        {
            if (text.StartsWith("  ", StringComparison.Ordinal)) StartEditingName();
            else if (text == "1NPUT") ShowTouchPage();
            else if (text == "BACK") CloseDisplayPage();
            else return false;
            return true;
        }
        if (assetPage)
        {
            if (text == "BACK") ReturnToGraphicsPage();
            else if (text == "REIMPORT ASSETS" && mobile && ReimportRequested is not null) ReimportRequested();
            else if (text == "REIMPORT" && !mobile)
            {
                if (ReimportRequested is null) SetInfo("USE SETUP TO REIMPORT ON WINDOWS.");
                else ReimportRequested();
            }
            else
            {
                // The label prefix picks which asset group to toggle. A non-empty reason from
                // Toggle is shown as the menu's info text.
                string? group = text.StartsWith("I MAED:", StringComparison.Ordinal) ? "normal" :
                    text.StartsWith("TIME VIKING:", StringComparison.Ordinal) ? "viking" :
                    text.StartsWith("ENDLESS:", StringComparison.Ordinal) ? "endless" : null;
                if (group is null) return false;
                var reason = AssetChoices.Toggle(group);
                if (reason.Length != 0) SetInfo(reason);
            }
            RefreshLabels();
            return true;
        }
        // These rows are not built on mobile. Clicks that still carry their text are consumed
        // without changing anything.
        if (mobile && (text.StartsWith("M0DE:", StringComparison.Ordinal) ||
            text.StartsWith("RES0LUTI0N:", StringComparison.Ordinal) ||
            text.StartsWith("VSYNC:", StringComparison.Ordinal)))
            return true;
        if (text.StartsWith("M0DE:", StringComparison.Ordinal))
        {
            // An unknown current mode gives index −1, so the next mode is Windowed.
            string[] modes = { "Windowed", "Borderless", "Fullscreen" };
            var index = Array.IndexOf(modes, preferences.Mode);
            Apply(preferences with { Mode = modes[(index + 1) % modes.Length] });
        }
        else if (text.StartsWith("RES0LUTI0N:", StringComparison.Ordinal))
        {
            var presets = AvailablePresets(desktopSize.Width, desktopSize.Height);
            // Auto counts as index −1, so the cycle runs Auto, the first preset, each further
            // preset, the last preset, then Auto again. A stored size not in the list also gives
            // −1 and moves to the first preset. With no presets, −1 equals Length − 1 and Auto is
            // selected.
            var index = preferences.Auto ? -1 : Array.FindIndex(presets,
                preset => preset.Width == preferences.Width && preset.Height == preferences.Height);
            if (index == presets.Length - 1) Apply(preferences with { Auto = true });
            else if (presets.Length != 0)
            {
                var selected = presets[index + 1];
                Apply(preferences with { Auto = false, Width = selected.Width, Height = selected.Height });
            }
        }
        else if (text.StartsWith("VSYNC:", StringComparison.Ordinal))
            Apply(preferences with { VSync = !preferences.VSync });
        else if (text.StartsWith("AUTO R0TATE:", StringComparison.Ordinal))
        {
            // Auto rotate is handled only on mobile. On desktop the click is consumed and nothing
            // changes.
            if (!mobile) return true;
            preferences = preferences with { ResponsiveOrientation = !preferences.ResponsiveOrientation };
            ApplyOrientationPolicy();
            RefreshLayout();
            Save();
        }
        else if (text.StartsWith("SAFE AREA:", StringComparison.Ordinal))
        {
            // The toggle starts from the effective value, so a null default becomes an explicit
            // true or false.
            preferences = preferences with { SafeArea = !SafeAreaEnabled };
            Save();
        }
        else if (text == "ASSETS")
            ShowAssetPage();
        else if (text.StartsWith("R3DUCE FLASH1NG:", StringComparison.Ordinal))
        {
            preferences = preferences with { ReduceFlashing = !preferences.ReduceFlashing };
            Save();
        }
        else if (text == "BACK") CloseDisplayPage();
        else return false;
        RefreshLabels();
        return true;
    }

    /// <summary>
    /// Steps back one level: asset to graphics, touch to gameplay, touchpad to touch, and any other
    /// page to the main settings page. On the main page it returns false so the game closes the
    /// menu itself.
    /// </summary>
    public static bool HandleSettingsCancel(object settings)
    {
        if (settings != settingsMenu || (!displayPage && !touchPage && !touchpadPage && !gameplayPage && !audioPage && !assetPage))
            return false;
        if (assetPage) ReturnToGraphicsPage();
        else if (touchPage) ReturnToGameplayPage();
        else if (touchpadPage) ReturnToTouchPage();
        else CloseDisplayPage();
        return true;
    }

    /// <summary>
    /// captureInput is set so the key that triggered the return keeps being absorbed by Update
    /// until released, and does not also act on the new page.
    /// </summary>
    private static void ReturnToGameplayPage()
    {
        captureInput = true;
        infosField!.SetValue(settingsMenu, null);
        ShowGameplayPage();
    }

    private static void ReturnToTouchPage()
    {
        captureInput = true;
        infosField!.SetValue(settingsMenu, null);
        ShowTouchPage();
    }

    private static void ReturnToGraphicsPage()
    {
        editing = -1; captureInput = true;
        infosField!.SetValue(settingsMenu, null);
        ShowDisplayPage();
    }

    /// <summary>
    /// Ends any name edit, then restores the info text that was saved on leaving the main page.
    /// </summary>
    private static void CloseDisplayPage()
    {
        StopEditingName();
        editing = -1; captureInput = true;
        ShowSettingsPage();
        infosField!.SetValue(settingsMenu, previousInfos);
    }

    /// <summary>
    /// Starts typing a new name from an empty buffer. The current key and pad states are captured
    /// first, so the press that opened the field is not seen as a new Enter or A press. Then SDL
    /// text input is opened, with the platform on-screen keyboard as a fallback when SDL cannot
    /// show one.
    /// </summary>
    private static void StartEditingName()
    {
        if (editing == 1) return;
        editing = 1; captureInput = true; nameText = "";
        saveNameRequested = cancelNameRequested = false;
        previousKeyboard = Keyboard.GetState();
        previousPad = GamePad.GetState(PlayerIndex.One);
        TextInputEXT.TextInput += OnNameTextInput;
        var client = game!.Window.ClientBounds;
        TextInputEXT.WindowHandle = game.Window.Handle;
        // The text-input area is the middle half of the window's width, a third of the way down,
        // 36 pixels tall.
        TextInputEXT.SetInputRectangle(new Rectangle(client.Width / 4, client.Height / 3, client.Width / 2, 36));
        previousScreenKeyboardHint = SDL.SDL_GetHint("SDL_ENABLE_SCREEN_KEYBOARD");
        var systemKeyboard = DesktopInput.NeedsScreenKeyboard(mobile, (bool)SDL.SDL_HasKeyboard());
        SDL.SDL_SetHint("SDL_ENABLE_SCREEN_KEYBOARD", systemKeyboard ? "1" : "0");
        var properties = SDL.SDL_CreateProperties();
        try
        {
            SDL.SDL_SetBooleanProperty(properties, SDL.SDL_PROP_TEXTINPUT_MULTILINE_BOOLEAN, false);
            SDL.SDL_SetBooleanProperty(properties, SDL.SDL_PROP_TEXTINPUT_AUTOCORRECT_BOOLEAN, false);
            SDL.SDL_StartTextInputWithProperties(game!.Window.Handle, properties);
            nameInputActive = true;
        }
        finally { SDL.SDL_DestroyProperties(properties); }
        if (systemKeyboard && !SDL.SDL_HasScreenKeyboardSupport())
            dismissSystemKeyboard = SystemScreenKeyboard.Show();
        SetInfo("ENTER/A TO SAVE, ESC/B TO CANCEL. MAX 16 CHARACTERS.");
        RefreshLabels();
    }

    /// <summary>
    /// Undoes each step of StartEditingName and reloads the stored name, so a cancelled edit leaves
    /// no trace. A successful save stores the name before calling this, so the reload shows the new
    /// name.
    /// </summary>
    private static void StopEditingName()
    {
        if (editing != 1) return;
        TextInputEXT.TextInput -= OnNameTextInput;
        if (nameInputActive)
        {
            TextInputEXT.StopTextInput();
            if (previousScreenKeyboardHint is null)
                SDL.SDL_ResetHint("SDL_ENABLE_SCREEN_KEYBOARD");
            else
                SDL.SDL_SetHint("SDL_ENABLE_SCREEN_KEYBOARD", previousScreenKeyboardHint);
            nameInputActive = false;
        }
        dismissSystemKeyboard?.Invoke();
        dismissSystemKeyboard = null;
        saveNameRequested = cancelNameRequested = false;
        nameText = PlayerIdentity.Name;
        editing = -1;
        if (settingsMenu is not null) infosField!.SetValue(settingsMenu, null);
        RefreshLabels();
    }

    private static void OnGameExiting(object? sender, EventArgs args) => StopEditingName();

    /// <summary>
    /// Enter and Return request a save, and 27 (Escape) requests a cancel; both are applied on the
    /// next Update. Backspace (8) removes the last character. Otherwise only ASCII letters, digits,
    /// space, apostrophe, hyphen and underscore are accepted, up to 16 characters.
    /// </summary>
    private static void OnNameTextInput(char character)
    {
        if (editing != 1) return;
        if (character is '\r' or '\n') { saveNameRequested = true; return; }
        if (character == 27) { cancelNameRequested = true; return; }
        if (saveNameRequested || cancelNameRequested) return;
        if (character == 8 && nameText.Length > 0) nameText = nameText[..^1];
        else if (nameText.Length < 16 && (char.IsAsciiLetterOrDigit(character) || character is ' ' or '\'' or '-' or '_'))
            if (character != ' ' || nameText.Length > 0) nameText += character;
        RefreshLabels();
    }

    /// <summary>
    /// Layout is refreshed on every update. Input is polled only while capturing and while the
    /// window is active.
    /// </summary>
    public static void Update()
    {
        RefreshLayout();
        if (!captureInput || game is null || !game.IsActive) return;
        var keyboard = Keyboard.GetState();
        var pad = GamePad.GetState(PlayerIndex.One);
        UpdateNameInput(keyboard, pad);
    }

    /// <summary>
    /// A press counts only on the transition from up to down compared with the previous state,
    /// which is stored at the end of every call.
    /// </summary>
    private static void UpdateNameInput(KeyboardState keyboard, GamePadState pad)
    {
        bool Pressed(Keys key) => keyboard.IsKeyDown(key) && !previousKeyboard.IsKeyDown(key);
        bool PadPressed(Buttons button) => pad.IsButtonDown(button) && !previousPad.IsButtonDown(button);
        if (editing == 1)
        {
            if (cancelNameRequested || Pressed(Keys.Escape) || PadPressed(Buttons.B))
                StopEditingName();
            else if (saveNameRequested || Pressed(Keys.Enter) || PadPressed(Buttons.A))
            {
                saveNameRequested = false;
                // The trimmed name must pass PlayerIdentity validation and then be stored. On
                // success, the game's gamerName StringBuilder is rewritten in place, or replaced
                // if it is not a StringBuilder, before editing ends.
                var saved = nameText.Trim();
                if (PlayerIdentity.IsValid(saved))
                {
                    if (PlayerIdentity.TrySetName(saved))
                    {
                        if (gamerNameField?.GetValue(null) is StringBuilder builder) builder.Clear().Append(PlayerIdentity.Name);
                        else gamerNameField?.SetValue(null, new StringBuilder(PlayerIdentity.Name));
                        StopEditingName();
                    }
                    else SetInfo("COULD NOT SAVE PLAYER NAME.");
                }
                else SetInfo("TYPE A NAME (1-16 CHARACTERS).");
            }
            RefreshLabels();
        }
        else if (!keyboard.IsKeyDown(Keys.Enter) && !keyboard.IsKeyDown(Keys.Escape) &&
            !pad.IsButtonDown(Buttons.A) && !pad.IsButtonDown(Buttons.B) &&
            Mouse.GetState().LeftButton == ButtonState.Released) captureInput = false;
        previousKeyboard = keyboard;
        previousPad = pad;
    }

    /// <summary>
    /// The three group rows, then a reimport row, then BACK. The reimport row is left out on mobile
    /// when no reimport handler is set, and its text differs between mobile and desktop to match
    /// the branches in HandleSettingsClick.
    /// </summary>
    private static string[] AssetLabels
    {
        get
        {
            var rows = new List<string>();
            rows.Add("I MAED: " + AssetChoices.NormalLabel);
            rows.Add("TIME VIKING: " + AssetChoices.VikingLabel);
            rows.Add("ENDLESS: " + AssetChoices.EndlessLabel);
            rows.AddRange(mobile && ReimportRequested is null ? [] :
                new[] { mobile ? "REIMPORT ASSETS" : "REIMPORT" });
            rows.Add("BACK");
            return rows.ToArray();
        }
    }

    private static void RefreshLabels()
    {
        // Does nothing until AttachSettingsMenu has built the pages.
        if (displayItems is null || assetItems is null || gameplayItems is null || touchpadItems is null || itemTextField is null) return;
        itemTextField.SetValue(touchpadItems.GetValue(2), "TOUCHPAD SIZE: " + preferences.TouchpadSize.ToUpperInvariant());
        itemTextField.SetValue(gameplayItems.GetValue(1), "  " + nameText + (editing == 1 ? "_" : ""));
        // Labels are indexed the same way as DisplayRows and the text and offset arrays in
        // AttachSettingsMenu. Index 7 is auto rotate even though it comes last.
        string[] labels = { "M0DE: " + preferences.Mode.ToUpperInvariant(),
            preferences.Auto ? "RES0LUTI0N: AUTO" : $"RES0LUTI0N: {preferences.Width} X {preferences.Height}",
            "VSYNC: " + (preferences.VSync ? "ON" : "OFF"), "R3DUCE FLASH1NG: " + (preferences.ReduceFlashing ? "ON" : "OFF"),
            "SAFE AREA: " + (SafeAreaEnabled ? "ON" : "OFF"), "ASSETS", "BACK", "AUTO R0TATE: " + (preferences.ResponsiveOrientation ? "ON" : "OFF") };
        for (var i = 0; i < DisplayRows.Length; i++)
            itemTextField.SetValue(displayItems.GetValue(i), labels[DisplayRows[i]]);
        var assets = AssetLabels;
        for (var i = 0; i < assets.Length; i++) itemTextField.SetValue(assetItems.GetValue(i), assets[i]);
    }

    private static void SetInfo(string text)
    {
        // The info text becomes a one-line array, replacing whatever the menu showed before.
        if (settingsMenu is not null) infosField!.SetValue(settingsMenu, new[] { new StringBuilder(text) });
    }

    /// <summary>
    /// Applies a size and mode without saving. Apply restores the old preferences on a device
    /// failure, so a false result means the change did not take. Sizes outside Valid throw instead
    /// of returning false.
    /// </summary>
    public static bool ApplyForProbe(string mode, int width, int height)
    {
        Apply(preferences with { Mode = mode, Auto = false, Width = width, Height = height }, save: false);
        RefreshLabels();
        return preferences.Mode == mode && preferences.Width == width && preferences.Height == height;
    }

    /// <summary>
    /// Layout and camera are updated before the target is bound, because SyncMobileBackbuffer skips
    /// its reset while any render target is set. The target is recreated when the resolution
    /// changes or the old one was disposed.
    /// </summary>
    public static void BeginFrame()
    {
        if (game is null) return;
        var device = game.GraphicsDevice;
        RefreshLayout();
        FitGameCamera();
        var target = ActiveResolution;
        if (scene is null || scene.IsDisposed || scene.Width != target.Width || scene.Height != target.Height)
        {
            scene?.Dispose();
            scene = new RenderTarget2D(device, target.Width, target.Height, false, SurfaceFormat.Color, DepthFormat.None);
        }
        device.SetRenderTarget(scene);
        device.Clear(Color.Black);
    }

    /// <summary>
    /// Scales the scene target to fit the back buffer and centres it, leaving black bars. For
    /// example, a 1280×720 scene on a 1920×1200 back buffer gets scale 1.5 and origin (0, 60).
    /// Overlays are drawn afterwards at full back-buffer resolution.
    /// </summary>
    public static void EndFrame()
    {
        if (game is null || scene is null) return;
        var device = game.GraphicsDevice;
        device.SetRenderTarget(null);
        device.Clear(Color.Black);
        batch ??= new SpriteBatch(device);
        // Opaque blending copies the scene without mixing, and linear clamp sampling smooths the
        // scaling.
        batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp,
            DepthStencilState.None, RasterizerState.CullNone);
        var backBuffer = device.PresentationParameters;
        var presentation = Presentation(backBuffer.BackBufferWidth, backBuffer.BackBufferHeight,
            (scene.Width, scene.Height));
        batch.Draw(scene, new Rectangle(
            (int)MathF.Round(presentation.Origin.X),
            (int)MathF.Round(presentation.Origin.Y),
            (int)MathF.Round(scene.Width * presentation.Scale),
            (int)MathF.Round(scene.Height * presentation.Scale)), Color.White);
        batch.End();
        DrawInputOverlay(device);
        DrawAchievementToast(device);
    }

    /// <summary>
    /// The transform maps canvas units onto the back buffer, so the toast sits 320 units wide
    /// against the canvas's right edge.
    /// </summary>
    private static void DrawAchievementToast(GraphicsDevice device)
    {
        if (DesktopAchievements.CurrentToast() is not { } label ||
            gameFontField?.GetValue(null) is not SpriteFont font ||
            batch is null) return;
        if (overlayPixel is null)
        {
            overlayPixel = new Texture2D(device, 1, 1);
            overlayPixel.SetData([Color.White]);
        }
        var presentation = Presentation(device.PresentationParameters.BackBufferWidth,
            device.PresentationParameters.BackBufferHeight, sceneSize);
        var transform = Matrix.CreateScale(presentation.Scale, presentation.Scale, 1) *
            Matrix.CreateTranslation(presentation.Origin.X, presentation.Origin.Y, 0);
        var toastWidth = 320;
        var left = (int)SceneSize.X - toastWidth;
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.None, RasterizerState.CullNone, null, transform);
        batch.Draw(overlayPixel, new Rectangle(left, 12, toastWidth - 12, 53), new Color(0, 0, 0, 225));
        batch.Draw(overlayPixel, new Rectangle(left, 12, 3, 53), Color.Gold);
        batch.DrawString(font, "ACHIEVEMENT UNLOCKED", new(left + 11, 18), Color.Gold);
        // The label shrinks to fit 285 units but never grows. A label measuring 570 is drawn at
        // 0.5.
        var textScale = MathF.Min(1, (toastWidth - 35) / MathF.Max(1, font.MeasureString(label).X));
        batch.DrawString(font, label, new(left + 11, 42), Color.White, 0, Vector2.Zero, textScale,
            SpriteEffects.None, 0);
        batch.End();
    }

    /// <summary>
    /// Draws the animated back arrows and the mouse crosshair in canvas coordinates. It returns
    /// early when neither is visible or the pointer is over the black bars.
    /// </summary>
    private static void DrawInputOverlay(GraphicsDevice device)
    {
        if (game is null || !game.IsActive || batch is null) return;
        var mouse = Mouse.GetState();
        var cursor = MapPointer(mouse.X, mouse.Y, game.Window.ClientBounds);
        var back = DesktopInput.BackButtonVisible();
        if (!back && (cursor is null || !DesktopInput.CursorVisible)) return;
        var presentation = Presentation(device.PresentationParameters.BackBufferWidth,
            device.PresentationParameters.BackBufferHeight, sceneSize);
        var transform = Matrix.CreateScale(presentation.Scale, presentation.Scale, 1) *
            Matrix.CreateTranslation(presentation.Origin.X, presentation.Origin.Y, 0);
        if (back)
        {
            batch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp,
                DepthStencilState.None, RasterizerState.CullNone, null, transform);
            const float period = 0.5f;
            // Cycle runs through [0, 0.5) at 0.6 per second. With reduced flashing it stays at
            // 0.125, which puts both arrows at a steady wave of ±0.125 and brightness 0.5.
            var cycle = ReduceFlashing ? 0.125f
                : (float)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 0.6 % period);
            for (var i = 0; i < 2; i++)
            {
                const float spacing = 0.25f;
                // The two arrows are a quarter period apart. Each wave is folded into [−0.25,
                // 0.25]. Brightness is (0.25 − |wave|) × 4, peaking at 1 when wave is 0, and x
                // moves left as wave grows.
                var wave = i * spacing + cycle;
                if (wave > period) wave -= period;
                wave -= spacing;
                var brightness = (spacing - MathF.Abs(wave)) * 4;
                var position = SceneSize * new Vector2(0.05f - wave * 0.1f, 0.9f);
                drawAlignedText!.Invoke(null, [batch, "<", position, mobile ? 2.5f : 2f,
                    new Color(brightness, brightness, brightness, 1), centerAlignment!]);
            }
            batch.End();
        }
        if (cursor is { } point && DesktopInput.CursorVisible)
        {
            if (overlayPixel is null)
            {
                overlayPixel = new Texture2D(device, 1, 1);
                overlayPixel.SetData([Color.White]);
            }
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None,
                RasterizerState.CullNone, null, transform);
            var x = (int)MathF.Round(point.X);
            var y = (int)MathF.Round(point.Y);
            var crosshair = new Color(255, 255, 255, 230);
            // A 17-unit cross centred on the pointer, one unit thick in each direction.
            batch.Draw(overlayPixel, new Rectangle(x - 8, y, 17, 1), crosshair);
            batch.Draw(overlayPixel, new Rectangle(x, y - 8, 1, 17), crosshair);
            batch.End();
        }
    }

    /// <summary>
    /// Only while the scene target is bound does this map canvas units onto render-target pixels.
    /// Everywhere else it returns identity. For example, a 1920×1080 target with a 640×360 canvas
    /// gets scale 3 and origin zero.
    /// </summary>
    private static Matrix SceneTransform(SpriteBatch sprite)
    {
        if (scene is null || scene.IsDisposed ||
            !sprite.GraphicsDevice.GetRenderTargets().Any(target => target.RenderTarget == scene))
            return Matrix.Identity;
        var presentation = Presentation(scene.Width, scene.Height, sceneSize);
        return Matrix.CreateScale(presentation.Scale, presentation.Scale, 1) *
            Matrix.CreateTranslation(presentation.Origin.X, presentation.Origin.Y, 0);
    }

    /// <summary>
    /// These overloads match SpriteBatch.Begin but add the scene transform, so game code drawing in
    /// canvas units fills the render target.
    /// </summary>
    public static void Begin(SpriteBatch sprite) =>
        sprite.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, null, SceneTransform(sprite));

    public static void Begin(SpriteBatch sprite, SpriteSortMode sort, BlendState blend) =>
        sprite.Begin(sort, blend, null, null, null, null, SceneTransform(sprite));

    public static void Begin(SpriteBatch sprite, SpriteSortMode sort, BlendState blend, SamplerState sampler,
        DepthStencilState? depth, RasterizerState? raster) =>
        sprite.Begin(sort, blend, sampler, depth, raster, null, SceneTransform(sprite));

    public static void Begin(SpriteBatch sprite, SpriteSortMode sort, BlendState blend, SamplerState sampler,
        DepthStencilState? depth, RasterizerState? raster, Effect? effect) =>
        sprite.Begin(sort, blend, sampler, depth, raster, effect, SceneTransform(sprite));

    /// <summary>
    /// The caller's transform is applied first and the scene transform after it, so the caller's
    /// matrix still works in canvas units.
    /// </summary>
    public static void Begin(SpriteBatch sprite, SpriteSortMode sort, BlendState blend, SamplerState sampler,
        DepthStencilState? depth, RasterizerState? raster, Effect? effect, Matrix transform) =>
        sprite.Begin(sort, blend, sampler, depth, raster, effect, transform * SceneTransform(sprite));

    /// <summary>
    /// Divides by the factor that brings the tighter axis down to the logical size, letting the
    /// other axis extend. 1920×1080 gives 640×360, and 1080×1920 gives scale 1.8 and 600×1067 after
    /// rounding up.
    /// </summary>
    public static (int Width, int Height) CanvasSize(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        var scale = Math.Min(width / (double)LogicalWidth, height / (double)LogicalHeight);
        return ((int)Math.Ceiling(width / scale), (int)Math.Ceiling(height / scale));
    }

    /// <summary>
    /// Uniform fit of the canvas into the given size, centred on both axes. 1920×1200 against a
    /// 640×360 canvas gives scale 3 and origin (0, 60).
    /// </summary>
    public static (Vector2 Origin, float Scale) Presentation(int width, int height, (int Width, int Height) canvas)
    {
        if (width <= 0 || height <= 0 || canvas.Width <= 0 || canvas.Height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        var scale = Math.Min(width / (float)canvas.Width, height / (float)canvas.Height);
        return (new((width - canvas.Width * scale) / 2, (height - canvas.Height * scale) / 2), scale);
    }

    public static Vector2? MapPointer(int x, int y, Rectangle client)
    {
        return MapPointer(x, y, client, sceneSize);
    }

    /// <summary>
    /// Inverts Presentation. The result is null for points outside the client area or inside the
    /// letterbox bars.
    /// </summary>
    public static Vector2? MapPointer(int x, int y, Rectangle client, (int Width, int Height) canvas)
    {
        if (client.Width <= 0 || client.Height <= 0 || x < 0 || y < 0 || x >= client.Width || y >= client.Height) return null;
        var presentation = Presentation(client.Width, client.Height, canvas);
        var point = (new Vector2(x, y) - presentation.Origin) / presentation.Scale;
        return point.X >= 0 && point.Y >= 0 && point.X < canvas.Width && point.Y < canvas.Height ? point : null;
    }

    /// <summary>
    /// No-op while the canvas size is unchanged. Otherwise the new size is written into the game's
    /// viewport and both screen-size fields before the menus are re-laid out for it.
    /// </summary>
    private static void SyncSceneSize()
    {
        if (game is null) return;
        var resolution = ActiveResolution;
        var previous = sceneSize;
        var canvas = CanvasSize(resolution.Width, resolution.Height);
        if (previous.Width == canvas.Width && previous.Height == canvas.Height) return;
        sceneSize = canvas;
        var size = SceneSize;
        viewportField!.SetValue(null, size);
        zombieScreenField!.SetValue(null, size);
        vikingScreenField!.SetValue(null, size);
        CenterMenuItems();
    }

    /// <summary>
    /// Half the extra canvas width, in canvas units. CenterMenuItems divides it by MenuScale when
    /// moving items measured in menu units.
    /// </summary>
    private static float MenuOffset => (sceneSize.Width - LogicalWidth) / 2f;
    private static float MenuScale => (float)menuScaleField!.GetValue(null)!;
    private static float TextMenuOffset => MenuOffset / MenuScale;
    /// <summary>
    /// The canvas centre expressed in menu units.
    /// </summary>
    private static float CenteredMenuX => sceneSize.Width / (2f * MenuScale);

    /// <summary>
    /// With a 600-wide canvas and MenuScale 1, this adds 300 − 240 = 60 to the original x.
    /// </summary>
    public static float CenterLeaderboardHudX(float originalX) =>
        originalX + CenteredMenuX - LogicalWidth * 0.4f;

    /// <summary>
    /// With a 600-wide canvas this adds 20. Wider canvases shift rows right by half the extra
    /// width.
    /// </summary>
    public static float CenterLeaderboardRowX(float originalX) =>
        originalX + sceneSize.Width / 2f - 280;

    /// <summary>
    /// Re-lays out every known menu item when the horizontal offset, portrait layout height or menu
    /// panel has changed since the last pass.
    /// </summary>
    private static void CenterMenuItems()
    {
        if (menuLevels is null || itemsField is null || itemFlagField is null || itemLocationField is null || itemTiltField is null) return;
        var delta = MenuOffset - menuOffsetApplied;
        if (delta == 0 && menuHeightApplied == PortraitLayoutHeight && menuPanelApplied == MenuPanel) return;
        // Original items appear in several page arrays, so the identity set ensures each item is
        // moved once per pass.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        void Move(Array? items, bool fixedRows = true)
        {
            if (items is null) return;
            foreach (var item in items)
            {
                if (item is null || !seen.Add(item)) continue;
                var point = (Vector2)itemLocationField!.GetValue(item)!;
                if (point.X <= -900) continue;
                // Fixed rows are laid out again from their anchors. Scrolling and custom-mapper
                // levels are only shifted by the offset change. Items with flag 0 or 1 are shifted
                // in menu units (delta ÷ MenuScale), others in canvas units.
                if (fixedRows) LayoutFixedItem(item);
                else if (delta != 0)
                {
                    var flag = (int)itemFlagField!.GetValue(item)!;
                    var offset = new Vector2(flag is 0 or 1 ? delta / MenuScale : delta, 0);
                    itemLocationField.SetValue(item, point + offset);
                    itemTiltField!.SetValue(item, (Vector2)itemTiltField.GetValue(item)! + offset);
                }
            }
        }
        // Level ids 0–16, matching the 17-level count that AttachSettingsMenu requires.
        for (var id = 0; id < 17; id++)
            if (menuLevels.Contains(id) && menuLevels[id] is { } menu)
                Move(itemsField.GetValue(menu) as Array,
                    fixedRows: !(bool)menu.GetType().GetField("scrolling", Fields)!.GetValue(menu)! &&
                    !(bool)menu.GetType().GetField("isCustomMapper", Fields)!.GetValue(menu)!);
        Move(originalItems);
        Move(settingsItems);
        Move(audioItems);
        Move(touchItems);
        Move(touchpadItems);
        Move(gameplayItems);
        Move(displayItems);
        Move(assetItems);
        // Recorded after moving so the early-return check matches what was applied.
        menuOffsetApplied = MenuOffset;
        menuHeightApplied = PortraitLayoutHeight;
        menuPanelApplied = MenuPanel;
    }

    /// <summary>
    /// Accepts 600–3840 wide and 360–2160 tall. Load and Apply check stored sizes against it even
    /// when Auto is on.
    /// </summary>
    private static bool Valid(int width, int height) =>
        width is >= LogicalWidth and <= 3840 && height is >= LogicalHeight and <= 2160;

    private static (int Width, int Height) ActiveResolution
    {
        get
        {
            // Prefers the live back buffer and falls back to the desktop size before a device
            // exists.
            var output = game?.GraphicsDevice?.PresentationParameters;
            var width = output?.BackBufferWidth ?? desktopSize.Width;
            var height = output?.BackBufferHeight ?? desktopSize.Height;
            // Without auto rotate, mobile always renders a landscape canvas, so a 1080×2400 back
            // buffer is treated as 2400×1080.
            if (mobile && !preferences.ResponsiveOrientation)
            {
                var landscape = Math.Max(width, height);
                height = Math.Min(width, height);
                width = landscape;
            }
            return ResolveResolution(preferences.Auto, preferences.Width, preferences.Height, width, height);
        }
    }

    /// <summary>
    /// Label indexes shown on the graphics page. Mobile drops mode, resolution and VSync and shows
    /// auto rotate first.
    /// </summary>
    private static ReadOnlySpan<int> DisplayRows => mobile ? new[] { 7, 3, 4, 5, 6 } :
        new[] { 0, 1, 2, 3, 4, 5, 6 };

    private static DisplayPreferences MobilePreferences(DisplayPreferences requested) =>
        mobile ? requested with { Auto = true, VSync = true } : requested;

    /// <summary>
    /// Validates the request, applies mode, VSync and back-buffer size, then updates the canvas and
    /// optionally saves. On any device failure the previous window and graphics settings are
    /// reinstated and the error is shown instead of thrown.
    /// </summary>
    private static void Apply(DisplayPreferences requested, bool save = true)
    {
        if (game is null || graphics is null) return;
        requested = MobilePreferences(requested);
        // Invalid sizes or modes throw before any setting is touched.
        if (!Valid(requested.Width, requested.Height) || requested.Mode is not ("Windowed" or "Borderless" or "Fullscreen"))
            throw new ArgumentOutOfRangeException(nameof(requested));
        var old = preferences;
        var oldBorderless = game.Window.IsBorderlessEXT;
        var oldFullScreen = graphics.IsFullScreen;
        var oldVSync = graphics.SynchronizeWithVerticalRetrace;
        var oldWidth = graphics.PreferredBackBufferWidth;
        var oldHeight = graphics.PreferredBackBufferHeight;
        try
        {
            game.Window.IsBorderlessEXT = requested.Mode == "Borderless";
            graphics.IsFullScreen = requested.Mode == "Fullscreen";
            graphics.SynchronizeWithVerticalRetrace = requested.VSync;
            // Mobile uses SDL's native pixel size. Desktop uses the recorded display size, which
            // is zero before ApplyStartup, so Auto then resolves to the logical size.
            var drawable = MobileDrawableSize() is { } pixels ? (Width: pixels.X, Height: pixels.Y) : desktopSize;
            var resolved = ResolveResolution(requested.Auto, requested.Width, requested.Height,
                drawable.Width, drawable.Height);
            // Only windowed mode sizes the window to the resolution. Borderless and fullscreen
            // take the full drawable size, and the render resolution is applied by
            // ActiveResolution when the scene target is sized.
            graphics.PreferredBackBufferWidth = requested.Mode == "Windowed" ? resolved.Width : drawable.Width;
            graphics.PreferredBackBufferHeight = requested.Mode == "Windowed" ? resolved.Height : drawable.Height;
            graphics.ApplyChanges();
            preferences = requested;
            SyncSceneSize();
            if (save) Save();
            Console.WriteLine($"DISPLAY_APPLIED mode={requested.Mode} resolution={resolved.Width}x{resolved.Height} auto={requested.Auto} backbuffer={graphics.GraphicsDevice.PresentationParameters.BackBufferWidth}x{graphics.GraphicsDevice.PresentationParameters.BackBufferHeight}");
        }
        catch (Exception failure)
        {
            preferences = old;
            try
            {
                game.Window.IsBorderlessEXT = oldBorderless;
                graphics.IsFullScreen = oldFullScreen;
                graphics.SynchronizeWithVerticalRetrace = oldVSync;
                graphics.PreferredBackBufferWidth = oldWidth;
                graphics.PreferredBackBufferHeight = oldHeight;
                graphics.ApplyChanges();
                // The canvas is re-synced to the restored back buffer so the game's viewport
                // fields match it.
                SyncSceneSize();
            }
            catch (Exception restoreFailure)
            {
                Console.Error.WriteLine("DISPLAY_RESTORE_FAILED " + restoreFailure.GetType().Name + ": " + restoreFailure.Message);
            }
            SetInfo("Display change failed: " + failure.GetType().Name);
            Console.Error.WriteLine("DISPLAY_FAILED " + failure.GetType().Name + ": " + failure.Message);
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(DesktopStorage.SaveDirectory);
            var path = Path.Combine(DesktopStorage.SaveDirectory, "display.json");
            var temporary = path + ".tmp";
            // Writes to a temporary file and then moves it over the real one, so an interrupted
            // write leaves the previous display.json in place.
            File.WriteAllText(temporary, JsonSerializer.Serialize(preferences) + "\n");
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            SetInfo("Could not save display settings: " + failure.GetType().Name);
        }
    }

    /// <summary>
    /// Reads back what Save writes, laid over the current preferences: the first-launch warning and
    /// the setup helper write only some keys, so a missing or null key keeps its default. An
    /// unreadable file, or a mode or size that Apply would reject, keeps the current preferences.
    /// </summary>
    private static DisplayPreferences Load()
    {
        try
        {
            var path = Path.Combine(DesktopStorage.SaveDirectory, "display.json");
            if (!File.Exists(path)) return preferences;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject saved) throw new JsonException("display.json is not an object.");
            // The current preferences are serialized to form the base, so saved keys override them
            // one by one.
            var merged = JsonSerializer.SerializeToNode(preferences)!.AsObject();
            foreach (var (key, value) in saved)
                if (value is not null) merged[key] = value.DeepClone();
            // A value of the wrong JSON type makes Deserialize throw JsonException, which is
            // caught below.
            var loaded = merged.Deserialize<DisplayPreferences>()!;
            if (Valid(loaded.Width, loaded.Height) && loaded.Mode is "Windowed" or "Borderless" or "Fullscreen") return loaded;
            Console.Error.WriteLine($"DISPLAY_PREFERENCES_REJECTED mode={loaded.Mode} size={loaded.Width}x{loaded.Height}");
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            Console.Error.WriteLine("DISPLAY_PREFERENCES_UNAVAILABLE " + failure.GetType().Name + ": " + failure.Message);
        }
        return preferences;
    }

    /// <summary>
    /// An explicit preference wins; otherwise the safe area is on for mobile and off for desktop.
    /// </summary>
    public static bool SafeAreaEnabled => preferences.SafeArea ?? mobile;

    /// <summary>
    /// Insets are fractions of the canvas: X and Z scale the width, Y and W the height. Each axis
    /// takes the larger side, with minimums of 24 and 12. For example, insets (0, 0.04, 0, 0.02) on
    /// 600×1067 give (24, 42.68). Disabled gives zero.
    /// </summary>
    public static Vector2 HudMargin =>
        SafeAreaEnabled
            ? new(Math.Max(24, Math.Max(mobileSafeInsets.X, mobileSafeInsets.Z) * sceneSize.Width),
                Math.Max(12, Math.Max(mobileSafeInsets.Y, mobileSafeInsets.W) * sceneSize.Height))
            : Vector2.Zero;
    /// <summary>
    /// These move HUD positions inward by the margin: left elements right, top elements down,
    /// bottom elements up, the pause button left and down, and each stick away from its corner.
    /// </summary>
    public static float SafeHudLeft(float x) => x + HudMargin.X;
    public static float SafeHudTop(float y) => y + HudMargin.Y;
    public static float SafeHudBottom(float y) => y - HudMargin.Y;
    public static Vector2 SafePausePosition(float x, float y) => new(x - HudMargin.X, y + HudMargin.Y);
    public static Vector2 SafeLeftStickCenter(float x, float y) => new(x + HudMargin.X, y - HudMargin.Y);
    public static Vector2 SafeRightStickCenter(float x, float y) => new(x - HudMargin.X, y - HudMargin.Y);
    public static float ScaleTouchpad(float original) =>
        original * preferences.TouchpadSize switch { "Small" => 0.75f, "Smallest" => 0.5f, _ => 1 };

    public static bool ReduceFlashing => preferences.ReduceFlashing;
    /// <summary>
    /// With reduced flashing, rows 7, 6, 5, 3 and 8 map to 0, 2, 1, 4 and 4. Other rows, and every
    /// row when it is off, pass through unchanged.
    /// </summary>
    public static int SteadyLightRow(int color) => ReduceFlashing
        ? color switch { 7 => 0, 6 => 2, 5 => 1, 3 or 8 => 4, _ => color }
        : color;

    /// <summary>
    /// Always true on desktop. On mobile it follows the auto-rotate preference.
    /// </summary>
    public static bool ResponsiveOrientationEnabled => !mobile || preferences.ResponsiveOrientation;
    public static event Action<bool>? ResponsiveOrientationChanged;
    public static Func<Vector4>? MobileSafeInsets { get; set; }
    private static Vector4 mobileSafeInsets;

    /// <summary>
    /// On mobile, sets SDL's allowed orientations, adding portrait only when auto rotate is on,
    /// then notifies listeners. The hint is skipped while no game is bound, but listeners are still
    /// told.
    /// </summary>
    private static void ApplyOrientationPolicy()
    {
        if (!mobile) return;
        if (game is not null)
            SDL.SDL_SetHint(SDL.SDL_HINT_ORIENTATIONS,
                preferences.ResponsiveOrientation ? "LandscapeLeft LandscapeRight Portrait"
                : "LandscapeLeft LandscapeRight");
        ResponsiveOrientationChanged?.Invoke(preferences.ResponsiveOrientation);
    }

    /// <summary>
    /// Null on desktop, without a window, or when SDL cannot report a positive pixel size.
    /// </summary>
    private static Point? MobileDrawableSize()
    {
        if (!mobile || game is null || game.Window.Handle == IntPtr.Zero ||
            !SDL.SDL_GetWindowSizeInPixels(game.Window.Handle, out var width, out var height) ||
            width <= 0 || height <= 0) return null;
        return new(width, height);
    }

    private static void SetMobileBackbuffer(PresentationParameters output, Point size)
    {
        output.BackBufferWidth = size.X;
        output.BackBufferHeight = size.Y;
        // Taller than wide is portrait. Otherwise the window's current landscape side is kept,
        // defaulting to LandscapeLeft.
        output.DisplayOrientation = size.Y > size.X ? DisplayOrientation.Portrait
            : game!.Window.CurrentOrientation == DisplayOrientation.LandscapeRight
                ? DisplayOrientation.LandscapeRight
                : DisplayOrientation.LandscapeLeft;
    }

    private static void PrepareMobileDevice(object? sender, PreparingDeviceSettingsEventArgs args)
    {
        if (MobileDrawableSize() is { } size)
            SetMobileBackbuffer(args.GraphicsDeviceInformation.PresentationParameters, size);
    }

    /// <summary>
    /// Resets the device when the native pixel size differs from the back buffer. While a render
    /// target is bound it does nothing, and the next call outside a frame does the reset.
    /// </summary>
    private static void SyncMobileBackbuffer()
    {
        if (MobileDrawableSize() is not { } size || game?.GraphicsDevice is not { } device) return;
        var current = device.PresentationParameters;
        if (current.BackBufferWidth == size.X && current.BackBufferHeight == size.Y) return;
        if (device.GetRenderTargets().Length != 0) return;
        var output = current.Clone();
        SetMobileBackbuffer(output, size);
        device.Reset(output);
        Console.WriteLine($"DISPLAY_BACKBUFFER_SYNC previous={current.BackBufferWidth}x{current.BackBufferHeight} native={size.X}x{size.Y}");
    }

    private static void OnWindowResized(object? sender, EventArgs args) => RefreshLayout();

    /// <summary>
    /// Order matters. The back buffer is synced first so ActiveResolution sees the new size. Insets
    /// are read next because MenuPanel uses HudMargin. The canvas is then resized before menus are
    /// attached and centred against it.
    /// </summary>
    public static void RefreshLayout()
    {
        if (game?.GraphicsDevice is null) return;
        SyncMobileBackbuffer();
        mobileSafeInsets = mobile && MobileSafeInsets is { } getInsets ? getInsets() : Vector4.Zero;
        SyncSceneSize();
        AttachSettingsMenu();
        CenterMenuItems();
        if (mobile)
        {
            // Touch panel size is set in canvas units, so touch positions are reported in the
            // canvas's coordinate space.
            TouchPanel.DisplayWidth = sceneSize.Width;
            TouchPanel.DisplayHeight = sceneSize.Height;
        }
    }

    /// <summary>
    /// The logical height in landscape, the full canvas height in portrait.
    /// </summary>
    private static int PortraitLayoutHeight =>
        sceneSize.Height <= sceneSize.Width ? LogicalHeight : sceneSize.Height;

    /// <summary>
    /// In landscape it returns (50, 1), which makes MenuY the identity. In portrait the 300-unit
    /// menu band starting at y 50 is stretched onto a centred panel 70% of the margin-free height,
    /// capped at 620. For example, 600×1067 with margin 12 gives origin 223.5 and scale about
    /// 2.067.
    /// </summary>
    private static (float Origin, float Scale) MenuPanel
    {
        get
        {
            if (PortraitLayoutHeight == LogicalHeight) return (50, 1);
            var top = HudMargin.Y;
            var available = sceneSize.Height - 2 * top;
            var height = Math.Min(620, available * 0.7f);
            return (top + (available - height) / 2, height / 300f);
        }
    }

    /// <summary>
    /// Converts menu-unit y to canvas units, maps it through the panel, and converts back. With the
    /// portrait panel above and MenuScale 1, y 150 becomes about 430.2.
    /// </summary>
    private static float MenuY(float y)
    {
        var panel = MenuPanel;
        return (panel.Origin + (y * MenuScale - 50) * panel.Scale) / MenuScale;
    }

    private static (float Origin, float Scale) menuPanelApplied;

    /// <summary>
    /// The first call stores the item's current location as its anchor. x gets the centring offset
    /// and y the panel mapping. The write is skipped when nothing moved unless forced, and the tilt
    /// location is set to the same point.
    /// </summary>
    private static void LayoutFixedItem(object item, bool force = false)
    {
        var actual = (Vector2)itemLocationField!.GetValue(item)!;
        if (!menuAnchors.TryGetValue(item, out var anchor)) menuAnchors[item] = anchor = actual;
        var point = new Vector2(anchor.X + TextMenuOffset, MenuY(anchor.Y));
        if (!force && Vector2.DistanceSquared(point, actual) < 1e-6f) return;
        itemLocationField.SetValue(item, point);
        itemTiltField!.SetValue(item, point);
    }

    /// <summary>
    /// Runs at the start of every MenuLevel.Update, so items a level created or swapped in since
    /// the last CenterMenuItems pass get the same fixed-row layout. Scrolling and custom-mapper
    /// levels are only shifted by the offset change, which CenterMenuItems has already applied.
    /// </summary>
    public static void LayoutMenuLevel(object level)
    {
        if (menuLevels is null || itemsField is null || itemLocationField is null || itemTiltField is null) return;
        if ((bool)level.GetType().GetField("scrolling", Fields)!.GetValue(level)! ||
            (bool)level.GetType().GetField("isCustomMapper", Fields)!.GetValue(level)! ||
            itemsField.GetValue(level) is not Array items) return;
        // Items parked off-screen by PlaceOriginal stay parked.
        foreach (var item in items)
            if (item is not null && ((Vector2)itemLocationField.GetValue(item)!).X > -900) LayoutFixedItem(item);
    }

    /// <summary>
    /// In portrait the bottom is at least 16 units below the item's mapped position, so hit areas
    /// follow the stretched layout.
    /// </summary>
    public static float MenuItemBottom(float original) =>
        PortraitLayoutHeight <= LogicalHeight ? original : Math.Max(original, MenuY(original) + 16);

    /// <summary>
    /// The portrait achievements limit takes precedence. Otherwise the limit shrinks by the extra
    /// canvas height, so a 500 maximum on a 1067-tall canvas becomes 0.
    /// </summary>
    public static float MenuScrollLimit(float maximum, object? level = null) =>
        PortraitAchievementScrollLimit(level) ?? Math.Max(0, maximum - Math.Max(0, sceneSize.Height - LogicalHeight));

    /// <summary>
    /// Scrolling levels keep their title. Custom-mapper levels move down by the top margin only in
    /// portrait. Fixed levels map through the panel, which leaves y unchanged in landscape.
    /// </summary>
    public static float MenuTitleY(float y, object level) =>
        (bool)level.GetType().GetField("scrolling", Fields)!.GetValue(level)! ? y :
        (bool)level.GetType().GetField("isCustomMapper", Fields)!.GetValue(level)! ?
            y + (PortraitLayoutHeight > LogicalHeight ? HudMargin.Y : 0) :
            MenuPanel.Origin + (y - 50) * MenuPanel.Scale;

    public static float MenuInfoOffset(float y) =>
        PortraitLayoutHeight <= LogicalHeight ? y : y + 25;

    public static Vector2 ModeTitlePosition(float x, float y) => new(x, ModeTitleY(y));
    public static Vector2 ModeStartPosition(float x, float y) => new(x, ModeStartY(y));

    /// <summary>
    /// Portrait only: the title lands at 43% of canvas height plus its offset from 110, and the
    /// start prompt at 62%. On a 1067-tall canvas, y 110 becomes about 458.8.
    /// </summary>
    private static float ModeTitleY(float y) =>
        PortraitLayoutHeight <= LogicalHeight ? y : sceneSize.Height * 0.43f + y - 110;

    private static float ModeStartY(float y) =>
        PortraitLayoutHeight <= LogicalHeight ? y : sceneSize.Height * 0.62f;

    /// <summary>
    /// Shifts by the extra canvas size times (0.5 − 0.1 × viewScale). At view scale 1 with 40 extra
    /// units of width, x moves by 16.
    /// </summary>
    public static Vector2 CenterCarousel(Vector2 position, float viewScale) =>
        position + (SceneSize - new Vector2(LogicalWidth, LogicalHeight)) * (0.5f - 0.1f * viewScale);

    public static float MenuInfoSpacing(float spacing, object level)
    {
        if ((bool)level.GetType().GetField("scrolling", Fields)!.GetValue(level)!) return spacing;
        return PortraitLayoutHeight <= LogicalHeight ? spacing : spacing * 1.3f;
    }
}
