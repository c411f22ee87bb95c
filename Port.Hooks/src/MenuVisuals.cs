/*
 * Replaces flashing menu colours and effects with steady ones when DesktopDisplay.ReduceFlashing
 * is on, keeping each colour's alpha.
 */
using Microsoft.Xna.Framework;

namespace Port.Hooks;

public static class MenuVisuals
{
    public static Color Steady(Color original) => !DesktopDisplay.ReduceFlashing ? original :
        new(0.75f, 0.75f, 0.75f, original.A / 255f);

    public static Color SteadySpawn(Color original) => !DesktopDisplay.ReduceFlashing ? original :
        new(0.8f, 0.15f, 0.15f, original.A / 255f);

    public static int FlashCharacter(int original) => !DesktopDisplay.ReduceFlashing ? original :
        -1;

    public static int SteadyMetalBeat(int original) => !DesktopDisplay.ReduceFlashing ? original
        : 0;

    /// <summary>
    /// Only the focused item changes: it is steady grey with reduced flashing, or otherwise a new
    /// random colour on every call, with each channel between 0.4 and 1.0.
    /// </summary>
    public static Color Highlight(Color original, object? item)
    {
        return !DesktopInput.IsFocusedMenuItem(item) ? original :
            DesktopDisplay.ReduceFlashing ? new Color(0.5f, 0.5f, 0.5f, original.A / 255f)
            : new Color(0.4f + (0.6f * Random.Shared.NextSingle()),
                0.4f + (0.6f * Random.Shared.NextSingle()),
                0.4f + (0.6f * Random.Shared.NextSingle()), original.A / 255f);
    }
}
