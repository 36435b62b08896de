using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using WELLEVIK;

namespace BRIVAVIK.Tests
{
    /// <summary>
    /// Files the tests make: images of known pixels, in a folder of their own.
    /// </summary>
    static class TestImages
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "brivavik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string name, int width, int height, Func<int, int, Color> pixel, ImageFormat format)
        {
            string file = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, pixel(x, y));
                bitmap.Save(file, format);
            }
            return file;
        }

        /// <summary>
        /// A scene with detail everywhere, its brightness times exposure, seen moved by (dx, dy).
        /// </summary>
        public static Color Scene(int x, int y, float exposure, int dx = 0, int dy = 0)
        {
            x -= dx;
            y -= dy;
            float v = 0.25f + 0.2f * (float)Math.Sin(x * 0.45) * (float)Math.Cos(y * 0.3) + ((x / 8 + y / 8) % 2 == 0 ? 0.1f : -0.1f);
            int c = (int)Math.Max(0, Math.Min(255, v * exposure * 255));
            return Color.FromArgb(c, c, c);
        }

        public static float Luma(Color c)
        {
            return (0.299f * c.R + 0.587f * c.G + 0.114f * c.B) / 255f;
        }

        /// <summary>
        /// The float RGB pixel at (x, y) that the engine wrote after the map buffer's header.
        /// </summary>
        public static float[] Pixel(MapBuffer buffer, int x, int y)
        {
            int width = Marshal.ReadInt32(buffer.Pointer);
            var pixel = new float[3];
            Marshal.Copy(buffer.Pointer + 8 + (y * width + x) * 12, pixel, 0, 3);
            return pixel;
        }
    }

    /// <summary>
    /// Counts what the manager reports.
    /// </summary>
    class TestProgress : IProgress
    {
        public int Max;
        public int Value;

        public void Init(string label, int max) { Max = max; Value = 0; }
        public void SetValue(int value) { Value = value; }
        public void SetValue(string label, int maxValue, int value) { Max = maxValue; Value = value; }
        public void Increase() { Value++; }
        public bool Show() { return true; }
        public void Hide() { }
        public void Close(bool result) { }
        public event EventHandler Cancel { add { } remove { } }
        public void Dispose() { }
    }
}
