/*
 * Builds a call whose first two arguments are nil and CTFullTypeName for static members, or Self
 * and '' otherwise, followed by the quoted value.
 */
namespace WelbeRen.Delphi.MethodGen.Call
{
  public class ReflectionCall : Call
  {
    public ReflectionCall(string aMethodName, bool aIsStatic, string aValue) : base(aMethodName)
    {
      if (aIsStatic)
      {
        Params.Add("nil");
        Params.Add("CTFullTypeName");
      }
      else
      {
        Params.Add("Self");
        Params.AddLiteral("");
      }

      Params.AddLiteral(aValue);
    }
  }
}
