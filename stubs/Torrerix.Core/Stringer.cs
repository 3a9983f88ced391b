// Stand-in for the maker's Torrerix.Core.Stringer: only what the generator calls.
using System.Text;

namespace Torrerix.Core
{
  /// <summary>
  /// A string builder: s += x appends x, s *= x appends x and a line end.
  /// </summary>
  public class Stringer
  {
    protected readonly StringBuilder mBuilder = new StringBuilder();

    public static Stringer operator +(Stringer aStringer, string aValue)
    {
      aStringer.mBuilder.Append(aValue);
      return aStringer;
    }

    public static Stringer operator *(Stringer aStringer, string aValue)
    {
      aStringer.mBuilder.AppendLine(aValue);
      return aStringer;
    }

    public static implicit operator string(Stringer aStringer)
    {
      return aStringer.mBuilder.ToString();
    }
  }
}
