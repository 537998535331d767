// Stand-in for the Unity engine: textures keep their size, settings and pixels (bottom row first, as
// in the engine). PNG and JPG files are decoded by the StbImageSharp package; nothing is uploaded.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat
{
    Alpha8 = 1,
    RGBA32 = 4,
}

public enum FilterMode
{
    Point = 0,
    Bilinear = 1,
}

public enum TextureWrapMode
{
    Repeat = 0,
    Clamp = 1,
}

public abstract class Texture : Object
{
    protected Texture()
    {
    }

    public abstract int width { get; }
    public abstract int height { get; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }

    /// <summary>Pixels for copies between textures (Blit, ReadPixels); null when there are none.</summary>
    internal abstract Color32[]? PixelData { get; }
}

public sealed class Texture2D : Texture
{
    private static Texture2D? _white;

    private Color32[] _pixels;
    private int _width;
    private int _height;
    private bool _readable = true;

    /// <summary>A new texture is transparent black.</summary>
    public Texture2D(int width, int height)
        : this(width, height, TextureFormat.RGBA32, true)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        if (width <= 0 || height <= 0) throw new UnityException($"Failed to create texture because of invalid parameters: {width}x{height}");
        _width = width;
        _height = height;
        _pixels = new Color32[width * height];
    }

    // For Instantiate's member-wise copies.
    private Texture2D()
    {
        _pixels = [];
    }

    private Texture2D Me => Self as Texture2D ?? this;

    public override int width => Me._width;

    public override int height => Me._height;

    internal override Color32[]? PixelData => Me._pixels;

    /// <summary>A small white texture, made again when it was destroyed.</summary>
    public static Texture2D whiteTexture
    {
        get
        {
            if (_white is { } white && Alive(white)) return white;
            _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
            return _white;
        }
    }

    private void CheckReadable()
    {
        if (!Me._readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
    }

    public Il2CppStructArray<Color32> GetPixels32()
    {
        CheckReadable();
        return Me._pixels.ToArray();
    }

    public void SetPixels32(Il2CppStructArray<Color32> colors)
    {
        CheckReadable();
        var me = Me;
        if (colors.Length != me._pixels.Length) throw new ArgumentException("Array size must be width*height");
        colors.CopyTo(me._pixels, 0);
    }

    public void Apply() => Apply(true, false);

    /// <summary>Nothing is uploaded; a texture made no longer readable refuses pixel reads and writes from then on.</summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
        CheckReadable();
        if (makeNoLongerReadable) Me._readable = false;
    }

    /// <summary>Copies pixels from the active RenderTexture (its pixels, which only Blit writes).</summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
    {
        CheckReadable();
        var from = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active RenderTexture.");
        var pixels = from.PixelData!;
        var me = Me;
        for (var row = 0; row < (int)source.height; row++)
            for (var column = 0; column < (int)source.width; column++)
            {
                int sx = (int)source.x + column, sy = (int)source.y + row, dx = destX + column, dy = destY + row;
                if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height) continue;
                if (dx < 0 || dy < 0 || dx >= me._width || dy >= me._height) continue;
                me._pixels[dy * me._width + dx] = pixels[sy * from.width + sx];
            }
    }

    /// <summary>Decodes a PNG or JPG into this texture (size and pixels replaced); false when the data
    /// is no picture.</summary>
    internal bool LoadImage(byte[] data)
    {
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        var me = Me;
        me._width = image.Width;
        me._height = image.Height;
        me._readable = true;
        me._pixels = new Color32[image.Width * image.Height];
        // The decoder gives the top row first; the engine keeps the bottom row first.
        for (var y = 0; y < image.Height; y++)
        {
            var sourceRow = (image.Height - 1 - y) * image.Width * 4;
            for (var x = 0; x < image.Width; x++)
            {
                var i = sourceRow + x * 4;
                me._pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
        }
        return true;
    }
}

/// <summary>PNG/JPG decoding for Texture2D, by the StbImageSharp package.</summary>
public static class ImageConversion
{
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => tex.LoadImage(data.ToArray());
}

public enum RenderTextureFormat
{
    ARGB32 = 0,
    Default = 7,
}

public enum RenderTextureReadWrite
{
    Default = 0,
    Linear = 1,
    sRGB = 2,
}

/// <summary>A render target: its size, and pixels that only Blit writes (nothing is drawn).</summary>
public sealed class RenderTexture : Texture
{
    private static readonly List<RenderTexture> Temporary = new();
    private readonly Color32[] _pixels;
    private readonly int _width;
    private readonly int _height;

    private RenderTexture(int width, int height)
    {
        _width = width;
        _height = height;
        _pixels = new Color32[Math.Max(0, width * height)];
    }

    // For Instantiate's member-wise copies.
    private RenderTexture()
    {
        _pixels = [];
    }

    private RenderTexture Me => Self as RenderTexture ?? this;

    /// <summary>The target ReadPixels reads from.</summary>
    public static RenderTexture? active { get; set; }

    public override int width => Me._width;

    public override int height => Me._height;

    internal override Color32[]? PixelData => Me._pixels;

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        => GetTemporary(width, height, depthBuffer, format, readWrite, 1);

    /// <summary>A new target of that size each time (a released one is destroyed).</summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
        RenderTextureReadWrite readWrite, int antiAliasing)
    {
        var texture = new RenderTexture(width, height) { name = "TempBuffer" };
        lock (Temporary) Temporary.Add(texture);
        return texture;
    }

    public static void ReleaseTemporary(RenderTexture temp)
    {
        lock (Temporary)
            if (!Temporary.Remove(temp)) return;
        if (active == temp) active = null;
        Destroy(temp);
    }
}

/// <summary>Blit copies pixels (scaled, nearest) between textures that have them; no material is run,
/// as nothing is drawn.</summary>
public static class Graphics
{
    public static void Blit(Texture source, RenderTexture? dest)
    {
        dest ??= RenderTexture.active;
        if (dest == null || source.PixelData is not { } from || dest.PixelData is not { } to) return;
        if (source.width <= 0 || source.height <= 0) return;
        for (var y = 0; y < dest.height; y++)
            for (var x = 0; x < dest.width; x++)
            {
                var sx = Math.Min(source.width - 1, x * source.width / dest.width);
                var sy = Math.Min(source.height - 1, y * source.height / dest.height);
                to[y * dest.width + x] = from[sy * source.width + sx];
            }
    }
}
