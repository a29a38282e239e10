using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using PDFiumCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace DalraRa.Utilities;

/// <summary>
/// Represents a bitmap in a pdf file. This class is meant to avoid direct dependencies
/// on the pdf library used. In this way the program will be more robust in case another
/// pdf library will be used with a different API.
/// </summary>
[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public class MyPdfBitmap
{
   #region Private data

   // Pdfium bitmap format with 4 bytes per pixel in BGRA order.
   private const int BitmapFormatBgra = 4;

   private FpdfBitmapT _fPdfBitmapT;

   #endregion
   
   #region Construction

   internal MyPdfBitmap(Image<Rgba32> image)
   {
      // Here we need (from pdfium's point of view) an AARRGGBB array.
      var imageData = new int[image.Width * image.Height];
      var intIndex = 0;
      image.ProcessPixelRows(accessor =>
      {
         for (int i = 0; i != accessor.Height; i++)
         {
            var pixelSpan = accessor.GetRowSpan(i);
            for (int j = 0; j < pixelSpan.Length; j++)
            {
               var pixel = pixelSpan[j];
               // Packs A, R, G, B from high byte to low byte; on a little-endian machine the
               // bytes land in memory as B, G, R, A, as PDFium's BGRA format needs.
               uint colorInt = pixel.A;
               colorInt <<= 8;
               colorInt |= pixel.R;
               colorInt <<= 8;
               colorInt |= pixel.G;
               colorInt <<= 8;
               colorInt |= pixel.B;
               imageData[intIndex++] = (int)colorInt;
            }
         }
      });
      // Guards against the row accessor covering a different pixel count than Width times
      // Height.
      if (intIndex != imageData.Length) throw new ApplicationException("Internal error.");
      _fPdfBitmapT = fpdfview.FPDFBitmapCreateEx(image.Width, image.Height,
         BitmapFormatBgra, IntPtr.Zero, 0)!;
      var bufferPointer = fpdfview.FPDFBitmapGetBuffer(_fPdfBitmapT);
      // Writes pixels contiguously, which assumes the buffer stride equals Width times 4 bytes.
      for (int i = 0; i != image.Width * image.Height; i++)
      {
         Marshal.WriteInt32(bufferPointer, imageData[i]);
         bufferPointer = IntPtr.Add(bufferPointer, 4);
      }
   }

   #endregion
   
   #region Public methods
   
   internal void Dispose()
   {
      if (_fPdfBitmapT != null)
      {
         // The native bitmap is destroyed only once; a second Dispose finds the field null and
         // does nothing.
         fpdfview.FPDFBitmapDestroy(_fPdfBitmapT);
         _fPdfBitmapT = null!;
      }
   }

   #endregion

   #region Publically gettable properties

   internal FpdfBitmapT FpdfBitmapT => _fPdfBitmapT;

   #endregion
}
