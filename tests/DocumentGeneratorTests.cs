/*
 * Tests DocumentGenerator with single-color PNGs written into a temporary folder. PDFs are checked
 * through their page sizes and rendered pixels, and resized images through the sizes that
 * ImageSharp reads from them. Failures are detected by the log lines gained during the test,
 * because the methods do not throw.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace DalraRa.Utilities.Tests;

public class DocumentGeneratorTests
{
   private readonly DocumentGenerator _documentGenerator = new();

   private static string Png(TestFiles files, string fileName, int width, int height, Color color)
   {
      using var image = new Image<Rgba32>(width, height, color);
      image.SaveAsPng(files[fileName]);
      return files[fileName];
   }

   [Fact]
   public void ImagesToPdfPagesFitsEachImageInsideTheMarginsOfAnA4Page()
   {
      using var files = new TestFiles();
      // The blank path between the two images is skipped, since the document still has exactly 2
      // pages.
      _documentGenerator.ImagesToPdfPages([Png(files, "land.png", 1200, 800, Color.Red), " ",
         Png(files, "port.png", 600, 1000, Color.Blue)], files["out.pdf"]);
      using (var document = DtronixPdf.PdfDocument.Load(files["out.pdf"]))
      using (var page = document.GetPage(1))
      {
         Assert.Equal(2, document.Pages);
         Assert.Equal(595.3F, page.Width, 0.1F);
         Assert.Equal(841.9F, page.Height, 0.1F);
      }
      // Rendered at 3 pixels a point: the margin is 85 pixels, the landscape image 1616 x 1077, the
      // portrait one 1413 x 2356, both at the top left.
      var pages = TestFiles.RenderPdf(files["out.pdf"]);
      // Derivation: 595.3 x 841.9 points times 3 gives 1786 x 2526 pixels. The landscape image
      // gets the width 1786 - 2 x 85 = 1616 and keeps 3:2, so 1077. The portrait image gets the
      // height 2526 - 170 = 2356 and keeps 3:5, so 1413. Pixel 80 lies in the margin and pixel 90
      // inside the image.
      Assert.Equal(new Rgba32(255, 255, 255), pages[0][80, 80]);
      Assert.Equal(new Rgba32(255, 0, 0), pages[0][90, 90]);
      // This is just inside the red image's bottom-right corner at 85 + 1616 = 1701, 85 + 1077 =
      // 1162; row 1170 below that is background.
      Assert.Equal(new Rgba32(255, 0, 0), pages[0][1695, 1157]);
      Assert.Equal(new Rgba32(255, 255, 255), pages[0][90, 1170]);
      // This is just inside the blue image's corner at 85 + 1413 = 1498, 85 + 2356 = 2441; column
      // 1510 lies to its right.
      Assert.Equal(new Rgba32(0, 0, 255), pages[1][1493, 2436]);
      Assert.Equal(new Rgba32(255, 255, 255), pages[1][1510, 90]);
   }

   [Fact]
   public void ImagesToPdfPagesWritesNoPdfForAnUnreadableImage()
   {
      using var files = new TestFiles();
      File.WriteAllText(files["bad.png"], "no image");
      // One unreadable input is enough for no PDF to be written at all, even though the first
      // image is valid.
      _documentGenerator.ImagesToPdfPages([Png(files, "a.png", 10, 10, Color.Red), files["bad.png"]], files["out.pdf"]);
      Assert.False(File.Exists(files["out.pdf"]));
      Assert.Contains(files.NewLogLines(), line => line.Contains("An exception occurred"));
   }

   [Fact]
   public void MaximizeImageShrinksTheLongestSideInPlace()
   {
      using var files = new TestFiles();
      // The longest side is scaled to 1000 and the ratio is kept: 4000 x 3000 becomes 1000 x 750,
      // and 1500 x 3000 becomes 500 x 1000.
      _documentGenerator.MaximizeImage(Png(files, "wide.png", 4000, 3000, Color.Red), 1000);
      _documentGenerator.MaximizeImage(Png(files, "tall.png", 1500, 3000, Color.Red), 1000);
      var wide = Image.Identify(files["wide.png"]);
      var tall = Image.Identify(files["tall.png"]);
      Assert.Equal((1000, 750), (wide.Width, wide.Height));
      Assert.Equal((500, 1000), (tall.Width, tall.Height));
   }

   [Fact]
   public void MaximizeImageLeavesASmallImageAloneAndLogsAMissingOne()
   {
      using var files = new TestFiles();
      // The 20 ms pause makes a rewrite show up as a later write time. An unchanged time therefore
      // means that a longest side equal to the limit leaves the file untouched.
      var written = File.GetLastWriteTimeUtc(Png(files, "small.png", 1000, 400, Color.Red));
      Thread.Sleep(20);
      _documentGenerator.MaximizeImage(files["small.png"], 1000);
      Assert.Equal(written, File.GetLastWriteTimeUtc(files["small.png"]));
      // A missing file is logged rather than thrown.
      _documentGenerator.MaximizeImage(files["missing.png"], 1000);
      Assert.Contains(files.NewLogLines(), line => line.Contains("An exception occurred"));
   }
}
