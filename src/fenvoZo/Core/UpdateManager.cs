/*
 * Manages self-updating for the desktop application: it checks a remote list for a newer version,
 * downloads only the changed files into a per-version folder, and installs them through an MSI
 * package. Update files are first copied into a temp Updator folder so that a separate updater
 * process can run while the main install is replaced. Download state and the installed-package
 * record are shared through the common config. The handoff file in the config folder carries an
 * UpdateInfoModel from SaveUpdateInfo to GetsStartInfo, and CopyAndReStartApp then stops services,
 * copies packages, runs the installer and restarts the apps.
 */
using fenvoZo.Core.Helper;
using fenvoZo.Core.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace fenvoZo.Core
{
    public static class UpdateManager
    {
        public const string APP_NAME_UPDATOR = "fenvoZo.Updator";
        public const string APP_NAME_UPDATOR_COPY = "fenvoZoCopy";
        public const string APP_NAME_UPDATOR_EXE = "fenvoZo.Updator.exe";
        public const string APP_NAME_UPDATOR_EXE_COPY = "fenvoZoCopy.exe";
        public const string APP_NAME_Studio = "iBotCE";
        /// <summary>
        /// Files the updater needs in order to run on its own; CopySelf copies these out of the
        /// install folder into the temp Updator folder.
        /// </summary>
        private static string[] updateApp = new string[] {
            "fenvoZo.Updator.exe",//自动更新
            "fenvoZoV2.Core.dll",//自动更新核心库
            "Newtonsoft.Json.dll",
            "RestSharp.dll",
        };

        /// <summary>
        /// Packages that are copied as files into the "Packages" subfolder of the install path, and
        /// whose MD5 is tracked in the package install record.
        /// </summary>
        public static string[] SvcPackage = new string[] {
            "iBot.Micro.Service.exe",//服务包
            "image_preprocess.zip",//预处理服务包
            "java-1.8.0-openjdk-1.8.0.322-2.b06.dev.redhat.windows.x86_64.zip",//java包
            "MicrosoftEdgeWebView2RuntimeInstallerX64.exe",//Edge包
            "ocrwordcode.zip",//坐标服务包
            "PdfConverter.zip",//PDF文字识别服务包
            "X64OCR.zip",//图像识别服务包
            "airecord.zip",//语音识别服务包
        };
        /// <summary>
        /// Zip packages that are extracted into a folder named after the zip without its extension,
        /// e.g. "JARPackage.zip" goes to &lt;install&gt;\JARPackage.
        /// </summary>
        public static string[] FolderPackage = new string[] {
            "Capture2Text.zip",//图像识别服务包
            "ChromeProtable.zip",//浏览器驱动服务包
            "JARPackage.zip",//JAR包
        };

        public static bool NotUseProxy { get; set; }

        /// <summary>
        /// Sets the same flag on both UpdateClient and this class. HasNewVersion copies this
        /// class's flag back into UpdateClient before every check.
        /// </summary>
        public static void SetNotUsProxy(bool noproxy)
        {
            UpdateClient.NotUseProxy = noproxy;
            NotUseProxy = noproxy;
        }

        public static string UpdatorFolder()
        {
            var TempFolder = iBotPath.GetTempFolder();
            var UpdatorFolder = Path.Combine(TempFolder, "Updator");
            return UpdatorFolder;
        }

        public static bool IsUpdatorFolder()
        {
            var curFolder = AppDomain.CurrentDomain.BaseDirectory;
            var folder = UpdatorFolder();
            // BaseDirectory normally ends with a separator, so trailing backslashes are trimmed
            // from both sides before the comparison. The comparison is ordinal and case-sensitive.
            return curFolder.TrimEnd('\\') == folder.TrimEnd('\\');
        }

        public static async Task<Feedback<string>> HasNewVersion()
        {
            Feedback<string> feedback = new Feedback<string>();
            var commonConfig = iBotCommonConfig.Load();
            Log.Debug("检查更新 开始", nameof(HasNewVersion));
            UpdateClient.NotUseProxy = NotUseProxy;
            // Runs before the try block, so an exception thrown by this call reaches the caller
            // instead of being logged here.
            var downLoadList = await UpdateClient.CheckUpdateListAsync(commonConfig.GetAutoUpdateUrl(), commonConfig.BTA1);
            Log.Debug("检查更新 结束", nameof(HasNewVersion));
            try
            {
                if (downLoadList.Success && downLoadList.Data != null && downLoadList.Data.records != null)
                {
                    // Drops records that have no files. Test-status packages are then hidden
                    // unless the config's UpdateType is "test", compared without regard to case.
                    var showList = downLoadList.Data.records.Where(x => !x.IsEmptyFileList()).ToList();
                    if (string.IsNullOrEmpty(commonConfig.UpdateType) || !commonConfig.UpdateType.Equals("test", StringComparison.OrdinalIgnoreCase))
                        showList = showList.Where(x => !x.packageStatus.Equals("test", StringComparison.OrdinalIgnoreCase)).ToList();
                    string currentVersion = GetMainAppVersion();
                    Version currVersion = new Version(currentVersion);

                    // If every record was filtered out, Max throws on the empty sequence. The
                    // catch below logs it and returns the default feedback, which is unsuccessful
                    // and carries no data.
                    Version maxVersion = showList.Max(x => new Version(x.targetVersion));
                    bool hasNew = maxVersion > currVersion;
                    feedback.Success = hasNew;
                    feedback.Data = maxVersion?.ToString();
                    return feedback;
                }
                else
                {
                    return feedback;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"检查更新失败 {ex}", nameof(HasNewVersion));
                return feedback;
            }
        }

        /// <summary>
        /// An empty curFolder falls back to the running app's base directory.
        /// </summary>
        public static void CopySelf(string curFolder = "")
        {
            if (string.IsNullOrEmpty(curFolder))
            {
                curFolder = AppDomain.CurrentDomain.BaseDirectory;
            }

            var TempFolder = iBotPath.GetTempFolder();
            var UpdatorFolder = Path.Combine(TempFolder, "Updator");
            if (!Directory.Exists(UpdatorFolder))
            {
                Directory.CreateDirectory(UpdatorFolder);
            }
            foreach (var item in updateApp)
            {
                var curfile = Path.Combine(curFolder, item);
                var destfile = Path.Combine(UpdatorFolder, item);
                if (File.Exists(curfile))
                {
                    // A file is copied only when the target is missing or its MD5 differs from the
                    // source, so repeated calls skip unchanged libraries.
                    if (!File.Exists(destfile) || FileUtil.GetFileMD5(destfile) != FileUtil.GetFileMD5(curfile))
                    {
                        var filename = Path.GetFileName(curfile);
                        if (filename == APP_NAME_UPDATOR_EXE)
                        {
                            // The updater executable is written under the copy name.
                            // RunUpdateAsAdmin launches that copy from the temp folder, so the
                            // updater does not run from the install folder that it replaces.
                            var copyfile = Path.Combine(UpdatorFolder, APP_NAME_UPDATOR_EXE_COPY);
                            File.Copy(curfile, copyfile, true);
                        }
                        else
                        {
                            File.Copy(curfile, destfile, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects CopySelf to have run first, because it launches the copied updater from the temp
        /// Updator folder with elevation.
        /// </summary>
        public static void RunUpdateAsAdmin(string args)
        {
            var TempFolder = iBotPath.GetTempFolder();
            var filePath = Path.Combine(TempFolder, "Updator", APP_NAME_UPDATOR_EXE_COPY);
            WindowsHelper.LaunchApp(filePath, args, true);

        }
        public static async Task CopyAndReStartApp(UpdateInfoModel CurrentInfo, Action ComplateAction)
        {
            Log.Debug("获取信息 " + CurrentInfo.ToJson(), nameof(CopyAndReStartApp));
            var runtimeExes = Process.GetProcessesByName("iBot.Runtime");
            // Whether the runtime was running is recorded before services are stopped, so that
            // only a runtime running at entry is started again at the end.
            bool restartRuntime = runtimeExes.Length > 0;

            //更新前先关闭服务
            await WindowsHelper.BootStop_App();
            Log.Debug("开始卸载", nameof(CopyAndReStartApp));
            //卸载旧版本
            try
            {
                // Failure to uninstall is only logged, and the update continues.
                fenvoZoV2.Core.SystemInfoHelper.CheckAndUnInstallOldVersion();
            }
            catch (Exception ex)
            {
                Log.Error($"卸载异常 {ex}", nameof(CopyAndReStartApp));
            }
            if (!Directory.Exists(CurrentInfo.CopyToPath))
            {
                Directory.CreateDirectory(CurrentInfo.CopyToPath);
            }
            Directory.CreateDirectory(Path.Combine(CurrentInfo.CopyToPath, "Packages"));
            // Called before any package is copied, so if no package record exists yet, it is built
            // from the install folder's current Packages contents and saved.
            var package = GetPackageInfos(CurrentInfo.CopyToPath);
            var zipfiles = Directory.GetFiles(CurrentInfo.CopyFromPath);
            Log.Debug("解压压缩包", nameof(CopyAndReStartApp));

            //复制文件
            foreach (var item in SvcPackage)
            {

                var svcItemFrom = Path.Combine(CurrentInfo.CopyFromPath, item);
                var svcItemTo = Path.Combine(CurrentInfo.CopyToPath, "Packages", item);
                try
                {
                    if (File.Exists(svcItemFrom))
                    {
                        // Each copy is wrapped on its own, so one failed package is logged and the
                        // rest are still copied.
                        File.Copy(svcItemFrom, svcItemTo, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"复制失败 {ex}", nameof(CopyAndReStartApp));
                }

            }

            Log.Debug("复制文件夹", nameof(CopyAndReStartApp));
            //解压文件
            foreach (var item in FolderPackage)
            {
                var itemName = Path.GetFileNameWithoutExtension(item);
                var svcItemFrom = Path.Combine(CurrentInfo.CopyFromPath, item);
                var svcItemTo = Path.Combine(CurrentInfo.CopyToPath, itemName);
                try
                {
                    if (File.Exists(svcItemFrom))
                    {
                        // Each archive is extracted into <CopyToPath>\<zip name without
                        // extension>. Failures are logged per item and do not stop the loop.
                        ZipHelper.UnzipFile(svcItemFrom, svcItemTo);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"复制失败 {ex}", nameof(CopyAndReStartApp));
                }

            }
            Log.Debug("卸载完成", nameof(CopyAndReStartApp));

            //安装新版本

            var thinPackage = Directory.GetFiles(CurrentInfo.CopyFromPath, "*.msi").FirstOrDefault();
            // A missing MSI in the download folder ends the update with an exception after the
            // packages have already been copied.
            if (thinPackage == null)
            {
                throw new FileNotFoundException("未找到安装包 " + CurrentInfo.CopyFromPath);
            }
            var installFolder = CurrentInfo.CopyToPath;//原始的安装路径
            var installForlderName = Path.GetFileNameWithoutExtension(installFolder);
            // The installer's COMPANYFOLDER is set to the parent of the studio folder. For
            // example, D:\Apps\iBotCE becomes D:\Apps, and the loop keeps climbing while the
            // folder name still matches APP_NAME_Studio. The name is taken with
            // GetFileNameWithoutExtension, so any text after a dot in a folder name is ignored.
            while (installForlderName == APP_NAME_Studio)//如果安装文件夹的名字是APP_NAME_Studio，需要向上推移
            {
                installFolder = Path.GetDirectoryName(installFolder);
                installForlderName = Path.GetFileNameWithoutExtension(installFolder);
            }
            Log.Debug("开始安装 " + installFolder, nameof(CopyAndReStartApp));
            var process = WindowsHelper.LaunchApp("msiexec", $"/i \"{thinPackage}\" COMPANYFOLDER=\"{installFolder}\" /quiet ", true);
            // The method waits for the silent install to finish. An exit code other than zero
            // throws, so services are not restarted and ComplateAction is not called.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception("安装失败 " + process.ExitCode);
            }
            await WindowsHelper.BootStrap();
            // Opening through explorer.exe starts the app through the shell. The runtime is
            // expected to be in the same folder as AppName.
            Process.Start("explorer.exe", CurrentInfo.AppName);
            if (restartRuntime)
            {
                var folder = Path.GetDirectoryName(CurrentInfo.AppName);
                var runtimePath = Path.Combine(folder, "iBot.Runtime.exe");
                Process.Start("explorer.exe", runtimePath);
            }
            ComplateAction?.Invoke();
        }

        /// <summary>
        /// Downloads into the target version's download folder only the files whose MD5 differs
        /// from the local install at SFolder, with up to two attempts per file. Progress is
        /// reported from 10 to 100. ErrorAction receives exception messages and a final failure
        /// message, and ComplateAction is called only when the loop ends without cancellation.
        /// </summary>
        public static async Task UpdateVersionTo(string SFolder, string targetVersion, string correspondenceJson, CancellationTokenSource canceltoken, Action<double> ProgressAction, Action<string> ErrorAction, Action ComplateAction)
        {
            var zipList = new List<string>();
            zipList.AddRange(SvcPackage); //Exe 服务包
            zipList.AddRange(FolderPackage);//压缩包

            // correspondenceJson is the remote file manifest. sFiles is the local file list with
            // hashes, and it is empty when SFolder does not exist.
            var tFiles = Newtonsoft.Json.JsonConvert.DeserializeObject<List<VersionFileItemData>>(correspondenceJson);
            var sFiles = Directory.Exists(SFolder) ? RecursFolderFileList(SFolder) : new List<VersionFileItemData>();
            // Package entries are removed from the general list and handled separately, because
            // they are installed into the Packages folder or extracted into folders rather than
            // placed by their manifest path.
            var extrazipFiles = tFiles.Where(x => zipList.Any(y => y == x.path)).ToList();//需要指定解压位置的文件
            foreach (var item in extrazipFiles)
            {
                tFiles.Remove(item);
            }
            // When the manifest contains the thin installer, it becomes the only general file
            // downloaded. Package entries are still added back below when they need updating.
            var installmsi = tFiles.FirstOrDefault(x => x.path == "iBotStudioThinInstaller.msi");//只下载安装包 忽略其他依赖
            if (installmsi != null)
            {
                tFiles.Clear();
                tFiles.Add(installmsi);
            }
            //刷新单文件列表
            var packageInfos = GetPackageInfos(SFolder).Where(x => x.Installed);
            // A package is downloaded only when the saved record marks it installed and its
            // recorded MD5 differs. Folder packages are recorded with an empty MD5, so they are
            // included whenever the manifest gives them a non-empty hash.
            var needDownLoadZip = extrazipFiles.Where(x =>
            {
                var info = packageInfos.FirstOrDefault(y => y.PackageName == x.path);
                if (info == null)
                {
                    return false;
                }
                if (!info.Installed)
                {
                    return false;
                }
                return info.MD5 != x.md5;
            });//已经安装的需要指定解压位置的文件

            var needDownLoads = tFiles.Where(x =>
            {
                // Local relative paths use backslashes and manifest paths start with the studio
                // folder name plus "/". Both are normalized before matching, e.g. local
                // "bin\a.dll" matches manifest "iBotCE/bin/a.dll".
                if (!sFiles.Any(y => y.path.Replace(@"\", "/") == x.path.Replace("iBotCE/", "")))//文件不存在
                {
                    return true;
                }
                var localFile = sFiles.FirstOrDefault(y => y.path.Replace(@"\", "/") == x.path.Replace("iBotCE/", ""));
                return !localFile.md5.Equals(x.md5, StringComparison.OrdinalIgnoreCase);
            }).ToList();//需要下载的文件
            needDownLoads.AddRange(needDownLoadZip);
            var versionFolder = iBotPath.GetDownLoadFolder(targetVersion);
            // Files already present in the version folder with the expected MD5 are skipped, which
            // lets an interrupted download resume.
            var needDownloadLeft = needDownLoads.Where(x =>
            {
                var fullPath = Path.Combine(versionFolder, x.path);
                if (!File.Exists(fullPath))
                {
                    return true;
                }
                var currentMD5 = FileUtil.GetFileMD5(fullPath);
                return !currentMD5.Equals(x.md5, StringComparison.OrdinalIgnoreCase);
            }).ToList();

            if (!Directory.Exists(versionFolder))
            {
                Directory.CreateDirectory(versionFolder);
            }
            var updateCommonConfig = iBotCommonConfig.Load();
            var domain = updateCommonConfig.GetAutoUpdateUrl();
            var domaindownload = updateCommonConfig.GetAutoUpdateDownloadUrl();
            // Sizes are fetched per fileId, and all later progress is weighted by these sizes.
            var allSize = await UpdateClient.GetFilesSize(domaindownload, updateCommonConfig.BTA1, needDownloadLeft);
            // The linked source is passed to each download, so cancelling the caller's token also
            // cancels a download in progress.
            CancellationTokenSource cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(canceltoken.Token);
            var SizeProgress = allSize.Select(x => new SizePrgressModel() { FileId = x.Key, All = x.Value }).ToList();
            var AllSize = SizeProgress.Sum(x => x.All);//总大小
            var hasdownLoadBase = SizeProgress.Where(x => x.HasDownload).Sum(x => x.All);//下载过的大小
            for (int i = 0; i < needDownloadLeft.Count; i++)
            {
                if (canceltoken.IsCancellationRequested)
                {
                    cancellationToken.Cancel();
                    break;
                }
                // Matches the file's size entry by fileId. HasDownload on this entry is what the
                // loop checks after retrying.
                var downloadItem = SizeProgress.FirstOrDefault(x => x.FileId == needDownloadLeft[i].fileId);
                var retryTimes = 0;
                // At most two attempts. An unsuccessful result increments retryTimes and
                // continues, while an exception falls through to the increment below. Either path
                // counts one attempt.
                while (retryTimes < 2)
                {
                    var downloadError = false;
                    try
                    {
                        // Recomputed before each attempt so that the in-file progress below starts
                        // from the total of completed files.
                        hasdownLoadBase = SizeProgress.Where(x => x.HasDownload).Sum(x => x.All);
                        string fileUrl = domaindownload + needDownloadLeft[i].path;
                        if (needDownloadLeft[i].path == "iBotStudioThinInstaller.msi")
                        {
                            // The thin installer is requested from the server under a different
                            // remote file name but saved under its manifest path.
                            fileUrl = domaindownload + "iBotCEInstaller.msi";
                        }
                        Log.Debug($"下载文件 {needDownloadLeft[i].path} {needDownloadLeft[i].fileId}", nameof(UpdateVersionTo));
                        var savePath = Path.Combine(versionFolder, needDownloadLeft[i].path);
                        var downLoadFile = await UpdateClient.DownloadShowProgress(fileUrl, updateCommonConfig.BTA1, savePath, cancellationToken, (curPro) =>
                         {
                             // Overall progress is 10 + 90 × (bytes of finished files + current
                             // percent × this file's size) / total. For example, finished 100,
                             // current 50% of 100, total 200 gives 150/200 = 0.75, which is
                             // reported as 77.5.
                             var curr = hasdownLoadBase + curPro * 1.0 / 100 * downloadItem.All;
                             double allPec = curr * 1.0 / AllSize;
                             ProgressAction?.Invoke(allPec * 90 + 10);
                         }, (curr, all) => { });
                        if (!downLoadFile.Success)
                        {
                            Console.WriteLine("下载失败 " + downLoadFile.Message);
                            downloadError = true;
                            retryTimes++;
                            continue;
                        }
                        Log.Debug($"下载成功 {needDownloadLeft[i].path} {needDownloadLeft[i].fileId}", nameof(UpdateVersionTo));
                        downloadItem.HasDownload = true;
                    }
                    catch (Exception ex)
                    {
                        ErrorAction?.Invoke(ex.Message);
                        downloadError = true;
                    }
                    if (downloadError == false)
                    {
                        break;
                    }
                    else
                    {
                        retryTimes++;
                    }
                }
                // After two failed attempts the method returns without completing. The error is
                // reported only if the caller did not cancel.
                if (!downloadItem.HasDownload)
                {//两次都下载失败
                    if (!canceltoken.IsCancellationRequested)
                    {
                        ErrorAction?.Invoke($"下载失败 {needDownloadLeft[i].path}");
                    }
                    return;
                }

                var hasdownLoad = SizeProgress.Where(x => x.HasDownload).Sum(x => x.All);
                // After each file, progress snaps to the finished-bytes share, e.g. 150 of 200
                // reports 77.5.
                ProgressAction?.Invoke(hasdownLoad * 1.0 * 90.0 / AllSize + 10.0);
            }
            if (!canceltoken.IsCancellationRequested)
            {
                //所有文件下载完毕
                ComplateAction?.Invoke();
            }
        }

        /// <summary>
        /// Builds and saves the package record only when the config has none, so later calls return
        /// the stored record unchanged whatever SFolder is. Service packages are marked installed
        /// if their file exists in SFolder\Packages, and folder packages are always marked
        /// installed with an empty MD5.
        /// </summary>
        public static List<PackageInfo> GetPackageInfos(string SFolder)
        {
            var updateCommonConfig = iBotCommonConfig.Load();
            if (updateCommonConfig.PackageInstallInfo == null
                || updateCommonConfig.PackageInstallInfo.Count == 0
                )
            {
                updateCommonConfig.PackageInstallInfo = new List<PackageInfo>();
                var SvcPackage_List = new List<string>();
                SvcPackage_List.AddRange(SvcPackage); //Exe 服务包
                foreach (var item in SvcPackage_List)
                {
                    var zipPath = Path.Combine(SFolder, "Packages", item);
                    var PackageInfo = new PackageInfo() { PackageName = item };
                    PackageInfo.Installed = File.Exists(zipPath);
                    if (PackageInfo.Installed)
                    {
                        PackageInfo.MD5 = FileUtil.GetFileMD5(zipPath);
                    }
                    updateCommonConfig.PackageInstallInfo.Add(PackageInfo);
                }

                var FolderPackage_List = new List<string>();
                FolderPackage_List.AddRange(FolderPackage);
                foreach (var item in FolderPackage_List)
                {
                    updateCommonConfig.PackageInstallInfo.Add(new PackageInfo() { Installed = true, PackageName = item, MD5 = "" });
                }//需要指定解压位置的文件
                iBotCommonConfig.Save(updateCommonConfig);
            }
            return updateCommonConfig.PackageInstallInfo;
        }

        public static List<VersionFileItemData> RecursFolderFileList(string SFolder)
        {
            return RecursFolderFileList(SFolder, new DirectoryInfo(SFolder));
        }

        /// <summary>
        /// Recursively lists every file with a path relative to mainFolder, found by removing
        /// mainFolder plus a backslash, and its MD5. Paths keep backslash separators.
        /// </summary>
        public static List<VersionFileItemData> RecursFolderFileList(string mainFolder, DirectoryInfo SFolder)
        {
            var folderFiles = new List<VersionFileItemData>();
            foreach (var file in SFolder.GetFiles())
            {
                var item = new VersionFileItemData();
                item.path = file.FullName.Replace(mainFolder + "\\", "");
                item.md5 = FileUtil.GetFileMD5(file.FullName);
                folderFiles.Add(item);
            }
            foreach (var item in SFolder.GetDirectories())
            {
                var folderFiles2 = RecursFolderFileList(mainFolder, item);
                folderFiles.AddRange(folderFiles2);
            }
            return folderFiles;
        }

        /// <summary>
        /// Reads the update handoff saved by SaveUpdateInfo. Success stays false with no data when
        /// the file does not exist.
        /// </summary>
        public static UpdateFeedback<UpdateInfoModel> GetsStartInfo()
        {
            var FeedBack = new UpdateFeedback<UpdateInfoModel>();
            string versionInfoFile = iBotPath.GetConfigFolder("fenvoZoInfo.json");
            if (File.Exists(versionInfoFile))
            {
                var jsonData = File.ReadAllText(versionInfoFile);
                var data = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateInfoModel>(jsonData);
                FeedBack.Success = true;
                FeedBack.Data = data;
            }
            return FeedBack;
        }

        /// <summary>
        /// Deletes the handoff file so that the next start does not treat the update as pending.
        /// </summary>
        public static void RemoveStartInfo()
        {
            string versionInfoFile = iBotPath.GetConfigFolder("fenvoZoInfo.json");
            if (File.Exists(versionInfoFile))
            {
                File.Delete(versionInfoFile);
            }
        }

        public static void SaveUpdateInfo(UpdateInfoModel CurrentInfo)
        {
            string versionInfoFile = iBotPath.GetConfigFolder("fenvoZoInfo.json");
            //保存存储的文件
            var jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(CurrentInfo);
            // Overwrites any earlier handoff file.
            File.WriteAllText(versionInfoFile, jsonData);

        }

        /// <summary>
        /// Names the archive after the FileVersion of the studio executable in SFolder. That
        /// executable must exist for the version to be read.
        /// </summary>
        public static async Task<string> PackageStudioFolder(string SFolder, Action<double, string> ProgressAction)
        {

            var path = Path.Combine(SFolder, "iBot.Studio.exe");
            System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var FileVersion = myFileVersionInfo.FileVersion;
            var zipName = iBotPath.GetDownLoadFolder("iBot.Studio_" + FileVersion + ".zip");
            var zipPath = await PackageFolder(SFolder, zipName, ProgressAction);
            return zipPath;
        }

        public static async Task<string> PackageFolder(string SFolder, string zipName, Action<double, string> ProgressAction)
        {
            // Enumerated before the manifest is written, so VersionPList.json is inside the zip
            // but not listed in itself.
            var sFileItems = Directory.GetFiles(SFolder, "*.*", SearchOption.AllDirectories);

            var sFiles = sFileItems.Select(x => new VersionFileItemData() { fullPath = x, path = x.Replace(SFolder + @"\", "") }).ToList();
            for (int i = 0; i < sFiles.Count; i++)
            {
                // Reports a 0–1 fraction per file while hashing, e.g. the 3rd of 4 files reports
                // 0.75 with its relative path.
                ProgressAction?.Invoke((i + 1) * 1.0 / sFiles.Count, sFiles[i].path);
                sFiles[i].md5 = FileUtil.GetFileMD5(sFiles[i].fullPath);
            }
            var zipPath = zipName;
            ProgressAction?.Invoke(1, "打包中...");
            ProgressAction?.Invoke(1, zipPath);

            //Save Json to File.
            var jsonFile = Path.Combine(SFolder, "VersionPList.json");
            // The manifest maps each relative path to its MD5. It is written into SFolder before
            // zipping so that the archive carries it.
            var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(sFiles.ToDictionary(x => x.path, x => x.md5));
            File.WriteAllText(jsonFile, jsonStr);
            ZipHelper.FastZip(SFolder, zipPath);
            ProgressAction?.Invoke(1, "打包结束 计算MD5 ...");
            // The archive's MD5 is only reported through ProgressAction and is not returned.
            var zipMD5 = FileUtil.GetFileMD5(zipPath);
            ProgressAction?.Invoke(1, "打包结束 " + zipMD5 + " ...");

            ProgressAction?.Invoke(1, "打包结束...");
            await Task.Delay(1);
            return zipPath;
        }

        /// <summary>
        /// These are extension methods, which is possible because the class is static.
        /// Serialization uses Newtonsoft.Json default settings.
        /// </summary>
        public static string ToJson<T>(this T Obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Obj);
        }

        public static T FromJson<T>(this string Obj)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Obj);
        }

        public static string GetlistMD5Json(Dictionary<string, string> keyValuePairs)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(keyValuePairs);

        }

        public static List<VersionFileItemData> RecursFolderFileWithoutMD5List(string SFolder)
        {
            return RecursFolderFileWithoutMD5List(SFolder, new DirectoryInfo(SFolder));
        }

        /// <summary>
        /// The same recursive walk as RecursFolderFileList, but without hashing. It keeps fullPath
        /// so callers can hash or read the files later.
        /// </summary>
        public static List<VersionFileItemData> RecursFolderFileWithoutMD5List(string mainFolder, DirectoryInfo SFolder)
        {
            var folderFiles = new List<VersionFileItemData>();
            foreach (var file in SFolder.GetFiles())
            {
                var item = new VersionFileItemData();
                item.fullPath = file.FullName;
                item.path = file.FullName.Replace(mainFolder + "\\", "");
                folderFiles.Add(item);
            }
            foreach (var item in SFolder.GetDirectories())
            {
                var folderFiles2 = RecursFolderFileWithoutMD5List(mainFolder, item);
                folderFiles.AddRange(folderFiles2);
            }
            return folderFiles;
        }

        public static bool IsUpdatorProcessExist()
        {
            // GetProcessesByName takes the process name without ".exe", so the name constant
            // without the extension is used. The running copy uses its own copy name, so it is not
            // matched here.
            Process[] processRunning = Process.GetProcessesByName(UpdateManager.APP_NAME_UPDATOR);
            if (processRunning != null && processRunning.Any())
                return true;

            return false;
        }

        public static string GetMainAppVersion()
        {
            string ver = Assembly.GetEntryAssembly().GetName().Version.ToString(4);
            return ver;
        }
    }
}
