/*
 * Lets the installer run with dependencies embedded in its own executable. At startup it hooks
 * AssemblyResolve, and when the runtime cannot find one of the listed assemblies, the handler
 * loads it from a manifest resource instead.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Windows;

namespace fenvoZo.Installer
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only loads that fail after this registration reach the handler below.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var fileNames = new string[] { "fenvoZoV2.Core", "ICSharpCode.SharpZipLib", "Newtonsoft.Json", "RestSharp", "log4net" , "System.Runtime.InteropServices.RuntimeInformation" };

            var assName = new AssemblyName(args.Name).Name;

            // Matching is by prefix, so any name starting with an entry is looked up. For example,
            // Newtonsoft.Json maps to the resource fenvoZo.Installer.Dll.Newtonsoft.Json.dll.
            if (fileNames.Any(x => assName.StartsWith(x)))
            {
                var resourceName = "fenvoZo.Installer.Dll." + assName + ".dll";

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)//未嵌入的程序集（如卫星资源程序集）交给运行时
                    {
                        return null;
                    }
                    var assemblyData = new Byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            }
            else
            {
                return null;
            }

        }

    }
}
