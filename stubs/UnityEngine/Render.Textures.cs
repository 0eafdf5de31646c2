// Stand-in for UnityEngine (textures and sprites): plain working behaviour written from the mod's callers; pixels are kept in memory.
namespace UnityEngine
{

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
public enum FilterMode { Point = 0, Bilinear = 1 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
public enum SpriteMeshType { FullRect = 0, Tight = 1 }

public class Texture : Object
{
    Color[] px;
    internal int w, h;
    internal Color[] pixels => px ??= new Color[w * h];
    public virtual int width => w;
    public virtual int height => h;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    internal void Resize(int width, int height)
    {
        w = System.Math.Max(0, width);
        h = System.Math.Max(0, height);
        px = null;
    }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color;
    }
    /// <summary>
    /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity clamps or
    /// repeats them according to the texture's wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) => pixels[System.Math.Clamp(y, 0, h - 1) * w + System.Math.Clamp(x, 0, w - 1)];
    public Color[] GetPixels() => (Color[])pixels.Clone();
    public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
    {
        var r = new Color[blockWidth * blockHeight];
        for (int j = 0; j < blockHeight; j++)
            System.Array.Copy(pixels, (y + j) * w + x, r, j * blockWidth, blockWidth);
        return r;
    }
    public void SetPixels(Color[] colors) => System.Array.Copy(colors, pixels, System.Math.Min(colors.Length, pixels.Length));
    public Color32[] GetPixels32() => System.Array.ConvertAll(pixels, c => (Color32)c);
    public void SetPixels32(Color32[] colors) => SetPixels(System.Array.ConvertAll(colors, c => (Color)c));
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var rt = RenderTexture.active;
        if (rt == null) return;
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y;
                if (sx < rt.width && sy < rt.height) SetPixel(destX + x, destY + y, rt.pixels[sy * rt.width + sx]);
            }
    }
}

public class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        var rt = new RenderTexture();
        rt.Resize(width, height);
        return rt;
    }
    public static void ReleaseTemporary(RenderTexture temp) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 pivot { get; private set; }
    public Vector4 border { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        => new Sprite { texture = texture, rect = rect, pivot = pivot, border = border };
}

public static class ImageConversion
{
    /// <summary>
    /// Only the size is taken here, from the big-endian ints at bytes 16 and 20 after an eight-byte
    /// signature check, and the pixels are left blank; Unity decodes the full PNG or JPG pixel
    /// data.
    /// </summary>
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        if (data == null || data.Length < 24) return false;
        for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
        tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
        return true;
    }
    static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
}
}
