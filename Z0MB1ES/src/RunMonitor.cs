/*
 * Watches a running game through reflection and drives optional probes that check it and save
 * screenshots. Each Update reads the game's static and instance fields by name and sets sticky
 * outcome flags: menu reached and animating, touch input seen, pause seen. It then advances
 * ModeProbe and MenuProbe and runs timed checks, which throw when the game is not in the expected
 * state. Draw counts frames and writes each capture once its update window opens. All timing is
 * counted in updates, not seconds. Results go to the console as tagged lines, and Ctrl+Q or the
 * timeout ends the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Port.Hooks;

/// <summary>
/// The public properties are the run's outcome; most flags are set with |= or only ever assigned
/// true, so once set they stay set for the rest of the run.
/// </summary>
sealed class RunMonitor : DrawableGameComponent {
  /// <summary>
  /// Started when the component is constructed, so the 60-second timeout counts from construction,
  /// not from Initialize or the first Update.
  /// </summary>
  readonly Stopwatch elapsed = Stopwatch.StartNew();
  readonly Type gameType;
  /// <summary>
  /// When set, Draw exits after this many frames and Update enforces the 60-second timeout; when
  /// null, neither limit applies.
  /// </summary>
  readonly int? frameLimit;
  readonly bool windowed;
  readonly bool probeServices;
  readonly ModeProbe modeProbe;
  readonly MenuProbe menuProbe;
  readonly bool probeArtToggle;
  readonly (int Width, int Height)? probeResize;
  /// <summary>
  /// These flags make each check and capture happen once, even though the conditions that trigger
  /// them stay true on later ticks.
  /// </summary>
  bool achievementStateVerified;
  bool leaderboardStateVerified;
  bool achievementCaptured;
  bool leaderboardCaptured;
  bool artProbeCaptured;
  /// <summary>
  /// Baseline of AssetDraw.Replacements taken 150 updates into gameplay; it must have grown by 180
  /// updates.
  /// </summary>
  int artDrawsAt150;
  bool resizedCaptured;
  /// <summary>
  /// Update counts at which each service screen was opened; state checks and captures wait 25
  /// updates after these.
  /// </summary>
  int achievementOpenedAt;
  int leaderboardOpenedAt;
  /// <summary>
  /// First title-menu frame value seen; any later read that differs marks the menu as animating.
  /// </summary>
  float? firstMenuFrame;
  public int Updates { get; private set; }
  public int Frames { get; private set; }
  public bool MenuReached { get; private set; }
  public bool MenuAnimated { get; private set; }
  public bool RenderedMenu { get; private set; }
  public bool HostQuit { get; private set; }
  public bool TimedOut { get; private set; }
  public bool MovementSeen { get; private set; }
  public bool AimSeen { get; private set; }
  public bool ClickSeen { get; private set; }
  public bool BackSeen { get; private set; }
  public bool PauseSeen { get; private set; }
  public int ServiceScreens { get; private set; }
  /// <summary>
  /// Both service screens must have passed InspectServiceMenu.
  /// </summary>
  public bool ServiceStatesVerified =>
    achievementStateVerified && leaderboardStateVerified;
  /// <summary>
  /// False when no mode probe was configured.
  /// </summary>
  public bool ModeVerified => modeProbe?.Verified ?? false;
  public bool MenusVerified => menuProbe?.Verified ?? false;
  public bool ArtToggleVerified { get; private set; }

  public RunMonitor(
    Game game, Type gameType, int? frameLimit, bool windowed,
    bool probeServices, string probeMode, bool probeMenus, bool probeArtToggle,
    (int Width, int Height)? probeResize) : base(game) {
    this.gameType = gameType;
    this.frameLimit = frameLimit;
    this.windowed = windowed;
    this.probeServices = probeServices;
    this.probeArtToggle = probeArtToggle;
    this.probeResize = probeResize;
    // The mode probe exists only when a mode name is given; the art-toggle and resize checks and
    // several captures need it.
    if (probeMode is not null)
      modeProbe = new ModeProbe(game, gameType, probeMode);
    if (probeMenus)
      menuProbe = new MenuProbe(game, gameType);
  }

  public override void Initialize() {
    base.Initialize();
    DesktopDisplay.ApplyStartup(windowed);
    // Null when the game type has no VIEWPORT field; the log line then shows an empty value.
    var viewport = gameType.GetField("VIEWPORT",
      BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
    // Printed after ApplyStartup, so the back-buffer size and fullscreen flag are the ones in
    // effect once the startup display settings are applied.
    Console.WriteLine(
      $"RUN_DISPLAY originalViewport={viewport} actualBackBuffer={GraphicsDevice.PresentationParameters.BackBufferWidth}x" +
      $"{GraphicsDevice.PresentationParameters.BackBufferHeight} fullscreen={GraphicsDevice.PresentationParameters.IsFullScreen} " +
      $"windowHandle={Game.Window.Handle} active={Game.IsActive}");
  }

  public override void Update(GameTime gameTime) {
    Updates++;
    DesktopDisplay.AttachSettingsMenu();
    DesktopDisplay.Update();
    var touch = gameType.Assembly.GetType("ZombiesWP7.TouchMgr");
    // The threshold is on the squared length, so a stick counts as moved only past magnitude 0.1;
    // (0.05, 0.05) gives 0.005 and is ignored. A missing field yields null, and the lifted
    // comparison is then false.
    MovementSeen |= ((Vector2?)touch?.GetField("lVec", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(null))?.LengthSquared() > 0.01f;
    AimSeen |= ((Vector2?)touch?.GetField("rVec", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(null))?.LengthSquared() > 0.01f;
    ClickSeen |= (bool?)touch?.GetField("isClick", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(null) ?? false;
    BackSeen |= (bool?)touch?.GetField("isBack", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(null) ?? false;
    var stateType = gameType.Assembly.GetType("IMAK3Z0MB1EGAEM.director.GameState");
    var state = (int?)stateType?.GetField("state", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(null);
    var menuType = gameType.Assembly.GetType("IMAK3Z0MB1EGAEM.menu.Menu");
    var menuLevels = menuType?.GetField("menuLevel", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(null) as System.Collections.IDictionary;
    // Service screens are opened only once the title menu is live. With Achievements opened at
    // update 130, its state is checked from 155, Leaderboards opens at 165 and is checked from
    // 190. ServiceScreens, which ProbeServiceMenu increments, selects the step, and each check
    // repeats every update until it passes.
    if (probeServices && MenuReached && MenuAnimated && menuLevels is not null) {
      if (ServiceScreens == 0 && Updates >= 130) {
        ProbeServiceMenu(menuType!, menuLevels, "Achievements");
        achievementOpenedAt = Updates;
      } else if (ServiceScreens == 1 && Updates >= achievementOpenedAt + 35) {
        ProbeServiceMenu(menuType!, menuLevels, "Leaderboards");
        leaderboardOpenedAt = Updates;
      }
      if (ServiceScreens == 1 && !achievementStateVerified &&
          Updates >= achievementOpenedAt + 25) {
        achievementStateVerified = InspectServiceMenu(menuLevels, "Achievements");
      }
      if (ServiceScreens == 2 && !leaderboardStateVerified &&
          Updates >= leaderboardOpenedAt + 25)
        leaderboardStateVerified = InspectServiceMenu(menuLevels, "Leaderboards");
    }
    // The menu level under key 2 is the one whose active field feeds PauseSeen; a missing key or
    // missing field counts as not active.
    var menu = menuLevels is not null && menuLevels.Contains(2) ? menuLevels[2] : null;
    var pauseActive = (bool?)menu?.GetType()
      .GetField("active", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(menu) ?? false;
    PauseSeen |= pauseActive;
    var mainMenuState = (int?)stateType?.GetField("STATE_MAINMENU",
      BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
    var titleMenu = gameType.GetField("mainMenu",
      BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
    var loaded = (bool?)gameType.GetField("loadcomplete",
      BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
      ?.GetValue(Game) ?? false;
    // state.HasValue matters: if both the state field and STATE_MAINMENU were missing, null ==
    // null would otherwise count as reaching the menu.
    if (state.HasValue && state == mainMenuState && titleMenu is not null && loaded) {
      MenuReached = true;
      var frame = (float?)titleMenu.GetType()
        .GetField("frame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        ?.GetValue(titleMenu);
      // Set only while still null, so the first non-null frame becomes the reference.
      firstMenuFrame ??= frame;
      if (frame != firstMenuFrame)
        MenuAnimated = true;
    }
    // Called after the menu flags are refreshed, so the probe sees this tick's values.
    modeProbe?.Update(Updates, MenuReached && MenuAnimated);
    // A negative PlayStartedAt means gameplay has not begun; the checks below run at fixed update
    // offsets from its start.
    if (probeArtToggle && modeProbe is { PlayStartedAt: >= 0 } probe) {
      var offset = Updates - probe.PlayStartedAt;
      var mode = probe.Mode;
      if (offset == 60) {
        // Evaluation order matters: AssetChoices.Toggle sits between the two RouteCount reads. The
        // check passes only if routes exist before it, it returns an empty array, and no routes
        // exist after it.
        if (AssetDraw.RouteCount(mode) == 0 || AssetChoices.Toggle(mode).Length != 0 ||
            AssetDraw.RouteCount(mode) != 0) {
          throw new InvalidOperationException(
            $"Art did not switch to Original during {mode} gameplay.");
        }
        Console.WriteLine($"ART_TOGGLE mode={mode} choice=ORIGINAL update={Updates}");
      } else if (offset == 120) {
        // Between offsets 60 and 120, no replacement draws and at least one original draw are
        // required. Toggle is called again, and afterwards routes must exist.
        if (AssetDraw.Replacements != 0 || AssetDraw.OriginalDraws == 0 ||
            AssetChoices.Toggle(mode).Length != 0 || AssetDraw.RouteCount(mode) == 0) {
          throw new InvalidOperationException(
            $"Original drew imported art or Enhanced did not load during {mode} gameplay.");
        }
        Console.WriteLine($"ART_TOGGLE mode={mode} choice=ENHANCED update={Updates}");
      } else if (offset == 150) {
        artDrawsAt150 = AssetDraw.Replacements;
      } else if (offset == 180) {
        // Replacement draws must rise between offsets 150 and 180, showing the switched-back art
        // is actually drawn.
        if (AssetDraw.Replacements <= artDrawsAt150)
          throw new InvalidOperationException(
            $"Enhanced art was not drawn after the {mode} gameplay switch.");
        ArtToggleVerified = true;
        Console.WriteLine(
          $"ART_TOGGLE mode={mode} verified=True importedDraws={AssetDraw.Replacements}");
      }
    }
    // The resize is applied once, at exactly update 300, and Draw captures the result between
    // updates 335 and 454.
    if (probeResize is (int width, int height) && modeProbe is not null &&
        Updates == 300) {
      if (!DesktopDisplay.ApplyForProbe("Windowed", width, height))
        throw new InvalidOperationException("Imported art display resize probe failed.");
      Console.WriteLine(
        $"ART_RESIZE mode={modeProbe.Mode} backbuffer={width}x{height}");
    }
    menuProbe?.Update(Updates, MenuReached && MenuAnimated);
    // Progress line every 60 updates; the trial flag is read by reflection and prints empty if
    // absent.
    if (Updates % 60 == 0) {
      var trial = (bool?)gameType.Assembly
        .GetType("ZombiesWP7.xdktools.TrialMgr")?.GetField("trial",
          BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
      Console.WriteLine(
        $"RUN_PROGRESS updates={Updates} frames={Frames} state={state} trial={trial} " +
        $"pauseActive={pauseActive} menuObject={titleMenu is not null} loadComplete={loaded} " +
        $"menuAnimated={MenuAnimated}");
    }
    var keyboard = Keyboard.GetState();
    if (keyboard.IsKeyDown(Keys.Q) &&
        (keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl))) {
      // HostQuit is set before exiting so a user quit can be told apart from TimedOut.
      HostQuit = true;
      Game.Exit();
    }
    // Only enforced when a frame limit is set; it guards against a run whose frame count never
    // reaches the limit.
    if (frameLimit.HasValue && elapsed.Elapsed > TimeSpan.FromSeconds(60)) {
      TimedOut = true;
      Console.Error.WriteLine("RUN_TIMEOUT 60s");
      Game.Exit();
    }
    base.Update(gameTime);
  }

  /// <summary>
  /// Finds the first menu level whose runtime type name matches and calls its Init. It then calls
  /// the static Menu.SetLevel with that level's key and increments ServiceScreens, which moves
  /// Update's schedule to the next step. Throws InvalidDataException when no level matches.
  /// </summary>
  void ProbeServiceMenu(Type menuType, System.Collections.IDictionary levels, string name) {
    foreach (System.Collections.DictionaryEntry entry in levels) {
      if (entry.Value?.GetType().Name != name)
        continue;
      entry.Value.GetType().GetMethod("Init",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(entry.Value, null);
      menuType.GetMethod("SetLevel",
        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, [entry.Key]);
      ServiceScreens++;
      Console.WriteLine($"RUN_SERVICE_SCREEN name={name} level={entry.Key}");
      if (name == "Achievements") {
        // Reads achievements synchronously by passing the Begin result straight to End, for the
        // gamer signed in on PlayerIndex.One.
        var gamer = SignedInGamer.SignedInGamers[PlayerIndex.One];
        var earned = gamer.EndGetAchievements(gamer.BeginGetAchievements(null, null));
        Console.WriteLine(
          $"RUN_SERVICE_ACHIEVEMENTS count={earned.Count} earned={Enumerable.Range(0, earned.Count).Count(index => earned[index].IsEarned)}");
        var player = gameType.GetField("player",
          BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
        // The settings and bgm lookups use GetField without binding flags, so only public fields
        // are found; otherwise bgm prints empty.
        var settings = player?.GetType().GetField("settings")?.GetValue(player);
        var music = (bool?)settings?.GetType().GetField("bgm")?.GetValue(settings);
        Console.WriteLine($"RUN_SERVICE_SETTINGS bgm={music}");
      }
      return;
    }
    throw new InvalidDataException("Original service menu is missing: " + name);
  }

  /// <summary>
  /// Checks that an opened service screen is shown and populated. It returns false when no level
  /// has the given type name.
  /// </summary>
  static bool InspectServiceMenu(System.Collections.IDictionary levels, string name) {
    foreach (System.Collections.DictionaryEntry entry in levels) {
      if (entry.Value?.GetType().Name != name)
        continue;
      // The fields are looked up on the base type, not on the level's own type.
      var baseType = entry.Value.GetType().BaseType!;
      var items = baseType.GetField("item",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        ?.GetValue(entry.Value) as Array;
      var active = baseType.GetField("active",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(entry.Value);
      var alpha = baseType.GetField("alpha",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(entry.Value);
      var infos = baseType.GetField("infos",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        ?.GetValue(entry.Value) as Array;
      // Valid needs active true and alpha above 0.9. Achievements also needs exactly 20 items.
      // Leaderboards needs 2 items and 6 infos, with entries 4 and 5 holding the empty-leaderboard
      // text.
      var valid = active is true && alpha is float visible && visible > 0.9f &&
                  (name == "Achievements"
                    ? items?.Length == 20
                    : items?.Length == 2 && infos?.Length == 6 &&
                      infos.GetValue(4)?.ToString() == "No saved runs yet" &&
                      infos.GetValue(5)?.ToString() == "Play a game to add one.");
      Console.WriteLine(
        $"RUN_SERVICE_STATE name={name} active={active} items={items?.Length} infos={infos?.Length} alpha={alpha} valid={valid}");
      return valid;
    }
    return false;
  }

  public override void Draw(GameTime gameTime) {
    Frames++;
    // Uses the same 25-update delay as the state checks, so the capture shows the screen that is
    // inspected.
    if (probeServices && !achievementCaptured && ServiceScreens == 1 &&
        Updates >= achievementOpenedAt + 25) {
      CaptureScreen("achievements", "SERVICE");
      achievementCaptured = true;
    }
    if (probeServices && !leaderboardCaptured && ServiceScreens == 2 &&
        Updates >= leaderboardOpenedAt + 25) {
      CaptureScreen("leaderboards", "SERVICE");
      leaderboardCaptured = true;
    }
    // The first mode capture also renders the art probe, once per run.
    if (modeProbe?.ShouldCapture(Updates) == true) {
      CaptureScreen($"mode-{modeProbe.Mode}", "MODE");
      if (!artProbeCaptured) {
        CaptureArtProbe(modeProbe.Mode);
        artProbeCaptured = true;
      }
      modeProbe.MarkCaptured();
    }
    // Takes the first frame drawn in the window after the resize at update 300.
    if (probeResize.HasValue && modeProbe is not null && !resizedCaptured &&
        Updates >= 335 &&
        Updates < 455) {
      CaptureScreen($"mode-resized-{modeProbe.Mode}", "MODE");
      resizedCaptured = true;
    }
    if (modeProbe?.ShouldCapturePause(Updates) == true) {
      CaptureScreen($"pause-{modeProbe.Mode}", "MODE");
      modeProbe.MarkPauseCaptured();
    }
    if (modeProbe?.ShouldCaptureSplash(Updates) == true) {
      CaptureScreen($"splash-{modeProbe.Mode}", "MODE");
      modeProbe.MarkSplashCaptured();
    }
    if (modeProbe?.ShouldCaptureModeMenu(Updates) == true) {
      CaptureScreen($"mode-menu-{modeProbe.Mode}", "MODE");
      modeProbe.MarkModeMenuCaptured();
    }
    if (menuProbe?.ShouldCapture(Updates) == true) {
      // D2 pads the level to two digits, so level 3 is saved as menu-03.
      CaptureScreen($"menu-{menuProbe.CurrentLevel:D2}", "MENU");
      menuProbe.MarkCaptured();
    }
    if (menuProbe?.ShouldCaptureDisplay(Updates) == true) {
      CaptureScreen("graphics-page", "MENU");
      menuProbe.MarkDisplayCaptured();
    }
    if (menuProbe?.ShouldCaptureTouch(Updates) == true) {
      CaptureScreen("touch-page", "MENU");
      menuProbe.MarkTouchCaptured();
    }
    if (menuProbe?.ShouldCaptureTouchpad(Updates) == true) {
      CaptureScreen("touchpad-page", "MENU");
      menuProbe.MarkTouchpadCaptured();
    }
    if (menuProbe?.ShouldCaptureGameplay(Updates) == true) {
      CaptureScreen("gameplay-page", "MENU");
      menuProbe.MarkGameplayCaptured();
    }
    if (menuProbe?.ShouldCaptureAsset(Updates) == true) {
      CaptureScreen("asset-page", "MENU");
      menuProbe.MarkAssetCaptured();
    }
    // Checked every 30th frame until it passes. The menu counts as rendered when over 5% of pixels
    // are non-black and at least 8 distinct colors appear; an 800x480 buffer needs more than
    // 19,200 non-black pixels. Take(8) stops the distinct count at 8.
    if (MenuReached && !RenderedMenu && Frames % 30 == 0) {
      var width = GraphicsDevice.PresentationParameters.BackBufferWidth;
      var height = GraphicsDevice.PresentationParameters.BackBufferHeight;
      var pixels = new Color[width * height];
      GraphicsDevice.GetBackBufferData(pixels);
      var nonBlack = pixels.Count(pixel => pixel.R != 0 || pixel.G != 0 || pixel.B != 0);
      var distinct = pixels.Distinct().Take(8).Count();
      RenderedMenu = nonBlack > pixels.Length / 20 && distinct >= 8;
      Console.WriteLine(
        $"RUN_RENDER frame={Frames} size={width}x{height} nonBlackPixels={nonBlack} sampleColors={distinct} menuVisible={RenderedMenu}");
    }
    // Exits once Frames reaches the limit; Update's timeout is the fallback.
    if (frameLimit.HasValue && Frames >= frameLimit.Value)
      Game.Exit();
    base.Draw(gameTime);
  }

  /// <summary>
  /// Draws chosen source crops of named textures into a 600x360 offscreen target through AssetDraw
  /// and saves it as a PNG. Differences in AssetDraw's counters show how many draws went to
  /// imported or original art. A catalog image is then rendered as well.
  /// </summary>
  void CaptureArtProbe(string mode) {
    using var target = new RenderTarget2D(
      GraphicsDevice, 600, 360, false, SurfaceFormat.Color, DepthFormat.None);
    using var batch = new SpriteBatch(GraphicsDevice);
    var replacementsStart = AssetDraw.Replacements;
    var originalStart = AssetDraw.OriginalDraws;
    GraphicsDevice.SetRenderTarget(target);
    // A dark gray clear makes areas no crop covered stand out from black texture content.
    GraphicsDevice.Clear(new Color(18, 18, 18));
    batch.Begin(
      SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp,
      DepthStencilState.None, RasterizerState.CullNone);
    // Each tuple holds an asset name, a source rectangle in that texture and a destination
    // rectangle in the 600x360 target; any other mode throws.
    var crops = mode switch {
      "normal" => new[] {
        ("gfx_2/zombie/grass", new Rectangle(40, 40, 160, 90),
          new Rectangle(0, 0, 600, 360)),
        ("gfx_2/zombie/sprites", new Rectangle(288, 64, 96, 96),
          new Rectangle(10, 10, 96, 96)),
        ("gfx_2/zombie/grass", new Rectangle(0, 274, 640, 90),
          new Rectangle(0, 270, 200, 90)),
        ("gfx_2/zombie/grass", new Rectangle(560, 0, 84, 360),
          new Rectangle(200, 270, 200, 90)),
        ("gfx_2/zombie/grass", new Rectangle(640, 0, 84, 360),
          new Rectangle(400, 270, 200, 90))
      },
      "viking" => new[] {
        ("gfx_2/grass", new Rectangle(448, 128, 64, 64), new Rectangle(0, 0, 64, 64)),
        ("gfx_2/grass", new Rectangle(448, 192, 64, 64), new Rectangle(0, 72, 64, 64)),
        ("gfx_2/grass", new Rectangle(448, 256, 64, 64), new Rectangle(0, 144, 64, 64)),
        ("gfx_2/grass", new Rectangle(448, 320, 64, 64), new Rectangle(0, 216, 64, 64)),
        ("gfx_2/moon1", new Rectangle(0, 0, 512, 192), new Rectangle(80, 0, 200, 75)),
        ("gfx_2/moon2", new Rectangle(0, 0, 512, 192), new Rectangle(80, 90, 200, 75)),
        ("gfx_2/moon3", new Rectangle(0, 0, 256, 192), new Rectangle(80, 180, 100, 75)),
        ("gfx_2/moon3", new Rectangle(256, 0, 256, 192), new Rectangle(190, 180, 100, 75))
      },
      "endless" => new[] {
        ("gfx_2/zombie/sprites", new Rectangle(288, 64, 96, 96),
          new Rectangle(0, 0, 96, 96)),
        ("gfx/maps", new Rectangle(5, 5, 313, 302), new Rectangle(120, 0, 156, 151)),
        ("gfx_2/zombie/sprites", new Rectangle(576, 0, 64, 96),
          new Rectangle(300, 0, 64, 96))
      },
      _ => throw new InvalidOperationException("Unexpected art probe mode " + mode + ".")
    };
    foreach (var (assetName, source, destination) in crops) {
      var texture = AssetDraw.LoadTexture(Game.Content, assetName);
      AssetDraw.Draw(batch, texture!, destination, source, Color.White);
    }
    // In normal mode with routes active, every crop must go to imported art: all five crops must
    // raise Replacements by exactly 5.
    if (mode == "normal" && AssetDraw.RouteCount(mode) > 0 &&
        AssetDraw.Replacements - replacementsStart != crops.Length)
      throw new InvalidDataException(
        "Normal art probe did not route every grass edge crop.");
    batch.End();
    // Drawing goes back to the back buffer so later screen captures read the game's frame.
    GraphicsDevice.SetRenderTarget(null);
    var path = Path.Combine(AppContext.BaseDirectory, $"art-probe-{mode}.png");
    using (var stream = File.Create(path))
      target.SaveAsPng(stream, target.Width, target.Height);
    Console.WriteLine(
      $"ART_PROBE mode={mode} imported={AssetDraw.Replacements - replacementsStart} " +
      $"original={AssetDraw.OriginalDraws - originalStart} path={path}");
    var catalogPath = Path.Combine(AppContext.BaseDirectory, $"art-catalog-{mode}.png");
    var catalogRoutes = AssetDraw.RenderCatalog(
      Game.Content, GraphicsDevice, catalogPath);
    // The catalog line is printed only when RenderCatalog reports at least one route.
    if (catalogRoutes > 0)
      Console.WriteLine(
        $"ART_CATALOG mode={mode} routes={catalogRoutes} path={catalogPath}");
  }

  /// <summary>
  /// Writes the current back buffer as an uncompressed 32-bit BMP; the SERVICE category adds a
  /// service- prefix to the file name.
  /// </summary>
  void CaptureScreen(string name, string category) {
    var width = GraphicsDevice.PresentationParameters.BackBufferWidth;
    var height = GraphicsDevice.PresentationParameters.BackBufferHeight;
    var pixels = new Color[width * height];
    GraphicsDevice.GetBackBufferData(pixels);
    var prefix = category == "SERVICE" ? "service-" : "";
    var path = Path.Combine(AppContext.BaseDirectory, prefix + name + ".bmp");
    using var writer = new BinaryWriter(File.Create(path));
    // The ushort 0x4D42 is written little-endian as the BMP "BM" signature.
    writer.Write((ushort)0x4D42);
    // File size is the 54-byte header (14-byte file header plus 40-byte info header) plus 4 bytes
    // per pixel; 800x480 gives 1,536,054.
    writer.Write(54 + width * height * 4);
    writer.Write(0);
    writer.Write(54);
    writer.Write(40);
    writer.Write(width);
    // A positive height marks the rows as stored bottom-up, which is why the loop below starts at
    // the last row.
    writer.Write(height);
    writer.Write((ushort)1);
    writer.Write((ushort)32);
    // Compression 0 means uncompressed RGB, followed by the pixel data size.
    writer.Write(0);
    writer.Write(width * height * 4);
    // 2835 pixels per meter is about 72 DPI, horizontally and vertically.
    writer.Write(2835);
    writer.Write(2835);
    // Zero palette colors and zero important colors, as 32-bit images use no palette.
    writer.Write(0);
    writer.Write(0);
    for (var y = height - 1; y >= 0; --y) {
      for (var x = 0; x < width; ++x) {
        var pixel = pixels[y * width + x];
        // BMP stores pixels as blue, green, red, alpha; alpha is written as 255 so every pixel is
        // opaque whatever the back buffer held.
        writer.Write(pixel.B);
        writer.Write(pixel.G);
        writer.Write(pixel.R);
        writer.Write((byte)255);
      }
    }
    Console.WriteLine($"RUN_{category}_CAPTURE name={name} path={path}");
  }
}
