/*
 * Collects the parts of a Delphi method implementation and writes them as a declaration, a var
 * block and a begin/end body. Those parts are header data, parameters converted from reflection,
 * local variables and raw body text. The + and * operators append body text without and with a
 * line end. Callers fill Body and Vars before WriteImplementation runs, since it writes them out
 * as they stand at the time of the call.
 */
namespace WelbeRen.Delphi.MethodGen
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Text;
  using Torrerix.Core;
  using Torrerix.Core.Extensions;
  using Torrerix.Core.Streams;
  using static Keyword;


  public partial class Method
  {
    /// <summary>
    /// When set, replaces the procedure or function keyword chosen in WriteDeclaration.
    /// </summary>
    public string CallType;
    public readonly string ClassName;
    public readonly string Name;
    public readonly string ReturnType;

    public bool IsClassMethod;

    public static Method operator +(Method aMethod, string aValue)
    {
      aMethod.Body.Append(aValue);
      return aMethod;
    }

    public static Method operator *(Method aMethod, string aValue)
    {
      aMethod.Body.AppendLine(aValue);
      return aMethod;
    }

    public ParamList Params = new ParamList();

    public Dictionary<string, string> Vars = new Dictionary<string, string>();
    public StringBuilder Body = new StringBuilder();

    public Method(string aClassName, string aName, Type aReturnType = null, ParameterInfo[] aParams = null, bool aIsStatic = false)
    {
      ClassName = aClassName;
      Name = aName;
      IsClassMethod = aIsStatic;

      // Void and absent return types leave ReturnType null, which makes the method a procedure.
      if (aReturnType != null && aReturnType != typeof(void))
      {
        ReturnType = Class.ToDelphi(aReturnType, true);
      }

      if (aParams != null)
      {
        CopyParams(aParams);
      }
    }

    public void CopyParams(ParameterInfo[] aParams)
    {
      foreach (var item in aParams)
      {
        var p = new Param();
        // By-ref parameters become out or var. Other parameters become const unless marked out, in
        // which case the modifier stays empty.
        if (item.ParameterType.IsByRef)
        {
          if (item.IsOut) p.Modifier = "out";
          else p.Modifier = "var";
        }
        else if (!item.IsOut)
        {
          p.Modifier = "const";
        }

        p.Name = ToDelphiParamName(item);
        p.Type = Class.ToDelphi(item.ParameterType);
        Params.Add(p);
      }
    }


    public static string ToDelphiParamName(ParameterInfo aParam)
    {
      return ToDelphiParamName(aParam.Name, aParam.Position);
    }

    public static string ToDelphiParamName(string aName, int aIdx)
    {
      // Naming examples: an unnamed parameter at position 2 becomes a2, aValue stays aValue, count
      // becomes aCount, and a lone a becomes aA.
      if (string.IsNullOrEmpty(aName))
      {
        return "a" + aIdx;
      }
      else
      {
        if (aName.IsSame("s"))
        {
          return "s";
        }

        if (aName.Length > 1 && aName[0] == 'a' && char.IsUpper(aName[1]))
        {
          return aName;
        }

        return "a" + aName[0].ToString().ToUpperInvariant() + aName.Substring(1);
      }
    }

    protected void WriteParams(Writer aOut)
    {
      if (Params.Count > 0)
      {
        var s = new StringBuilder("(");
        foreach (var item in Params)
        {
          // Each parameter goes on its own line; an empty modifier leaves a leading space before
          // the name.
          s.AppendLine(item.Modifier + " " + item.Name + ": " + item.Type + ";");
        }
        // This removes the trailing ";" together with the line end added by AppendLine.
        s.Length -= 1 + Environment.NewLine.Length;
        s.Append(")");
        aOut += s.ToString();
      }
    }

    protected void WriteDeclaration(Writer aOut)
    {
      // Example output: class function TFoo.Bar(const aX: Integer): Integer; with the parameter
      // list and the return type left out when they are empty.
      var t = CallType ?? (ReturnType == null ? "procedure" : "function");

      aOut += IsClassMethod ? "class " : "";
      aOut += t + " ";
      aOut += ClassName + "." + Name;
      WriteParams(aOut);

      if (ReturnType != null)
      {
        aOut += ": " + ReturnType;
      }
      aOut *= ";";
    }

    public void WriteImplementation(Writer aOut)
    {
      WriteDeclaration(aOut);
      if (Vars.Count > 0)
      {
        aOut *= "var";
        foreach (var item in Vars)
        {
          aOut *= "  " + item.Key + ": " + item.Value + ";";
        }
      }
      aOut *= "begin";

      // Body is written as is, so text appended to it must carry its own line ends.
      aOut += Body.ToString();

      aOut *= "end;";
      aOut *= "";
    }


    public static string ParamDecl(string aName, int aIndex, Type aType, bool aIsEvent = false)
    {
      var s = Class.ToDelphi(aType, true);
      // Only event parameters of types that Class.HasObjectReturn accepts are wrapped as
      // TEventParam of the converted type.
      if (aIsEvent && Class.HasObjectReturn(aType))
      {
        s = "TEventParam<" + s + ">";
      }
      return ToDelphiParamName(aName, aIndex) + ": " + s;
    }

    public static string ParamsDecl(string aSpacing, ParameterInfo[] aParams, bool aIsEvent = false)
    {
      Stringer s = new Stringer();
      if (aParams.Length > 0)
      {
        s += "(";
        for (int i = 0; i < aParams.Length; i++)
        {
          s *= "";
          s += aSpacing + "  ";

          // Follows the same modifier rules as CopyParams, and the loop index i gives the name of
          // an unnamed parameter, e.g. a0.
          if (aParams[i].ParameterType.IsByRef)
          {
            s += aParams[i].IsOut ? "out " : "var ";
          }
          else if (!aParams[i].IsOut)
          {
            s += "const ";
          }

          s += ParamDecl(aParams[i].Name, i, aParams[i].ParameterType, aIsEvent);

          // The separator goes only between parameters, never after the last one.
          if (i < aParams.Length - 1)
          {
            s += "; ";
          }
        }
        s += ")";
      }
      return s;
    }

    public static string KeyWord(Type aReturnType)
    {
      return aReturnType == typeof(void) ? "procedure" : "function";
    }

    public static string GetDelphiMethodName(string aName)
    {
      var m = aName;
      // Set and Create, compared without case, are renamed to SetMethod and CreateNET before the
      // ToDelphi conversion; any other name goes through unchanged.
      if (m.Equals("Set", StringComparison.InvariantCultureIgnoreCase))
      {
        m = "SetMethod";
      }
      else if ("Create".Equals(m, StringComparison.InvariantCultureIgnoreCase))
      {
        m = "CreateNET";
      }
      return ToDelphi(m);
    }
  }
}
