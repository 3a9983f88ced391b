/*
 * Holds the arguments of a Call and renders them separated by commas; calls added here are linked
 * to the owning call.
 */
namespace WelbeRen.Delphi.MethodGen.Call
{
  using System.Collections.Generic;
  using System.Text;

  public class ParamList : List<object>
  {
    protected readonly Call MethodCall;
    public ParamList(Call aMethodCall)
    {
      MethodCall = aMethodCall;
    }

    public static ParamList operator +(ParamList aParams, string aValue)
    {
      aParams.Add(aValue);
      return aParams;
    }

    public static ParamList operator +(ParamList aParams, int aValue)
    {
      aParams.Add(aValue.ToString());
      return aParams;
    }

    /// <summary>
    /// Adds the value wrapped in single quotes, so x becomes 'x'.
    /// </summary>
    public static ParamList operator *(ParamList aParams, string aValue)
    {
      aParams.AddLiteral(aValue);
      return aParams;
    }

    public void Add(Call aMethodCall, bool aUseTop = true)
    {
      if (aUseTop)
      {
        aMethodCall.Top();
      }

      // A null owner, as in ParamArray, leaves the added call's OuterMethod unchanged.
      if (MethodCall != null)
      {
        aMethodCall.OuterMethod = MethodCall;
      }

      base.Add(aMethodCall);
    }

    public void AddLiteral(string aValue)
    {
      Add("'" + aValue + "'");
    }

    public override string ToString()
    {
      // Returning early keeps the final length cut from going below zero.
      if (Count == 0)
      {
        return "";
      }

      var s = new StringBuilder();
      foreach (var item in this)
      {
        s.Append(item + ", ");
      }

      // Past 500 characters the text is rebuilt with a line break before each item.
      if (s.Length > 500)
      {
        s.Clear();
        foreach (var item in this)
        {
          s.Append("\r\n" + item + ", ");
        }
      }

      // Drops the last separator: items a and b give "a, b, " and then "a, b".
      s.Length -= 2;
      return s.ToString();
    }
  }
}
