// Stand-in for FNA's SDL3 bindings (class SDL3.SDL in assembly FNA), in the signatures this project
// calls. Each call is handed on to the real SDL3 library through the ppy.SDL3-CS package (its own
// SDL.SDL3 class, reached through the SdlCs alias); the native libSDL3 loads on the first call.
extern alias SdlCs;

using System.Text;
using Native = SdlCs::SDL.SDL3;

namespace SDL3
{
    /// <summary>
    /// Each wrapper converts the plain uint, IntPtr and bool values callers pass into the typed
    /// IDs, pointers and bool results of the native binding, with the out-parameter calls copying
    /// through locals because the binding takes pointers.
    /// </summary>
    public static unsafe class SDL
    {
        public static readonly string SDL_HINT_ORIENTATIONS = Encoding.UTF8.GetString(Native.SDL_HINT_ORIENTATIONS);
        public static readonly string SDL_PROP_TEXTINPUT_MULTILINE_BOOLEAN = Encoding.UTF8.GetString(Native.SDL_PROP_TEXTINPUT_MULTILINE_BOOLEAN);
        public static readonly string SDL_PROP_TEXTINPUT_AUTOCORRECT_BOOLEAN = Encoding.UTF8.GetString(Native.SDL_PROP_TEXTINPUT_AUTOCORRECT_BOOLEAN);

        public readonly struct SDLBool
        {
            private readonly bool value;

            private SDLBool(bool value) => this.value = value;

            public static implicit operator bool(SDLBool b) => b.value;
            public static implicit operator SDLBool(bool b) => new(b);
        }

        public static void SDL_free(IntPtr mem) => Native.SDL_free(mem);

        public static string? SDL_GetHint(string name) => Native.SDL_GetHint(name);
        public static SDLBool SDL_SetHint(string name, string value) => (bool)Native.SDL_SetHint(name, value);
        public static SDLBool SDL_ResetHint(string name) => (bool)Native.SDL_ResetHint(name);

        public static uint SDL_CreateProperties() => (uint)Native.SDL_CreateProperties();
        public static void SDL_DestroyProperties(uint props) => Native.SDL_DestroyProperties((SdlCs::SDL.SDL_PropertiesID)props);
        public static SDLBool SDL_SetBooleanProperty(uint props, string name, SDLBool value) =>
            (bool)Native.SDL_SetBooleanProperty((SdlCs::SDL.SDL_PropertiesID)props, name, (bool)value);

        public static SDLBool SDL_HasKeyboard() => (bool)Native.SDL_HasKeyboard();
        public static SDLBool SDL_HasScreenKeyboardSupport() => (bool)Native.SDL_HasScreenKeyboardSupport();
        public static SDLBool SDL_StartTextInputWithProperties(IntPtr window, uint props) =>
            (bool)Native.SDL_StartTextInputWithProperties((SdlCs::SDL.SDL_Window*)window, (SdlCs::SDL.SDL_PropertiesID)props);

        public static SDLBool SDL_GetWindowSizeInPixels(IntPtr window, out int w, out int h)
        {
            int width, height;
            bool result = Native.SDL_GetWindowSizeInPixels((SdlCs::SDL.SDL_Window*)window, &width, &height);
            w = width;
            h = height;
            return result;
        }

        /// <summary>
        /// Returns an SDL-owned array of 32-bit joystick instance IDs; free it with SDL_free.
        /// </summary>
        public static IntPtr SDL_GetGamepads(out int count)
        {
            int length;
            var gamepads = (IntPtr)Native.SDL_GetGamepads(&length);
            count = length;
            return gamepads;
        }

        public static IntPtr SDL_GetGamepadFromID(uint instance_id) => (IntPtr)Native.SDL_GetGamepadFromID((SdlCs::SDL.SDL_JoystickID)instance_id);

        public static SDLBool SDL_RumbleGamepad(IntPtr gamepad, ushort low_frequency_rumble, ushort high_frequency_rumble, uint duration_ms) =>
            (bool)Native.SDL_RumbleGamepad((SdlCs::SDL.SDL_Gamepad*)gamepad, low_frequency_rumble, high_frequency_rumble, duration_ms);
    }
}
