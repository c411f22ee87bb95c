using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Port.Hooks;

/// <summary>
/// Draws imported art in place of phone art. The patched game loads its textures through
/// LoadTexture, which remembers each texture's asset name, and draws through the Draw wrappers. A
/// draw of an asset that has a route in the current game mode, with its source area inside the
/// route's area, draws the route's image instead, with the geometry scaled so it covers the same
/// place; every other draw is the original. Each pack folder in the art store holds a
/// current.json such as
/// {"routes":[{"asset":"gfx_2/grass","area":[448,128,64,256],"image":"grass.png","scale":2}]}
/// where area (x, y, width, height in phone pixels) may be left out for the whole texture, image
/// is relative to the folder and scale is image pixels per phone pixel. Files in the store are only
/// read: every one of them is hash-listed.
/// </summary>
public static class AssetDraw
{
    private sealed record RouteFile(string? Asset, int[]? Area, string? Image, float Scale);
    private sealed record PackFile(RouteFile[]? Routes);
    private sealed record Route(string Asset, Rectangle? Area, string Image, float Scale);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Dictionary<string, ILookup<string, Route>> routes = new();
    private static readonly Dictionary<Texture2D, string> assets = new();
    private static readonly Dictionary<string, Texture2D?> images = new(StringComparer.Ordinal);
    private static readonly HashSet<Route> used = new();

    /// <summary>Imported draws since the last Configure.</summary>
    public static int Replacements { get; private set; }
    /// <summary>Original draws since the last Configure.</summary>
    public static int OriginalDraws { get; private set; }
    /// <summary>Routes that drew at least once since the last Configure.</summary>
    public static int UsedCount => used.Count;
    /// <summary>The asset of the first route that drew, or "".</summary>
    public static string UsedSample { get; private set; } = "";

    /// <summary>
    /// A pack is available when its current.json reads, names at least one route, and every route's
    /// image is present.
    /// </summary>
    public static (bool Available, string Reason) CheckSource(string store, string folder)
    {
        var name = folder switch { "i-maed-steam" => "I MAED Steam", "i-maed-360" => "I MAED 360", "time-viking-360" => "Time Viking", _ => "Endless Challenge" };
        if (!File.Exists(Path.Combine(store, folder, "current.json"))) return (false, $"No {name} import is installed.");
        try
        {
            var pack = Read(store, folder);
            return pack.Length != 0 && pack.All(route => File.Exists(route.Image)) ? (true, "") : (false, $"The {name} import is incomplete. Reimport it.");
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        { return (false, $"The {name} import cannot be read. Reimport it."); }
    }

    /// <summary>
    /// Loads the routes of each imported mode (normal original, steam or 360; viking and endless
    /// original or 360) and starts the counters afresh.
    /// </summary>
    public static void Configure(string store, string normal, string viking, string endless)
    {
        routes.Clear();
        var folders = new[]
        {
            ("normal", normal switch { "steam" => "i-maed-steam", "360" => "i-maed-360", _ => null }),
            ("viking", viking == "360" ? "time-viking-360" : null),
            ("endless", endless == "360" ? "endless-360" : null)
        };
        foreach (var (mode, folder) in folders)
        {
            if (folder is null) continue;
            try { routes[mode] = Read(store, folder).ToLookup(route => route.Asset, StringComparer.OrdinalIgnoreCase); }
            catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            { Console.Error.WriteLine("ART_ROUTES_UNAVAILABLE " + folder + ": " + cause.Message); }
        }
        Replacements = OriginalDraws = 0;
        used.Clear();
        UsedSample = "";
    }

    public static int RouteCount(string mode) => routes.TryGetValue(mode, out var lookup) ? lookup.Sum(group => group.Count()) : 0;

    /// <summary>
    /// Stands in for the game's ContentManager.Load&lt;Texture2D&gt; calls.
    /// </summary>
    public static Texture2D LoadTexture(ContentManager content, string assetName)
    {
        var texture = content.Load<Texture2D>(assetName);
        assets[texture] = assetName.Replace('\\', '/');
        return texture;
    }

    public static void Draw(SpriteBatch batch, Texture2D texture, Vector2 position, Color color)
    {
        if (TryRoute(batch, texture, null, out var image, out var area, out var factor))
            batch.Draw(image, position, area, color, 0, Vector2.Zero, 1 / factor, SpriteEffects.None, 0);
        else batch.Draw(texture, position, color);
    }

    public static void Draw(SpriteBatch batch, Texture2D texture, Vector2 position, Rectangle? source, Color color)
    {
        if (TryRoute(batch, texture, source, out var image, out var area, out var factor))
            batch.Draw(image, position, area, color, 0, Vector2.Zero, 1 / factor, SpriteEffects.None, 0);
        else batch.Draw(texture, position, source, color);
    }

    /// <summary>
    /// Creator pictures come first: when TryDrawPicture draws one, nothing else is drawn.
    /// </summary>
    public static void Draw(SpriteBatch batch, Texture2D texture, Vector2 position, Rectangle? source, Color color,
        float rotation, Vector2 origin, float scale, SpriteEffects effects, float depth)
    {
        if (DesktopPictures.TryDrawPicture(batch, texture, position, source, color, rotation, origin, scale, effects, depth)) return;
        if (TryRoute(batch, texture, source, out var image, out var area, out var factor))
            batch.Draw(image, position, area, color, rotation, origin * factor, scale / factor, effects, depth);
        else batch.Draw(texture, position, source, color, rotation, origin, scale, effects, depth);
    }

    public static void Draw(SpriteBatch batch, Texture2D texture, Vector2 position, Rectangle? source, Color color,
        float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float depth)
    {
        if (TryRoute(batch, texture, source, out var image, out var area, out var factor))
            batch.Draw(image, position, area, color, rotation, origin * factor, scale / factor, effects, depth);
        else batch.Draw(texture, position, source, color, rotation, origin, scale, effects, depth);
    }

    public static void Draw(SpriteBatch batch, Texture2D texture, Rectangle destination, Color color)
    {
        if (TryRoute(batch, texture, null, out var image, out var area, out _)) batch.Draw(image, destination, area, color);
        else batch.Draw(texture, destination, color);
    }

    public static void Draw(SpriteBatch batch, Texture2D texture, Rectangle destination, Rectangle? source, Color color)
    {
        if (TryRoute(batch, texture, source, out var image, out var area, out _)) batch.Draw(image, destination, area, color);
        else batch.Draw(texture, destination, source, color);
    }

    public static void Draw(SpriteBatch batch, Texture2D texture, Rectangle destination, Rectangle? source, Color color,
        float rotation, Vector2 origin, SpriteEffects effects, float depth)
    {
        if (TryRoute(batch, texture, source, out var image, out var area, out var factor))
            batch.Draw(image, destination, area, color, rotation, origin * factor, effects, depth);
        else batch.Draw(texture, destination, source, color, rotation, origin, effects, depth);
    }

    /// <summary>
    /// Writes a PNG of the current mode's routes, eight pairs to a row: the phone area, then the
    /// imported image, each fitted into a 96-pixel cell. Returns the route count; with none, nothing
    /// is written.
    /// </summary>
    public static int RenderCatalog(ContentManager content, GraphicsDevice device, string pngPath)
    {
        var list = Mode() is { } mode && routes.TryGetValue(mode, out var lookup) ? lookup.SelectMany(group => group).ToArray() : [];
        if (list.Length == 0) return 0;
        const int cell = 96;
        using var target = new RenderTarget2D(device, 16 * cell, (list.Length + 7) / 8 * cell, false, SurfaceFormat.Color, DepthFormat.None);
        using var batch = new SpriteBatch(device);
        device.SetRenderTarget(target);
        device.Clear(Color.Black);
        batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
        for (var index = 0; index < list.Length; index++)
        {
            var route = list[index];
            var phone = content.Load<Texture2D>(route.Asset);
            var area = route.Area ?? new Rectangle(0, 0, phone.Width, phone.Height);
            var fit = Math.Min(cell / (float)area.Width, cell / (float)area.Height);
            var cellRectangle = new Rectangle(index % 8 * 2 * cell, index / 8 * cell, (int)(area.Width * fit), (int)(area.Height * fit));
            batch.Draw(phone, cellRectangle, area, Color.White);
            cellRectangle.X += cell;
            if (Image(device, route.Image) is { } image)
                batch.Draw(image, cellRectangle, Scaled(new Rectangle(0, 0, area.Width, area.Height), route.Scale), Color.White);
        }
        batch.End();
        device.SetRenderTarget(null);
        using (var stream = File.Create(pngPath)) target.SaveAsPng(stream, target.Width, target.Height);
        return list.Length;
    }

    /// <summary>
    /// Game states 3, 5 and 7 are normal, viking and endless play; other states draw no imported
    /// art.
    /// </summary>
    private static string? Mode() => DesktopInput.ReadMode() switch { 3 => "normal", 5 => "viking", 7 => "endless", _ => null };

    /// <summary>
    /// Picks the first route of the texture's asset whose area holds the source area and gives its
    /// image, the source area in image pixels and the scale; otherwise counts an original draw.
    /// </summary>
    private static bool TryRoute(SpriteBatch batch, Texture2D texture, Rectangle? source, out Texture2D image, out Rectangle area, out float factor)
    {
        var phone = source ?? new Rectangle(0, 0, texture.Width, texture.Height);
        if (Mode() is { } mode && routes.TryGetValue(mode, out var lookup) && assets.TryGetValue(texture, out var asset))
        {
            foreach (var route in lookup[asset])
            {
                var bounds = route.Area ?? new Rectangle(0, 0, texture.Width, texture.Height);
                if (!bounds.Contains(phone) || Image(batch.GraphicsDevice, route.Image) is not { } replacement) continue;
                image = replacement;
                area = Scaled(new Rectangle(phone.X - bounds.X, phone.Y - bounds.Y, phone.Width, phone.Height), route.Scale);
                factor = route.Scale;
                Replacements++;
                if (used.Add(route) && used.Count == 1) UsedSample = route.Asset;
                return true;
            }
        }
        OriginalDraws++;
        (image, area, factor) = (texture, phone, 1);
        return false;
    }

    private static Rectangle Scaled(Rectangle value, float scale) => new((int)MathF.Round(value.X * scale), (int)MathF.Round(value.Y * scale),
        (int)MathF.Round(value.Width * scale), (int)MathF.Round(value.Height * scale));

    /// <summary>
    /// Images are decoded on first use and kept; one that fails to load is remembered as missing,
    /// so its routes fall back to the original art.
    /// </summary>
    private static Texture2D? Image(GraphicsDevice device, string path)
    {
        if (images.TryGetValue(path, out var cached) && cached?.IsDisposed != true) return cached;
        try
        {
            using var stream = File.OpenRead(path);
            return images[path] = Texture2D.FromStream(device, stream);
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("ART_IMAGE_UNAVAILABLE " + path + ": " + cause.Message);
            return images[path] = null;
        }
    }

    private static Route[] Read(string store, string folder)
    {
        var root = Path.Combine(store, folder);
        var pack = JsonSerializer.Deserialize<PackFile>(File.ReadAllText(Path.Combine(root, "current.json")), Json);
        return (pack?.Routes ?? throw new InvalidDataException("Art pack " + folder + " lists no routes.")).Select(route =>
            route is { Asset: { } asset, Image: { } image, Scale: > 0, Area: null or { Length: 4 } }
                ? new Route(asset, route.Area is { } area ? new Rectangle(area[0], area[1], area[2], area[3]) : null, Path.Combine(root, image), route.Scale)
                : throw new InvalidDataException("Invalid art route in " + folder + ".")).ToArray();
    }
}
