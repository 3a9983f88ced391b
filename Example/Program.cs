/*
 * A console run of the host's side of CrossTalk against a Controller. It sets the user path to the
 * program's folder, loads this executable and creates a Lamp as object 7. It then calls methods,
 * sets and reads Level, hooks Lit to a handler exported by the native library, makes Break throw
 * and destroys the object, printing each return code. Last, it hands a new Lamp to DelphiDLL.Load
 * and prints the init count and temporary id that the library reports.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CrossTalkRight;

namespace HostExample
{
  /// <summary>
  /// Lit passes the lamp and its new Level through this signature.
  /// </summary>
  public delegate void LitHandler(object aSender, int aLevel);

  /// <summary>
  /// The example's own .NET class, which the host loads, creates and calls through the Controller.
  /// </summary>
  public class Lamp
  {
    public int Level { get; set; }
    public string Name { get; set; } = "lamp";
    public event LitHandler Lit;

    public int Brighten(int aBy)
    {
      Level += aBy;
      // Lit is raised after Level is updated, so a handler receives the new level.
      Lit?.Invoke(this, Level);
      return Level;
    }

    public string Describe() { return Name + " at " + Level; }
    public void Break() { throw new InvalidOperationException("The lamp is broken"); }
  }

  /// <summary>
  /// Does the Delphi host's part: each call as the host makes it, printing what came back.
  /// </summary>
  public static class Program
  {
    const string Host = "delphihost";
    [DllImport(Host)] static extern IntPtr EventHandlerAddress();
    [DllImport(Host)] static extern void ExpectEventParams(int aCount);
    [DllImport(Host)] static extern int EventCount();
    [DllImport(Host)] static extern uint EventObjId();
    [DllImport(Host)] static extern int EventIdx();
    [DllImport(Host)] static extern ulong EventParam(int aIndex);
    [DllImport(Host)] static extern int InitCount();
    [DllImport(Host)] static extern int InitTempId();

    /// <summary>
    /// ThreadID is passed to every per-thread call. LampID is the id the host chooses for the Lamp,
    /// and every later call names the object by it.
    /// </summary>
    const uint ThreadID = 1;
    const uint LampID = 7;

    // The overload's hash, from its parameter type names as the runtime computes it.
    static int Hash(string aTypeNames) { return aTypeNames.GetHashCode(); }

    static string Text(Controller aController, int aTempID)
    {
      return aController.StringResult(ThreadID, aTempID) + " (length " + aController.StringLength(ThreadID, aTempID) + ")";
    }

    public static void Main()
    {
      var xBin = AppDomain.CurrentDomain.BaseDirectory;
      var c = new Controller();
      ulong r = 0;

      Console.WriteLine("SetUserPath: " + c.SetUserPath(xBin));
      Console.WriteLine("LoadAssembly: " + c.LoadAssembly("HostExample.exe"));
      Console.WriteLine("ObjectCreate Lamp: " + c.ObjectCreate(ThreadID, "HostExample.Lamp", 0, LampID, null));

      // Hash("Int32:") picks Brighten(int). Level starts at 0, so Brighten(5) returns 5 in r.
      Console.WriteLine("MethodCall Brighten(5): " + c.MethodCall(ThreadID, LampID, "", "Brighten", Hash("Int32:"), ref r, new object[] { 5 }) + ", rResult " + r);
      // Hash 0 calls the method with no parameters. A string comes back as a temporary id in r,
      // which Text resolves.
      Console.WriteLine("MethodCall Describe: " + c.MethodCall(ThreadID, LampID, "", "Describe", 0, ref r, null) + ", string " + Text(c, (int)r));

      Console.WriteLine("ValueSet Level 3: " + c.ValueSet(ThreadID, LampID, "", "Level", null, new object[] { 3 }, false));
      Console.WriteLine("ValueGet Level: " + c.ValueGet(ThreadID, LampID, "", "Level", null, ref r, false) + ", rValue " + r);

      Console.WriteLine("SetEventHandler: " + Controller.SetEventHandler(EventHandlerAddress()));
      // The handler is told to expect two parameters, the sender and the level, before Lit is
      // hooked.
      ExpectEventParams(2);
      Console.WriteLine("SetEvent Lit: " + c.SetEvent(ThreadID, LampID, "Lit", 0));
      // Level was set to 3, so Brighten(1) gives 4. It raises Lit, and the handler records object
      // 7, event 0 and a level of 4 in parameter 1.
      Console.WriteLine("MethodCall Brighten(1): " + c.MethodCall(ThreadID, LampID, "", "Brighten", Hash("Int32:"), ref r, new object[] { 1 }) + ", rResult " + r);
      Console.WriteLine("Event handler: called " + EventCount() + " time(s), object " + EventObjId() + ", event " + EventIdx() + ", level " + EventParam(1));

      // Break throws, so MethodCall returns an error code and the exception text is read from -1.
      Console.WriteLine("MethodCall Break: " + c.MethodCall(ThreadID, LampID, "", "Break", 0, ref r, null) + ", exception " + Text(c, -1));
      Console.WriteLine("ObjectDestroy: " + c.ObjectDestroy(LampID));

      // The native library is loaded from the program's folder under the name lib plus Host plus
      // .so.
      Console.WriteLine("DelphiDLL.Load: " + DelphiDLL.Load(Path.Combine(xBin, "lib" + Host + ".so"), new Lamp()));
      Console.WriteLine("CrossTalkInit: called " + InitCount() + " time(s), temporary id " + InitTempId());
    }
  }
}
