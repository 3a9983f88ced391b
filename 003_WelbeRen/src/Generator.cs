/*
 * Generates output from a configuration by loading the configured assemblies and resolving each
 * configured type name by reflection across the current AppDomain. The resolved types are grouped
 * by their defining assembly, and one AsmGenerator is built per assembly. All generators fill a
 * shared list of referenced classes, the configured types are taken out of it, and each generator
 * then writes its output using that list. Progress goes out through the OnMessage event.
 * ResolveTypes appends to the instance lists without clearing them, so a second Generate call
 * would add the same types again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WelbeRen
{
    public class Generator
    {
        /////////////////////////
        // Events
        /////////////////////////
        public class GeneratorEventArgs : EventArgs
        {
            private string mMessage;
            public GeneratorEventArgs(String aMessage)
            {
                mMessage = aMessage;
            }
            public string Message { get { return mMessage; } }
        } // class

        public event EventHandler<GeneratorEventArgs> OnMessage;

        //////////////////////
        // The attributes
        //////////////////////
        protected ConfigurationFile mConfig;
        protected string mOutputPath;
        protected List<Assembly> mUsedAsms = new List<Assembly>();
        protected List<string> mUsedAsmNames = new List<string>();
        protected List<System.Type> mTypes = new List<System.Type>();

        public Generator(ConfigurationFile aConfig, string aOutputPath)
        {
            mConfig = aConfig;
            mOutputPath = aOutputPath;
        }
        //////////////////////
        // Type finding
        //////////////////////
        private Type FindType(string aTypeName)
        {
            // Searches the loaded assemblies in enumeration order and returns the first match, or
            // null if none has the name, so LoadAssemblies must run before this to make the
            // configured assemblies visible.
            Type xResult = null;

            foreach (var xAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Passing false for throwOnError and true for ignoreCase means a miss yields null
                // and the name matches regardless of case.
                xResult = xAssembly.GetType(aTypeName, false, true);

                if (xResult != null) break;
            }

            return xResult;
        }

        //////////////////////
        // Assembly Loading
        //////////////////////
        public static Assembly LoadAssemblyRef(ConfigurationFile.AsmRef aAsm)
        {
            // With the GAC flag set, FullName is used as an assembly display name; otherwise it is
            // loaded as a file path.
            if (aAsm.GAC)
               return Assembly.Load(aAsm.FullName);
            else
               return Assembly.LoadFrom(aAsm.FullName);
        }

        private void LoadAssemblies()
        {
            foreach (var xAsm in mConfig.Assemblies)
            {
                // The returned assembly is not kept, because loading alone makes it appear in
                // AppDomain.GetAssemblies for FindType.
                LoadAssemblyRef(xAsm);
            } // for

            
        }

        protected void ResolveTypes()
        {
            Type xType;

            foreach(string typeName in mConfig.TypeNames)
            {
                xType = FindType(typeName);

                if (xType == null)
                {
                    // A single unresolved name stops generation before any output is written.
                    throw new Exception("Type not found: " + typeName);
                }

                if (!TypeGenerator.SkipType(xType))
                    mTypes.Add(xType);
            }

            // Always add this type!
            mTypes.Add(typeof(byte[]));

            // Collects the distinct assemblies in first-seen order and keeps mUsedAsmNames
            // index-aligned with mUsedAsms, so types from A, B and A plus byte[] give A, B and the
            // core library.
            foreach (Type xType1 in mTypes)
            {
                if (!mUsedAsms.Contains(xType1.Assembly))
                {
                    mUsedAsms.Add(xType1.Assembly);
                    mUsedAsmNames.Add(xType1.Assembly.GetName().Name);
                }
            }
        }

        protected void DoMessage(String aMsg)
        {
            // Copying the delegate to a local means a handler removed after the null check cannot
            // cause a null invocation.
            EventHandler<GeneratorEventArgs> eOnMessage = OnMessage;

            if (eOnMessage != null)
                eOnMessage(this, new GeneratorEventArgs(aMsg));
        }

        public void Generate()
        {
            List<AsmGenerator> xAsmGenerators = new List<AsmGenerator>();
            // First, load the assemblies
            LoadAssemblies();

            // Then, locate the configured types
            ResolveTypes();

            // Next, generate the output for each assembly
            foreach(var xAsm in mUsedAsms)
            {
                // Each generator receives the complete type list and every assembly name, not only
                // those of its own assembly.
                xAsmGenerators.Add(new AsmGenerator(xAsm, mTypes, mUsedAsmNames, mOutputPath));
            }

            // Now we need to locate all referenced classes
            {
                List<Type> xTypes = new List<Type>();
                
                foreach (var xAsmGen in xAsmGenerators)
                {
                    xAsmGen.GetReferencedClasses(xTypes);
                }

                // Remove the interface types
                foreach(var xType in mTypes)
                {
                    // Remove deletes only the first matching entry for each configured type.
                    xTypes.Remove(xType);
                }

                foreach (var xAsmGen in xAsmGenerators)
                {
                    DoMessage("Generating: " + xAsmGen.UnitName);
                    // Finally, write out the code!
                    xAsmGen.Generate(xTypes);
                }
            }
        }
    }
}
