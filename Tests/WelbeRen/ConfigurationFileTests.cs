/*
 * Checks how a .ctp project file is parsed, upgraded and written. The first line is the version.
 * Version 3 lists assemblies and then types, and each type is matched to the assembly that holds
 * it. Version 4 has an AutoGen line and then blank-line separated blocks, each a GAC: or USER:
 * line followed by type names or a lone * for all types. Reading a version 3 file writes it back
 * as version 4. Save writes USER paths relative to the project folder and clears IsDirty, which a
 * change to the assembly list, a type list or GenerateAllTypes sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using WelbeRen;
using Xunit;

namespace Tests.WelbeRen
{
  public class ConfigurationFileTests
  {
    [Fact]
    public void Version3IsReadAndRewrittenAsVersion4()
    {
      var xPath = TestProject.Write("3\nAutoGen\nGAC:" + TestProject.XmlFullName + "\nUSER:..\\Fixture.dll\n\n# a comment\nFixture.Counter\nSystem.Xml.XmlDocument\n");
      // Named by a path relative to the current folder, as on a command line.
      var xCurrent = Environment.CurrentDirectory;
      Environment.CurrentDirectory = TestProject.Bin;
      ConfigurationFile xConfig;
      try
      {
        // The folder name plus p.ctp, such as work-<guid>\p.ctp, resolves only because the current
        // folder is Bin.
        xConfig = new ConfigurationFile(Path.Combine(Path.GetFileName(Path.GetDirectoryName(xPath)), "p.ctp"), true);
      }
      finally
      {
        // Restored in finally, so later tests do not run from Bin if the read throws.
        Environment.CurrentDirectory = xCurrent;
      }

      // Order follows the file's GAC and USER lines, with mscorlib added at the end though the
      // file does not name it.
      Assert.Equal(new[] { "System.Xml", "Fixture", "mscorlib" }, xConfig.Assemblies.Select(q => q.Name));
      // Version 3 types go to the assembly holding them: Fixture.Counter to Fixture and
      // XmlDocument to System.Xml. The comment line yields no type.
      Assert.Equal(new[] { "Fixture.Counter" }, xConfig.Assemblies[1].Types);
      Assert.Equal(new[] { "System.Xml.XmlDocument" }, xConfig.Assemblies[0].Types);
      // Not dirty, because the upgraded file has already been written back, as its version 4 first
      // line shows.
      Assert.False(xConfig.IsDirty);
      var xLines = File.ReadAllLines(xPath);
      Assert.Equal("4", xLines[0]);
      Assert.Contains(@"USER:..\Fixture.dll", xLines);
      Assert.Contains("GAC:" + typeof(object).Assembly.FullName, xLines);
    }

    [Fact]
    public void Version4ReadsAllTypesAndListedTypes()
    {
      var xPath = TestProject.Write("4\nAutoGen True\n\nUSER:..\\Fixture.dll\n*\n\nGAC:" + TestProject.XmlFullName + "\nSystem.Xml.XmlDocument\n\n");
      var xConfig = new ConfigurationFile(xPath, true);

      Assert.True(xConfig.AutoGen);
      Assert.True(xConfig.Assemblies[0].GenerateAllTypes);
      Assert.Empty(xConfig.Assemblies[0].Types);
      // With all types on, Types stays empty and GetTypes lists the assembly's own types.
      Assert.Contains(typeof(Fixture.Counter), xConfig.Assemblies[0].GetTypes());
      Assert.False(xConfig.Assemblies[1].GenerateAllTypes);
      Assert.Equal(typeof(System.Xml.XmlDocument), xConfig.Assemblies[1].GetTypes().Single());
      Assert.Equal("mscorlib", xConfig.Assemblies[2].Name);
    }

    [Fact]
    public void ALoneTypeNameIsNotAllTypes()
    {
      var xConfig = new ConfigurationFile(TestProject.Write("4\nAutoGen False\n\nUSER:..\\Fixture.dll\nFixture.Shade\n\n"), true);
      Assert.False(xConfig.Assemblies[0].GenerateAllTypes);
      Assert.Equal(new[] { "Fixture.Shade" }, xConfig.Assemblies[0].Types);
    }

    [Theory]
    [InlineData("5\n", "Unsupported configuration file version: 5")]
    [InlineData("four\n", "Invalid or corrupt configuration file.")]
    public void OtherVersionsAreRefused(string aText, string aMessage)
    {
      // A numeric version the reader does not handle, such as 5, names the version. A first line
      // that is not a number gives the generic corrupt-file message.
      var xError = Assert.Throws<Exception>(() => new ConfigurationFile(TestProject.Write(aText), true));
      Assert.Equal(aMessage, xError.Message);
    }

    [Fact]
    public void AMissingUserAssemblyIsAnError()
    {
      var xError = Assert.Throws<Exception>(() => new ConfigurationFile(TestProject.Write("4\nAutoGen False\n\nUSER:missing.dll\n*\n\n"), true));
      Assert.StartsWith("Assembly not found: ", xError.Message);
    }

    [Fact]
    public void ATypeNoAssemblyHoldsIsAnErrorInVersion3()
    {
      // Version 3 needs each listed type to be found in a listed assembly on load. Version 4
      // leaves that check to generation (see GeneratorTests).
      var xError = Assert.Throws<Exception>(() => new ConfigurationFile(TestProject.Write("3\nAutoGen\nUSER:..\\Fixture.dll\n\nFixture.Nothing\n"), true));
      Assert.Equal("Cannot find containing assembly for Fixture.Nothing", xError.Message);
    }

    [Fact]
    public void SaveWritesUserAssembliesRelativeAndTracksChanges()
    {
      var xPath = Path.Combine(TestProject.Dir(), "new.ctp");
      // A path with no file yet gives an empty configuration that is not dirty.
      var xConfig = new ConfigurationFile(xPath, true);
      Assert.False(xConfig.IsDirty);
      var xAsm = xConfig.AddUserAsm(TestProject.FixturePath);
      Assert.True(xConfig.IsDirty);
      xConfig.Save();
      Assert.False(xConfig.IsDirty);
      xAsm.Types.Add("Fixture.Counter");
      Assert.True(xConfig.IsDirty);
      xConfig.Save();
      xAsm.GenerateAllTypes = true;
      Assert.True(xConfig.IsDirty);
      xConfig.Save();

      // Each Save writes the whole file, so only the last state shows: the Counter entry is
      // replaced by * once GenerateAllTypes is set.
      Assert.Equal("4\nAutoGen False\n\nUSER:..\\Fixture.dll\n*\n\n", File.ReadAllText(xPath).Replace("\r\n", "\n"));

      // A folder name with a space is written as it is, so the project loads again.
      var xLib = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(xPath), "my lib")).FullName;
      // A real assembly file is needed inside the spaced folder, so a dynamic assembly is built
      // and saved there.
      var xBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Spaced"), AssemblyBuilderAccess.Save, xLib);
      xBuilder.DefineDynamicModule("Spaced", "Spaced.dll");
      xBuilder.Save("Spaced.dll");
      xConfig.AddUserAsm(Path.Combine(xLib, "Spaced.dll"));
      xConfig.Save();
      Assert.Contains("USER:my lib\\Spaced.dll", File.ReadAllLines(xPath));
      // Reloading resolves the spaced relative path back to the assembly named Spaced.
      Assert.Equal("Spaced", new ConfigurationFile(xPath, true).Assemblies[1].Name);
    }

    [Fact]
    public void CreateProjectHoldsTheAlwaysIncludedAssemblies()
    {
      var xPath = Path.Combine(TestProject.Dir(), "created.ctp");
      ConfigurationFile.CreateProject(xPath);

      // The new project holds just the mscorlib GAC line and no type names.
      Assert.Equal("4\nAutoGen False\n\nGAC:" + typeof(object).Assembly.FullName + "\n\n", File.ReadAllText(xPath).Replace("\r\n", "\n"));
      var xConfig = new ConfigurationFile(xPath, true);
      var xAsm = xConfig.Assemblies.Single();
      Assert.Equal("mscorlib", xAsm.Name);
      Assert.True(xAsm.IsGAC);
    }
  }
}
