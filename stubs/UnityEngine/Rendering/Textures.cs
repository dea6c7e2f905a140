// Stand-in of the game engine's textures (Texture, Texture2D, RenderTexture, Cubemap, Sprite):
// Texture2D keeps real pixels (PNG/JPG decoding and encoding through SkiaSharp); render targets
// keep their size and format and draw nothing.
using System;
using System.Collections.Generic;
using SkiaSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20 }

    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => true;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;

        /// <summary>Counts the times the texture's content changed.</summary>
        public uint updateCount { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Every format stores 8-bit RGBA pixels here, so float, half and 16-bit formats lose the
        /// precision Unity keeps.
        /// </summary>
        Color32[] m_Pixels;
        int m_Width;
        int m_Height;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored, so the texture keeps a single pixel level. Unity allocates a mip
        /// chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public TextureFormat format { get; private set; }

        public override int width { get => m_Width; set => throw new NotSupportedException("Texture2D width is read-only"); }
        public override int height { get => m_Height; set => throw new NotSupportedException("Texture2D height is read-only"); }

        void Allocate(int width, int height)
        {
            m_Width = Math.Max(0, width);
            m_Height = Math.Max(0, height);
            m_Pixels = new Color32[m_Width * m_Height];
        }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Reinitialize(width, height);
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        int Index(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Repeat ? ((x % m_Width) + m_Width) % m_Width : Mathf.Clamp(x, 0, m_Width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? ((y % m_Height) + m_Height) % m_Height : Mathf.Clamp(y, 0, m_Height - 1);
            return y * m_Width + x;
        }

        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? default(Color) : (Color)m_Pixels[Index(x, y)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            for (var i = 0; i < m_Pixels.Length && i < colors.Length; i++) m_Pixels[i] = colors[i];
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public Color[] GetPixels() => Array.ConvertAll(m_Pixels, c => (Color)c);

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        }

        public void Apply() { updateCount++; }

        public void Apply(bool updateMipmaps) { Apply(); }

        /// <summary>
        /// makeNoLongerReadable is ignored here, so pixels stay readable. Unity drops the CPU copy,
        /// and later pixel reads throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Apply(); }

        /// <summary>
        /// This does nothing, so format stays as it was. Unity converts the texture to a compressed
        /// format.
        /// </summary>
        public void Compress(bool highQuality) { }

        /// <summary>Copies pixels of the active render target; render targets hold no pixels here, so the block reads as clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, false);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, default(Color));
        }

        /// <summary>Decodes a PNG or JPG into the texture; false (texture unchanged) when the bytes are no image.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        /// <summary>
        /// markNonReadable is ignored here, so pixels stay readable.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            // Any image SkiaSharp can decode loads here, for example GIF, BMP or WebP. Unity's
            // LoadImage accepts only PNG and JPG.
            using (var codec = SKCodec.Create(new SKMemoryStream(data)))
            {
                if (codec == null) return false;
                using (var decoded = SKBitmap.Decode(codec))
                using (var bitmap = decoded?.Copy(SKColorType.Rgba8888))
                {
                    if (bitmap == null) return false;
                    Allocate(bitmap.Width, bitmap.Height);
                    // Every decoded image becomes RGBA32 here. Unity gives ARGB32 for PNG data and
                    // RGB24 for JPG data.
                    format = TextureFormat.RGBA32;
                    for (var y = 0; y < m_Height; y++)
                        for (var x = 0; x < m_Width; x++)
                        {
                            var c = bitmap.GetPixel(x, y);
                            // Image rows run top-down; texture rows run bottom-up.
                            m_Pixels[(m_Height - 1 - y) * m_Width + x] = new Color32(c.Red, c.Green, c.Blue, c.Alpha);
                        }
                }
            }
            updateCount++;
            return true;
        }

        SKBitmap ToBitmap()
        {
            var bitmap = new SKBitmap(new SKImageInfo(Math.Max(1, m_Width), Math.Max(1, m_Height), SKColorType.Rgba8888, SKAlphaType.Unpremul));
            for (var y = 0; y < m_Height; y++)
                for (var x = 0; x < m_Width; x++)
                {
                    var c = m_Pixels[(m_Height - 1 - y) * m_Width + x];
                    bitmap.SetPixel(x, y, new SKColor(c.r, c.g, c.b, c.a));
                }
            return bitmap;
        }

        byte[] Encode(SKEncodedImageFormat imageFormat, int quality)
        {
            using (var bitmap = ToBitmap())
            using (var image = SKImage.FromBitmap(bitmap))
            using (var data = image.Encode(imageFormat, quality))
                return data.ToArray();
        }

        public byte[] EncodeToPNG() => Encode(SKEncodedImageFormat.Png, 100);

        public byte[] EncodeToJPG() => EncodeToJPG(75);

        public byte[] EncodeToJPG(int quality) => Encode(SKEncodedImageFormat.Jpeg, quality);

        /// <summary>Uncompressed 32-bit TGA, rows bottom-up as the texture holds them.</summary>
        public byte[] EncodeToTGA()
        {
            var bytes = new byte[18 + m_Pixels.Length * 4];
            bytes[2] = 2;
            bytes[12] = (byte)(m_Width & 0xff);
            bytes[13] = (byte)(m_Width >> 8);
            bytes[14] = (byte)(m_Height & 0xff);
            bytes[15] = (byte)(m_Height >> 8);
            bytes[16] = 32;
            bytes[17] = 8;
            for (var i = 0; i < m_Pixels.Length; i++)
            {
                var c = m_Pixels[i];
                bytes[18 + i * 4] = c.b;
                bytes[19 + i * 4] = c.g;
                bytes[20 + i * 4] = c.r;
                bytes[21 + i * 4] = c.a;
            }
            return bytes;
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount) : this(width, height, colorFormat, depthBufferBits)
        {
            this.mipCount = mipCount;
        }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int mipCount { get; set; }
        public RenderTextureCreationFlags flags { get; set; }
    }

    [Flags]
    public enum RenderTextureCreationFlags { MipMap = 1, AutoGenerateMips = 2, SRGB = 4, EyeTexture = 8, EnableRandomWrite = 16, CreatedFromScript = 32, AllowVerticalFlip = 128, NoResolvedColorSurface = 256, DynamicallyScalable = 1024, BindMS = 2048 }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) { m_Flags = desc.flags; }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(width, height, depth, RenderTextureFormat.Default) { m_GraphicsFormat = format; }

        GraphicsFormat m_GraphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
        RenderTextureCreationFlags m_Flags;

        public override GraphicsFormat graphicsFormat => m_GraphicsFormat;

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(width, height, format, depth) { flags = m_Flags };

        bool m_Created;

        public bool Create() { m_Created = true; return true; }

        public void Release() { m_Created = false; }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);

        /// <summary>
        /// Each call makes a new texture here. Unity hands back a pooled texture that
        /// ReleaseTemporary freed, when size and format match.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.Release();
        }
    }

    public sealed class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = width;
            height = width;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// The bounds are centred on the origin whatever the pivot. Unity offsets them so that the
        /// pivot sits at the origin.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, B8G8R8A8_SRGB = 88, B8G8R8A8_UNorm = 87 }
}
