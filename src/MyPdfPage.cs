/*
 * Wraps one PDF page, either loaded from a document or newly created at A4 size, keeping the
 * DtronixPdf PdfPage and the native PDFium page handle side by side. The objects and text page it
 * hands out are tracked so Dispose can release them with the page. To place an image, a caller
 * gets an image object here, fills it via MyPdfPageObject, positions it with GetTransform, then
 * calls InsertPageObject and GenerateContent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using DtronixPdf;
using PDFiumCore;

namespace DalraRa.Utilities
{
   /// <summary>
   /// Represents a page in a pdf file. This class is meant to avoid direct dependencies
   /// on the pdf library used. In this way the program will be more robust in case another
   /// pdf library will be used with a different API.
   /// </summary>
   [ComVisible(false)]
   [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
   public class MyPdfPage
   {
      #region Private const

      private const float CmPerInch = 2.54F;
      private const float PointPerInch = 72.0F;
      /// <summary>
      /// 72 / 2.54 gives about 28.35 points per cm, so an A4 page is about 595.3 by 841.9 points
      /// and the margin about 28.35 points.
      /// </summary>
      private const float PointPerCm = PointPerInch / CmPerInch;
      private const float A4Width = 21.0F * PointPerCm;
      private const float A4Height = 29.7F * PointPerCm;
      private const float Margin = 1.0F * PointPerCm;
      
      #endregion
      
      #region Private data

      private MyPdfDocument? _myPdfDocument;
      private PdfPage? _pdfPage;
      private FpdfPageT? _fPdfPageT;
      private List<MyPdfPageObject> _myPdfPageObjects = new();
      private MyPdfTextPage? _myPdfTextPage;

      #endregion

      #region Construction
      
      internal MyPdfPage(MyPdfDocument myPdfDocument, PdfPage pdfPage)
      {
         _myPdfDocument = myPdfDocument;
         _pdfPage = pdfPage;
         // Get the instance of the underlying PDFium page object.
         // This internal PDFium implementation detail is exposed here to allow binding to
         // other functionality in the underlying PDFiumCore API.
         _fPdfPageT = ReflectionHelper.GetInstanceField<FpdfPageT>(_pdfPage, "_pageInstance");
      }
    
      internal MyPdfPage(int pageIndex, MyPdfDocument myPdfDocument)
      {
         _myPdfDocument = myPdfDocument;
         // Inserts a native A4 page at pageIndex, then builds the PdfPage wrapper around it
         // through a non-public constructor.
         _fPdfPageT = fpdf_edit.FPDFPageNew(
            myPdfDocument.FpdfDocumentT, pageIndex, A4Width, A4Height);
         _pdfPage = (PdfPage)ReflectionHelper.GetConstructor(
            typeof(PdfPage), new[] { typeof(PdfDocument), typeof(FpdfPageT) })
            .Invoke(new object[] { myPdfDocument.PdfDocument, _fPdfPageT })!;
         FS_SIZEF_ size = new();
         // Width and Height below read the PdfPage's auto-properties, so their backing fields are
         // filled from the size the document reports for this index.
         if (fpdfview.FPDF_GetPageSizeByIndexF(myPdfDocument.FpdfDocumentT, pageIndex, size) == 0)
            throw new ApplicationException("Error in call of FPDF_GetPageSizeByIndexF.");
         ReflectionHelper.SetInstanceAutoField(_pdfPage, "Width", size.Width);
         ReflectionHelper.SetInstanceAutoField(_pdfPage, "Height", size.Height);
      }

      #endregion

      #region Public methods

      /// <summary>
      /// Called by MyPdfDocument.Dispose; releases each page object's bitmap, the text page and the
      /// PdfPage, then drops all handles, after which members that dereference them throw. A
      /// repeated call finds the fields null and skips each step.
      /// </summary>
      internal void Dispose()
      {
         _myPdfDocument = null;
         if (_myPdfPageObjects != null)
         {
            foreach (var myPdfPageObject in _myPdfPageObjects)
            {
               myPdfPageObject.Dispose();
            }
            _myPdfPageObjects.Clear();
            _myPdfPageObjects = null!;
         }
         if (_myPdfTextPage != null)
         {
            _myPdfTextPage.Dispose();
            _myPdfTextPage = null;
         }
         if (_pdfPage != null)
         {
            _pdfPage.Dispose();
            _pdfPage = null;
         }
         _fPdfPageT = null;
      }
      
      #endregion
      
      #region Publically gettable properties

      internal MyPdfDocument MyPdfDocument => _myPdfDocument!;

      internal FpdfPageT FpdfPageT => _fPdfPageT!;

      public float Width => _pdfPage!.Width;

      public float Height => _pdfPage!.Height;
    
      #endregion

      #region Public methods
      
      public MyPdfTextPage GetTextPage()
      {
         _myPdfTextPage ??= new MyPdfTextPage(_fPdfPageT!);
         return _myPdfTextPage;
      }
      
      public MyPdfPageObject GetNewImageObject()
      {
         var fPdfPageObjectT = fpdf_edit.FPDFPageObjNewImageObj(_myPdfDocument!.FpdfDocumentT);
         var myPdfPageObject = new MyPdfPageObject(this, fPdfPageObjectT);
         _myPdfPageObjects.Add(myPdfPageObject);
         return myPdfPageObject;
      }

      /// <summary>
      /// Fits the image into the page less 1 cm margins at equal scale, top-left aligned since PDF
      /// y grows upward. For 1000 by 2000 pixels on A4: the area is 538.6 by 785.2, scale =
      /// min(0.5386, 0.3926) = 0.3926, giving a 392.6 by 785.2 box at e = 28.35, f = 841.9 - 28.35
      /// - 785.2 = 28.35.
      /// </summary>
      public float[] GetTransform(int imageWidth, int imageHeight)
      {
         float width = Width - 2.0F * Margin;
         float height = Height - 2.0F * Margin;
         float widthScale = width / imageWidth;
         float heightScale = height / imageHeight;
         float scale = Math.Min(widthScale, heightScale);
         return new float[] { scale * imageWidth, 0.0F, 0.0F, scale * imageHeight,
            Margin, this.Height - Margin - scale * imageHeight };
      }
      
      public void InsertPageObject(MyPdfPageObject myPdfPageObject)
      {
         foreach (var createdPageObject in _myPdfPageObjects)
         {
            // Compares references, so only objects from this page's GetNewImageObject qualify.
            if (myPdfPageObject == createdPageObject)
            {
               fpdf_edit.FPDFPageInsertObject(_fPdfPageT!, myPdfPageObject.FpdfPageobjectT);
               return;
            }
         }
         throw new ApplicationException
            ("Page object cannot be inserted in a page because the page object was not obtained from this page.");
      }

      public void GenerateContent()
      {
         // Changes made through the edit calls reach the page content only with this call, so it
         // follows the insertions and precedes saving.
         if (fpdf_edit.
            FPDFPageGenerateContent(_fPdfPageT!) != 1) throw new ApplicationException("Error in call of FPDFPageGenerateContent.");
      }

      #endregion
   }
}
