/*
 * Stateless helpers for menu input: pointer hit tests, a direction from keyboard, D-pad or stick,
 * scroll and carousel arithmetic, and picking the next selected item from item positions. Callers
 * pass in the current values each frame and keep the results.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Port.Hooks;

public static class MenuNavigation
{
    /// <summary>
    /// Comparisons are strict, so a pointer exactly on an edge misses.
    /// </summary>
    public static bool HitTest(Vector2 pointer, Vector2 center, float halfWidth, float halfHeight) =>
        pointer.X > center.X - halfWidth && pointer.X < center.X + halfWidth &&
        pointer.Y > center.Y - halfHeight && pointer.Y < center.Y + halfHeight;

    public static Vector2 Direction(KeyboardState keyboard, GamePadState pad)
    {
        // Each axis is positive minus negative, so holding both opposing keys gives 0.
        int horizontal = (pad.DPad.Right == ButtonState.Pressed || keyboard.IsKeyDown(Keys.Right) ||
            keyboard.IsKeyDown(Keys.D) ? 1 : 0) - (pad.DPad.Left == ButtonState.Pressed ||
            keyboard.IsKeyDown(Keys.Left) || keyboard.IsKeyDown(Keys.A) ? 1 : 0);
        int vertical = (pad.DPad.Down == ButtonState.Pressed || keyboard.IsKeyDown(Keys.Down) ||
            keyboard.IsKeyDown(Keys.S) ? 1 : 0) - (pad.DPad.Up == ButtonState.Pressed ||
            keyboard.IsKeyDown(Keys.Up) || keyboard.IsKeyDown(Keys.W) ? 1 : 0);
        // The left stick is read only when no digital input is held; its Y is negated so that
        // stick up gives -1, the same as the Up keys.
        if (horizontal == 0 && vertical == 0)
        {
            horizontal = pad.ThumbSticks.Left.X > 0.5f ? 1 : pad.ThumbSticks.Left.X < -0.5f ? -1 : 0;
            vertical = pad.ThumbSticks.Left.Y > 0.5f ? -1 : pad.ThumbSticks.Left.Y < -0.5f ? 1 : 0;
        }
        return new(horizontal, vertical);
    }

    public static int CarouselNext(float time, int direction, int lastOption = 6)
    {
        // Rounds time to the nearest option, steps by the sign of direction and clamps: time 2.4
        // with direction 5 gives 3, and time 6.2 with direction 1 gives 7, clamped to 6.
        return Math.Clamp((int)MathF.Floor(time + 0.5f) + Math.Sign(direction), 0, lastOption);
    }

    public static float AchievementScroll(
        float current, float maximum, int wheelDelta, float rightStickY, float frameTime)
    {
        // Stick values within 0.2 of zero are ignored, and frame time is capped at 0.05 s, so the
        // stick moves at most 37.5 units in one frame. A wheel delta of 120 scrolls 72 units
        // toward 0.
        float stick = MathF.Abs(rightStickY) < 0.2f ? 0f : rightStickY;
        float delta = -wheelDelta * 0.6f - stick * 750f * Math.Clamp(frameTime, 0f, 0.05f);
        return Math.Clamp(current + delta, 0f, maximum);
    }

    public static float LeaderboardScroll(
        float current, float maximum, int wheelDelta, int verticalStep, float rightStickY, float frameTime)
    {
        float stick = MathF.Abs(rightStickY) < 0.2f ? 0f : rightStickY;
        float delta = -wheelDelta * 0.6f + verticalStep * 36f - stick * 750f * Math.Clamp(frameTime, 0f, 0.05f);
        // A negative maximum is treated as 0, which pins the scroll at 0.
        return Math.Clamp(current + delta, 0f, Math.Max(0f, maximum));
    }

    /// <summary>
    /// Cubic ease-out: progress 0.5 leaves 0.125 of the distance, giving start + 0.875 × (target −
    /// start).
    /// </summary>
    public static float CarouselSwipePosition(float start, float target, float progress)
    {
        float remaining = 1f - Math.Clamp(progress, 0f, 1f);
        return start + (target - start) * (1f - remaining * remaining * remaining);
    }

    /// <summary>
    /// Returns -1 with no items and 0 for an out-of-range selection. Horizontal input wins over
    /// vertical and steps through items in reading order, top to bottom then left to right,
    /// wrapping at both ends.
    /// </summary>
    public static int Next(IReadOnlyList<Vector2> positions, int selected, int horizontal, int vertical)
    {
        if (positions.Count == 0) return -1;
        if (selected < 0 || selected >= positions.Count) return 0;
        if (horizontal == 0 && vertical == 0) return selected;
        if (horizontal != 0)
        {
            int[] ordered = Enumerable.Range(0, positions.Count)
                .OrderBy(index => positions[index].Y).ThenBy(index => positions[index].X).ToArray();
            int position = Array.IndexOf(ordered, selected);
            return ordered[(position + (horizontal > 0 ? 1 : ordered.Length - 1)) % ordered.Length];
        }
        // Vertical input picks the nearest item more than 1 unit away in the pressed direction,
        // breaking ties by the smallest horizontal offset.
        Vector2 origin = positions[selected];
        int best = -1;
        float bestVertical = float.PositiveInfinity;
        float bestHorizontal = float.PositiveInfinity;
        for (int index = 0; index < positions.Count; index++)
        {
            if (index == selected) continue;
            Vector2 delta = positions[index] - origin;
            float directedDistance = delta.Y * vertical;
            float horizontalDistance = MathF.Abs(delta.X);
            if (directedDistance <= 1 || directedDistance > bestVertical ||
                directedDistance == bestVertical && horizontalDistance >= bestHorizontal) continue;
            bestVertical = directedDistance;
            bestHorizontal = horizontalDistance;
            best = index;
        }
        if (best >= 0) return best;
        // With no item that way, the search wraps: down picks the smallest Y and up the largest,
        // again preferring the nearest X; this pass can return selected itself.
        bestVertical = float.PositiveInfinity;
        bestHorizontal = float.PositiveInfinity;
        for (int index = 0; index < positions.Count; index++)
        {
            Vector2 position = positions[index];
            float directedDistance = position.Y * vertical;
            float horizontalDistance = MathF.Abs(position.X - origin.X);
            if (directedDistance > bestVertical ||
                directedDistance == bestVertical && horizontalDistance >= bestHorizontal) continue;
            bestVertical = directedDistance;
            bestHorizontal = horizontalDistance;
            best = index;
        }
        return best;
    }
}
