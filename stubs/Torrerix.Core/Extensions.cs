// Stand-in for the maker's Torrerix.Core.Extensions: only what the generator calls.
using System;

namespace Torrerix.Core.Extensions
{
  public static class StringExtensions
  {
    /// <summary>
    /// Equality ignoring case.
    /// </summary>
    public static bool IsSame(this string aValue, string aOther)
    {
      return string.Equals(aValue, aOther, StringComparison.InvariantCultureIgnoreCase);
    }
  }
}
