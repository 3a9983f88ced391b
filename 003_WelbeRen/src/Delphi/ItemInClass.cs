/*
 * A generated member of a Delphi class: it keeps the owning Class, and WriteSection calls the one
 * virtual writer for the requested visibility section. Each writer writes nothing unless
 * overridden, and a Section value outside the three throws.
 */
using System;
using Torrerix.Core.Streams;

namespace WelbeRen.Delphi
{
  public class ItemInClass : Item
  {
    public enum Section
    {
      Private,
      Protected,
      Public
    }

    protected Class mClass;

    protected ItemInClass(Writer aOut, Class aClass) : base(aOut)
    {
      this.mClass = aClass;
    }

    public void WriteSection(Section aSection)
    {
      switch (aSection)
      {
        case Section.Private:
          WritePrivate();
          break;
        case Section.Protected:
          WriteProtected();
          break;
        case Section.Public:
          WritePublic();
          break;
        default:
          throw new Exception("Unknown Section value.");
      }
    }

    protected virtual void WritePrivate()
    {
    }
    
    protected virtual void WriteProtected()
    {
    }
    
    protected virtual void WritePublic()
    {
    }
  }
}
