/*
 * Writes the Delphi implementation of a .NET constructor. A TRight.ObjectCreate call is built from
 * Self, the type's full .NET name and the parameter hash. It is handed to MethodGen.Right as a
 * non-static constructor with no return type, and is also appended to the generated body, indented
 * two spaces.
 */
using Torrerix.Core.Streams;
using WelbeRen.Delphi.MethodGen;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelbeRen.Delphi
{
  public class Ctor : Function
  {
    public readonly string Name;
    public readonly ConstructorInfo Info;

    public Ctor(Writer aOut, Class aClass, string aName, ConstructorInfo aCtorInfo)
      : base(aOut, aClass, aCtorInfo)
    {
      Name = aName;
      Info = aCtorInfo;
    }

    public override void WriteImplementation()
    {
      var xCall = new MethodGen.Call.Call("TRight.ObjectCreate");

      xCall += "Self";
      xCall *= mClass.Type.FullName;
      xCall += mParamsHash;

      var xGen = new MethodGen.Right(
        aCall: xCall,
        aClassName: mClass.DelphiClassName,
        aName: Name,
        aParams: Info.GetParameters(),
        aNonStreamParamCount: 0,
        aReturnType: null,
        aIsStatic: false
      );
      xGen.CallType = "constructor";
      xGen.Body.AppendLine("  " + xCall);
      xGen.WriteImplementation(mOut);
    }
  }
}
