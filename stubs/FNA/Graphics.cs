// Stand-in for FNA's graphics (assembly FNA): a device that draws nothing. Textures keep their
// size and pixels; Clear fills the bound target (or the back buffer, which then reads back as that
// colour). Image files are decoded by StbImageSharp and PNGs written by StbImageWriteSharp.
using System.Runtime.InteropServices;
using StbImageSharp;
using StbImageWriteSharp;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Beyond the header's points, textures hold RGBA bytes that SetData, GetData, FromStream and
    /// SaveAsPng move in and out, while the blend, depth and sampler states are bare named
    /// instances without FNA's settings properties.
    /// </summary>
    public enum SurfaceFormat { Color }

    public enum DepthFormat { None }

    public enum SpriteSortMode { Deferred }

    public enum SpriteEffects { None }

    public enum CullMode { None }

    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice { get; internal set; } = null!;
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// This only flags the resource as disposed; FNA also raises its Disposing event and frees
        /// the resource on the device.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }

    public sealed class BlendState : GraphicsResource
    {
        public static readonly BlendState Additive = new();
        public static readonly BlendState AlphaBlend = new();
        public static readonly BlendState NonPremultiplied = new();
        public static readonly BlendState Opaque = new();

        private BlendState() { }
    }

    public sealed class DepthStencilState : GraphicsResource
    {
        public static readonly DepthStencilState None = new();

        private DepthStencilState() { }
    }

    public sealed class SamplerState : GraphicsResource
    {
        public static readonly SamplerState LinearClamp = new();
        public static readonly SamplerState PointClamp = new();

        private SamplerState() { }
    }

    public class RasterizerState : GraphicsResource
    {
        public static readonly RasterizerState CullNone = new() { CullMode = CullMode.None };

        public CullMode CullMode { get; set; }
        public bool ScissorTestEnable { get; set; }
    }

    public class Effect : GraphicsResource;

    public sealed class DisplayMode
    {
        internal DisplayMode(int width, int height) { Width = width; Height = height; }

        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>
    /// There is no display; its mode is the default back buffer size.
    /// </summary>
    public sealed class GraphicsAdapter
    {
        public static GraphicsAdapter DefaultAdapter { get; } = new();

        private GraphicsAdapter() { }

        public DisplayMode CurrentDisplayMode =>
            new(GraphicsDeviceManager.DefaultBackBufferWidth, GraphicsDeviceManager.DefaultBackBufferHeight);
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public bool IsFullScreen { get; internal set; }
        public DisplayOrientation DisplayOrientation { get; set; } = DisplayOrientation.LandscapeLeft;

        public PresentationParameters Clone() => (PresentationParameters)MemberwiseClone();
    }

    public readonly struct RenderTargetBinding
    {
        internal RenderTargetBinding(Texture renderTarget) => RenderTarget = renderTarget;

        public Texture RenderTarget { get; }
    }

    public class GraphicsDevice
    {
        private RenderTarget2D? target;
        private Color backBuffer;

        internal GraphicsDevice(PresentationParameters presentationParameters) => PresentationParameters = presentationParameters;

        public PresentationParameters PresentationParameters { get; private set; }
        public Rectangle ScissorRectangle { get; set; }

        /// <summary>
        /// This only swaps the parameters; FNA also rebuilds the back buffer and raises the
        /// DeviceResetting and DeviceReset events.
        /// </summary>
        public void Reset(PresentationParameters presentationParameters) => PresentationParameters = presentationParameters;

        public void SetRenderTarget(RenderTarget2D? renderTarget) => target = renderTarget;

        public RenderTargetBinding[] GetRenderTargets() => target is null ? [] : [new RenderTargetBinding(target)];

        public void Clear(Color color)
        {
            if (target is null) backBuffer = color;
            else MemoryMarshal.Cast<byte, Color>(target.Pixels.AsSpan()).Fill(color);
        }

        public void GetBackBufferData<T>(T[] data) where T : struct => MemoryMarshal.Cast<T, Color>(data.AsSpan()).Fill(backBuffer);
    }

    public abstract class Texture : GraphicsResource
    {
        public SurfaceFormat Format { get; private protected init; }
    }

    /// <summary>
    /// Keeps its pixels (4 bytes each, as Color) so SetData and GetData round trip.
    /// </summary>
    public class Texture2D : Texture
    {
        internal readonly byte[] Pixels;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
            : this(graphicsDevice, width, height, false, SurfaceFormat.Color) { }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
            GraphicsDevice = graphicsDevice;
            Width = width;
            Height = height;
            Format = format;
            Pixels = new byte[width * height * 4];
        }

        public int Width { get; }
        public int Height { get; }

        public void SetData<T>(T[] data) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(data.AsSpan());
            bytes[..Math.Min(bytes.Length, Pixels.Length)].CopyTo(Pixels);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(data.AsSpan());
            Pixels.AsSpan(0, Math.Min(bytes.Length, Pixels.Length)).CopyTo(bytes);
        }

        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream)
        {
            var image = ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(graphicsDevice, image.Width, image.Height);
            image.Data.CopyTo(texture.Pixels, 0);
            return texture;
        }

        /// <summary>
        /// Scales the image to fit inside width x height (zoom: to fill it, cropping the overflow),
        /// never enlarging it; pixels are sampled nearest.
        /// </summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream, int width, int height, bool zoom)
        {
            var image = FromStream(graphicsDevice, stream);
            var scale = Math.Min(1f, zoom ? Math.Max(width / (float)image.Width, height / (float)image.Height)
                : Math.Min(width / (float)image.Width, height / (float)image.Height));
            var scaledWidth = Math.Max(1, (int)(image.Width * scale));
            var scaledHeight = Math.Max(1, (int)(image.Height * scale));
            var texture = new Texture2D(graphicsDevice, Math.Min(width, scaledWidth), Math.Min(height, scaledHeight));
            image.CopyScaled(texture, scale, scale, (scaledWidth - texture.Width) / 2, (scaledHeight - texture.Height) / 2);
            return texture;
        }

        /// <summary>
        /// Writes the texture, scaled to width x height, as a PNG.
        /// </summary>
        public void SaveAsPng(Stream stream, int width, int height)
        {
            var output = this;
            if (width != Width || height != Height)
            {
                output = new Texture2D(GraphicsDevice, width, height);
                CopyScaled(output, width / (float)Width, height / (float)Height, 0, 0);
            }
            new ImageWriter().WritePng(output.Pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        }

        private void CopyScaled(Texture2D output, float scaleX, float scaleY, int left, int top)
        {
            var source = MemoryMarshal.Cast<byte, int>(Pixels);
            var destination = MemoryMarshal.Cast<byte, int>(output.Pixels.AsSpan());
            for (var y = 0; y < output.Height; y++)
                for (var x = 0; x < output.Width; x++)
                    destination[y * output.Width + x] = source[Math.Min(Height - 1, (int)((y + top) / scaleY)) * Width +
                                                               Math.Min(Width - 1, (int)((x + left) / scaleX))];
        }
    }

    public class RenderTarget2D : Texture2D
    {
        /// <summary>
        /// The depth format is dropped and no depth buffer exists, whereas FNA creates one and
        /// reports it as DepthStencilFormat.
        /// </summary>
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat)
            : base(graphicsDevice, width, height, mipMap, preferredFormat) { }
    }

    /// <summary>
    /// Holds no glyphs: fonts come only from content, which the stand-in does not read.
    /// </summary>
    public class SpriteFont
    {
        private SpriteFont() { }

        /// <summary>
        /// The size is always zero here, whereas FNA returns the size the text would take in the
        /// font.
        /// </summary>
        public Vector2 MeasureString(string text) => Vector2.Zero;
    }

    /// <summary>
    /// Draws nothing.
    /// </summary>
    public class SpriteBatch : GraphicsResource
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) => GraphicsDevice = graphicsDevice;

        /// <summary>
        /// No Begin and End pairing is checked here, whereas FNA throws InvalidOperationException
        /// when Begin is called twice without End, or when Draw or End comes without Begin.
        /// </summary>
        public void Begin(SpriteSortMode sortMode, BlendState? blendState, SamplerState? samplerState,
            DepthStencilState? depthStencilState, RasterizerState? rasterizerState) { }

        public void Begin(SpriteSortMode sortMode, BlendState? blendState, SamplerState? samplerState,
            DepthStencilState? depthStencilState, RasterizerState? rasterizerState, Effect? effect, Matrix transformMatrix) { }

        public void Draw(Texture2D texture, Vector2 position, Color color) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color,
            float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color,
            float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color,
            float rotation, Vector2 origin, SpriteEffects effects, float layerDepth) { }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color) { }
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color,
            float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { }

        public void End() { }
    }
}
