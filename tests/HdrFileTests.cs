using System.IO;
using WELLEVIK;
using Xunit;

namespace BRIVAVIK.Tests
{
    public class HdrFileTests
    {
        /// <summary>
        /// data/small.hdr and data/small.exr hold the same 16 x 8 image: red x/4, green y/4, blue 1.5.
        /// </summary>
        [Theory]
        [InlineData("small.hdr")]
        [InlineData("small.exr")]
        public void LoaderExeReadsRadianceAndOpenExrFiles(string name)
        {
            string file = Path.Combine(Program.Path, "data", name);
            using (var loader = new Loader(file, ColorSpace.sRGB))
            {
                loader.LoadImage();
                Assert.Equal(OperationStatus.Success, loader.Status);
                Assert.Equal(ImageType.HDR, loader.ImageData.ImageType);
                Assert.Equal(16, loader.ImageData.Width);
                Assert.Equal(8, loader.ImageData.Height);
                Assert.Equal(0.299f * 1.875f + 0.587f * 0.875f + 0.114f * 1.5f, loader.ImageData.Average[0], 2);
            }
        }
    }
}
