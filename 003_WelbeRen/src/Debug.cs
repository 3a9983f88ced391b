/*
 * Break stops in the debugger only when its argument is true, the IsEnabled switch is set and a
 * debugger is attached; with no debugger attached it does nothing.
 */
using System;
using System.Linq;
using System.Reflection;

namespace WelbeRen
{
  public static class Debug
  {
    public static bool IsEnabled = true;
    public static void Break(bool aTest = true)
    {
      if (aTest && IsEnabled && System.Diagnostics.Debugger.IsAttached)
      {
        System.Diagnostics.Debugger.Break();
      }
    }

    public static void PreAddMethod(MethodBase aMethod)
    {
      if (!IsEnabled)
      {
        return;
      }
    }

    public static void BeginWritingAsmToDelphiUnit(Assembly aAsm)
    {
      if (!IsEnabled)
      {
        return;
      }
      if (aAsm.FullName.ToLower().Contains("system.data"))
      {
      }
    }
  }
}
