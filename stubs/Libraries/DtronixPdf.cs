// Replacement for the DtronixPdf package, which is not served here: documents, pages and page rendering
// over the PDFiumCore replacement, with the members that the library calls or reaches by reflection.
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using PDFiumCore;

namespace DtronixPdf;

public static class PdfiumManager
{
   private static readonly object InitializeLock = new();
   private static bool _initialized;

   /// <summary>
   /// Initializes PDFium once; later calls do nothing.
   /// </summary>
   public static void Initialize()
   {
      lock (InitializeLock)
      {
         if (_initialized) return;
         fpdfview.FPDF_InitLibrary();
         _initialized = true;
      }
   }
}

public class PdfDocument : IDisposable
{
   private FpdfDocumentT? Instance;

   private PdfDocument(FpdfDocumentT instance)
   {
      Instance = instance;
   }

   public int Pages => fpdfview.FPDF_GetPageCount(Instance!);

   public static PdfDocument Load(string path, string? password = null)
   {
      PdfiumManager.Initialize();
      var instance = fpdfview.FPDF_LoadDocument(path, password);
      if (instance.IsInvalid) throw new IOException($"The pdf document \"{path}\" cannot be loaded.");
      return new PdfDocument(instance);
   }

   public static PdfDocument Create()
   {
      PdfiumManager.Initialize();
      return new PdfDocument(fpdfview.FPDF_CreateNewDocument());
   }

   public PdfPage GetPage(int pageIndex)
   {
      var page = fpdfview.FPDF_LoadPage(Instance!, pageIndex);
      if (page.IsInvalid) throw new IOException($"Page {pageIndex} of the pdf document cannot be loaded.");
      return new PdfPage(this, page);
   }

   public bool Save(string path)
   {
      using var stream = File.Create(path);
      var fileWrite = new FPDF_FILEWRITE_
      {
         WriteBlock = (_, data, size) =>
         {
            var block = new byte[(int)size.Value];
            Marshal.Copy(data, block, 0, block.Length);
            stream.Write(block);
            return 1;
         }
      };
      return fpdf_save.FPDF_SaveAsCopy(Instance!, fileWrite, default) != 0;
   }

   public void Dispose()
   {
      if (Instance == null) return;
      fpdfview.FPDF_CloseDocument(Instance);
      Instance = null;
   }
}

public class PdfPage : IDisposable
{
   private const int BitmapFormatBgra = 4;

   private FpdfPageT? _pageInstance;

   internal PdfPage(PdfDocument document, FpdfPageT pageInstance)
   {
      _pageInstance = pageInstance;
      Width = fpdfview.FPDF_GetPageWidthF(pageInstance);
      Height = fpdfview.FPDF_GetPageHeightF(pageInstance);
   }

   /// <summary>
   /// The page width in points.
   /// </summary>
   public float Width { get; }

   /// <summary>
   /// The page height in points.
   /// </summary>
   public float Height { get; }

   /// <summary>
   /// Renders the viewport (x, y, width, height in pixels) of the page drawn at the scale onto the
   /// background color, as BGRA with rows of width * 4 bytes.
   /// </summary>
   public PdfBitmap Render(PdfPageRenderConfig config)
   {
      var width = (int)config.Viewport[2];
      var height = (int)config.Viewport[3];
      var bitmap = fpdfview.FPDFBitmapCreateEx(width, height, BitmapFormatBgra, IntPtr.Zero, 0);
      if (bitmap.IsInvalid) throw new ApplicationException($"A bitmap of {width} x {height} cannot be created.");
      fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, width, height, new CULong(config.BackgroundColor));
      fpdfview.FPDF_RenderPageBitmap(bitmap, _pageInstance!, -(int)config.Viewport[0], -(int)config.Viewport[1],
         (int)(Width * config.Scale), (int)(Height * config.Scale), 0, 0);
      return new PdfBitmap(bitmap, width, height);
   }

   public void Dispose()
   {
      if (_pageInstance == null) return;
      fpdfview.FPDF_ClosePage(_pageInstance);
      _pageInstance = null;
   }
}

public class PdfPageRenderConfig
{
   public Vector128<float> Viewport { get; set; }
   public float Scale { get; set; }
   public uint BackgroundColor { get; set; }
}

public class PdfBitmap : IDisposable
{
   private FpdfBitmapT? _bitmap;

   internal PdfBitmap(FpdfBitmapT bitmap, int width, int height)
   {
      _bitmap = bitmap;
      Pointer = fpdfview.FPDFBitmapGetBuffer(bitmap);
      Width = width;
      Height = height;
   }

   public IntPtr Pointer { get; }
   public int Width { get; }
   public int Height { get; }

   public void Dispose()
   {
      if (_bitmap == null) return;
      fpdfview.FPDFBitmapDestroy(_bitmap);
      _bitmap = null;
   }
}
