/*
 * Tests that a library call writes a call line and then an exception line to DalraRa365.log beside
 * the library assembly. Also tests how Indenter marks, indents and rejects lines.
 */
using Xunit;

namespace DalraRa.Utilities.Tests;

public class LoggerTests
{
   [Fact]
   public void EveryCallAndFailureIsLoggedBesideTheAssembly()
   {
      using var files = new TestFiles();
      // The missing image makes ImageQrsToTexts fail inside its logged call.
      new TextExtractor().ImageQrsToTexts(files["missing.png"]);
      Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location)!, "DalraRa365.log"),
         Logger.Current.FilePath);
      var lines = files.NewLogLines();
      // The call line records the method name with its named, quoted arguments after a date, a
      // time and one more token.
      Assert.Matches(@"^\d\d-\w+-\d\d \d+:\d\d:\d\d \S+ ImageQrsToTexts\(imagePath: "".*missing\.png""\)$", lines[0]);
      Assert.Matches(@"^\d\d-\w+-\d\d \d+:\d\d:\d\d \S+ An exception occurred\. Details: .*FileNotFoundException", lines[1]);
   }

   [Fact]
   public void IndenterMarksAndIndentsEachLine()
   {
      var lines = new List<string>();
      var indenter = new Indenter(lines.Add) { OnBeginOfLineDelegate = () => "T" };
      indenter.Write("a");
      indenter.Write("b");
      indenter.WriteLine();
      indenter.WriteLine();
      indenter.Indent();
      indenter.Indent();
      indenter.Write("c");
      indenter.WriteSeparatorLine("===");
      indenter.Unindent();
      indenter.WriteLine("d");
      // "a" and "b" join into one line. The second WriteLine, on an empty line, emits nothing.
      // WriteSeparatorLine first ends the pending "c" line and is itself written without the
      // marker or the indent.
      Assert.Equal(["T ab", "T        c", "===", "T    d"], lines);
   }

   [Fact]
   public void IndenterRejectsUnpairedUnindentsAndTooDeepIndents()
   {
      var indenter = new Indenter(_ => { });
      Assert.Throws<ApplicationException>(indenter.Unindent);
      // Thirty nested indents are allowed and the thirty-first throws; an Unindent at depth zero
      // throws as well.
      for (var i = 0; i != 30; i++) indenter.Indent();
      Assert.Throws<ApplicationException>(indenter.Indent);
   }
}
