/*
 * Generates Delphi source that wraps a single .NET type by reflecting over it. The constructor
 * fills four sorted member tables (properties, fields, events and methods with constructors),
 * recording a skip reason for each member whose types cannot be mapped and reporting it through
 * DoMessage. GetReferencedClasses collects the class types that the non-skipped members use.
 * WriteInterface emits the Delphi declaration, and WriteImplementation emits bodies that call CT*
 * runtime routines by member name, a parameter hash, an argument array and parameter-type tags.
 * Enums are the exception: they become classes of class functions that return each value as a
 * number.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;

namespace WelbeRen
{

/// <summary>
/// Each instance serves one .NET type. Props, Fields, Events and Methods are filled once by the
/// constructor and afterwards only read by the Get and Write methods, except for mEventSigs, which
/// WriteInterface adds to.
/// </summary>
public sealed class TypeGenerator : GeneratorBase
{

  /// <summary>
  /// Event delegate names whose Delphi procedural type WriteInterface has already written. Because
  /// the list persists on the instance, a second WriteInterface call on the same generator writes
  /// none of those event type declarations again.
  /// </summary>
  private readonly List<string> mEventSigs = new List<string>();

  /// <summary>
  /// Name is the key the property was stored under and may carry a numeric suffix that
  /// PropInfo.Name lacks. The interface uses Name for Delphi identifiers, while the implementation
  /// sends PropInfo.Name to the runtime.
  /// </summary>
  public class CTPropInfo
  {
    public string Name;
    public PropertyInfo PropInfo;
    public string SkipReason;
  }

  public class CTPropInfos
  {
    /// <summary>
    /// Keyed by the possibly suffixed name, so All and NonSkipped return properties in sorted name
    /// order, and Add throws if the key is already present.
    /// </summary>
    protected SortedDictionary<string, CTPropInfo> mItems = new SortedDictionary<string, CTPropInfo>();

    /// <summary>
    /// Callers must check Contains first, because SortedDictionary.Add throws ArgumentException on
    /// a duplicate key, which is what LoadProps does.
    /// </summary>
    public CTPropInfo Add(string aName, PropertyInfo aPropInfo, string aSkipReason)
    {
      CTPropInfo xP = new CTPropInfo();
      xP.Name = aName;
      xP.PropInfo = aPropInfo;
      xP.SkipReason = aSkipReason;
      mItems.Add(aName, xP);
      return xP;
    }

    public bool Contains(string aName)
    {
      return mItems.ContainsKey(aName);
    }

    public CTPropInfo[] All()
    { 
      return mItems.Values.ToArray();
    }

    /// <summary>
    /// A null SkipReason marks a property whose type passed SkipType; only these are declared,
    /// implemented or scanned for referenced classes.
    /// </summary>
    public CTPropInfo[] NonSkipped()
    {
      return mItems.Values.Where(q => q.SkipReason == null).ToArray();
    }
  }
  public readonly CTPropInfos Props = new CTPropInfos();

  /// <summary>
  /// Reads public instance and static properties, including indexers, and stores each one, skipped
  /// or not, so that every later suffix stays stable.
  /// </summary>
  void LoadProps()
  {
    foreach (var x in mType.GetProperties(System.Reflection.BindingFlags.Instance |
      System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
    {
      var xSkipReason = SkipType(x.PropertyType);
      string xSuffix = "";
      // Overloaded indexers share a name, so later ones get the first free numeric suffix: three
      // properties named Item are stored as Item, Item1 and Item2.
      if (Props.Contains(x.Name))
      {
        for (int i = 1; i <= 999; i++)
        {
          xSuffix = i.ToString();
          if (!Props.Contains(x.Name + xSuffix))
            break;
        }
      }
      // The skip reason comes from the property type alone; index parameter types are checked only
      // when the Delphi code is written.
      Props.Add(x.Name + xSuffix, x, xSkipReason);
      if (xSkipReason != null)
        DoMessage("    Property: " + x.Name + ", skipping, " + xSkipReason);
    }
  }

  public class CTFieldInfo
  {
    public FieldInfo FieldInfo;
    public string SkipReason;
    public CTFieldInfo(FieldInfo aFieldInfo, string aSkipReason)
    {
      FieldInfo = aFieldInfo;
      SkipReason = aSkipReason;
    }
  }
  /// <summary>
  /// Keyed by the field's own name and sorted by it. Skipped fields stay in the table and are
  /// filtered out where it is used.
  /// </summary>
  public readonly SortedDictionary<string, CTFieldInfo> Fields = new SortedDictionary<string, CTFieldInfo>();

  void LoadFields()
  {
    foreach (var x in mType.GetFields(BindingFlags.Instance | 
      BindingFlags.Static | BindingFlags.Public))
    {
      var xSkipReason = SkipType(x.FieldType);
      Fields.Add(x.Name, new CTFieldInfo(x, xSkipReason));
      if (xSkipReason != null)
        DoMessage("    Field: " + x.Name + ", skipping, " + xSkipReason);
    }
  }

  /// <summary>
  /// Replaced by a sorted copy at the end of LoadEvents. A position in this list is the event index
  /// that the generated CTFireEvent dispatcher and CTSetEvent calls use.
  /// </summary>
  private List<EventGen> mEvents = new List<EventGen>();
  public List<EventGen> Events
  {
    get { return mEvents; }
  }

  void LoadEvents()
  {
    foreach (var x in mType.GetEvents())
    {
      var e = new EventGen(x);
      Events.Add(e);
      if (e.SkipReason != null)
        DoMessage("    Event: " + x.Name + ", skipping, " + e.SkipReason);
    }
    // Sorting by name fixes the indices. Skipped events keep their slots, so the index of a
    // written event counts the skipped ones before it.
    mEvents = Events.OrderBy(q => q.Name).ToList();
  }

  /// <summary>
  /// Outer key is a signature string built by LoadMethods, and the sort by it sets output order.
  /// The inner key is the Delphi method name, numbered when several members produce the same
  /// signature.
  /// </summary>
  public SortedDictionary<string, Dictionary<string, CTMethodInfo>> Methods = new SortedDictionary<string, Dictionary<string, CTMethodInfo>>();

  /// <summary>
  /// Constructors go in first so their entries exist alongside methods; both share the same keying
  /// rules.
  /// </summary>
  void LoadMethods()
  {
    LoadMethods(mType.GetConstructors());
    LoadMethods(mType.GetMethods(
      BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
  }

  public class CTMethodInfo
  {
    public MethodBase MethodBase;
    public string SkipReason;
    public CTMethodInfo (MethodBase aMethodBase, string aSkipReason)
    {
      MethodBase = aMethodBase;
      SkipReason = aSkipReason;
    }
  }

  private readonly Type mType;
  private readonly string mDelphiTypeName;

  /// <summary>
  /// The Delphi type name is computed before the loads so every Write method can use it. The four
  /// Load calls only read mType and do not depend on one another's results.
  /// </summary>
  public TypeGenerator(Type aType)
  {
    mType = aType;
    mDelphiTypeName = Delphi.Class.ToDelphi(mType);
    DoMessage("");
    DoMessage("  Type: " + aType.Name);
    LoadProps();
    LoadFields();
    LoadEvents();
    LoadMethods();
  }

  /// <summary>
  /// The match is by simple type name, so any type called Single, Double or Decimal counts,
  /// whatever its namespace. Values of these types cross the boundary as text through FloatToStr
  /// and StrToFloat.
  /// </summary>
  static bool IsDecimalType(Type aType)
  {
    return (aType.Name == "Single") || (aType.Name == "Double") || (aType.Name == "Decimal");
  }

  /// <summary>
  /// Builds a key such as Name:ReturnType:Param1:Param2 from Delphi type names, with constructors
  /// written as Create:ctor:..., and files each method under it together with its skip reason.
  /// </summary>
  void LoadMethods(MethodBase[] aMethods)
  {
    foreach (var xMethod in aMethods)
    {
      // Methods with SpecialName, such as property accessors, event add and remove methods and
      // operators, are dropped entirely, since properties and events are emitted from their own
      // tables. Constructors carry SpecialName too, hence the MethodInfo test.
      if (xMethod is MethodInfo)
      {
        if ((xMethod.Attributes & MethodAttributes.SpecialName) == MethodAttributes.SpecialName)
          continue;
      }
      // A skipped method is still stored so WriteInterface can list its signature as a Delphi
      // comment.
      string xSkipReason = SkipMethod(xMethod);
      if (xSkipReason != null)
        DoMessage("    Method: " + xMethod.Name + ", skipping, " + xSkipReason);
      // For example, an int Add(int, int) becomes Add followed by the Delphi names of its return
      // type and both parameter types, joined with colons. A constructor taking a string becomes
      // Create:ctor: followed by the Delphi name for string.
      StringBuilder xKeyBuilder = new StringBuilder();
      string xMethodName;
      if (xMethod is MethodInfo)
      {
        xMethodName = xMethod.Name;
        xKeyBuilder.Append(xMethodName+":"+Delphi.Class.ToDelphi(((MethodInfo)xMethod).ReturnType));
      }
      else
      {
        xMethodName = "Create";
        xKeyBuilder.Append(xMethodName + ":ctor");
      }
      foreach (var x in xMethod.GetParameters())
        xKeyBuilder.Append(":" + Delphi.Class.ToDelphi(x.ParameterType));
      string xKey = xKeyBuilder.ToString();
      Dictionary<string, CTMethodInfo> xMethodList;
      if (!Methods.TryGetValue(xKey, out xMethodList))
      {
        xMethodList = new Dictionary<string, CTMethodInfo>();
        Methods.Add(xKey, xMethodList);
      }
      // Two .NET members whose types map to the same Delphi names collide on one key. The second
      // is stored as Name2 and a third as Name3, so the Delphi names stay unique within that key.
      if (xMethodList.Count > 0)
        xMethodName = xMethodName + (xMethodList.Count+1);
      xMethodList.Add(xMethodName, new CTMethodInfo(xMethod, xSkipReason));
    }
  }

  /// <summary>
  /// Returns null when the type can be mapped and otherwise a short reason text. Delegates pass
  /// only when aAllowDelegates is set; no caller in this class sets it.
  /// </summary>
  public static string SkipType(Type aType, bool aAllowDelegates = false)
  {
    // By-ref types bypass this visibility test and are judged only by the name list in the else
    // branch.
    if ((!aType.IsPublic) && (!aType.IsNestedPublic) && (!aType.IsByRef))
      return "Not public";

    if (!aType.IsByRef)
    {
      if (aType.IsGenericType)
        return "Generic Type";
      if (!aAllowDelegates && aType.IsSubclassOf(typeof(Delegate)))
        return "Delegate class";
      if (aType.ContainsGenericParameters)
        return "Generic Parameters";
      if (aType.IsSpecialName)
        return "Special Name";
      if (aType.IsNestedPrivate)
        return "Nested Private";
      if (aType == typeof(Type))
        return "Type";
      // Only byte[] is accepted among arrays: int[] returns "Array" while byte[] returns null.
      if (aType.IsArray)
      {
        if (aType.GetElementType() == typeof(byte))
          return null;
        return "Array";
      }
      // System.Array itself is let through to the null result, and every other type is rejected if
      // it is generic or a generic definition.
      if (aType == typeof(Array))
      {
      }
      else
        if (aType.IsGenericType || aType.IsGenericTypeDefinition)
          return "Generic";
      return null;
    }
    else
    {
      // By-ref parameters are accepted only for these primitives, string and the three float
      // types, matched by name with the trailing ampersand.
      if ((aType.Name == "Int16&") || (aType.Name == "Int32&") || (aType.Name == "Int64&"))
        return null;
      if ((aType.Name == "UInt16&") || (aType.Name == "UInt32&") || (aType.Name == "UInt64&"))
        return null;
      if ((aType.Name == "Boolean&") || (aType.Name == "Char&") || (aType.Name == "Byte&"))
        return null;
      if (aType.Name == "String&")
        return null;
      if ((aType.Name == "Single&") || (aType.Name == "Double&") || (aType.Name == "Decimal&"))
        return null;
      // The reason is the by-ref type name itself, for example "DateTime&" for a ref DateTime
      // parameter.
      return aType.Name;
    }
  }

  /// <summary>
  /// Checks the return type first and then the parameters in order, returning the first reason
  /// found with a prefix naming where it was found.
  /// </summary>
  string SkipMethod(MethodBase aMethodBase)
  {
    if (aMethodBase is MethodInfo)
    {
      MethodInfo xMethod = (MethodInfo)aMethodBase;
      if ((aMethodBase.Attributes & MethodAttributes.SpecialName) == MethodAttributes.SpecialName)
        return "SpecialName";
      if (xMethod.Name == "GetType")
        return "GetType";
      // A by-ref return replaces whatever SkipType said, so the reason reads "Return Type, ByRef
      // result".
      var xSkipType = SkipType(xMethod.ReturnType);
      if (xMethod.ReturnType.IsByRef)
        xSkipType = "ByRef result";
      if (xSkipType != null)
        return "Return Type, " + xSkipType;
    }
    // Constructors reach only this loop, so they are judged by their parameters alone.
    foreach (var x in aMethodBase.GetParameters())
    {
      var xSkipType = SkipType(x.ParameterType);
      if (xSkipType != null)
        return "Parameter Type, " + xSkipType;
    }
    return null;
  }


  /// <summary>
  /// Adds the type once, and only if it is a non-array, non-by-ref class other than string and
  /// object that passes SkipType. Value types and interfaces are never added, because IsClass is
  /// false for them.
  /// </summary>
  void AddRefClass(List<Type> aList, Type aType)
  {
    if (aList.Contains(aType))
      return;
    bool xGood = false;
    if (aType.IsClass)
    {
      if ((aType != typeof(string)) && !aType.IsArray && (aType != typeof(object)) && !aType.IsByRef)
      {
        var xSkipReason = SkipType(aType);
        if (xSkipReason == null)
          xGood = true;
      }
    }
    if (xGood)
      aList.Add(aType);
  }

  /// <summary>
  /// Appends to the caller's list, which may already hold types from other generators, since
  /// AddRefClass skips types already present. Enums contribute nothing.
  /// </summary>
  public void GetReferencedClasses(List<Type> aTypes)
  {
    if (mType.IsEnum)
      return;

    // Accessor parameters are scanned as well so that indexer index types are collected. The
    // setter's return type is not scanned.
    foreach (var xProps in Props.NonSkipped().Select(q => q.PropInfo))
    {
      if (xProps.CanRead && (xProps.GetGetMethod() != null) && xProps.GetGetMethod().IsPublic)
      {
        var xMethodInfo = xProps.GetGetMethod();
        AddRefClass(aTypes, xMethodInfo.ReturnType);
        foreach (var x in xMethodInfo.GetParameters())
          AddRefClass(aTypes, x.ParameterType);
      }
      if (xProps.CanWrite && (xProps.GetSetMethod() != null) && xProps.GetSetMethod().IsPublic)
      {
        var xMethodInfo = xProps.GetSetMethod();
        foreach (var x in xMethodInfo.GetParameters())
          AddRefClass(aTypes, x.ParameterType);
      }
    }

    foreach (var x in Fields.Where(q => q.Value.SkipReason == null).Select(q => q.Value.FieldInfo))
      AddRefClass(aTypes, x.FieldType);

    // Every constructor is scanned here, skipped or not; AddRefClass still drops any parameter
    // type that fails SkipType.
    foreach (var xConstructor in mType.GetConstructors())
      foreach (var x in xConstructor.GetParameters())
        AddRefClass(aTypes, x.ParameterType);

    foreach (var xGroup in Methods.Values)
    {
      foreach (var xMethod in xGroup.Values.Where(q => q.SkipReason == null))
      {
        var xMethodBase = xMethod.MethodBase;
        foreach (var x in xMethodBase.GetParameters())
          AddRefClass(aTypes, x.ParameterType);
        if (xMethodBase is MethodInfo)
        {
          MethodInfo xMethodInfo = (MethodInfo)xMethodBase;
          if (xMethodInfo.ReturnType != typeof(void))
            AddRefClass(aTypes, xMethodInfo.ReturnType);
        }
      }
    }

    // Event parameter and return types come from EventGen, and only non-skipped events are
    // scanned.
    foreach (var xEvent in Events.Where(q => q.SkipReason == null))
    {
      foreach (var x in xEvent.Params)
        AddRefClass(aTypes, x.ParameterType);
      if (xEvent.ReturnType != typeof(void))
        AddRefClass(aTypes, xEvent.ReturnType);
    }
  }

  /// <summary>
  /// Writes one Delphi class declaration for the type: procedural event types first, then private
  /// accessor declarations, then protected and public members and finally properties. Enums get a
  /// minimal class instead.
  /// </summary>
  public void WriteInterface(StreamWriter aOutput)
  {
    // Each enum member becomes a parameterless class function returning Longword, with matching
    // bodies in WriteImplementation.
    if (mType.IsEnum)
    {
      aOutput.WriteLine("  " + mDelphiTypeName + " = class");
      aOutput.WriteLine("  public");
      string[] xEnumNames = Enum.GetNames(mType);
      foreach (var xEnumName in xEnumNames)
      {
        aOutput.WriteLine("    class function " + xEnumName + ": Longword;");
      }
      aOutput.WriteLine("  end;");
      aOutput.WriteLine();
      return;
    }

    // Writes a procedural type named after the class and delegate for each new delegate name.
    // Events that share a delegate name share one type.
    foreach (var xEvent in Events.Where(q => q.SkipReason == null))
      if (!mEventSigs.Contains(xEvent.DelphiDelegateName))
      {
        mEventSigs.Add(xEvent.DelphiDelegateName);
        aOutput.WriteLine("  " + mDelphiTypeName + "_" + xEvent.DelphiDelegateName + " = " +
          DelphiMethod.MethodKeyWord(xEvent.ReturnType) + DelphiMethod.MethodParamsDecl("    ", xEvent.Params) + " of object;");
      }

    // The event fields, fire functions and Write setters below form the private section. The blank
    // line after them depends on Events.Count, so it is written even when all events were skipped.
    aOutput.WriteLine("  " + mDelphiTypeName + " = class(TCTObject)");
      aOutput.WriteLine("  private");
      foreach (var xEvent in Events.Where(q => q.SkipReason == null))
        aOutput.WriteLine("    F" + xEvent.DelphiName + ": "+ mDelphiTypeName + "_" + xEvent.DelphiDelegateName + ";");
      // Events.Count also counts skipped events. A type whose events were all skipped still gets
      // the blank line, but the CTFireEvent override only with an event that is written.
      if (Events.Count > 0)
        aOutput.WriteLine();

      foreach (var xEvent in Events.Where(q => q.SkipReason == null))
      {
        // Each event gets a fire function that the dispatcher calls with a pointer to its packed
        // arguments, plus the setter named by its property.
        aOutput.WriteLine("    function CTFireEvent" + xEvent.DelphiName + "(aParams: PUInt64; aEventCallID: Cardinal): Cardinal;");
        aOutput.WriteLine("    procedure " + xEvent.DelphiName + "Write(aValue: " + mDelphiTypeName + "_" + xEvent.DelphiDelegateName + ");");
      }
      if (Events.Count > 0)
        aOutput.WriteLine();

      // Declares the Read and Write accessors that the property declarations later reference.
      // Static accessors become class methods marked static, and index parameters come from the
      // accessor's own parameter list.
      foreach (var xProps in Props.NonSkipped())
      {
        var xItem = xProps.PropInfo;
        var xDelphiName = Delphi.Keyword.ToDelphi(xProps.Name);
        MethodInfo xGet = xItem.GetGetMethod();
        MethodInfo xSet = xItem.GetSetMethod();
        if ((xItem.CanRead) && (xGet != null) && xGet.IsPublic)
        {
          ParameterInfo[] xParams = xGet.GetParameters();
          aOutput.Write("    ");
          if (xGet.IsStatic)
            aOutput.Write("class ");
          aOutput.Write("function {0}Read",xDelphiName);
          aOutput.Write(DelphiMethod.MethodParamsDecl("    ", xParams));
          aOutput.Write(": {0};", Delphi.Class.ToDelphi(xItem.PropertyType));
          if (xGet.IsStatic)
            aOutput.Write(" static;");
          aOutput.WriteLine();
        }
        if ((xItem.CanWrite) && (xSet != null) && xSet.IsPublic)
        {
          aOutput.Write("    ");
          if (xSet.IsStatic)
            aOutput.Write("class ");
          aOutput.Write("procedure {0}Write",xDelphiName);
          aOutput.Write(DelphiMethod.MethodParamsDecl("    ", xSet.GetParameters()));
          aOutput.Write(";");
          if (xSet.IsStatic)
            aOutput.Write(" static;");
          aOutput.WriteLine();
        }
      }

      // Fields are wrapped as accessor pairs like properties. Their Write procedures take a single
      // const parameter built by MethodParamDecl.
      foreach (var x in Fields.Where(q => q.Value.SkipReason == null))
      {
        var xName = x.Key;
        var xField = x.Value.FieldInfo;
        aOutput.Write("    ");
        if (xField.IsStatic)
          aOutput.Write("class ");
        aOutput.Write("function {0}Read", xName);
        aOutput.Write(": {0};", Delphi.Class.ToDelphi(xField.FieldType));
        if (xField.IsStatic)
          aOutput.Write(" static;");
        aOutput.WriteLine();
        // Literal fields are constants and cannot be written, so they get only a Read function.
        if (!xField.IsLiteral)
        {
          aOutput.Write("    ");
          if (xField.IsStatic)
            aOutput.Write("class ");
          aOutput.Write("procedure {0}Write(const ", xName);
          aOutput.Write(DelphiMethod.MethodParamDecl("Value", 1, xField.FieldType));
          aOutput.Write(");");
          if (xField.IsStatic)
            aOutput.Write(" static;");
          aOutput.WriteLine();
        }
      }

      aOutput.WriteLine("  protected");
      aOutput.WriteLine("    class function CTFullTypeName: string; override;");
      aOutput.WriteLine("  public");
      // The dispatcher override is declared only when an event will be written, matching the
      // condition that WriteImplementation uses for its body.
      if (Events.Any(q => q.SkipReason == null))
        aOutput.WriteLine("    function CTFireEvent(aParams: PUInt64; aEventCallID: Cardinal; aEventIdx: Integer): Cardinal; override;");

      foreach (var xPair in Methods)
      {
        foreach (var xMethodPair in xPair.Value)
        {
          // A skipped method is kept as a Delphi comment line holding its signature key, cut at
          // the first '~' if one is present.
          if (xMethodPair.Value.SkipReason != null)
          {
            string[] xArray = xPair.Key.Split(new char[] { '~' });
            aOutput.WriteLine("    //" + xArray[0]);
            continue;
          }
          string xMethodName = xMethodPair.Key;
          MethodBase xMethodBase = xMethodPair.Value.MethodBase;
          if (xMethodBase is MethodInfo)
          {
            var xMethodInfo = (MethodInfo)xMethodBase;
            aOutput.Write("    ");
            if (xMethodInfo.IsStatic)
              aOutput.Write("class ");
            aOutput.Write(DelphiMethod.MethodKeyWord(xMethodInfo.ReturnType) + " ");
            aOutput.Write(DelphiMethod.GetDelphiMethodName(xMethodName));
            aOutput.Write(DelphiMethod.MethodParamsDecl("    ", xMethodInfo.GetParameters()));
            if (xMethodInfo.ReturnType != typeof(void))
            {
              aOutput.Write(": ");
              aOutput.Write(Delphi.Class.ToDelphi(xMethodInfo.ReturnType));
            }
            aOutput.Write(";");
            // These three names get reintroduce so that the declarations hide the inherited
            // methods of the same name without a compiler warning. Every method is also marked
            // overload, because overloads share a Delphi name.
            if ((xMethodInfo.Name.Equals("ToString", StringComparison.InvariantCultureIgnoreCase))
              || (xMethodInfo.Name.Equals("Equals", StringComparison.InvariantCultureIgnoreCase))
              || (xMethodInfo.Name.Equals("GetHashCode", StringComparison.InvariantCultureIgnoreCase)))
              aOutput.Write(" reintroduce;");
            aOutput.Write(" overload;");
            aOutput.WriteLine();
            continue;
          }
          // Anything that is not a MethodInfo here is a constructor, since only constructors and
          // methods were loaded.
          var xConstructorInfo = (ConstructorInfo)xMethodBase;
          var xParams = xConstructorInfo.GetParameters();
          aOutput.Write("    constructor " + xMethodName);
          aOutput.Write(DelphiMethod.MethodParamsDecl("    ", xConstructorInfo.GetParameters()) + ";");
          // A constructor with parameters reintroduces the inherited Create, while the
          // parameterless one overrides it.
          if (xParams.Length > 0)
            aOutput.Write(" reintroduce;");
          aOutput.Write(" overload;");
          if (xParams.Length == 0)
            aOutput.Write(" override;");
          aOutput.WriteLine();
        }
      }
      aOutput.WriteLine();

      // Array types get a default Items property whose accessors, Get and SetMethod, are not
      // declared by this generator.
      if (mType.IsArray)
        aOutput.WriteLine("    property Items[const aindex: Integer]: " + Delphi.Class.ToDelphi(mType.GetElementType()) + " read Get write SetMethod; default;");

      foreach (var xEvent in Events.Where(q => q.SkipReason == null))
        aOutput.WriteLine("    property " + xEvent.DelphiName + ": "+ mDelphiTypeName + "_" + xEvent.DelphiDelegateName + " read F" + xEvent.DelphiName + " write " + xEvent.DelphiName + "Write;");
      if (Events.Count > 0)
        aOutput.WriteLine();

      // Each property points at the Read or Write accessors declared above, and a missing or
      // non-public accessor is left out of the declaration.
      foreach (var x in Props.NonSkipped())
      {
        var xItem = x.PropInfo;
        bool xStatic = false;
        MethodInfo xGet = null;
        string xName = Delphi.Keyword.ToDelphi(x.Name); 
        if (xItem.CanRead)
        {
          xGet = xItem.GetGetMethod();
          if (xGet != null)
          {
            xStatic = xGet.IsStatic;
            if (!xGet.IsPublic)
              xGet = null;
          }
        }
        MethodInfo xSet = null;
        if (xItem.CanWrite)
        {
          xSet = xItem.GetSetMethod();
          if (xSet != null)
          {
            // When both accessors exist, the setter's IsStatic decides whether class is written.
            xStatic = xSet.IsStatic;
            if (!xSet.IsPublic)
              xSet = null;
          }
        }
        aOutput.Write("    ");
        if (xStatic)
          aOutput.Write("class ");
        aOutput.Write("property {0}", xName);
        // Index parameters are taken from the setter when one is public, dropping its last value
        // parameter through xStart. For an indexer this[int i] with a setter, the setter's
        // parameters are (i, value), Length 2 and xStart 1, so one index parameter is written.
        MethodInfo xGetOrSet = null;
        int xStart = 0;
        if (xGet != null)
        {
          xGetOrSet = xGet;
          xStart = 0;
        }
        if (xSet != null)
        {
          xGetOrSet = xSet;
          xStart = 1;
        }
        // Reached when neither accessor is public, for example when a property passed NonSkipped
        // but both accessors are hidden.
        if (xGetOrSet == null)
          throw new Exception("No property accessors found!");
        ParameterInfo[] xParams = xGetOrSet.GetParameters();
        if (xParams.Length > xStart)
        {
          aOutput.Write("[");
          for (int i = 0; i < xParams.Length - xStart; i++)
          {
            if (xParams[i].ParameterType.IsGenericType)
              continue;
            if (!xParams[i].IsOut)
              aOutput.Write("const ");
            aOutput.Write(DelphiMethod.GetParamName(xParams[i].Name, i) + ": ");
            aOutput.Write(Delphi.Class.ToDelphi(xParams[i].ParameterType));
            if (i < xParams.Length - 1 - xStart)
              aOutput.Write("; ");
          }
          aOutput.Write("]");
        }
        aOutput.Write(": {0}",Delphi.Class.ToDelphi(xItem.PropertyType));
        if (xItem.CanRead && (xItem.GetGetMethod() != null) && (xItem.GetGetMethod().IsPublic))
          aOutput.Write(" read {0}Read", xName);
        if (xItem.CanWrite && (xItem.GetSetMethod() != null) && (xItem.GetSetMethod().IsPublic))
          aOutput.Write(" write {0}Write", xName);
        // The check uses the stored name, so only the first property named Item becomes the
        // default, not Item1 or Item2.
        if (x.Name == "Item")
          aOutput.Write("; default");
        aOutput.WriteLine(";");
      }
      foreach (var x in Fields.Where(q => q.Value.SkipReason == null))
      {
        var xName = x.Key;
        var xField = x.Value.FieldInfo;
        aOutput.Write("    ");
        if (xField.IsStatic)
          aOutput.Write("class ");
        aOutput.Write("property {0}", xName);
        aOutput.Write(": {0}", Delphi.Class.ToDelphi(xField.FieldType));
        aOutput.Write(" read {0}Read", xName);
        if (!xField.IsLiteral)
          aOutput.Write(" write {0}Write", xName);
        aOutput.WriteLine(";");
      }
      aOutput.WriteLine("  end;");
      aOutput.WriteLine();
    }

   /// <summary>
   /// Maps a type to the tag that generated code passes to the runtime for each argument. By-ref
   /// types match on their ampersand names, the float types on their simple names, and enums share
   /// CTptInt.
   /// </summary>
   string GetParamType(Type aType)
   {
     if (aType == typeof(byte))
      return "CTptByte";
    if (aType.Name == "Byte&")
      return "CTptByteRef";
     if (aType == typeof(char))
      return "CTptChar";
    if (aType.Name == "Char&")
      return "CTptCharRef";
     if (aType == typeof(int))
      return "CTptInt";
    if (aType.Name == "Int32&")
      return "CTptIntRef";
     if (aType == typeof(short))
      return "CTptInt16";
    if (aType.Name == "Int16&")
      return "CTptInt16Ref";
     if (aType == typeof(ushort))
      return "CTptUInt16";
    if (aType.Name == "UInt16&")
      return "CTptUInt16Ref";
     if (aType == typeof(uint))
      return "CTptUInt32";
    if (aType.Name == "UInt32&")
      return "CTptUInt32Ref";
     if (aType == typeof(long))
      return "CTptInt64";
    if (aType.Name == "Int64&")
      return "CTptInt64Ref";
     if (aType == typeof(ulong))
      return "CTptUInt64";
    if (aType.Name == "UInt64&")
      return "CTptUInt64Ref";
     if (aType == typeof(bool))
      return "CTptBool";
    if (aType.Name == "Boolean&")
      return "CTptBoolRef";
     // The float types are matched by name here, as in IsDecimalType, rather than by type
     // identity.
     if (aType.Name == "Single")
      return "CTptSingle";
    if (aType.Name == "Single&")
      return "CTptSingleRef";
     if (aType.Name == "Double")
      return "CTptDouble";
    if (aType.Name == "Double&")
      return "CTptDoubleRef";
     if (aType.Name == "Decimal")
      return "CTptDecimal";
    if (aType.Name == "Decimal&")
      return "CTptDecimalRef";
     if (aType == typeof(string))
      return "CTptStr";
    if (aType.Name == "String&")
      return "CTptStringRef";

    // Enums reach this point only after every primitive check has failed, and are passed as
    // integers.
    if (aType.IsEnum)
      return "CTptInt";

    // Everything else, including classes, structs and unlisted primitives, is tagged as an object.
    return "CTptObj";
   }

   /// <summary>
   /// Builds a Delphi open-array literal of tags, for example [CTptInt, CTptStr] for (int, string),
   /// or [] when there are no parameters.
   /// </summary>
   string GetParamTypes(ParameterInfo[] aParams)
   {
    StringBuilder xParams = new StringBuilder("[");
    for (int i = 0; i < aParams.Length; i++)
    {
      xParams.Append(GetParamType(aParams[i].ParameterType));
      if (i < aParams.Length - 1)
        xParams.Append(", ");
    }
    xParams.Append("]");
    return xParams.ToString();
  }

  /// <summary>
  /// Gives 0 for no parameters. Otherwise it hashes the joined simple type names, so (int, string)
  /// hashes "Int32:String:" and a ref int gives "Int32&amp;:". The number comes from
  /// string.GetHashCode, which is not guaranteed to stay the same across runtimes or processes.
  /// </summary>
  int ParamsHashCode(ParameterInfo[] aParams)
  {
    if (aParams.Length == 0)
      return 0;
    else
    {
      StringBuilder xBuilder = new StringBuilder();
      for (int i = 0; i < aParams.Length; i++)
      {
        xBuilder.Append(aParams[i].ParameterType.Name + ":");
      }
      return xBuilder.ToString().GetHashCode();
    }
  }

  /// <summary>
  /// These three helpers emit a fragment only when their flag is set. The var keyword must come
  /// before the thread ID declaration, and the thread ID assignment belongs after begin.
  /// </summary>
  void WriteThreadIdVarIfNeeded(StreamWriter aOutput, bool aNeedThreadID)
  {
    if (aNeedThreadID)
      aOutput.WriteLine("  xThreadID: DWORD;");
  }

  void WriteVarIfNeeded(StreamWriter aOutput, bool aNeedVar)
  {
    if (aNeedVar)
      aOutput.WriteLine("var");
  }

  void GetThreadIdVarIfNeeded(StreamWriter aOutput, bool aNeedThreadID)
  {
    if (aNeedThreadID)
      aOutput.WriteLine("  xThreadID := GetCurrentThreadID;");
  }

  /// <summary>
  /// Writes the Delphi bodies in the same groups as the interface: enum constants, or else the type
  /// name, event plumbing, property and field accessors, methods and constructors. Each body
  /// forwards to a CT* runtime routine.
  /// </summary>
  public void WriteImplementation(StreamWriter aOutput)
  {
    // The doubled braces are format escapes and produce a Delphi comment of the form { FullName }.
    aOutput.WriteLine("{{ {0} }}", mType.FullName);
    aOutput.WriteLine();

    if (mType.IsEnum)
    {
      string[] xEnumNames = Enum.GetNames(mType);
      // Each value is written as its number, whatever the enum's underlying type.
      Array xEnumValues = Enum.GetValues(mType);
      for (int i = 0; i < xEnumNames.Length; i++)
      {
        aOutput.WriteLine("class function " + mDelphiTypeName + "." + xEnumNames[i] + ": Longword;");
        aOutput.WriteLine("begin");
        aOutput.WriteLine("   Result := " + ((Enum)xEnumValues.GetValue(i)).ToString("D") + ";");
        aOutput.WriteLine("end;");
        aOutput.WriteLine();
      }
      return;
    }

    // CTFullTypeName returns the .NET full name, which identifies the type to the runtime.
    aOutput.WriteLine("class function " + mDelphiTypeName + ".CTFullTypeName: string;");
    aOutput.WriteLine("begin");
    aOutput.WriteLine("  Result := '" + mType.FullName + "'");
    aOutput.WriteLine("end;");
    aOutput.WriteLine();

    // The dispatcher and fire functions use only non-skipped events, but the case labels below
    // come from positions in the full Events list.
    List<EventGen> xEvents = Events.Where(q => q.SkipReason == null).ToList();
    if (xEvents.Count > 0)
    {
      aOutput.WriteLine("function " + mDelphiTypeName + ".CTFireEvent(");
      aOutput.WriteLine("  aParams: PUInt64;");
      aOutput.WriteLine("  aEventCallID: Cardinal;");
      aOutput.WriteLine("  aEventIdx: Integer): Cardinal;");
      aOutput.WriteLine("begin");
      aOutput.WriteLine("  case aEventIdx of");
      // Labels are positions in the sorted Events list, so they match the indices passed to
      // CTSetEvent. For events A (skipped) and B, only label 1 is written, and index 0 reaches the
      // else branch.
      for (int i = 0; i < Events.Count; i++)
        if (Events[i].SkipReason == null)
          aOutput.WriteLine("    " + i + ": Result := CTFireEvent" + Events[i].DelphiName + "(aParams, aEventCallID);");
      aOutput.WriteLine("    else raise ECTException.Create('Invalid Event Index');");
      aOutput.WriteLine("  end;");
      aOutput.WriteLine("end;");
      aOutput.WriteLine();

      foreach (var xEvent in xEvents)
      {
        // String parameters need a thread ID for GetString, which decides whether the xThreadID
        // variable is declared and set.
        var xParamStrings = xEvent.Params.Count(q => q.ParameterType == typeof(string)) > 0;
        aOutput.WriteLine("function " + mDelphiTypeName + ".CTFireEvent" + xEvent.DelphiName + "(aParams: PUInt64; aEventCallID: Cardinal): Cardinal;");
        WriteVarIfNeeded(aOutput, (xParamStrings || (xEvent.Params.Length > 0)));
        WriteThreadIdVarIfNeeded(aOutput, xParamStrings);
        for (int i = 0; i < xEvent.Params.Length; i++)
        {
          aOutput.WriteLine("  LP" + i + " : " + Delphi.Class.ToDelphi(xEvent.Params[i].ParameterType) + ";");
        }
        aOutput.WriteLine("begin");
        aOutput.WriteLine("  if not Assigned(F" + xEvent.DelphiName + ") then begin");
        aOutput.WriteLine("    raise ECTException.Create('Unassigned event');");
        aOutput.WriteLine("  end;");
        GetThreadIdVarIfNeeded(aOutput, xParamStrings);
        // Arguments are read from consecutive 64-bit slots. Each parameter after the first
        // advances the pointer, so parameter i is read from slot i.
        for (int i = 0; i < xEvent.Params.Length; i++)
        {
          var xParamInfo = xEvent.Params[i];
          // Strings are fetched by handle through GetString, classes through CTFindRef on the
          // stored reference, and other types by casting the slot value.
          if (i > 0)
            aOutput.WriteLine("  Inc(aParams);");
          var xParamType = Delphi.Class.ToDelphi(xParamInfo.ParameterType);
          if (xParamInfo.ParameterType == typeof(string))
            aOutput.WriteLine("  LP" + i + " := GetString(xThreadID, Longint(aParams^));");
          else
          if (xParamInfo.ParameterType.IsClass)
            aOutput.WriteLine("  LP" + i + " := " + xParamType + "(CTFindRef(" + xParamType + ",Longint(aParams^)));");
          else
            aOutput.WriteLine("  LP" + i + " := " + xParamType + "(aParams^);");
        }
        aOutput.Write("  F" + xEvent.DelphiName + "(");
        for (int i = 0; i < xEvent.Params.Length; i++)
        {
          if (i > 0)
            aOutput.Write(", ");
          aOutput.Write("LP" + i);
        }
        aOutput.WriteLine(");");
        aOutput.WriteLine("  Result := 0;");
        aOutput.WriteLine("end;");
        aOutput.WriteLine();
      }

      // Setting an event registers it with the runtime by its .NET name and its index in the full
      // sorted list, then stores the handler that the fire function calls.
      for (int i = 0; i < Events.Count; i++)
      {
        var xEvent = Events[i];
        if (xEvent.SkipReason != null)
          continue;
        aOutput.WriteLine("procedure " + mDelphiTypeName + "." + xEvent.DelphiName + "Write(aValue: " + mDelphiTypeName + "_" + xEvent.DelphiDelegateName + ");");
        aOutput.WriteLine("begin");
        aOutput.WriteLine("  CTSetEvent('" + xEvent.Name + "', " + i + ");");
        aOutput.WriteLine("  F" + xEvent.DelphiName + " := aValue;");
        aOutput.WriteLine("end;");
        aOutput.WriteLine();
      }
    }
    else
      aOutput.WriteLine();


    // The Read and Write bodies send the unsuffixed .NET property name, so overloaded indexers
    // such as Item and Item1 reach the runtime under the same name and differ only in their
    // arguments and tags.
    foreach (var x in Props.NonSkipped())
    {
      var xItem = x.PropInfo;
      var xDelphiName = Delphi.Keyword.ToDelphi(x.Name); 
      // Non-public accessors are fetched too, so IsPublic must be tested before either one is
      // used.
      MethodInfo xGet = xItem.GetGetMethod(true);
      MethodInfo xSet = xItem.GetSetMethod(true);
      if (xItem.CanRead && xGet.IsPublic)
      {
        string xRead = "CTPropGet";
        if (xGet.IsStatic)
        {
          xRead = "CTStaticPropGet";
          aOutput.Write("class ");
        }
        aOutput.Write("function {0}.{1}Read", mDelphiTypeName, xDelphiName);
        ParameterInfo[] xParams = xGet.GetParameters();
        aOutput.Write(DelphiMethod.MethodParamsDecl("", xParams));
        aOutput.WriteLine(": {0};", Delphi.Class.ToDelphi(xItem.PropertyType));
        aOutput.WriteLine("begin");
        // Without index parameters, the result is read by name alone. Strings come back directly,
        // floats as text through StrToFloat, value types by cast, and objects through CTFindRef.
        if (xParams.Length == 0)
        {
          if (xItem.PropertyType == typeof(string))
            aOutput.WriteLine("  Result := " + xRead + "StringResult('{0}');", xItem.Name);
          else
            if (IsDecimalType(xItem.PropertyType))
              aOutput.WriteLine("  Result := StrToFloat(" + xRead + "StringResult('{0}'));", xItem.Name);
            else
              if (xItem.PropertyType.IsValueType)
                aOutput.WriteLine("  Result := {0}(" + xRead + "('{1}'));", Delphi.Class.ToDelphi(xItem.PropertyType), xItem.Name);
              else
                aOutput.WriteLine("  Result := {0}(CTFindRef({0}, " + xRead + "('{1}')));", Delphi.Class.ToDelphi(xItem.PropertyType), xItem.Name);
        }
        else
          {
          // With index parameters the call gets a count, the argument array and the tag array.
          // xClosing closes the StrToFloat, cast or CTFindRef wrapper opened before the call.
          string xClosing = "";
          if (xItem.PropertyType == typeof(string))
            aOutput.Write("  Result := " + xRead + "StringResult('{0}', {1}, [", xItem.Name, xParams.Length);
          else
            if (IsDecimalType(xItem.PropertyType))
            {
              aOutput.Write("  Result := StrToFloat(" + xRead + "StringResult('{0}', {1}, [", xItem.Name, xParams.Length);
              xClosing = ")";
            }
            else
              if (xItem.PropertyType.IsValueType)
              {
                aOutput.Write("  Result := {0}(" + xRead + "('{1}', {2}, [", Delphi.Class.ToDelphi(xItem.PropertyType), xItem.Name, xParams.Length);
                xClosing = ")";
              }
              else
              {
                aOutput.Write("  Result := {0}(CTFindRef({0}, " + xRead + "('{1}', {2}, [", Delphi.Class.ToDelphi(xItem.PropertyType), xItem.Name, xParams.Length);
                xClosing = "))";
              }
          for (int i = 0; i < xParams.Length; i++)
          {
            aOutput.Write(DelphiMethod.GetParamName(xParams[i].Name, 1));
            if (i < xParams.Length - 1)
              aOutput.Write(", ");
          }
          aOutput.WriteLine("], ");
          aOutput.Write(GetParamTypes(xParams));
          aOutput.WriteLine(xClosing + ");");
        }
        aOutput.WriteLine("end;");
        aOutput.WriteLine();
      }

      if (xItem.CanWrite && (xSet != null) && xSet.IsPublic)
      {
        ParameterInfo[] xParams = xSet.GetParameters();
        // Set1 is for a plain property, whose only setter parameter is the value. Set2 is for
        // indexed properties and is given the index count, which is the parameter count minus the
        // value.
        string xWrite = xParams.Length == 1 ? "CTPropSet1" : "CTPropSet2";
        if (xSet.IsStatic)
        {
          xWrite = xParams.Length == 1 ? "CTStaticPropSet1" : "CTStaticPropSet2";
          aOutput.Write("class ");
        }
        aOutput.Write("procedure {0}.{1}Write", mDelphiTypeName, xDelphiName);
        aOutput.Write(DelphiMethod.MethodParamsDecl("", xSet.GetParameters()));
        aOutput.WriteLine(";");
        aOutput.WriteLine("begin");
        string xSetParam = "[" + GetParamType(xItem.PropertyType) + "]";
        string xValueParam = "[aValue]";
        if (IsDecimalType(xItem.PropertyType))
          xValueParam = "[FloatToStr(aValue)]";
        // The value and its tag are always sent as separate one-element arrays, with floats
        // converted to text first.
        if (xParams.Length == 1)
          aOutput.WriteLine("  " + xWrite + "('{0}', " + xValueParam + ", " + xSetParam + ");", xItem.Name);
        else
          {
          // For an indexed setter, the argument array lists every setter parameter, the trailing
          // value included, followed by the tags for all of them and then the value and its tag
          // again.
          aOutput.Write("  " + xWrite + "('{0}', {1}, [", xItem.Name, xParams.Length - 1);
          for (int i = 0; i < xParams.Length; i++)
          {
            aOutput.Write(DelphiMethod.GetParamName(xParams[i].Name, i));
            if (i < xParams.Length - 1)
              aOutput.Write(", ");
          }
          aOutput.Write("], ");
          aOutput.Write(GetParamTypes(xParams));
          aOutput.WriteLine(", " + xValueParam + ", " + xSetParam + ");");
        }
        aOutput.WriteLine("end;");
        aOutput.WriteLine();
      }
    }

    // Field accessors follow the property pattern with CTField routines and the field name.
    // Literal fields get only the Read body, matching the interface.
    foreach (var x in Fields.Where(q => q.Value.SkipReason == null))
    {
      var xName = x.Key;
      var xField = x.Value.FieldInfo;
      string xRead = "CTFieldGet";
      if (xField.IsStatic)
      {
        aOutput.Write("class ");
        xRead = "CTStaticFieldGet";
      }
      aOutput.Write("function {0}.{1}Read", mDelphiTypeName, xName);
      aOutput.WriteLine(": {0};", Delphi.Class.ToDelphi(xField.FieldType));
      aOutput.WriteLine("begin");
      if (xField.FieldType == typeof(string))
        aOutput.Write("  Result := " + xRead + "StringResult('{0}');", xField.Name);
      else
      if (IsDecimalType(xField.FieldType))
        aOutput.Write("  Result := StrToFloat(" + xRead + "StringResult('{0}'));", xField.Name);
      else
      if (xField.FieldType.IsValueType)
        aOutput.Write("  Result := {0}(" + xRead + "('{1}'));", Delphi.Class.ToDelphi(xField.FieldType), xField.Name);
      else
        aOutput.Write("  Result := {0}(CTFindRef({0}, " + xRead + "('{1}')));", Delphi.Class.ToDelphi(xField.FieldType), xField.Name);
      aOutput.WriteLine();
      aOutput.WriteLine("end;");
      aOutput.WriteLine();
      if (!xField.IsLiteral)
      {
        string xWrite = "CTFieldSet";
        if (xField.IsStatic)
        {
          xWrite = "CTStaticFieldSet";
          aOutput.Write("class ");
        }
        aOutput.Write("procedure {0}.{1}Write(const ", mDelphiTypeName, xName);
        aOutput.Write(DelphiMethod.MethodParamDecl("Value", 1, xField.FieldType));
        aOutput.WriteLine(");");
        aOutput.WriteLine("begin");
        string xSetParam = "[" + GetParamType(xField.FieldType) + "]";
        string xValueParam = "[aValue]";
        if (IsDecimalType(xField.FieldType))
          xValueParam = "[FloatToStr(aValue)]";
        aOutput.WriteLine("  " + xWrite + "('{0}', " + xValueParam + ", " + xSetParam + ");", xField.Name);
        aOutput.WriteLine("end;");
        aOutput.WriteLine();
      }
    }

    // Methods are emitted in signature-key order, each through a DelphiMethod that collects its
    // variables and body before Emit writes it.
    foreach (var xPair in Methods)
    {
      foreach (var xMethodPair in xPair.Value.Where(q => q.Value.SkipReason == null))
      {
        MethodBase xMethodBase = xMethodPair.Value.MethodBase;
        if (xMethodBase is MethodInfo)
        {
          MethodInfo xMethodInfo = (MethodInfo)xMethodBase;
          ParameterInfo[] xParams = xMethodInfo.GetParameters();
          // The Delphi name is the inner key, which may be numbered, but the runtime call uses the
          // .NET name together with the parameter hash, so same-named overloads are told apart by
          // the hash.
          DelphiMethod xMethod = new DelphiMethod(xMethodPair.Key, xMethodInfo.ReturnType, mDelphiTypeName);
          xMethod.IsClassMethod = xMethodInfo.IsStatic;
          xMethod.Params = xParams;
          StringBuilder xBody = xMethod.Body;
          int xParamsHashCode = ParamsHashCode(xParams);
          Type xResultType = xMethodInfo.ReturnType;
          bool xNeedsThreadId = false;
          // By-ref strings and floats travel as string handles: each gets a Handle variable,
          // floats also get a text Value variable, and reading them back needs the thread ID.
          foreach (var xParam in xParams)
          {
            string xParamName = xParam.ParameterType.Name;
            if ((xParamName == "String&") || (xParamName == "Single&") || (xParamName == "Double&") || (xParamName == "Decimal&"))
            {
              xNeedsThreadId = true;
              xMethod.Vars.Add("x" + xParam.Name + "Handle", "Pointer");
            }
            if ((xParamName == "Single&") || (xParamName == "Double&") || (xParamName == "Decimal&"))
            {
              xNeedsThreadId = true;
              xMethod.Vars.Add("x" + xParam.Name + "Value", "string");
            }
          }
          if (xNeedsThreadId)
            xMethod.Vars.Add("xThreadID", "DWORD");
          // Before the call, each handle is pointed at the string, or at the float's text form, so
          // the runtime can replace it.
          foreach (var xParam in xParams)
          {
            string xParamName = xParam.ParameterType.Name;
            if (xParamName == "String&")
              xBody.AppendLine("  x" + xParam.Name + "Handle := PChar(a" + xParam.Name + ");");
            else
            if ((xParamName == "Single&") || (xParamName == "Double&") || (xParamName == "Decimal&"))
            {
              xBody.AppendLine("  x" + xParam.Name + "Value := FloatToStr(a" + xParam.Name + ");");
              xBody.AppendLine("  x" + xParam.Name + "Handle := PChar(x" + xParam.Name + "Value);");
            }
          }
          string xCallName = xMethodInfo.IsStatic ? "CTStaticMethodCall" : "CTMethodCall";
          string xBodyEnd = "";
          // The call form follows the return type, as in property reads: void, string, float as
          // text, value by cast, or object through CTFindRef. xBodyEnd closes the wrapper that was
          // opened.
          if (xResultType == typeof(void))
            xBody.Append("  " + xCallName + "('"+xMethodInfo.Name + "', " + xParamsHashCode + ", ");
          else
          if (xResultType == typeof(string))
            xBody.Append("  Result := " + xCallName + "StringResult('" + xMethodInfo.Name + "', " + xParamsHashCode + ", ");
          else
          if (IsDecimalType(xResultType))
          {
            xBody.Append("  Result := StrToFloat(" + xCallName + "StringResult('" + xMethodInfo.Name + "', " + xParamsHashCode + ", ");
            xBodyEnd = ")";
          }
          else
          if (xResultType.IsValueType)
          {
            xBody.Append("  Result := " + Delphi.Class.ToDelphi(xMethodInfo.ReturnType) + "(" + xCallName + "('" + xMethodInfo.Name + "', " + xParamsHashCode + ", ");
            xBodyEnd = ")";
          }
          else
          {
            string xResult = Delphi.Class.ToDelphi(xMethodInfo.ReturnType);
            xBody.Append("  Result := " + xResult + "(CTFindRef(" + xResult + ", " + xCallName + "('" + xMethodInfo.Name + "', " + xParamsHashCode + ", ");
            xBodyEnd = "))";
          }
          xBody.Append("[");
          for (int i = 0; i < xParams.Length; i++)
          {
            var xParam = xParams[i];
            Type xParamType = xParam.ParameterType;
            var xParamName = DelphiMethod.GetParamName(xParam.Name, i);
            // By-ref strings and floats pass the address of their handle, other by-ref parameters
            // their own address with @, and plain floats their text.
            if ((xParam.ParameterType.Name == "String&") ||
                (xParamType.Name == "Single&") || (xParamType.Name == "Double&") || (xParamType.Name == "Decimal&"))
              xBody.Append("@x" + xParam.Name + "Handle");
            else
            if (IsDecimalType(xParamType))
              xBody.Append("FloatToStr(" + xParamName + ")");
            else
            {
              if (xParamType.IsByRef)
                xBody.Append("@");
              xBody.Append(xParamName);
            }
            if (i < xParams.Length - 1)
              xBody.AppendLine(", ");
          }
          xBody.Append("]");
          xBody.Append(", " + GetParamTypes(xParams));
          xBody.AppendLine(xBodyEnd + ");");
          // The thread ID is taken after the call and before the loop below, which reads returned
          // strings with GetString.
          if (xNeedsThreadId)
            xBody.AppendLine("  xThreadID := GetCurrentThreadID;");
          // Copies the runtime's updated handles back into the var parameters, converting float
          // text back with StrToFloat.
          foreach (var xParam in xParams)
          {
            string xParamName = xParam.ParameterType.Name;
            if (xParamName == "String&")
              xBody.AppendLine("  a" + xParam.Name + " := GetString(xThreadID, integer(x" + xParam.Name + "Handle));");
            else
            if ((xParamName == "Single&") || (xParamName == "Double&") || (xParamName == "Decimal&"))
              xBody.AppendLine("  a" + xParam.Name + " := StrToFloat(GetString(xThreadID, integer(x" + xParam.Name + "Handle)));");
          }
          // Every method body ends by calling CTClearResults after its results have been read
          // back.
          xBody.AppendLine("  CTClearResults;");
          xMethod.Emit(aOutput);
          continue;
        }

        // Constructor bodies create the .NET object through CTCreateObject with the type's full
        // name, the parameter hash, the arguments as they stand and their tags, without the
        // float-to-text or @ handling that methods get.
        var xConstructor = (ConstructorInfo)xMethodBase;
        var xCtorParams = xConstructor.GetParameters();
        aOutput.Write("constructor " + mDelphiTypeName + "." + xMethodPair.Key);
        aOutput.Write(DelphiMethod.MethodParamsDecl("", xConstructor.GetParameters()));
        aOutput.WriteLine(";");
        aOutput.WriteLine("begin");
        aOutput.Write("  CTCreateObject('" + mType.FullName + "', " + ParamsHashCode(xCtorParams) + ", [");
        if (xCtorParams.Length > 0)
        {
          for (int i = 0; i < xCtorParams.Length; i++)
          {
            aOutput.Write(DelphiMethod.GetParamName(xCtorParams[i].Name, i));
            if (i < xCtorParams.Length - 1)
              aOutput.Write(", ");
          }
        }
        aOutput.Write("], ");
        aOutput.Write(GetParamTypes(xCtorParams));
        aOutput.WriteLine(");");
        aOutput.WriteLine("end;");
        aOutput.WriteLine();
      }
    }
  }

}

}
