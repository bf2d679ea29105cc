using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using fenvoZo.Core;
using fenvoZo.Core.Helper;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fenvoZo.Tests
{
    /// <summary>
    /// What every test starts with: log4net configured before Log's first use (Mono has no
    /// Windows console), stubs/bin first on PATH, and the stand-in server reached through http_proxy and https_proxy.
    /// </summary>
    public static class TestEnv
    {
        public static readonly MemoryAppender Logs = new MemoryAppender();
        public static readonly string StubsLog = Path.GetTempFileName();
        public static readonly FileServer.FileServer Server;
        public static readonly string ServerUrl;

        static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "fenvoZoTests");

        static TestEnv()
        {
            // Runs once per process and clears folders left by earlier runs.
            if (Directory.Exists(TempRoot)) Directory.Delete(TempRoot, true);
            // Must come before Log's first use.
            BasicConfigurator.Configure(Logs);
            var root = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location));
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "bin"))) root = root.Parent;
            // ':' is the Unix PATH separator. Putting the stubs first makes them win over any real
            // msiexec or explorer.exe.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The stubs append their command lines to this file.
            Environment.SetEnvironmentVariable("STUBS_LOG", StubsLog);

            // Port 0 lets the OS choose; the probe is released so the server can bind it.
            var port = FreePort();
            Server = new FileServer.FileServer(port, TempFolder("server"));
            Server.Start();
            ServerUrl = $"http://127.0.0.1:{port}";
            // Sends every http and https request to the local server, whatever host the configured
            // URLs name.
            Environment.SetEnvironmentVariable("http_proxy", ServerUrl);
            Environment.SetEnvironmentVariable("https_proxy", ServerUrl);
        }

        /// <summary>
        /// Empty on purpose: calling it makes the static constructor run first.
        /// </summary>
        public static void Init() { }

        /// <summary>A server that answers every request with the given status and body; the code reaches it with NotUseProxy.</summary>
        public static string Answering(int status, string body)
        {
            var url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The loop never ends, so the listener lives as long as the process.
            Task.Run(async () =>
            {
                while (true)
                {
                    var response = (await listener.GetContextAsync()).Response;
                    response.StatusCode = status;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                }
            });
            return url;
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string TempFolder(string name)
        {
            // The Guid keeps folders apart even when a name is reused.
            var folder = Path.Combine(TempRoot, name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Publishes a version to the stand-in server as a release is published: a flat folder of the given files,
        /// its VersionPList.json, the v2 plist, UploadVersion. A name ending in .zip gets a zip holding one file of that content.
        /// </summary>
        public static async Task<string> Publish(string version, params string[] names)
        {
            var folder = TempFolder("publish");
            foreach (var name in names)
            {
                var content = name + " of " + version;
                // InstallerTests reads inside.txt back after unzipping.
                if (name.EndsWith(".zip"))
                {
                    var inside = TempFolder("zip");
                    File.WriteAllText(Path.Combine(inside, "inside.txt"), content);
                    ZipHelper.FastZip(inside, Path.Combine(folder, name));
                }
                else File.WriteAllText(Path.Combine(folder, name), content);
            }
            var plist = Path.Combine(folder, "VersionPList.json");
            // Keys are bare file names, since the published folder is flat.
            File.WriteAllText(plist, UpdateManager.GetlistMD5Json(names.ToDictionary(x => x, x => FileUtil.GetFileMD5(Path.Combine(folder, x)))));
            UploadManager.CreateV2ListFromeOld(plist, version);
            await UploadManager.UploadVersion(ServerUrl, "", Path.Combine(folder, "VersionPListV2.json"));
            return folder;
        }

        /// <summary>Lines the msiexec and explorer.exe stand-ins wrote since the last call, waiting for those started and not awaited.</summary>
        public static string[] TakeStubCalls(int expected = 0)
        {
            // Waits up to 100 × 50 ms = 5 s for at least expected lines. The default 0 does not
            // wait.
            for (var i = 0; i < 100 && File.ReadAllLines(StubsLog).Length < expected; i++) System.Threading.Thread.Sleep(50);
            var lines = File.ReadAllLines(StubsLog);
            // Empties the log, so each call returns only lines written since the previous call.
            File.WriteAllText(StubsLog, "");
            return lines;
        }
    }
}
