/*
 * Pairs a .NET event's reflection info with the Delphi class that owns it and the output writer.
 */
using Torrerix.Core.Streams;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelbeRen.Delphi
{
  public class Event : ItemInClass
  {
    protected EventInfo mEvent;
    public Event(Writer aOut, Class aClass, EventInfo aEvent)
      : base(aOut, aClass)
    {
      mEvent = aEvent;
    }

  }
}
