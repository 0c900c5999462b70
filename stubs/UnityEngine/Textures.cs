// Stand-in for the Unity engine (UnityEngine): textures with real pixels (PNG through BigGustave), render textures and
// a blank webcam; no renderer, only what the game calls.
using System;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>RGBA32 pixels, row 0 at the bottom like Unity.</summary>
    public sealed class Texture2D : Texture
    {
        static Texture2D _white, _gray;
        Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mip-chain and linear arguments are ignored: pixels are always kept as 8-bit
        /// RGBA with no mip levels, whereas Unity allocates the asked format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Resize(width, height);

        public static Texture2D whiteTexture => _white != null ? _white : (_white = Filled(new Color32(255, 255, 255, 255)));
        public static Texture2D grayTexture => _gray != null ? _gray : (_gray = Filled(new Color32(128, 128, 128, 128)));

        static Texture2D Filled(Color32 color)
        {
            var texture = new Texture2D(4, 4);
            Array.Fill(texture._pixels, color);
            return texture;
        }

        void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color32[w * h];
        }

        int Wrap(int i, int size) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, size - 1) : ((i % size) + size) % size;
        Color32 At(int x, int y) => _pixels[Wrap(y, height) * width + Wrap(x, width)];

        public void SetPixel(int x, int y, Color color) => _pixels[Wrap(y, height) * width + Wrap(x, width)] = color;

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(At(x0, y0), At(x0 + 1, y0), fx);
            Color top = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        /// <summary>
        /// No GPU copy exists, so pixel edits are visible at once and Apply does nothing. In Unity,
        /// Apply uploads the pixels and, by default, rebuilds the mip levels.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        /// <summary>Nothing is ever drawn, so the active render target reads back blank (transparent).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int w = (int)source.width, h = (int)source.height;
            for (int y = Math.Max(0, destY); y < Math.Min(height, destY + h); y++)
                for (int x = Math.Max(0, destX); x < Math.Min(width, destX + w); x++)
                    _pixels[y * width + x] = new Color32(0, 0, 0, 0);
        }

        internal byte[] EncodePng()
        {
            var builder = PngBuilder.Create(width, height, true);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[y * width + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, height - 1 - y);
                }
            return builder.Save();
        }

        internal bool DecodePng(byte[] data)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            Resize(png.Width, png.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Pixel p = png.GetPixel(x, height - 1 - y);
                    _pixels[y * width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodePng();
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.DecodePng(data);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public void Release() { }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    /// <summary>No camera device: one front camera that films blank (black) frames of the asked size.</summary>
    public sealed class WebCamTexture : Texture
    {
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            width = requestedWidth;
            height = requestedHeight;
        }

        public static WebCamDevice[] devices => new[] { new WebCamDevice { name = "Caméra", isFrontFacing = true } };
        bool _playing;

        public bool videoVerticallyMirrored => false;
        public int videoRotationAngle => 0;

        public void Play() => _playing = true;
        public void Stop() => _playing = false;

        public Color32[] GetPixels32()
        {
            var pixels = new Color32[width * height];
            Array.Fill(pixels, new Color32(0, 0, 0, 255));
            return pixels;
        }
    }
}
