using Torrerix.Core.Streams;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelbeRen.Delphi
{
  public class Const : ItemInClass
  {
    protected FieldInfo mInfo;
    public Const(Writer aOut, Class aClass, FieldInfo aField)
      : base(aOut, aClass)
    {
      mInfo = aField;
    }

    protected override void WritePublic()
    {
      // String and char constants are wrapped in single quotes, with a quote in the value doubled.
      var xValue = mInfo.GetRawConstantValue().ToString();
      if (mInfo.FieldType == typeof(string) || mInfo.FieldType == typeof(char))
      {
        xValue = "'" + xValue.Replace("'", "''") + "'";
      }
      mOut *= "    const "
       + Keyword.ToDelphi(mInfo.Name)
       + ": " + Class.ToDelphi(mInfo.FieldType, true)
       + " = " + xValue + ";";
    }
  }
}
