/*
 * The DXT1 (BC1) encoder behind CarpetPainter.Render. Each 4x4 block gets two RGB565 end colours
 * taken from its own texels, the extremes along the channel in which the block spreads most, and
 * every texel takes the nearest of the four colours that a decoder derives from them. It keeps no
 * static mutable state, since every painting thread calls it at once with its own scratch.
 */
using System;

namespace Carpets
{
    internal static class Dxt1
    {
        /// <summary>
        /// Bytes of one level: 8 for each 4x4 block, so 1x1, 2x1 and 4x4 each take 8 and 8x4 takes 16.
        /// </summary>
        public static int Size(int w, int h)
        {
            return ((w + 3) / 4) * ((h + 3) / 4) * 8;
        }

        /// <summary>
        /// Encodes a w x h level of interleaved RGB at dst[offset] onward, blocks left to right and
        /// then down, and returns the bytes written. block (16 texels x RGB) and pal (the two end
        /// colours, RGB) are the caller's scratch.
        /// </summary>
        public static int Encode(byte[] rgb, int w, int h, byte[] dst, int offset, int[] block, int[] pal)
        {
            int p = offset;
            for (int by = 0; by < h; by += 4)
                for (int bx = 0; bx < w; bx += 4)
                {
                    // A block that sticks out past the level, as on a 2x1 or 1x1 level, repeats the
                    // edge texels.
                    for (int i = 0; i < 16; i++)
                    {
                        int src = (Math.Min(by + i / 4, h - 1) * w + Math.Min(bx + i % 4, w - 1)) * 3;
                        for (int c = 0; c < 3; c++) block[i * 3 + c] = rgb[src + c];
                    }

                    // The channel with the greatest spread picks the two end texels.
                    int spread = -1, lo = 0, hi = 0;
                    for (int c = 0; c < 3; c++)
                    {
                        int min = 0, max = 0;
                        for (int i = 1; i < 16; i++)
                        {
                            if (block[i * 3 + c] < block[min * 3 + c]) min = i;
                            if (block[i * 3 + c] > block[max * 3 + c]) max = i;
                        }
                        if (block[max * 3 + c] - block[min * 3 + c] > spread)
                        {
                            spread = block[max * 3 + c] - block[min * 3 + c]; lo = min; hi = max;
                        }
                    }

                    // Four-colour order needs colour0 > colour1; equal colours mean a solid block,
                    // whose indices all stay 0.
                    int c0 = Rgb565(block, hi), c1 = Rgb565(block, lo);
                    if (c0 < c1) { int t = c0; c0 = c1; c1 = t; }
                    Expand(c0, pal, 0);
                    Expand(c1, pal, 3);

                    uint indices = 0;
                    if (c0 != c1)
                        for (int i = 0; i < 16; i++)
                        {
                            // Palette entries 2 and 3 lie a third and two thirds of the way from
                            // colour0 to colour1.
                            int best = 0, bestDistance = int.MaxValue;
                            for (int k = 0; k < 4; k++)
                            {
                                int distance = 0;
                                for (int c = 0; c < 3; c++)
                                {
                                    int a = pal[c], b = pal[3 + c];
                                    int v = k == 0 ? a : k == 1 ? b : k == 2 ? (2 * a + b) / 3 : (a + 2 * b) / 3;
                                    distance += (v - block[i * 3 + c]) * (v - block[i * 3 + c]);
                                }
                                if (distance < bestDistance) { best = k; bestDistance = distance; }
                            }
                            indices |= (uint)best << (2 * i);
                        }

                    // Little-endian end colours, then a byte of indices a row, first texel lowest.
                    dst[p++] = (byte)c0; dst[p++] = (byte)(c0 >> 8);
                    dst[p++] = (byte)c1; dst[p++] = (byte)(c1 >> 8);
                    for (int row = 0; row < 4; row++) dst[p++] = (byte)(indices >> (8 * row));
                }
            return p - offset;
        }

        /// <summary>Rounds texel i of the block to 5 bits of red, 6 of green and 5 of blue.</summary>
        private static int Rgb565(int[] block, int i)
        {
            return (block[i * 3] * 31 + 127) / 255 << 11 | (block[i * 3 + 1] * 63 + 127) / 255 << 5 | (block[i * 3 + 2] * 31 + 127) / 255;
        }

        /// <summary>Back to 8 bits a channel, as a decoder does, into pal[at] onward.</summary>
        private static void Expand(int c, int[] pal, int at)
        {
            int r = c >> 11, g = (c >> 5) & 63, b = c & 31;
            pal[at] = r << 3 | r >> 2;
            pal[at + 1] = g << 2 | g >> 4;
            pal[at + 2] = b << 3 | b >> 2;
        }
    }
}
