/*
 * Renames identifiers that clash with Object Pascal reserved words and common type names by adding
 * a suffix, so the generated Delphi code compiles. ToDelphi lowercases its input and looks it up
 * in a static list that is built once. The list's constructor sends every entry through a private
 * Add that lowercases it, so the match ignores case on both sides. The only shared state is that
 * list, filled when the class is first used and only read afterwards.
 */
using System.Collections.Generic;

namespace WelbeRen.Delphi
{
    /// <summary>
    /// Functionality for Delphi Keywords
    /// </summary>
    public static class Keyword
    {
        /// <summary>
        /// If the Delphi Keyword is used as a property or Variable
        /// this will append "NET" to the name so it can be compiled
        /// </summary>
        public static string ToDelphi(string aValue)
        {
            // Lowercasing the input matches the lowercased entries, so "Type", "TYPE" and "type"
            // all hit the stored "type". A null value throws here from ToLower. Contains is a
            // linear scan of the list, done on every call.
            if (mReservedWords.Contains(aValue.ToLower()))
            {
                // The suffix goes on the caller's original casing, not on the lowercased form:
                // "Type" becomes "TypeNET" and "Integer" becomes "IntegerNET".
                return aValue + "NET";
            }

            // Names that are not in the list come back unchanged, so "Customer" stays "Customer".
            return aValue;
        }

        /// <summary>
        /// List of Object Pascal keywords
        /// </summary>
        static ReservedList mReservedWords = new ReservedList();

        /// <summary>
        /// Holds a list
        /// </summary>
        public class ReservedList : List<string>
        {
            /// <summary>
            /// Entries are written in their Delphi spelling, some in mixed case such as "AnsiChar".
            /// Each call goes to the private Add below, so the stored list holds only lowercase
            /// strings. The order of entries has no effect on lookup, and a duplicate would only be
            /// stored twice.
            /// </summary>
            public ReservedList()
            {
                Add("object");
                Add("sealed");
                Add("create");
                Add("absolute");
                Add("abstract");
                Add("add");
                Add("and");
                // This entry is stored as "ansichar", so a property named "ansiChar" becomes
                // "ansiCharNET".
                Add("AnsiChar");
                Add("AnsiString");
                Add("Application");
                Add("array");
                Add("as");
                Add("asm");
                Add("assembler");
                Add("at");
                Add("automated");
                Add("begin");
                Add("Boolean");
                Add("Byte");
                Add("ByteBool");
                Add("Cardinal");
                Add("case");
                Add("cdecl");
                Add("Char");
                Add("class");
                Add("Comp");
                Add("const");
                Add("constructor");
                Add("contains");
                Add("Currency");
                Add("default");
                Add("deprecated");
                Add("destructor");
                Add("dispid");
                Add("dispinterface");
                Add("div");
                Add("do");
                Add("Double");
                Add("downto");
                Add("dynamic");
                Add("else");
                Add("end");
                Add("except");
                Add("Exception");
                Add("export");
                Add("exports");
                Add("Extended");
                Add("external");
                Add("false");
                Add("far");
                Add("file");
                Add("final");
                Add("finalization");
                Add("finally");
                Add("for");
                Add("forward");
                Add("function");
                Add("goto");
                Add("if");
                Add("implementation");
                Add("implements");
                Add("in");
                Add("index");
                Add("inherited");
                Add("initialization");
                Add("inline");
                Add("Int64");
                Add("Integer");
                Add("interface");
                Add("is");
                Add("label");
                Add("library");
                Add("LongInt");
                Add("local");
                Add("LongBool");
                Add("LongWord");
                Add("message");
                Add("mod");
                Add("near");
                Add("nil");
                Add("null");
                Add("nodefault");
                Add("not");
                Add("of");
                Add("on");
                Add("or");
                Add("out");
                Add("overload");
                Add("override");
                Add("package");
                Add("packed");
                Add("PAnsiChar");
                Add("pascal");
                Add("PByteArray");
                Add("PChar");
                Add("PCurrency");
                Add("PDouble");
                Add("PExtended");
                Add("PInteger");
                Add("platform");
                Add("POleVariant");
                Add("private");
                Add("procedure");
                Add("program");
                Add("property");
                Add("protected");
                Add("PSingle");
                Add("PShortString");
                Add("PString");
                Add("PTextBuff");
                Add("public");
                Add("PVariant");
                Add("PVarRec");
                Add("PWideChar");
                Add("PWideString");
                Add("PWordArray");
                Add("raise");
                Add("readonly");
                Add("Real");
                Add("Real48");
                Add("record");
                Add("register");
                Add("reintroduce");
                Add("repeat");
                Add("requires");
                Add("resident");
                Add("resourcestring");
                Add("safecall");
                Add("Self");
                Add("published");
                Add("set");
                Add("shl");
                Add("Single");
                Add("ShortInt");
                Add("ShortString");
                Add("shr");
                Add("SmallInt");
                Add("static");
                Add("stdcall");
                Add("stored");
                Add("strict");
                Add("string");
                Add("then");
                Add("threadvar");
                Add("to");
                Add("true");
                Add("try");
                Add("type");
                Add("uint64");
                Add("unit");
                Add("unsafe");
                Add("until");
                Add("uses");
                Add("var");
                Add("varargs");
                Add("Variant");
                Add("virtual");
                Add("while");
                Add("WideChar");
                Add("WideString");
                Add("with");
                Add("Word");
                Add("WordBool");
                Add("writeonly");
                Add("xor");
            }

            /// <summary>
            /// Inside this class, the unqualified Add calls in the constructor resolve to this
            /// method rather than to List&lt;string&gt;.Add, because members declared in the
            /// derived class are chosen first. Code outside the class still reaches the inherited
            /// public Add, which stores the value as given. Such entries must already be lowercase
            /// to ever match.
            /// </summary>
            void Add(string aValue)
            {
                // The base qualifier is required, because an unqualified Add here would call this
                // same method and recurse until the stack overflows. ToLower uses the current
                // culture, as it does in ToDelphi, so both sides are lowercased the same way.
                base.Add(aValue.ToLower());
            }
        }
    }
}
