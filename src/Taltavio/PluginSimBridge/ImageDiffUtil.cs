using System.Collections.Generic;
using System.Drawing;

using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System;

namespace Taltavio.PluginSimBridge
{
    /// <summary>
    /// Compares two image files pixel by pixel and groups differing pixels into rectangles.
    /// </summary>
    public class ImageDiffUtil : IDisposable
    {
        private Bitmap image1;
        private Bitmap image2;

        public ImageDiffUtil(string filename1, string filename2)
        {
            image1 = Image.FromFile(filename1) as Bitmap;
            image2 = Image.FromFile(filename2) as Bitmap;
        }

        /// <summary>
        /// Gets a collection of different pixels in two images.
        /// </summary>
        public IList<Point> GetDiffPixels()
        {
            // The diff count is the minimum size of the two images
            int minWidth = Math.Min(image1.Width, image2.Width);
            int minHeight = Math.Min(image1.Height, image2.Height);

            // Lock the bits in memory for faster retrieval
            BitmapData img1Data = image1.LockBits(
                new Rectangle(0, 0, minWidth, minHeight),
                ImageLockMode.ReadWrite, image1.PixelFormat);
            BitmapData img2Data = image2.LockBits(
                new Rectangle(0, 0, minWidth, minHeight),
                ImageLockMode.ReadWrite, image2.PixelFormat);



            List<Point> differentPixels = new List<Point>(); // This will hold the result

            for (int y = 0; y < minHeight; y++)
            {
                for (int x = 0; x < minWidth; x++)
                {
                    // Assumes 4 bytes per pixel in B,G,R,A order; each image is read with its
                    // own stride, and alpha is not compared.
                    int pixelIndex = (y * img1Data.Stride) + (x * 4);
                    int pixelIndex2 = (y * img2Data.Stride) + (x * 4);

                    if (Marshal.ReadByte(img1Data.Scan0, pixelIndex + 2) !=
                        Marshal.ReadByte(img2Data.Scan0, pixelIndex2 + 2) ||  // Red
                        Marshal.ReadByte(img1Data.Scan0, pixelIndex + 1) !=
                        Marshal.ReadByte(img2Data.Scan0, pixelIndex2 + 1) ||  // Green
                        Marshal.ReadByte(img1Data.Scan0, pixelIndex + 0) !=
                        Marshal.ReadByte(img2Data.Scan0, pixelIndex2 + 0))   // Blue
                    {
                        differentPixels.Add(new Point(x, y));
                    }

                }
            }


            image1.UnlockBits(img1Data);
            image2.UnlockBits(img2Data);
            return differentPixels;
        }

        /// <summary>
        /// Grows each cluster from the first remaining pixel by absorbing every pixel whose squared
        /// distance to the box is within distanceThreshold, repeating until none join. The
        /// threshold is therefore compared to a squared distance: a threshold of 4 allows a 2-pixel
        /// gap.
        /// </summary>
        public IEnumerable<Rectangle> GetDiffRectangles(double distanceThreshold)
        {
            var rectangles = new List<Rectangle>();

            var differentPixels = GetDiffPixels();

            while (differentPixels.Count > 0)
            {
                var cluster = new List<Point> { differentPixels[0] };
                differentPixels.RemoveAt(0);
                while (true)
                {
                    var left = cluster.Min(p => p.X);
                    var right = cluster.Max(p => p.X);
                    var top = cluster.Min(p => p.Y);
                    var bottom = cluster.Max(p => p.Y);
                    // A single point or line still gets width and height of at least 1; the
                    // box the distance is measured to ends at the last column and row, and the
                    // rectangle returned covers them.
                    var width = Math.Max(right - left, 1);
                    var height = Math.Max(bottom - top, 1);
                    var clusterBox = new Rectangle(left, top, width, height);
                    var joiningPoints = differentPixels.Where(
                        point => GetDistance(clusterBox, point) <=
                            distanceThreshold).ToList();
                    joiningPoints.ForEach(point => differentPixels.Remove(point));
                    if (joiningPoints.Count == 0)
                    {
                        rectangles.Add(new Rectangle(left, top, right - left + 1, bottom - top + 1));
                        break;
                    }
                    cluster.AddRange(joiningPoints);
                }
            }
            return rectangles;
        }

        /// <summary>
        /// Returns the squared distance from the point to the box, 0 when inside; e.g. 3 left and 4
        /// above gives 25.
        /// </summary>
        private static double GetDistance(Rectangle rect, Point p)
        {
            var xDistance = Math.Max(rect.Left - p.X, 0);
            xDistance = Math.Max(xDistance, p.X - rect.Right);
            var yDistance = Math.Max(rect.Top - p.Y, 0);
            yDistance = Math.Max(yDistance, p.Y - rect.Bottom);
            return xDistance * xDistance + yDistance * yDistance;
        }

        /// <summary>
        /// Releases both images, so their files can be written again.
        /// </summary>
        public void Dispose()
        {
            image1.Dispose();
            image2.Dispose();
        }

    }

}
