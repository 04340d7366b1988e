/*
 * Checks the ResizeImage overloads on real JPEGs. Each test writes a solid-colour image of known
 * size with ImageSharp, passes it through one overload and decodes the output to compare pixel
 * sizes. The expected sizes keep the aspect ratio, scaling the longer side to its limit and the
 * other side in proportion.
 */
using System.IO;
using DrareTor.Droid.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Tests
{
    public class ImageServicesTests
    {
        readonly ImageServices resizer = new ImageServices();

        /// <summary>Writes a width x height JPEG into a new folder and returns its path.</summary>
        static string NewJpeg(int width, int height)
        {
            // A new folder per image keeps the Min file and the directory listing checks free of
            // other tests' files.
            string path = Path.Combine(TestDevice.NewFolder(), "photo.jpg");
            using (var image = new Image<Rgba32>(width, height, new Rgba32(200, 40, 40)))
                image.SaveAsJpeg(path);
            return path;
        }

        static (int, int) SizeOf(byte[] jpeg)
        {
            using (var image = Image.Load(jpeg))
                return (image.Width, image.Height);
        }

        // Landscape fits its width, portrait its height.
        [Theory]
        [InlineData(400, 300, 80, 60)]
        [InlineData(300, 400, 60, 80)]
        public void StreamOverloadFitsTheLongerSide(int width, int height, int newWidth, int newHeight)
        {
            // For 400 x 300 into an 80 x 80 box the scale is 80 / 400 = 0.2, giving 80 x 60; the
            // portrait case mirrors it.
            using (var source = File.OpenRead(NewJpeg(width, height)))
                Assert.Equal((newWidth, newHeight), SizeOf(resizer.ResizeImage(source, 80f, 80f, 60)));
        }

        [Theory]
        [InlineData(400, 300, 200, 150)]
        [InlineData(300, 400, 150, 200)]
        public void PathOverloadWritesTheMinFileBesideTheSource(int width, int height, int newWidth, int newHeight)
        {
            string source = NewJpeg(width, height);
            // A file holding text already has the Min name; the size check below shows that the
            // overload overwrites it with the thumbnail.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(source), "Minphoto.jpg"), "an earlier thumbnail");

            string result = resizer.ResizeImage(source, 200f, 200f, 70);

            Assert.Equal(Path.Combine(Path.GetDirectoryName(source), "Minphoto.jpg"), result);
            Assert.Equal((newWidth, newHeight), SizeOf(File.ReadAllBytes(result)));
            // The source keeps its own size, so the thumbnail is a separate file.
            Assert.Equal((width, height), SizeOf(File.ReadAllBytes(source)));
        }

        [Theory]
        [InlineData(400, 300, 390, 292)]
        [InlineData(300, 400, 292, 390)]
        public void ShrinkOverloadTakesTenPixelsOffTheLongerSideAndWritesNothing(int width, int height, int newWidth, int newHeight)
        {
            string source = NewJpeg(width, height);

            // The longer side becomes 400 - 10 = 390, and 300 * 390 / 400 = 292.5 comes out as
            // 292.
            Assert.Equal((newWidth, newHeight), SizeOf(resizer.ResizeImage(source, 90)));
            // Only the source remains in the folder, because this overload returns bytes and
            // writes no file.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(source)));
        }

        [Fact]
        public void MemoryStreamOverloadIsRewoundToTheStart()
        {
            using (var source = File.OpenRead(NewJpeg(400, 300)))
            using (Stream result = resizer.ResizeImageAsMemoryStream(source, 100f, 100f, 80))
            {
                // 400 x 300 into a 100 x 100 box gives 100 x 75, read straight from the returned
                // stream without seeking.
                Assert.Equal(0, result.Position);
                using (var image = Image.Load(result))
                    Assert.Equal((100, 75), (image.Width, image.Height));
            }
        }
    }
}
