/*
 * Tests the generator's static rules one at a time. CheckType returns null for a usable type and a
 * reason string otherwise. Further tests cover how .NET types, keywords, methods and parameters
 * are renamed for Delphi and how parameter lists are declared. The CRC32 hash of a parameter-type
 * string tells overloads apart. Global.UnmappedTypes is shared state, so the test that adds to it
 * clears it in finally.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using WelbeRen;
using WelbeRen.Delphi;
using Xunit;
using MethodGen = WelbeRen.Delphi.MethodGen.Method;

namespace Tests.WelbeRen
{
  public class RulesTests
  {
    /// <summary>
    /// Nested public class; nesting shows as an underscore in its Delphi name, RulesTests_Inner.
    /// </summary>
    public class Inner { }
    /// <summary>
    /// Internal, so the type is not visible outside its assembly and gets the IsVisible reason.
    /// </summary>
    internal class Hidden { }

    [Theory]
    [InlineData(typeof(Fixture.Counter), null)]
    [InlineData(typeof(Fixture.ChangedHandler), "Delegate class")]
    [InlineData(typeof(List<int>), "Generic Type")]
    [InlineData(typeof(IDisposable), "Interface")]
    [InlineData(typeof(Hidden), "IsVisible = false")]
    [InlineData(typeof(int[,]), "MultiDimension Array")]
    [InlineData(typeof(object[]), "Complex Array")]
    [InlineData(typeof(string[]), null)]
    public void CheckTypeGivesTheSkipReason(Type aType, string aReason)
    {
      // string[] is taken while object[] is refused as a complex array, and a two-dimension array
      // gets its own reason.
      Assert.Equal(aReason, Class.CheckType(aType));
    }

    [Fact]
    public void CheckTypeTakesByRefOnlyForSimpleTypes()
    {
      Assert.Null(Class.CheckType(typeof(int).MakeByRefType()));
      Assert.Null(Class.CheckType(typeof(string).MakeByRefType()));
      // A by-ref DateTime is refused, with the type name as the reason.
      Assert.Equal("DateTime&", Class.CheckType(typeof(DateTime).MakeByRefType()));
    }

    [Fact]
    public void AnEventHandlerTypePassesOnlyWhenGeneratorErrorsAreSuppressed()
    {
      Assert.Null(Class.CheckType(typeof(Fixture.ChangedHandler), suppressGeneratorError: true));
      var xEvent = new EventGen(typeof(Fixture.Counter).GetEvent("Changed"));
      Assert.Null(xEvent.SkipReason);
      // The event gets an On prefix, while its delegate keeps its own name.
      Assert.Equal("OnChanged", xEvent.DelphiName);
      Assert.Equal("ChangedHandler", xEvent.DelphiDelegateName);
    }

    [Theory]
    [InlineData(typeof(int), "Int32")]
    [InlineData(typeof(decimal), "Extended")]
    [InlineData(typeof(IntPtr), "Pointer")]
    [InlineData(typeof(string), "string")]
    [InlineData(typeof(object), "TCTObject")]
    [InlineData(typeof(int[]), "Int32Array")]
    [InlineData(typeof(Type), "TypeNET")]
    [InlineData(typeof(Inner), "RulesTests_Inner")]
    public void TypesMapToDelphiNames(Type aType, string aName)
    {
      Assert.Equal(aName, Class.ToDelphi(aType));
    }

    [Fact]
    public void TypeNamesTakeTheUnitPrefixAndUnmappedTypesAreUnreferenced()
    {
      Assert.Equal("NET.Fixture.Counter", Class.ToDelphi(typeof(Fixture.Counter), false, true));
      // A by-ref int maps to the name of its element type.
      Assert.Equal("Int32", Class.ToDelphi(typeof(int).MakeByRefType()));
      Global.UnmappedTypes.Add(typeof(System.IO.Stream));
      try
      {
        Assert.Equal("Unreferenced", Class.ToDelphi(typeof(System.IO.Stream), false, true));
      }
      finally
      {
        // Clear resets the shared list, so later tests see the default mapping.
        Global.Clear();
      }
    }

    [Theory]
    [InlineData("begin", "beginNET")]
    [InlineData("Type", "TypeNET")]
    [InlineData("Value", "Value")]
    public void KeywordsGetASuffix(string aName, string aDelphi)
    {
      Assert.Equal(aDelphi, Keyword.ToDelphi(aName));
    }

    [Fact]
    public void MethodNamesAvoidDelphiNames()
    {
      // MethodGen and DelphiMethod rename differently: Create becomes CreateNET in one, and CREATE
      // becomes Create1 in the other. Describe is kept as it is.
      Assert.Equal("SetMethod", MethodGen.GetDelphiMethodName("set"));
      Assert.Equal("CreateNET", MethodGen.GetDelphiMethodName("Create"));
      Assert.Equal("AddNET", MethodGen.GetDelphiMethodName("Add"));
      Assert.Equal("Create1", DelphiMethod.GetDelphiMethodName("CREATE"));
      Assert.Equal("Describe", DelphiMethod.GetDelphiMethodName("Describe"));
    }

    [Theory]
    [InlineData(null, 2, "a2")]
    [InlineData("s", 0, "s")]
    [InlineData("aName", 0, "aName")]
    [InlineData("count", 1, "aCount")]
    [InlineData("all", 1, "aAll")]
    public void ParameterNamesTakeThePrefix(string aName, int aIndex, string aDelphi)
    {
      // A null name at index 2 gives a2, while s and aName are kept as they are. count becomes
      // aCount.
      Assert.Equal(aDelphi, MethodGen.ToDelphiParamName(aName, aIndex));
    }

    [Fact]
    public void ParameterDeclarationsCarryTheirModifiers()
    {
      ParameterInfo[] xParams = typeof(Fixture.Counter).GetMethod("Swap").GetParameters();
      // Each parameter goes on its own indented line, ref as var and out as out. DelphiMethod adds
      // a second prefix, giving aAA.
      Assert.Equal("(\n    var aA: Int32; \n    out aB: string)", MethodGen.ParamsDecl("  ", xParams).Replace("\r\n", "\n"));
      Assert.Equal("(\n    var aAA: Int32; \n    out aAB: string)", DelphiMethod.MethodParamsDecl("  ", xParams).Replace("\r\n", "\n"));
      // No parameters give an empty string, not empty brackets.
      Assert.Equal("", MethodGen.ParamsDecl("  ", new ParameterInfo[0]));
      // The last argument marks an event parameter, which is wrapped in TEventParam. DelphiMethod
      // names the one-letter s at index 0 by its index, a0.
      Assert.Equal("aSender: TEventParam<TCTObject>", MethodGen.ParamDecl("sender", 0, typeof(object), true));
      Assert.Equal("a0: Int32", DelphiMethod.MethodParamDecl("s", 0, typeof(int)));
    }

    [Fact]
    public void OverloadHashesFollowTheParameterTypes()
    {
      // The hash is taken over the parameter's type name and a colon, so Shade gives a different
      // value from Int32.
      Assert.Equal(1453052650, Function.Crc32.Get("Int32:"));
      Assert.NotEqual(Function.Crc32.Get("Int32:"), Function.Crc32.Get("Shade:"));
    }
  }
}
