/*
 * Stands in for phone guide and marketplace prompts with native Win32 MessageBoxW dialogs, or only
 * writes a trace. No dialog is shown off Windows, in a non-interactive session, or when the
 * AppContext switch "Port.Bridge.SuppressPhoneDialogs" is set to true. ShowChoice maps one to
 * three caller labels onto an OK, Yes/No or Yes/No/Cancel box and appends the labels to the text.
 * It returns the chosen zero-based label index, or null when nothing was chosen.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Port.Bridge;

/// <summary>
/// Native desktop dialogs standing in for phone guide and marketplace prompts.
/// </summary>
public static class DesktopPhoneFallback
{
    public static int? ShowChoice(
        string title,
        string text,
        IReadOnlyList<string> buttons,
        int focusButton)
    {
        // Only one to three labels fit a native style; null tells the caller no choice was made.
        if (buttons.Count is < 1 or > 3)
        {
            Trace.TraceWarning(
                $"Guide message box has {buttons.Count} choices; dismissing it.");
            return null;
        }

        // && binds tighter than ||, so the switch suppresses dialogs only when it is present and
        // set to true.
        if (!OperatingSystem.IsWindows() ||
            !Environment.UserInteractive ||
            AppContext.TryGetSwitch(
                "Port.Bridge.SuppressPhoneDialogs",
                out var suppressed) &&
            suppressed)
        {
            Trace.TraceInformation("Guide message box dismissed without desktop dialog.");
            return null;
        }

        var type = buttons.Count switch
        {
            1 => 0x00000000u, // MB_OK
            2 => 0x00000004u, // MB_YESNO
            _ => 0x00000003u, // MB_YESNOCANCEL
        };

        // Index 0 is already the default button. Index 1 shifted by 8 gives 0x100 (second button)
        // and index 2 gives 0x200; out-of-range values keep the first button as default.
        if (focusButton > 0 && focusButton < buttons.Count)
        {
            type |= (uint)(focusButton << 8); // MB_DEFBUTTON2 / 3
        }

        // Native buttons read only Yes/No/Cancel, so the caller's labels are listed in the text; a
        // single-button box keeps the text unchanged.
        var detail = buttons.Count switch
        {
            2 => text + "\n\nYes: " + buttons[0] + "    No: " + buttons[1],
            3 => $"{text}\n\nYes: {buttons[0]}    No: {buttons[1]}    Cancel: {buttons[2]}",
            _ => text,
        };

        const uint UserAttention = 0x00050000; // MB_TOPMOST | MB_SETFOREGROUND
        // Native result codes map back to label indexes; for example, No (7) in a two-button box
        // gives 1. A zero failure return or any unmatched code gives null.
        return MessageBoxW(nint.Zero, detail, title, type | UserAttention) switch
        {
            1 when buttons.Count == 1 => 0, // IDOK
            6 when buttons.Count >= 2 => 0, // IDYES
            7 when buttons.Count >= 2 => 1, // IDNO
            2 when buttons.Count == 3 => 2, // IDCANCEL
            _ => null,
        };
    }

    public static void MarketplaceUnavailable(string caller)
    {
        Trace.TraceWarning(
            caller +
            ": the phone marketplace is unavailable in this offline desktop build.");

        // The warning above is traced in every case; this check only decides whether a dialog is
        // shown too.
        if (!OperatingSystem.IsWindows() ||
            !Environment.UserInteractive ||
            AppContext.TryGetSwitch(
                "Port.Bridge.SuppressPhoneDialogs",
                out var suppressed) &&
            suppressed)
        {
            return;
        }

        if (MessageBoxW(
            nint.Zero,
            "The phone marketplace is unavailable in this offline desktop build.",
            "Marketplace unavailable",
            0x00000040u) == 0) // MB_ICONINFORMATION
        {
            // MessageBoxW returns 0 when the box could not be created.
            Trace.TraceError("Marketplace notice could not be displayed.");
        }
    }

    [DllImport(
        "user32.dll",
        CharSet = CharSet.Unicode,
        EntryPoint = "MessageBoxW",
        ExactSpelling = true)]
    private static extern int MessageBoxW(
        nint window,
        string text,
        string caption,
        uint type);
}
