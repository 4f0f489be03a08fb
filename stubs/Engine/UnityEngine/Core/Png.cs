// Engine stand-in: reads a PNG file into a Texture2D, as the engine imports a readable texture.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        public static Texture2D Read(byte[] data)
        {
            // The eight-byte signature is skipped without being checked, and chunk CRCs are never
            // verified.
            int pos = 8;
            int width = 0, height = 0, depth = 0, colorType = 0;
            byte[] palette = null, alpha = null;
            MemoryStream idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int length = Int(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                switch (type)
                {
                    case "IHDR":
                        width = Int(data, start);
                        height = Int(data, start + 4);
                        depth = data[start + 8];
                        colorType = data[start + 9];
                        if (data[start + 12] != 0)
                        {
                            throw new NotSupportedException("interlaced PNG");
                        }
                        break;
                    case "PLTE":
                        palette = data.AsSpan(start, length).ToArray();
                        break;
                    case "tRNS":
                        alpha = data.AsSpan(start, length).ToArray();
                        break;
                    case "IDAT":
                        idat.Write(data, start, length);
                        break;
                }
                pos = start + length + 4;
            }
            // Only non-interlaced images with 8 bits per channel or palette index are read here;
            // Unity's importer also accepts interlaced files and other depths such as 16-bit.
            if (depth != 8)
            {
                throw new NotSupportedException("PNG bit depth " + depth);
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new NotSupportedException("PNG colour type " + colorType) };
            int stride = width * channels;
            byte[] raw = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = z.Read(raw, read, raw.Length - read);
                    if (n == 0)
                    {
                        break;
                    }
                    read += n;
                }
            }
            byte[] cur = new byte[stride];
            byte[] prev = new byte[stride];
            Texture2D texture = new Texture2D(width, height);
            for (int row = 0; row < height; row++)
            {
                int filter = raw[row * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[row * (stride + 1) + 1 + i];
                    int a = i >= channels ? cur[i - channels] : 0;
                    int b = prev[i];
                    int c = i >= channels ? prev[i - channels] : 0;
                    cur[i] = (byte)(filter switch
                    {
                        1 => x + a,
                        2 => x + b,
                        3 => x + (a + b) / 2,
                        4 => x + Paeth(a, b, c),
                        _ => x
                    });
                }
                for (int col = 0; col < width; col++)
                {
                    int i = col * channels;
                    byte r, g, bl, al = 255;
                    switch (colorType)
                    {
                        case 0: r = g = bl = cur[i]; break;
                        case 4: r = g = bl = cur[i]; al = cur[i + 1]; break;
                        case 3:
                            int p = cur[i];
                            r = palette[p * 3]; g = palette[p * 3 + 1]; bl = palette[p * 3 + 2];
                            al = alpha != null && p < alpha.Length ? alpha[p] : (byte)255;
                            break;
                        default:
                            r = cur[i]; g = cur[i + 1]; bl = cur[i + 2];
                            al = colorType == 6 ? cur[i + 3] : (byte)255;
                            break;
                    }
                    // PNG rows run top down; the engine counts y from the bottom.
                    texture.SetPixel(col, height - 1 - row, new Color32(r, g, bl, al));
                }
                byte[] swap = prev;
                prev = cur;
                cur = swap;
            }
            return texture;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static int Int(byte[] data, int pos)
        {
            return data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
        }
    }
}
