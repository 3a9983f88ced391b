/*
 * Parameter list shown inside square brackets, e.g. [a, b]; calls added to it get no OuterMethod
 * link.
 */
namespace WelbeRen.Delphi.MethodGen.Call
{
  public class ParamArray : ParamList
  {
    public ParamArray() : base(null)
    {
    }

    public override string ToString()
    {
      return "[" + base.ToString() + "]";
    }
  }
}
