/*
 * Generates the Delphi declaration and implementation of a proxy class for one .NET type, found by
 * reflection. The constructor reads the type's public properties, events, constructors, methods
 * and fields, drops members whose types CheckType or Method.CheckMethod reject, and gives each
 * kept member a Delphi name, while the static ToDelphi maps .NET types to Delphi type names
 * throughout. WriteForward, WriteInterface and WriteImplementation then emit the forward
 * declaration, the interface section and the bodies from those lists, with property, field and
 * event accessors calling TRight. GetReferencedClasses reports which other types the generated
 * code depends on. Event IDs are positions in the sorted Events list and are written into both the
 * CTFireEvent dispatcher and the SetEvent registration.
 */
using Torrerix.Core.Streams;
using WelbeRen.Delphi.MethodGen;
using WelbeRen.Delphi.MethodGen.Call;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WelbeRen.Delphi
{
	public class Class : Item
	{
		/// <summary>
		/// Maps the by-ref form of each listed primitive and string, such as Int32&amp;, to its
		/// element type; GetRawType strips by-ref for these types only.
		/// </summary>
		private static Dictionary<Type, Type> mRefTypes;
		/// <summary>
		/// Maps each listed primitive and string to a box class named from its .NET short name, so
		/// int gives "TBoxInt32"; sbyte, IntPtr and all other types have no entry.
		/// </summary>
		private static Dictionary<Type, string> mDelphiBoxTypes;

		static Class()
		{
			mRefTypes = new Dictionary<Type, Type>();
			mDelphiBoxTypes = new Dictionary<Type, string>();

			Type[] types = new[]
			{
				typeof(short),
				typeof(ushort),
				typeof(int),
				typeof(uint),
				typeof(long),
				typeof(ulong),
				typeof(byte),
				typeof(char),
				typeof(bool),
				typeof(float),
				typeof(double),
				typeof(decimal),
				typeof(string)
			};

			foreach (Type type in types)
			{
				// MakeByRefType gives the ref/out parameter form, so a ref int parameter later
				// resolves to int.
				mRefTypes.Add(type.MakeByRefType(), type);
				mDelphiBoxTypes.Add(type, "TBox" + type.Name);
			}

		}

		public readonly Type Type;
		public readonly string DelphiClassName;
		/// <summary>
		/// Public non-constant fields that passed CheckType; each gets Read and Write accessors and
		/// a property in the generated class.
		/// </summary>
		protected readonly List<FieldInfo> Variables = new List<FieldInfo>();
		protected readonly List<Const> Constants = new List<Const>();
		/// <summary>
		/// Ctors and Methods hold the names LoadMethods chose, with numeric suffixes only where
		/// Delphi signatures would clash.
		/// </summary>
		protected readonly List<Ctor> Ctors = new List<Ctor>();
		protected readonly List<Method> Methods = new List<Method>();
		/// <summary>
		/// Delegate type names already written by WriteInterface, so several events sharing a
		/// delegate produce one Delphi method-pointer type.
		/// </summary>
		private readonly List<string> mEventSigs = new List<string>();

		/// <summary>
		/// Properties keyed by a unique name; skipped ones are kept too, with their reason.
		/// </summary>
		public readonly CTPropInfos Props = new CTPropInfos();

		private List<EventGen> mEvents = new List<EventGen>();

		public Class(Writer aOut, Type aType) : base(aOut)
		{
			Type = aType;
			// Not unit-prefixed; it prefixes every emitted member and delegate type of this class.
			DelphiClassName = ToDelphi(Type, false, false);

			Logger.Log("");
			Logger.Log("  Type: " + aType.Name);
			// Property accessors and event add/remove methods are dropped by LoadMethods as
			// special names, so properties and events come only through Props and Events.
			LoadProps();
			LoadEvents();

			MethodBase[] methods = Type.GetConstructors();

			foreach (KeyValuePair<string, MethodBase> pair in LoadMethods(methods))
			{
				Ctors.Add(new Ctor(mOut, this, pair.Key, (ConstructorInfo)pair.Value));
			}

			// Static and instance public methods are both collected; static ones become Delphi
			// class methods in WriteInterface.
			methods = Type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);

			foreach (KeyValuePair<string, MethodBase> pair in LoadMethods(methods))
			{
				Methods.Add(new Method(mOut, this, pair.Key, (MethodInfo)pair.Value));
			}


			FieldInfo[] fields = Type.GetFields(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);

			// Grab Variables & Constants
			foreach (FieldInfo info in fields)
			{
				string skipReason = CheckType(info.FieldType);
				if (skipReason != null)
				{
					Logger.Log("    Field: " + info.Name + ", skipping, " + skipReason);
					continue;
				}

				// Literal fields have no storage, so they become Delphi constants instead of
				// accessor-backed properties.
				if (info.IsLiteral)
				{
					Constants.Add(new Const(mOut, this, info));
				}
				else
				{
					Variables.Add(info);
				}
			}
		}

		/// <summary>
		/// Returns the element type for a by-ref of one of the types in mRefTypes; any other type,
		/// a by-ref struct included, comes back unchanged.
		/// </summary>
		public static Type GetRawType(Type aType)
		{
			Type result;
			if (mRefTypes.TryGetValue(aType, out result))
				return result;
			else
				return aType;
		}

		/// <summary>
		/// Enums box as TBoxInt32, and GenSetValue casts them to Int32; a by-ref of a boxed type
		/// uses the box of its element type; null tells GenSetValue to pass the value unboxed.
		/// </summary>
		public static string ToDelphiBox(Type aType)
		{
			Type type = GetRawType(aType);
			if (aType.IsEnum)
				return "TBoxInt32";

			string value;
			if (mDelphiBoxTypes.TryGetValue(type, out value))
				return value;
			else
				return null;
		}

		/// <summary>
		/// Maps a .NET type to a Delphi type name. Primitives, decimal and string return at once
		/// with fixed names, by-ref forms reduced through GetRawType; other names keep only the
		/// text after the last dot, with '+' of nested types turned into '_', so System.Int32[]
		/// becomes Int32Array and Ns.Outer+Inner becomes Outer_Inner. Keyword.ToDelphi then adjusts
		/// the name, a unit prefix is added if asked, and a type with no matching branch throws
		/// NotImplementedException.
		/// </summary>
		public static string ToDelphi(Type aType, bool aCommentsOk = true, bool aUnitPrefix = false)
		{
			aCommentsOk = false;
			bool isFixedName = false;
			string result = null;
			string comment = null;

			Type type = GetRawType(aType);

			// FullName can be null, for example for generic parameters, so the simple name is the
			// fallback; a trailing '&' is cut so a ref parameter maps like its element type.
			string name = aType.FullName ?? aType.Name;
			if (name.EndsWith("&"))
				name = name.Remove(name.Length - 1);

			if (aType.IsInterface)
			{
				result = name;
			}
			else if (aType.IsEnum)
			{
				result = name;
			}
			else if (type == typeof(string))
			{
				return "string";
			}
			else if (type.IsValueType)
			{
				if (type == typeof(char))
					return "Char";
				if (type == typeof(bool))
					return "Boolean";
				if (type == typeof(sbyte))
					return "Int8";
				if (type == typeof(byte))
					return "Byte";
				if (type == typeof(short))
					return "Int16";
				if (type == typeof(ushort))
					return "UInt16";
				if (type == typeof(int))
					return "Int32";
				if (type == typeof(uint))
					return "UInt32";
				if (type == typeof(long))
					return "Int64";
				if (type == typeof(ulong))
					return "UInt64";
				if (type == typeof(float))
					return "Single";
				if (type == typeof(double))
					return "Double";
				if (type == typeof(decimal))
					return "Extended";
				if (type == typeof(IntPtr))
					return "Pointer";
				if (type == typeof(UIntPtr))
					return "Pointer";

				result = name;
				comment = "ValueType: '" + name;
			}
			else if (aType.IsArray)
			{
				result = name.Replace("[]", "Array");
			}
			else if (aType == typeof(Array))
			{
				result = "TCTArray";
				isFixedName = true;
			}
			else if (aType.IsClass)
			{
				if (aType == typeof(Object))
				{
					result = "TCTObject";
					// TCTObject is written without a unit prefix even when the caller asks for
					// one.
					aUnitPrefix = false;
				}
				else
					result = name;
			}

			if (result == null)
				throw new NotImplementedException($"Type '{name}' cannot translate.");

			result = result.Split('.').Last().Replace("+", "_");
			if (!isFixedName)
			{
				result = Keyword.ToDelphi(result);
				if (aUnitPrefix)
					result = Unit.ToUnitName(aType) + "." + result;

				// A type listed in Global.UnmappedTypes is emitted as Unreferenced, replacing any
				// unit prefix added above.
				if (Global.UnmappedTypes.Contains(aType))
					return "Unreferenced";
			}

			if (aCommentsOk && comment != null) result += " {" + comment + "}";

			return result;
		}

		/// <summary>
		/// Adds every public static and instance property to Props, skipped ones included, so they
		/// still claim their name. A repeated name, as with overloaded indexers, takes the first
		/// free numeric suffix: a second Item becomes Item1, a third Item2.
		/// </summary>
		private void LoadProps()
		{

			PropertyInfo[] props = Type.GetProperties(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);

			foreach (PropertyInfo info in props)
			{
				string skipReason = CheckType(info.PropertyType);
				string suffix = "";
				if (Props.Contains(info.Name))
				{
					// The search stops at 999; if all are taken, the later Add in CTPropInfos
					// throws on the duplicate key.
					for (int i = 1; i <= 999; i++)
					{
						suffix = i.ToString();
						if (!Props.Contains(info.Name + suffix))
							break;
					}
				}

				Props.Add(info.Name + suffix, info, skipReason);

				if (skipReason != null)
					Logger.Log("    Property: " + info.Name + ", skipping, " + skipReason);
			}

		}

		public List<EventGen> Events => mEvents;

		/// <summary>
		/// After sorting by name, an event's position in Events, counting skipped events, is its ID
		/// in both CTFireEvent and the SetEvent call.
		/// </summary>
		private void LoadEvents()
		{
			EventInfo[] events = Type.GetEvents();
			foreach (EventInfo info in events)
			{
				EventGen eventGen = new EventGen(info);
				Events.Add(eventGen);
				if (eventGen.SkipReason != null)
					Logger.Log("    Event: " + info.Name + ", skipping, " + eventGen.SkipReason);
			}
			mEvents = Events.OrderBy(q => q.Name).ToList();
		}

		/// <summary>
		/// True for float, double and decimal, judged only by the type's simple name.
		/// </summary>
		private static bool IsDecimalType(Type aType)
		{
			return aType.Name == "Single" || aType.Name == "Double" || aType.Name == "Decimal";
		}

		/// <summary>
		/// Filters methods or constructors and pairs each kept one with its Delphi name:
		/// constructors are all named Create, methods keep their .NET name. Overloads that differ
		/// in Delphi types share a name and rely on the overload directive; only those whose name,
		/// return and parameter Delphi types coincide get a suffix.
		/// </summary>
		protected List<KeyValuePair<string, MethodBase>> LoadMethods(MethodBase[] aSrc)
		{
			List<KeyValuePair<string, MethodBase>> result = new List<KeyValuePair<string, MethodBase>>();

			// Used for un-overloading
			Dictionary<string, int> methodNames = new Dictionary<string, int>();

			foreach (MethodBase info in aSrc)
			{
				// Special-name methods are property accessors, event add/remove methods and
				// operators. Constructors are special names as well, so the test applies to
				// MethodInfo only.
				if (info is MethodInfo && (info.Attributes & MethodAttributes.SpecialName) == MethodAttributes.SpecialName)
					continue; // skip special names

				Debug.PreAddMethod(info);

				string skipReason = Method.CheckMethod(info);

				if (skipReason != null)
				{
					Logger.Log("    Method: " + info.Name + ", skipping, " + skipReason);
					continue;
				}

				// The hash uses Delphi type names because distinct .NET signatures can map to one
				// Delphi signature; Foo(int) and Foo(ref int) both give Int32 for the parameter.
				StringBuilder overloadHash = new StringBuilder();

				string name;
				if (info is MethodInfo)
				{
					name = info.Name;
					overloadHash.Append(name + ":" + ToDelphi(((MethodInfo)info).ReturnType, false));
				}
				else
				{
					name = "Create";
					overloadHash.Append(name + ":ctor");
				}

				foreach (ParameterInfo paramInfo in info.GetParameters())
				{
					overloadHash.Append(":" + ToDelphi(paramInfo.ParameterType, false));
				}

				// Un-overload
				int counter = 1;
				string hash = overloadHash.ToString();
				// TryGetValue sets counter to 0 for a new hash and 0 is stored, so the first
				// occurrence gets no suffix; the next match raises it to 1, giving Foo1, then
				// Foo2.
				if (methodNames.TryGetValue(hash, out counter))
				{
					counter++;
					methodNames[hash] = counter;
				}
				else
					methodNames.Add(hash, counter);

				if (counter > 0) name += counter;

				result.Add(new KeyValuePair<string, MethodBase>(name, info));
			}

			return result;
		}

		/// <summary>
		/// Returns a short reason a type cannot appear in generated code, or null when it can.
		/// By-ref is accepted only for the same primitives and string that GetRawType strips;
		/// arrays only with one dimension and a primitive, decimal, char or string element; generic
		/// types, interfaces and invisible types are rejected, and delegates too unless
		/// suppressGeneratorError is set.
		/// </summary>
		public static string CheckType(Type aType, bool suppressGeneratorError = false)
		{
			if (aType.IsPublic & aType.IsNestedPublic & !aType.IsByRef)
				return "Not public";

			if (!aType.IsVisible)
				return "IsVisible = false";

			if (aType.IsByRef)
			{
				if (aType.Name == "Int16&" || aType.Name == "Int32&" || aType.Name == "Int64&")
					return null;

				if (aType.Name == "UInt16&" || aType.Name == "UInt32&" || aType.Name == "UInt64&")
					return null;

				if (aType.Name == "Boolean&" || aType.Name == "Char&" || aType.Name == "Byte&")
					return null;

				if (aType.Name == "String&")
					return null;

				if (aType.Name == "Single&" || aType.Name == "Double&" || aType.Name == "Decimal&")
					return null;

				// Any other by-ref type is rejected with its own name, such as DateTime&, as the
				// reason.
				return aType.Name;
			}

			if (aType.IsGenericType)
				return "Generic Type";

			if (aType.IsSubclassOf(typeof(Delegate)))
			{
				if (suppressGeneratorError)
					return null;
				return "Delegate class";
			}

			if (aType.ContainsGenericParameters)
				return "Generic Parameters";

			if (aType.IsSpecialName)
				return "Special Name";

			if (aType.IsInterface)
				return "Interface";

			if (aType.IsNestedPrivate)
				return "Nested Private";

			// Jagged arrays also end as Complex Array, since their element type is itself an
			// array.
			if (aType.IsArray)
			{
				if (aType.GetArrayRank() > 1)
					return "MultiDimension Array";

				Type elementType = aType.GetElementType();

				if (elementType == typeof(bool))
					return null;
				if (elementType == typeof(sbyte))
					return null;
				if (elementType == typeof(byte))
					return null;
				if (elementType == typeof(short))
					return null;
				if (elementType == typeof(ushort))
					return null;
				if (elementType == typeof(int))
					return null;
				if (elementType == typeof(uint))
					return null;
				if (elementType == typeof(long))
					return null;
				if (elementType == typeof(ulong))
					return null;
				if (elementType == typeof(float))
					return null;
				if (elementType == typeof(double))
					return null;
				if (elementType == typeof(decimal))
					return null;
				if (elementType == typeof(char))
					return null;
				if (elementType == typeof(string))
					return null;

				return "Complex Array";
			}

			if (aType != typeof(Array))
			{
				if (aType.IsGenericType || aType.IsGenericTypeDefinition)
					return "Generic";
			}

			return null;
		}

		/// <summary>
		/// Adds a type that needs its own Delphi declaration, once. Structs and enums other than
		/// primitives and decimal are added; string, arrays and by-ref types are not; a class is
		/// added only if CheckType accepts it.
		/// </summary>
		void AddRefClass(List<Type> aList, Type aType)
		{
			if (aList.Contains(aType))
				return;

			bool doAdd = false;

			if (aType == typeof(decimal))
				doAdd = false;
			else if (aType.IsValueType && aType.IsPrimitive)
				doAdd = false;
			else if (aType.IsValueType)
				doAdd = true;
			else if (aType.IsEnum)
				doAdd = true;
			else if (aType == typeof(string))
				doAdd = false;
			else if (aType.IsArray)
				doAdd = false;
			else if (aType.IsByRef)
				doAdd = false;
			else if (CheckType(aType) == null)
				doAdd = true;

			if (doAdd)
				aList.Add(aType);
		}

		/// <summary>
		/// Collects the types used by the members that will be generated: accessor parameters and
		/// return types of kept properties, field types, constructor and method signatures, and
		/// kept events' parameters and return types. Enums return at once. void returns are
		/// filtered first, as AddRefClass would treat void as a non-primitive value type.
		/// </summary>
		public void GetReferencedClasses(List<Type> aTypes)
		{
			if (Type.IsEnum)
				return;

			foreach (PropertyInfo info in Props.NonSkipped().Select(q => q.PropInfo))
			{
				if (info.CanRead && info.GetGetMethod() != null && info.GetGetMethod().IsPublic)
				{
					MethodInfo method = info.GetGetMethod();
					AddRefClass(aTypes, method.ReturnType);
					foreach (ParameterInfo paramInfo in method.GetParameters())
					{
						AddRefClass(aTypes, paramInfo.ParameterType);
					}
				}

				if (info.CanWrite && info.GetSetMethod() != null && info.GetSetMethod().IsPublic)
				{
					foreach (ParameterInfo paramInfo in info.GetSetMethod().GetParameters())
					{
						AddRefClass(aTypes, paramInfo.ParameterType);
					}
				}
			}

			foreach (FieldInfo info in Variables)
			{
				AddRefClass(aTypes, info.FieldType);
			}

			foreach (ConstructorInfo info in Type.GetConstructors())
			{
				foreach (ParameterInfo paramInfo in info.GetParameters())
				{
					AddRefClass(aTypes, paramInfo.ParameterType);
				}
			}

			foreach (Ctor info in Ctors)
			{
				foreach (ParameterInfo paramInfo in info.Info.GetParameters())
				{
					AddRefClass(aTypes, paramInfo.ParameterType);
				}
			}

			foreach (Method info in Methods)
			{
				foreach (ParameterInfo paramInfo in info.Info.GetParameters())
				{
					AddRefClass(aTypes, paramInfo.ParameterType);
				}

				if (info.Info.ReturnType != typeof(void))
					AddRefClass(aTypes, info.Info.ReturnType);
			}

			foreach (EventGen info in Events.Where(q => q.SkipReason == null))
			{
				foreach (ParameterInfo paramInfo in info.Params)
				{
					AddRefClass(aTypes, paramInfo.ParameterType);
				}

				if (info.ReturnType != typeof(void))
					AddRefClass(aTypes, info.ReturnType);
			}
		}

		/// <summary>
		/// The forward declaration lets generated classes refer to each other before their full
		/// declarations.
		/// </summary>
		public void WriteForward()
		{
			string delphiType = ToDelphi(Type, false);

			mOut *= "  " + delphiType + " = class;";
		}

		public static class Bases
		{
			public const string Object = "TCTObject";
			public const string BaseObject = "TCTBaseObject";
			public const string Array = "TCTArray";
			public const string Unreferenced = "Unreferenced";

			/// <summary>
			/// Array wrappers derive from TCTArray, every other class from TCTBaseObject.
			/// </summary>
			public static string GetBase(Type aType)
			{
				if (aType.IsArray)
					return Array;
				return BaseObject;
			}
		}

		/// <summary>
		/// True unless the type, after stripping a supported by-ref, is primitive, enum, decimal or
		/// string, so classes, arrays and structs count. CTFireEvent wraps such parameters in
		/// TEventParam and frees them after the call.
		/// </summary>
		public static bool HasObjectReturn(Type aType)
		{
			Type rawType = GetRawType(aType);
			return !rawType.IsPrimitive && !rawType.IsEnum && rawType != typeof(decimal) && rawType != typeof(string);
		}

		/// <summary>
		/// Writes the interface section. `*=` writes a whole line and `+=` appends to the current
		/// one, which is why lines built from pieces end with WriteLine. Event delegate types come
		/// before the class; then private event fields and accessors, protected CTFullTypeName, and
		/// public constants, constructors, methods and properties, whose read and write clauses
		/// name the NameRead and NameWrite accessors declared above.
		/// </summary>
		public override void WriteInterface()
		{
			// add param delegates
			foreach (EventGen info in Events.Where(q => q.SkipReason == null))
			{
				if (!mEventSigs.Contains(info.DelphiDelegateName))
				{
					mEventSigs.Add(info.DelphiDelegateName);
					// Prefixing the delegate name with DelphiClassName keeps method-pointer types
					// of different classes apart.
					mOut *= "  " + DelphiClassName + "_" + info.DelphiDelegateName + " = " + MethodGen.Method.KeyWord(info.ReturnType) + MethodGen.Method.ParamsDecl("    ", info.Params, true) + " of object;";
				}
			}

			string baseClass = Bases.GetBase(Type);

			mOut *= "  " + DelphiClassName + " = class(" + baseClass + ")";
			mOut *= "  private";

			foreach (EventGen info in Events.Where(q => q.SkipReason == null))
			{
				// Handler field F<name>, read directly by the event property and called by
				// CTFireEvent<name>.
				mOut *= "    F" + info.DelphiName + ": " + DelphiClassName + "_" + info.DelphiDelegateName + ";";
			}
			if (Events.Count > 0)
				mOut.WriteLine();

			foreach (EventGen info in Events.Where(q => q.SkipReason == null))
			{
				mOut *= "    procedure CTFireEvent" + info.DelphiName + "(aParams: TCTStreamReader);";
				mOut *= "    procedure " + info.DelphiName + "Write(aValue: " + DelphiClassName + "_" + info.DelphiDelegateName + ");";
			}
			if (Events.Count > 0)
				mOut.WriteLine();

			// Properties
			foreach (CTPropInfo prop in Props.NonSkipped())
			{
				PropertyInfo info = prop.PropInfo;
				string name = Keyword.ToDelphi(prop.Name);

				MethodInfo getMethod = info.GetGetMethod();
				MethodInfo setMethod = info.GetSetMethod();

				// A non-public accessor counts as absent, so a property with a private setter
				// becomes read-only in Delphi.
				bool hasGetter = info.CanRead && getMethod != null && getMethod.IsPublic;
				bool hasSetter = info.CanWrite && setMethod != null && setMethod.IsPublic;

				if (hasGetter)
				{
					ParameterInfo[] paramInfos = getMethod.GetParameters();
					mOut += "    ";
					// Static accessors are declared class ... static, so they are called without
					// an instance and have no Self.
					if (getMethod.IsStatic)
						mOut += "class ";

					mOut.Write("function {0}Read", name);
					mOut.Write(MethodGen.Method.ParamsDecl("    ", paramInfos, false));
					mOut.Write(": {0};", ToDelphi(info.PropertyType));

					if (getMethod.IsStatic)
						mOut += " static;";
					mOut.WriteLine();
				}

				if (hasSetter)
				{
					mOut += "    ";
					if (setMethod.IsStatic)
						mOut += "class ";

					mOut.Write("procedure {0}Write", name);
					// Setter parameters are any index parameters followed by the value, so the
					// Write procedure takes both.
					mOut += MethodGen.Method.ParamsDecl("    ", setMethod.GetParameters(), false);
					mOut += ";";

					if (setMethod.IsStatic)
						mOut += " static;";
					mOut.WriteLine();
				}
			}

			// Variables
			foreach (FieldInfo info in Variables)
			{
				string name = Keyword.ToDelphi(info.Name);

				mOut += "    ";
				if (info.IsStatic)
					mOut += "class ";
				mOut.Write("function {0}Read", name);
				mOut.Write(": {0};", ToDelphi(info.FieldType));
				if (info.IsStatic)
					mOut += " static;";
				mOut.WriteLine();

				mOut += "    ";
				if (info.IsStatic)
					mOut += "class ";
				mOut.Write("procedure {0}Write(const ", name);
				mOut += MethodGen.Method.ParamDecl("Value", 1, info.FieldType, false);
				mOut += ");";
				if (info.IsStatic)
					mOut += " static;";
				mOut.WriteLine();
			}

			mOut *= "  protected";
			// Static accessors pass this to TRight in place of an instance.
			mOut *= "    class function CTFullTypeName: string; override;";
			mOut *= "  public";

			// Constants
			foreach (Const cnst in Constants)
			{
				cnst.WriteSection(ItemInClass.Section.Public);
			}

			// Only byte[] gets the TBytes copy helpers, whose bodies start WriteImplementation.
			if (Type == typeof(byte[]))
			{
				mOut *= "    // CrossTalk Helper methods";
				mOut *= "    procedure CopyToDelphiArray(aDest: TBytes; aSrcStart: integer = 0; aDestStart: integer = 0; aLength: integer = -1);";
				mOut *= "    procedure CopyFromDelphiArray(aSrc: TBytes; aSrcStart: integer = 0; aDestStart: integer = 0; aLength: integer = -1);";
				mOut *= "    function AsDelphiArray: TBytes;";
				mOut *= "";
			}

			if (Events.Where(q => q.SkipReason == null).ToList().Count > 0)
			{
				mOut *= "    procedure CTFireEvent(aEventID: Int32; aParams: TCTStreamReader); override;";
			}

			// Ctors
			foreach (Ctor ctor in Ctors)
			{
				ParameterInfo[] paramInfos = ctor.Info.GetParameters();
				mOut += "    constructor " + ctor.Name;
				mOut += MethodGen.Method.ParamsDecl("    ", paramInfos, false) + ";";
				if (paramInfos.Length > 0)
					mOut += " reintroduce;";
				mOut += " overload;";
				if (paramInfos.Length == 0)
					mOut += " override;";
				mOut.WriteLine();
			}

			// Methods
			foreach (Method method in Methods)
			{
				MethodInfo info = method.Info;

				mOut += "    ";
				if (info.IsStatic)
					mOut += "class ";

				mOut += MethodGen.Method.KeyWord(info.ReturnType) + " ";

				mOut += MethodGen.Method.GetDelphiMethodName(method.Name);
				mOut += MethodGen.Method.ParamsDecl("    ", info.GetParameters(), false);

				if (info.ReturnType != typeof(void))
				{
					mOut += ": ";
					mOut += ToDelphi(info.ReturnType);
				}

				mOut += ";";

				// ToString, Equals and GetHashCode also exist as virtual methods of Delphi's
				// TObject, so reintroduce hides those instead of raising a hiding warning.
				string nameLower = info.Name.ToLower();
				if (nameLower == "tostring" || nameLower == "equals" || nameLower == "gethashcode")
					mOut += " reintroduce;";

				mOut += " overload;";

				mOut.WriteLine();
			}

			mOut *= "";

			// Array wrappers get a default indexed Items property, so elements read as Arr[i].
			if (Type.IsArray)
				mOut *= "    property Items[const aindex: Integer]: " + ToDelphi(Type.GetElementType()) + " read Get write SetMethod; default;";

			foreach (EventGen info in Events.Where(q => q.SkipReason == null))
			{
				mOut *= "    property " + info.DelphiName + ": " + DelphiClassName + "_" + info.DelphiDelegateName + " read F" + info.DelphiName + " write " + info.DelphiName + "Write;";
			}
			if (Events.Count > 0)
				mOut *= "";

			// isStatic comes from the setter when there is one, else the getter. The index list
			// prefers the setter and leaves out its last parameter, the value, via start = 1: an
			// indexer this[int i] with get and set has setter parameters (i, value) and declares
			// one Int32 index, while a plain property has none and gets no brackets.
			foreach (CTPropInfo prop in Props.NonSkipped())
			{
				PropertyInfo info = prop.PropInfo;
				bool isStatic = false;
				MethodInfo getMethod = null;
				string name = Keyword.ToDelphi(prop.Name);
				if (info.CanRead)
				{
					getMethod = info.GetGetMethod();
					if (getMethod != null)
					{
						isStatic = getMethod.IsStatic;
						if (!getMethod.IsPublic)
							getMethod = null;
					}
				}

				MethodInfo setMethod = null;
				if (info.CanWrite)
				{
					setMethod = info.GetSetMethod();
					if (setMethod != null)
					{
						isStatic = setMethod.IsStatic;
						if (!setMethod.IsPublic)
							setMethod = null;
					}
				}

				mOut += "    ";
				if (isStatic)
					mOut += "class ";

				mOut.Write("property {0}", name);

				MethodInfo setterOrGetter = null;
				int start = 0;
				if (getMethod != null)
				{
					setterOrGetter = getMethod;
					start = 0;
				}

				if (setMethod != null)
				{
					setterOrGetter = setMethod;
					start = 1;
				}

				if (setterOrGetter == null)
					throw new Exception("No property accessors found!");

				ParameterInfo[] paramInfos = setterOrGetter.GetParameters();
				if (paramInfos.Length > start)
				{
					mOut += "[";

					for (int i = 0; i < paramInfos.Length - start; i++)
					{
						// Generic index parameters are left out of the declaration.
						if (paramInfos[i].ParameterType.IsGenericType)
							continue;

						if (!paramInfos[i].IsOut)
							mOut += "const ";
						mOut.Write(MethodGen.Method.ToDelphiParamName(paramInfos[i]) + ": ");

						mOut.Write(ToDelphi(paramInfos[i].ParameterType));
						if (i < paramInfos.Length - 1 - start)
							mOut += "; ";
					}

					mOut += "]";
				}

				mOut.Write(": {0}", ToDelphi(info.PropertyType));

				if (info.CanRead && info.GetGetMethod() != null && info.GetGetMethod().IsPublic)
					mOut += " read " + name + "Read";
				if (info.CanWrite && info.GetSetMethod() != null && info.GetSetMethod().IsPublic)
					mOut += " write " + name + "Write";

				// Only the property named exactly Item, the .NET indexer name, becomes the Delphi
				// default property; a suffixed duplicate such as Item1 does not.
				if (prop.Name == "Item")
					mOut += "; default";
				mOut *= ";";
			}

			foreach (FieldInfo info in Variables)
			{
				string name = Keyword.ToDelphi(info.Name);
				mOut += "    ";
				if (info.IsStatic)
					mOut += "class ";
				mOut += "property " + name + ": " + ToDelphi(info.FieldType);
				mOut += " read " + name + "Read";
				mOut += " write " + name + "Write";
				mOut *= ";";
			}

			mOut *= "  end;";
		}

		/// <summary>
		/// Emits a Read accessor asking TRight.&lt;aFuncName&gt; for the value: a static member
		/// passes nil and CTFullTypeName, an instance passes Self and an empty literal, then the
		/// .NET member name. Result is read from the returned object's Results stream, and the with
		/// ... try ... finally Free block frees that object.
		/// </summary>
		public void GenGetValue(Writer aOut, string aFuncName, string aDelphiName, string aName, ParameterInfo[] aParams, Type aRetType, bool aIsStatic)
		{
			aDelphiName = Keyword.ToDelphi(aDelphiName);

			Call call = new Call("TRight." + aFuncName);
			if (aIsStatic)
			{
				call += "nil";
				call += "CTFullTypeName";
			}
			else
			{
				call += "Self";
				call.Params.AddLiteral("");
			}

			call *= aName;

			Right method = new Right(call, DelphiClassName, aDelphiName + "Read", aParams, 0, aRetType, aIsStatic);
			method *= "  with " + call.Top().ToString() + " do try";
			method.ReadParamFromStream("    ", "Results", "Result", aRetType);
			method *= "  finally Free; end;";
			method.WriteImplementation(aOut);
		}

		/// <summary>
		/// Emits a Write accessor through TRight.&lt;aFuncName&gt; with the same leading arguments
		/// as GenGetValue. A boxed value wraps the parameter, so an int gives
		/// TBoxInt32.Create(value) and an enum TBoxInt32.Create(Int32(value)); types with no box
		/// entry are passed directly.
		/// </summary>
		public void GenSetValue(Writer aOut, string aFuncName, string aDelphiName, string aName, ParameterInfo[] aParams, string aValueName, Type aValueType, bool aIsStatic)
		{
			aDelphiName = Keyword.ToDelphi(aDelphiName);
			aValueName = MethodGen.Method.ToDelphiParamName(aValueName, 0);

			Call call = new Call("TRight." + aFuncName);
			if (aIsStatic)
			{
				call += "nil";
				call += "CTFullTypeName";
			}
			else
			{
				call += "Self";
				call.Params.AddLiteral("");
			}

			call *= aName;

			string boxType = ToDelphiBox(aValueType);
			if (boxType != null)
			{
				StringBuilder res = new StringBuilder(boxType + ".Create(");

				if (aValueType.IsEnum)
					res.Append("Int32(" + aValueName + ")");
				else
					res.Append(aValueName);

				res.Append(")");

				call += res.ToString();
			}
			else
				call += aValueName;

			Right method = new Right(call, DelphiClassName, aDelphiName + "Write", aParams, 1, null, aIsStatic);
			method.Body.AppendLine("  " + call.Top().ToString() + ";");
			method.WriteImplementation(aOut);
		}

		public override void WriteImplementation()
		{
			// ToDelphi turns System.Byte[] into ByteArray, the class name these hand-written
			// bodies use.
			if (Type == typeof(byte[]))
			{
				// The ByteArray methods are special cases for copying the underlying array            
				mOut *= "procedure ByteArray.CopyToDelphiArray(aDest: TBytes; aSrcStart: integer = 0; aDestStart: integer = 0; aLength: integer = -1);";
				mOut *= "begin";
				// The first element and the Delphi length go to TRight, which does the copying.
				mOut *= "  TRight.CopyToDelphiArray(Self, aDest[0], System.Length(aDest), aSrcStart, aDestStart, aLength);";
				mOut *= "end;";
				mOut *= "";

				mOut *= "procedure ByteArray.CopyFromDelphiArray(aSrc: TBytes; aSrcStart: integer = 0; aDestStart: integer = 0; aLength: integer = -1);";
				mOut *= "begin";
				mOut *= "  TRight.CopyFromDelphiArray(aSrc[0], System.Length(aSrc), Self, aSrcStart, aDestStart, aLength);";
				mOut *= "end;";
				mOut *= "";

				mOut *= "function ByteArray.AsDelphiArray: TBytes;";
				mOut *= "begin";
				// The result is sized to the .NET array length before the copy; an empty array copies nothing.
				mOut *= "  SetLength(Result, Length);";
				mOut *= "  if Length > 0 then CopyToDelphiArray(Result);";
				mOut *= "end;";
			}

			mOut *= "{" + Type.FullName + "}";
			mOut *= "";

			// Returns the .NET full name, which TRight receives for static member access.
			mOut *= "class function " + ToDelphi(Type, false) + ".CTFullTypeName: string;";
			mOut *= "begin";
			mOut *= "  Result := '" + Type.FullName + "'";
			mOut *= "end;";
			mOut *= "";

			List<EventGen> events = Events.Where(q => q.SkipReason == null).ToList();

			if (events.Count > 0)
			{
				// Each case label is the event's index in the full sorted Events list, with gaps
				// where events are skipped, matching the index sent to TRight.SetEvent below; an
				// unknown ID raises ECTException.
				mOut *= "procedure " + DelphiClassName + ".CTFireEvent(aEventID: Int32; aParams: TCTStreamReader);";
				mOut *= "begin";
				mOut *= "  case aEventID of";
				for (int i = 0; i < Events.Count; i++)
				{
					if (Events[i].SkipReason != null)
						continue;
					mOut *= "    " + i + ": CTFireEvent" + Events[i].DelphiName + "(aParams);";
				}
				mOut *= "    else raise ECTException.Create('Invalid Event Index');";
				mOut *= "  end;";
				mOut *= "end;";
				mOut *= "";

				foreach (EventGen eventGen in events)
				{
					Stream method = new Stream(DelphiClassName, "CTFireEvent" + eventGen.DelphiName);
					method.Params.Add("aParams", "TCTStreamReader");
					// Firing an event with no Delphi handler assigned raises instead of being
					// ignored.
					method *= "  if not Assigned(F" + eventGen.DelphiName + ") then begin";
					method *= "    raise ECTException.Create('Unassigned event');";
					method *= "  end;";
					method *= "";

					List<string> refs = new List<string>();

					foreach (ParameterInfo info in eventGen.Params)
					{
						// Object-like parameters are set to nil before the try, so the finally
						// block can Free them all even if reading a later one fails; Free on nil
						// does nothing.
						if (HasObjectReturn(info.ParameterType))
						{
							string parmName = "x" + info.Position.ToString("00");
							refs.Add(parmName);
							method *= "  " + parmName + " := nil;";
						}
					}

					method *= "  try";

					Call call = new Call("F" + eventGen.DelphiName);

					foreach (ParameterInfo info in eventGen.Params)
					{
						// Locals are named by parameter position, position 3 giving x03;
						// parameters are read from aParams in declaration order.
						string parmName = "x" + info.Position.ToString("00");
						bool isEventParam = HasObjectReturn(info.ParameterType);

						string typeName = ToDelphi(info.ParameterType);
						if (isEventParam)
							typeName = "TEventParam<" + typeName + ">";

						method.Vars.Add(parmName, typeName);

						if (isEventParam)
							method *= "    " + parmName + " := TEventParam<" + ToDelphi(info.ParameterType, false, true) + ">.Create(aParams);";
						else
							method.ReadParamFromStream("    ", "aParams", parmName, info.ParameterType);

						call.Params.Add(parmName);
					}

					method *= "    " + call.Top().ToString();
					method *= "  finally";

					foreach (string refName in refs)
					{
						method *= "    " + refName + ".Free;";
					}

					method *= "  end";
					method.WriteImplementation(mOut);
				}

				// The loop index over all events, not a position among kept ones, is the ID, so it
				// matches the case labels in CTFireEvent.
				for (int i = 0; i < Events.Count; i++)
				{
					EventGen eventGen = Events[i];
					if (eventGen.SkipReason != null)
						continue;

					mOut *= "procedure " + DelphiClassName + "." + eventGen.DelphiName + "Write(aValue: " + DelphiClassName + "_" + eventGen.DelphiDelegateName + ");";
					mOut *= "begin";
					// Registers the .NET event by name and ID with TRight before storing the
					// handler.
					mOut *= "  TRight.SetEvent(Self, '" + eventGen.Name + "', " + i + ");";
					mOut *= "  F" + eventGen.DelphiName + " := aValue;";
					mOut *= "end;";
					mOut *= "";
				}
			}
			else
				mOut *= "";

			// Properties
			foreach (CTPropInfo prop in Props.NonSkipped())
			{
				PropertyInfo info = prop.PropInfo;

				// GetGetMethod(true) also returns non-public accessors, so IsPublic decides;
				// CanRead guarantees a get method exists.
				MethodInfo getMethod = info.GetGetMethod(true);
				if (info.CanRead && getMethod.IsPublic)
				{
					// The accessor name uses prop.Name, possibly suffixed like Item1, while TRight
					// receives info.Name, the unsuffixed .NET name.
					GenGetValue(mOut, "GetPropValue", prop.Name, info.Name, getMethod.GetParameters(), info.PropertyType, getMethod.IsStatic);
				}

				MethodInfo setMethod = info.GetSetMethod(true);
				if (info.CanWrite && setMethod != null && setMethod.IsPublic)
				{
					ParameterInfo[] paramInfos = setMethod.GetParameters();
					// The setter's last parameter is the value; its name and type give the Write
					// parameter and the box type.
					GenSetValue(mOut, "SetPropValue", prop.Name, info.Name, paramInfos, paramInfos.Last().Name, paramInfos.Last().ParameterType, setMethod.IsStatic);
				}
			}

			foreach (FieldInfo info in Variables)
			{
				// Fields have no index parameters, hence null, and the setter value is named
				// "Value".
				GenGetValue(mOut, "GetFieldValue", info.Name, info.Name, null, info.FieldType, info.IsStatic);
				GenSetValue(mOut, "SetFieldValue", info.Name, info.Name, null, "Value", info.FieldType, info.IsStatic);
			}

			foreach (Ctor ctor in Ctors)
			{
				// Ctor and Method objects write their bodies to the writer given at construction.
				ctor.WriteImplementation();
			}

			foreach (Method method in Methods)
			{
				method.WriteImplementation();
			}
		}

		/// <summary>
		/// One property with its possibly suffixed name and the reason it is skipped, null when it
		/// is kept.
		/// </summary>
		public class CTPropInfo
		{
			public string Name;
			public PropertyInfo PropInfo;
			public string SkipReason;
		}
		
		/// <summary>
		/// A SortedDictionary keyed by unique name, so enumeration is in name order and Add throws
		/// ArgumentException on a repeated name, which LoadProps avoids with suffixes; NonSkipped
		/// returns only entries without a skip reason.
		/// </summary>
		public class CTPropInfos
		{
			protected SortedDictionary<string, CTPropInfo> mItems = new SortedDictionary<string, CTPropInfo>();
			public CTPropInfo Add(string aName, PropertyInfo aPropInfo, string aSkipReason)
			{
				CTPropInfo item = new CTPropInfo();
				item.Name = aName;
				item.PropInfo = aPropInfo;
				item.SkipReason = aSkipReason;
				mItems.Add(aName, item);
				return item;
			}
			public bool Contains(string aName)
			{
				return mItems.ContainsKey(aName);
			}
			public CTPropInfo[] All()
			{
				return mItems.Values.ToArray();
			}
			public CTPropInfo[] NonSkipped()
			{
				return mItems.Values.Where(q => q.SkipReason == null).ToArray();
			}
		}
	}
}
