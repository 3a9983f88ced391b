/*
 * Generates a method body that packs the parameters into a TCTStreamWriter named xParams and hands
 * it to the prepared call. It then reads the return value and any out or by-ref parameters back
 * from that call's Results.
 */
namespace WelbeRen.Delphi.MethodGen
{
  using System;
  using System.Linq;
  using System.Reflection;
  using WelbeRen.Delphi.MethodGen.Call;

  public class Right : Stream
  {
    protected Call.Call mCall;
    protected ParameterInfo[] mNetParams;
    protected Type mNetReturnType;


    public Right(Call.Call aCall, string aClassName, string aName, ParameterInfo[] aParams, int aNonStreamParamCount = 0, Type aReturnType = null, bool aIsStatic = false) : base(aClassName, aName, aReturnType, aParams, aIsStatic)
    {
      mCall = aCall;
      mNetParams = aParams;
      mNetReturnType = aReturnType;

      if (aReturnType == typeof(void))
      {
        mNetReturnType = null;
      }

      if (aParams != null && aParams.Length > 0)
      {
        // The operator changes the Call object in place, so mCall, the same object, also receives
        // the xParams argument.
        aCall += "xParams";
        Vars.Add("xParams", "TCTStreamWriter");
        Body.AppendLine("  xParams := TCTStreamWriter.Create;");
        foreach (var pInfo in aParams)
        {
          // The last aNonStreamParamCount parameters are not written; with three parameters and a
          // count of one, positions 0 and 1 are written.
          if (pInfo.Position < aParams.Length - aNonStreamParamCount)
          {
            var s = ToDelphiParamName(pInfo);

            if (pInfo.ParameterType.IsEnum)
            {
              s = "Int32(" + s + ")";
            }
            else if (pInfo.ParameterType == typeof(UIntPtr))
            {
              s += ", true";
            }

            Body.AppendLine("  xParams.Write(" + s + ");");
          }
        }
      }
    }

    public static Right operator +(Right aMethod, string aValue)
    {
      aMethod.Body.Append(aValue);
      return aMethod;
    }

    public static Right operator *(Right aMethod, string aValue)
    {
      aMethod.Body.AppendLine(aValue);
      return aMethod;
    }

    public void InsertResultHandling()
    {
      // Values are read in this order: the return value first, then each out or by-ref parameter
      // in declaration order, before Free runs in the finally part.
      Body.AppendLine("  with " + mCall + " do try");
      if (mNetReturnType != null)
      {
        ReadParamFromStream("    ", "Results", "Result", mNetReturnType);
      }

      foreach (var pInfo in mNetParams.Where(q => q.IsOut || q.ParameterType.IsByRef))
      {
        ReadParamFromStream("    ", "Results", pInfo);
      }

      Body.AppendLine("  finally Free; end;");
    }
  }
}
