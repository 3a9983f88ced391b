/*
 * Describes one Delphi method parameter as modifier, name and type text; ParamList.Add builds such
 * an entry from the three strings, with the modifier empty by default.
 */
namespace WelbeRen.Delphi.MethodGen
{
  using System.Collections.Generic;
  using static Method;

  public partial class Method
  {
    public class Param
    {
      public string Modifier = "";
      public string Name;
      public string Type;
    }

    public class ParamList : List<Param>
    {
      public void Add(string aName, string aType, string aModifier = "")
      {
        Add(new Param() { Name = aName, Type = aType, Modifier = aModifier });
      }
    }
  }
}
