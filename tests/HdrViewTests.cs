using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using WELLEVIK;
using Xunit;

namespace BRIVAVIK.Tests
{
    [Collection("Parameters.Current")]
    public class HdrViewTests
    {
        const int Width = 8, Height = 4;

        /// <summary>
        /// Greys that brighten to the right, and one reddish pixel at (7, 3).
        /// </summary>
        static unsafe HDR NewImage()
        {
            BufferHDR* buffer = null;
            HDREngine.NewBufferHDR(&buffer, Width, Height);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    buffer->Data[y][x] = new PointHDR { Y = (ushort)(x * 6000), U = 128, V = 128 };
            buffer->Data[3][7] = new PointHDR { Y = 30000, U = 170, V = 128 };
            var hdr = new HDR(buffer, Width, Height);
            HDREngine.DeleteBufferHDR(&buffer);
            return hdr;
        }

        static Bitmap Render(HDR hdr)
        {
            var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            int px = 0, py = 0, sx = 0, sy = 0;
            hdr.Update(bitmap, new Point(0, 0), new Size(Width, Height), 1f, ref px, ref py, ref sx, ref sy);
            Assert.Equal(Width, sx);
            Assert.Equal(Height, sy);
            return bitmap;
        }

        [Fact]
        public void UpdateRendersTheImageWithTheCurrentParameters()
        {
            using (HDR hdr = NewImage())
            {
                Parameters.Original = true;
                Parameters.SetValues(Parameters.Dramatic);
                Bitmap original = Render(hdr);
                Assert.Equal(Width, hdr.ThumbnailBitmap.Width);
                Assert.Equal((int)(3 * 6000 / 257f + 0.5f), original.GetPixel(3, 0).R);
                Assert.Equal(original.GetPixel(3, 0).R, original.GetPixel(3, 0).B);
                Assert.True(original.GetPixel(7, 3).R > original.GetPixel(7, 3).G);

                Parameters.Original = false;
                Parameters neutral = Parameters.Neutral;
                Parameters.SetValues(neutral);
                Assert.Equal(original.GetPixel(3, 0), Render(hdr).GetPixel(3, 0));

                neutral.Brightness = 50;
                Parameters.SetValues(neutral);
                Bitmap brighter = Render(hdr);
                Assert.InRange(brighter.GetPixel(3, 0).R, original.GetPixel(3, 0).R * 1.41f - 1, original.GetPixel(3, 0).R * 1.41f + 1);
                Assert.Equal(brighter.GetPixel(3, 0), hdr.ThumbnailBitmap.GetPixel(3, 0));

                // A brightness curve of +100 at every hue doubles the pixels.
                Parameters curve = Parameters.Neutral;
                curve.BrightnessPoints = new List<PointLCH> { new PointLCH(0, 100f, 30) };
                Bitmap preset = hdr.GetPresetBitmap(curve);
                Assert.InRange(preset.GetPixel(3, 0).R, original.GetPixel(3, 0).R * 2 - 1, original.GetPixel(3, 0).R * 2 + 1);

                ColorRGB white = hdr.GetWhiteColor(7, 3);
                Assert.True(white.R < 1 && white.G > 1 && white.B > 1);
                ColorRGB grey = hdr.GetColor(3, 0);
                Assert.Equal(grey.R, grey.B, 3);
                Assert.Equal(3 * 6000 / 257f, grey.R, 0);
            }
        }

        [Fact]
        public void ResampleWrapsTheCurveRoundTheHues()
        {
            var table = new float[360];
            ResamplingService.Resample(new List<PointLCH> { new PointLCH(350, 100f, 30), new PointLCH(10, -100f, 30), new PointLCH(180, 50f, 30) }, table);
            Assert.Equal(100f, table[350], 3);
            Assert.Equal(-100f, table[10], 3);
            Assert.Equal(0f, table[0], 3);
            Assert.True(table[355] > 0 && table[5] < 0);
            Assert.Equal(50f, table[180], 3);

            ResamplingService.Resample(new List<PointLCH>(), table);
            Assert.All(table, value => Assert.Equal(0f, value));
        }
    }
}
