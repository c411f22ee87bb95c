// Stand-in for FNA's input and media (assembly FNA): no device is read, so every state is empty
// (no key, button or touch down, no pad connected, no gesture), and no song ever plays.

#pragma warning disable CS0067 // no window, so no text input arrives

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Keys lists only a few of FNA's keys, and their numbers are not FNA's, where each letter key
    /// equals its ASCII code (A is 65), so a cast to int gives other values here.
    /// </summary>
    public enum Keys { A, D, P, Q, S, W, Back, Enter, Escape, Left, Right, Up, Down, LeftControl, RightControl }

    /// <summary>
    /// Only these buttons exist, and their bit values are not FNA's (there A is 0x1000), so flags
    /// built from raw numbers do not match.
    /// </summary>
    [Flags]
    public enum Buttons { A = 1, B = 2, X = 4, Y = 8, Back = 16, Start = 32, LeftShoulder = 64, RightShoulder = 128 }

    public enum ButtonState { Released, Pressed }

    public readonly struct KeyboardState
    {
        public Keys[] GetPressedKeys() => [];

        public bool IsKeyDown(Keys key) => false;
    }

    public static class Keyboard
    {
        public static KeyboardState GetState() => default;
    }

    public readonly struct MouseState
    {
        public int X { get; }
        public int Y { get; }
        public int ScrollWheelValue { get; }
        public ButtonState LeftButton { get; }
        public ButtonState MiddleButton { get; }
        public ButtonState RightButton { get; }
    }

    public static class Mouse
    {
        public static MouseState GetState() => default;
    }

    public readonly struct GamePadButtons
    {
        private readonly Buttons buttons;

        internal GamePadButtons(Buttons buttons) => this.buttons = buttons;

        public ButtonState A => State(Buttons.A);
        public ButtonState B => State(Buttons.B);
        public ButtonState X => State(Buttons.X);
        public ButtonState Y => State(Buttons.Y);
        public ButtonState Back => State(Buttons.Back);
        public ButtonState Start => State(Buttons.Start);
        public ButtonState LeftShoulder => State(Buttons.LeftShoulder);
        public ButtonState RightShoulder => State(Buttons.RightShoulder);

        internal bool IsDown(Buttons button) => (buttons & button) == button;

        private ButtonState State(Buttons button) => IsDown(button) ? ButtonState.Pressed : ButtonState.Released;
    }

    /// <summary>
    /// Buttons has no D-pad members here, so the D-pad is never pressed.
    /// </summary>
    public readonly struct GamePadDPad
    {
        public ButtonState Up { get; }
        public ButtonState Down { get; }
        public ButtonState Left { get; }
        public ButtonState Right { get; }
    }

    public readonly struct GamePadThumbSticks
    {
        internal GamePadThumbSticks(Vector2 left, Vector2 right) { Left = left; Right = right; }

        public Vector2 Left { get; }
        public Vector2 Right { get; }
    }

    public readonly struct GamePadTriggers
    {
        internal GamePadTriggers(float left, float right) { Left = left; Right = right; }

        public float Left { get; }
        public float Right { get; }
    }

    /// <summary>
    /// A constructed state describes a connected pad; the default one no pad at all.
    /// </summary>
    public readonly struct GamePadState
    {
        public GamePadState(Vector2 leftThumbStick, Vector2 rightThumbStick, float leftTrigger, float rightTrigger, params Buttons[] buttons)
        {
            ThumbSticks = new(leftThumbStick, rightThumbStick);
            Triggers = new(leftTrigger, rightTrigger);
            Buttons = new(buttons.Aggregate((Buttons)0, (all, button) => all | button));
            IsConnected = true;
        }

        public bool IsConnected { get; }
        public GamePadButtons Buttons { get; }
        public GamePadDPad DPad { get; }
        public GamePadThumbSticks ThumbSticks { get; }
        public GamePadTriggers Triggers { get; }

        public bool IsButtonDown(Buttons button) => Buttons.IsDown(button);
    }

    public static class GamePad
    {
        public static GamePadState GetState(PlayerIndex playerIndex) => default;
    }

    /// <summary>
    /// There is no window to take text input from.
    /// </summary>
    public static class TextInputEXT
    {
        public static event Action<char>? TextInput;

        public static IntPtr WindowHandle { get; set; }

        public static bool IsTextInputActive() => false;

        public static void StopTextInput() { }

        public static void SetInputRectangle(Rectangle rectangle) { }

        // Where typed characters arrive; the menu probe types through it by reflection.
        private static void OnTextInput(char c) => TextInput?.Invoke(c);
    }
}

namespace Microsoft.Xna.Framework.Input.Touch
{
    public enum TouchLocationState { Invalid, Moved, Pressed, Released }

    public enum GestureType { Tap }

    public readonly struct TouchLocation
    {
        /// <summary>
        /// The previous state and position are dropped, whereas FNA keeps them for
        /// TryGetPreviousLocation.
        /// </summary>
        public TouchLocation(int id, TouchLocationState state, Vector2 position, TouchLocationState previousState, Vector2 previousPosition)
        { Id = id; State = state; Position = position; }

        public int Id { get; }
        public TouchLocationState State { get; }
        public Vector2 Position { get; }
    }

    public readonly struct TouchCollection
    {
        private readonly TouchLocation[] touches;

        public TouchCollection(TouchLocation[] touches) => this.touches = touches;

        public int Count => touches?.Length ?? 0;

        public Enumerator GetEnumerator() => new(touches ?? []);

        public struct Enumerator
        {
            private readonly TouchLocation[] touches;
            private int index;

            internal Enumerator(TouchLocation[] touches) { this.touches = touches; index = -1; }

            public readonly TouchLocation Current => touches[index];

            public bool MoveNext() => ++index < touches.Length;
        }
    }

    public readonly struct GestureSample
    {
        /// <summary>
        /// Only the position is kept; the gesture type, timestamp, second position and deltas that
        /// FNA stores are all lost.
        /// </summary>
        public GestureSample(GestureType gestureType, TimeSpan timestamp, Vector2 position, Vector2 position2, Vector2 delta, Vector2 delta2) => Position = position;

        public Vector2 Position { get; }
    }

    public static class TouchPanel
    {
        public static int DisplayWidth { get; set; }
        public static int DisplayHeight { get; set; }
        public static bool IsGestureAvailable => false;

        public static TouchCollection GetState() => new([]);

        public static GestureSample ReadGesture() => throw new InvalidOperationException("No gesture is available.");
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState { Stopped, Playing }

    public sealed class MediaSource
    {
        private MediaSource() { }
    }

    /// <summary>
    /// Songs come only from content, which the stand-in does not read.
    /// </summary>
    public sealed class Song
    {
        private Song() { }

        public TimeSpan Duration { get; }

        public static bool operator ==(Song? song1, Song? song2) => ReferenceEquals(song1, song2);
        public static bool operator !=(Song? song1, Song? song2) => !ReferenceEquals(song1, song2);

        public override bool Equals(object? obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class MediaQueue
    {
        internal MediaQueue() { }

        public Song? ActiveSong => null;
    }

    public static class MediaPlayer
    {
        public static MediaState State => MediaState.Stopped;
        public static TimeSpan PlayPosition => TimeSpan.Zero;
        public static MediaQueue Queue { get; } = new();

        public static void Stop() { }
    }
}
