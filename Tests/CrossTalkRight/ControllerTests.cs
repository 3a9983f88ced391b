/*
 * xUnit tests of Controller against the Fixture assembly and the native host library. Each test
 * creates Counter objects under ids it chooses and checks the return codes: 0 on success, -1 for
 * something unknown and -3 when an exception was caught. Numbers come back through r. Strings come
 * back as temporary ids that StringResult resolves. After a failure, the text of the last
 * exception is kept at -1.
 */
using System;
using System.IO;
using CrossTalkRight;
using Xunit;
using static Tests.CrossTalkRight.Host;

namespace Tests.CrossTalkRight
{
  public class ControllerTests
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own Controller and
    /// r.
    /// </summary>
    readonly Controller c = new Controller();
    ulong r;

    /// <summary>A Counter created with a start value, as object aID.</summary>
    void Create(uint aID, int aStart = 0)
    {
      // The hash of "Int32:" selects the Counter constructor that takes one int.
      Assert.Equal(0, c.ObjectCreate(ThreadID, "Fixture.Counter", Hash("Int32:"), aID, new object[] { aStart }));
    }

    [Fact]
    public void AssembliesLoadFromTheUserPathFirst()
    {
      // The same path fails before SetUserPath and loads after it, so the file name is found under
      // TestProject.Bin even though the folder named in the path does not exist.
      Assert.Equal(-1, c.LoadAssembly(Path.Combine("nowhere", "Fixture.dll")));
      c.SetUserPath(TestProject.Bin);
      Assert.Equal(0, c.LoadAssembly(Path.Combine("nowhere", "Fixture.dll")));
      Assert.Equal(0, c.LoadAssemblyFromGAC(TestProject.XmlFullName));
      Assert.Equal(-1, c.LoadAssemblyFromGAC("No.Such.Assembly"));
    }

    [Fact]
    public void ObjectsAreCreatedByTypeAndConstructorAndDestroyed()
    {
      // The lower-case type name is accepted, and hash 0 with no arguments uses the parameterless
      // constructor.
      Assert.Equal(0, c.ObjectCreate(ThreadID, "fixture.counter", 0, 1, null));
      Create(2, 5);
      // The hash of "String:Shade:" selects that constructor, with 5 passed for the Shade.
      Assert.Equal(0, c.ObjectCreate(ThreadID, "Fixture.Counter", Hash("String:Shade:"), 3, new object[] { "x", 5 }));
      Assert.Equal(0, c.ValueGet(ThreadID, 2, "", "Value", null, ref r, false));
      Assert.Equal(5ul, r);
      Assert.Equal(0, c.ValueGet(ThreadID, 3, "", "Tint", null, ref r, true));
      Assert.Equal((ulong)Fixture.Shade.Dark, r);
      Assert.Equal(WelveBex.EditionType.Eval, WelveBex.Edition);

      Assert.Equal(0, c.ObjectDestroy(2));
      // A second destroy of id 2 returns -1, and calling a method on that id returns -3.
      Assert.Equal(-1, c.ObjectDestroy(2));
      Assert.Equal(-3, c.MethodCall(ThreadID, 2, "", "Describe", 0, ref r, null));
    }

    [Theory]
    [InlineData("Fixture.Nothing", 0, "ECTException: Type not found: Fixture.Nothing")]
    [InlineData("Fixture.Counter", 1, "Exception: Constructor not found.")]
    public void ObjectCreateErrorsLeaveTheirText(string aType, int aHash, string aText)
    {
      // Both failures return -3, and the text at -1 starts with the exception's type name, as in
      // "ECTException: Type not found: Fixture.Nothing".
      Assert.Equal(-3, c.ObjectCreate(ThreadID, aType, aHash, 9, new object[] { 1 }));
      Assert.Equal(aText, c.StringResult(ThreadID, -1));
      Assert.Equal(aText.Length, c.StringLength(ThreadID, -1));
    }

    [Fact]
    public void MethodsAreCalledByOverloadWithTheirResults()
    {
      Create(10, 1);
      // Hash("Int32:") selects Add(int): the start value 1 plus 2 gives 3.
      Assert.Equal(0, c.MethodCall(ThreadID, 10, "", "Add", Hash("Int32:"), ref r, new object[] { 2 }));
      Assert.Equal(3ul, r);
      Assert.Equal(0, c.MethodCall(ThreadID, 10, "", "Add", Hash("Int32:Int32:"), ref r, new object[] { 2, 3 }));
      Assert.Equal(9ul, r);
      // The Shade overload adds 5 to the previous 9, giving 14.
      Assert.Equal(0, c.MethodCall(ThreadID, 10, "", "Add", Hash("Shade:"), ref r, new object[] { 5 }));
      Assert.Equal(14ul, r);
      // Object id 0 with a type name calls the static Twice: 21 gives 42.
      Assert.Equal(0, c.MethodCall(ThreadID, 0, "Fixture.Counter", "Twice", Hash("Int32:"), ref r, new object[] { 21 }));
      Assert.Equal(42ul, r);

      Assert.Equal(0, c.MethodCall(ThreadID, 10, "", "Describe", 0, ref r, null));
      // Describe returned a temporary id, which resolves to "=14".
      Assert.Equal("=14", c.StringResult(ThreadID, (int)r));
      Assert.Equal(0, c.MethodCall(ThreadID, 10, "", "Bytes", 0, ref r, null));
      Assert.Equal(0ul, r);
      int xTemp = c.ConvertStringToResult(ThreadID, "text");
      Assert.Equal(1, xTemp);
      Assert.Equal(4, c.StringLength(ThreadID, xTemp));
      // ClearResults drops all temporaries, so reading id 1 afterwards throws
      // ArgumentOutOfRangeException.
      c.ClearResults(ThreadID);
      Assert.Throws<ArgumentOutOfRangeException>(() => c.StringResult(ThreadID, xTemp));
    }

    [Fact]
    public void FailedCallsLeaveTheExceptionText()
    {
      Create(11);
      Assert.Equal(-3, c.MethodCall(ThreadID, 11, "", "Fail", 0, ref r, null));
      Assert.Equal("InvalidOperationException: Counter failed", c.StringResult(ThreadID, -1));
      // Hash 1 matches no Add overload, so the call fails with "Method not found."
      Assert.Equal(-3, c.MethodCall(ThreadID, 11, "", "Add", 1, ref r, new object[] { 1 }));
      Assert.Equal("ECTException: Method not found.", c.StringResult(ThreadID, -1));
      Assert.Equal(0, c.MethodCall(ThreadID, 11, "", "Describe", 0, ref r, null));
      // A successful call clears the exception text, so -1 then reads as null.
      Assert.Null(c.StringResult(ThreadID, -1));
    }

    [Fact]
    public void ValuesAreSetAndGot()
    {
      Create(12);
      Assert.Equal(0, c.ValueSet(ThreadID, 12, "", "Value", null, new object[] { 8 }, false));
      Assert.Equal(0, c.ValueGet(ThreadID, 12, "", "Value", null, ref r, false));
      Assert.Equal(8ul, r);
      Assert.Equal(0, c.ValueSet(ThreadID, 12, "", "Shade", null, new object[] { 5 }, false));
      Assert.Equal(0, c.ValueGet(ThreadID, 12, "", "Shade", null, ref r, false));
      Assert.Equal(5ul, r);
      // Tint and Step are set with the last argument true. Value, Shade and Item are set with it
      // false.
      Assert.Equal(0, c.ValueSet(ThreadID, 12, "", "Tint", null, new object[] { 5 }, true));
      Assert.Equal(0, c.ValueSet(ThreadID, 12, "", "Step", null, new object[] { 3 }, true));
      Assert.Equal(0, c.ValueGet(ThreadID, 12, "", "Step", null, ref r, true));
      Assert.Equal(3ul, r);
      // Item takes index arguments, here 1, in the parameter before the value.
      Assert.Equal(0, c.ValueSet(ThreadID, 12, "", "Item", new object[] { 1 }, new object[] { "uno" }, false));
      Assert.Equal(0, c.ValueGet(ThreadID, 12, "", "Item", new object[] { 1 }, ref r, false));
      Assert.Equal("uno", c.StringResult(ThreadID, (int)r));
      Assert.Equal(0, c.MethodCall(ThreadID, 12, "", "Describe", 0, ref r, null));
      Assert.Equal(0, c.MethodCall(ThreadID, 12, "", "Add", Hash("Int32:"), ref r, new object[] { 1 }));
      Assert.Equal(11ul, r);
    }

    [Fact]
    public void UnknownValuesAreMinusOne()
    {
      Create(13);
      Assert.Equal(-1, c.ValueGet(ThreadID, 13, "", "Nothing", null, ref r, false));
      Assert.Equal(-1, c.ValueGet(ThreadID, 13, "", "Nothing", null, ref r, true));
      Assert.Equal(-1, c.ValueSet(ThreadID, 13, "", "Nothing", null, new object[] { 1 }, false));
      Assert.Equal(-1, c.ValueSet(ThreadID, 13, "", "Nothing", null, new object[] { 1 }, true));
      // An existing member given a value of the wrong type returns -3, not the -1 used for unknown
      // names.
      Assert.Equal(-3, c.ValueSet(ThreadID, 13, "", "Value", null, new object[] { "text" }, false));
    }

    [Fact]
    public void TemporaryResultsBecomeObjects()
    {
      Create(14, 4);
      // Clone returns a temporary id. ObjectMatch gives 0 until ObjectTransform registers it as
      // object 15, which then holds the start value 4.
      Assert.Equal(0, c.MethodCall(ThreadID, 14, "", "Clone", 0, ref r, null));
      Assert.Equal(0, c.ObjectMatch(ThreadID, (int)r, out uint xID));
      Assert.Equal(0u, xID);
      Assert.Equal(0, c.ObjectTransform(ThreadID, (int)r, 15));
      Assert.Equal(0, c.ObjectMatch(ThreadID, (int)r, out xID));
      Assert.Equal(15u, xID);
      Assert.Equal(0, c.ValueGet(ThreadID, 15, "", "Value", null, ref r, false));
      Assert.Equal(4ul, r);

      // An unknown temporary id returns -3, and the text at -1 names ArgumentOutOfRangeException.
      Assert.Equal(-3, c.ObjectMatch(ThreadID, 99, out xID));
      Assert.StartsWith("ArgumentOutOfRangeException", c.StringResult(ThreadID, -1));
      Assert.Equal(-3, c.ObjectTransform(ThreadID, 99, 16));
    }

    [Fact]
    public void EventsCallTheHostsHandler()
    {
      Create(17, 1);
      Assert.Equal(0, Controller.SetEventHandler(EventHandlerAddress()));
      ExpectEventParams(2);
      // The event is hooked with index 3, and that index comes back in EventIdx.
      Assert.Equal(0, c.SetEvent(ThreadID, 17, "Changed", 3));
      int xCount = EventCount();

      // Adding 6 to the start value 1 gives 7. That raises Changed once, and 7 is passed as
      // parameter 1.
      Assert.Equal(0, c.MethodCall(ThreadID, 17, "", "Add", Hash("Int32:"), ref r, new object[] { 6 }));

      Assert.Equal(xCount + 1, EventCount());
      Assert.Equal(17u, EventObjId());
      Assert.Equal(3, EventIdx());
      Assert.Equal(7ul, EventParam(1));
#pragma warning disable 618
      // AppDomain.GetCurrentThreadId is marked obsolete, so warning 618 is suppressed around this
      // call.
      uint xEventThread = (uint)AppDomain.GetCurrentThreadId();
#pragma warning restore 618
      // Parameter 0 is a temporary id for the sender, kept under the event thread's id, and it
      // matches object 17.
      Assert.Equal(0, c.ObjectMatch(xEventThread, (int)EventParam(0), out uint xSender));
      Assert.Equal(17u, xSender);
      // A null sender has no type to convert, and is refused as such.
      Assert.Equal("Unhandled type in event params.", Assert.Throws<ECTException>(() => Controller.HandleEvent(new object[] { null, 1 }, 17, 3)).Message);

      // SetEvent with an unknown event name returns -3.
      Assert.Equal(-3, c.SetEvent(ThreadID, 17, "Nothing", 0));
    }
  }
}
