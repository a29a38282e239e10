// Replacement for the PDFiumCore package, which is not served here: P/Invoke declarations into the native
// PDFium library of the package bblanchon.PDFium.Linux, for the functions that the library and the
// DtronixPdf replacement call. A C function FPDFBitmap_CreateEx is named FPDFBitmapCreateEx here, one
// named FPDF_LoadPage keeps its name. C's unsigned long (FPDF_DWORD) is CULong, 64 bits on Linux.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PDFiumCore;

/// <summary>
/// A PDFium handle; it owns nothing, since the callers close their handles through PDFium itself.
/// </summary>
public abstract class FpdfHandle : SafeHandleZeroOrMinusOneIsInvalid
{
   protected FpdfHandle() : base(false)
   {
   }

   protected override bool ReleaseHandle() => true;
}

/// <summary>
/// In the public PDFiumCore, which CppSharp generates, the handle types are plain wrapper classes
/// rather than SafeHandles, and a call that returns a null pointer gives a null object. Here every
/// handle type derives from FpdfHandle, so that same failure gives a non-null handle whose
/// IsInvalid is true, and callers have to test IsInvalid instead of null.
/// </summary>
public class FpdfDocumentT : FpdfHandle
{
}

public class FpdfPageT : FpdfHandle
{
}

public class FpdfBitmapT : FpdfHandle
{
}

public class FpdfPageobjectT : FpdfHandle
{
}

public class FpdfTextpageT : FpdfHandle
{
}

[StructLayout(LayoutKind.Sequential)]
public class FS_SIZEF_
{
   public float Width;
   public float Height;
}

[StructLayout(LayoutKind.Sequential)]
public class FPDF_FILEWRITE_
{
   public int Version = 1;
   public WriteBlockHandler? WriteBlock;

   /// <summary>
   /// Writes size bytes at data to the file; returns non-zero on success.
   /// </summary>
   public delegate int WriteBlockHandler(IntPtr self, IntPtr data, CULong size);
}

public static class fpdfview
{
   internal const string Pdfium = "pdfium";

   [DllImport(Pdfium)]
   public static extern void FPDF_InitLibrary();

   [DllImport(Pdfium)]
   public static extern FpdfDocumentT FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
      [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

   [DllImport(Pdfium)]
   public static extern FpdfDocumentT FPDF_CreateNewDocument();

   [DllImport(Pdfium)]
   public static extern void FPDF_CloseDocument(FpdfDocumentT document);

   [DllImport(Pdfium)]
   public static extern int FPDF_GetPageCount(FpdfDocumentT document);

   [DllImport(Pdfium)]
   public static extern FpdfPageT FPDF_LoadPage(FpdfDocumentT document, int pageIndex);

   [DllImport(Pdfium)]
   public static extern void FPDF_ClosePage(FpdfPageT page);

   [DllImport(Pdfium)]
   public static extern float FPDF_GetPageWidthF(FpdfPageT page);

   [DllImport(Pdfium)]
   public static extern float FPDF_GetPageHeightF(FpdfPageT page);

   [DllImport(Pdfium)]
   public static extern int FPDF_GetPageSizeByIndexF(FpdfDocumentT document, int pageIndex, [Out] FS_SIZEF_ size);

   [DllImport(Pdfium)]
   public static extern void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY,
      int sizeX, int sizeY, int rotate, int flags);

   [DllImport(Pdfium, EntryPoint = "FPDFBitmap_CreateEx")]
   public static extern FpdfBitmapT FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan,
      int stride);

   [DllImport(Pdfium, EntryPoint = "FPDFBitmap_FillRect")]
   public static extern int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height,
      CULong color);

   [DllImport(Pdfium, EntryPoint = "FPDFBitmap_GetBuffer")]
   public static extern IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap);

   [DllImport(Pdfium, EntryPoint = "FPDFBitmap_Destroy")]
   public static extern void FPDFBitmapDestroy(FpdfBitmapT bitmap);
}

public static class fpdf_edit
{
   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFPage_New")]
   public static extern FpdfPageT FPDFPageNew(FpdfDocumentT document, int pageIndex, double width, double height);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFPageObj_NewImageObj")]
   public static extern FpdfPageobjectT FPDFPageObjNewImageObj(FpdfDocumentT document);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFPage_InsertObject")]
   public static extern void FPDFPageInsertObject(FpdfPageT page, FpdfPageobjectT pageObject);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFPage_GenerateContent")]
   public static extern int FPDFPageGenerateContent(FpdfPageT page);

   /// <summary>
   /// pages holds native FPDF_PAGE handles of loaded pages to refresh and may be null.
   /// </summary>
   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFImageObj_SetBitmap")]
   public static extern int FPDFImageObjSetBitmap(IntPtr[]? pages, int count, FpdfPageobjectT imageObject,
      FpdfBitmapT bitmap);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFImageObj_SetMatrix")]
   public static extern int FPDFImageObjSetMatrix(FpdfPageobjectT imageObject, double a, double b, double c,
      double d, double e, double f);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFPageObj_Transform")]
   public static extern void FPDFPageObjTransform(FpdfPageobjectT pageObject, double a, double b, double c,
      double d, double e, double f);
}

public static class fpdf_text
{
   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFText_LoadPage")]
   public static extern FpdfTextpageT FPDFTextLoadPage(FpdfPageT page);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFText_ClosePage")]
   public static extern void FPDFTextClosePage(FpdfTextpageT textPage);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFText_CountChars")]
   public static extern int FPDFTextCountChars(FpdfTextpageT textPage);

   [DllImport(fpdfview.Pdfium, EntryPoint = "FPDFText_GetText")]
   public static extern int FPDFTextGetText(FpdfTextpageT textPage, int startIndex, int count, ref ushort result);
}

public static class fpdf_save
{
   [DllImport(fpdfview.Pdfium)]
   public static extern int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ fileWrite, CULong flags);
}
