/*
 * Drives the installer wizard. The user picks an install mode, which decides which entries of
 * Components are selected, then picks a folder, then starts a combined download and install run.
 * DownloadAndInstall chains Download and Install and moves InstallStep through Download, Install
 * and then Complate or Error, so views bound to InstallStep follow the run. Download reads the
 * online release list, picks the newest eligible version, fetches each selected component file
 * plus the main MSI, checks each file's MD5 and reports Progress as it goes. Install then places
 * each component under InstallFolder and runs the MSI silently through msiexec. Cancel works
 * through the CancellationTokenSource that Download creates, and it is refused once installing has
 * begun.
 */
using fenvoZo.Core;
using fenvoZo.Core.Helper;
using fenvoZo.Core.Model;
using fenvoZo.Installer.Installers;
using fenvoZo.Installer.Model;
using NotifyAppBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace fenvoZo.Installer
{
    /// <summary>
    /// Read by SelectSubItemMethod, which turns the chosen mode into component selections.
    /// </summary>
    public enum InstallMode
    {
        /// <summary>
        /// 简单安装只安装可以最小cibot组件
        /// </summary>
        Simple,
        /// <summary>
        /// 自定义安装可以配置组件
        /// </summary>
        Customer,
        /// <summary>
        /// 全部都安装
        /// </summary>
        Whole
    }

    /// <summary>
    /// 下载及安装步骤
    /// </summary>
    public enum StepEnum
    {
        /// <summary>
        /// Steps are set in declaration order up to Complate. The catch in DownloadAndInstall can
        /// reach Error from either Download or Install.
        /// </summary>
        SelectInstallMode,
        SelectFolder,
        Download,
        Install,
        Complate,
        Error

    }
}

namespace fenvoZo.Installer.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Local name of the main program package. Download always adds it to the file list and
        /// saves it under this name, though it fetches it from the server as iBotCEInstaller.msi.
        /// Install passes it to msiexec.
        /// </summary>
        const string MsiName = "iBotStudioThinInstaller.msi";
        /// <summary>
        /// Replaced at the start of each Download. It is null until the first download, and then
        /// Cancel only reports success.
        /// </summary>
        CancellationTokenSource cancelToken;

        public MainViewModel()
        {
            // Each command can execute only at the step just before its own. This makes the folder
            // step follow mode selection and makes installing follow the folder step.
            SelectFolderCommand = new RelayCommand(() => InstallStep = StepEnum.SelectFolder, () => InstallStep == StepEnum.SelectInstallMode);
            InstallCommand = new RelayCommand(async () => await DownloadAndInstall(), () => InstallStep == StepEnum.SelectFolder);
        }

        /// <summary>
        /// 自定义安装时窗口需要变高以显示组件列表
        /// </summary>
        public event Action ChangeWindowHeight;

        public RelayCommand SelectFolderCommand { get; }
        public RelayCommand InstallCommand { get; }

        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Download fetches and Install places the selected entries in this order. Each downloaded
        /// file gets an equal share of Progress whatever its SizeMB.
        /// </summary>
        public List<CompInfoModel> Components { get; } = new List<CompInfoModel>()
        {
            new Net48Installer(), new WebView2Installer(), new JdkInstaller(), new ChromeInstaller(),
            new Capture2TextInstaller(), new JarPackageInstaller(), new X64OCRInstaller(), new PdfConverterInstaller(),
            new OCRWordCodeInstaller(), new ImagePreprocessInstaller(), new AIRecordInstaller(),
        };

        InstallMode _InstallMode;
        public InstallMode InstallMode
        {
            get { return _InstallMode; }
            set { Set(ref _InstallMode, value, nameof(InstallMode)); }
        }

        StepEnum _InstallStep;
        public StepEnum InstallStep
        {
            get { return _InstallStep; }
            set { Set(ref _InstallStep, value, nameof(InstallStep)); }
        }

        //默认安装到 Program Files\Calnovia\iBotCE
        string _InstallFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Calnovia", UpdateManager.APP_NAME_Studio);
        public string InstallFolder
        {
            get { return _InstallFolder; }
            set { Set(ref _InstallFolder, value, nameof(InstallFolder)); }
        }

        double _Progress;
        public double Progress
        {
            get { return _Progress; }
            set { Set(ref _Progress, value, nameof(Progress)); }
        }

        string _Message;
        public string Message
        {
            get { return _Message; }
            set { Set(ref _Message, value, nameof(Message)); }
        }

        /// <summary>
        /// Simple overwrites every selection so that only locked components (IsEnableChange false)
        /// stay selected. Whole sets every entry to true. Customer keeps the current selections and
        /// only raises ChangeWindowHeight so the view can grow.
        /// </summary>
        public void SelectSubItemMethod()
        {
            switch (InstallMode)
            {
                case InstallMode.Simple:
                    Components.ForEach(x => x.IsSelected = !x.IsEnableChange);
                    break;
                case InstallMode.Whole:
                    Components.ForEach(x => x.IsSelected = true);
                    break;
                case InstallMode.Customer:
                    ChangeWindowHeight?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// During the Install step it returns Success false with a message. Otherwise it signals
        /// the current download token and reports success, even when no download has started yet.
        /// </summary>
        public Feedback<string> Cancel()
        {
            var feedback = new Feedback<string>();
            if (InstallStep == StepEnum.Install)
            {
                feedback.Message = "正在安装，无法取消";
                return feedback;
            }
            cancelToken?.Cancel();
            feedback.Success = true;
            return feedback;
        }

        /// <summary>
        /// Any exception from either phase, including cancellation and a checksum mismatch, is
        /// logged and ends in the Error step with its message shown.
        /// </summary>
        async Task DownloadAndInstall()
        {
            try
            {
                InstallStep = StepEnum.Download;
                var versionFolder = await Download();
                InstallStep = StepEnum.Install;
                // Install runs on a worker thread because unzipping, copying and waiting for
                // msiexec all block. It sets no bound properties itself.
                await Task.Run(() => Install(versionFolder));
                Message = "安装完成";
                InstallStep = StepEnum.Complate;
            }
            catch (Exception ex)
            {
                Log.Error($"安装失败 {ex}", nameof(DownloadAndInstall));
                Message = ex.Message;
                InstallStep = StepEnum.Error;
            }
        }

        /// <summary>
        /// 下载最新发布版本中选中的组件及主程序安装包，返回版本的下载目录
        /// </summary>
        async Task<string> Download()
        {
            // A fresh source for each run, so a Cancel issued during an earlier run does not carry
            // over.
            cancelToken = new CancellationTokenSource();
            var config = iBotCommonConfig.Load();
            var list = await UpdateClient.CheckOnlineInstallListAsync(config.GetAutoUpdateUrl(), config.BTA1);
            if (!list.Success || list.Data?.records == null)
            {
                throw new Exception("获取版本失败 " + list.Message);
            }
            // Releases with an empty file list are dropped. Unless the local config's UpdateType
            // is test, releases whose packageStatus is test are dropped too, compared without
            // regard to case.
            var records = list.Data.records.Where(x => !x.IsEmptyFileList());
            if (!"test".Equals(config.UpdateType, StringComparison.OrdinalIgnoreCase))
            {
                records = records.Where(x => !"test".Equals(x.packageStatus, StringComparison.OrdinalIgnoreCase));
            }
            // Picks the highest targetVersion by numeric comparison, so 1.10.0 ranks above 1.9.0.
            // A targetVersion that Version cannot parse throws here.
            var version = records.OrderByDescending(x => new Version(x.targetVersion)).FirstOrDefault() ?? throw new Exception("没有可安装的版本");
            var files = version.correspondenceJson.FromJson<List<VersionFileItemData>>();
            // The selected component file names, in Components order, followed by the MSI, which
            // is downloaded in every mode.
            var names = Components.Where(x => x.IsSelected).Select(x => x.FileName).Concat(new[] { MsiName }).ToList();
            var versionFolder = iBotPath.GetDownLoadFolder(version.targetVersion);
            for (int i = 0; i < names.Count; i++)
            {
                // Each name must appear as a path in the release manifest, or the run stops before
                // downloading that file.
                var file = files.FirstOrDefault(x => x.path == names[i]) ?? throw new Exception($"版本 {version.targetVersion} 缺少文件 {names[i]}");
                var fileUrl = config.GetAutoUpdateDownloadUrl() + (file.path == MsiName ? "iBotCEInstaller.msi" : file.path);
                var savePath = Path.Combine(versionFolder, file.path);
                // Copied because the progress lambda would otherwise capture the single loop
                // variable i and see its later values.
                var index = i;
                // Each file fills 100 / names.Count percent of the overall progress. With 4 names,
                // the second file (index 1) at p = 50 gives (100 + 50) / 4 = 37.5.
                var downLoadFile = await UpdateClient.DownloadShowProgress(fileUrl, config.BTA1, savePath, cancelToken, p => Progress = (index * 100.0 + p) / names.Count);
                // Checked after each file, so a Cancel ends the run with an error instead of
                // moving on to the next file.
                if (cancelToken.IsCancellationRequested)
                {
                    throw new Exception("已取消下载");
                }
                // The saved file's MD5 must match the manifest's md5, compared without regard to
                // case.
                if (!downLoadFile.Success || !FileUtil.GetFileMD5(savePath).Equals(file.md5, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception($"下载失败 {file.path} {downLoadFile.Message}");
                }
            }
            return versionFolder;
        }

        /// <summary>
        /// 解压或复制选中的组件到安装目录，再安装主程序
        /// </summary>
        void Install(string versionFolder)
        {
            // Unzipping wins when both flags are set. A component with neither flag is downloaded
            // but not placed here.
            foreach (var comp in Components.Where(x => x.IsSelected))
            {
                var file = Path.Combine(versionFolder, comp.FileName);
                if (comp.UnzipToInstallFolder)
                {
                    ZipHelper.UnzipFile(file, Path.Combine(InstallFolder, comp.TargetFolder));
                }
                else if (comp.JustCopyToPackageFolder)
                {
                    // Creates the Packages folder under InstallFolder if needed, and the copy
                    // overwrites an existing file.
                    var packageFolder = Directory.CreateDirectory(Path.Combine(InstallFolder, "Packages")).FullName;
                    File.Copy(file, Path.Combine(packageFolder, comp.FileName), true);
                }
            }
            var companyFolder = InstallFolder;
            // Strips trailing folders named APP_NAME_Studio so that the MSI receives their parent.
            // For example, a path of the form X\Vendor\APP_NAME_Studio becomes X\Vendor.
            while (Path.GetFileNameWithoutExtension(companyFolder) == UpdateManager.APP_NAME_Studio)//与升级相同，安装到 iBotCE 的上级目录
            {
                companyFolder = Path.GetDirectoryName(companyFolder);
            }
            // Runs msiexec quietly with the COMPANYFOLDER property and blocks until it exits. Any
            // nonzero exit code is thrown, and DownloadAndInstall turns it into the Error step.
            var process = WindowsHelper.LaunchApp("msiexec", $"/i \"{Path.Combine(versionFolder, MsiName)}\" COMPANYFOLDER=\"{companyFolder}\" /quiet ", true);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception("安装失败 " + process.ExitCode);
            }
        }
    }
}
