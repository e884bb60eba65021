using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AppServer;
using Selronix.RestCom;
using Xunit;

namespace CSSCOM.Tests
{
    // The application server stand-in on a free localhost port, serving its own data folder.
    public sealed class AppServerFixture : IDisposable
    {
        public const string Login = "user", Password = "secret";
        public static readonly string DataDir = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "data");
        public readonly int Port = FreePort();
        readonly Server server;

        public AppServerFixture()
        {
            server = Start(Port);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static Server Start(int port)
        {
            var server = new Server(port, DataDir, Login, Password);
            server.Start();
            return server;
        }

        public StRestConfig Config(string password = Password, int port = 0)
        {
            return new StRestConfig { login = Login, password = password, host = "localhost", port = (port == 0 ? Port : port).ToString() };
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class RestComTests : IClassFixture<AppServerFixture>, IDisposable
    {
        readonly AppServerFixture fx;
        readonly IstRestComPrestiz rest = StRestComBase.GetRestCom();

        public RestComTests(AppServerFixture fx)
        {
            this.fx = fx;
            Assert.True(rest.Connect(fx.Config()));
        }

        public void Dispose()
        {
            ((StRestComBase)rest).Disconnect();
        }

        [Fact]
        public void ConnectGivesSessionAndDisconnectEndsIt()
        {
            Assert.Same(rest, StRestComBase.GetRestCom());
            string session = StRestComBase.GetWebCl().ResponseHeaders["Pragma"];
            Assert.StartsWith("dssession=", session);
            Assert.True(rest.CheckConnection(false));
            ((StRestComBase)rest).Disconnect();
            Assert.False(rest.CheckConnection(false));

            var web = new WebClient();
            web.Headers["Pragma"] = session;
            var e = Assert.Throws<WebException>(() => web.DownloadString("http://localhost:" + fx.Port + "/datasnap/rest/TstBaseMethods/Ping/"));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
        }

        static void Connects(bool expected, IstRestConfig cfg)
        {
            var client = new StRestComBase();
            Assert.Equal(expected, client.Connect(cfg));
            client.Disconnect();
        }

        [Fact]
        public void PasswordFromSettingsEnvironmentOrHash()
        {
            Connects(false, fx.Config("wrong"));
            Environment.SetEnvironmentVariable("login", AppServerFixture.Login);
            Environment.SetEnvironmentVariable("pass", AppServerFixture.Password);
            try
            {
                Connects(true, fx.Config("wrong"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("login", null);
                Environment.SetEnvironmentVariable("pass", null);
            }
            var cfg = fx.Config(null);
            cfg.hashedpassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(AppServerFixture.Password), null, DataProtectionScope.CurrentUser));
            Connects(true, cfg);
        }

        [Fact]
        public void SettingsFileIsLoadedSavedAndWrittenBlankWhenMissing()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            new StRestComBase().SaveCfg(file, fx.Config());
            var loaded = (IstRestConfig)new StRestComBase().LoadCfg(file);
            Assert.Equal(fx.Port.ToString(), loaded.port);
            Assert.Equal(AppServerFixture.Password, loaded.password);

            string programCfg = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location) + ".json";
            File.Delete(programCfg);
            try
            {
                Assert.False(new StRestComBase().Connect());
                Assert.True(File.Exists(programCfg));
                Assert.Null(((IstRestConfig)new StRestComBase().LoadCfg()).login);
                new StRestComBase().SaveCfg("", fx.Config());
                var client = new StRestComBase();
                Assert.True(client.Connect());
                client.Disconnect();
            }
            finally
            {
                File.Delete(programCfg);
            }
        }

        string Stored(string name)
        {
            return rest.GetResultFromJSON(rest.GetCall("TstDotNetRESTMethods/STGet/", "{\"Name\":\"" + name + "\"}"), "StringValue");
        }

        [Fact]
        public void CallsAndErrorFrames()
        {
            Assert.Equal("{\"result\":[true]}", rest.FastCall("TstBaseMethods/Ping/"));
            Assert.Equal("{\"result\":[true]}", rest.PostCall("TstDotNetRESTMethods/STPut/", "{\"r2\":\"posted\"}"));
            Assert.Equal("posted", Stored("r2"));
            rest.PostCall("TstDotNetRESTMethods/STPut/", "text", new Item { Name = "n", Count = 2 });
            Assert.Equal("[\"text\",{\"Count\":2,\"Name\":\"n\"}]", Stored("_parameters"));
            rest.GetCall("TstDotNetRESTMethods/STPut/", new Item { Name = "m" }, 5);
            Assert.Equal("[{\"Count\":0,\"Name\":\"m\"},5]", Stored("_parameters"));
            rest.PostCall("TstDotNetRESTMethods/STPut/", "text", null);
            Assert.Equal("[\"text\",null]", Stored("_parameters"));

            byte[] bin;
            string text = rest.GetCallBin("TstDotNetRESTMethods/STGet/", "{\"Name\":\"r2\"}", out bin);
            Assert.Equal(text, Encoding.UTF8.GetString(bin));
            var stream = (MemoryStream)rest.GetStreamCall("TstDotNetRESTMethods/STGetStream/", "{\"File\":\"update/update.dat\"}");
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppServerFixture.DataDir, "update/update.dat")), stream.ToArray());

            string error = rest.FastCall("TstNo/Such/");
            Assert.Equal("{\"error\":\"Unknown method: TstNo/Such\"}", rest.GetResultFromJSON(error, "Error"));
            Assert.Equal(rest.GetResultFromJSON(error, "Error"), rest.LastError());
            Assert.Contains("Unknown method", rest.GetResultFromJSON(rest.PostCall("TstNo/Such/", "{}"), "Error"));
            Assert.Contains("Unknown method", rest.GetResultFromJSON(rest.GetCall("TstNo/Such/", "{}"), "Error"));
            rest.FastCall("TstBaseMethods/Ping/");
            Assert.Equal("", rest.LastError());

            StRestComBase.SetTimeOut(TimeSpan.FromSeconds(5));
            Assert.Equal(TimeSpan.FromSeconds(100), StRestComBase.GetTimeOut());
            StRestComBase.SetTimeOut(TimeSpan.FromSeconds(30));
            Assert.Equal(TimeSpan.FromSeconds(30), StRestComBase.GetTimeOut());
            StRestComBase.SetTimeOut(TimeSpan.FromSeconds(100));
        }

        [Fact]
        public void StoredValuesFilesTablesAndStreams()
        {
            byte[] file = File.ReadAllBytes(Path.Combine(AppServerFixture.DataDir, "update/update.dat"));
            Assert.Null(rest.StRESTPut("{\"r3\":\"stored\"}"));
            Assert.Equal("stored", rest.StRESTGet("{\"Name\":\"r3\"}"));
            Assert.Equal(file, rest.StRESTGet("{\"File\":\"update/update.dat\"}"));

            var reader = Assert.IsAssignableFrom<IDataReader>(rest.StRESTGet("{\"Table\":1}"));
            bool found = false;
            while (reader.Read())
                found |= (string)reader["Name"] == "r3" && (string)reader["Value"] == "stored";
            Assert.True(found);
            var table = Assert.IsType<DataTable>(rest.StRESTGet("{\"Table\":1,\"DataTable\":true}"));
            Assert.Contains(table.Rows.Cast<DataRow>(), row => (string)row["Name"] == "r3");

            var stream = (MemoryStream)((StRestComBase)rest).StRESTGetStream("{\"File\":\"update/update.dat\"}");
            Assert.Equal(file, stream.ToArray());
        }

        [Fact]
        public void ProgramsFilesAndClientUpdates()
        {
            Assert.Equal("programs/Hello/Hello.cs", rest.GetDotNetProgram("Hello"));
            Assert.Equal("", rest.GetDotNetProgram("Nope"));
            Assert.Equal("", rest.GetDotNetProgram(""));

            string path = Path.Combine(AppServerFixture.DataDir, "programs/Hello/Hello.cs");
            StScriptFileInfo info = rest.GetDotNetFile("programs/Hello/Hello.cs");
            Assert.Equal("programs/Hello/Hello.cs", info.FileName);
            Assert.Equal("AE630598", info.CRC);
            Assert.Equal(File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss"), info.Date);
            Assert.Equal(File.ReadAllText(path), info.content);
            Assert.Null(rest.GetDotNetFile(""));

            Assert.True(rest.CheckDotNetProgram(new StScriptPrgInfo { StartFileName = "programs/Hello/Hello.cs" }, "PROGRAMS/hello/HELLO.CS"));
            Assert.False(rest.CheckDotNetProgram(new StScriptPrgInfo { StartFileName = "programs/Hello/Hello.cs" }, "Other.cs"));
            Assert.False(rest.CheckDotNetProgram(new StScriptPrgInfo { StartFileName = "programs/Hello/Other.cs" }, "programs/Hello/Other.cs"));

            Assert.Equal("1.1.0.0", rest.STCheckClientUpdate("1.0.5"));
            Assert.Equal("", rest.STCheckClientUpdate("1.1.0.0"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppServerFixture.DataDir, "update/update.dat")), ((MemoryStream)rest.STGetClientUpdate("")).ToArray());
        }

        [Fact]
        public void AliveTimerReportsLostServer()
        {
            int port = AppServerFixture.FreePort();
            Server server = AppServerFixture.Start(port);
            int saved = StRestComBase.AutoServerCheckTimeOut;
            StRestComBase.AutoServerCheckTimeOut = 200;
            try
            {
                var client = new StRestComBase();
                var lost = new ManualResetEventSlim();
                client.SetOnExtErrorAction(() => lost.Set());
                Assert.True(client.Connect(fx.Config(port: port)));
                Thread.Sleep(500);
                Assert.False(lost.IsSet);
                server.Dispose();
                Assert.True(lost.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal("Serwer został rozłączony !", client.LastError());

                // Without an error action the message is kept for LastError, and the process lives on.
                port = AppServerFixture.FreePort();
                server = AppServerFixture.Start(port);
                var quiet = new StRestComBase();
                Assert.True(quiet.Connect(fx.Config(port: port)));
                server.Dispose();
                Assert.True(SpinWait.SpinUntil(() => quiet.LastError() == "Serwer został rozłączony !", TimeSpan.FromSeconds(30)));
            }
            finally
            {
                StRestComBase.AutoServerCheckTimeOut = saved;
            }
        }

        class LogRecorder : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();
            public override void Write(string message) { lock (Text) Text.Append(message); }
            public override void WriteLine(string message) { lock (Text) Text.AppendLine(message); }
        }

        [Fact]
        public void SetLogLevelWritesCallsThroughTrace()
        {
            var log = new LogRecorder();
            Trace.Listeners.Add(log);
            try
            {
                rest.SetLogLevel(100);
                rest.FastCall("TstBaseMethods/Ping/");
                Assert.Contains("FastCall<->TstBaseMethods/Ping/", log.Text.ToString());
                Assert.Contains("Zwraca: {\"result\":[true]}", log.Text.ToString());
                log.Text.Clear();
                rest.SetLogLevel(0);
                rest.FastCall("TstBaseMethods/Ping/");
                Assert.Equal("", log.Text.ToString());
            }
            finally
            {
                rest.SetLogLevel(0);
                Trace.Listeners.Remove(log);
            }
        }
    }
}
