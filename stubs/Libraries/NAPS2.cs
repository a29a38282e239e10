// Replacement for the packages NAPS2.Sdk and NAPS2.Images.ImageSharp, which are not served here: scanning
// through SANE's command-line frontend scanimage (Debian's sane-utils), with the members that the library
// calls. Pages are written by scanimage as PNG and held as ImageSharp images; JPEG 2000, which ImageSharp
// can't write, is written by opj_compress (Debian's libopenjp2-tools).
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using NAPS2.Images;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace NAPS2.Images.ImageSharp
{
   public class ImageSharpImageContext
   {
   }
}

namespace NAPS2.Images
{
   public enum ImageFileFormat
   {
      Bmp,
      Jpeg,
      Jpeg2000,
      Png,
      Tiff
   }

   /// <summary>
   /// A scanned page.
   /// </summary>
   public class ProcessedImage : IDisposable
   {
      private readonly Image _image;

      internal ProcessedImage(Image image)
      {
         _image = image;
      }

      public void Save(string path, ImageFileFormat imageFileFormat)
      {
         switch (imageFileFormat)
         {
            case ImageFileFormat.Bmp: _image.SaveAsBmp(path); break;
            case ImageFileFormat.Jpeg: _image.SaveAsJpeg(path); break;
            case ImageFileFormat.Png: _image.SaveAsPng(path); break;
            case ImageFileFormat.Tiff: _image.SaveAsTiff(path); break;
            case ImageFileFormat.Jpeg2000:
               // opj_compress takes only the extensions jp2 and j2k, so it writes a temporary file.
               var folder = Directory.CreateTempSubdirectory("jpeg2000").FullName;
               try
               {
                  var pngPath = Path.Combine(folder, "page.png");
                  var jp2Path = Path.Combine(folder, "page.jp2");
                  _image.SaveAsPng(pngPath);
                  ExternalProgram.Run("opj_compress", ["-i", pngPath, "-o", jp2Path]);
                  File.Move(jp2Path, path, true);
               }
               finally
               {
                  Directory.Delete(folder, true);
               }
               break;
         }
      }

      public void Dispose()
      {
         _image.Dispose();
      }
   }

   internal static class ExternalProgram
   {
      /// <summary>
      /// Runs the program and returns its output; a program that fails throws with its error message.
      /// </summary>
      public static string Run(string fileName, IEnumerable<string> arguments)
      {
         var startInfo = new ProcessStartInfo(fileName, arguments)
         {
            RedirectStandardOutput = true,
            RedirectStandardError = true
         };
         using var process = Process.Start(startInfo)!;
         var error = process.StandardError.ReadToEndAsync();
         var output = process.StandardOutput.ReadToEnd();
         process.WaitForExit();
         if (process.ExitCode != 0)
            throw new ApplicationException($"{fileName} failed with exit code {process.ExitCode}: {error.Result.Trim()}");
         return output;
      }
   }
}

namespace NAPS2.Scan
{
   public enum Driver
   {
      Sane
   }

   public enum PaperSource
   {
      Auto,
      Flatbed,
      Feeder,
      Duplex
   }

   public enum BitDepth
   {
      Color,
      Grayscale,
      BlackAndWhite
   }

   public class PageSize
   {
      private static readonly Regex SizePattern = new(@"^(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?) (mm|cm|in)$");

      private PageSize(decimal widthInMm, decimal heightInMm)
      {
         WidthInMm = widthInMm;
         HeightInMm = heightInMm;
      }

      public static PageSize A4 { get; } = new(210, 297);

      public decimal WidthInMm { get; }
      public decimal HeightInMm { get; }

      /// <summary>
      /// Reads "&lt;width&gt;x&lt;height&gt; &lt;unit&gt;" with unit mm, cm or in, for example "8.5x11 in";
      /// anything else gives null.
      /// </summary>
      public static PageSize? Parse(string size)
      {
         var match = SizePattern.Match(size);
         if (!match.Success) return null;
         var mmPerUnit = match.Groups[3].Value switch { "mm" => 1m, "cm" => 10m, _ => 25.4m };
         return new PageSize(decimal.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * mmPerUnit,
            decimal.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * mmPerUnit);
      }
   }

   public class ScanDevice
   {
      public ScanDevice(Driver driver, string id, string name)
      {
         Driver = driver;
         ID = id;
         Name = name;
      }

      public Driver Driver { get; }
      public string ID { get; }
      public string Name { get; }
   }

   public class ScanOptions
   {
      public ScanDevice? Device { get; set; }
      public PaperSource PaperSource { get; set; }
      public PageSize? PageSize { get; set; }
      public int Dpi { get; set; }
      public BitDepth BitDepth { get; set; }
   }

   public class ScanningContext : IDisposable
   {
      public ScanningContext(Images.ImageSharp.ImageSharpImageContext imageContext)
      {
      }

      public void Dispose()
      {
      }
   }

   public class ScanController
   {
      public ScanController(ScanningContext scanningContext)
      {
      }

      /// <summary>
      /// Lists the SANE devices, with the SANE device name as the ID and vendor and model as the name.
      /// </summary>
      public Task<List<ScanDevice>> GetDeviceList()
      {
         return Task.Run(() =>
         {
            var devices = new List<ScanDevice>();
            foreach (var line in ExternalProgram.Run("scanimage", ["-f", "%d\t%v %m%n"])
               .Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
               var fields = line.Split('\t');
               devices.Add(new ScanDevice(Driver.Sane, fields[0], fields[1]));
            }
            return devices;
         });
      }

      /// <summary>
      /// Scans one page from Auto and Flatbed, and every page until the feeder is empty from Feeder and
      /// Duplex, in scan order.
      /// </summary>
      public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options)
      {
         var folder = Directory.CreateTempSubdirectory("scan").FullName;
         try
         {
            List<string> arguments =
            [
               "-d", options.Device!.ID, "--format=png", "--batch=" + Path.Combine(folder, "%d.png"),
               "--resolution", options.Dpi.ToString(CultureInfo.InvariantCulture),
               "-x", options.PageSize!.WidthInMm.ToString(CultureInfo.InvariantCulture),
               "-y", options.PageSize.HeightInMm.ToString(CultureInfo.InvariantCulture),
               "--mode", options.BitDepth == BitDepth.Color ? "Color" : "Gray"
            ];
            if (options.PaperSource is PaperSource.Auto or PaperSource.Flatbed) arguments.Add("--batch-count=1");
            var source = options.PaperSource switch
            {
               PaperSource.Flatbed => "Flatbed",
               PaperSource.Feeder => "Automatic Document Feeder",
               PaperSource.Duplex => "ADF Duplex",
               _ => null
            };
            if (source != null) arguments.AddRange(["--source", source]);
            await Task.Run(() => ExternalProgram.Run("scanimage", arguments));
            var pageCount = Directory.GetFiles(folder).Length;
            for (var page = 1; page <= pageCount; page++)
            {
               var image = await Image.LoadAsync(Path.Combine(folder, $"{page}.png"));
               if (options.BitDepth == BitDepth.BlackAndWhite) image.Mutate(i => i.BinaryThreshold(0.5F));
               yield return new ProcessedImage(image);
            }
         }
         finally
         {
            Directory.Delete(folder, true);
         }
      }
   }
}
