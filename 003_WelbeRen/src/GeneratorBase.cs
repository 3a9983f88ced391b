namespace WelbeRen
{
  /// <summary>
  /// Base of the per-type generators: their messages go to the running generator's log.
  /// </summary>
  public abstract class GeneratorBase
  {
    protected void DoMessage(string aMsg)
    {
      Logger.Log(aMsg);
    }
  }
}
