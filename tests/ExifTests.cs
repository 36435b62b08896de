/*
 * Checks that Exif reads tags from small gray JPEGs that exiftool tagged on the command line, and
 * that a copy through ToArray and FromArray keeps them. Rationals are compared as ulongs, with the
 * denominator in the high 32 bits and the numerator in the low 32 bits, so 1/250 is (250 << 32) +
 * 1. The tests need exiftool on the PATH.
 */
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
            // ExposureProgram# writes the number 3 itself, not a printed name.
            Tag(tagged, "-Make=Maker -Model=\"Model 1\" -ExposureTime=1/250 -FNumber=4 -ISO=200 -FocalLength=50 " +
                "-ExposureProgram#=3 -DateTimeOriginal=\"2020:01:02 03:04:05\" -GPSLatitude=52.52 -GPSLatitudeRef=N");

            var exif = new Exif(tagged);
            Assert.Equal("Maker", exif.CameraMaker);
            Assert.Equal("Model 1", exif.CameraModel);
            Assert.Equal("2020:01:02 03:04:05", exif.DateTimeGenerated);
            Assert.Equal((ushort)200, exif.ISO);
            Assert.Equal((250UL << 32) + 1, exif.ExposureTime.Value);
            Assert.Equal("4.0", exif.FNumber.ToString());
            // A focal length of 50 comes back as 500/10.
            Assert.Equal((10UL << 32) + 500, exif.FocalLength.Value);
            Assert.Equal((ushort)3, exif.ExposureProgram.Value);
            // 52.52 degrees is 52 degrees and 0.52 * 60 = 31.2 minutes, so 31 minutes and 0.2 * 60
            // = 12 seconds, kept as 1200/100.
            Assert.Equal(new ulong[] { (1UL << 32) + 52, (1UL << 32) + 31, (100UL << 32) + 1200 }, exif.GPSLatitude.Values);
            Assert.Equal("N", exif.GPSLatitudeRef);

            Exif copy = Exif.FromArray(exif.ToArray());
            Assert.Equal("Maker", copy.CameraMaker);
            Assert.Equal(exif.ISO, copy.ISO);
            Assert.Equal(exif.ExposureTime.Value, copy.ExposureTime.Value);
            Assert.Equal(exif.GPSLatitude.Values, copy.GPSLatitude.Values);

            // An untagged file gives nulls: the rational objects exist, but their Value is null.
            var none = new Exif(plain);
            Assert.Null(none.CameraMaker);
            Assert.Null(none.ISO);
            Assert.Null(none.ExposureTime.Value);
            // The folder is removed only when every assert passes.
            Directory.Delete(folder, true);
        }

        static void Tag(string file, string tags)
        {
            // -overwrite_original keeps exiftool from leaving a backup copy beside the file, and
            // -q silences its report.
            using (var exiftool = Process.Start(new ProcessStartInfo("exiftool", "-q -overwrite_original " + tags + " \"" + file + "\"") { UseShellExecute = false }))
                exiftool.WaitForExit();
        }

        /// <summary>
        /// The forms exiftool prints: exposure compensation as a fraction or a signed decimal, a
        /// long exposure as a decimal, GPS values without their reference tags, apertures as
        /// f-numbers, which the ApertureValue tags hold in APEX units.
        /// </summary>
        [Fact]
        public void ExifReadsEveryFormThatExiftoolPrints()
        {
            string folder = TestImages.NewFolder();
            string fraction = TestImages.Write(folder, "fraction.jpg", 16, 16, (x, y) => Color.Gray, ImageFormat.Jpeg);
            string decimals = TestImages.Write(folder, "decimals.jpg", 16, 16, (x, y) => Color.Gray, ImageFormat.Jpeg);
            Tag(fraction, "-ExposureCompensation=-2/3 -FNumber=5.6 -MaxApertureValue=2.8");
            Tag(decimals, "-ExposureCompensation=-0.7 -ExposureTime=0.5 -GPSAltitude=123.4 -GPSLatitude=52.52 -GPSLongitude=13.4");

            var exif = new Exif(fraction);
            // The negative numerator sits in the low 32 bits as two's complement, so the int cast
            // gives back -2 and the shift gives the denominator 3.
            Assert.Equal(-2, (int)exif.ExposureBias.Value);
            Assert.Equal(3, (int)(exif.ExposureBias.Value >> 32));
            // FNumber 5.6 is 2 * log2(5.6) = 4.97 in APEX units, and a maximum aperture of 2.8
            // gives 2.97.
            Assert.Equal("4.97", exif.ApertureValue.ToString());
            Assert.Equal("2.97", exif.MaxApertureValue.ToString());

            exif = new Exif(decimals);
            Assert.Equal(-7, (int)exif.ExposureBias.Value);
            Assert.Equal(10, (int)(exif.ExposureBias.Value >> 32));
            // 0.5 seconds becomes 5/10, and an altitude of 123.4 becomes 1234/10.
            Assert.Equal((10UL << 32) + 5, exif.ExposureTime.Value);
            Assert.Equal((10UL << 32) + 1234, exif.GPSAltitude.Value);
            // No GPSAltitudeRef was written, so it stays null even though the altitude is set.
            Assert.Null(exif.GPSAltitudeRef.Value);
            Assert.Equal(new ulong[] { (1UL << 32) + 52, (1UL << 32) + 31, (100UL << 32) + 1200 }, exif.GPSLatitude.Values);
            Assert.Null(exif.GPSLatitudeRef);
            // 13.4 degrees is 13 degrees and 0.4 * 60 = 24 minutes, with seconds 0/100.
            Assert.Equal(new ulong[] { (1UL << 32) + 13, (1UL << 32) + 24, (100UL << 32) + 0 }, exif.GPSLongitude.Values);
            Directory.Delete(folder, true);
        }
    }
}
