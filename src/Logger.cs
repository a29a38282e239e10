/*
 * Writes log text to a file named by FileName beside the executing assembly, through one shared
 * instance reached via Current. Calls pass to an Indenter, which buffers Write text, prefixes each
 * new line with the current time and indentation, and on WriteLine hands the finished line to
 * WriteLineDelegate for appending. Separator lines are built as a band of '=' around a title.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DalraRa.Utilities
{
   // Class to write log text to the DalraRa365 log file.
   [ComVisible(false)]
   [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
   public class Logger
   {
      #region Private data 
      
      private const string FileName = "DalraRa365.log";
      
      private const int Width = 100;
      private readonly string _filePath;
      private readonly Indenter _logIndenter;
      
      #endregion
      
      #region Singleton code
      
      private static readonly Logger _current = new();
      private Logger()
      {
         _filePath =
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, FileName);
         _logIndenter = new Indenter(WriteLineDelegate) { OnBeginOfLineDelegate = OnBeginOfLineDelegate };
      }
      
      public static Logger Current => _current;
      
      #endregion

      #region Publically gettable properties

      public string FilePath => _filePath;
      
      #endregion

      #region Private methods

      private static string OnBeginOfLineDelegate() =>
         $"{DateTime.Now:dd-MMM-yy h:mm:ss tt}"; // For example: 18-Apr-24 10:39:04 AM.
      
      private void WriteLineDelegate(string text)
      {
         if (text.Length != 0)
         {
            if (!text.EndsWith(Environment.NewLine)) text += Environment.NewLine;
            File.AppendAllText(_filePath, text);
         }
      }

      #endregion
      
      #region Methods calling the indenter methods

      public void Indent()
      {
         _logIndenter.Indent();
      }

      public void Unindent()
      {
         _logIndenter.Unindent();
      }

      public void Write(string text)
      {
         _logIndenter.Write(text);
      }

      public void WriteLine()
      {
         _logIndenter.WriteLine();
      }

      public void WriteLine(string text)
      {
         _logIndenter.WriteLine(text);
      }

      #endregion

      #region Public methods

      /// <summary>
      /// Centres the title in a 100-character band; e.g. "Start" (5 chars): the loop runs for i =
      /// 93, 91, ... 1, adding 47 '=', then a space, the title (53 chars so far), a space and 46
      /// '=' up to 100. Titles of 99 or more characters get no trailing part.
      /// </summary>
      private static string ToSeparator(string title)
      {
         var separator = new StringBuilder(Width);
         for (int i = Width - title.Length - 2; i > 0; i -= 2) separator.Append('=');
         if (separator.Length != 0) separator.Append(' ');
         separator.Append(title);
         if (separator.Length + 2 <= Width)
         {
            separator.Append(' ');
            while (separator.Length < Width) separator.Append('=');
         }
         return separator.ToString();
      }

      public void WriteSeparatorLine(string title)
      {
         // The Indenter puts this text straight into its buffer, so separator lines carry no
         // timestamp or indentation.
         _logIndenter.WriteSeparatorLine(ToSeparator(title));
      }

      public void WriteLibrarySeparatorLine()
      {
         // A built separator is 100 characters long, so the second ToSeparator pass adds nothing
         // and returns it unchanged.
         WriteSeparatorLine(ToSeparator("DalraRa utilities"));
      }

      public void WriteException(Exception exception)
      {
         // Flushes a pending partial line first so the exception text starts its own timestamped
         // line.
         WriteLine();
         WriteLine($"An exception occurred. Details: {exception}");
      }

      #endregion
   }
}
