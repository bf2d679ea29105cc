// Uses fenvoZoV2.Core as the updater does:
//   publish <folder> <version> [server]   publish a flat folder as a version (server: default the setting AutoUpdateUrl)
//   update <installFolder>                 check for a newer version, download it and install it into installFolder
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using fenvoZo.Core;
using fenvoZo.Core.Model;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace UpdaterExample
{
    public static class Program
    {
        /// <summary>
        /// Dispatches on the first argument: publish needs at least three arguments, update needs
        /// exactly two, and any other input only prints the usage line.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // log4net is configured before Log's first use: Log then skips its Windows console appender
            BasicConfigurator.Configure(new ConsoleAppender { Layout = new PatternLayout("%date [%-5level] %message%newline"), Threshold = Level.Info });
            if (args.Length >= 3 && args[0] == "publish")
            {
                // Without a fourth argument the server falls back to the loaded config's
                // AutoUpdateUrl, so "publish out 1.2.0" uses that setting.
                await Publish(args[1], args[2], args.Length > 3 ? args[3] : iBotCommonConfig.Load().AutoUpdateUrl);
            }
            else if (args.Length == 2 && args[0] == "update")
            {
                await Update(args[1]);
            }
            else
            {
                Console.WriteLine("usage: UpdaterExample.exe publish <folder> <version> [server] | update <installFolder>");
            }
        }

        static async Task Publish(string folder, string version, string server)
        {
            var plist = Path.Combine(folder, "VersionPList.json");
            // Only top-level files are listed, and names starting with VersionPList are skipped so
            // the list never hashes itself or a list left by an earlier run.
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).Where(x => !x.StartsWith("VersionPList"));
            File.WriteAllText(plist, UpdateManager.GetlistMD5Json(files.ToDictionary(x => x, x => FileUtil.GetFileMD5(Path.Combine(folder, x)))));
            // The upload reads VersionPListV2.json from the same folder, so this must run after
            // the file-to-MD5 list above has been written.
            UploadManager.CreateV2ListFromeOld(plist, version);
            await UploadManager.UploadVersion(server, "", Path.Combine(folder, "VersionPListV2.json"));
            Console.WriteLine($"published {version} from {folder} to {server}");
        }

        static async Task Update(string installFolder)
        {
            var newVersion = await UpdateManager.HasNewVersion();
            // On failure Data may be null, which is printed as "none".
            if (!newVersion.Success)
            {
                Console.WriteLine($"no newer version than {UpdateManager.GetMainAppVersion()} (newest: {newVersion.Data ?? "none"})");
                return;
            }
            var config = iBotCommonConfig.Load();
            var list = await UpdateClient.CheckUpdateListAsync(config.GetAutoUpdateUrl(), config.BTA1);
            // Each targetVersion is passed through Version so a value such as "01.2" compares as
            // "1.2"; First throws when no record matches.
            var record = list.Data.records.First(x => new Version(x.targetVersion).ToString() == newVersion.Data);
            // The leading \r keeps progress on one console line, and F0 rounds it, so 42.6 prints
            // as "43%".
            await UpdateManager.UpdateVersionTo(installFolder, newVersion.Data, record.correspondenceJson, new CancellationTokenSource(),
                p => Console.Write($"\rdownloading {p:F0}%"), Console.WriteLine, () => Console.WriteLine($"\rdownloaded {newVersion.Data}"));
            // The copy source is the download folder for the new version, so the download above
            // must finish first.
            var info = new UpdateInfoModel
            {
                CopyFromPath = iBotPath.GetDownLoadFolder(newVersion.Data),
                CopyToPath = installFolder,
                AppName = Path.Combine(installFolder, "iBot.Studio.exe"),
            };
            await UpdateManager.CopyAndReStartApp(info, () => Console.WriteLine($"installed {newVersion.Data} into {installFolder}"));
        }
    }
}
