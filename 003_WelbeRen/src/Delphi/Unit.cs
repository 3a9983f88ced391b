/*
 * Writes one Delphi unit file, named NET. plus the assembly name, for a .NET assembly. The
 * constructor opens the output. Write then emits the interface part and the implementation part
 * and disposes the writer. WriteInterface calls Init, which turns the assembly's included types
 * into Enum and Class items, so WriteImplementation depends on it having run first. Both parts
 * write through the shared mOut writer.
 */
namespace WelbeRen.Delphi
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using Torrerix.Core;
  using Torrerix.Core.Streams;

  public class Unit : Item
  {
    protected readonly Assembly mAsm;
    protected readonly bool mIsMscorlib;
    protected readonly string mVersion;
    public readonly string UnitName;

    protected string mOutputPath;

    protected List<string> mGlobalUsedAsms;
    protected List<Type> mAllTypes = new List<Type>();

    protected List<Class> mClasses = new List<Class>();
    protected List<Enum> mEnums = new List<Enum>();

    public Unit(Assembly aAsm, List<string> aGlobalUsedAsms, string aOutputpath) : base(null)
    {
      mAsm = aAsm;
      // True only for the assembly that holds System.Object; that unit gets the Unreferenced class
      // and no initialization section.
      mIsMscorlib = aAsm == typeof(object).Assembly;
      mGlobalUsedAsms = aGlobalUsedAsms;

      mOutputPath = aOutputpath;

      UnitName = ToUnitName(aAsm.GetName());
      var path = System.IO.Path.Combine(mOutputPath, UnitName + ".pas");
      // A read-only .pas file is left untouched: the constructor returns before mOut and mVersion
      // are set, and Write then writes nothing.
      if (System.IO.File.Exists(path) && (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
      {
        Logger.Log("Skipping: " + UnitName + ".pas is read only.");
        return;
      }
      mOut = new Writer(path);
      // ToString(3) keeps major, minor and build, e.g. 1.2.3.
      mVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
    }

    /// <summary>
    /// Only types in Global.IncludedTypes that come from this assembly are written.
    /// </summary>
    public List<Type> GetTypes() => Global.IncludedTypes.Where(q => q.Assembly == mAsm).ToList();

    static string ToUnitName(AssemblyName aAsmName) => "NET." + aAsmName.Name;
    public static string ToUnitName(Type aType) => ToUnitName(aType.Assembly.GetName());

    public void GetReferencedClasses(List<Type> aTypes)
    {
      foreach (var item in GetTypes())
      {
        // Each type is wrapped in a Class, which adds the types it refers to into aTypes.
        var c = new Class(mOut, item);
        c.GetReferencedClasses(aTypes);
      }
    }

    public void Write()
    {
      if (mOut == null)
      {
        return;
      }
      Logger.Title("Assembly: " + UnitName);
      Logger.Log("CrossTalk " + mVersion);

      Debug.BeginWritingAsmToDelphiUnit(mAsm);

      WriteInterface();

      WriteImplementation();
      mOut.Dispose();
    }

    protected void Init()
    {
      // Init appends to mEnums and mClasses without clearing them, so each extra call adds the
      // items again.
      mAllTypes = GetTypes();

      foreach (var item in mAllTypes.Where(q => q.IsEnum).ToList())
      {
        mEnums.Add(new Enum(mOut, item));
      }

      foreach (var item in mAllTypes.Where(q => !q.IsEnum).ToList())
      {
        mClasses.Add(new Class(mOut, item));
      }
    }

    public override void WriteInterface()
    {
      Init();

      mOut *= "unit " + UnitName + ";";
      mOut *= "// CrossTalk v" + mVersion;
      mOut *= "";
      mOut *= "interface";
      mOut *= "";

      mOut *= "uses";
      var uses = GetUses();
      foreach (var item in uses)
      {
        mOut *= "  " + item + ",";
      }

      // Generated units are listed before these fixed units, which is why each generated entry
      // ends with a comma and this list ends the uses clause.
      mOut *= "  SysUtils, Windows,";
      mOut *= "  Torrerix.CrossTalk.Middle, Torrerix.CrossTalk.BaseObject, Torrerix.CrossTalk.Streams, Torrerix.CrossTalk.EventParam;";
      mOut *= "";
      mOut *= "type";

      if (mIsMscorlib)
      {
        mOut *= "  Unreferenced = class;";
      }

      foreach (var item in mClasses)
      {
        item.WriteForward();
      }

      mOut *= "";
      // Delphi compiler directive that makes enum values scoped, so they are referenced as
      // Type.Value.
      mOut *= "  {$SCOPEDENUMS ON}";
      foreach (var item in mEnums)
      {
        item.WriteInterface();
      }

      mOut *= "";
      foreach (var item in mClasses)
      {
        item.WriteInterface();
        mOut *= "";
      }

      if (mIsMscorlib)
      {
        mOut *= "  Unreferenced = class(TCTObject)";
        mOut *= "  end;";
        mOut *= "";
      }
    }

    public override void WriteImplementation()
    {
      mOut *= "implementation";
      mOut *= "";
      mOut *= "uses";
      mOut *= "  Torrerix.CrossTalk.Right, Torrerix.CrossTalk.Exception, Torrerix.CrossTalk.Boxes;";

      mOut *= "";

      foreach (var item in mClasses)
      {
        item.WriteImplementation();
      }

      // Registers the assembly at unit initialization. GAC assemblies are registered by full name,
      // and others by file path with single quotes doubled for the Delphi string literal, e.g.
      // a'b.dll becomes 'a''b.dll'.
      if (!mAsm.Equals(typeof(object).Assembly))
      {
        mOut *= "initialization";

        if (mAsm.GlobalAssemblyCache)
        {
          mOut *= "  TMiddle.AddAssemblyFromGAC('" + mAsm.FullName + "');";
        }
        else
        {
          mOut *= "  TMiddle.AddAssembly('" + mAsm.Location.Replace("'", "''") + "');";
        }
      }

      mOut *= "";
      mOut *= "end.";
    }

    protected List<string> GetUses()
    {
      var result = new List<string>();
      foreach (var name in mAsm.GetReferencedAssemblies())
      {
        // Skips referenced assemblies outside mGlobalUsedAsms, the unit itself, the listed
        // exclusions and duplicates.
        if (!mGlobalUsedAsms.Contains(name.Name))
        {
          continue;
        }

        var s = ToUnitName(name);
        if (UnitName == s)
        {
          continue;
        }

        if (UnitName == "NET.System" && (s == "NET.System.Xml" || s == "NET.System.Configuration"))
        {
          continue;
        }

        if (UnitName == "NET.System.Xml" && s == "NET.System.Configuration")
        {
          continue;
        }

        if (!result.Contains(s))
        {
          result.Add(s);
        }
      }
      return result;
    }
  }
}
