/*
 * Rewrites a prepared game assembly so that chosen calls go to a hooks assembly, then publishes
 * the result with an updated manifest. Apply first refuses to run unless the output is a new
 * directory under the prepared root, the original DLL and its pinned method bodies hash as
 * expected, the prepared DLL matches its manifest, and the hooks DLL is one of the accepted builds
 * and is named Port.Hooks. It then loads both modules into memory, redirects the media-source and
 * input calls, and runs the patch helpers. Next it writes the DLL into a staging directory,
 * re-reads it to check postconditions, writes the manifest beside it, and moves the stage into
 * place. Any failure inside the staging block deletes the stage.
 */
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

public static partial class GameplayPatcher
{
    public static RewriteResult Apply(string originalDll, string preparedDll, string hooksDll, string outputDirectory, string? privatePreparedRoot = null)
    {
        // Both paths are made absolute before the prefix test, so relative arguments compare on
        // equal terms.
        string outputFullPath = Path.GetFullPath(outputDirectory);
        // With no root given, the relative "private/prepared" is resolved against the current
        // working directory.
        string root = Path.GetFullPath(privatePreparedRoot ?? Path.Combine("private", "prepared"));
        // The separator is appended to the root, so for a root of /w/private/prepared the path
        // /w/private/prepared/run1 passes, while the root itself and a sibling such as
        // /w/private/preparedX/run1 fail. Rejecting any existing path keeps earlier outputs from
        // being overwritten.
        if (!outputFullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.Exists(outputDirectory))
            throw new PreparationException("Hook output must be a new directory under private/prepared/.");
        // The whole source file must match OriginalHash before any of its method bodies are
        // inspected.
        if (Hash(originalDll) != OriginalHash) throw new PreparationException("Hook source DLL does not match the supported XAP.");
        // The PE reader takes ownership of the opened stream by default, so disposing it at the
        // end of this block closes the file.
        using (PEReader reader = new(File.OpenRead(originalDll)))
        {
            // Each call passes a method token and its pinned hash to VerifyBody. All checks run
            // against the untouched original DLL, not the prepared copy, so any change in the
            // source stops the run before the prepared file is read.
            VerifyBody(reader, MethodToken, OriginalMethodBodyHash);
            VerifyBody(reader, TouchMethodToken, TouchBodyHash);
            VerifyBody(reader, 0x06000123, StorageWriteHash);
            VerifyBody(reader, 0x06000124, StorageReadHash);
            VerifyBody(reader, 0x06000081, MainMenuUpdateHash);
            VerifyBody(reader, 0x06000072, LeaderboardsUpdateHash);
            VerifyBody(reader, 0x06000103, MenuItemDrawHash);
            VerifyBody(reader, 0x06000251, PlayerSettingsCtorHash);
            VerifyBody(reader, 0x060000cf, GameDrawHash);
            VerifyBody(reader, 0x060002c4, SettingsClickHash);
            VerifyBody(reader, 0x060002c5, SettingsCancelHash);
            VerifyBody(reader, 0x060002cc, CustomMapperInitHash);
            VerifyBody(reader, 0x060001f9, HelpAndOptionsCtorHash);
            VerifyBody(reader, 0x0600000d, ZombiePlayHash);
            VerifyBody(reader, 0x0600002f, VikingPlayHash);
            VerifyBody(reader, 0x06000091, MapInitHash);
            VerifyBody(reader, 0x060002a1, ParticleInitHash);
            VerifyBody(reader, 0x06000318, MusicUpdateHash);
        }
        // The manifest is expected in the same directory as the prepared DLL.
        string manifestText = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(preparedDll))!, "patch-manifest.json"));
        // Matching is case-insensitive, so the camelCase manifest this method writes later can be
        // read back. A JSON null literal deserializes to null and is turned into the
        // invalid-manifest error.
        PatchManifest manifest = JsonSerializer.Deserialize<PatchManifest>(manifestText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new PreparationException("Prepared patch manifest is invalid.");
        string expectedPrepared = Hash(preparedDll);
        // A manifest that already holds "gameplay-call" records was produced by this method.
        // Rejecting it keeps an already-patched output from being patched a second time.
        if (manifest.SourceSha256 != OriginalHash || manifest.PreparedSha256 != expectedPrepared || manifest.Patches.Any(patch => patch.Kind == "gameplay-call"))
            throw new PreparationException("Prepared DLL does not match its original guarded rewrite.");
        // This digest is also embedded in the manifest records below, which ties the output to one
        // exact hooks build.
        string hookSha = Hash(hooksDll);
        // The hash must be one of the listed accepted builds. The assembly name is read only when
        // the hash matches, because the || short-circuits.
        if (hookSha is not (DebugHooksHash or ReleaseHooksHash or CurrentDebugHooksHash or CurrentReleaseHooksHash or LatestReleaseHooksHash or RestartReleaseHooksHash or EdgeArtReleaseHooksHash or VersionReleaseHooksHash or CreditsScrollHooksHash or PortCreditHooksHash or PictureButtonHooksHash or InstallerFoldersHooksHash or DocumentsSavesHooksHash or CenteredPicturesHooksHash or ResolutionHooksHash or ReducedFlashFocusHooksHash or CreatorQualityHooksHash or RowNavigationHooksHash or InlineResolutionHooksHash or SessionHooksHash or UpdatedReleaseHooksHash or PlatformHooksHash or ExplicitContentHooksHash or ImportDebugHooksHash or ImportReleaseHooksHash or LinuxPhotoDebugHooksHash or LinuxPhotoReleaseHooksHash or CurrentLinuxHooksHash or CurrentSourceHooksHash or MacHooksHash or CurrentMacHooksHash or StableMacHooksHash or TouchBackHooksHash or MobileSettingsHooksHash or VibrationHooksHash or MobileBackAreaHooksHash or NameInputHooksHash or MusicPlaybackHooksHash or SafeAreaHooksHash or PortraitHooksHash or MobileDrawableHooksHash or ResponsiveReviewHooksHash or MobileAssetMenuHooksHash or MobileCreatorPhotosHooksHash or CreatorDragHooksHash or ReimportAssetsHooksHash or AudioConverterWindowsHooksHash or MobileDisplayModeHooksHash or Release110MacHooksHash or Release110WindowsHooksHash) || System.Reflection.AssemblyName.GetAssemblyName(hooksDll).Name != "Port.Hooks")
            throw new PreparationException("Hook target assembly identity differs.");
        string parent = Path.GetDirectoryName(outputFullPath)!;
        // The parent is created before the try block, so it stays in place even when the run later
        // fails.
        Directory.CreateDirectory(parent);
        // The stage lives in the same parent as the output, so the final Directory.Move is a
        // rename within one directory. The N format gives 32 hex digits without hyphens, for
        // example ".run1.stage-" followed by those digits.
        string stage = Path.Combine(parent, $".{Path.GetFileName(outputFullPath)}.stage-{Guid.NewGuid():N}");
        // Any exception from here on, including a failed guard or postcondition, removes the stage
        // directory and is rethrown.
        try
        {
            Directory.CreateDirectory(stage);
            string patched = Path.Combine(stage, "ZombiesWP7.dll");
            // InMemory loads each file fully, so neither source file stays open while the modules
            // are edited and written.
            using (ModuleDefinition game = ModuleDefinition.ReadModule(preparedDll, new ReaderParameters { InMemory = true }))
            using (ModuleDefinition hooks = ModuleDefinition.ReadModule(hooksDll, new ReaderParameters { InMemory = true }))
            {
                // Single throws when there is no match or more than one, so each lookup also acts
                // as a guard. MethodSignature[11..] skips an 11-character prefix, the length of a
                // token such as "0x0600007a " in the record format used below.
                MethodDefinition method = game.Types.Single(type => type.FullName == "ZombiesWP7.custom.CustomMgr").Methods.Single(candidate => candidate.MetadataToken.ToInt32() == MethodToken);
                if (method.FullName != MethodSignature[11..] || !method.HasBody) throw new PreparationException("Prepared hook method signature differs from its guard.");
                // Offsets are the ones Cecil read from the prepared file, so exactly one
                // instruction must sit at CallOffset.
                Instruction[] calls = method.Body.Instructions.Where(instruction => instruction.Offset == CallOffset).ToArray();
                // The anchor must be a plain call to the parameterless
                // MediaSource.GetAvailableMediaSources that returns IList<MediaSource>; anything
                // else means the prepared body drifted.
                if (calls.Length != 1 || calls[0].OpCode != OpCodes.Call || calls[0].Operand is not MethodReference oldTarget ||
                    oldTarget.DeclaringType.FullName != "Microsoft.Xna.Framework.Media.MediaSource" || oldTarget.Name != "GetAvailableMediaSources" ||
                    oldTarget.Parameters.Count != 0 || oldTarget.ReturnType.FullName != "System.Collections.Generic.IList`1<Microsoft.Xna.Framework.Media.MediaSource>")
                    throw new PreparationException("Media source call anchor differs from its guard.");
                // The replacement must be static, take no parameters and return the same type name
                // as the old target. The stack shape at the call site therefore stays unchanged.
                MethodDefinition target = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopMediaSources").Methods.Single(candidate =>
                    candidate.Name == "GetAvailableMediaSources" && candidate.IsStatic && candidate.Parameters.Count == 0 && candidate.ReturnType.FullName == oldTarget.ReturnType.FullName);
                // Only the operand is swapped. The instruction, its position and the method's
                // control flow stay as they were, and ImportReference adds the hooks assembly
                // reference to the game module.
                calls[0].Operand = game.ImportReference(target);
                MethodDefinition touchUpdate = game.Types.Single(type => type.FullName == "ZombiesWP7.TouchMgr").Methods.Single(candidate => candidate.MetadataToken.ToInt32() == TouchMethodToken);
                if (touchUpdate.FullName != "System.Void ZombiesWP7.TouchMgr::Update()" || !touchUpdate.HasBody) throw new PreparationException("Touch update signature differs from its guard.");
                // Each call names an offset in Update, the expected old declaring type and method,
                // and the hook method to call. GamePad.GetState is mapped to a hook named
                // GetGamePadState, while the three TouchPanel members keep their names.
                ReplaceTouchCall(game, hooks, touchUpdate, 0xd2, "Microsoft.Xna.Framework.Input.GamePad", "GetState", "GetGamePadState");
                ReplaceTouchCall(game, hooks, touchUpdate, 0x17b, "Microsoft.Xna.Framework.Input.Touch.TouchPanel", "GetState", "GetState");
                ReplaceTouchCall(game, hooks, touchUpdate, 0x785, "Microsoft.Xna.Framework.Input.Touch.TouchPanel", "get_IsGestureAvailable", "get_IsGestureAvailable");
                ReplaceTouchCall(game, hooks, touchUpdate, 0x78f, "Microsoft.Xna.Framework.Input.Touch.TouchPanel", "ReadGesture", "ReadGesture");
                // The helpers mutate the in-memory game module in place. Those given only the game
                // module edit its existing code without importing hook methods.
                PatchStorage(game, hooks);
                PatchTitlePaths(game, hooks);
                PatchAchievementAwards(game, hooks);
                PatchOfflineLeaderboards(game);
                CenterLeaderboards(game, hooks);
                PatchLocalScoreSubmission(game, hooks);
                BrightenLockedAchievements(game);
                SpaceAchievementList(game);
                AddPortCredit(game, hooks);
                DisableTouchPadsByDefault(game);
                PatchSafeArea(game, hooks);
                PatchTouchOverlays(game, hooks);
                PatchDisplay(game, hooks);
                PatchResponsiveMenus(game, hooks);
                PatchSpriteBatches(game, hooks);
                PatchReducedFlashing(game, hooks);
                PatchMenuVisuals(game, hooks);
                PatchOtherFlashing(game, hooks);
                PatchPictures(game, hooks);
                PatchHelpAndOptionsInfo(game, hooks);
                PatchAssetDraw(game, hooks);
                PatchRunRestart(game);
                PatchMusicCompletion(game, hooks);
                // No symbol file is written, so only the DLL lands in the stage.
                game.Write(patched, new WriterParameters { WriteSymbols = false });
            }
            // Reading back the emitted file checks the result as it was serialized, not the
            // in-memory model. This reader is not InMemory, so it holds the file until the block
            // ends.
            using (ModuleDefinition written = ModuleDefinition.ReadModule(patched))
            {
                // Here Init is found by name rather than by token, and the instruction at
                // CallOffset must now call the DesktopMediaSources hook.
                MethodReference? call = written.Types.Single(type => type.FullName == "ZombiesWP7.custom.CustomMgr").Methods.Single(candidate => candidate.Name == "Init")
                    .Body.Instructions.Single(instruction => instruction.Offset == CallOffset).Operand as MethodReference;
                if (call is null || call.DeclaringType.FullName != "Port.Hooks.DesktopMediaSources" || call.Name != "GetAvailableMediaSources")
                    throw new PreparationException("Hook call postcondition failed.");
                MethodDefinition update = written.Types.Single(type => type.FullName == "ZombiesWP7.TouchMgr").Methods.Single(candidate => candidate.Name == "Update");
                // After writing, offsets come from the emitted body. This loop therefore also
                // fails if any later patch shifted code ahead of these four call sites in Update.
                foreach (int offset in new[] { 0xd2, 0x17b, 0x785, 0x78f })
                {
                    MethodReference? touchCall = update.Body.Instructions.Single(instruction => instruction.Offset == offset).Operand as MethodReference;
                    if (touchCall is null || touchCall.DeclaringType.FullName != "Port.Hooks.DesktopInput")
                        throw new PreparationException($"Desktop input postcondition failed at IL_{offset:x4}.");
                }
                TypeDefinition storageType = written.Types.Single(type => type.FullName == "ZombiesWP7.storage.StorageMgr");
                // Read and Write must each contain at least one call to the same-named
                // DesktopStorage method.
                foreach (string name in new[] { "Read", "Write" })
                    if (!storageType.Methods.Single(candidate => candidate.Name == name).Body.Instructions.Any(item => item.Operand is MethodReference storageCall && storageCall.DeclaringType.FullName == "Port.Hooks.DesktopStorage" && storageCall.Name == name))
                        throw new PreparationException($"Desktop storage {name} postcondition failed.");
                // Exactly ten methods across the listed serializer types must take a single Stream
                // parameter. Either more or fewer counts as a failed signature update.
                if (written.Types.SelectMany(type => type.Methods).Count(method => method.Parameters.Count == 1 && method.Parameters[0].ParameterType.FullName == "System.IO.Stream" && StorageSerializers.Contains(method.DeclaringType.FullName)) != 10)
                    throw new PreparationException("Desktop serializer signatures did not update.");
                // The remaining checks inspect the re-read module for the effects of the patch
                // helpers above.
                VerifyOfflineLeaderboards(written);
                VerifyCenteredLeaderboards(written);
                VerifyAchievementAwards(written);
                VerifyLockedAchievements(written);
                VerifyAchievementListSpacing(written);
                VerifyPortCredit(written);
                VerifyTouchPadDefault(written);
                VerifySafeArea(written);
                VerifyTouchOverlays(written);
                VerifyDisplay(written);
                VerifyResponsiveMenus(written);
                VerifySpriteBatches(written);
                VerifyReducedFlashing(written);
                VerifyMenuVisuals(written);
                VerifyOtherFlashing(written);
                VerifyPictures(written);
                VerifyHelpAndOptionsInfo(written);
                VerifyAssetDraw(written);
                VerifyRunRestart(written);
                VerifyMusicCompletion(written);
                VerifyTitlePaths(written);
            }
            // The hash is taken after the verification reader is disposed, and it is what both the
            // manifest and the result report.
            string patchedSha = Hash(patched);
            // The record text embeds the hooks hash, so the manifest states which hooks build the
            // rewritten call targets.
            PatchRecord record = new("gameplay-call", OriginalHash, MethodSignature, OriginalMethodBodyHash,
                "IL_0015:call Port.Hooks.DesktopMediaSources.GetAvailableMediaSources() [hooksSha256=" + hookSha + "]",
                "one call target is Port.Hooks; original method control flow is preserved");
            // The with expressions copy the manifest, keep its source fields and replace
            // PreparedSha256 with the new DLL's hash.
            PatchManifest preparedManifest = manifest with { ToolVersion = "0.14.0", PreparedSha256 = patchedSha, Plan = "pinned ABI rewrite plus guarded desktop media, input, storage, local achievements and offline leaderboards" };
            // Existing patches are spread first and the new records follow in order. Because these
            // are "gameplay-call" records, feeding this output back into Apply fails the check on
            // existing records.
            PatchManifest patchedManifest = preparedManifest with { Patches = [.. manifest.Patches, record,
                new("gameplay-call", OriginalHash, "0x0600007a System.Void ZombiesWP7.TouchMgr::Update()", TouchBodyHash, "IL_00d2,017b,0785,078f:call Port.Hooks.DesktopInput [hooksSha256=" + hookSha + "]", "four input call targets are Port.Hooks; original method control flow is preserved"),
                new("gameplay-call", OriginalHash, "0x06000123/0124 ZombiesWP7.storage.StorageMgr::Write/Read()", "887e2f79ecea6543a5ba56aecd08b4c6c82dcda8b790ee81a3e8e5a568249433/22a81b5a27a6ae99a20b31601d17b87e6fed1c576da135ea43065e0927de6d01", "two methods call Port.Hooks.DesktopStorage; ten serializer parameters use Stream [hooksSha256=" + hookSha + "]", "original version-101 serializers remain in the prepared game"),
                new("gameplay-call", OriginalHash, "ZombiesWP7.xdktools.AchievementMgr::AwardAchievement(int)", OriginalHash, "route original AddAchievable through Port.Hooks.DesktopAchievements", "new local awards show a notice and save immediately; earned flags on load are not announced"),
                new("gameplay-call", OriginalHash, "0x06000081 Viking_x86.main.MainMenu::Update(); 0x06000072 IMAK3Z0MB1EGAEM.menu.Leaderboards::Update()", "98bef27d1b1ed69161d3bc16472a891174b87f023e936b929e7d5ec7b19fd0b2/5b5d6dcc387237ee80f60ec5e599714c31c4a6b877ecd0b4e1ab6138d3df2a19", "desktop local profile enters the leaderboard reader; offline explanatory text replaces phone sign-in/rank text", "local leaderboard menu stays active with a completed empty reader; original online submission gate is unchanged"),
                new("gameplay-call", OriginalHash, "0x06000103 System.Void ZombiesWP7.menu.MenuItem::Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch,System.Single,Microsoft.Xna.Framework.Vector2)", MenuItemDrawHash, "two locked-achievement icon/name opacity multipliers change from 0.4 to 0.7", "locked entries stay dimmer than earned entries and are readable on desktop"),
                new("gameplay-call", OriginalHash, "0x06000251 System.Void ZombiesWP7.player.Settings::.ctor()", PlayerSettingsCtorHash, "IL_0001:ldc.i4.0 initializes showTouchPads to false", "saved player preferences still load normally"),
                new("gameplay-call", OriginalHash, "0x060000cf ZombiesWP7.Game1::Draw(); 0x060002c4/2c5 IMAK3Z0MB1EGAEM.menu.Settings::Click/Cancel", "9a07780c3bcab593902543edd0b930e4920c380ba40f03d9f77bf6c609700680/562c747623dfa56402f3b050d2d113fb7092e50fb23aa43c9e59978be5a7ebca/f9603f155bd0fa415014acf3d4f0fb7960ade1f793ccc1ea7060968645d162bd", "draw on a full-resolution scene target through transformed SpriteBatch calls and route native Display page actions to Port.Hooks.DesktopDisplay", "original game coordinates and Settings actions remain intact while imported art retains source detail"),
                new("gameplay-call", OriginalHash, "IMAK3Z0MB1EGAEM.menu.MenuLevel::Draw/Update; SceneEdit.scene.SceneMgr::DrawLayers", OriginalHash, "adapt animated menu row bounds, headings, information spacing, scroll limits and carousel centering to the live portrait scene", "preserve font proportions, row staggers, scrolling density and running game state across window and orientation changes"),
                new("gameplay-call", OriginalHash, "IMAK3Z0MB1EGAEM.hud.HUD::Draw; VikingHUD::DrawMoonHealthBox; ZombiesWP7.TouchMgr::Update/DrawThumbpads", OriginalHash, "apply the saved safe-area margins to the shared player HUD, moon health, fixed stick centers and pause draw/hit position", "mobile defaults on, desktop defaults off; relative touch origins and the gameplay viewport remain full-screen"),
                new("gameplay-call", OriginalHash, "IMAK3Z0MB1EGAEM.map.MapMan::DrawClassicMapOverlay(SpriteBatch)", OriginalHash, "replace both Endless room-mask right-edge constants with the current logical scene width", "unrevealed rooms remain dark across ultrawide scenes"),
                new("gameplay-call", OriginalHash, "0x06000103 ZombiesWP7.menu.MenuItem::Draw()", MenuItemDrawHash, "tint focused menu items through Port.Hooks.MenuVisuals", "reduced flashing uses steady focus colors"),
                new("gameplay-call", OriginalHash, "Viking_x86.vikinggame.world.WorldTools::DrawLightRow(SpriteBatch,int,Vector2)", OriginalHash, "map strobe rows to steady colors through Port.Hooks.DesktopDisplay when reduced flashing is enabled", "other light rows retain their original color"),
                new("gameplay-call", OriginalHash, "pinned random-tint and Metal background draw sites", OriginalHash, "route menu text, flash characters, selected gameplay tints, and Metal background beat reads through Port.Hooks.MenuVisuals", "Reduce Flashing steadies these visuals; the original draw path remains when it is off"),
                new("gameplay-call", OriginalHash, "0x060002cc IMAK3Z0MB1EGAEM.menu.CustomMapper::Init()", CustomMapperInitHash, "load the configured picture folder into the creator source list", "the creator uses imported thumbnails through its original source list"),
                new("gameplay-call", OriginalHash, "0x060001f9 IMAK3Z0MB1EGAEM.menu.HelpAndOptions::.ctor()", HelpAndOptionsCtorHash, "show the launcher build version through Port.Hooks.DesktopDisplay.BuildVersionInfo", "the Help and Options info block contains only the current build version"),
                new("gameplay-call", OriginalHash, "0x06000133 IMAK3Z0MB1EGAEM.menu.Credits::.ctor()", OriginalHash, "insert Port made by Alex Sample through Port.Hooks.DesktopCredits", "the original credit lines and their spacing remain in order"),
                new("gameplay-il", OriginalHash, "0x0600000d ZombieGame::Play(bool); 0x0600002f VikingGame::Play(); EndGameYouSure::Click(string)", "d0177b7359c8ade10af5385212220c7445c69442e39b5dd83a38f86a92090e60/eb57c16e78c4c7e00a6b42d688ca93f171d03458ef52691ecc147008f899067e/7ebf709bfc179137a64d31f9352ef699431a9cc641120a6e2020b25e1ca1989f/7d93b83ca79874f59fdbcc044e5f3b38409179463404e57b098da5517dcd0803", "stop both clocks and music when a run ends; select the correct clock and reset each mode's world before Play", "replays and mode switches begin fresh runs without changing saved profile data"),
                new("gameplay-call", OriginalHash, "pinned ContentManager.Load<Texture2D> and SpriteBatch.Draw call sites", OriginalHash, "route phone texture paths and source rectangles through Port.Hooks.AssetDraw", "phone logical geometry and Original fallback remain in effect"),
                new("gameplay-call", OriginalHash, "0x06000318 IMAK3Z0MB1EGAEM.audio.Music::Update(int)", MusicUpdateHash, "route playback state through Port.Hooks.MusicPlayback.GetState", "expired tracks complete even when the backend misses EOF; original Endless replay and pause timing remain"),
                new("gameplay-call", OriginalHash, "four pinned TitleContainer.OpenStream call sites", OriginalHash, "route custom non-XNB files through Port.Hooks.GameContent.OpenStream", "the host supplies an explicit verified content root")] };
            // camelCase naming with indentation and a trailing newline; the case-insensitive read
            // above accepts this format.
            File.WriteAllText(Path.Combine(stage, "patch-manifest.json"), JsonSerializer.Serialize(patchedManifest, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true }) + "\n");
            // The stage holds both the DLL and the manifest, so the output directory appears with
            // both files at once. If the destination exists by now, Move throws and the stage is
            // removed.
            Directory.Move(stage, outputDirectory);
            // The full output path and the patched DLL's hash are returned.
            return new RewriteResult(outputFullPath, patchedSha);
        }
        catch { if (Directory.Exists(stage)) Directory.Delete(stage, true); throw; }
    }
}
