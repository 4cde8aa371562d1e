// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, their enums and ImageConversion (written from the plug-in's callers; not Unity's code).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

public enum FilterMode { Point, Bilinear, Trilinear }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public class RenderTexture : Texture
{
    public int depth { get; set; }

    public RenderTexture(int width, int height, int depth = 24)
    {
        this.width = width; this.height = height; this.depth = depth;
    }
}

// Pixels are held bottom row first, as Unity addresses them.
public class Texture2D : Texture
{
    private Color32[] pixels;
    private static Texture2D white;

    public TextureFormat format { get; private set; }
    public bool mipChain { get; private set; }
    public bool linear { get; private set; }

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
    {
        format = textureFormat; this.mipChain = mipChain; this.linear = linear;
        Reinitialize(width, height);
    }

    public static Texture2D whiteTexture
    {
        get
        {
            if (white) return white;
            white = new Texture2D(4, 4) { name = "UnityWhite" };
            Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
            return white;
        }
    }

    public void Reinitialize(int width, int height)
    {
        this.width = width; this.height = height;
        pixels = new Color32[width * height];
    }

    public void SetPixel(int x, int y, Color color)
    {
        // Coordinates outside the texture are dropped here, whereas Unity clamps or repeats them
        // according to the wrap mode.
        if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
    }

    public void SetPixels(Color[] colors)
    {
        for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i];
    }

    public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

    /// <summary>
    /// Does nothing here, since pixels are only kept in memory; in Unity this uploads the changed
    /// pixels to the GPU.
    /// </summary>
    public void Apply() { }
}

public static class ImageConversion
{
    // Decodes 8-bit, non-interlaced greyscale, RGB, palette, grey+alpha and RGBA PNGs.
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        // A JPG fails the signature check and returns false here, whereas Unity's LoadImage
        // decodes JPG as well as PNG.
        try
        {
            var img = DecodePng(data, out int w, out int h);
            tex.Reinitialize(w, h);
            tex.SetPixels32(img);
            return true;
        }
        catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private static Color32[] DecodePng(byte[] b, out int w, out int h)
    {
        byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        for (int i = 0; i < 8; i++)
            if (b[i] != sig[i]) throw new InvalidDataException("not a PNG");
        w = h = 0;
        int colorType = 0;
        byte[] palette = null, trns = null;
        var idat = new MemoryStream();
        for (int o = 8; o + 8 <= b.Length;)
        {
            int len = BigEndian(b, o);
            string type = System.Text.Encoding.ASCII.GetString(b, o + 4, 4);
            int d = o + 8;
            switch (type)
            {
                case "IHDR":
                    w = BigEndian(b, d); h = BigEndian(b, d + 4);
                    colorType = b[d + 9];
                    if (b[d + 8] != 8 || b[d + 12] != 0) throw new NotSupportedException("only 8-bit non-interlaced PNGs");
                    break;
                case "PLTE": palette = b[d..(d + len)]; break;
                case "tRNS": trns = b[d..(d + len)]; break;
                case "IDAT": idat.Write(b, d, len); break;
            }
            if (type == "IEND") break;
            o = d + len + 4;
        }
        int bpp = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new NotSupportedException("colour type " + colorType) };
        int stride = w * bpp;
        var raw = new byte[h * (stride + 1)];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            for (int n = 0, r; n < raw.Length; n += r)
                if ((r = z.Read(raw, n, raw.Length - n)) == 0) throw new InvalidDataException("short image data");
        var cur = new byte[stride];
        var prev = new byte[stride];
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            int row = y * (stride + 1);
            byte filter = raw[row];
            for (int x = 0; x < stride; x++)
            {
                int a = x >= bpp ? cur[x - bpp] : 0, up = prev[x], c = x >= bpp ? prev[x - bpp] : 0;
                int v = raw[row + 1 + x];
                cur[x] = (byte)(filter switch
                {
                    0 => v,
                    1 => v + a,
                    2 => v + up,
                    3 => v + (a + up) / 2,
                    4 => v + Paeth(a, up, c),
                    _ => throw new InvalidDataException("bad filter")
                });
            }
            for (int x = 0; x < w; x++)
            {
                int i = x * bpp;
                px[(h - 1 - y) * w + x] = colorType switch
                {
                    0 => new Color32(cur[i], cur[i], cur[i], 255),
                    2 => new Color32(cur[i], cur[i + 1], cur[i + 2], 255),
                    3 => new Color32(palette[cur[i] * 3], palette[cur[i] * 3 + 1], palette[cur[i] * 3 + 2],
                        trns != null && cur[i] < trns.Length ? trns[cur[i]] : (byte)255),
                    4 => new Color32(cur[i], cur[i], cur[i], cur[i + 1]),
                    _ => new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]),
                };
            }
            (prev, cur) = (cur, prev);
        }
        return px;
    }

    private static int BigEndian(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
