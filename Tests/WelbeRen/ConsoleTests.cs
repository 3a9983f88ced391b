/*
 * Runs the console generator builds under mono as child processes and checks their exit codes. 0
 * means the project generated, with a unit and a log named after the project beside it. 1 means a
 * wrong number of arguments or a missing project. 2 means generation failed, with the error
 * written to the log.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.WelbeRen
{
  public class ConsoleTests
  {
    static int Run(string aExe, params string[] aArgs)
    {
      // The exe path is quoted here so folders with spaces survive; callers quote project paths
      // themselves.
      var xInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(TestProject.Bin, aExe) + "\" " + string.Join(" ", aArgs))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
      };
      using (var xProcess = Process.Start(xInfo))
      {
        // Output is read to the end before WaitForExit, so a full redirected pipe cannot stall the
        // child and hang the wait.
        xProcess.StandardOutput.ReadToEnd();
        xProcess.WaitForExit();
        return xProcess.ExitCode;
      }
    }

    [Theory]
    [InlineData("ClassGenConsole.exe")]
    [InlineData("ClassGenConsole64.exe")]
    [InlineData("ClassGenConsole32.exe")]
    public void AProjectIsGeneratedWithALog(string aExe)
    {
      var xProject = TestProject.Sample();
      Assert.Equal(0, Run(aExe, "\"" + xProject + "\""));
      var xDir = Path.GetDirectoryName(xProject);
      Assert.True(File.Exists(Path.Combine(xDir, "NET.Fixture.pas")));
      var xLog = File.ReadAllText(Path.Combine(xDir, "p.log"));
      Assert.Contains("  Using Counter", xLog);
      // The log ends in CRLF even when run under mono.
      Assert.EndsWith("Completed\r\n", xLog);
    }

    [Fact]
    public void BadArgumentsExitWithOne()
    {
      Assert.Equal(1, Run("ClassGenConsole.exe"));
      Assert.Equal(1, Run("ClassGenConsole.exe", "a.ctp", "b.ctp"));
      Assert.Equal(1, Run("ClassGenConsole.exe", "\"" + Path.Combine(TestProject.Dir(), "missing.ctp") + "\""));
    }

    [Fact]
    public void AFailedGenerationExitsWithTwo()
    {
      var xProject = TestProject.Write("9\n");
      Assert.Equal(2, Run("ClassGenConsole.exe", "\"" + xProject + "\""));
      Assert.Contains("Unsupported configuration file version: 9", File.ReadAllText(Path.ChangeExtension(xProject, ".log")));
    }
  }
}
