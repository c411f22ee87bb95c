namespace Port.Hooks;

using System.Text.Json;
using System;
using System.IO;

/// <summary>Restores optional assets after live source selection without rebuilding the artwork index.</summary>
public static partial class AssetChoices
{
    /// <summary>The persistent store currently used for optional artwork.</summary>
    public static string Store { get; private set; } = "";
    /// <summary>
    /// Format must be 1 and each mode null, "original" or "imported" for a loaded file to be
    /// accepted.
    /// </summary>
    private sealed record Preferences(int Format, string? Normal, string? Viking, string? Endless);
    private static Preferences preferences = new(1, null, null, null);
    private static string normalKind = "original", normalReason = "", vikingReason = "", endlessReason = "";
    private static string? normalOverride, vikingOverride, endlessOverride;
    private static bool normalAvailable, vikingAvailable, endlessAvailable, normalConfigured, vikingConfigured, endlessConfigured;
    /// <summary>True when an I MAED import is installed and available.</summary>
    public static bool NormalAvailable => normalAvailable;
    /// <summary>True when a Time Viking import is installed and available.</summary>
    public static bool VikingAvailable => vikingAvailable;
    /// <summary>True when an Endless Challenge import is installed and available.</summary>
    public static bool EndlessAvailable => endlessAvailable;
    /// <summary>True when enhanced I MAED art should be active.</summary>
    public static bool NormalImported => Wants(preferences.Normal, normalOverride, normalConfigured) && normalAvailable;
    /// <summary>True when enhanced Time Viking art should be active.</summary>
    public static bool VikingImported => Wants(preferences.Viking, vikingOverride, vikingConfigured) && vikingAvailable;
    /// <summary>True when enhanced Endless Challenge art should be active.</summary>
    public static bool EndlessImported => Wants(preferences.Endless, endlessOverride, endlessConfigured) && endlessAvailable;
    /// <summary>Visible state for the I MAED field selector.</summary>
    public static string NormalLabel => NormalImported ? "ENHANCED" : Wants(preferences.Normal, normalOverride, normalConfigured) ? "UNAVAILABLE" : "ORIGINAL";
    /// <summary>Visible state for the Time Viking field selector.</summary>
    public static string VikingLabel => VikingImported ? "ENHANCED" : Wants(preferences.Viking, vikingOverride, vikingConfigured) ? "UNAVAILABLE" : "ORIGINAL";
    /// <summary>Visible state for the Endless Challenge field selector.</summary>
    public static string EndlessLabel => EndlessImported ? "ENHANCED" : Wants(preferences.Endless, endlessOverride, endlessConfigured) ? "UNAVAILABLE" : "ORIGINAL";

    /// <summary>Loads preferences and synchronizes available sources.</summary>
    public static void Initialize(string store, string? normal, string? viking, string? endless)
    {
        // A null store falls back to an optional-art folder beside the executable; relative paths
        // resolve against the current directory.
        Store = Path.GetFullPath(store ?? Path.Combine(AppContext.BaseDirectory, "optional-art"));
        normalOverride = normal; vikingOverride = viking; endlessOverride = endless;
        // Overrides are stored before Refresh so the first Apply already honours them.
        preferences = Load(); Refresh();
    }
    /// <summary>Checks each installed import and applies the effective original or imported renderer mode.</summary>
    public static void Refresh()
    {
        normalKind = SelectNormalSource();
        // A non-original kind selected by SelectNormalSource counts as configured even when none
        // of the marker files exist.
        normalConfigured = normalKind != "original" || File.Exists(Path.Combine(Store, "normal-source.json")) || File.Exists(Path.Combine(Store, "i-maed-360", "current.json")) || File.Exists(Path.Combine(Store, "i-maed-steam", "current.json"));
        vikingConfigured = File.Exists(Path.Combine(Store, "time-viking-360", "current.json"));
        endlessConfigured = File.Exists(Path.Combine(Store, "endless-360", "current.json"));
        // Any kind other than "steam", including "original", checks the 360 folder, but the
        // original case is not checked at all below.
        var normalSource = normalKind == "steam" ? "i-maed-steam" : "i-maed-360";
        (normalAvailable, normalReason) = normalKind == "original" ? (false, "No I MAED import is installed.") : AssetDraw.CheckSource(Store, normalSource);
        (vikingAvailable, vikingReason) = AssetDraw.CheckSource(Store, "time-viking-360");
        (endlessAvailable, endlessReason) = AssetDraw.CheckSource(Store, "endless-360");
        // Apply must follow the availability checks, since the Imported properties it reads
        // combine preference with availability.
        Apply();
    }
    /// <summary>
    /// A temporary override wins whenever present; any value other than "original" counts as
    /// wanting imports. Without one, a saved "original" or "imported" decides, and a null or other
    /// saved value falls back to whether a current.json marks the mode as configured, so installing
    /// an import enables it by default.
    /// </summary>
    private static bool Wants(string? saved, string? temporary, bool configured) => temporary is { } mode ? mode != "original" : saved switch { "original" => false, "imported" => true, _ => configured };
    private static void Apply()
    {
        // The renderer receives the selected kind ("steam" or another) for the normal mode, while
        // the other two modes only ever receive "360" or "original".
        var normal = NormalImported ? normalKind : "original";
        AssetDraw.Configure(Store, normal, VikingImported ? "360" : "original", EndlessImported ? "360" : "original");
        Console.WriteLine($"ART_CHOICES normal={NormalLabel} viking={VikingLabel} endless={EndlessLabel}");
    }
    private static Preferences Load()
    {
        try
        {
            var path = Path.Combine(DesktopStorage.SaveDirectory, "assets.json");
            if (!File.Exists(path)) return new(1, null, null, null);
            var value = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path));
            // Any null, non-1 format or unknown mode value rejects the whole file rather than
            // keeping the valid fields.
            return value is not null && value.Format == 1 && Valid(value.Normal) && Valid(value.Viking) && Valid(value.Endless) ? value : throw new InvalidDataException("Asset preference format differs.");
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        { Console.Error.WriteLine("ART_PREFERENCES_UNAVAILABLE " + cause.Message); return new(1, null, null, null); }
    }
    private static bool Valid(string? value) => value is null or "original" or "imported";
    /// <summary>
    /// The --art-normal override decides first, then the kind the store's normal-source.json
    /// names, then the current.json markers, the 360 folder before the Steam one.
    /// </summary>
    private static string SelectNormalSource()
    {
        if (normalOverride is { } requested) return requested;
        try
        {
            var descriptor = Path.Combine(Store, "normal-source.json");
            if (File.Exists(descriptor))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(descriptor));
                var kind = document.RootElement.GetProperty("kind").GetString();
                if (kind == "i-maed-360") return "360";
                if (kind == "i-maed-steam") return "steam";
            }
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException)
        { Console.Error.WriteLine("ART_NORMAL_SOURCE_UNREADABLE " + cause.Message); }
        return File.Exists(Path.Combine(Store, "i-maed-360", "current.json")) ? "360" : File.Exists(Path.Combine(Store, "i-maed-steam", "current.json")) ? "steam" : "original";
    }
    /// <summary>
    /// Flips the wanted art of one group (normal, viking or endless), saves the choice and drops
    /// that group's temporary override so the saved choice takes effect. Returns the group's reason
    /// when the art it now wants is unavailable, otherwise "".
    /// </summary>
    public static string Toggle(string group)
    {
        var wanted = group switch
        {
            "normal" => !Wants(preferences.Normal, normalOverride, normalConfigured),
            "viking" => !Wants(preferences.Viking, vikingOverride, vikingConfigured),
            "endless" => !Wants(preferences.Endless, endlessOverride, endlessConfigured),
            _ => throw new ArgumentException("Unknown art group " + group + ".", nameof(group))
        };
        var choice = wanted ? "imported" : "original";
        if (group == "normal") { preferences = preferences with { Normal = choice }; normalOverride = null; }
        else if (group == "viking") { preferences = preferences with { Viking = choice }; vikingOverride = null; }
        else { preferences = preferences with { Endless = choice }; endlessOverride = null; }
        try
        {
            Directory.CreateDirectory(DesktopStorage.SaveDirectory);
            File.WriteAllText(Path.Combine(DesktopStorage.SaveDirectory, "assets.json"), JsonSerializer.Serialize(preferences) + "\n");
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
        { Console.Error.WriteLine("ART_PREFERENCES_UNSAVED " + cause.Message); }
        Refresh();
        var (available, reason) = group switch { "normal" => (normalAvailable, normalReason), "viking" => (vikingAvailable, vikingReason), _ => (endlessAvailable, endlessReason) };
        return wanted && !available ? reason : "";
    }
}
