using DtronixPdf;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace DalraRa.Utilities;

/// <summary>
/// Helper class for accessing the pdf library.
/// With this helper class the program will be more robust in case another pdf library will
/// be used with a different API.
/// </summary>
[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public static class PdfHelper
{
   #region Public static methods

   // This scale value gives results of acceptable quality.
   private const float Scale = 3.0F;
   
   public static PdfPageRenderConfig GetDefaultConfiguration(PdfPage pdfPage)
   {
      // The viewport covers the whole page at the same scale, so the rendered bitmap is Scale
      // times the page size in points.
      var pdfPageRenderConfig = new PdfPageRenderConfig
      {
         Viewport = Vector128.Create(0.0F, 0.0F, Scale * pdfPage.Width, Scale * pdfPage.Height),
         Scale = Scale,
         BackgroundColor = uint.MaxValue
      };
      return pdfPageRenderConfig;
   }

   #endregion
}
