using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

// Invoke this code to indent output.
namespace DalraRa.Utilities;

[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public class Indenter
{
   #region Private data

   /// <summary>
   /// The limit is checked before incrementing, so at most 30 levels, that is 120 spaces of
   /// indentation, can be reached.
   /// </summary>
   private const int MaxIndent = 30;
   private int _indentLevel;
   // Insert text at the beginning of a new line, for example insert line-marker
   // for each output line.
   private Func<string?> _onBeginOfLineDelegate;
   private readonly Action<string> _writeLineDelegate;
   /// <summary>
   /// Holds the line being built; it is empty exactly when the next Write starts a new line.
   /// </summary>
   private readonly StringBuilder _line = new();
   
   #endregion

   #region Construction

   public Indenter(Action<string> writeLineDelegate)
   {
      _writeLineDelegate = writeLineDelegate;
   }

   #endregion

   #region Properties

   public Func<string?> OnBeginOfLineDelegate
   {
      get => _onBeginOfLineDelegate;
      set => _onBeginOfLineDelegate = value;
   }

   #endregion

   #region Public methods

   public void Indent()
   {
      // In case the program found itself in a loop.
      // In that case the indent may be insignificant compared to the overall output of the computer.
      if (_indentLevel >= MaxIndent) throw new
         ApplicationException($"Loop suspected in indentation. The indent level is {_indentLevel}.");
      _indentLevel++;
   }

   public void Unindent()
   {
      if (_indentLevel <= 0) throw new ApplicationException("Indents and unindents not paired.");
      _indentLevel--;
   }

   public void Write(string text)
   {
      // The line-marker and indentation are added only once per line, on the first Write after a
      // flush.
      bool beginningOfLine = _line.Length == 0;
      if (beginningOfLine)
      {
         // Insert line-marker for each output line.
         if (_onBeginOfLineDelegate != null) _line.Append(_onBeginOfLineDelegate.Invoke());
         // Insert indentation after line-marker.
         if (_indentLevel == 0)
         {
            // With no indentation, a single space still separates a non-empty line-marker from the
            // text.
            if (_line.Length != 0) _line.Append(' ');
         }
         else
            for (int i = 0; i != _indentLevel; i++) _line.Append("    ");
      }
      _line.Append(text);
   }

   public void WriteLine()
   {
      // An empty line is never passed on, so WriteLine on an empty buffer writes nothing.
      if (_line.Length != 0)
      {
         _writeLineDelegate(_line.ToString());
         _line.Clear();
      }
   }

   public void WriteLine(string text)
   {
      Write(text);
      WriteLine();
   }

   public void WriteSeparatorLine(string text)
   {
      // Flushes any pending partial line first, so the separator always stands on its own line.
      WriteLine();
      // Appending directly skips the line-marker and indentation for separator lines.
      _line.Append(text);
      WriteLine();
   }

   #endregion
}
