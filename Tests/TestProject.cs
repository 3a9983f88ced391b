using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>
  /// A project folder beside the test assemblies, so the fixture is "..\Fixture.dll" from it.
  /// </summary>
  public static class TestProject
  {
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
    public static readonly string FixturePath = Path.Combine(Bin, "Fixture.dll");
    public static readonly string XmlFullName = typeof(System.Xml.XmlDocument).Assembly.FullName;

    public static string Dir()
    {
      var xDir = Path.Combine(Bin, "work-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(xDir);
      return xDir;
    }

    public static string Write(string aText, string aName = "p.ctp")
    {
      var xPath = Path.Combine(Dir(), aName);
      File.WriteAllText(xPath, aText);
      return xPath;
    }

    /// <summary>A version 4 project: System.Xml's XmlDocument and the fixture's Counter and Shade.</summary>
    public static string Sample()
    {
      return Write("4\nAutoGen False\n\nGAC:" + XmlFullName + "\nSystem.Xml.XmlDocument\n\nUSER:..\\Fixture.dll\nFixture.Counter\nFixture.Shade\n\n");
    }
  }
}
