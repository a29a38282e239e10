/*
 * Extracts text for COM callers in four ways: decoding barcodes from image files or rendered PDF
 * pages, reading the text a PDF already holds, running Tesseract OCR over images or rendered PDF
 * pages, and collecting regex matches. The PDF paths render each page with DtronixPdf into a
 * native Bgra32 buffer and wrap it as an ImageSharp image without copying. For barcodes the
 * wrapped image goes to the private image overload. For OCR it is re-encoded as BMP and loaded
 * into Tesseract. Every method except the regex one logs its call, logs any exception, and then
 * returns an empty array instead of throwing.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;

namespace DalraRa.Utilities;
using global::Tesseract;

[ComVisible(true)]
[Guid("af4692c4-c311-05d5-e023-b6457b6c1795")]
public class TextExtractor
{
	#region Barcode

	/// <summary>
	/// Picks a barcode reader for the image's concrete pixel type, because the reader is generic
	/// over it. Any type other than Rgb24, Rgba32, L8 or Bgra32 throws, which the catch turns into
	/// an empty array.
	/// </summary>
	private static string[] ImageQrsToTexts(SixLabors.ImageSharp.Image image)
	{
		try
		{
			ZXing.Result[]? barcodeReaderResults;
			var rgb24Image = image as SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgb24>;
			if (rgb24Image != null)
			{
				barcodeReaderResults = new ZXing.ImageSharp.BarcodeReader<SixLabors.ImageSharp.PixelFormats.Rgb24>().DecodeMultiple(rgb24Image);
			}
			else
			{
				var rgba32Image = image as SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>;
				if (rgba32Image != null)
				{
					barcodeReaderResults = new ZXing.ImageSharp.BarcodeReader<SixLabors.ImageSharp.PixelFormats.Rgba32>().DecodeMultiple(rgba32Image);
				}
				else
				{
					var l8Image = image as SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>;
					if (l8Image != null)
					{
						barcodeReaderResults = new ZXing.ImageSharp.BarcodeReader<SixLabors.ImageSharp.PixelFormats.L8>().DecodeMultiple(l8Image);
					}
					else
					{
						var bgra32Image = image as SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Bgra32>;
						if (bgra32Image != null)
						{
							barcodeReaderResults = new ZXing.ImageSharp.BarcodeReader<SixLabors.ImageSharp.PixelFormats.Bgra32>().DecodeMultiple(bgra32Image);
						}
						else
						{
							throw new ApplicationException("Decoding the bar code of an image of type \"" + image.GetType().Name + "\" is not implemented.");
						}
					}
				}
			}

			// A null result array becomes an empty array, so the two loops below never dereference
			// null.
			if (barcodeReaderResults == null)
				return Array.Empty<string>();

			// Two passes size the result exactly. The first counts texts that are not blank and
			// the second copies them in decode order. For example, three results with one
			// whitespace text give an array of two.
			var resultCount = 0;
			foreach (var barcodeReaderResult in barcodeReaderResults)
			{
				if (!string.IsNullOrWhiteSpace(barcodeReaderResult.Text))
					resultCount++;
			}

			var results = new string[resultCount];
			var resultsIndex = 0;
			foreach (var barcodeReaderResult in barcodeReaderResults)
			{
				if (!string.IsNullOrWhiteSpace(barcodeReaderResult.Text))
				{
					results[resultsIndex] = barcodeReaderResult.Text;
					resultsIndex++;
				}
			}

			return results;
		}
		catch (Exception exception)
		{
			Logger.Current.WriteException(exception);
			return Array.Empty<string>();
		}
	}

	[ComVisible(true)]
	public string[] ImageQrsToTexts(string imagePath)
	{
		try
		{
			Logger.Current.WriteLine($"{nameof(ImageQrsToTexts)}({nameof(imagePath)}: \"{imagePath}\")");
			// The loaded image's pixel type decides which reader branch the private overload
			// takes.
			using (var image = SixLabors.ImageSharp.Image.Load(imagePath))
				return ImageQrsToTexts(image);
		}
		catch (Exception exception)
		{
			Logger.Current.WriteException(exception);
			return Array.Empty<string>();
		}
	}

	[ComVisible(true)]
	public unsafe string[] PdfQrsToTexts(string pdfPath)
	{
		try
		{
			Logger.Current.WriteLine($"{nameof(PdfQrsToTexts)}({nameof(pdfPath)}: \"{pdfPath}\")");
			var results = new List<string>();

			using (var document = DtronixPdf.PdfDocument.Load(pdfPath))
			{
				// Barcode texts from all pages go into one flat list in page order, with nothing
				// marking which page each came from.
				for (var pageIndex = 0; pageIndex < document.Pages; pageIndex++)
				{
					using var page = document.GetPage(pageIndex);
					using var renderedPage = page.Render(PdfHelper.GetDefaultConfiguration(page));
					// The wrapped image reads the rendered page's native buffer in place, so it
					// must be disposed before renderedPage; the nested using blocks keep that
					// order. The buffer is treated as Bgra32, four bytes per pixel, so its size in
					// bytes is Width*Height*4.
					var image = SixLabors.ImageSharp.Image.WrapMemory<SixLabors.ImageSharp.PixelFormats.Bgra32>(
						renderedPage.Pointer.ToPointer(), renderedPage.Width * renderedPage.Height * 4,
						renderedPage.Width, renderedPage.Height);
					using (image)
					{
						var pageResults = ImageQrsToTexts(image);

						for (var index = 0; index < pageResults.Length; index++)
						{
							results.Add(pageResults[index]);
						}
					}
				}
			}

			return results.ToArray();
		}
		catch (Exception exception)
		{
			Logger.Current.WriteException(exception);
			return Array.Empty<string>();
		}
	}

	#endregion

	#region Pdf

	[ComVisible(true)]
	public string[] PdfPagesToTexts(string pdfPath)
	{
		try
		{
			Logger.Current.WriteLine($"{nameof(PdfPagesToTexts)}({nameof(pdfPath)}: \"{pdfPath}\")");
			var results = new List<string>();

			using var pdfDocument = new MyPdfDocument(pdfPath);
			// Adds one entry per page, even when the page's text is empty, so index i of the
			// result matches page i.
			for (int pageIndex = 0; pageIndex != pdfDocument.Pages; pageIndex++)
			{
				var page = pdfDocument.GetExistingPage(pageIndex);
				var textPage = page.GetTextPage();
				results.Add(textPage.Text);
			}

			return results.ToArray();
		}
		catch (Exception exception)
		{
			Logger.Current.WriteException(exception);
			return Array.Empty<string>();
		}
	}

	#endregion

	#region Tesseract

	/// <summary>
	/// Joined with '+' into "deu+eng+fra+ita+nld", so one engine can recognise all five languages.
	/// Each must be loadable from the folder GetTessDataFolder returns.
	/// </summary>
	[ComVisible(false)]
	public static readonly string[] TesseractLanguageCodes =
	{
		"deu", // GERMAN
		"eng", // ENGLISH
		"fra", // FRENCH
		"ita", // ITALIAN
		"nld", // DUTCH
	};

	[ComVisible(false)]
	public static string GetTessDataFolder()
	{
		// The tessdata files are looked up in the directory that contains this assembly.
		var assemblyLocation = Assembly.GetExecutingAssembly().Location;
		return Path.GetDirectoryName(assemblyLocation);
	}

	[ComVisible(true)]
	public string[] OcrImageToTexts(string imagePath)
	{
		try
		{
			Logger.Current.WriteLine($"{nameof(OcrImageToTexts)}({nameof(imagePath)}: \"{imagePath}\")");
			using (var image = Pix.LoadFromFile(imagePath))
			{
				// A new engine is built for each call, so every image pays the cost of loading all
				// five languages.
				using var engine =
					new TesseractEngine(GetTessDataFolder(), string.Join('+', TesseractLanguageCodes), EngineMode.LstmOnly);
				using var page = engine.Process(image);
				var blockTexts = new List<string>();
				using var iter = page.GetIterator();
				// Collects one trimmed string per layout block, in iterator order. It stops once
				// the iterator is no longer at the start of a block.
				while (iter.IsAtBeginningOf(PageIteratorLevel.Block))
				{
					var blockText = iter.GetText(PageIteratorLevel.Block);
					blockTexts.Add(blockText.Trim());
					iter.Next(PageIteratorLevel.Block);
				}

				return blockTexts.ToArray();
			}
		}
		catch (Exception exception)
		{
			Logger.Current.WriteException(exception);
			return Array.Empty<string>();
		}
	}

	[ComVisible(true)]
	public unsafe string[] OcrPdfPagesToTexts(string pdfPath)
	{
		try
		{
			Logger.Current.WriteLine($"{nameof(OcrPdfPagesToTexts)}({nameof(pdfPath)}: \"{pdfPath}\")");
			var results = new List<string>();

			// One engine is created before the page loop and reused for every page, so the
			// languages load only once per PDF.
			using var ocrEngine = new TesseractEngine(GetTessDataFolder(), string.Join('+', TesseractLanguageCodes), EngineMode.LstmOnly);

			using var document = DtronixPdf.PdfDocument.Load(pdfPath);
			var pageCount = document.Pages;
			for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
			{
				using var page = document.GetPage(pageIndex);
				using var renderedPage = page.Render(PdfHelper.GetDefaultConfiguration(page));

				// Tesseract's Pix is loaded from encoded bytes here, so the raw rendered pixels
				// are first written into this stream as a BMP.
				using var memoryStream = new MemoryStream();
				var image = SixLabors.ImageSharp.Image.WrapMemory<SixLabors.ImageSharp.PixelFormats.Bgra32>(
					renderedPage.Pointer.ToPointer(),
					renderedPage.Width * renderedPage.Height * 4, renderedPage.Width, renderedPage.Height);
				// The wrapped image is disposed right after encoding, so it is gone before
				// renderedPage frees the buffer it points into.
				using (image)
				{
					image.SaveAsBmp(memoryStream);
				}

				using (var ocrImage = Pix.LoadFromMemory(memoryStream.ToArray()))
				{
					using var ocrPage = ocrEngine.Process(ocrImage);
					// Adds one trimmed string per page, holding all of that page's recognised
					// text.
					results.Add(ocrPage.GetText().Trim());
				}
			}

			return results.ToArray();
		}
		catch (Exception exception)
		{
			Logger.Current.WriteException(exception);
			return Array.Empty<string>();
		}
	}

	#endregion

	#region Regex

	/// <summary>
	/// Has no try/catch, so an invalid pattern or null input reaches the caller as an exception.
	/// With pattern "\d+" on "a1b22" it returns ["1", "22"], and with no match it returns an empty
	/// array.
	/// </summary>
	[ComVisible(true)]
	public string[] RegexMatchesToTexts(string pattern, bool ignoreCase, bool multiline, string text)
	{
		// RegexOptions.None is zero, so a false flag adds nothing. Multiline makes ^ and $ match
		// at each line break instead of only at the ends of the text.
		var options = RegexOptions.None |
					  (ignoreCase ? RegexOptions.IgnoreCase : 0) |
					  (multiline ? RegexOptions.Multiline : 0);
		var regex = new Regex(pattern, options);
		var matchCollection = regex.Matches(text);
		var results = new string[matchCollection.Count];
		for (var index = 0; index != matchCollection.Count; index++)
		{
			results[index] = matchCollection[index].Value;
		}

		return results;
	}

	#endregion
}
