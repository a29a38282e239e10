/*
 * Tests DocumentScanner through scanimage and SANE's test backend. The constructor points
 * SANE_CONFIG_DIR at the sane folder beside the test assembly, so the expected devices are test:0
 * and test:1. Settings are passed as a JSON fragment without braces, and output files are named
 * from the given name with the page number put before the extension.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace DalraRa.Utilities.Tests;

/// <summary>
/// Scans with SANE's test backend, configured by stubs/sane: test:0 is a flatbed, test:1 a feeder that is
/// empty after 10 pages.
/// </summary>
public class DocumentScannerTests
{
   private readonly DocumentScanner _documentScanner = new();

   public DocumentScannerTests()
   {
      // This sets a process-wide variable; it is set again before each test because xUnit makes a
      // new instance for every test.
      Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", Path.Combine(AppContext.BaseDirectory, "sane"));
   }

   [Fact]
   public void GetDeviceListListsTheSaneDevices()
   {
      // Each device is a JSON fragment without braces; the name is the vendor and model as
      // reported by scanimage.
      Assert.Equal([
         "\"driver\": \"Sane\", \"id\": \"test:0\", \"name\": \"Noname frontend-tester\"",
         "\"driver\": \"Sane\", \"id\": \"test:1\", \"name\": \"Noname frontend-tester\""
      ], _documentScanner.GetDeviceList());
   }

   [Fact]
   public void ScansToImagesScansOnePageWithTheSettings()
   {
      using var files = new TestFiles();
      Assert.Equal(["scan1.png"], _documentScanner.ScansToImages("test:0", files.Folder, "scan.png",
         "\"dpi\": 100, \"bitDepth\": \"Grayscale\", \"pageSize\": \"100x50 mm\""));
      var imageInfo = Image.Identify(files["scan1.png"]);
      // 100 mm / 25.4 x 100 dpi = 393.7 and 50 mm gives 196.9; the ranges allow for rounding by
      // the backend. 8 bits per pixel means one gray channel.
      Assert.InRange(imageInfo.Width, 392, 395);
      Assert.InRange(imageInfo.Height, 195, 198);
      Assert.Equal(8, imageInfo.PixelType.BitsPerPixel);
   }

   [Fact]
   public void ScansToImagesNumbersEveryPageOfTheFeeder()
   {
      using var files = new TestFiles();
      var fileNames = _documentScanner.ScansToImages("test:1", files.Folder, "scan.jpg",
         "\"dpi\": 20, \"paperSource\": \"Feeder\"");
      // The feeder's 10 pages are numbered 1 to 10, and the .jpg extension makes each file JPEG.
      Assert.Equal(Enumerable.Range(1, 10).Select(i => $"scan{i}.jpg"), fileNames);
      Assert.All(fileNames, fileName => Assert.Equal("JPEG", Image.DetectFormat(files[fileName]).Name));
   }

   [Fact]
   public void ScansToImagesWritesTheFormatsDepthsAndDefaults()
   {
      using var files = new TestFiles();
      _documentScanner.ScansToImages("test:0", files.Folder, "scan.tiff", "");
      // With empty settings the defaults apply: 200 mm / 25.4 x 300 dpi = 2362.2, which gives 2362
      // pixels each way; 24 bits is three 8-bit color channels.
      var imageInfo = Image.Identify(files["scan1.tiff"]);
      // 300 dpi in color over A4, as far as the device reaches (200 x 200 mm).
      Assert.Equal((2362, 2362, 24), (imageInfo.Width, imageInfo.Height, imageInfo.PixelType.BitsPerPixel));
      _documentScanner.ScansToImages("test:0", files.Folder, "scan.bmp", "\"dpi\": 20");
      Assert.Equal("BMP", Image.DetectFormat(files["scan1.bmp"]).Name);
      _documentScanner.ScansToImages("test:0", files.Folder, "scan.jpeg2000", "\"dpi\": 20");
      // The first 8 bytes are the start of the JPEG 2000 signature box, so the .jpeg2000 extension
      // produced a JPEG 2000 file.
      Assert.Equal("\0\0\0\x0cjP  "u8.ToArray(), File.ReadAllBytes(files["scan1.jpeg2000"])[..8]);
      _documentScanner.ScansToImages("test:0", files.Folder, "bw.png", "\"dpi\": 20, \"bitDepth\": \"BlackAndWhite\"");
      using var image = Image.Load<L8>(files["bw1.png"]);
      // This collects every distinct gray value; black and white must leave exactly the values 0
      // and 255.
      var values = new HashSet<byte>();
      image.ProcessPixelRows(rows =>
      {
         for (var y = 0; y != rows.Height; y++)
            foreach (var pixel in rows.GetRowSpan(y)) values.Add(pixel.PackedValue);
      });
      Assert.Equal([(byte)0, (byte)255], values.Order());
   }

   [Theory]
   [InlineData("test:0", "scan", "")]
   [InlineData("test:0", "scan.gif", "")]
   [InlineData("nosuch", "scan.png", "")]
   [InlineData("test:0", "scan.png", "\"bitDepth\": \"Sepia\"")]
   [InlineData("test:0", "scan.png", "\"pageSize\": \"huge\"")]
   [InlineData("test:0", "scan.png", "\"dpi\": \"x\"")]
   [InlineData("test:0", "scan.png", "\"paperSource\": \"Duplex\"")]
   public void ScansToImagesGivesNothingForWrongSettings(string deviceId, string fileName, string settings)
   {
      using var files = new TestFiles();
      Assert.Empty(_documentScanner.ScansToImages(deviceId, files.Folder, fileName, settings));
      Assert.NotEmpty(files.NewLogLines());
   }
}
