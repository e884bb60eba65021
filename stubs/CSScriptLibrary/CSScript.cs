// Stand-in for the CS-Script library, which no package registry here serves. It holds only the
// members that CSSCOM calls and compiles for real with the CodeDom C# compiler
// (Microsoft.CSharp.CSharpCodeProvider; under Mono that is mcs).
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.CSharp;

namespace csscript
{
    public delegate string[] ResolveAssemblyHandler(string file, string[] searchDirs);

    public delegate string[] ResolveSourceFileAlgorithm(string file, string[] searchDirs, bool throwOnError);
}

namespace CSScriptLibrary
{
    public enum EvaluatorEngine { CodeDom }

    public class CompilingInfo
    {
        public CompilerResults Result;
    }

    public interface IEvaluator
    {
        bool DebugBuild { get; set; }
        IEvaluator ReferenceAssembly(Assembly assembly);
        Assembly CompileCode(string scriptText);
    }

    public class CSScript
    {
        public static class EvaluatorConfig
        {
            public static EvaluatorEngine Engine = EvaluatorEngine.CodeDom;
        }

        public static class GlobalSettings
        {
            // Folders, separated by ';', where //css_ref and //css_inc files are looked for.
            public static string SearchDirs = "";
            public static bool ReportDetailedErrorInfo;
            public static bool InMemoryAssembly;
        }

        public static bool ShareHostRefAssemblies;
        public static bool CacheEnabled;
        public static csscript.ResolveSourceFileAlgorithm ResolveSourceAlgorithm = FindSourceFiles;
        public static csscript.ResolveAssemblyHandler ResolveAssemblyAlgorithm = FindAssemblies;
        public static readonly IEvaluator Evaluator = new CodeDomEvaluator();
        public static CompilingInfo LastCompilingResult;
        public static Dictionary<string, CompilingInfo> CompilingHistory = new Dictionary<string, CompilingInfo>();

        static readonly Regex Directive = new Regex(@"^\s*//css_(ref|inc)\s+([^;\r\n]+)", RegexOptions.Multiline);

        public static string GetScriptTempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CSSCRIPT")).FullName;
        }

        public static Assembly LoadCode(string scriptText, string tempFileExtension, bool debugBuild)
        {
            return Assembly.LoadFrom(CompileCode(scriptText, tempFileExtension, debugBuild));
        }

        public static string CompileCode(string scriptText, string tempFileExtension, bool debugBuild)
        {
            return Compile(WriteScript(scriptText, tempFileExtension), null, debugBuild, SearchDirList(), new string[0]);
        }

        public static string CompileFile(string scriptFile, string assemblyFile, bool debugBuild)
        {
            scriptFile = Path.GetFullPath(scriptFile);
            List<string> dirs = SearchDirList();
            dirs.Insert(0, Path.GetDirectoryName(scriptFile));
            return Compile(scriptFile, assemblyFile, debugBuild, dirs, new string[0]);
        }

        internal static string WriteScript(string scriptText, string extension)
        {
            string file = TempName(extension ?? ".cs");
            File.WriteAllText(file, scriptText);
            return file;
        }

        internal static List<string> SearchDirList()
        {
            return GlobalSettings.SearchDirs.Split(';').Where(dir => dir.Trim() != "").ToList();
        }

        static string TempName(string extension)
        {
            return Path.Combine(GetScriptTempDir(), "s" + Guid.NewGuid().ToString("N") + extension);
        }

        // The script and the files it includes are scanned for //css_ref and //css_inc lines; each
        // name goes through the (replaceable) resolve algorithm, whose answer is compiled in.
        internal static string Compile(string scriptFile, string assemblyFile, bool debugBuild, List<string> searchDirs, IEnumerable<string> references)
        {
            string[] dirs = searchDirs.ToArray();
            List<string> sources = new List<string> { scriptFile };
            List<string> refs = new List<string> { "System.dll", "System.Core.dll" };
            refs.AddRange(references);
            for (int i = 0; i < sources.Count; i++)
            {
                foreach (Match m in Directive.Matches(File.ReadAllText(sources[i])))
                {
                    string name = m.Groups[2].Value.Trim();
                    if (m.Groups[1].Value == "ref")
                        refs.AddRange(ResolveAssemblyAlgorithm(name, dirs));
                    else
                        sources.AddRange(ResolveSourceAlgorithm(name, dirs, true).Except(sources));
                }
            }

            CompilerParameters options = new CompilerParameters(refs.Distinct().ToArray(), assemblyFile ?? TempName(".dll"), debugBuild);
            if (scriptFile.StartsWith(GetScriptTempDir()))
                options.TempFiles.AddFile(scriptFile, true);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(options, sources.ToArray());
            LastCompilingResult = new CompilingInfo { Result = results };
            CompilingHistory[scriptFile] = LastCompilingResult;

            if (results.Errors.HasErrors)
            {
                Exception e = new Exception(string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                e.Data["Errors"] = results.Errors;
                throw e;
            }
            return results.PathToAssembly;
        }

        // Stock lookup: the first search folder holding the file; a name found nowhere is left to
        // the compiler, which knows the framework's assemblies.
        static string[] FindAssemblies(string file, string[] searchDirs)
        {
            string name = Regex.IsMatch(file, @"\.(dll|exe)$", RegexOptions.IgnoreCase) ? file : file + ".dll";
            string[] found = FindFiles(name, searchDirs);
            return found.Length > 0 ? found : new[] { name };
        }

        static string[] FindSourceFiles(string file, string[] searchDirs, bool throwOnError)
        {
            string[] found = FindFiles(file, searchDirs);
            if (found.Length == 0 && throwOnError)
                throw new FileNotFoundException("Could not find file \"" + file + "\"", file);
            return found;
        }

        static string[] FindFiles(string file, string[] searchDirs)
        {
            return searchDirs.Select(dir => Path.Combine(dir, file)).Where(File.Exists).Take(1).ToArray();
        }
    }

    class CodeDomEvaluator : IEvaluator
    {
        readonly List<string> references = new List<string>();

        public bool DebugBuild { get; set; }

        public IEvaluator ReferenceAssembly(Assembly assembly)
        {
            references.Add(assembly.Location);
            return this;
        }

        public Assembly CompileCode(string scriptText)
        {
            string file = CSScript.WriteScript(scriptText, null);
            return Assembly.LoadFrom(CSScript.Compile(file, null, DebugBuild, CSScript.SearchDirList(), references));
        }
    }

    public static class dbg
    {
        // Prints each object and its public properties and fields.
        public static void print(object @object, params object[] args)
        {
            foreach (object item in new[] { @object }.Concat(args))
            {
                Console.WriteLine(item ?? "null");
                if (item == null)
                    continue;
                foreach (PropertyInfo p in item.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                    Console.WriteLine("  " + p.Name + ": " + p.GetValue(item, null));
                foreach (FieldInfo f in item.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    Console.WriteLine("  " + f.Name + ": " + f.GetValue(item));
            }
        }
    }
}
