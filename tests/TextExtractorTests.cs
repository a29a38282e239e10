/*
 * Tests for TextExtractor covering regex matching with its two option flags, QR decoding from PNG
 * images and PDFs, reading a PDF's text layer, and OCR of images and scanned PDFs. Each test
 * builds its inputs inside a disposable TestFiles scope, often through DocumentGenerator.
 * Unreadable input is expected to give an empty result plus a log line, not an exception; only an
 * invalid regex pattern throws.
 */
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace DalraRa.Utilities.Tests;

public class TextExtractorTests
{
   /// <summary>
   /// xUnit creates a new instance of the test class for each test, so this extractor is not shared
   /// between tests.
   /// </summary>
   private readonly TextExtractor _textExtractor = new();

   [Fact]
   public void RegexMatchesToTextsListsTheMatches()
   {
      Assert.Equal(["1", "22"], _textExtractor.RegexMatchesToTexts(@"\d+", false, false, "a1 b22"));
   }

   [Fact]
   public void RegexOptionsChangeTheMatchesAndAnInvalidPatternThrows()
   {
      // The first flag makes matching ignore case, so "a" also matches "A"; the second lets ^
      // match after each newline, so "^x" finds both lines of "x\nx".
      Assert.Equal(["a"], _textExtractor.RegexMatchesToTexts("a", false, false, "aA"));
      Assert.Equal(["a", "A"], _textExtractor.RegexMatchesToTexts("a", true, false, "aA"));
      Assert.Equal(["x"], _textExtractor.RegexMatchesToTexts("^x", false, false, "x\nx"));
      Assert.Equal(["x", "x"], _textExtractor.RegexMatchesToTexts("^x", false, true, "x\nx"));
      // An unbalanced "(" surfaces as RegexParseException rather than an empty list.
      Assert.Throws<RegexParseException>(() => _textExtractor.RegexMatchesToTexts("(", false, false, "x"));
   }

   [Fact]
   public void ImageQrsToTextsReadsEveryCode()
   {
      using var files = new TestFiles();
      var texts = _textExtractor.ImageQrsToTexts(files.QrPng("qrs.png", "first code", "second code"));
      // Sorting before comparing keeps the assertion independent of the order in which codes in
      // one image are reported.
      Assert.Equal(["first code", "second code"], texts.Order());
   }

   [Fact]
   public void ImageQrsToTextsGivesNothingWithoutCodesOrForOtherPixelTypes()
   {
      using var files = new TestFiles();
      using (var blank = new Image<Rgb24>(100, 100, Color.White)) blank.SaveAsPng(files["blank.png"]);
      Assert.Empty(_textExtractor.ImageQrsToTexts(files["blank.png"]));
      // A 16-bit-per-channel PNG is expected to give no codes and a log line naming the generic
      // Image type as not implemented.
      using (var image = new Image<Rgb48>(100, 100)) image.SaveAsPng(files["rgb48.png"]);
      Assert.Empty(_textExtractor.ImageQrsToTexts(files["rgb48.png"]));
      Assert.Contains(files.NewLogLines(), line => line.Contains("\"Image`1\" is not implemented"));
   }

   [Fact]
   public void PdfQrsToTextsReadsTheCodesInPageOrder()
   {
      using var files = new TestFiles();
      // The file names run against page order, so the expected list shows that results follow
      // pages, not names.
      new DocumentGenerator().ImagesToPdfPages(
         [files.QrPng("2.png", "page one"), files.QrPng("1.png", "page two")], files["qrs.pdf"]);
      Assert.Equal(["page one", "page two"], _textExtractor.PdfQrsToTexts(files["qrs.pdf"]));
   }

   [Fact]
   public void PdfPagesToTextsReadsTheTextLayerOfEachPage()
   {
      using var files = new TestFiles();
      var pdfPath = files.TextPdf("text.pdf", [(700, "First page")], [(700, "Second page")]);
      Assert.Equal(["First page", "Second page"], _textExtractor.PdfPagesToTexts(pdfPath));
   }

   [Fact]
   public void PdfPagesToTextsGivesNothingForAMissingFile()
   {
      using var files = new TestFiles();
      // A missing file gives an empty list and a logged exception instead of throwing.
      Assert.Empty(_textExtractor.PdfPagesToTexts(files["missing.pdf"]));
      Assert.Contains(files.NewLogLines(), line => line.Contains("An exception occurred"));
   }

   [Fact]
   public void OcrImageToTextsGivesOneEntryABlock()
   {
      using var files = new TestFiles();
      // Rendering the first page to PNG leaves the words only as pixels, so OCR must find both
      // blocks, in top-to-bottom order.
      TestFiles.RenderPdf(files.TextPdf("text.pdf", [(750, "Typed words here"), (200, "Another block")]))[0]
         .SaveAsPng(files["text.png"]);
      Assert.Equal(["Typed words here", "Another block"], _textExtractor.OcrImageToTexts(files["text.png"]));
      Assert.Empty(_textExtractor.OcrImageToTexts(files["missing.png"]));
      Assert.Contains(files.NewLogLines(), line => line.Contains("An exception occurred"));
   }

   [Fact]
   public void OcrPdfPagesToTextsReadsTheWordsOfEachPage()
   {
      using var files = new TestFiles();
      TestFiles.RenderPdf(files.TextPdf("text.pdf", [(750, "Scanned letter")]))[0].SaveAsPng(files["text.png"]);
      // Wrapping the rendered image in a PDF page gives a PDF whose words exist only as pixels.
      new DocumentGenerator().ImagesToPdfPages([files["text.png"]], files["scan.pdf"]);
      Assert.Equal(["Scanned letter"], _textExtractor.OcrPdfPagesToTexts(files["scan.pdf"]));
   }
}
