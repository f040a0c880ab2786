// Stand-in for Unity's image module (UnityEngine.ImageConversionModule: ImageConversion): textures to PNG files and back, 8-bit RGBA only.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Unity declares EncodeToPNG and LoadImage as extension methods on Texture2D, and its
    /// LoadImage takes an optional markNonReadable flag; here both are plain static methods without
    /// that flag.
    /// </summary>
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>The texture as a PNG: 8-bit RGBA rows, unfiltered, top row first.</summary>
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    Color c = tex.GetPixel(x, y);
                    foreach (float v in new[] { c.r, c.g, c.b, c.a }) raw.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f));
                }
            }
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(raw.ToArray());
            var png = new MemoryStream();
            png.Write(Signature);
            var header = new byte[13];
            BigEndian(header, 0, tex.width);
            BigEndian(header, 4, tex.height);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>Reads a PNG into the texture, resizing it; false for data that is not an 8-bit RGBA PNG with unfiltered rows.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also reads JPG data and PNGs whose rows use the standard filters;
            // this stub returns false for both.
            try
            {
                if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
                int width = 0, height = 0;
                var packed = new MemoryStream();
                for (int at = 8; at + 8 <= data.Length;)
                {
                    int length = BigEndian(data, at);
                    string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                    if (type == "IHDR")
                    {
                        width = BigEndian(data, at + 8);
                        height = BigEndian(data, at + 12);
                        if (data[at + 16] != 8 || data[at + 17] != 6) return false;
                    }
                    else if (type == "IDAT") packed.Write(data, at + 8, length);
                    at += 12 + length;
                }
                packed.Position = 0;
                var raw = new MemoryStream();
                using (var zlib = new ZLibStream(packed, CompressionMode.Decompress)) zlib.CopyTo(raw);
                byte[] rows = raw.ToArray();
                int stride = width * 4 + 1;
                if (width <= 0 || rows.Length < stride * height) return false;
                tex.Reinitialize(width, height);
                for (int r = 0; r < height; r++)
                {
                    if (rows[r * stride] != 0) return false;
                    for (int x = 0; x < width; x++)
                    {
                        int i = r * stride + 1 + x * 4;
                        tex.SetPixel(x, height - 1 - r, new Color(rows[i] / 255f, rows[i + 1] / 255f, rows[i + 2] / 255f, rows[i + 3] / 255f));
                    }
                }
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        private static void Chunk(Stream png, string type, byte[] body)
        {
            var head = new byte[8];
            BigEndian(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            png.Write(head);
            png.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, (int)Crc(head.AsSpan(4), body));
            png.Write(crc);
        }

        private static uint Crc(ReadOnlySpan<byte> type, byte[] body)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte[] part in new[] { type.ToArray(), body })
            {
                foreach (byte b in part)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }

        private static void BigEndian(byte[] to, int at, int value)
        {
            to[at] = (byte)(value >> 24);
            to[at + 1] = (byte)(value >> 16);
            to[at + 2] = (byte)(value >> 8);
            to[at + 3] = (byte)value;
        }

        private static int BigEndian(byte[] from, int at) => from[at] << 24 | from[at + 1] << 16 | from[at + 2] << 8 | from[at + 3];
    }
}
