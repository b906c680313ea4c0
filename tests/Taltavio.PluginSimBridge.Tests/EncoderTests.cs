using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Taltavio.PluginSimBridge.Tests
{
    public class EncoderTests
    {
        // RGB565 colours used below, with their 3-bit cache slots (HASH).
        private const ushort A = 0xF800; // pure red, slot 4
        private const ushort B = 0x001F; // pure blue, slot 7

        // Pixels as little-endian RGB565 bytes, sized exactly to them unless a spare pixel is
        // given after them: encode reads none past the count it is given.
        private static byte[] Pixels(IEnumerable<ushort> pixels, ushort? spare = null)
        {
            return pixels.Concat(spare.HasValue ? new[] { spare.Value } : new ushort[0])
                .SelectMany(p => new[] { (byte)p, (byte)(p >> 8) }).ToArray();
        }

        // Encodes the whole image in one call; returns the bytes after the header.
        private static byte[] EncodeAll(ushort[] image, out int result)
        {
            var output = new byte[4096];
            var encoder = new Encoder.ENCODER((ushort)image.Length, 1, 16, ref output, output.Length);
            byte[] input = Pixels(image);
            result = encoder.encode(ref input, image.Length);
            return output.Skip(10).Take(encoder.get_output_size() - 10).ToArray();
        }

        [Theory]
        [InlineData(16, 0x04)] // RGB565
        [InlineData(24, 0x00)] // 24 bits or more: 8-bit RGB
        [InlineData(8, 0x02)]  // 256 colours
        [InlineData(12, 0x03)] // any other depth
        public void Constructor_WritesSlicHeaderLsbFirst(byte bpp, byte colorspace)
        {
            var output = new byte[16];
            new Encoder.ENCODER(300, 2, bpp, ref output, output.Length);

            Assert.Equal(new byte[] { 0x53, 0x4C, 0x49, 0x43, 0x2C, 0x01, 0x02, 0x00, bpp, colorspace },
                output.Take(10).ToArray());
        }

        // 1400 pixels equal to the start colour (0) are one run split greedily into
        // 1024 (0x3E) + 256 (0x3F) + 62 (0x3D) + 58 (0x39 = 58 - 1); the run is written when a
        // different pixel comes, and a run still open at the end is written too (3 -> 0x02).
        [Fact]
        public void Encode_WritesRunsGreedilyMidImageAndAtTheEnd()
        {
            var image = Enumerable.Repeat((ushort)0, 1400)
                .Concat(Enumerable.Repeat((ushort)0x0001, 4)).ToArray();

            byte[] encoded = EncodeAll(image, out int result);

            Assert.Equal(1, result);
            Assert.Equal(new byte[] { 0x3E, 0x3F, 0x3D, 0x39, 0xAB, 0x02 }, encoded);
        }

        private static ushort Rgb(int r, int g, int b) => (ushort)((r << 11) | (g << 5) | b);

        // A channel difference from the previous pixel in -2..+1 on all three channels is one
        // byte 0x80 | (dr+2)<<4 | (dg+2)<<2 | (db+2); +2 or -3 on any one channel is a literal.
        [Fact]
        public void Encode_WritesSmallDifferenceAsOneByte()
        {
            ushort[] image =
            {
                Rgb(10, 20, 15), // literal: far from the start colour
                Rgb(8, 21, 13),  // -2, +1, -2
                Rgb(9, 19, 14),  // +1, -2, +1
                Rgb(11, 19, 14), // +2 red: literal
                Rgb(11, 21, 14), // +2 green
                Rgb(11, 21, 16), // +2 blue
                Rgb(8, 21, 16),  // -3 red
                Rgb(8, 18, 16),  // -3 green
                Rgb(8, 18, 13),  // -3 blue
            };
            byte[] encoded = EncodeAll(image, out int result);

            var expected = new List<byte> { 0x40, 0x8F, 0x52, 0x8C, 0xB3, 0x45 };
            expected.AddRange(image.Skip(3).SelectMany(p => new[] { (byte)p, (byte)(p >> 8) }));
            Assert.Equal(1, result);
            Assert.Equal(expected.ToArray(), encoded);
        }

        // Consecutive literals share one 0x40 op whose low bits count the extra pixels, up to 64
        // pixels (0x7F); the 65th starts a new op.
        [Fact]
        public void Encode_GroupsConsecutiveLiteralsUnderOneCountedOp()
        {
            // Red jumps between 31 and 0 at every step, so no pixel is a small difference.
            var image = Enumerable.Range(0, 66)
                .Select(i => (ushort)(((i % 2 == 0 ? 31 : 0) << 11) | ((i >> 5) << 5) | (i & 31)))
                .ToArray();

            byte[] encoded = EncodeAll(image, out int result);

            var expected = new List<byte> { 0x7F };
            expected.AddRange(image.Take(64).SelectMany(p => new[] { (byte)p, (byte)(p >> 8) }));
            expected.Add(0x41);
            expected.AddRange(image.Skip(64).SelectMany(p => new[] { (byte)p, (byte)(p >> 8) }));
            Assert.Equal(1, result);
            Assert.Equal(expected.ToArray(), encoded);
        }

        // A pixel and the next one both already in the cache are one byte 0xC0 | slot1 | slot2<<3;
        // the pair must lie inside the image: the spare look-ahead pixel is never taken.
        [Fact]
        public void Encode_WritesCachedPairAsOneByte_OnlyInsideTheImage()
        {
            byte[] pair = EncodeAll(new[] { A, B, A, B }, out int result);
            Assert.Equal(1, result);
            Assert.Equal(new byte[] { 0x41, 0x00, 0xF8, 0x1F, 0x00, 0xFC }, pair);

            var output = new byte[64];
            var encoder = new Encoder.ENCODER(3, 1, 16, ref output, output.Length);
            byte[] input = Pixels(new[] { A, B, A }, spare: B);
            Assert.Equal(1, encoder.encode(ref input, 3));
            Assert.Equal(new byte[] { 0x42, 0x00, 0xF8, 0x1F, 0x00, 0x00, 0xF8 },
                output.Skip(10).Take(encoder.get_output_size() - 10).ToArray());
        }

        // Feeding an image in two chunks gives the same bytes as one call: a run open at the
        // split (after 2 pixels) carries on, and a changed last pixel (after 5) is held back and
        // coded with the next chunk's first pixel, here as a cached pair.
        [Theory]
        [InlineData(2)]
        [InlineData(5)]
        public void Encode_InTwoChunksMatchesOneCall(int split)
        {
            ushort c = 0x003E, d = 0x1234;
            ushort[] image = { A, A, A, B, A, B, c, c, d };
            byte[] oneCall = EncodeAll(image, out _);
            Assert.Equal(new byte[] { 0x40, 0x00, 0xF8, 0x01, 0x40, 0x1F, 0x00, 0xFC, 0xAD, 0x00, 0x40, 0x34, 0x12 },
                oneCall);

            var output = new byte[4096];
            var encoder = new Encoder.ENCODER((ushort)image.Length, 1, 16, ref output, output.Length);
            byte[] first = Pixels(image.Take(split));
            byte[] second = Pixels(image.Skip(split));
            Assert.Equal(0, encoder.encode(ref first, split));
            Assert.Equal(1, encoder.encode(ref second, image.Length - split));

            Assert.Equal(oneCall, output.Skip(10).Take(encoder.get_output_size() - 10).ToArray());
        }

        // The encoder stops with 6 once fewer than 5 bytes of the stated output size are left
        // before the next pixel, and writes nothing past that point.
        [Fact]
        public void Encode_Returns6WhenOutputIsTooSmall()
        {
            var output = new byte[64];
            var encoder = new Encoder.ENCODER(3, 1, 16, ref output, 16);
            byte[] input = Pixels(new[] { A, B, A });

            Assert.Equal(6, encoder.encode(ref input, 3));
            Assert.Equal(new byte[] { 0x40, 0x00, 0xF8 }, output.Skip(10).Take(3).ToArray());
            Assert.All(output.Skip(13), b => Assert.Equal(0, b));
        }
    }
}
