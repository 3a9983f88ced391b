/*
 * Models a Delphi call expression as a method name and an argument list. A call nested as an
 * argument points to its enclosing call through OuterMethod, and Top follows that link to the
 * outermost call.
 */
namespace WelbeRen.Delphi.MethodGen.Call
{
  using System.Text;

  public class Call
  {
    public string MethodName;
    public ParamList Params;
    public Call OuterMethod;

    public Call(string aMethodName)
    {
      MethodName = aMethodName;
      Params = new ParamList(this);
    }

    public static Call operator +(Call aCall, string aValue)
    {
      aCall.Params += aValue;
      return aCall;
    }

    public static Call operator +(Call aCall, int aValue)
    {
      aCall.Params += aValue;
      return aCall;
    }

    public static Call operator *(Call aCall, string aValue)
    {
      aCall.Params *= aValue;
      return aCall;
    }

    public Call Top()
    {
      var result = this;
      while (result.OuterMethod != null)
      {
        result = result.OuterMethod;
      }
      return result;
    }

    /// <summary>
    /// The new call takes the topmost call of this chain as its only argument. That Add sets the
    /// argument's OuterMethod to the new call, so a later Top from any call in the chain returns
    /// the wrapper.
    /// </summary>
    public Call Wrap(string aMethodName)
    {
      var result = new Call(aMethodName);
      result.Params.Add(Top());
      return result;
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      sb.Append(MethodName);
      if (Params.Count > 0)
      {
        sb.Append("(" + Params + ")");
      }

      return sb.ToString();
    }

    public string ToResult()
    {
      return "  Result := " + ToString() + ";";
    }
  }
}
