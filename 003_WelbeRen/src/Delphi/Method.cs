/*
 * Generates Delphi wrappers for .NET methods. CheckMethod returns null for a usable method, or
 * otherwise a reason. WriteImplementation builds a TRight.MethodCall reflection call from the
 * static flag, the .NET name and the parameter hash, then writes it through MethodGen.Right with
 * the Delphi method name and result handling.
 */
using Torrerix.Core.Streams;
using WelbeRen.Delphi.MethodGen.Call;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelbeRen.Delphi
{
  public class Method : Function
  {
    public readonly string Name;
    public readonly MethodInfo Info;

    public Method(Writer aOut, Class aClass, string aName, MethodInfo aMethodInfo)
      : base(aOut, aClass, aMethodInfo)
    {
      Name = aName;
      Info = aMethodInfo;
    }

    /// <summary>
    /// The checks run in order and the first reason wins. First comes the SpecialName flag, set on
    /// property accessors, event accessors and operators. Then comes the return type, where a
    /// by-ref return replaces any CheckType reason, and finally each parameter. Constructors are
    /// not MethodInfo, so only their parameters are checked.
    /// </summary>
    public static string CheckMethod(MethodBase aMethodBase)
    {
      if (aMethodBase is MethodInfo)
      {
        MethodInfo xMethodInfo = (MethodInfo)aMethodBase;

        if ((aMethodBase.Attributes & MethodAttributes.SpecialName) == MethodAttributes.SpecialName)
        {
          return "SpecialName";
        }

        string xSkip = Class.CheckType(xMethodInfo.ReturnType, suppressGeneratorError: false);
        if (xMethodInfo.ReturnType.IsByRef)
        {
          xSkip = "ByRef result";
        }
        if (xSkip != null)
        {
          return "Return Type, " + xSkip;
        }
      }

      foreach (ParameterInfo xParamInfo in aMethodBase.GetParameters())
      {
        string xSkip = Class.CheckType(xParamInfo.ParameterType, suppressGeneratorError: false);
        if (xSkip != null)
        {
          return "Parameter Type, " + xSkip;
        }
      }

      return null;
    }

    public override void WriteImplementation()
    {
      var xGen = new MethodGen.Right(
        aCall: new ReflectionCall("TRight.MethodCall", Info.IsStatic, Info.Name) + mParamsHash,
        aClassName: mClass.DelphiClassName,
        aName: MethodGen.Method.GetDelphiMethodName(Name),
        aParams: Info.GetParameters(),
        aNonStreamParamCount: 0,
        aReturnType: Info.ReturnType,
        aIsStatic: Info.IsStatic
        );
      xGen.InsertResultHandling();
      xGen.WriteImplementation(mOut);
    }
  }
}
