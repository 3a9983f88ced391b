/*
 * Keeps a project's list of assemblies, and the types to generate from each, in a line-based text
 * file that it reads and writes. The constructor registers mscorlib as always included. When asked
 * to, and when the file exists, it loads the file: the first line picks the version 3 or version 4
 * parser, each assembly line becomes an AsmRef, missing always-included assemblies are added, and
 * a version 3 file is rewritten as version 4. Edits to the assembly list, to any AsmRef's type
 * list, or to the AutoGen and GenerateAllTypes flags set the dirty flag, which Load and Save clear
 * at their end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelbeRen
{
  public class ConfigurationFile
  {
    /// <summary>
    /// One assembly reference: the loaded assembly, its locator (the full display name for GAC
    /// entries, an absolute path otherwise), a short display name and the type names chosen from
    /// it. Every edit to those names or to GenerateAllTypes marks the owning configuration dirty.
    /// </summary>
    public class AsmRef
    {
      protected Assembly mAssembly;
      public Assembly Assembly { get { return mAssembly; } }
      protected string mArchitecture;
      public string Architecture { get { return mArchitecture; } }
      protected string mName;
      public string Name { get { return mName; } }
      protected string mLocator;
      public string Locator { get { return mLocator; } }
      // Kept from how the assembly came in (a GAC: locator, or a GAC assembly), since under Mono
      // mscorlib's Assembly.GlobalAssemblyCache is false.
      public bool IsGAC { get; private set; }
      protected ConfigurationFile mConfig;
      public readonly ObservableCollection<string> Types = new ObservableCollection<string>();
      protected bool mGenerateAllTypes;
      /// <summary>
      /// The setter marks the configuration dirty even when the value does not change, so Load4
      /// setting it leaves the file dirty until Load calls SetClean.
      /// </summary>
      public bool GenerateAllTypes { get { return mGenerateAllTypes; } set { mConfig.SetDirty(); mGenerateAllTypes = value; } }

      public AsmRef(ConfigurationFile aConfig, Assembly aAsm)
      {
        // GAC assemblies are located by their full display name, all others by their file path.
        string loc = aAsm.GlobalAssemblyCache ? aAsm.FullName : aAsm.Location;
        Init(aConfig, aAsm, loc, aAsm.GlobalAssemblyCache);
      }

      /// <summary>
      /// Parses "prefix:locator" at the first colon. The prefix GAC, in any letter case, means a
      /// GAC assembly; any other prefix means a file path resolved against ProjectPath. For
      /// example, "USER:lib\Foo.dll" with ProjectPath C:\proj loads C:\proj\lib\Foo.dll and stores
      /// that absolute path. A string with no colon makes Substring throw.
      /// </summary>
      public AsmRef(ConfigurationFile aConfig, string aAsm, bool aSuppressExceptions)
      {
        int xAt = aAsm.IndexOf(':');
        string xType = aAsm.Substring(0, xAt);
        bool xIsGAC = xType.Equals("GAC", StringComparison.InvariantCultureIgnoreCase);
        string xLocator = aAsm.Substring(xAt + 1);
        Assembly xAsm;
        if (xIsGAC)
        {
          xAsm = aConfig.LoadAssembly(xLocator, aFromGAC: true);
        }
        else
        {
          // This DLL is not loaded from the locator path but taken from the assemblies already
          // loaded in the AppDomain; Single throws unless exactly one loaded assembly's location
          // ends in \classgenui.dll.
          if (Path.GetFileName(xLocator).ToLower() == "classgenui.dll")
          {
            xAsm = AppDomain.CurrentDomain.GetAssemblies().Single(q => q.Location.ToLower().EndsWith(@"\classgenui.dll"));
          }
          else
          {
            xAsm = aConfig.LoadAssembly(xLocator, aFromGAC: false);
          }
          xLocator = xAsm.Location; // Convert from relative to absolute
        }
        Init(aConfig, xAsm, xLocator, xIsGAC);
      }

      /// <summary>
      /// With GenerateAllTypes set, this returns the filtered list of usable types; otherwise it
      /// looks up each stored name with Assembly.GetType, in the order of Types.
      /// </summary>
      public List<Type> GetTypes()
      {
        if (GenerateAllTypes)
        {
          return GetUsableTypes();
        }

        var xResult = new List<Type>();
        foreach (string xName in Types)
        {
          var xType = Assembly.GetType(xName);
          xResult.Add(xType);
        }
        return xResult;
      }

      /// <summary>
      /// Keeps only the types for which Class.CheckType returns no skip reason (null).
      /// </summary>
      public List<Type> GetUsableTypes()
      {
        var xResult = new List<Type>();
        foreach (var xType in Assembly.GetTypes())
        {
          if (Delphi.Class.CheckType(xType, suppressGeneratorError: false) == null)
          {
            xResult.Add(xType);
          }
        }
        return xResult;
      }

      /// <summary>
      /// Types is subscribed only here, after the fields are set, so names added later mark the
      /// configuration dirty. For a GAC locator such as "mscorlib, Version=..., Culture=neutral",
      /// the name is the text before the first comma, "mscorlib"; for a path like
      /// C:\proj\lib\Foo.dll it is "Foo".
      /// </summary>
      private void Init(ConfigurationFile aConfig, Assembly aAsm, string aLocator, bool aIsGAC)
      {
        IsGAC = aIsGAC;
        mConfig = aConfig;
        mAssembly = aAsm;
        mLocator = aLocator;
        if (IsGAC)
        {
          mName = Locator.Split(',')[0];
        }
        else
        {
          mName = Path.GetFileNameWithoutExtension(Locator);
        }
        var xName = mAssembly.GetName();
        mArchitecture = xName.ProcessorArchitecture.ToString();

        Types.CollectionChanged += Types_CollectionChanged;
      }

      private void Types_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
      {
        mConfig.SetDirty();
      }

      public override string ToString()
      {
        return Name;
      }
    }

    /// <summary>
    /// Written to the file as the "AutoGen True" or "AutoGen False" line; the setter marks the
    /// configuration dirty.
    /// </summary>
    protected bool mAutoGen = false;
    public bool AutoGen { get { return mAutoGen; } set { mAutoGen = value; SetDirty(); } }

    public string Project { get; private set; }

    public string ProjectPath { get; private set; }

    protected bool mIsDirty = false;

    public readonly ObservableCollection<AsmRef> Assemblies = new ObservableCollection<AsmRef>();

    /// <summary>
    /// Assemblies that Load and CreateProject add as GAC references when the list lacks them; after
    /// construction it holds only mscorlib.
    /// </summary>
    public List<Assembly> AlwaysIncludedAsms = new List<Assembly>();

    /// <summary>
    /// The number read from the file's first line; Save sets it to 4.
    /// </summary>
    public float Version { get; protected set; }


    /// <summary>
    /// Each instance adds another handler to the process-wide ReflectionOnlyAssemblyResolve event.
    /// The assembly list is subscribed before Load, so loading raises the dirty flag, which Load
    /// clears at its end. With aLoad false, or no file at the path, the configuration stays empty
    /// apart from AlwaysIncludedAsms.
    /// </summary>
    public ConfigurationFile(string aProject, bool aLoad)
    {
      AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;

      // These are included everytime no matter what:
      AddAlwaysAsm("mscorlib");

      Assemblies.CollectionChanged += Assemblies_CollectionChanged;

      SetFile(aProject);

      if (aLoad && File.Exists(aProject))
      {
        Load();
      }
    }

    /// <summary>
    /// Resolves a reflection-only dependency by loading it, also reflection-only, from its display
    /// name.
    /// </summary>
    protected static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object aSender, ResolveEventArgs aArgs)
    {
      return Assembly.ReflectionOnlyLoad(aArgs.Name);
    }

    private void Assemblies_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      SetDirty();
    }

    /// <summary>
    /// ProjectPath is the directory of the absolute project path; user assembly paths are read and
    /// written relative to it.
    /// </summary>
    public void SetFile(string aPathName)
    {
      Project = aPathName;
      ProjectPath = Path.GetDirectoryName(Path.GetFullPath(aPathName));
    }

    /// <summary>
    /// The version line is parsed with the invariant culture, so "4" and "4.0" both select Load4
    /// and "3" selects Load3. Any other number throws, as does an unparseable or missing line. A
    /// file below version 4 is saved straight back in version 4 format, overwriting it.
    /// </summary>
    private void Load()
    {
      float xVersion = 0;
      using (var xReader = new StreamReader(Project))
      {
        if (!float.TryParse(xReader.ReadLine(), NumberStyles.Float, CultureInfo.InvariantCulture, out xVersion))
        {
          throw new Exception("Invalid or corrupt configuration file.");
        }
        Version = xVersion;
        if (xVersion == 3.0)
        {
          Load3(xReader);
        }
        else if (xVersion == 4.0)
        {
          Load4(xReader);
        }
        else
        {
          throw new Exception("Unsupported configuration file version: " + xVersion);
        }
      }

      // Add/ensure always included assemblies are in list.
      foreach (var xAlwaysAsm in AlwaysIncludedAsms)
      {
        // SingleOrDefault throws if the same assembly is listed twice; a missing one is added by
        // its full name as a GAC reference.
        var xCurrent = Assemblies.SingleOrDefault(q => q.Assembly == xAlwaysAsm);
        if (xCurrent == null)
        {
          AddGacAsm(xAlwaysAsm.FullName);
        }
      }

      if (xVersion < 4)
      {
        // Convert the file to new format
        Save();
      }

      SetClean();
    }

    /// <summary>
    /// Returns the first assembly, in list order, that contains the type name under a
    /// case-insensitive lookup, or null if none does.
    /// </summary>
    private AsmRef FindAsmForType(string aTypeName)
    {
      foreach (var xAsm in Assemblies)
      {
        if (xAsm.Assembly.GetType(aTypeName, throwOnError: false, ignoreCase: true) != null)
        {
          return xAsm;
        }
      }
      return null;
    }

    /// <summary>
    /// Version 3 layout: an AutoGen line that is skipped (so AutoGen stays false), then assembly
    /// references up to the first blank line, then type names up to a blank line or the end of the
    /// file. Lines starting with '#' are ignored. Each type goes to the first listed assembly that
    /// contains it, and a type found in none throws.
    /// </summary>
    private void Load3(StreamReader aReader)
    {
      aReader.ReadLine(); // AutoGen
      string xLine;
      // Trimming makes a line of only spaces end the assembly block.
      while ((xLine = aReader.ReadLine().Trim()) != "")
      {
        Assemblies.Add(new AsmRef(this, xLine, aSuppressExceptions: false));
      }

      while (!string.IsNullOrEmpty(xLine = aReader.ReadLine()))
      {
        if (xLine.Substring(0, 1) != "#")
        {
          var xAsm = FindAsmForType(xLine.Trim());
          if (xAsm == null)
          {
            throw new Exception("Cannot find containing assembly for " + xLine.Trim());
          }
          xAsm.Types.Add(xLine.Trim());
        }
      }
    }

    /// <summary>
    /// The version 4 layout is a series of sections separated by blank lines. The first section
    /// starts with "AutoGen true" in any letter case. Each following section describes one
    /// assembly: its first line is the reference, and the remaining lines are type names or a
    /// single "*" for all types. A single line other than "*" is stored as a type name. Reading
    /// stops at the first empty section, which comes from the trailing blank line written by Save
    /// or from the end of the file.
    /// </summary>
    private void Load4(StreamReader aReader)
    {
      var xLines = ReadSection(aReader);
      AutoGen = xLines[0].ToLower() == "autogen true";

      while (true)
      {
        xLines = ReadSection(aReader);
        if (xLines.Count == 0)
        {
          break;
        }

        var xAsm = new AsmRef(this, xLines[0], aSuppressExceptions: true);
        Assemblies.Add(xAsm);
        xLines.RemoveAt(0);
        if (xLines.Count == 1)
        {
          xAsm.GenerateAllTypes = xLines[0] == "*";
        }

        if (!xAsm.GenerateAllTypes)
        {
          foreach (var xLine in xLines)
          {
            xAsm.Types.Add(xLine);
          }
        }
      }
    }

    /// <summary>
    /// Collects trimmed lines until an empty line or the end of the file, skipping lines that begin
    /// with '#'. The '#' test runs before trimming, so an indented '#' line is kept.
    /// </summary>
    private List<string> ReadSection(StreamReader aReader)
    {
      var xResult = new List<string>();
      while (true)
      {
        string xLine = aReader.ReadLine();
        if (string.IsNullOrEmpty(xLine))
        {
          return xResult;
        }
        if (!xLine.StartsWith("#"))
        {
          xResult.Add(xLine.Trim());
        }
      }
    }

    /// <summary>
    /// Matches the loaded assembly whose full name starts with the given name and a comma, e.g.
    /// "mscorlib,"; Single throws if none or several match.
    /// </summary>
    private void AddAlwaysAsm(string aName)
    {
      Assembly xAsm = AppDomain.CurrentDomain.GetAssemblies().Single(q => q.FullName.StartsWith(aName + ","));
      AlwaysIncludedAsms.Add(xAsm);
    }

    /// <summary>
    /// Always writes version 4: the version, the AutoGen line and a blank line, then for each
    /// assembly a "GAC:" or "USER:" reference, either "*" or its type names, and a closing blank
    /// line.
    /// </summary>
    public void Save()
    {
      Version = 4.0F;

      using (var xWriter = new StreamWriter(Project))
      {
        xWriter.WriteLine(4);
        xWriter.WriteLine("AutoGen " + (AutoGen ? "True" : "False"));

        xWriter.WriteLine();

        foreach (var xAsm in Assemblies)
        {
          if (xAsm.IsGAC)
          {
            xWriter.WriteLine("GAC:" + xAsm.Locator);
          }
          else
          {
            Uri xAbsolute = new Uri(xAsm.Locator);
            // The trailing separator makes MakeRelativeUri treat ProjectPath as a directory and
            // not as a file name. The URI form is unescaped and uses '/', which is converted back
            // to '\'; a file on another drive has no relative form and keeps its full path.
            Uri xRelativeTo = new Uri(ProjectPath + "\\");
            Uri xRelativeUri = xRelativeTo.MakeRelativeUri(xAbsolute);
            // For example, ProjectPath C:\proj and locator C:\proj\lib\Foo.dll give "lib/Foo.dll"
            // from MakeRelativeUri and "USER:lib\Foo.dll" in the file, which the reading
            // constructor resolves back to the same path.
            string xRelative = xRelativeUri.IsAbsoluteUri ? xAsm.Locator : Uri.UnescapeDataString(xRelativeUri.ToString()).Replace('/', '\\');
            xWriter.WriteLine("USER:" + xRelative);
          }
          if (xAsm.GenerateAllTypes)
          {
            xWriter.WriteLine("*");
          }
          else
          {
            foreach (var xType in xAsm.Types)
            {
              xWriter.WriteLine(xType);
            }
          }
          xWriter.WriteLine();
        }
      }
      // The file now matches the in-memory state, so the dirty flag is cleared.
      SetClean();
    }

    public void SetDirty()
    {
      mIsDirty = true;
    }

    public void SetClean()
    {
      mIsDirty = false;
    }

    public bool IsDirty { get { return mIsDirty; } }

    /// <summary>
    /// A GAC reference is loaded by display name. Any other reference is combined with ProjectPath
    /// (an absolute path replaces it) and must exist on disk; otherwise the exception names the
    /// combined path.
    /// </summary>
    public Assembly LoadAssembly(string aFullName, bool aFromGAC)
    {
      if (aFromGAC)
      {
        return Assembly.Load(aFullName);
      }

      string xFileName = Path.Combine(ProjectPath, aFullName);
      if (!File.Exists(xFileName))
      {
        throw new Exception("Assembly not found: " + xFileName);
      }
      return Assembly.LoadFrom(xFileName);
    }

    /// <summary>
    /// Writes a new version 4 project file that holds the always-included assemblies.
    /// </summary>
    public static void CreateProject(string aPathName)
    {
      // Passing false skips reading any existing file, and Save then overwrites it.
      var xConfig = new ConfigurationFile(aPathName, false);
      foreach (var xAsm in xConfig.AlwaysIncludedAsms)
      {
        xConfig.AddGacAsm(xAsm.FullName);
      }
      xConfig.Save();
    }

    /// <summary>
    /// The AsmRef takes its locator from the assembly itself; adding it to Assemblies marks the
    /// configuration dirty.
    /// </summary>
    public AsmRef AddAsm(Assembly aAsm)
    {
      AsmRef xResult = new AsmRef(this, aAsm);
      Assemblies.Add(xResult);
      return xResult;
    }

    /// <summary>
    /// The "User:" prefix routes the path through the reading constructor's non-GAC branch, so a
    /// relative path is resolved against ProjectPath and stored as absolute.
    /// </summary>
    public AsmRef AddUserAsm(string aPathName, bool aSuppressExceptions = false)
    {
      AsmRef xResult = new AsmRef(this, "User:" + aPathName, aSuppressExceptions);
      Assemblies.Add(xResult);
      return xResult;
    }

    /// <summary>
    /// Works like AddUserAsm but with the GAC prefix, so the full name is loaded with Assembly.Load
    /// and kept as the locator.
    /// </summary>
    public AsmRef AddGacAsm(string aFullName, bool aSuppressExceptions = false)
    {
      AsmRef xResult = new AsmRef(this, "GAC:" + aFullName, aSuppressExceptions);
      Assemblies.Add(xResult);
      return xResult;
    }
  }
}
