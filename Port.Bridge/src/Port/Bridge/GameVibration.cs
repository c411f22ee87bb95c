/*
 * Routes phone vibration requests to SDL gamepad rumble, falling back to an optional device
 * output. Configure must run first: it binds the game and an enabled check and adds a component
 * that stops rumble on every frame where the game is inactive or vibration is off. It also stops
 * rumble on deactivation, exit and dispose. Start checks the request, then VibrationRouter stops
 * the current output and tries gamepads before DeviceOutput, remembering whichever accepted so
 * Stop reaches it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using SDL3;

namespace Port.Bridge;

public static class GameVibration
{
    private static Game? game;
    private static Func<bool>? enabled;
    private static bool absenceReported;
    private static readonly VibrationRouter Router = new(new ControllerVibration());

    public static IVibrationOutput? DeviceOutput { get; set; }

    public static void Configure(Game runningGame, Func<bool> vibrationEnabled)
    {
        Stop();
        game = runningGame;
        enabled = vibrationEnabled;
        runningGame.Components.Add(new Monitor(runningGame));
        runningGame.Deactivated += StopForEvent;
        runningGame.Exiting += StopForEvent;
        runningGame.Disposed += StopForEvent;
    }

    internal static void Start(TimeSpan duration)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(duration, TimeSpan.Zero);
        // A zero duration means stop; negative durations throw on the line above.
        if (duration == TimeSpan.Zero) { Stop(); return; }
        // Before Configure, requests are dropped with a one-time trace rather than an exception.
        if (game is null) { ReportUnavailable(); return; }
        if (!game.IsActive || enabled?.Invoke() != true) { Stop(); return; }
        if (!Router.Start(duration, DeviceOutput)) ReportUnavailable();
    }

    public static void Stop() => Router.Stop();

    private static void StopForEvent(object? sender, EventArgs args) => Stop();

    private static void ReportUnavailable()
    {
        // The absence message is traced at most once per process, because the flag is static and
        // never reset.
        if (absenceReported) return;
        absenceReported = true;
        Trace.TraceInformation("VibrateController.Start(TimeSpan): no supported vibration output is available.");
    }

    private sealed class Monitor(Game runningGame) : GameComponent(runningGame)
    {
        public override void Update(GameTime gameTime)
        {
            if (!Game.IsActive || enabled?.Invoke() != true) Stop();
        }
    }
}

internal sealed class VibrationRouter(IVibrationOutput controller)
{
    private IVibrationOutput? active;

    internal bool Start(TimeSpan duration, IVibrationOutput? device)
    {
        Stop();
        if (TryStart(controller, duration)) { active = controller; return true; }
        if (device is not null && TryStart(device, duration)) { active = device; return true; }
        return false;
    }

    internal void Stop()
    {
        // The active output is cleared before its Stop runs, so a throwing Stop still leaves the
        // router idle.
        var output = active;
        active = null;
        try { output?.Stop(); }
        catch (Exception exception) { Trace.TraceWarning("Vibration stop failed: " + exception.Message); }
    }

    private static bool TryStart(IVibrationOutput output, TimeSpan duration)
    {
        try { return output.TryStart(duration); }
        catch (Exception exception)
        {
            Trace.TraceWarning("Vibration unavailable: " + exception.Message);
            // A start that throws is also stopped, since some pads may already be rumbling when
            // the exception occurs.
            try { output.Stop(); }
            catch (Exception cleanup) { Trace.TraceWarning("Vibration cleanup failed: " + cleanup.Message); }
            return false;
        }
    }
}

internal sealed class ControllerVibration : IVibrationOutput
{
    private readonly HashSet<uint> active = [];

    public bool TryStart(TimeSpan duration)
    {
        // Rounds up to whole milliseconds with a minimum of 1, so 0.2 ms becomes 1 ms and 16.4 ms
        // becomes 17 ms; longer values clamp to the uint range.
        var milliseconds = (uint)Math.Clamp(Math.Ceiling(duration.TotalMilliseconds), 1, uint.MaxValue);
        var gamepads = SDL.SDL_GetGamepads(out var count);
        try
        {
            for (int i = 0; i < count; i++)
            {
                // SDL returns an array of 32-bit joystick IDs, read here by byte offset; the
                // finally frees it even if a rumble call fails.
                var instance = unchecked((uint)Marshal.ReadInt32(gamepads, i * sizeof(uint)));
                var pointer = SDL.SDL_GetGamepadFromID(instance);
                // Only pads that accept the rumble are remembered, so Stop touches just those; the
                // router's Stop beforehand has already cleared earlier entries.
                if (pointer != IntPtr.Zero && SDL.SDL_RumbleGamepad(pointer, 0xa666, 0xa666, milliseconds))
                    active.Add(instance);
            }
        }
        finally { SDL.SDL_free(gamepads); }
        return active.Count > 0;
    }

    public void Stop()
    {
        foreach (var instance in active)
        {
            var pointer = SDL.SDL_GetGamepadFromID(instance);
            // Zero intensity and zero duration end the rumble; pads disconnected since start
            // resolve to zero and are skipped.
            if (pointer != IntPtr.Zero) SDL.SDL_RumbleGamepad(pointer, 0, 0, 0);
        }
        active.Clear();
    }
}
