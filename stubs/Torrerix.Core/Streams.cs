// Stand-in for the maker's Torrerix.Core.Streams: only what the generator calls.
using System.IO;

namespace Torrerix.Core.Streams
{
  /// <summary>
  /// A StreamWriter on a file path: w += s writes s, w *= s writes s and a line end.
  /// </summary>
  public class Writer : StreamWriter
  {
    public Writer(string aPath) : base(aPath)
    {
    }

    public static Writer operator +(Writer aWriter, string aValue)
    {
      aWriter.Write(aValue);
      return aWriter;
    }

    public static Writer operator *(Writer aWriter, string aValue)
    {
      aWriter.WriteLine(aValue);
      return aWriter;
    }
  }
}
