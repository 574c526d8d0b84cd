using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace BRATANIX.Tests
{
    // The image check that SetSplashAction2 makes
    public class GCITests
    {
        // Saves a PNG of the given size in a temporary file
        private static string SavePng(int width, int height)
        {
            var path = Path.GetTempFileName();
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        // 480x272 is valid, 272x480 only with portrait, and a file that is no image never
        [Fact]
        public void IsFileValidTakesOnlyTheScreenSize()
        {
            Assert.True(GCI.IsFileValid(SavePng(480, 272)));

            var tall = SavePng(272, 480);
            Assert.False(GCI.IsFileValid(tall));
            Assert.True(GCI.IsFileValid(tall, true));

            // Like the PNGs, this file ends in .tmp, so only its content can make the check fail.
            var text = Path.GetTempFileName();
            File.WriteAllText(text, "not an image");
            Assert.False(GCI.IsFileValid(text));
        }
    }
}
