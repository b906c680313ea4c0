using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace Taltavio.PluginSimBridge.Tests
{
    public class ImageDiffUtilTests : IDisposable
    {
        private static readonly Color Background = Color.FromArgb(255, 0, 255, 0);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "imgdiff-" + Guid.NewGuid().ToString("N"));

        public ImageDiffUtilTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Writes a 480x272 32bpp ARGB PNG of the background colour with the given pixels changed.
        private string Png(string name, params (int x, int y, Color c)[] pixels) => Png(name, 480, pixels);

        private string Png(string name, int width, params (int x, int y, Color c)[] pixels)
        {
            string path = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(width, 272, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Background);
                foreach (var p in pixels)
                    bitmap.SetPixel(p.x, p.y, p.c);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private static (int, int, Color)[] Block(int left, int top, int width, int height)
        {
            return Enumerable.Range(left, width)
                .SelectMany(x => Enumerable.Range(top, height).Select(y => (x, y, Color.Black)))
                .ToArray();
        }

        // A pixel counts as changed when red, green or blue differs; alpha is not compared.
        [Fact]
        public void GetDiffPixels_ComparesRedGreenBlueButNotAlpha()
        {
            string before = Png("a.png");
            string after = Png("b.png",
                (5, 7, Color.FromArgb(255, 1, 255, 0)),
                (6, 7, Color.FromArgb(255, 0, 254, 0)),
                (7, 7, Color.FromArgb(255, 0, 255, 1)),
                // channels of 0 and 255 survive libgdiplus's premultiplied storage unchanged
                (8, 7, Color.FromArgb(128, 0, 255, 0)));

            using (var util = new ImageDiffUtil(before, after))
            {
                Assert.Equal(new[] { new Point(5, 7), new Point(6, 7), new Point(7, 7) },
                    util.GetDiffPixels().ToArray());
            }
        }

        // Images of different widths are compared over the width they share, each read with
        // its own row length.
        [Fact]
        public void GetDiffPixels_ReadsEachImageWithItsOwnRowLength()
        {
            string before = Png("a.png");
            string after = Png("b.png", 470, (5, 7, Color.Black));

            using (var util = new ImageDiffUtil(before, after))
            {
                Assert.Equal(new[] { new Point(5, 7) }, util.GetDiffPixels().ToArray());
            }
        }

        // A changed block comes back as a rectangle whose width and height are the number of
        // changed columns and rows, so it covers its last column and row.
        [Fact]
        public void GetDiffRectangles_CoversChangedBlockIncludingLastColumnAndRow()
        {
            string before = Png("a.png");
            string after = Png("b.png", Block(100, 50, 5, 3));

            using (var util = new ImageDiffUtil(before, after))
            {
                Assert.Equal(new[] { new Rectangle(100, 50, 5, 3) }, util.GetDiffRectangles(4).ToArray());
            }
        }

        // Two 4x4 blocks 3 columns and 3 rows apart are at squared distance 18: they join at
        // threshold 18 and stay apart at 17; a block far away never joins.
        [Fact]
        public void GetDiffRectangles_JoinsBlocksWithinSquaredDistanceThreshold()
        {
            string before = Png("a.png");
            string after = Png("b.png",
                Block(10, 10, 4, 4).Concat(Block(16, 16, 4, 4)).Concat(Block(200, 200, 2, 2)).ToArray());

            using (var util = new ImageDiffUtil(before, after))
            {
                Assert.Equal(
                    new[] { new Rectangle(10, 10, 10, 10), new Rectangle(200, 200, 2, 2) },
                    util.GetDiffRectangles(18).OrderBy(r => r.X).ToArray());
                Assert.Equal(
                    new[] { new Rectangle(10, 10, 4, 4), new Rectangle(16, 16, 4, 4), new Rectangle(200, 200, 2, 2) },
                    util.GetDiffRectangles(17).OrderBy(r => r.X).ToArray());
            }
        }
    }
}
