/*
 * Runs GeneratorMaster on a project and checks the Delphi units it writes beside the project file.
 * There is one NET.<assembly>.pas per used assembly, holding class declarations, member wrappers,
 * overload names and an initialization section that registers the assembly by path or from the
 * GAC. Generate collects each OnMessage line and asserts success. Unit reads a unit with CRLF
 * turned into \n so the expected text can use \n.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelbeRen;
using Xunit;

namespace Tests.WelbeRen
{
  public class GeneratorTests
  {
    public static List<string> Generate(string aProject)
    {
      var xMessages = new List<string>();
      // The master is disposed before the collected messages are returned.
      using (var xMaster = new GeneratorMaster(new ConfigurationFile(aProject, true)))
      {
        xMaster.OnMessage += xMessages.Add;
        Assert.True(xMaster.Generate());
      }
      return xMessages;
    }

    static string Unit(string aProject, string aName)
    {
      return File.ReadAllText(Path.Combine(Path.GetDirectoryName(aProject), aName)).Replace("\r\n", "\n");
    }

    [Fact]
    public void GenerateWritesAUnitPerUsedAssembly()
    {
      var xProject = TestProject.Sample();
      var xMessages = Generate(xProject);

      var xFixture = Unit(xProject, "NET.Fixture.pas");
      Assert.StartsWith("unit NET.Fixture;\n", xFixture);
      // Fixture's unit uses NET.mscorlib, which is generated as well though Sample does not list
      // it.
      Assert.Contains("uses\n  NET.mscorlib,\n  SysUtils, Windows,", xFixture);
      Assert.Contains("  Counter = class;\n", xFixture);
      Assert.Contains("  Shade = (\n    Light = 0\n    , Dark = 5\n  );", xFixture);
      Assert.Contains("    const Title: string = 'Counter''s';", xFixture);
      Assert.Contains("    const Mark: Char = 'c';", xFixture);
      Assert.Contains("    property Item[const aIndex: Int32]: string read ItemRead write ItemWrite; default;", xFixture);
      Assert.Contains("    property Step: Int32 read StepRead write StepWrite;", xFixture);
      Assert.Contains("    constructor Create(\n      const aStart: Int32); reintroduce; overload;", xFixture);
      Assert.Contains("  TRight.ObjectCreate(Self, 'Fixture.Counter', 0)", xFixture);
      Assert.Contains("procedure Counter.Swap(var aA: Int32;\nout aB: string);", xFixture);
      Assert.Contains("    aA := Results.ReadInt32;\n    aB := Results.ReadString;", xFixture);
      // The number is the overload hash of Twice's parameter types; RulesTests shows Crc32 of
      // "Int32:" gives the same value.
      Assert.Contains("  with TRight.MethodCall(nil, CTFullTypeName, 'Twice', 1453052650, xParams) do try", xFixture);
      // Stream has no Delphi mapping, so the parameter is typed Unreferenced, a class declared in
      // the mscorlib unit.
      Assert.Contains("    procedure Save(\n      const aStream: Unreferenced); overload;", xFixture);
      // Overloads that map to the same Delphi types are numbered; others share the name.
      Assert.Contains("    procedure Point(\n      const aAt: Pointer); overload;", xFixture);
      Assert.Contains("    procedure Point1(\n      const aAt: Pointer); overload;", xFixture);
      // Add is renamed AddNET, the same rule checked in RulesTests.
      Assert.Contains("    function AddNET(\n      const aShade: Shade): Int32; overload;", xFixture);
      Assert.Contains("  Counter_ChangedHandler = procedure(", xFixture);
      Assert.Contains("  TRight.SetEvent(Self, 'Changed', 0);", xFixture);
      Assert.Contains("initialization\n  TMiddle.AddAssembly('" + typeof(Fixture.Counter).Assembly.Location + "');\n\nend.", xFixture);
      // History is a generic List property, so it is left out of the unit and reported in the
      // messages.
      Assert.DoesNotContain("History", xFixture);

      var xXml = Unit(xProject, "NET.System.Xml.pas");
      Assert.Contains("procedure XmlDocument.Load(const aFilename: string);", xXml);
      Assert.Contains("  TMiddle.AddAssemblyFromGAC('" + TestProject.XmlFullName + "');", xXml);

      var xCore = Unit(xProject, "NET.mscorlib.pas");
      Assert.Contains("procedure ByteArray.CopyToDelphiArray(", xCore);
      Assert.Contains("  Unreferenced = class(TCTObject)", xCore);
      // mscorlib's unit has no initialization section, unlike the GAC and USER units.
      Assert.DoesNotContain("initialization", xCore);

      Assert.Contains("  Using Counter", xMessages);
      Assert.Contains("    Property: History, skipping, Generic Type", xMessages);
    }

    [Fact]
    public void AReadOnlyUnitIsSkipped()
    {
      var xProject = TestProject.Sample();
      var xUnit = Path.Combine(Path.GetDirectoryName(xProject), "NET.Fixture.pas");
      File.WriteAllText(xUnit, "kept");
      // A read-only unit is kept as it is and reported, while the other units are still written.
      File.SetAttributes(xUnit, FileAttributes.ReadOnly);

      var xMessages = Generate(xProject);

      Assert.Equal("kept", File.ReadAllText(xUnit));
      Assert.Contains("Skipping: NET.Fixture.pas is read only.", xMessages);
      Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(xProject), "NET.System.Xml.pas")));
    }

    [Fact]
    public void ATypeMissingFromItsAssemblyStopsGeneration()
    {
      var xProject = TestProject.Write("4\nAutoGen False\n\nUSER:..\\Fixture.dll\nFixture.Nothing\n\n");
      using (var xMaster = new GeneratorMaster(new ConfigurationFile(xProject, true)))
      {
        // The version 4 reader accepts the unknown type name; it only fails when Generate looks
        // the type up.
        Assert.Equal("Type not found: Fixture.Nothing", Assert.Throws<Exception>(() => xMaster.Generate()).Message);
      }
    }
  }
}
