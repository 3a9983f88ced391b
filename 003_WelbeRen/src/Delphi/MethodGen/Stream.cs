/*
 * Emits Delphi lines that read a value from a stream object into a variable, picking the Read
 * method from the .NET type.
 */
namespace WelbeRen.Delphi.MethodGen
{
  using System;
  using System.Reflection;
  using WelbeRen.Delphi.MethodGen.Call;

  public class Stream : Method
  {
    public Stream(string aClassName, string aName, Type aReturnType = null, ParameterInfo[] aParams = null, bool aIsStatic = false) : base(aClassName, aName, aReturnType, aParams, aIsStatic)
    {
    }

    public static Stream operator +(Stream aMethod, string aValue)
    {
      aMethod.Body.Append(aValue);
      return aMethod;
    }

    public static Stream operator *(Stream aMethod, string aValue)
    {
      aMethod.Body.AppendLine(aValue);
      return aMethod;
    }

    public void ReadParamFromStream(string aTabs, string aStream, ParameterInfo aParam)
    {
      ReadParamFromStream(aTabs, aStream, ToDelphiParamName(aParam), aParam.ParameterType);
    }

    public void ReadParamFromStream(string aTabs, string aStream, string aResultVar, Type aType)
    {
      var localType = Class.GetRawType(aType);
      string m;

      // Examples: an Int32 gives ReadInt32, a byte gives ReadUInt8, and types that HasObjectReturn
      // accepts give ReadObject.
      if (localType.IsEnum) m = "Int32";
      else if (localType == typeof(byte)) m = "UInt8";
      else if (localType == typeof(sbyte)) m = "Int8";
      else if (localType == typeof(IntPtr) || localType == typeof(UIntPtr)) m = "Pointer";
      else if (Class.HasObjectReturn(aType))
      {
        localType = typeof(object);
        m = localType.Name;
      }
      else m = localType.Name;

      var call = new Call.Call(aStream + ".Read" + m);

      // Wrap links the read call into a new call named after the converted type, so call.Top below
      // yields e.g. TypeName(Results.ReadObject) even though Wrap's return value is unused.
      if (localType == typeof(object) || localType.IsEnum)
      {
        call.Wrap(Class.ToDelphi(aType, false, true));
      }

      // A typical output line is "Result := Results.ReadInt32;" with the indent taken from aTabs.
      Body.AppendLine(aTabs + aResultVar + " := " + call.Top().ToString() + ";");
    }
  }
}
