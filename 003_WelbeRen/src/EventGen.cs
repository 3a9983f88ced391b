/*
 * Gathers what is needed to generate a Delphi event. The checks stop at the first skip reason,
 * leaving later fields null: the handler type (with generator errors suppressed), then the Invoke
 * return type, then each parameter. The Delphi name adds the prefix "On", so an event Click
 * becomes OnClick.
 */
using WelbeRen.Delphi;
using System;
using System.Reflection;

namespace WelbeRen
{
  public class EventGen
  {
    public readonly ParameterInfo[] Params;
    public readonly Type ReturnType;
    public readonly string Name;
    public readonly string DelphiName;
    public readonly string DelphiDelegateName;
    public readonly string SkipReason;

    public EventGen(EventInfo aEventInfo)
    {
      SkipReason = Class.CheckType(aEventInfo.EventHandlerType, suppressGeneratorError: true);
      if (SkipReason != null)
      {
        return;
      }
      Name = aEventInfo.Name;
      DelphiName = "On" + aEventInfo.Name;
      DelphiDelegateName = aEventInfo.EventHandlerType.Name;

      MethodInfo xInvokeMethod = aEventInfo.EventHandlerType.GetMethod("Invoke");
      ReturnType = xInvokeMethod.ReturnType;
      SkipReason = Class.CheckType(ReturnType, suppressGeneratorError: false);
      if (SkipReason != null)
      {
        return;
      }

      Params = xInvokeMethod.GetParameters();
      foreach (ParameterInfo xPInfo in Params)
      {
        SkipReason = Class.CheckType(xPInfo.ParameterType, suppressGeneratorError: false);
        if (SkipReason != null)
        {
          return;
        }
      }
    }
  }
}
