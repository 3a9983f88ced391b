/*
 * Base for generated constructors and methods, which pass its stored parameter hash into the calls
 * they generate. The hash comes from a table-driven CRC over the parameter type names, and a
 * member with no parameters gets 0.
 */
using Torrerix.Core.Streams;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace WelbeRen.Delphi
{
  public class Function : ItemInClass
  {
    protected readonly MethodBase mInfo;
    protected readonly int mParamsHash;

    /// <summary>
    /// Lookup table: entry n is n shifted right eight times, XORed with the polynomial after each
    /// shift that drops a set low bit.
    /// </summary>
    public class Crc32
    {
      static Crc32()
      {
        uint xPolynomial = 0xEDB88320;
        mTable = new uint[256];
        uint xRegister = 0;
        for (uint xByte = 0; xByte < mTable.Length; xByte++)
        {
          xRegister = xByte;
          for (int k = 8; k > 0; k--)
          {
            if ((xRegister & 1u) == 1u)
            {
              xRegister = (xRegister >> 1) ^ xPolynomial;
            }
            else
            {
              xRegister = xRegister >> 1;
            }
          }
          mTable[xByte] = xRegister;
        }
      }

      private static uint[] mTable;

      /// <summary>
      /// Starts from all ones and folds in each character by its low byte only. It returns the
      /// inverted register cast to int, so the result can be negative, and characters that differ
      /// only above the low byte hash alike.
      /// </summary>
      public static int Get(string aValue)
      {
        uint xHash = 0xFFFFFFFF;
        foreach (char xChar in aValue)
        {
          byte xIdx = (byte)((xHash & 0xFF) ^ ((byte)xChar));
          xHash = (xHash >> 8) ^ mTable[xIdx];
        }
        return (int)~xHash;
      }
    }

    protected Function(Writer aOut, Class aClass, MethodBase aMethodBase)
      : base(aOut, aClass)
    {
      mInfo = aMethodBase;
      mParamsHash = ParamsHash(mInfo.GetParameters());
    }

    /// <summary>
    /// Hashes the short type names, each followed by a colon: (int, string) gives "Int32:String:".
    /// The names are not namespace-qualified, so same-named types from different namespaces hash
    /// alike.
    /// </summary>
    protected int ParamsHash(ParameterInfo[] aParams)
    {
      if (aParams.Length == 0)
      {
        return 0;
      }
      else
      {
        var xStr = new StringBuilder();
        foreach (ParameterInfo xParam in aParams)
        {
          xStr.Append(xParam.ParameterType.Name + ":");
        }
        return Crc32.Get(xStr.ToString());
      }
    }
  }
}
