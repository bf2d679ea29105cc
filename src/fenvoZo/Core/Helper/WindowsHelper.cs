/*
 * Kills a fixed set of processes by name before an upgrade and relaunches, elevated, the
 * executables of those that were the micro service. BootStop_App records each killed micro-service
 * path in a static list. BootStrap launches every path in that list and then clears it, so
 * BootStrap only has work after BootStop_App has run. Both run their loops on the thread pool and
 * return the Task.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace fenvoZo.Core.Helper
{
    public static class WindowsHelper
    {
        //升级前需要关闭的程序
        private static readonly string[] iBotApps = new string[] { "iBot.Studio", "iBot.Runtime", "iBot.Micro.Service" };
        /// <summary>
        /// The one name in iBotApps whose executable paths are remembered for relaunch.
        /// </summary>
        private const string MicroService = "iBot.Micro.Service";
        //被关闭的服务，升级后重新启动
        private static readonly List<string> stoppedServices = new List<string>();

        public static Process LaunchApp(string file, string args, bool asAdmin)
        {
            // The "runas" verb only takes effect with shell execute, so UseShellExecute must stay
            // true for asAdmin to elevate.
            var startInfo = new ProcessStartInfo(file, args) { UseShellExecute = true };
            if (asAdmin)
            {
                startInfo.Verb = "runas";
            }
            // With shell execute Process.Start can return null, which is why BootStrap disposes
            // the result with ?.
            return Process.Start(startInfo);
        }

        public static Task BootStop_App()
        {
            return Task.Run(() =>
            {
                foreach (var name in iBotApps)
                {
                    foreach (var process in Process.GetProcessesByName(name))
                    {
                        Log.Debug($"关闭程序 {name} {process.Id}", nameof(BootStop_App));
                        if (name == MicroService)
                        {
                            // The path is read before Kill, because the main module of an exited
                            // process can no longer be queried.
                            stoppedServices.Add(process.MainModule.FileName);
                        }
                        process.Kill();
                        // Waiting for each exit means the task completes only once every matched
                        // process is gone.
                        process.WaitForExit();
                    }
                }
            });
        }

        public static Task BootStrap()
        {
            return Task.Run(() =>
            {
                foreach (var file in stoppedServices)
                {
                    Log.Debug($"启动服务 {file}", nameof(BootStrap));
                    LaunchApp(file, "", true)?.Dispose();
                }
                // Clearing stops a second BootStrap call from launching the same services again.
                stoppedServices.Clear();
            });
        }
    }
}
