/*
 * Pairs a .NET field's reflection info with its owning Delphi class and the output writer.
 */
using Torrerix.Core.Streams;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelbeRen.Delphi
{
  public class Variable : ItemInClass
  {
    protected FieldInfo mInfo;
    public Variable(Writer aOut, Class aClass, FieldInfo aField)
      : base(aOut, aClass)
    {
      mInfo = aField;
    }
  }
}
