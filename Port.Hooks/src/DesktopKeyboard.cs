/*
 * Opens a platform on-screen keyboard and tracks a touch back button. Show picks a branch by
 * operating system and returns an Action that undoes what it opened, or null when there is nothing
 * to undo or nothing could be opened; the caller keeps that Action and runs it to close or restore
 * the keyboard. TouchBackButton is sampled once per touch frame with the scene size and visibility
 * and remembers which contacts began on the button. It later says whether a contact or gesture
 * belongs to the button, using the size and visibility from the last Sample.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Port.Hooks;

internal static class SystemScreenKeyboard
{
    /// <summary>
    /// Absolute framework binary paths; Carbon is also loaded by this path in ShowMacKeyboard to
    /// read its exported property-key constants.
    /// </summary>
    private const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(Carbon)]
    private static extern nint TISCreateInputSourceList(nint properties,
        [MarshalAs(UnmanagedType.I1)] bool includeAllInstalled);

    [DllImport(Carbon)]
    private static extern nint TISGetInputSourceProperty(nint source, nint key);

    [DllImport(Carbon)]
    private static extern int TISEnableInputSource(nint source);

    [DllImport(Carbon)]
    private static extern int TISDisableInputSource(nint source);

    [DllImport(Carbon)]
    private static extern int TISSelectInputSource(nint source);

    [DllImport(Carbon)]
    private static extern int TISDeselectInputSource(nint source);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(
        nint value, [Out] StringBuilder buffer, nint length, uint encoding);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFBooleanGetValue(nint value);

    [DllImport(CoreFoundation)]
    private static extern nint CFRetain(nint value);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// Only the macOS and Linux branches can return an undo Action. Windows starts osk.exe and
    /// returns null, and a start failure of the listed exception types is logged and also gives
    /// null. Other platforms fall straight through to null.
    /// </summary>
    internal static Action? Show()
    {
        try
        {
            if (OperatingSystem.IsMacOS()) return ShowMacKeyboard();
            if (OperatingSystem.IsWindows())
            {
                string keyboard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "osk.exe");
                using Process? process = Process.Start(new ProcessStartInfo(keyboard) { UseShellExecute = true });
                // The using only releases the Process handle; the keyboard keeps running and no
                // close action is offered.
                return null;
            }
            if (OperatingSystem.IsLinux())
            {
                // Tried in this order; the first one found on PATH is started and the rest are
                // ignored.
                string[] candidates = ["onboard", "wvkbd-mobintl", "matchbox-keyboard"];
                foreach (string name in candidates)
                {
                    // Only fully qualified PATH entries are probed, so relative entries such as
                    // "." and empty segments are skipped; the result is null when no entry holds a
                    // file with this name.
                    string? executable = (Environment.GetEnvironmentVariable("PATH") ?? "")
                        .Split(Path.PathSeparator)
                        .Where(Path.IsPathFullyQualified)
                        .Select(directory => Path.Combine(directory, name))
                        .FirstOrDefault(File.Exists);
                    if (executable is null) continue;
                    Process? process = Process.Start(
                        new ProcessStartInfo(executable) { UseShellExecute = false });
                    // The closure kills the keyboard if it is still running and always disposes
                    // the Process, logging instead of throwing when the process can no longer be
                    // queried or killed.
                    return () =>
                    {
                        if (process is null) return;
                        try { if (!process.HasExited) process.Kill(); }
                        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                        {
                            Console.Error.WriteLine($"SCREEN_KEYBOARD_CLOSE_FAILED {exception.GetType().Name}");
                        }
                        finally { process.Dispose(); }
                    };
                }
                // Reached only on Linux when no candidate was found; the method then returns null.
                Console.Error.WriteLine("SCREEN_KEYBOARD_UNAVAILABLE no installed desktop keyboard");
            }
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"SCREEN_KEYBOARD_FAILED {exception.GetType().Name}: {exception.Message}");
        }
        return null;
    }

    /// <summary>
    /// Searches all installed input sources for the system keyboard palette, enables and selects
    /// it, and returns a closure that puts back the enabled and selected states it found. Returns
    /// null if the source list cannot be created or no matching source can be enabled and selected.
    /// </summary>
    private static unsafe Action? ShowMacKeyboard()
    {
        nint library = NativeLibrary.Load(Carbon);
        // GetExport gives the address of the exported global, so ReadIntPtr dereferences it to get
        // the CFString key that the TIS property calls expect.
        nint Key(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));
        try
        {
            nint sources = TISCreateInputSourceList(nint.Zero, includeAllInstalled: true);
            if (sources == nint.Zero) return null;
            try
            {
                nint identifierKey = Key("kTISPropertyInputSourceID");
                nint enabledKey = Key("kTISPropertyInputSourceIsEnabled");
                nint selectedKey = Key("kTISPropertyInputSourceIsSelected");
                // The count is read again on each pass; the loop stops at the first matching
                // source that can be selected.
                for (nint index = 0; index < CFArrayGetCount(sources); index++)
                {
                    nint source = CFArrayGetValueAtIndex(sources, index);
                    // An identifier too long for the 256-byte buffer makes CFStringGetCString
                    // fail, and that source is skipped.
                    StringBuilder identifierBuffer = new(256);
                    bool readable = CFStringGetCString(TISGetInputSourceProperty(source, identifierKey),
                        identifierBuffer, 256, 0x08000100);
                    if (!readable) continue;
                    string identifier = identifierBuffer.ToString();
                    // Only these two identifiers are treated as the on-screen keyboard palette.
                    if (identifier is not ("com.apple.inputmethod.AssistiveControl" or
                        "com.apple.KeyboardViewer")) continue;
                    // Both states are captured before any change so the closure can restore
                    // exactly what was there.
                    bool enabled = CFBooleanGetValue(TISGetInputSourceProperty(source, enabledKey));
                    bool selected = CFBooleanGetValue(TISGetInputSourceProperty(source, selectedKey));
                    // A disabled source that cannot be enabled is skipped with nothing changed.
                    if (!enabled && TISEnableInputSource(source) != 0) continue;
                    if (TISSelectInputSource(source) != 0)
                    {
                        // Undoes the enable above so a failed selection leaves the source as it
                        // was found.
                        if (!enabled) TISDisableInputSource(source);
                        continue;
                    }
                    // The source belongs to the list released in the finally below, so it is
                    // retained to stay valid inside the closure, which releases it.
                    CFRetain(source);
                    return () =>
                    {
                        // Only states this method changed are reverted; a source that was already
                        // selected or enabled stays that way.
                        if (!selected) TISDeselectInputSource(source);
                        if (!enabled) TISDisableInputSource(source);
                        CFRelease(source);
                    };
                }
                Console.Error.WriteLine("SCREEN_KEYBOARD_UNAVAILABLE no system keyboard palette");
                return null;
            }
            finally { CFRelease(sources); }
        }
        finally { NativeLibrary.Free(library); }
    }
}

/// <summary>
/// Tracks touch contacts on a circular back button centred on the left edge, nine tenths of the way
/// down the scene. Sample must run each frame before Consumes is asked, because consumed is rebuilt
/// on every Sample.
/// </summary>
public sealed class TouchBackButton
{
    public const float ArrowScale = 2.5f;
    /// <summary>
    /// held: IDs that pressed inside the visible button and are still present; consumed: held IDs
    /// seen in the latest sample; present: the IDs in the latest sample.
    /// </summary>
    private readonly HashSet<int> held = [];
    private readonly HashSet<int> consumed = [];
    private readonly HashSet<int> present = [];
    /// <summary>
    /// Set by any press on the button; it blocks all gestures until a sample has no held contacts
    /// and a new press off the button.
    /// </summary>
    private bool suppressGestures;
    private Microsoft.Xna.Framework.Vector2 sceneSize;
    private bool visible;

    /// <summary>
    /// Grows with scene width but never goes below 72: width 1280 gives 0.075 × 1280 + 20 = 116,
    /// while width 400 gives 50, which is raised to 72.
    /// </summary>
    public static float TouchRadius(Microsoft.Xna.Framework.Vector2 size) =>
        MathF.Max(72f, (size.X * 0.075f) + 20f);

    public static bool HitTest(Microsoft.Xna.Framework.Vector2 position, Microsoft.Xna.Framework.Vector2 size)
    {
        // Points outside the scene never hit, which cuts away the half of the circle left of x = 0
        // and any part below the bottom edge.
        if (position.X < 0 || position.X >= size.X || position.Y < 0 || position.Y >= size.Y) return false;
        // For a 720-high scene the centre is (0, 648), so a touch at (80, 648) lies inside a
        // radius of 116.
        var origin = new Microsoft.Xna.Framework.Vector2(0f, size.Y * 0.9f);
        float radius = TouchRadius(size);
        return Microsoft.Xna.Framework.Vector2.DistanceSquared(position, origin) <= radius * radius;
    }

    /// <summary>
    /// Until the next Sample, gesture Consumes sees no suppression and visible false, so it returns
    /// false.
    /// </summary>
    public void Reset()
    {
        held.Clear();
        consumed.Clear();
        present.Clear();
        suppressGestures = false;
        visible = false;
        sceneSize = Microsoft.Xna.Framework.Vector2.Zero;
    }

    /// <summary>
    /// Returns true only in the sample where a contact first presses the button; a contact that is
    /// already held does not activate again.
    /// </summary>
    public bool Sample(
        Microsoft.Xna.Framework.Input.Touch.TouchCollection touches, Microsoft.Xna.Framework.Vector2 size,
        bool visible)
    {
        sceneSize = size;
        this.visible = visible;
        consumed.Clear();
        bool activated = false;
        bool outsideTouch = false;
        present.Clear();
        foreach (Microsoft.Xna.Framework.Input.Touch.TouchLocation touch in touches)
        {
            _ = present.Add(touch.Id);
            if (touch.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed)
            {
                // Presses while the button is hidden count as outside presses.
                if (visible && HitTest(touch.Position, size))
                {
                    // HashSet.Add returns false for an ID already held, so a repeated Pressed
                    // state for one contact activates only once.
                    activated |= held.Add(touch.Id);
                    suppressGestures = true;
                }
                else outsideTouch = true;
            }
            // A contact that pressed the button stays consumed in every later sample it appears
            // in, wherever it moves.
            if (held.Contains(touch.Id)) _ = consumed.Add(touch.Id);
        }
        // Drops held IDs that are absent from this sample; this runs after consumed is filled, so
        // a contact is still consumed in its last appearance.
        held.IntersectWith(present);
        // Suppression lifts only when nothing is held and a new press landed off the button in
        // this same sample.
        if (held.Count == 0 && outsideTouch) suppressGestures = false;
        return activated;
    }

    public bool Consumes(int contactId) => consumed.Contains(contactId);

    /// <summary>
    /// Uses the size and visibility from the last Sample, so gesture positions are tested against
    /// that scene.
    /// </summary>
    public bool Consumes(Microsoft.Xna.Framework.Input.Touch.GestureSample gesture) =>
        suppressGestures || (visible && HitTest(gesture.Position, sceneSize));
}
