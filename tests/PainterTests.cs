/*
 * Checks the DXT1 encoder against hand-worked blocks, then CarpetPainter's palette parsing,
 * painting and error reporting. CarpetPainter keeps static state, so each test calls Init first
 * and puts Downscale back after changing it.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Carpets.Tests
{
    public class PainterTests
    {
        /// <summary>
        /// Sizes the output with Dxt1.Size and checks that Encode wrote exactly that many bytes.
        /// The scratch buffers are 48 ints (16 texels times RGB) and 6 ints (two RGB end colours).
        /// </summary>
        private static byte[] Encode(int w, int h, params byte[] rgb)
        {
            var dst = new byte[Dxt1.Size(w, h)];
            Assert.Equal(dst.Length, Dxt1.Encode(rgb, w, h, dst, 0, new int[48], new int[6]));
            return dst;
        }

        /// <summary>
        /// Index bytes hold one row each, first texel in the lowest bits. For 2x1, texel 0 is white
        /// (index 0) and texels 1 to 3 repeat black (index 1), giving 0 | 1&lt;&lt;2 | 1&lt;&lt;4 |
        /// 1&lt;&lt;6 = 0x54.
        /// </summary>
        [Fact]
        public void Dxt1EncodesSolidTwoColourAndSmallBlocks()
        {
            // Solid red: both end colours 0xF800, every index 0.
            Assert.Equal(new byte[] { 0x00, 0xF8, 0x00, 0xF8, 0, 0, 0, 0 },
                Encode(4, 4, Enumerable.Range(0, 16).SelectMany(i => new byte[] { 255, 0, 0 }).ToArray()));
            // A white first row over black: white is colour0 (index 0), black colour1 (index 1).
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x55, 0x55, 0x55 },
                Encode(4, 4, Enumerable.Range(0, 16).SelectMany(i => Enumerable.Repeat((byte)(i < 4 ? 255 : 0), 3)).ToArray()));
            // A 2x1 level, white then black: the block repeats the black edge texel on the right
            // and the one row downwards.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x00, 0x54, 0x54, 0x54, 0x54 }, Encode(2, 1, 255, 255, 255, 0, 0, 0));
        }

        [Fact]
        public void PalettesIgnoreCommentsBlankLinesAndCarriageReturns()
        {
            CarpetPainter.Init(new Texture2D[0], new Material(),
                "# id item label roles\r\n\r\nred Raspberry Red 000000 111111 222222 ff8000 # warm\r\nblue Blueberries Dark Blue 000000 111111 222222 333333\r\n");

            Assert.Equal(new[] { "red Raspberry Red", "blue Blueberries Dark Blue" }, CarpetPainter.Palettes.Select(p => p.Id + " " + p.Item + " " + p.Label));
            // The fourth role colour ff8000 becomes channels 255, 128 and 0 over 255.
            Assert.Equal(new Color(1f, 128 / 255f, 0f), CarpetPainter.Palettes[0].Roles[3]);
            // A line with one word fewer before its colours is refused.
            Assert.Throws<FormatException>(() => CarpetPainter.Init(new Texture2D[0], new Material(), "red Raspberry 000000 111111 222222 ff8000"));
        }

        [Fact]
        public void GetPaintsTheRoleColourAtTheDownscaledSizeWithAFullMipChain()
        {
            // Code 32 is role 0 at its own brightness; with no noise mask the fibre is flat.
            CarpetPainter.Init(new[] { PluginTests.Mask("carpet_plain__half", 8, 8, 32), PluginTests.Mask("carpet_plain__whole", 8, 8, 32) },
                new Material(), "teal Guck Teal 336699 000000 000000 000000");

            // Mip counts follow the size: 4x4 gives levels 4, 2 and 1; 8x8 gives four levels.
            foreach (var (kind, downscale, size, mips) in new[] { ("half", 2, 4, 3), ("whole", 1, 8, 4) })
            {
                CarpetPainter.Downscale = downscale;
                var texture = CarpetPainter.Get("plain", kind, 0).GetTexture("_MainTex");

                Assert.Equal((size, size, mips), (texture.width, texture.height, texture.mipmapCount));
                var dxt = texture.GetRawTextureData();
                int c0 = dxt[0] | dxt[1] << 8;
                // Widens colour0 back to 8 bits. The ±4 tolerance covers 565 rounding.
                var decoded = new[] { (c0 >> 11) * 255 / 31, (c0 >> 5 & 63) * 255 / 63, (c0 & 31) * 255 / 31 };
                Assert.All(decoded.Zip(new[] { 0x33, 0x66, 0x99 }), p => Assert.InRange(p.First, p.Second - 4, p.Second + 4));
                // All-zero index bytes mean a solid block.
                Assert.Equal(new byte[4], dxt.Skip(4).Take(4));
            }
            CarpetPainter.Downscale = 2;
        }

        [Fact]
        public void FailingWorkerSurfacesAsInvalidOperation()
        {
            // Only a straight mask and one palette line are loaded before Get is called with 5.
            CarpetPainter.Init(new[] { PluginTests.Mask("carpet_plain__straight", 8, 8, 32) }, new Material(), "teal Guck Teal 336699 000000 000000 000000");

            Assert.Throws<InvalidOperationException>(() => CarpetPainter.Get("plain", "straight", 5));
        }
    }
}
