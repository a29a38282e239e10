using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using PDFiumCore;

namespace DalraRa.Utilities;

/// <summary>
/// Represents a text page in a pdf file. This class is meant to avoid direct dependencies
/// on the pdf library used. In this way the program will be more robust in case another
/// pdf library will be used with a different API.
/// </summary>
[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public class MyPdfTextPage
{
   #region Private data

   private FpdfTextpageT? _fPdfTextPageT;
   
   #endregion

   #region Construction

   internal MyPdfTextPage(FpdfPageT fPdfPageT)
   {
      _fPdfTextPageT = fpdf_text.FPDFTextLoadPage(fPdfPageT);
   }

   #endregion

   #region Public methods
   
   internal void Dispose()
   {
      if (_fPdfTextPageT != null)
      {
         fpdf_text.FPDFTextClosePage(_fPdfTextPageT);
         _fPdfTextPageT = null!;
      }
   }
   
   #endregion
   
   #region Publically gettable properties
   
   public int CharCount => fpdf_text.FPDFTextCountChars(_fPdfTextPageT!);
   
   // Documentation says a reported char count includes a final null character.
   // Maybe that depends on the kind of character encoding used in a pdf file.
   public string Text
   {
      get
      {
         int charCount = this.CharCount;
         if (charCount < 0) throw new ApplicationException("A negative character count is not expected for the text of a page.");
         // One extra slot leaves room for the terminating null that PDFium writes.
         ushort[] codeUnits = new ushort[charCount + 1];
         // The capacity is the number of code units written, including the terminating null.
         StringBuilder text = new(fpdf_text.FPDFTextGetText(_fPdfTextPageT!, 0, charCount, ref codeUnits[0]));
         // The whole array is appended, so unused trailing slots add zero characters; they are
         // removed next.
         foreach (ushort codeUnit in codeUnits) text.Append((char)codeUnit);
         while (text.Length != 0 && text[^1] == 0) text.Remove(text.Length - 1, 1);
         return text.ToString();
      }
   }
   #endregion
}
