using DalraRa.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using ZXing;
using ZXing.QrCode;

// PDFium is not thread-safe and the Logger writes one shared file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalraRa.Utilities.Tests;

/// <summary>
/// Makes the inputs of the tests in a new temporary folder, and reads the lines that the log gained.
/// </summary>
public sealed class TestFiles : IDisposable
{
   private readonly int _logLineCount = ReadLog().Length;

   public string Folder { get; } = Directory.CreateTempSubdirectory("dalrara").FullName;

   public string this[string fileName] => Path.Combine(Folder, fileName);

   public void Dispose() => Directory.Delete(Folder, true);

   public string[] NewLogLines() => ReadLog()[_logLineCount..];

   private static string[] ReadLog() =>
      File.Exists(Logger.Current.FilePath) ? File.ReadAllLines(Logger.Current.FilePath) : [];

   /// <summary>
   /// Writes a PDF of Helvetica text, a page for each array of lines, each line at its own height.
   /// </summary>
   public string TextPdf(string fileName, params (int Y, string Text)[][] pages)
   {
      var objects = new List<string>
      {
         "<</Type/Catalog/Pages 2 0 R>>",
         $"<</Type/Pages/Kids[{string.Join(' ', pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}]/Count {pages.Length}>>",
         "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>"
      };
      foreach (var lines in pages)
      {
         var content = string.Concat(lines.Select(line => $"BT /F1 24 Tf 72 {line.Y} Td ({line.Text}) Tj ET\n"));
         objects.Add($"<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 3 0 R>>>>" +
            $"/Contents {objects.Count + 2} 0 R>>");
         objects.Add($"<</Length {content.Length}>>stream\n{content}endstream");
      }
      // PDFium rebuilds the missing cross-reference table.
      File.WriteAllText(this[fileName], "%PDF-1.4\n" +
         string.Concat(objects.Select((o, i) => $"{i + 1} 0 obj\n{o}\nendobj\n")) + "trailer<</Root 1 0 R>>\n%%EOF\n");
      return this[fileName];
   }

   /// <summary>
   /// Writes a PNG of the QR codes of the texts, side by side.
   /// </summary>
   public string QrPng(string fileName, params string[] texts)
   {
      const int size = 200;
      using var image = new Image<L8>(size * texts.Length, size, new L8(255));
      for (var i = 0; i != texts.Length; i++)
      {
         var matrix = new QRCodeWriter().encode(texts[i], BarcodeFormat.QR_CODE, size, size);
         for (var y = 0; y != size; y++)
            for (var x = 0; x != size; x++)
               if (matrix[x, y]) image[i * size + x, y] = new L8(0);
      }
      image.SaveAsPng(this[fileName]);
      return this[fileName];
   }

   /// <summary>
   /// Renders each page of a PDF as the library does for OCR and barcodes.
   /// </summary>
   public static unsafe List<Image<Rgba32>> RenderPdf(string pdfPath)
   {
      using var document = DtronixPdf.PdfDocument.Load(pdfPath);
      var images = new List<Image<Rgba32>>();
      for (var pageIndex = 0; pageIndex != document.Pages; pageIndex++)
      {
         using var page = document.GetPage(pageIndex);
         using var bitmap = page.Render(PdfHelper.GetDefaultConfiguration(page));
         using var image = Image.WrapMemory<Bgra32>(bitmap.Pointer.ToPointer(), bitmap.Width * bitmap.Height * 4,
            bitmap.Width, bitmap.Height);
         images.Add(image.CloneAs<Rgba32>());
      }
      return images;
   }
}
