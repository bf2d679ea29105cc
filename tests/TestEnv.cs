using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fenvoZo.Tests
{
    /// <summary>
    /// What every test starts with: log4net configured before Log's first use (Mono has no
    /// Windows console), stubs/bin first on PATH, and the stand-in server reached through http_proxy.
    /// </summary>
    public static class TestEnv
    {
        public static readonly MemoryAppender Logs = new MemoryAppender();
        public static readonly string StubsLog = Path.GetTempFileName();
        public static readonly FileServer.FileServer Server;
        public static readonly string ServerUrl;

        static TestEnv()
        {
            BasicConfigurator.Configure(Logs);
            var root = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location));
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "bin"))) root = root.Parent;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STUBS_LOG", StubsLog);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new FileServer.FileServer(port, TempFolder("server"));
            Server.Start();
            ServerUrl = $"http://127.0.0.1:{port}";
            Environment.SetEnvironmentVariable("http_proxy", ServerUrl);
        }

        public static void Init() { }

        public static string TempFolder(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "fenvoZoTests", name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Lines the msiexec and explorer.exe stand-ins wrote since the last call, waiting for those started and not awaited.</summary>
        public static string[] TakeStubCalls(int expected = 0)
        {
            for (var i = 0; i < 100 && File.ReadAllLines(StubsLog).Length < expected; i++) System.Threading.Thread.Sleep(50);
            var lines = File.ReadAllLines(StubsLog);
            File.WriteAllText(StubsLog, "");
            return lines;
        }
    }
}
