using CSCOMServer;
using Xunit;

namespace CSSCOM.Tests
{
    public class ScriptEngineTests
    {
        const string Script = @"using System;
public class Script
{
    public static string Main(string[] args) { return AppDomain.CurrentDomain.FriendlyName + "":"" + string.Join(""+"", args); }
    public static string Run(string[] args) { return ""Run:"" + args.Length; }
}";

        [Fact]
        public void E1_CompilesAndRunsEntryPointsInHostDomain()
        {
            var com = new CSCOMClass();
            Assert.True(com.LoadScript(Script), com.GetErrors());
            string host = System.AppDomain.CurrentDomain.FriendlyName;
            Assert.Equal(host + ":a+b", com.ExecuteEntryPointFull(new object[] { "a", "b" }));
            Assert.Equal(host + ":c+d", com.ExecuteEntryPoint("c d", "*.Main"));
            Assert.Equal("Run:2", com.ExecuteEntryPointCustom(new object[] { "x", "y", "Script.Run" }));
        }
    }
}
