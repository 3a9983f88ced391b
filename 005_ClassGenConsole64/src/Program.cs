/*
 * Entry point that passes its command-line arguments unchanged to ClassGenConsole.Program.Main.
 */
namespace ClassGenConsole64
{
  class Program
  {
    static void Main(string[] aArgs)
    {
      ClassGenConsole.Program.Main(aArgs);
    }
  }
}
