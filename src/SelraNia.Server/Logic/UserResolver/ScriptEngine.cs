/*
 * Compiles a JScript file into an assembly when constructed, then serves calls into it. The script
 * text is wrapped in a class named after the file, compiled, and one instance of that class is
 * created. Invoke then calls the script's functions on that instance by name through reflection.
 * Subclasses pass the script path and an output path to the base constructor, and call Invoke from
 * their interface methods.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using SelraNia.Server.Utilities;
using System.Reflection;
using Microsoft.JScript;

using SelraNia.Common.Logging;

namespace SelraNia.Server.Logic.UserResolver
{
    public class ScriptEngine
    {
        private readonly object instance;
        private readonly Type type;

        public ScriptEngine(string scriptPath, string outputPath)
        {
            string script = TemplateReader.ReadFile(scriptPath);
            if (string.IsNullOrEmpty(script))
                throw new Exception("Script can't be empty.");

            // "ConfigTools\NameResolver.js" gives "NameResolver", which is both the generated
            // class name and the type looked up after compiling.
            string className = Path.GetFileNameWithoutExtension(scriptPath);

            script = CreateClass(script, className);
            CodeDomProvider provider = CodeDomProvider.CreateProvider("JScript");
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateInMemory = false;
            // The second assignment is the one that takes effect, so the assembly is generated in
            // memory.
            parameters.GenerateInMemory = true;
            parameters.IncludeDebugInformation = false;
            parameters.ReferencedAssemblies.Add("mscorlib.dll");
            parameters.ReferencedAssemblies.Add("System.dll");

            // Path.Combine returns the second path when it is rooted, so
            // "C:\windows\temp\NameResolver.js" becomes "C:\windows\temp\NameResolver.dll" and
            // HomePath is not used.
            string assemblyPath = Path.Combine(TemplateReader.HomePath, outputPath.Replace(".js", ".dll"));
            parameters.OutputAssembly = assemblyPath;

            CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { script });

            // Compile errors are only logged here; nothing is thrown at this point.
            foreach (CompilerError error in results.Errors)
            {
                Log.GetLog().Error("Error compiling custom resolver: " + error.ErrorNumber + " " + error.ErrorText);
            }//for each

            Assembly asm = results.CompiledAssembly;
            type = asm.GetType(className);
            instance = Activator.CreateInstance(type);
        }

        public string CreateClass(string script, string name)
        {
            // "{{" and "}}" write literal braces. Name "X" with script "function f(){}" gives
            // "class X", a newline, "{", newline, the script, newline, "}".
            return string.Format("class {0}{1}{{{1}{2}{1}}}", name, Environment.NewLine, script);
        }

        protected object Invoke(string function, params object[] args)
        {
            // Arguments are passed in order to the script function. Exceptions thrown inside the
            // script arrive wrapped in TargetInvocationException.
            return type.InvokeMember(function, BindingFlags.InvokeMethod, null, instance, args);            
        }
    }
}
