/*
 * Builds a proxy assembly from a text template when needed and forwards calls to it through
 * reflection. The static constructor runs once, before the class is first used. It decides whether
 * the proxy DLL beside this assembly must be rebuilt, fills the template's placeholders and
 * compiles it with the C# code provider. It then loads the DLL and caches one proxy instance and
 * four MethodInfo objects in static fields. Each public instance method invokes the matching
 * cached method on that single shared proxy object with no arguments.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class MeioFioDNIT
    {
        /// <summary>
        /// Shared by every instance of this class; it and the MethodInfo fields below stay null if
        /// loading in InitializeMethods fails.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static MeioFioDNIT()
        {
            // The DLL is kept next to this assembly, while the template is looked up next to the
            // host executable, so the two folders can differ.
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(assemblyFolder, "fec7735bc0dd4b33b2be4a7652f47056_Proxy.dll");
            string applicationFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string templatePath = Path.Combine(applicationFolder, "ProxyDllTemplate.tpl");

            bool needsCompile = false;
            if (!File.Exists(proxyDllPath))
            {
                needsCompile = true;
            }
            else
            {
                // With a built DLL but no template there is nothing to rebuild from, so the
                // existing DLL is loaded as it is.
                if (!File.Exists(templatePath))
                {
                    InitializeMethods(proxyDllPath);
                    return;
                }

                DateTime proxyWriteTime = File.GetLastWriteTime(proxyDllPath);
                DateTime templateWriteTime = File.GetLastWriteTime(templatePath);
                // A DLL written before the template's last edit is out of date, so the comparison
                // is true and a rebuild follows.
                if (proxyWriteTime < templateWriteTime)
                {
                    needsCompile = true;
                }
            }

            if (needsCompile)
            {
                //Fill the template with this subassembly's names and version
                string template = File.ReadAllText(templatePath);
                string sourceCode = template.Replace("%SubassemblyClassName_Proxy%", "MeioFioDNIT");
                sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "fec7735bc0dd4b33b2be4a7652f47056");
                sourceCode = sourceCode.Replace("%Version_Proxy%", "13.5.131.0");

                string[] references = new string[]
                {
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };

                // Removing the old DLL first means that a failed compile leaves no stale proxy
                // behind to be loaded on a later run.
                if (File.Exists(proxyDllPath))
                {
                    File.Delete(proxyDllPath);
                }

                CompileCodes(sourceCode, references, proxyDllPath);
            }

            InitializeMethods(proxyDllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any failure while loading the assembly, resolving the type or creating the instance
            // is swallowed here.
            try
            {
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
                // The true argument makes a missing type throw and land in the catch, whereas
                // GetMethod returns null for a missing method name.
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MeioFioDNIT", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and GenerateExecutable false makes
            // the output a DLL at outputDLLPath.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                // Only errors abort the build, so warnings alone still count as a successful
                // compile.
                if (results.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////
        //Main Draw routine

        public void Draw()
        {
            // No arguments are passed, so the proxy's Draw must take none, and any exception it
            // throws arrives wrapped in a TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////
        //Logical routines
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Holds no state of its own, and creating the first instance runs the static constructor
        /// above if it has not already run.
        /// </summary>
        public MeioFioDNIT()
        {
        }
    }
}
