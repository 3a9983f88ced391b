/*
 * Exercises the runtime library: a licence that fails its check leaves the edition at Eval, and a
 * native host library loads and runs its init hook. Load failures come back as exceptions with
 * fixed messages, and an STA helper thread runs its Run handlers in a single-threaded apartment
 * before Join returns. These tests touch static runtime state, so they rely on the assembly-wide
 * setting that turns off parallel test runs.
 */
using System;
using System.IO;
using System.Threading;
using CrossTalkRight;
using Xunit;

namespace Tests.CrossTalkRight
{
  public class RuntimeTests
  {
    [Fact]
    public void AKeyThatDoesNotCheckOutLeavesEval()
    {
      Assert.Equal(WelveBex.EditionType.Eval, WelveBex.Edition);
      WelveBex.SetLicense("Someone", 1234, Convert.ToBase64String(new byte[40]));
      Assert.Equal(WelveBex.EditionType.Eval, WelveBex.Edition);
      Assert.False(WelveBex.IsPro());
    }

    [Fact]
    public void DelphiDllIsLoadedAndInitialisedWithTheInitObject()
    {
      // The count is read before loading, so the check holds however often an earlier test loaded
      // the library.
      int xCount = Host.InitCount();
      Assert.Equal(0, DelphiDLL.Load(Path.Combine(TestProject.Bin, "libdelphihost.so"), "init"));

      Assert.Equal(xCount + 1, Host.InitCount());
      Assert.Equal("init", new Controller().StringResult(Host.GetCurrentThreadId(), Host.InitTempId()));
    }

    [Fact]
    public void DelphiDllLoadErrors()
    {
      Assert.Equal("Could not load DLL", Assert.Throws<Exception>(() => DelphiDLL.Load(Path.Combine(TestProject.Bin, "libnothing.so"), null)).Message);
      Assert.Equal("Cannot find CrossTalkInit", Assert.Throws<Exception>(() => DelphiDLL.Load(Path.Combine(TestProject.Bin, "libkernel32.so"), null)).Message);
    }

    [Fact]
    public void StaThreadRunsItsHandlersAndJoins()
    {
      var xThread = new global::CrossTalkRight.STAThread();
      ApartmentState xState = ApartmentState.Unknown;
      xThread.Run += (s, e) => { Thread.Sleep(100); xState = Thread.CurrentThread.GetApartmentState(); };
      xThread.Start(true);
      xThread.Join();
      Assert.Equal(ApartmentState.STA, xState);
      Assert.Equal(42, Controller.Ping());
    }
  }
}
