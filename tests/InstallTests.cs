/*
 * Exercises UpdateManager's install steps and SystemInfoHelper's uninstall lookup against real
 * temp folders, the registry and the command lines that TestEnv.TakeStubCalls collects. Each test
 * builds its own folders through TestEnv.TempFolder, runs one or two calls, and then checks the
 * files left behind and the exact commands started, in order. Tests run one at a time because
 * TestEnv disables xUnit parallelization, so the shared command log and registry keys are never
 * touched by two tests at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using fenvoZo.Core;
using fenvoZo.Core.Helper;
using fenvoZo.Core.Model;
using fenvoZoV2.Core;
using Microsoft.Win32;
using Xunit;

namespace fenvoZo.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Registry path under HKLM where the uninstall test creates product keys; the trailing
        /// backslash lets a product code be appended directly.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        public InstallTests()
        {
            // Init is empty, so calling it only forces TestEnv's static constructor (PATH, proxy,
            // logging) to run first; TakeStubCalls with no count then empties the command log so
            // lines left by an earlier test cannot match this test's assertions.
            TestEnv.Init();
            TestEnv.TakeStubCalls();
        }

        [Fact]
        public async Task CopyAndReStartApp_InstallsTheDownloadedPackagesAndRestarts()
        {
            // The download folder holds a plain package, the msi and a zip, because
            // CopyAndReStartApp treats each kind differently: the exe lands in Packages, the zip
            // is unzipped into a folder named after it, and the msi is run.
            var from = TestEnv.TempFolder("download");
            File.WriteAllText(Path.Combine(from, "iBot.Micro.Service.exe"), "service");
            File.WriteAllText(Path.Combine(from, "iBotStudioThinInstaller.msi"), "msi");
            var capture = TestEnv.TempFolder("capture");
            File.WriteAllText(Path.Combine(capture, "Capture2Text.exe"), "capture");
            ZipHelper.FastZip(capture, Path.Combine(from, "Capture2Text.zip"));
            // The install folder sits inside a company folder so the msi command can be checked
            // for the parent folder, not the install folder, as COMPANYFOLDER.
            var company = TestEnv.TempFolder("Calnovia");
            var install = Path.Combine(company, "iBotCE");
            Directory.CreateDirectory(Path.Combine(install, "Packages"));
            var info = new UpdateInfoModel { CopyFromPath = from, CopyToPath = install, AppName = Path.Combine(install, "iBot.Studio.exe") };
            var complete = false;

            await UpdateManager.CopyAndReStartApp(info, () => complete = true);

            Assert.True(complete);
            Assert.Equal("service", File.ReadAllText(Path.Combine(install, "Packages", "iBot.Micro.Service.exe")));
            Assert.Equal("capture", File.ReadAllText(Path.Combine(install, "Capture2Text", "Capture2Text.exe")));
            // Order matters: the msi install line must come before explorer.exe starts the app,
            // and TakeStubCalls(2) polls up to 100 times at 50 ms, about 5 seconds, for both
            // lines; the msi path is from joined with "/".
            Assert.Equal(new[]
            {
                $"msiexec /i {from}/iBotStudioThinInstaller.msi COMPANYFOLDER={company} /quiet",
                $"explorer.exe {info.AppName}",
            }, TestEnv.TakeStubCalls(2));
        }

        [Fact]
        public async Task CopyAndReStartApp_WithoutAnInstaller_FailsAndStartsNothing()
        {
            // Nothing is written to the download folder, so there is no msi; the call must throw
            // before the completion callback runs and before any command starts.
            var install = Path.Combine(TestEnv.TempFolder("Calnovia"), "iBotCE");
            var info = new UpdateInfoModel { CopyFromPath = TestEnv.TempFolder("download"), CopyToPath = install, AppName = Path.Combine(install, "iBot.Studio.exe") };
            var complete = false;

            await Assert.ThrowsAsync<FileNotFoundException>(() => UpdateManager.CopyAndReStartApp(info, () => complete = true));

            Assert.False(complete);
            Assert.Empty(TestEnv.TakeStubCalls());
        }

        [Fact]
        public void CopySelf_ThenRunUpdateAsAdmin_StartsTheCopiedUpdator()
        {
            // The updater exe is copied from explorer.exe in the first PATH entry, which is the
            // stubs/bin folder TestEnv prepends with ":", so starting the copy writes a line into
            // the command log.
            var app = TestEnv.TempFolder("app");
            // a program that records how it was started stands for the updater
            File.Copy(Path.Combine(Environment.GetEnvironmentVariable("PATH").Split(':')[0], "explorer.exe"), Path.Combine(app, "fenvoZo.Updator.exe"));
            File.WriteAllText(Path.Combine(app, "fenvoZoV2.Core.dll"), "core");
            var updator = UpdateManager.UpdatorFolder();
            // The updator folder is removed first so the checks below see only what CopySelf put
            // there.
            if (Directory.Exists(updator)) Directory.Delete(updator, true);

            UpdateManager.CopySelf(app);
            UpdateManager.RunUpdateAsAdmin("1.2.3.4");

            // After CopySelf and RunUpdateAsAdmin, the dll is in the updator folder, no file keeps
            // the name fenvoZo.Updator.exe, and the one recorded start is fenvoZoCopy.exe with the
            // version as its argument.
            Assert.Equal("core", File.ReadAllText(Path.Combine(updator, "fenvoZoV2.Core.dll")));
            Assert.False(File.Exists(Path.Combine(updator, "fenvoZo.Updator.exe")));
            Assert.Equal(new[] { "fenvoZoCopy.exe 1.2.3.4" }, TestEnv.TakeStubCalls(1));
            // The test process runs neither from the updator folder nor as the updater process, so
            // both checks are false.
            Assert.False(UpdateManager.IsUpdatorFolder());
            Assert.False(UpdateManager.IsUpdatorProcessExist());
        }

        [Fact]
        public void StartInfo_IsSavedReadAndRemoved()
        {
            iBotCommonConfig.Load();
            var info = new UpdateInfoModel { CopyFromPath = "from", CopyToPath = "to", AppName = "app" };

            UpdateManager.SaveUpdateInfo(info);
            var saved = UpdateManager.GetsStartInfo();
            // Save, read and remove must run in this order; after RemoveStartInfo a second read
            // reports failure instead of the old data.
            UpdateManager.RemoveStartInfo();

            Assert.True(saved.Success);
            // Comparing the JSON forms checks every field at once without needing equality on
            // UpdateInfoModel.
            Assert.Equal(info.ToJson(), saved.Data.ToJson());
            Assert.False(UpdateManager.GetsStartInfo().Success);
        }

        [Fact]
        public void CheckAndUnInstallOldVersion_UninstallsEachInstalledStudioQuietly()
        {
            // Fresh GUIDs in the braced upper-case form of MSI product codes keep these keys apart
            // from real entries and from earlier runs.
            var studio = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            var other = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            var noUninstaller = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            // Three entries: the product name followed by a version with an uninstall string,
            // another name with an uninstall string, and the bare product name with no
            // UninstallString; only the first is expected to count.
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + studio))
            {
                key.SetValue("DisplayName", SystemInfoHelper.IBOTProduct + " 9.9");
                key.SetValue("UninstallString", "MsiExec.exe /X" + studio);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + other))
            {
                key.SetValue("DisplayName", "Other Studio");
                key.SetValue("UninstallString", "MsiExec.exe /X" + other);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + noUninstaller))
                key.SetValue("DisplayName", SystemInfoHelper.IBOTProduct);
            try
            {
                // GetProductUnInstallInfo returns the raw UninstallString values, here only the
                // one from the studio key.
                Assert.Equal(new[] { "MsiExec.exe /X" + studio }, SystemInfoHelper.GetProductUnInstallInfo(SystemInfoHelper.IBOTProduct));

                SystemInfoHelper.CheckAndUnInstallOldVersion();

                // The "MsiExec.exe /X{code}" string becomes a quiet lower-case msiexec /x call on
                // the same product code.
                Assert.Equal(new[] { $"msiexec /x {studio} /quiet" }, TestEnv.TakeStubCalls());
            }
            finally
            {
                // The finally removes all three keys even when an assertion fails; passing false
                // keeps DeleteSubKeyTree from throwing on a key that is already gone.
                foreach (var code in new[] { studio, other, noUninstaller })
                    Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + code, false);
            }
        }
    }
}
