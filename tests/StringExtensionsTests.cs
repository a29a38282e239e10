/*
 * Checks that EqualsIc ignores case, treats two nulls as equal and a null and a string as unequal.
 * Also checks that EqualsIw ignores spaces and tabs but not case, and never equals null.
 */
using Xunit;

namespace DalraRa.Utilities.Tests;

public class StringExtensionsTests
{
   [Fact]
   public void StringsCompareIgnoringCaseOrWhitespace()
   {
      Assert.True(((string?)null).EqualsIc(null));
      Assert.False(((string?)null).EqualsIc("a"));
      Assert.False("a".EqualsIc(null));
      Assert.True("aB".EqualsIc("Ab"));
      Assert.True(" a b\t".EqualsIw("ab"));
      Assert.True("  ".EqualsIw(""));
      Assert.False("a".EqualsIw(null));
      Assert.False("a".EqualsIw("A"));
      Assert.False("ab".EqualsIw("a b c"));
      Assert.False(" ".EqualsIw("a"));
   }
}
