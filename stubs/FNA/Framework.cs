// Stand-in for the FNA engine (assembly FNA): only the types and members this project calls.
// Value types compute for real (Matrix hands its math on to System.Numerics); Game keeps its
// components, services and content manager, and Run() is a plain loop with no window. Graphics
// (Graphics.cs) draw nothing, input and media (Input.cs) return empty states and play nothing,
// SDL3 calls (SDL3.cs) go to the real SDL3 library from ppy.SDL3-CS, and LzxDecoder hands its work
// on to the LZX decoder inside MonoGame.Framework.DesktopGL.
extern alias MonoGame;

using System.Reflection;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

#pragma warning disable CS0067 // no window, so its events never fire

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex { One, Two, Three, Four }

    public enum DisplayOrientation { LandscapeLeft, LandscapeRight, Portrait }

    public interface IGameComponent
    {
        void Initialize();
    }

    public interface IGraphicsDeviceManager;

    public sealed class GameComponentCollection : System.Collections.ObjectModel.Collection<IGameComponent>;

    public sealed class GameServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = [];

        internal void AddService(Type type, object provider) => services[type] = provider;

        public object? GetService(Type serviceType) => services.GetValueOrDefault(serviceType);
    }

    public class GameTime;

    public class Game : IDisposable
    {
        private bool exitRequested;
        internal GraphicsDeviceManager? graphics;

        public Game()
        {
            Window = new GameWindow(this);
            Content = new ContentManager(Services);
        }

        public GameComponentCollection Components { get; } = [];
        public GameServiceContainer Services { get; } = new();
        public ContentManager Content { get; set; }
        public GameWindow Window { get; }
        public GraphicsDevice GraphicsDevice => graphics?.GraphicsDevice!;
        /// <summary>True while Run's loop runs: there is no window to lose focus.</summary>
        public bool IsActive { get; private set; }
        public bool IsMouseVisible { get; set; }

        public event EventHandler<EventArgs>? Deactivated;
        public event EventHandler<EventArgs>? Disposed;
        public event EventHandler<EventArgs>? Exiting;

        public void Exit() => exitRequested = true;

        /// <summary>
        /// Initializes, then updates and draws once per pass until Exit() is called.
        /// </summary>
        public void Run()
        {
            exitRequested = false;
            Initialize();
            IsActive = true;
            var time = new GameTime();
            while (!exitRequested)
            {
                Update(time);
                Draw(time);
            }
            IsActive = false;
            Deactivated?.Invoke(this, EventArgs.Empty);
            Exiting?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void Initialize()
        {
            foreach (var component in Components.ToArray()) component.Initialize();
        }

        protected virtual void Update(GameTime gameTime)
        {
            foreach (var component in Components.OfType<GameComponent>().ToArray()) component.Update(gameTime);
        }

        protected virtual void Draw(GameTime gameTime)
        {
            foreach (var component in Components.OfType<DrawableGameComponent>().ToArray()) component.Draw(gameTime);
        }

        public void Dispose()
        {
            Content.Dispose();
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class GameComponent : IGameComponent
    {
        public GameComponent(Game game) => Game = game;

        public Game Game { get; }

        public virtual void Initialize() { }

        public virtual void Update(GameTime gameTime) { }
    }

    public class DrawableGameComponent : GameComponent
    {
        public DrawableGameComponent(Game game) : base(game) { }

        public GraphicsDevice GraphicsDevice => Game.GraphicsDevice;

        public override void Initialize() => base.Initialize();

        public virtual void Draw(GameTime gameTime) { }
    }

    /// <summary>
    /// No window is created: the handle is zero and the client area is the back buffer.
    /// </summary>
    public class GameWindow
    {
        private readonly Game game;

        internal GameWindow(Game game) => this.game = game;

        public Rectangle ClientBounds => game.GraphicsDevice?.PresentationParameters is { } output
            ? new Rectangle(0, 0, output.BackBufferWidth, output.BackBufferHeight) : default;
        public DisplayOrientation CurrentOrientation => game.GraphicsDevice?.PresentationParameters.DisplayOrientation ?? DisplayOrientation.LandscapeLeft;
        public IntPtr Handle => IntPtr.Zero;
        public bool IsBorderlessEXT { get; set; }
        public bool AllowUserResizing { get; set; }

        public event EventHandler<EventArgs>? ClientSizeChanged;
        public event EventHandler<EventArgs>? OrientationChanged;
    }

    public sealed class GraphicsDeviceInformation
    {
        internal GraphicsDeviceInformation(PresentationParameters presentationParameters) => PresentationParameters = presentationParameters;

        public PresentationParameters PresentationParameters { get; }
    }

    public sealed class PreparingDeviceSettingsEventArgs : EventArgs
    {
        internal PreparingDeviceSettingsEventArgs(GraphicsDeviceInformation information) => GraphicsDeviceInformation = information;

        public GraphicsDeviceInformation GraphicsDeviceInformation { get; }
    }

    /// <summary>
    /// Registers itself as the game's graphics service and holds a device that draws nothing.
    /// </summary>
    public class GraphicsDeviceManager : IGraphicsDeviceManager
    {
        internal const int DefaultBackBufferWidth = 800;
        internal const int DefaultBackBufferHeight = 480;

        public GraphicsDeviceManager(Game game)
        {
            GraphicsDevice = new GraphicsDevice(new PresentationParameters
            {
                BackBufferWidth = DefaultBackBufferWidth,
                BackBufferHeight = DefaultBackBufferHeight,
            });
            game.graphics = this;
            game.Services.AddService(typeof(IGraphicsDeviceManager), this);
        }

        public GraphicsDevice GraphicsDevice { get; }
        public bool IsFullScreen { get; set; }
        public int PreferredBackBufferWidth { get; set; } = DefaultBackBufferWidth;
        public int PreferredBackBufferHeight { get; set; } = DefaultBackBufferHeight;
        public bool SynchronizeWithVerticalRetrace { get; set; } = true;

        public event EventHandler<PreparingDeviceSettingsEventArgs>? PreparingDeviceSettings;

        /// <summary>
        /// Handlers may change the settings before the device is reset with them.
        /// </summary>
        public void ApplyChanges()
        {
            var output = GraphicsDevice.PresentationParameters.Clone();
            output.BackBufferWidth = PreferredBackBufferWidth;
            output.BackBufferHeight = PreferredBackBufferHeight;
            output.IsFullScreen = IsFullScreen;
            PreparingDeviceSettings?.Invoke(this, new(new GraphicsDeviceInformation(output)));
            GraphicsDevice.Reset(output);
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y) { X = x; Y = y; }
        public Vector2(float value) : this(value, value) { }

        public static Vector2 Zero => default;

        public readonly float LengthSquared() => X * X + Y * Y;

        public static float DistanceSquared(Vector2 value1, Vector2 value2) => (value1 - value2).LengthSquared();
        public static float Distance(Vector2 value1, Vector2 value2) => MathF.Sqrt(DistanceSquared(value1, value2));
        public static Vector2 Normalize(Vector2 value) => value / MathF.Sqrt(value.LengthSquared());
        public static Vector2 Clamp(Vector2 value1, Vector2 min, Vector2 max) =>
            new(Math.Min(Math.Max(value1.X, min.X), max.X), Math.Min(Math.Max(value1.Y, min.Y), max.Y));

        public static Vector2 operator +(Vector2 value1, Vector2 value2) => new(value1.X + value2.X, value1.Y + value2.Y);
        public static Vector2 operator -(Vector2 value1, Vector2 value2) => new(value1.X - value2.X, value1.Y - value2.Y);
        public static Vector2 operator *(Vector2 value1, Vector2 value2) => new(value1.X * value2.X, value1.Y * value2.Y);
        public static Vector2 operator *(Vector2 value, float scaleFactor) => new(value.X * scaleFactor, value.Y * scaleFactor);
        public static Vector2 operator /(Vector2 value, float divider) => new(value.X / divider, value.Y / divider);
        public static bool operator ==(Vector2 value1, Vector2 value2) => value1.X == value2.X && value1.Y == value2.Y;
        public static bool operator !=(Vector2 value1, Vector2 value2) => !(value1 == value2);

        public override readonly bool Equals(object? obj) => obj is Vector2 other && this == other;
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    }

    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static Vector4 Zero => default;
    }

    public struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y) { X = x; Y = y; }
    }

    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }

        public readonly bool Contains(Point value) => X <= value.X && value.X < X + Width && Y <= value.Y && value.Y < Y + Height;
        public readonly bool Contains(Rectangle value) => X <= value.X && value.X + value.Width <= X + Width && Y <= value.Y && value.Y + value.Height <= Y + Height;
    }

    /// <summary>
    /// Four bytes in R, G, B, A order, as texture data holds them.
    /// </summary>
    public struct Color
    {
        private uint packedValue;

        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int alpha) =>
            packedValue = (uint)Math.Clamp(r, 0, 255) | (uint)Math.Clamp(g, 0, 255) << 8 |
                          (uint)Math.Clamp(b, 0, 255) << 16 | (uint)Math.Clamp(alpha, 0, 255) << 24;
        public Color(float r, float g, float b, float alpha)
            : this((int)MathF.Round(r * 255), (int)MathF.Round(g * 255), (int)MathF.Round(b * 255), (int)MathF.Round(alpha * 255)) { }

        public readonly byte R => (byte)packedValue;
        public readonly byte G => (byte)(packedValue >> 8);
        public readonly byte B => (byte)(packedValue >> 16);
        public byte A
        {
            readonly get => (byte)(packedValue >> 24);
            set => packedValue = (packedValue & 0x00ffffffu) | (uint)value << 24;
        }

        public static Color White => new(255, 255, 255);
        public static Color Black => new(0, 0, 0);
        public static Color Gold => new(255, 215, 0);
        public static Color LightGray => new(211, 211, 211);

        public static Color operator *(Color value, float scale) =>
            new((int)(value.R * scale), (int)(value.G * scale), (int)(value.B * scale), (int)(value.A * scale));
    }

    /// <summary>
    /// Row-vector matrix, as System.Numerics.Matrix4x4 (which does the math).
    /// </summary>
    public struct Matrix
    {
        private System.Numerics.Matrix4x4 value;

        private Matrix(System.Numerics.Matrix4x4 value) => this.value = value;

        public static Matrix Identity => new(System.Numerics.Matrix4x4.Identity);

        public static Matrix CreateScale(float xScale, float yScale, float zScale) => new(System.Numerics.Matrix4x4.CreateScale(xScale, yScale, zScale));
        public static Matrix CreateTranslation(float xPosition, float yPosition, float zPosition) => new(System.Numerics.Matrix4x4.CreateTranslation(xPosition, yPosition, zPosition));

        public static Matrix operator *(Matrix matrix1, Matrix matrix2) => new(matrix1.value * matrix2.value);
    }
}

namespace Microsoft.Xna.Framework.Content
{
    public class ContentLoadException : Exception
    {
        public ContentLoadException(string message) : base(message) { }
    }

    /// <summary>
    /// Finds assets as in the engine (RootDirectory/name.xnb through OpenStream) but reads no XNB
    /// content: the stand-in has no content readers.
    /// </summary>
    public class ContentManager : IDisposable
    {
        public ContentManager(IServiceProvider serviceProvider) : this(serviceProvider, "") { }

        public ContentManager(IServiceProvider serviceProvider, string rootDirectory) => RootDirectory = rootDirectory;

        public string RootDirectory { get; set; }

        public virtual T Load<T>(string assetName)
        {
            using var stream = OpenStream(assetName);
            throw new ContentLoadException("The engine stand-in reads no XNB content: " + assetName);
        }

        protected virtual Stream OpenStream(string assetName)
        {
            try { return File.OpenRead(Path.Combine(RootDirectory, assetName + ".xnb")); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            { throw new ContentLoadException("Asset not found: " + assetName); }
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Hands the work on to the (internal) LZX decoder of MonoGame.Framework, same type name.
    /// </summary>
    public class LzxDecoder
    {
        private static readonly Type DecoderType = typeof(MonoGame::Microsoft.Xna.Framework.Game).Assembly
            .GetType("Microsoft.Xna.Framework.Content.LzxDecoder", true)!;
        private readonly object decoder;

        public LzxDecoder(int window) =>
            decoder = Activator.CreateInstance(DecoderType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [window], null)!;

        public int Decompress(Stream inData, int inLen, Stream outData, int outLen) =>
            (int)DecoderType.GetMethod("Decompress")!.Invoke(decoder, BindingFlags.DoNotWrapExceptions, null, [inData, inLen, outData, outLen], null)!;
    }
}
