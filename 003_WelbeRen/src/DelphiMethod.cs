/*
 * Builds the Delphi source text of one class method from .NET reflection data and writes it to a
 * stream. A caller sets Params, fills Vars with local variable names and types, and fills Body
 * with statement text, then calls Emit. Emit writes the declaration line, an optional var section,
 * and the body between begin and end. The static helpers turn each ParameterInfo into a Delphi
 * parameter declaration and choose procedure or function from the return type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;

namespace WelbeRen
{
  // ==========================================================================
  public class DelphiMethod
  {
    /// <summary>
    /// Must be set before Emit; an empty array gives a declaration with no parentheses at all.
    /// </summary>
    public ParameterInfo[] Params;
    protected string mName;
    protected Type mReturnType;
    protected string mClassName;
    /// <summary>
    /// Key is the variable name and value is the Delphi type text; entries are written in the
    /// dictionary's enumeration order.
    /// </summary>
    public Dictionary<string, string> Vars = new Dictionary<string, string>();  // local vars
    /// <summary>
    /// Written as is between begin and end, so it must end with its own line break or end; lands on
    /// its last line.
    /// </summary>
    public StringBuilder Body = new StringBuilder();
    /// <summary>
    /// When true, the declaration is prefixed with class.
    /// </summary>
    public bool IsClassMethod = false;

    // ========================================================================
    public DelphiMethod( string aName, Type aReturnType, string aClassName )
    {
      mName = aName; mReturnType = aReturnType; mClassName = aClassName;
    }

    // ========================================================================
    public static string GetParamName( string aName, int aIndex )
    {
      // Every name gets an a prefix. A missing name, or one equal to s in any case, is replaced by
      // the index, so (null, 2) gives a2 and (S, 3) gives a3. Otherwise the name follows with its
      // first letter raised, so (value, 0) gives aValue.
      var sb = new StringBuilder("a");

      if (aName == null)
        sb.Append(aIndex);
      else
      {
        if (aName.Equals("s", StringComparison.InvariantCultureIgnoreCase))
          sb.Append(aIndex);
        else
        {
          sb.Append(aName);
          sb[1] = sb[1].ToString().ToUpperInvariant()[0];
        }
      }
      return sb.ToString();
    }

    // ========================================================================
    public static string MethodParamDecl( string aName, int aIndex, Type aType )
    {
      return GetParamName(aName, aIndex) + ": " + Delphi.Class.ToDelphi(aType);
    }

    // ========================================================================
    public static string MethodParamsDecl( string aSpacing, ParameterInfo[] aParams )
    {
      // Returns the parameter declaration, one parameter per line (includes the containing parens)
      var sb = new StringBuilder();
      // With no parameters nothing is written. Otherwise each parameter starts a new line indented
      // two spaces past aSpacing. ref types become var, or out when marked out; plain ones become
      // const, and a plain one marked out gets no modifier.
      if (aParams.Length > 0)
      {
        sb.Append("(");
        for (int i = 0; i < aParams.Length; i++)
        {
          sb.AppendLine();
          sb.Append(aSpacing + "  ");
          if (aParams[i].ParameterType.IsByRef)
          {
            if (aParams[i].IsOut)
              sb.Append("out ");
            else
              sb.Append("var ");
          }
          else if (!aParams[i].IsOut)
            sb.Append("const ");

          // The index is passed so unnamed parameters still get distinct names.
          sb.Append(MethodParamDecl(aParams[i].Name, i, aParams[i].ParameterType));
          // The separator goes after every parameter but the last, so the closing parenthesis
          // follows the last type directly.
          if (i < aParams.Length - 1)
            sb.Append("; ");
        }
        sb.Append(")");
      }
      return sb.ToString();
    }

    // ========================================================================
    public static string MethodKeyWord( Type aReturnType )
    {
      if (aReturnType == typeof(void))
        return "procedure";
      else
        return "function";
    }

    // ========================================================================
    public static string GetDelphiMethodName( string aName )
    {
      // recall, Delphi doesn't match methods by name: no need to overload with different cases
      string lName = aName;
      // Comparisons ignore case, so set, Set and SET all become SetMethod, and create in any case
      // becomes Create1, before the keyword mapping runs.
      if (lName.Equals("Set", StringComparison.InvariantCultureIgnoreCase))
        lName = "SetMethod";   // there's a keyword SET, that's the reason
      else if ("Create".Equals(lName, StringComparison.InvariantCultureIgnoreCase))
        lName = "Create1";   // evita repetida: Create e CREATE
      return Delphi.Keyword.ToDelphi(lName);
    }

    // ========================================================================
    protected void EmitDeclaration( StreamWriter aWriter )
    {
      if (IsClassMethod)
        aWriter.Write("class ");

      // The line reads like class function Cls.Name(...): Type; and procedures leave off the
      // return type part.
      aWriter.Write(MethodKeyWord(mReturnType) + " ");
      aWriter.Write(mClassName + "." + GetDelphiMethodName(mName));

      aWriter.Write(MethodParamsDecl("", Params));
      if (mReturnType != typeof(void))
        aWriter.Write(": " + Delphi.Class.ToDelphi(mReturnType));
      aWriter.WriteLine(";");
    }

    // ========================================================================
    protected void EmitVars( StreamWriter aWriter )
    {
      // No var section is written when no locals were added.
      if (Vars.Count > 0)
      {
        aWriter.WriteLine("var");
        foreach (var lKeyVal in Vars)
          aWriter.WriteLine("  " + lKeyVal.Key + ": " + lKeyVal.Value + ";");
      }
    }

    // ========================================================================
    public void Emit( StreamWriter aWriter )
    {
      EmitDeclaration(aWriter);
      EmitVars(aWriter);
      aWriter.WriteLine("begin");
      aWriter.Write(Body.ToString());
      aWriter.WriteLine("end;");
      // The blank line separates methods written one after another.
      aWriter.WriteLine();
    }
  }
}
