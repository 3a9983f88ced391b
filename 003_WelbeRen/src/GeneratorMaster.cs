/*
 * Drives one generation run. The constructor claims the single Logger.MasterGen slot, throwing if
 * another run holds it, and empties the shared type lists; Dispose releases the slot. Generate
 * first resolves the configured types into Global.IncludedTypes and collects their assemblies,
 * then builds one Delphi unit per assembly. Next it collects the classes the units reference,
 * includes the referenced enums and records other excluded referenced types as unmapped. Finally
 * it writes each unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WelbeRen
{
  public class GeneratorMaster : IDisposable
  {
    private bool mDisposed;
    protected ConfigurationFile mConfig;
    protected string mOutputPath;

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool aDisposing)
    {
      if (!mDisposed)
      {
        // Clearing the slot lets a later GeneratorMaster be constructed.
        Logger.MasterGen = null;
        mDisposed = true;
      }
    }

    public List<Assembly> mUsedAsms = new List<Assembly>();

    public delegate void MessageEventHandler(string aMsg);
    public event MessageEventHandler OnMessage;
    public void DoOnMessage(string aMsg)
    {
      if (OnMessage != null)
      {
        OnMessage(aMsg);
      }
    }

    public List<string> mUsedAsmNames = new List<string>();

    public GeneratorMaster(ConfigurationFile aConfig, string aOutputPath = null)
    {
      if (Logger.MasterGen != null)
      {
        throw new Exception("GeneratorMaster is already assigned.");
      }
      Logger.MasterGen = this;
      Global.Clear();

      mConfig = aConfig;
      if (aOutputPath == null)
      {
        // Output defaults to the project file's directory.
        aOutputPath = aConfig.ProjectPath;
      }
      mOutputPath = aOutputPath;
    }

    private Type FindType(string aTypeName)
    {
      foreach (Assembly xAsm in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type xType = xAsm.GetType(aTypeName, throwOnError: false, ignoreCase: true);
        if (xType != null)
        {
          return xType;
        }
      }
      return null;
    }

    protected void LoadTypes()
    {
      Logger.Log("Resolving types");
      List<Type> xTypes;
      foreach (var xAsm in mConfig.Assemblies)
      {
        xTypes = new List<Type>();
        try
        {
          // All types are taken unfiltered here; the CheckType loop below skips and logs the
          // unusable ones.
          if (xAsm.GenerateAllTypes)
          {
            xTypes = xAsm.Assembly.GetTypes().ToList();
          }
          else
          {
            foreach (var xName in xAsm.Types)
            {
              // Names match case-insensitively, and a name the assembly lacks throws.
              Type xType = xAsm.Assembly.GetType(xName, throwOnError: false, ignoreCase: true);
              if (xType == null)
              {
                throw new Exception("Type not found: " + xName);
              }
              xTypes.Add(xType);
            }
          }
        }
        catch (ReflectionTypeLoadException ex)
        {
          // Only the first loader exception's message is reported.
          throw new Exception("ReflectionTypeLoadException.LoaderExceptions[0]: " + ex.LoaderExceptions[0].Message);
        }

        foreach (var xType in xTypes)
        {
          string xSkip = Delphi.Class.CheckType(xType, suppressGeneratorError: false);
          if (xSkip != null)
          {
            Logger.Log("  Skipping " + xType.Name + ", " + xSkip);
          }
          else
          {
            Logger.Log("  Using " + xType.Name);
            Global.IncludedTypes.Add(xType);
          }
        }
      }

      // Equivalent mappings:
      Global.IncludedTypes.Add(typeof(object));

      // These arrays, like object above and the special types below, are added whatever the
      // configuration selects; TypeList.Add ignores any already present.
      Global.IncludedTypes.Add(typeof(bool[]));
      Global.IncludedTypes.Add(typeof(sbyte[]));
      Global.IncludedTypes.Add(typeof(byte[]));
      Global.IncludedTypes.Add(typeof(short[]));
      Global.IncludedTypes.Add(typeof(ushort[]));
      Global.IncludedTypes.Add(typeof(int[]));
      Global.IncludedTypes.Add(typeof(uint[]));
      Global.IncludedTypes.Add(typeof(long[]));
      Global.IncludedTypes.Add(typeof(ulong[]));
      Global.IncludedTypes.Add(typeof(float[]));
      Global.IncludedTypes.Add(typeof(double[]));
      Global.IncludedTypes.Add(typeof(decimal[]));
      Global.IncludedTypes.Add(typeof(char[]));
      Global.IncludedTypes.Add(typeof(string[]));

      // Special handling:
      Global.IncludedTypes.Add(typeof(System.Text.StringBuilder));
      Global.IncludedTypes.Add(typeof(DateTime));
      Global.IncludedTypes.Add(typeof(Type));

      // Each distinct assembly of an included type, fixed types included, gets one entry in
      // mUsedAsms and its short name in mUsedAsmNames, in first-seen order.
      foreach (var xType in Global.IncludedTypes)
      {
        if (!mUsedAsms.Contains(xType.Assembly))
        {
          mUsedAsms.Add(xType.Assembly);
          mUsedAsmNames.Add(xType.Assembly.GetName().Name);
        }
      }
    }

    public bool Generate()
    {
      LoadTypes();

      var xUnits = new List<Delphi.Unit>();
      foreach (Assembly xAsm in mUsedAsms)
      {
        // Every unit receives the full list of used assembly names.
        xUnits.Add(new Delphi.Unit(xAsm, mUsedAsmNames, mOutputPath));
      }

      Logger.Title("Adding referenced classes.");
      var xReferencedClasses = new List<Type>();
      foreach (var xUnit in xUnits)
      {
        Logger.Title(xUnit.UnitName, 1);
        xUnit.GetReferencedClasses(xReferencedClasses);
      }

      // Referenced enums are included, sorted by name, so the next loop treats them as mapped; any
      // other referenced type not already included becomes unmapped.
      foreach (var xType in xReferencedClasses.Where(q => q.IsEnum).OrderBy(q => q.Name).ToList())
      {
        Global.IncludedTypes.Add(xType);
      }

      foreach (var xType in xReferencedClasses)
      {
        if (!Global.IncludedTypes.Contains(xType))
        {
          Global.UnmappedTypes.Add(xType);
        }
      }

      Logger.Log("Generating .pas files");
      foreach (var xUnit in xUnits)
      {
        xUnit.Write();
      }
      // Returns true whenever it completes; failures surface as exceptions.
      return true;
    }
  }
}
