using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace DalraRa.Utilities;

/// <summary>
/// Provides string extension methods.
/// </summary>
[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public static class StringExtensions
{
   #region Public static methods

   /// <summary>
   /// Checks whether this string instance and the other string instance are equal
   /// in a case insensitive way with both strings possibly being null.
   /// </summary>
   public static bool EqualsIc(this string? value, string? other)
   {
      if (value == null && other == null) return true;
      if (value == null || other == null) return false;
      return value.Equals(other, StringComparison.OrdinalIgnoreCase);
   }
   
   /// <summary>
   /// Checks whether this string instance and the other string instance are equal
   /// in a whitespace insensitive way with the other string possibly being null.
   /// </summary>
   public static bool EqualsIw(this string value, string? other)
   {
      // A null value causes a NullReferenceException on value.Length, since only other is checked.
      if (other == null) return false;
      var n = value.Length;
      var m = other.Length;
      int i = 0;
      while (i != n && char.IsWhiteSpace(value[i])) i++;
      int j = 0;
      while (j != m && char.IsWhiteSpace(other[j])) j++;
      if (i == n && j == m) return true;
      if (i == n || j == m) return false;
      // Characters are compared exactly, so the comparison is case sensitive.
      if (value[i] != other[j]) return false;
      i++;
      j++;
      while (true)
      {
         while (i != n && char.IsWhiteSpace(value[i])) i++;
         while (j != m && char.IsWhiteSpace(other[j])) j++;
         if (i == n && j == m) return true;
         if (i == n || j == m) return false;
         if (value[i] != other[j]) return false;
         i++;
         j++;
      }
   }

   #endregion
}
