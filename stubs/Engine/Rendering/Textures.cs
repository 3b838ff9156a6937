// Stand-in for the Unity engine (UnityEngine.Texture, Texture2D, RenderTexture, Sprite): textures keep size and pixels, PNG in and out.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        Color32 fill;       // what unset pixels hold
        static Texture2D white, gray, black;

        public Texture2D(int width, int height) { w = width; h = height; }

        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4);
            t.SetPixels(new[] { c, c, c, c, c, c, c, c, c, c, c, c, c, c, c, c });
            return t;
        }
        public static Texture2D whiteTexture => white ?? (white = Solid(Color.white));
        public static Texture2D grayTexture => gray ?? (gray = Solid(new Color(0.5f, 0.5f, 0.5f, 0.5f)));

        Color32[] Pix
        {
            get
            {
                if (pixels == null)
                {
                    pixels = new Color32[w * h];
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = fill;
                }
                return pixels;
            }
        }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) Pix[y * w + x] = c; }
        public Color[] GetPixels() => Array.ConvertAll(Pix, c => (Color)c);
        /// <summary>
        /// Any array length is taken as the new pixel buffer, even one that no longer matches width
        /// times height; Unity requires at least width times height colors.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = Array.ConvertAll(colors, c => (Color32)c);
        /// <summary>
        /// Does nothing, because no GPU copy exists and pixel changes are seen at once; in Unity,
        /// Apply is needed to upload changed pixels before they are rendered.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Nothing is ever rendered, so the pixels read back are blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, new Color(0f, 0f, 0f, 1f));
        }

        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)     // PNG rows run top-down, texture rows bottom-up
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = Pix[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(o, "IHDR", ihdr.ToArray());
            Chunk(o, "IDAT", Zlib(raw.ToArray()));
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }

        // Decodes non-interlaced 8-bit PNG (grey, RGB, palette, with or without alpha); for other
        // images (JPEG...) only the size is read when it can be, and the pixels stay blank.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24)
                return false;
            try
            {
                if (data[0] == 137 && data[1] == 80)
                    return LoadPng(data);
                if (data[0] == 0xFF && data[1] == 0xD8)
                    return LoadJpegSize(data);
            }
            catch (Exception) { }
            return false;
        }

        bool LoadPng(byte[] d)
        {
            int pos = 8, iw = 0, ih = 0, depth = 0, ctype = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            while (pos + 8 <= d.Length)
            {
                int len = (int)ReadBE(d, pos);
                string type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                int p = pos + 8;
                if (type == "IHDR")
                {
                    iw = (int)ReadBE(d, p); ih = (int)ReadBE(d, p + 4);
                    depth = d[p + 8]; ctype = d[p + 9]; interlace = d[p + 12];
                }
                else if (type == "PLTE") palette = Sub(d, p, len);
                else if (type == "tRNS") trns = Sub(d, p, len);
                else if (type == "IDAT") idat.Write(d, p, len);
                else if (type == "IEND") break;
                pos = p + len + 4;
            }
            w = iw; h = ih; pixels = null;
            if (depth != 8 || interlace != 0)
                return true;
            int ch = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : 4;
            int stride = iw * ch;
            var raw = new MemoryStream();
            using (var z = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
                z.CopyTo(raw);
            byte[] r = raw.ToArray();
            var cur = new byte[stride];
            var prev = new byte[stride];
            var px = new Color32[iw * ih];
            for (int y = 0; y < ih; y++)
            {
                int f = r[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    int v = r[y * (stride + 1) + 1 + i];
                    switch (f)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        case 4:
                            int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                            v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    cur[i] = (byte)v;
                }
                for (int x = 0; x < iw; x++)
                {
                    int o = x * ch;
                    Color32 c32;
                    switch (ctype)
                    {
                        case 0: c32 = new Color32(cur[o], cur[o], cur[o], 255); break;
                        case 2: c32 = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                        case 3:
                            int k = cur[o];
                            c32 = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2],
                                trns != null && k < trns.Length ? trns[k] : (byte)255);
                            break;
                        case 4: c32 = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                        default: c32 = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                    }
                    px[(ih - 1 - y) * iw + x] = c32;
                }
                var t = prev; prev = cur; cur = t;
            }
            pixels = px;
            return true;
        }

        bool LoadJpegSize(byte[] d)
        {
            int pos = 2;
            while (pos + 9 < d.Length && d[pos] == 0xFF)
            {
                int marker = d[pos + 1], len = (d[pos + 2] << 8) | d[pos + 3];
                if (marker >= 0xC0 && marker <= 0xC3)
                {
                    h = (d[pos + 5] << 8) | d[pos + 6];
                    w = (d[pos + 7] << 8) | d[pos + 8];
                    pixels = null;
                    fill = new Color32(128, 128, 128, 255);   // not decoded; JPEG is opaque
                    return true;
                }
                pos += 2 + len;
            }
            return false;
        }

        static byte[] Sub(byte[] d, int p, int len) { var r = new byte[len]; Array.Copy(d, p, r, 0, len); return r; }
        static uint ReadBE(byte[] d, int p) => (uint)(d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]);
        static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static byte[] Zlib(byte[] data)
        {
            var o = new MemoryStream();
            o.WriteByte(0x78); o.WriteByte(0x9C);
            using (var z = new DeflateStream(o, CompressionMode.Compress, true))
                z.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            WriteBE(o, b << 16 | a);
            return o.ToArray();
        }

        static uint[] crc_table;
        static void Chunk(Stream o, string type, byte[] data)
        {
            if (crc_table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crc_table = t;
            }
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            Array.Copy(data, 0, body, 4, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in body)
                crc = crc_table[(crc ^ x) & 0xFF] ^ (crc >> 8);
            WriteBE(o, (uint)data.Length);
            o.Write(body, 0, body.Length);
            WriteBE(o, crc ^ 0xFFFFFFFF);
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { w = width; h = height; this.depth = depth; }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits) { }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }

        /// <summary>
        /// Nothing is allocated, so Create always reports success and Release does nothing, whereas
        /// Unity creates and frees the GPU resource.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary returns nothing to a pool, unlike
        /// Unity, which reuses pooled temporary render textures of matching size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public bool bindMS { get; set; }
        public int depthBufferBits { get; set; }
        public int volumeDepth { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }

        public RenderTextureDescriptor(int width, int height) : this(width, height, GraphicsFormat.R8G8B8A8_UNorm, 0) { }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; bindMS = false; volumeDepth = 1;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8, R32_SFloat = 49 }
}
