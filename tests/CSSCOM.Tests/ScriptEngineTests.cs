/*
 * Exercises the CSCOMClass script engine end to end. It compiles C# text, script files and
 * prebuilt assemblies either into the test runner's own AppDomain or into named domains, then
 * calls entry points, and the FriendlyName the script returns shows which domain answered. Domain
 * handling is checked as one sequence on a single instance, because the last-compiled domain, the
 * work domain and the domain key carry over between calls, so each assertion depends on the state
 * left by the one before. HostRecorder stands in for a host and logs every callback, so the order
 * of progress and resolver calls can be asserted. Tests that change process-wide state (search
 * dirs, current directory, console, system interface, debug) put it back in finally blocks.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using CSCOMServer;
using CSScriptLibrary;
using Microsoft.CSharp;
using Xunit;

namespace CSSCOM.Tests
{
    // What a host hands in: its interface (answers STGet and the resolvers) and its progress window.
    public class HostRecorder : MarshalByRefObject, IstSysInterface, IStCompileProgress
    {
        /// <summary>
        /// Every callback appends a tag here in call order; tests compare the whole list or index
        /// into it, so logging one more call shifts those expectations.
        /// </summary>
        public List<string> Calls = new List<string>();
        /// <summary>
        /// Returned as they are by the two resolvers; with both left null, compiles still succeed
        /// and only the recorded calls show.
        /// </summary>
        public object AssemblyAnswer, SourceAnswer;
        /// <summary>
        /// When null, STGet answers "got " plus the text, which the shared-domain test expects back
        /// as "got x".
        /// </summary>
        public IstSysInterface Inner;
        public object STGet(string aText) { Calls.Add(aText); return Inner == null ? "got " + aText : Inner.STGet(aText); }
        public object STPut(string aText) { return null; }
        /// <summary>
        /// Logs the parameters joined by '|'; the expected order is the requested name, the search
        /// directory, then the path found there.
        /// </summary>
        public object STScriptAssemblyResolver(object[] aParams) { Calls.Add("asm:" + string.Join("|", aParams)); return AssemblyAnswer; }
        public object STScriptSourceResolver(object[] aParams) { Calls.Add("src:" + string.Join("|", aParams)); return SourceAnswer; }
        public void Show() { Calls.Add("Show"); }
        public void Hide() { Calls.Add("Hide"); }
        public void SetHeader(string aHeader, string aText) { Calls.Add("SetHeader"); }
        /// <summary>
        /// Progress text is logged word for word, unlike the other calls, so the engine's
        /// searched-file message appears in Calls exactly as sent.
        /// </summary>
        public void SetProgressText(string aProgresText) { Calls.Add(aProgresText); }
        /// <summary>
        /// Logs only the detail part, which the error test compares with the full GetErrors text.
        /// </summary>
        public void SetError(string aShort, string aDetail) { Calls.Add("SetError:" + aDetail); }
    }

    public class ScriptEngineTests
    {
        /// <summary>
        /// Main returns the running domain's FriendlyName plus the args joined with '+', so the
        /// result shows where and with what it ran; Run counts its args; Make returns a
        /// MemoryStream, a MarshalByRefObject, so a caller in another domain gets a proxy.
        /// </summary>
        const string Script = @"using System;
public class Script
{
    public static string Main(string[] args) { return AppDomain.CurrentDomain.FriendlyName + "":"" + string.Join(""+"", args); }
    public static string Run(string[] args) { return ""Run:"" + args.Length; }
    public static object Make(string[] args) { return new System.IO.MemoryStream(); }
}";
        /// <summary>
        /// The test runner's domain name; a result that starts with it shows the script ran
        /// in-process and not in a separate domain.
        /// </summary>
        static readonly string Host = AppDomain.CurrentDomain.FriendlyName;
        /// <summary>
        /// Folder of the component's assembly; scripts that reference CSSCOM.dll need it on the
        /// search path.
        /// </summary>
        static readonly string OutDir = Path.GetDirectoryName(typeof(CSCOMClass).Assembly.Location);

        static string NewDir()
        {
            // A fresh GUID-named folder under the temp path, so runs never share files; the
            // folders are left in place.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "csscom-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void CompilesAndRunsEntryPointsInHostDomain()
        {
            var com = new CSCOMClass();
            // GetErrors is passed as the message so that compiler output is shown if the compile
            // fails.
            Assert.True(com.LoadScript(Script), com.GetErrors());
            Assert.False(com.isDomainCompilation());
            // The object array becomes Main's args: "a","b" gives Host + ":a+b".
            Assert.Equal(Host + ":a+b", com.ExecuteEntryPointFull(new object[] { "a", "b" }));
            // Here the string is split on spaces into args, and "*.Main" selects Main in any type.
            Assert.Equal(Host + ":c+d", com.ExecuteEntryPoint("c d", "*.Main"));
            // The last element names the method and the earlier ones are its args, so Run sees two
            // args.
            Assert.Equal("Run:2", com.ExecuteEntryPointCustom(new object[] { "x", "y", "Script.Run" }));
        }

        [Fact]
        public void NamedDomainRunsIsReusedSwitchedAndUnloaded()
        {
            var com = new CSCOMClass();
            // The third argument names the domain, so results carry "Named" instead of the host's
            // name.
            Assert.True(com.DoCompileScript(Script, false, "Named"), com.GetErrors());
            Assert.True(com.isDomainCompilation());
            // Key of the domain just used; compiling again under the same name must give back the
            // same key.
            string key = com.GetLastDomainKey();
            Assert.Equal("Named:a+b", com.ExecuteEntryPoint("a b", "*.Main"));
            Assert.Equal("Named:c", com.ExecuteEntryPointFull(new object[] { "c" }));

            Assert.True(com.DoCompileScript(Script, false, "Named"));
            Assert.Equal(key, com.GetLastDomainKey());
            // LoadScript moves work back to the host domain, so only SetWorkDomain sends the next
            // call to "Named" again.
            Assert.True(com.LoadScript(Script));
            Assert.True(com.SetWorkDomain("Named"));
            Assert.Equal("Named:w", com.ExecuteEntryPoint("w"));
            Assert.True(com.LoadScript(Script));
            // An unknown key returns false; the known key then selects the named domain again.
            Assert.False(com.SetWorkDomainByKey("nope"));
            Assert.True(com.SetWorkDomainByKey(key));
            Assert.Equal("Named:k", com.ExecuteEntryPoint("k"));

            // The first unload by key returns false and the domain still answers; the second
            // succeeds, and a third finds nothing left.
            Assert.False(com.UnloadDomainByKey(key));
            Assert.Equal("Named:k", com.ExecuteEntryPoint("k"));
            Assert.True(com.UnloadDomainByKey(key));
            Assert.False(com.UnloadDomainByKey(key));
            // With the work domain gone, both entry-point calls return null and put the "Nie
            // wczytano programu" message in the global errors.
            Assert.Null(com.ExecuteEntryPoint("k"));
            Assert.Contains("Nie wczytano programu", com.GetGlobalErrors());
            Assert.Null(com.ExecuteEntryPointFull(new object[] { "k" }));
            Assert.Contains("Nie wczytano programu", com.GetGlobalErrors());
            // The name is dropped as well, so it can no longer be selected.
            Assert.False(com.SetWorkDomain("Named"));

            Assert.True(com.DoCompileScript(Script, false, "NamedTemp"));
            // A name other than the one just compiled fails; only the matching name unloads.
            Assert.False(com.UnloadTempDomain("other"));
            Assert.True(com.UnloadTempDomain("NamedTemp"));

            // Away from the component's folder, and a second script into the same domain name.
            string cwd = Environment.CurrentDirectory;
            // Compiling with the current directory set to an empty folder shows the engine does
            // not rely on running from the component's folder.
            Environment.CurrentDirectory = NewDir();
            try
            {
                Assert.True(com.DoCompileScript(Script, false, "NamedSecond"), com.GetGlobalErrors());
                // Second script into the same domain name with ':' replaced by '=', so the output
                // shows the newer assembly ran, not the first.
                Assert.True(com.DoCompileScript(Script.Replace("\":\"", "\"=\""), false, "NamedSecond"));
                Assert.Equal("NamedSecond=x", com.ExecuteEntryPoint("x"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            // Both calls must return true for the same name; && would skip the second call if the
            // first returned false.
            Assert.True(com.UnloadTempDomain("NamedSecond") && com.UnloadTempDomain("NamedSecond"));
        }

        [Fact]
        public void UnloadObjectAndEvaluatorDomains()
        {
            var com = new CSCOMClass();
            Assert.True(com.DoCompileScript(Script, false, "ObjectDomain"));
            // Make builds the stream inside the script's domain, so the host receives a
            // transparent proxy to it.
            object made = com.ExecuteEntryPointCustom(new object[] { "x", "*.Make" });
            Assert.True(System.Runtime.Remoting.RemotingServices.IsTransparentProxy(made));
            // Unloading the proxy's domain makes later access throw AppDomainUnloadedException and
            // also clears the work domain, so ExecuteEntryPoint returns null and the name can't be
            // selected.
            Assert.True(com.UnloadObjectDomain(made));
            Assert.Throws<AppDomainUnloadedException>(() => ((Stream)made).Length);
            Assert.Null(com.ExecuteEntryPoint("x"));
            Assert.False(com.SetWorkDomain("ObjectDomain"));
            // Null, or a local object that is no proxy, identifies no domain and returns false.
            Assert.False(com.UnloadObjectDomain(null));
            Assert.False(com.UnloadObjectDomain(new object()));
            // No evaluator domain was created here, so there is none to unload.
            Assert.False(com.UnloadEvaluatorDomain());
        }
        [Fact]
        public void LoadsScriptFilesAndBuiltAssemblies()
        {
            string file = Path.Combine(NewDir(), "script.cs");
            File.WriteAllText(file, Script);
            var com = new CSCOMClass();
            Assert.True(com.LoadScriptFile(file));
            Assert.Equal(Host + ":f", com.ExecuteEntryPointFull(new object[] { "f" }));
            // The same file compiled into a named domain; the assembly path built here is reused
            // below.
            Assert.True(com.LoadScriptFile(file, "FileDomain"));
            Assert.Equal("FileDomain:g", com.ExecuteEntryPoint("g"));
            string dll = com.GetPathToAssembly();

            // Loading the built DLL directly runs it in the host domain; LoadMainAssemblyDomain
            // runs it in a named one.
            Assert.True(com.LoadMainAssembly(dll));
            Assert.Equal(Host + ":h", com.ExecuteEntryPointFull(new object[] { "h" }));
            Assert.True(com.LoadMainAssemblyDomain(dll, "DllDomain"));
            Assert.Equal("DllDomain:i", com.ExecuteEntryPoint("i"));
            // A missing file returns false and leaves a non-empty global error.
            Assert.False(com.LoadMainAssembly(Path.Combine(NewDir(), "missing.dll")));
            Assert.NotEqual("", com.GetGlobalErrors());
            Assert.False(com.LoadMainAssemblyDomain(Path.Combine(NewDir(), "missing.dll"), "DllDomain"));
            // After the failed domain load no program is runnable, so the call returns null.
            Assert.Null(com.ExecuteEntryPoint("j"));
            Assert.True(com.UnloadTempDomain("FileDomain") && com.UnloadTempDomain("DllDomain"));
        }

        [Fact]
        public void LibraryCompilesUseEarlierLibraries()
        {
            var com = new CSCOMClass();
            // SecondLib compiles only because FirstLib from the earlier call is referenced; an
            // unresolved name makes BadLib fail.
            Assert.True(com.CompileLibrary("public class FirstLib { public static int Two() { return 2; } }"));
            Assert.True(com.CompileLibrary("public class SecondLib { public static int Four() { return FirstLib.Two() * 2; } }"), com.GetErrors());
            Assert.False(com.CompileLibrary("public class BadLib { int X() { return NoSuch.Thing; } }"));
        }

        [Fact]
        public void ReportsResultsErrorsWarningsAndProgress()
        {
            var com = new CSCOMClass();
            var host = new HostRecorder();
            // The recorder becomes the progress window; finally removes it so other tests start
            // without it.
            com.SetSystemProgress(host);
            try
            {
                // The //css_ref line makes the engine search for System.Data, giving exactly one
                // progress text between Show and Hide.
                Assert.True(com.LoadScript("//css_ref System.Data\n" + Script));
                Assert.False(com.HasErrors());
                Assert.False(com.HasWarnings());
                Assert.True(File.Exists(com.GetPathToAssembly()));
                Assert.Equal(CSScript.GetScriptTempDir(), com.GetTargetDir());
                // The temp-file list begins with the target directory, which equals CS-Script's
                // script temp dir.
                Assert.StartsWith(com.GetTargetDir(), com.GetTempFiles());
                Assert.Equal(new[] { "SetHeader", "Show", "Szukam pliku: System.Data", "Hide" }, host.Calls);

                host.Calls.Clear();
                // The bad assignment sits on the script's third line, so the error reads
                // "(3,column): error CS0029".
                Assert.False(com.LoadScript("public class Bad {\n  void M() {\n    int x = \"s\"; }\n}"));
                Assert.True(com.HasErrors());
                string errors = com.GetErrors();
                Assert.Matches(@"\.cs\(3,\d+\): error CS0029: ", errors);
                // Reading the errors twice gives the same text, so reading does not clear them.
                Assert.Equal(errors, com.GetErrors());
                Assert.Contains("CS0029", com.GetGlobalErrors());
                // After SetHeader and Show, the error is the third call and Hide the fourth.
                Assert.Equal("SetError:" + errors, host.Calls[2]);
                Assert.Equal("Hide", host.Calls[3]);
                // After a failed compile there is nothing to run and the call returns null.
                Assert.Null(com.ExecuteEntryPoint(""));

                // An unused local yields only a warning, so the compile still succeeds.
                Assert.True(com.LoadScript("public class Warn { static void M() { int unused; } }"));
                Assert.True(com.HasWarnings());
                Assert.False(com.HasErrors());
            }
            finally
            {
                com.SetSystemProgress(null);
            }
        }

        /// <summary>
        /// Builds a DLL with the platform CodeDom compiler, outside the engine, so a script can
        /// find it only through the search path.
        /// </summary>
        static void CompileDll(string source, string dll)
        {
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new string[0], dll), source);
            Assert.False(results.Errors.HasErrors);
        }

        [Fact]
        public void SearchPathsAndHostResolvers()
        {
            var com = new CSCOMClass();
            // Search dirs are shared by all instances and are restored in finally.
            string saved = com.GetSearchDirs();
            string dir = NewDir(), other = NewDir();
            var host = new HostRecorder();
            try
            {
                CompileDll("public class RefLib { public static string Value() { return \"lib\"; } }", Path.Combine(dir, "RefLib.dll"));
                File.WriteAllText(Path.Combine(dir, "IncText.cs"), "public class IncText { public const string Text = \"inc\"; }");
                File.WriteAllText(Path.Combine(other, "Alt.cs"), "public class IncText { public const string Text = \"alt\"; }");
                // With the list emptied, adding dir returns ";" plus dir, and adding it again
                // returns the same, so duplicates are not appended.
                com.SetSearchDirs("");
                Assert.Equal(";" + dir, com.AddToGlobalPath(dir));
                Assert.Equal(";" + dir, com.AddToGlobalPath(dir));
                Assert.Equal(";" + dir, com.GetSearchDirs());
                // Both directives resolve only through dir: RefLib.dll for //css_ref and
                // IncText.cs for //css_inc.
                string script = "//css_ref RefLib.dll\n//css_inc IncText.cs\npublic class S { public static string Main(string[] a) { return RefLib.Value() + IncText.Text; } }";
                Assert.True(com.LoadScript(script), com.GetErrors());
                Assert.Equal("libinc", com.ExecuteEntryPointFull(new object[] { "" }));

                com.SetSystemInterface(host);
                Assert.True(com.LoadScript(script));
                // With a host interface set, each lookup calls its resolver with the name, the
                // directory and the path found there.
                Assert.Equal(new[] { "asm:RefLib.dll|" + dir + "|" + Path.Combine(dir, "RefLib.dll"), "src:IncText.cs|" + dir + "|" + Path.Combine(dir, "IncText.cs") }, host.Calls);
                // Returning another path swaps the included source, so Text becomes "alt".
                host.SourceAnswer = Path.Combine(other, "Alt.cs");
                Assert.True(com.LoadScript(script));
                Assert.Equal("libalt", com.ExecuteEntryPointFull(new object[] { "" }));
                // A returned assembly path that does not exist makes the compile fail with that
                // file name in the errors.
                host.AssemblyAnswer = Path.Combine(other, "None.dll");
                Assert.False(com.LoadScript(script));
                Assert.Contains("None.dll", com.GetErrors());
            }
            finally
            {
                com.SetSystemInterface(null);
                com.SetSearchDirs(saved);
            }
        }

        [Fact]
        public void SystemObjectsAndInterfacesReachScriptDomains()
        {
            var com = new CSCOMClass();
            var host = new HostRecorder();
            com.SetSystemInterface(host);
            try
            {
                // Lets the script's //css_ref find CSSCOM.dll.
                com.AddToGlobalPath(OutDir);
                // System objects are reachable from the script's domain: the script reads
                // hostValue set here and stores scriptDomain, which the host reads back.
                Assert.True(CSCOMClass.SetSystemObject("hostValue", "host value"));
                Assert.Equal("host value", CSCOMClass.GetSystemObject("hostValue"));
                Assert.True(com.DoCompileScript(@"//css_ref CSSCOM.dll
using System;
using CSCOMServer;
public class S
{
    public static string Main(string[] a)
    {
        CSCOMClass.SetSystemObject(""scriptDomain"", AppDomain.CurrentDomain.FriendlyName);
        bool prepared = CSCOMClass.PrepareCSSCOMInterface();
        return CSCOMClass.GetSystemObject(""hostValue"") + ""|"" + prepared + ""|"" + CSCOMClass.StSysInterface.STGet(""x"");
    }
}", false, "Shared"), com.GetErrors());
                // PrepareCSSCOMInterface returns true inside the script domain, and StSysInterface
                // then passes STGet to the recorder, which answers "got x".
                Assert.Equal("host value|True|got x", com.ExecuteEntryPoint("a"));
                Assert.Equal("Shared", CSCOMClass.GetSystemObject("scriptDomain"));
                Assert.True(com.UnloadTempDomain("Shared"));
            }
            finally
            {
                com.SetSystemInterface(null);
            }
        }

        [Fact]
        public void DebugScriptTextVersionAndDump()
        {
            var com = new CSCOMClass();
            Assert.IsType<CSScript>(com.GetCSScriptObject());
            // Debug is switched on for this compile and off again in finally.
            Assert.False(com.SetDebug(true));
            try
            {
                Assert.True(com.LoadScript(Script));
                Assert.Equal(Script, com.CurrrentScript);
                string dll = com.GetPathToAssembly();
                // A debug build leaves symbols either as a .mdb beside the DLL or as a .pdb in its
                // place, so either is accepted.
                Assert.True(File.Exists(dll + ".mdb") || File.Exists(Path.ChangeExtension(dll, ".pdb")));
            }
            finally
            {
                Assert.True(com.SetDebug(false));
            }
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            // In the runner's domain the version comes from the entry assembly's file.
            Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(entry.Location).FileVersion, CSCOMClass.CurrentProgramVersion());
            // A script's domain has no entry assembly: the process's program file is read.
            com.AddToGlobalPath(OutDir);
            Assert.True(com.DoCompileScript("//css_ref CSSCOM.dll\npublic class V { public static string Main(string[] a) { return \"v\" + CSCOMServer.CSCOMClass.CurrentProgramVersion(); } }", false, "Version"), com.GetErrors());
            Assert.Equal("v" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName).FileVersion, com.ExecuteEntryPoint("a"));
            Assert.True(com.UnloadTempDomain("Version"));

            var output = new StringWriter();
            TextWriter saved = Console.Out;
            // Console output is captured and put back in finally, because dump and print write
            // there.
            Console.SetOut(output);
            try
            {
                var item = new Item { Name = "dumped", Count = 4 };
                // dump and print return the same instance, so calls can chain; dump writes each
                // member as "Name: value".
                Assert.Same(item, item.dump());
                Assert.Same(item, item.print("extra"));
            }
            finally
            {
                Console.SetOut(saved);
            }
            Assert.Contains("Name: dumped", output.ToString());
            Assert.Contains("Count: 4", output.ToString());
            Assert.Contains("extra", output.ToString());
        }
    }
}
