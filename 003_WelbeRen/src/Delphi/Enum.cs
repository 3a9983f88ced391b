/*
 * Writes a .NET enum as a Delphi enumerated type with explicit values: each public static field
 * becomes "name = value" from its raw constant, with a comma before every entry after the first.
 * For fields A = 0 and B = 2, the lines "A = 0" and ", B = 2" sit between "TypeName = (" and ");".
 */
using Torrerix.Core.Streams;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelbeRen.Delphi
{
  public class Enum : Item
  {
    protected Type mType;

    public Enum(Writer aOut, Type aType)
      : base(aOut)
    {
      mType = aType;
    }

    public override void WriteInterface()
    {
      bool xFirst = true;
      mOut *= "  " + Class.ToDelphi(mType, false) + " = (";
      foreach (FieldInfo xField in mType.GetFields(BindingFlags.Static | BindingFlags.Public))
      {
        mOut *= "    " + (xFirst ? "" : ", ") + Keyword.ToDelphi(xField.Name) + " = " + xField.GetRawConstantValue().ToString();
        xFirst = false;
      }
      mOut *= "  );";
    }
  }
}
