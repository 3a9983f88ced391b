/*
 * Keeps the reflected property for a class item, passing the writer and the owning class to
 * ItemInClass.
 */
namespace WelbeRen.Delphi
{
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using Torrerix.Core;
  using Torrerix.Core.Extensions;
  using Torrerix.Core.Streams;

  public class Property : ItemInClass
  {
    protected PropertyInfo mInfo;

    public Property(Writer aOut, Class aClass, PropertyInfo aProp) : base(aOut, aClass) => mInfo = aProp;
  }
}
