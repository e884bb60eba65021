// Stand-in for the CS-Script library's script runner: runs a compiled script's methods in the
// caller's domain or in a new named AppDomain, and finds and unloads the domain an object lives in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;

namespace CSScriptLibrary
{
    public class AsmHelper : IDisposable
    {
        internal static readonly List<AsmHelper> RemoteHelpers = new List<AsmHelper>();

        internal ScriptRunner runner;

        public AppDomain ScriptExecutionDomain { get; private set; }

        public string[] ProbingDirs
        {
            get { return runner.ProbingDirs; }
            set { runner.ProbingDirs = value; }
        }

        public AsmHelper(Assembly assembly)
        {
            ScriptExecutionDomain = AppDomain.CurrentDomain;
            runner = new ScriptRunner { Assembly = assembly };
        }

        // The new domain is based where this library (and CSSCOM.dll beside it) lies.
        public AsmHelper(string assemblyFile, string domainName, bool deleteOnExit)
        {
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(AsmHelper).Assembly.Location) };
            ScriptExecutionDomain = AppDomain.CreateDomain(domainName, null, setup);
            runner = (ScriptRunner)ScriptExecutionDomain.CreateInstanceAndUnwrap(typeof(ScriptRunner).Assembly.FullName, typeof(ScriptRunner).FullName);
            runner.Load(Path.GetFullPath(assemblyFile));
            RemoteHelpers.Add(this);
        }

        // "*.Name" calls the static method Name of any type; "Type.Name" that of the given type.
        public object Invoke(string methodName, params object[] args)
        {
            return runner.Invoke(methodName, args);
        }

        public void Dispose()
        {
            RemoteHelpers.Remove(this);
        }
    }

    class ScriptRunner : MarshalByRefObject
    {
        public Assembly Assembly { get; set; }
        public string[] ProbingDirs { get; set; }

        public ScriptRunner()
        {
            ProbingDirs = new string[0];
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string file = new AssemblyName(e.Name).Name + ".dll";
                string path = ProbingDirs.Select(dir => Path.Combine(dir, file)).FirstOrDefault(File.Exists);
                return path == null ? null : Assembly.LoadFrom(path);
            };
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Load(string assemblyFile)
        {
            Assembly = Assembly.LoadFrom(assemblyFile);
        }

        public object Invoke(string methodName, object[] args)
        {
            int dot = methodName.LastIndexOf('.');
            string typeName = dot < 0 ? "*" : methodName.Substring(0, dot);
            string name = methodName.Substring(dot + 1);
            MethodInfo method = Assembly.GetTypes()
                .Where(t => typeName == "*" || t.FullName == typeName || t.Name == typeName)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null)
                throw new MissingMethodException("Method " + methodName + " with " + args.Length + " parameter(s) cannot be found.");
            return method.Invoke(null, args);
        }

        public bool Owns(string objectUri)
        {
            return RemotingServices.GetServerTypeForUri(objectUri) != null;
        }
    }

    public static class EvaluatorRemoting
    {
        public static AppDomain GetOwnerDomain(object obj)
        {
            AsmHelper helper = obj as AsmHelper;
            if (helper != null)
                return helper.ScriptExecutionDomain;
            if (!RemotingServices.IsTransparentProxy(obj))
                return AppDomain.CurrentDomain;
            string uri = RemotingServices.GetObjectUri((MarshalByRefObject)obj);
            helper = AsmHelper.RemoteHelpers.FirstOrDefault(h => h.runner.Owns(uri));
            return helper == null ? null : helper.ScriptExecutionDomain;
        }

        public static void UnloadOwnerDomain(object obj)
        {
            AppDomain domain = GetOwnerDomain(obj);
            AsmHelper.RemoteHelpers.RemoveAll(h => h.ScriptExecutionDomain == domain);
            AppDomain.Unload(domain);
        }
    }
}
