/*
 * Drives MainViewModel step by step, choosing a mode, selecting components, picking a folder and
 * starting the install, against versions published with TestEnv.Publish. It then checks the final
 * step, message, progress, the files laid out in the install folder and the msiexec line recorded.
 * Each test deletes the server catalogue and resets ConfigAccess first, so only the version it
 * publishes is visible.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using fenvoZo.Core;
using fenvoZo.Installer;
using fenvoZo.Installer.ViewModel;
using Xunit;

namespace fenvoZo.Tests
{
    /// <summary>The installer's view model, as MainWindow drives it, against the stand-in server and msiexec.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// Components every mode selects and the user cannot deselect; Simple mode selects exactly
        /// these, in this order.
        /// </summary>
        static readonly string[] Fixed = { "NDP48-x86-x64-AllOS-ENU.exe", "MicrosoftEdgeWebView2RuntimeInstallerX64.exe", "java-1.8.0-openjdk-1.8.0.322-2.b06.dev.redhat.windows.x86_64.zip", "ChromeProtable.zip" };
        /// <summary>
        /// Components the user may add; Whole and Customer modes select them as well.
        /// </summary>
        static readonly string[] Optional = { "Capture2Text.zip", "JARPackage.zip", "X64OCR.zip", "PdfConverter.zip", "ocrwordcode.zip", "image_preprocess.zip", "airecord.zip" };

        public InstallerTests()
        {
            TestEnv.Init();
            File.Delete(TestEnv.Server.CataloguePath);
            ConfigAccess.Reset();
            TestEnv.TakeStubCalls();
        }

        /// <summary>
        /// Follows the window's order of mode, component selection, folder step, folder, install;
        /// InstallCommand does not wait for the work, so the loop polls every 50 ms for at most 200
        /// rounds, about 10 seconds, until the step is Complate or Error.
        /// </summary>
        static async Task Run(MainViewModel vm, InstallMode mode, string installFolder)
        {
            vm.InstallMode = mode;
            vm.SelectSubItemMethod();
            vm.SelectFolderCommand.Execute(null);
            Assert.Equal(StepEnum.SelectFolder, vm.InstallStep);
            vm.InstallFolder = installFolder;
            vm.InstallCommand.Execute(null);
            for (var i = 0; i < 200 && vm.InstallStep != StepEnum.Complate && vm.InstallStep != StepEnum.Error; i++) await Task.Delay(50);
        }

        [Fact]
        public void SelectSubItemMethod_AppliesTheInstallMode()
        {
            var vm = new MainViewModel();
            var grown = 0;
            // Counts ChangeWindowHeight: it fires once across the Whole and Customer steps and not
            // again when switching back to Simple.
            vm.ChangeWindowHeight += () => grown++;

            vm.InstallMode = InstallMode.Whole;
            vm.SelectSubItemMethod();
            Assert.All(vm.Components, x => Assert.True(x.IsSelected));
            vm.InstallMode = InstallMode.Customer;
            vm.SelectSubItemMethod();
            Assert.All(vm.Components, x => Assert.True(x.IsSelected));
            Assert.Equal(1, grown);
            vm.InstallMode = InstallMode.Simple;
            vm.SelectSubItemMethod();

            Assert.Equal(Fixed, vm.Components.Where(x => x.IsSelected).Select(x => x.FileName));
            Assert.All(vm.Components, x => Assert.Equal(!x.IsEnableChange, x.IsSelected));
            Assert.Equal(1, grown);
        }

        [Fact]
        public async Task WholeInstall_DownloadsUnzipsCopiesAndRunsTheMsi()
        {
            await TestEnv.Publish("3.0.0.1", Fixed.Concat(Optional).Concat(new[] { "iBotStudioThinInstaller.msi" }).ToArray());
            var company = TestEnv.TempFolder("Calnovia");
            var install = Path.Combine(company, "iBotCE");
            var vm = new MainViewModel();

            await Run(vm, InstallMode.Whole, install);

            Assert.Equal((StepEnum.Complate, "安装完成"), (vm.InstallStep, vm.Message));
            Assert.Equal(100, vm.Progress, 3);
            // These three zips are unzipped into folders named after them; every other component,
            // the remaining zips included, is copied unchanged into Packages.
            foreach (var folder in new[] { "ChromeProtable", "Capture2Text", "JARPackage" })
                Assert.Equal($"{folder}.zip of 3.0.0.1", File.ReadAllText(Path.Combine(install, folder, "inside.txt")));
            Assert.Equal(Fixed.Concat(Optional).Except(new[] { "ChromeProtable.zip", "Capture2Text.zip", "JARPackage.zip" }).OrderBy(x => x),
                Directory.GetFiles(Path.Combine(install, "Packages")).Select(Path.GetFileName).OrderBy(x => x));
            // The msi is run from the version's download folder, with the install folder's parent
            // passed as COMPANYFOLDER.
            Assert.Equal(new[] { $"msiexec /i {iBotPath.GetDownLoadFolder("3.0.0.1", "iBotStudioThinInstaller.msi")} COMPANYFOLDER={company} /quiet" },
                TestEnv.TakeStubCalls());
        }

        [Fact]
        public async Task SelectedFileMissingFromTheVersion_EndsInError()
        {
            await TestEnv.Publish("3.0.0.2", Fixed.Skip(1).Concat(new[] { "iBotStudioThinInstaller.msi" }).ToArray());
            var vm = new MainViewModel();

            await Run(vm, InstallMode.Simple, TestEnv.TempFolder("iBotCE"));

            Assert.Equal((StepEnum.Error, "版本 3.0.0.2 缺少文件 NDP48-x86-x64-AllOS-ENU.exe"), (vm.InstallStep, vm.Message));
            Assert.Empty(TestEnv.TakeStubCalls());
        }
    }
}
