using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WELLEVIK;
using Xunit;

namespace BRIVAVIK.Tests
{
    public class ExifTests
    {
        [Fact]
        public void ExifReadsThePhotosTagsThroughExiftool()
        {
            string folder = TestImages.NewFolder();
            string plain = TestImages.Write(folder, "plain.jpg", 16, 16, (x, y) => Color.Gray, ImageFormat.Jpeg);
            string tagged = Path.Combine(folder, "tagged.jpg");
            File.Copy(plain, tagged);
            using (var exiftool = Process.Start(new ProcessStartInfo("exiftool",
                "-q -overwrite_original -Make=Maker -Model=\"Model 1\" -ExposureTime=1/250 -FNumber=4 -ISO=200 -FocalLength=50 " +
                "-ExposureProgram#=3 -DateTimeOriginal=\"2020:01:02 03:04:05\" -GPSLatitude=52.52 -GPSLatitudeRef=N \"" + tagged + "\"") { UseShellExecute = false }))
                exiftool.WaitForExit();

            var exif = new Exif(tagged);
            Assert.Equal("Maker", exif.CameraMaker);
            Assert.Equal("Model 1", exif.CameraModel);
            Assert.Equal("2020:01:02 03:04:05", exif.DateTimeGenerated);
            Assert.Equal((ushort)200, exif.ISO);
            Assert.Equal((250UL << 32) + 1, exif.ExposureTime.Value);
            Assert.Equal("4.0", exif.FNumber.ToString());
            Assert.Equal((10UL << 32) + 500, exif.FocalLength.Value);
            Assert.Equal((ushort)3, exif.ExposureProgram.Value);
            Assert.Equal(new ulong[] { (1UL << 32) + 52, (1UL << 32) + 31, (100UL << 32) + 1200 }, exif.GPSLatitude.Values);
            Assert.Equal("N", exif.GPSLatitudeRef);

            Exif copy = Exif.FromArray(exif.ToArray());
            Assert.Equal("Maker", copy.CameraMaker);
            Assert.Equal(exif.ISO, copy.ISO);
            Assert.Equal(exif.ExposureTime.Value, copy.ExposureTime.Value);
            Assert.Equal(exif.GPSLatitude.Values, copy.GPSLatitude.Values);

            var none = new Exif(plain);
            Assert.Null(none.CameraMaker);
            Assert.Null(none.ISO);
            Assert.Null(none.ExposureTime.Value);
            Directory.Delete(folder, true);
        }
    }
}
