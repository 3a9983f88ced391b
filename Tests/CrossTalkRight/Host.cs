using System;
using System.Runtime.InteropServices;

namespace Tests.CrossTalkRight
{
  /// <summary>
  /// What the stand-in Delphi DLL (stubs/delphihost.c) recorded, and the kernel32 stand-in's thread id.
  /// </summary>
  public static class Host
  {
    const string Lib = "delphihost";
    [DllImport(Lib)] public static extern IntPtr EventHandlerAddress();
    [DllImport(Lib)] public static extern void ExpectEventParams(int aCount);
    [DllImport(Lib)] public static extern int EventCount();
    [DllImport(Lib)] public static extern uint EventObjId();
    [DllImport(Lib)] public static extern int EventIdx();
    [DllImport(Lib)] public static extern ulong EventParam(int aIndex);
    [DllImport(Lib)] public static extern int InitCount();
    [DllImport(Lib)] public static extern int InitTempId();
    [DllImport("libkernel32.so")] public static extern uint GetCurrentThreadId();

    public const uint ThreadID = 1;

    /// <summary>The overload's hash, from its parameter type names as the runtime computes it.</summary>
    public static int Hash(string aTypeNames)
    {
      return aTypeNames.GetHashCode();
    }
  }
}
