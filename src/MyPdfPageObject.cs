/*
 * Wraps a native PDFium page object, created by MyPdfPage.GetNewImageObject, together with at most
 * one bitmap made from an ImageSharp image. GetNewBitmap converts the image, SetBitmap attaches
 * that same bitmap to the object, and SetMatrix or Transform place it on the page. Dispose
 * destroys only the bitmap and drops the handles.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using PDFiumCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace DalraRa.Utilities;

/// <summary>
/// Represents a page object in a pdf file. This class is meant to avoid direct dependencies
/// on the pdf library used. In this way the program will be more robust in case another
/// pdf library will be used with a different API.
/// </summary>
[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public class MyPdfPageObject
{
   #region Private data

   private MyPdfPage? _myPdfPage;
   private FpdfPageobjectT? _fPdfPageObjectT;
   private MyPdfBitmap? _myPdfBitmap;

   #endregion

   #region Construction

   internal MyPdfPageObject(MyPdfPage myPdfPage, FpdfPageobjectT fPdfPageObjectT)
   {
      _myPdfPage = myPdfPage;
      _fPdfPageObjectT = fPdfPageObjectT;
   }

   #endregion
    
   #region Public methods

   internal void Dispose()
   {
      _myPdfPage = null;
      if (_myPdfBitmap != null)
      {
         _myPdfBitmap.Dispose();
         _myPdfBitmap = null;
      }
      _fPdfPageObjectT = null;
   }

   #endregion

   #region Publically gettable properties
   
   internal FpdfPageobjectT FpdfPageobjectT => _fPdfPageObjectT!;
   
   #endregion
    
   #region Public methods

   public MyPdfBitmap GetNewBitmap(Image<Rgba32> image)
   {
      // Only one bitmap per object; a second call throws instead of replacing the first.
      if (_myPdfBitmap != null) throw new ApplicationException
         ("Cannot get a new bitmap from a page object because the page object already contains " +
          "a bitmap.");
      _myPdfBitmap = new MyPdfBitmap(image);
      return _myPdfBitmap;
   }

   public void SetBitmap(MyPdfBitmap myPdfBitmap)
   {
      // Reference check: only the bitmap from this object's GetNewBitmap is accepted.
      if (myPdfBitmap != _myPdfBitmap) throw new ApplicationException
         ("Cannot set a bitmap for a page object because the bitmap was not " +
            "obtained from the page object.");
      if (fpdf_edit.FPDFImageObjSetBitmap(null, default,
          _fPdfPageObjectT!, _myPdfBitmap.FpdfBitmapT) != 1) throw new ApplicationException("Error in call of FPDFImageObjSetBitmap.");
   }

   /// <summary>
   /// Replaces the object's matrix, for example with MyPdfPage.GetTransform, whereas Transform
   /// multiplies onto the current one; both read matrix[0..5] as a, b, c, d, e, f, so a shorter
   /// array throws.
   /// </summary>
   public void SetMatrix(float[] matrix)
   {
      fpdf_edit.FPDFImageObjSetMatrix(_fPdfPageObjectT!,
         matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5]);
   }

   public void Transform(float[] matrix)
   {
      fpdf_edit.FPDFPageObjTransform(_fPdfPageObjectT!,
         matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5]);
   }
   #endregion
}
