// Stand-in for UnityEngine's textures and sprites: they hold their size, settings and pixels; nothing is uploaded.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>Row by row from the bottom, as Unity keeps them; null once Apply has dropped the CPU copy.</summary>
        internal Color32[] pixels;
        internal bool mipChain;
        private static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // A new texture starts as all-zero pixels (transparent black), while Unity leaves a
            // new texture's contents undefined. mipChain is only stored, and no mip levels are
            // kept.
            Load(width, height, new Color32[width * height]);
            this.mipChain = mipChain;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                var px = new Color32[16];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                white.SetPixels32(px);
                return white;
            }
        }

        internal void Load(int w, int h, Color32[] px)
        {
            width = w;
            height = h;
            pixels = px;
        }

        private Color32[] Writable() => pixels ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");

        /// <summary>
        /// Coordinates are not clamped or wrapped by wrapMode as Unity does. For example, x equal
        /// to width on row 0 writes the first pixel of row 1, and an index past the array throws.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => Writable()[y * width + x] = color;

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("Array size must match the texture's pixel count.");
            Array.Copy(colors, Writable(), colors.Length);
        }

        /// <summary>Raw RGBA32 bytes (4 per pixel) into mip 0.</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            // Unity accepts other element types and mip levels. Here anything other than byte[] or
            // mipLevel 0 throws, and the bytes are read as RGBA32 whatever the texture's format.
            var bytes = data as byte[] ?? throw new ArgumentException("Only byte data is supported.");
            Color32[] px = Writable();
            if (mipLevel != 0 || bytes.Length - sourceDataStartIndex < px.Length * 4) throw new ArgumentException("Not enough pixel data.");
            for (int i = 0, j = sourceDataStartIndex; i < px.Length; i++, j += 4)
                px[i] = new Color32(bytes[j], bytes[j + 1], bytes[j + 2], bytes[j + 3]);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            Writable();
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (8 bits per channel, grey, RGB, palette or with alpha, not interlaced) into the
        /// texture, resizing it. Other data, or other PNG kinds, give false and leave the texture as it was.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG is decoded here, so JPG data, which Unity also loads, returns false.
            Color32[] px = DecodePng(data, out int w, out int h);
            if (px == null) return false;
            tex.Load(w, h, px);
            return true;
        }

        private static int BE(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];

        private static Color32[] DecodePng(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d == null || d.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return null;
            int depth = 0, type = 0, interlace = 0;
            byte[] plte = new byte[0], trns = new byte[0];
            var idat = new MemoryStream();
            for (int i = 8; i + 12 <= d.Length;)
            {
                int len = BE(d, i);
                if (len < 0 || i + 12 + len > d.Length) return null;
                string kind = Encoding.ASCII.GetString(d, i + 4, 4);
                byte[] body = new byte[len];
                Array.Copy(d, i + 8, body, 0, len);
                if (kind == "IHDR" && len >= 13) { w = BE(body, 0); h = BE(body, 4); depth = body[8]; type = body[9]; interlace = body[12]; }
                else if (kind == "PLTE") plte = body;
                else if (kind == "tRNS") trns = body;
                else if (kind == "IDAT") idat.Write(body, 0, len);
                else if (kind == "IEND") break;
                i += 12 + len;
            }
            int ch = type == 0 || type == 3 ? 1 : type == 2 ? 3 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (w <= 0 || h <= 0 || depth != 8 || ch == 0 || interlace != 0 || idat.Length < 2) return null;
            int stride = w * ch;
            byte[] prev = new byte[stride], cur = new byte[stride];
            var px = new Color32[w * h];
            try
            {
                // The zlib stream is a 2-byte header, then raw deflate.
                using var z = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress);
                for (int y = 0; y < h; y++)
                {
                    int filter = z.ReadByte();
                    if (filter < 0 || filter > 4) return null;
                    for (int got = 0, n; got < stride; got += n)
                        if ((n = z.Read(cur, got, stride - got)) <= 0) return null;
                    for (int x = 0; x < stride; x++)
                    {
                        int a = x >= ch ? cur[x - ch] : 0, b = prev[x], c = x >= ch ? prev[x - ch] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2
                            : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                        cur[x] = (byte)(cur[x] + add);
                    }
                    // PNG rows run top-down, Unity's bottom-up.
                    for (int x = 0, o = (h - 1 - y) * w; x < w; x++)
                    {
                        int k = x * ch;
                        px[o + x] = type == 3
                            ? (cur[k] * 3 + 2 < plte.Length ? new Color32(plte[cur[k] * 3], plte[cur[k] * 3 + 1], plte[cur[k] * 3 + 2], cur[k] < trns.Length ? trns[cur[k]] : (byte)255) : new Color32(0, 0, 0, 0))
                            : ch <= 2 ? new Color32(cur[k], cur[k], cur[k], ch == 2 ? cur[k + 1] : (byte)255)
                            : new Color32(cur[k], cur[k + 1], cur[k + 2], ch == 4 ? cur[k + 3] : (byte)255);
                    }
                    (prev, cur) = (cur, prev);
                }
            }
            catch (InvalidDataException) { return null; }
            return px;
        }
    }
}
