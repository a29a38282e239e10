using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using DtronixPdf;
using PDFiumCore;

namespace DalraRa.Utilities;
 
/// <summary>
/// Represents a document in a pdf file. This class is meant to avoid direct dependencies
/// on the pdf library used. In this way the program will be more robust in case another
/// pdf library will be used with a different API.
/// </summary>
[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public class MyPdfDocument : IDisposable
{
   #region Private data

   private PdfDocument? _pdfDocument;
   /// <summary>
   /// Caches page wrappers by index so each page is wrapped once and disposed with the document.
   /// </summary>
   private Dictionary<int, MyPdfPage> _myPdfPages = new();
    
   #endregion
   
   #region Construction

   public MyPdfDocument(string path)
   {
      InitializePdfium();
      _pdfDocument = PdfDocument.Load(path, null);
   }
    
   public MyPdfDocument()
   {
      InitializePdfium();
      _pdfDocument = PdfDocument.Create();
   }
    
   #endregion

   #region Public methods
    
   private void Dispose(bool isDisposing)
   {
      if (isDisposing)
      {
         // Only on explicit Dispose are the managed wrappers and the document released; the
         // finalizer only drops references.
         if (_myPdfPages != null)
         {
            foreach (var myPdfPage in _myPdfPages.Values)
            {
               myPdfPage.Dispose();
            }
            _myPdfPages.Clear();
         }
         _pdfDocument?.Dispose();
      }
      _pdfDocument = null;
      _myPdfPages = null!;
   }

   public void Dispose()
   {
      Dispose(true);
      GC.SuppressFinalize(this);
   }

   ~MyPdfDocument()
   {
      Dispose(false);
   }
        
   #endregion

   #region Publically gettable properties

   internal PdfDocument PdfDocument => _pdfDocument!;

   /// <summary>
   /// Reads the native document handle from the library's "Instance" field through reflection.
   /// </summary>
   internal FpdfDocumentT FpdfDocumentT =>
      ReflectionHelper.GetInstanceField<FpdfDocumentT>(_pdfDocument!, "Instance")!;

   public int Pages => _pdfDocument!.Pages;
    
   #endregion
    
   #region Private methods

   // Allow code which wants access to PdfiumCore functions
   // like "fpdfview.FPDF_InitLibrary()" or "fpdfview.FPDF_InitLibraryWithConfig(ref config)".
   // Still it is better to call this method from the context of proper components.
   private static void InitializePdfium()
   {
      // Calls the library's Initialize through reflection before any document is loaded or
      // created.
      ReflectionHelper.GetStaticMethod(typeof(PdfiumManager), "Initialize", Array.Empty<Type>())!
         .Invoke(null, null);
   }

   #endregion

   #region Public methods
   
   public MyPdfPage GetExistingPage(int pageIndex)
   {
      // Returns the cached wrapper if the page was already fetched or created.
      if (!_myPdfPages.TryGetValue(pageIndex, out var myPdfPage))
      {
         myPdfPage = new MyPdfPage(this, _pdfDocument!.GetPage(pageIndex));
         _myPdfPages.Add(pageIndex, myPdfPage);
      }
      return myPdfPage;
   }

   public MyPdfPage GetNewPage(int pageIndex)
   {
      // An index used before, by GetExistingPage or GetNewPage, is rejected.
      if (_myPdfPages.ContainsKey(pageIndex))
         throw new ApplicationException($"Cannot get a new page with page index {pageIndex} because the page exists already.");
      var myPdfPage = new MyPdfPage(pageIndex, this);
      _myPdfPages.Add(pageIndex, myPdfPage);
      return myPdfPage;
   }

   public void Save(string path)
   {
      if (!_pdfDocument!.Save(path)) throw new ApplicationException($"Failed to save the pdf document to file {path}.");
   }

   #endregion
}
