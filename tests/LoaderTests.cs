using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using WELLEVIK;
using Xunit;

namespace BRIVAVIK.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void LoaderExeLoadsResizesRotatesAndCopiesImages()
        {
            string folder = TestImages.NewFolder();
            var solid = Color.FromArgb(200, 100, 50);
            string[] files =
            {
                TestImages.Write(folder, "a.jpg", 64, 48, (x, y) => solid, ImageFormat.Jpeg),
                TestImages.Write(folder, "b.png", 64, 48, (x, y) => solid, ImageFormat.Png),
                TestImages.Write(folder, "c.bmp", 64, 48, (x, y) => solid, ImageFormat.Bmp),
            };
            foreach (string file in files)
                using (var loader = new Loader(file, ColorSpace.sRGB))
                {
                    loader.LoadImage();
                    Assert.Equal(OperationStatus.Success, loader.Status);
                    Assert.Equal(64, loader.ImageData.Width);
                    Assert.Equal(48, loader.ImageData.Height);
                    Assert.Equal(1, loader.ImageData.ImagesCount);
                    Assert.InRange(loader.ImageData.Average[0], TestImages.Luma(solid) - 0.02f, TestImages.Luma(solid) + 0.02f);
                }

            string ramp = TestImages.Write(folder, "ramp.png", 64, 48, (x, y) => Color.FromArgb(x * 4, y * 4, 0), ImageFormat.Png);
            using (var loader = new Loader(ramp, ColorSpace.sRGB))
            using (var buffer = new MapBuffer(32, 24))
            {
                loader.LoadImage();
                loader.ResizeImage(2);
                Assert.Equal(32, loader.ImageData.Width);
                Assert.Equal(24, loader.ImageData.Height);

                loader.CopyImageTo(buffer.FileName, SelectedImage.First);
                Assert.Equal(OperationStatus.Success, loader.Status);
                Assert.Equal(32, Marshal.ReadInt32(buffer.Pointer));
                // Pixel (5, 3) averages source pixels 10..11 and 6..7.
                Assert.Equal(42f / 255, TestImages.Pixel(buffer, 5, 3)[0], 3);
                Assert.Equal(26f / 255, TestImages.Pixel(buffer, 5, 3)[1], 3);

                loader.Coordinates = new Coordinates { X1 = 2, Y1 = 1 };
                loader.RotateImage();
                loader.CopyImageTo(buffer.FileName, SelectedImage.First);
                Assert.Equal(42f / 255, TestImages.Pixel(buffer, 7, 4)[0], 3);
                Assert.Equal(26f / 255, TestImages.Pixel(buffer, 7, 4)[1], 3);

                Marshal.Copy(new[] { 1f, 0.5f, 0.25f }, 0, buffer.Pointer + 8, 3);
                loader.CopyImageFrom(buffer.FileName, SelectedImage.First);
                Marshal.Copy(new[] { 0f, 0f, 0f }, 0, buffer.Pointer + 8, 3);
                loader.CopyImageTo(buffer.FileName, SelectedImage.First);
                Assert.Equal(new[] { 1f, 0.5f, 0.25f }, TestImages.Pixel(buffer, 0, 0));
            }

            using (var loader = new Loader(Path.Combine(folder, "missing.jpg"), ColorSpace.sRGB))
            {
                loader.LoadImage();
                Assert.Equal(OperationStatus.Error, loader.Status);
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A parent that closes loader.exe's input sends nothing more, so loader.exe ends.
        /// </summary>
        [Fact]
        public void LoaderExeEndsWhenItsInputCloses()
        {
            string folder = TestImages.NewFolder();
            string file = TestImages.Write(folder, "a.png", 8, 8, (x, y) => Color.Gray, ImageFormat.Png);
            var info = new ProcessStartInfo(Path.Combine(Program.Path, "loader.exe"), "\"" + file + "\" " + Process.GetCurrentProcess().Id)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var loader = Process.Start(info))
            {
                loader.StandardInput.Close();
                bool ended = loader.WaitForExit(10000);
                if (!ended) loader.Kill();
                Assert.True(ended);
            }
            Directory.Delete(folder, true);
        }
    }
}
