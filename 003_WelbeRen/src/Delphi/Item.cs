/*
 * Base of every generated Delphi output piece, holding the shared Writer; both write methods
 * default to writing nothing.
 */
using Torrerix.Core.Streams;

namespace WelbeRen.Delphi
{
  public abstract class Item
  {
    protected Writer mOut;

    protected Item(Writer aOut)
    {
      mOut = aOut;
    }

    public virtual void WriteInterface()
    {
    }
    
    public virtual void WriteImplementation()
    {
    }
  }
}
