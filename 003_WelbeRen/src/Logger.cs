/*
 * Routes log text to the active GeneratorMaster's OnMessage event, dropping it when none is set.
 * Log indents two spaces per level, and Title writes a blank line first.
 */
namespace WelbeRen
{
  public abstract class Logger
  {
    public static GeneratorMaster MasterGen;

    public static void Title(string aTitle, int aIndent = 0)
    {
      Log("");
      Log(aTitle, aIndent);
    }

    public static void Log(string aMsg = "", int aIndent = 0)
    {
      if (MasterGen != null)
      {
        string xIndent = new string(' ', aIndent * 2);
        MasterGen.DoOnMessage(xIndent + aMsg);
      }
    }
  }
}
