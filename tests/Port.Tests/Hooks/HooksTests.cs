/*
 * Tests the desktop hooks: display preferences loaded from and saved to display.json, which art
 * pack wins for each asset group, draws swapped for pack images, and achievement awards. Private
 * members are reached by reflection, and the game mode the hooks read is pointed at the public
 * field state. Each test points DesktopStorage at its own saves folder. Dispose undoes the mode
 * field, the trial flag and the storage folder, because all of these are static.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Port.Bridge;
using Port.Hooks;

namespace Port.Tests.Hooks
{
    /// <summary>
    /// The hooks keep static state (save folder, art choices, game state field), so their tests share
    /// this one class.
    /// </summary>
    public sealed class HooksTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.Static | BindingFlags.NonPublic;
        private static readonly Type DisplayPreferences = typeof(DesktopDisplay).GetNestedType("DisplayPreferences", BindingFlags.NonPublic)!;
        private static readonly FieldInfo DisplayField = typeof(DesktopDisplay).GetField("preferences", Hidden)!;
        private static readonly FieldInfo ModeField = typeof(DesktopInput).GetField("modeField", Hidden)!;
        /// <summary>
        /// The hooks read the game mode from whatever field modeField holds; the draw test stores
        /// this field's FieldInfo there.
        /// </summary>
        public static int state;
        private readonly string temp = Directory.CreateTempSubdirectory("hooks-").FullName;
        private string Saves => Path.Combine(temp, "saves");
        private string Store => Path.Combine(temp, "art");

        public HooksTests() => DesktopStorage.Configure(Saves);

        public void Dispose()
        {
            ModeField.SetValue(null, null);
            ZombiesWP7.xdktools.TrialMgr.Trial = false;
            DesktopStorage.Configure(null);
            Directory.Delete(temp, recursive: true);
        }

        /// <summary>
        /// A new preferences value built from the arguments shown; the tests compare loaded results
        /// with it, which assumes value equality between instances.
        /// </summary>
        private static object Defaults() => Activator.CreateInstance(DisplayPreferences, "Fullscreen", 600, 360)!;
        private static object LoadDisplay() => typeof(DesktopDisplay).GetMethod("Load", Hidden)!.Invoke(null, null)!;
        private static object? Get(object preferences, string name) => DisplayPreferences.GetProperty(name)!.GetValue(preferences);

        private void WriteDisplay(string json)
        {
            Directory.CreateDirectory(Saves);
            File.WriteAllText(Path.Combine(Saves, "display.json"), json);
        }

        /// <summary>
        /// Writes a pack whose current.json holds the given number of routes, with assets "gfx/a",
        /// "gfx/a1" and so on, each mapped to a 32×32 area at scale 2, plus a 64×64 a.png.
        /// </summary>
        private void Pack(string folder, int routes, string image = "a.png")
        {
            Directory.CreateDirectory(Path.Combine(Store, folder));
            var list = Enumerable.Range(0, routes).Select(index => new { asset = "gfx/a" + (index == 0 ? "" : index), area = new[] { 0, 0, 32, 32 }, image, scale = 2 });
            File.WriteAllText(Path.Combine(Store, folder, "current.json"), JsonSerializer.Serialize(new { routes = list }));
            using var file = File.Create(Path.Combine(Store, folder, "a.png"));
            new Texture2D(null!, 64, 64).SaveAsPng(file, 64, 64);
        }

        [Fact]
        public void PartialDisplayFileKeepsDefaultsAndSaveLoadsBack()
        {
            WriteDisplay("{\"Mode\":\"Windowed\",\"TouchpadSize\":\"Small\",\"SafeArea\":null,\"ReduceFlashing\":true}");
            DisplayField.SetValue(null, Defaults());
            var loaded = LoadDisplay();
            // Mode, TouchpadSize and ReduceFlashing come from the file, while the missing Width
            // and VSync keep the defaults 600 and true, and a null SafeArea does not stop the
            // load.
            Assert.Equal(("Windowed", 600, true, "Small", true), (Get(loaded, "Mode"), Get(loaded, "Width"), Get(loaded, "VSync"), Get(loaded, "TouchpadSize"), Get(loaded, "ReduceFlashing")));

            DisplayField.SetValue(null, loaded);
            typeof(DesktopDisplay).GetMethod("Save", Hidden)!.Invoke(null, null);
            DisplayField.SetValue(null, Defaults());
            Assert.Equal(loaded, LoadDisplay());
        }

        [Theory]
        [InlineData("{\"Mode\":\"Windowed\"")]
        [InlineData("[1]")]
        [InlineData("{\"Mode\":\"Tiny\"}")]
        [InlineData("{\"Width\":100}")]
        [InlineData("{\"Width\":\"wide\"}")]
        [InlineData("{\"TouchpadSize\":null,\"Mode\":null}")]
        public void UnusableDisplayValuesKeepTheDefaults(string json)
        {
            WriteDisplay(json);
            DisplayField.SetValue(null, Defaults());
            Assert.Equal(Defaults(), LoadDisplay());
        }

        // 360 packs get one route, Steam packs two, so the route count shows which one was chosen.
        [Theory]
        [InlineData(null, null, true, true, 1)]
        [InlineData(null, null, false, true, 2)]
        [InlineData("i-maed-steam", null, true, true, 2)]
        [InlineData("i-maed-360", null, false, true, 0)]
        [InlineData("other", null, true, true, 1)]
        [InlineData("i-maed-steam", "360", true, true, 1)]
        [InlineData(null, "original", true, true, 0)]
        [InlineData(null, null, false, false, 0)]
        public void NormalSourceOrder(string? kind, string? requested, bool with360, bool withSteam, int routes)
        {
            // Tracing the rows: with both packs and no file, the 360 pack wins (1 route); a kind
            // of "i-maed-360" without that pack gives 0 instead of falling back to Steam; an
            // unknown kind falls back to 360; the requested source "360" beats kind "steam"; and
            // "original" gives no routes.
            if (with360) Pack("i-maed-360", 1);
            if (withSteam) Pack("i-maed-steam", 2);
            Directory.CreateDirectory(Store);
            if (kind is not null) File.WriteAllText(Path.Combine(Store, "normal-source.json"), JsonSerializer.Serialize(new { kind }));
            AssetChoices.Initialize(Store, requested, null, null);
            Assert.Equal(routes, AssetDraw.RouteCount("normal"));
        }

        [Fact]
        public void ToggleSavesTheChoiceDropsTheOverrideAndGivesTheReason()
        {
            Pack("time-viking-360", 1);
            // The third Initialize argument forces viking to the original art even though a pack
            // is installed.
            AssetChoices.Initialize(Store, null, "original", null);
            Assert.Equal(0, AssetDraw.RouteCount("viking"));

            // Toggle returns "" on success and flips between the pack (1 route) and the original
            // (0).
            Assert.Equal("", AssetChoices.Toggle("viking"));
            Assert.Equal(1, AssetDraw.RouteCount("viking"));
            Assert.Equal("", AssetChoices.Toggle("viking"));
            Assert.Equal(0, AssetDraw.RouteCount("viking"));
            Assert.Equal("No Endless Challenge import is installed.", AssetChoices.Toggle("endless"));
            Assert.Equal("UNAVAILABLE", AssetChoices.EndlessLabel);
            var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(Saves, "assets.json"))).RootElement;
            // The file keeps Endless as "imported" even though the toggle was refused, and keeps
            // Viking as "original" after the two flips.
            Assert.Equal((1, "original", "imported"), (saved.GetProperty("Format").GetInt32(), saved.GetProperty("Viking").GetString(), saved.GetProperty("Endless").GetString()));

            AssetChoices.Initialize(Store, null, null, null);
            // With no override, the saved choice is used on the next start.
            Assert.Equal(("ORIGINAL", 0), (AssetChoices.VikingLabel, AssetDraw.RouteCount("viking")));
        }

        /// <summary>
        /// Returns the given texture for any asset name, so LoadTexture can link it to an asset
        /// path without real content.
        /// </summary>
        private sealed class Content(Texture2D texture) : ContentManager(null!)
        {
            public override T Load<T>(string assetName) => (T)(object)texture;
        }

        [Fact]
        public void DrawsInsideARouteOfThePlayedModeAreReplaced()
        {
            Pack("i-maed-360", 1);
            AssetDraw.Configure(Store, "360", "original", "original");
            ModeField.SetValue(null, typeof(HooksTests).GetField(nameof(state)));
            var batch = new SpriteBatch(null!);
            // The backslash path "gfx\\a" matches the route asset "gfx/a", as UsedSample shows.
            var phone = AssetDraw.LoadTexture(new Content(new Texture2D(null!, 64, 64)), "gfx\\a");
            var unrouted = new Texture2D(null!, 64, 64);

            state = 3;
            // State 3 is the played mode. This source, 4..32 by 4..12, lies inside the route's
            // 32×32 area, so it is the only replacement.
            AssetDraw.Draw(batch, phone, Vector2.Zero, new Rectangle(4, 4, 28, 8), Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
            // This source reaches 38 and leaves the area, so it is drawn as the original; so are
            // the whole-texture draw, the unrouted texture and the draw in state 5, which makes 4.
            AssetDraw.Draw(batch, phone, new Rectangle(0, 0, 9, 9), new Rectangle(30, 30, 8, 8), Color.White);
            AssetDraw.Draw(batch, phone, Vector2.Zero, Color.White);
            AssetDraw.Draw(batch, unrouted, new Rectangle(0, 0, 9, 9), new Rectangle(4, 4, 8, 8), Color.White);
            state = 5;
            AssetDraw.Draw(batch, phone, new Rectangle(0, 0, 9, 9), new Rectangle(4, 4, 8, 8), Color.White);
            Assert.Equal((1, 4, 1, "gfx/a"), (AssetDraw.Replacements, AssetDraw.OriginalDraws, AssetDraw.UsedCount, AssetDraw.UsedSample));

            // Reconfiguring with every source set to original resets both counters and drops all
            // routes.
            AssetDraw.Configure(Store, "original", "original", "original");
            Assert.Equal((0, 0, 0), (AssetDraw.Replacements, AssetDraw.OriginalDraws, AssetDraw.RouteCount("normal")));
        }

        /// <summary>
        /// Stands in for the game's profile objects: AddAchievable sets a flag, and Write writes a
        /// single byte.
        /// </summary>
        public sealed class Part
        {
            public bool[] achievables = new bool[3];
            public void AddAchievable(int index) => achievables[index] = true;
            public void Write(Stream stream) => stream.WriteByte(1);
        }

        [Fact]
        public void OnlyANewAwardShowsAToastAndSaves()
        {
            var profile = new Part();
            (ZombiesWP7.Game1.player, ZombiesWP7.Game1.custom) = (new Part(), new Part());
            var save = Path.Combine(Saves, "savegame");
            DesktopAchievements.Configure();
            DesktopAchievements.AddAchievable(profile, 1);
            Assert.Equal(AchievementCatalog.Names[1], DesktopAchievements.CurrentToast());
            // The first award of index 1 shows its catalog name as the toast and writes a 4-byte
            // savegame.
            Assert.Equal(4, File.ReadAllBytes(save).Length);

            File.Delete(save);
            DesktopAchievements.Configure();
            // Index 1 is already set on the profile, so the repeated award shows nothing and
            // writes nothing.
            DesktopAchievements.AddAchievable(profile, 1);
            Assert.Null(DesktopAchievements.CurrentToast());
            Assert.False(File.Exists(save));

            ZombiesWP7.xdktools.TrialMgr.Trial = true;
            // In trial mode a new award still shows a toast but is not saved.
            DesktopAchievements.AddAchievable(profile, 2);
            Assert.Equal(AchievementCatalog.Names[2], DesktopAchievements.CurrentToast());
            Assert.False(File.Exists(save));
        }
    }
}

// The game types DesktopAchievements finds beside the profile.
namespace ZombiesWP7
{
    /// <summary>
    /// Holds the objects DesktopAchievements looks up; the test fills them with Part instances.
    /// </summary>
    public static class Game1
    {
        public static object? player, custom;
    }
}

namespace ZombiesWP7.xdktools
{
    /// <summary>
    /// The trial flag the hooks query through IsTrial; tests set Trial directly, and Dispose clears
    /// it.
    /// </summary>
    public static class TrialMgr
    {
        public static bool Trial;
        public static bool IsTrial() => Trial;
    }
}
