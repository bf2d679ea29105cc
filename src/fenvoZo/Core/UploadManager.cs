/*
 * Prepares and uploads application package versions described by a JSON version list.
 * CreateV2ListFromeOld turns a flat name-to-MD5 map into a V2 list with 1-based indexes.
 * Package_NeedUpload and VersionConpare copy selected files from a build folder into a side
 * folder. The UploadVersion methods drive UploadClient through preUpload, per-file uploads with
 * retries, and compose. Local files are matched by MD5 or by relative names normalized with
 * ReSetFileRout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace fenvoZo.Core
{
    public class UploadManager
    {

        /// <summary>
        /// 创建 v2格式plist
        /// </summary>
        /// <param name="VersionPListPath"></param>
        /// <param name="version"></param>
        /// <param name="saveVersionPListV2Path"></param>
        public static void CreateV2ListFromeOld(string VersionPListPath, string version, string saveVersionPListV2Path = "")
        {
            // Reads the old list as a JSON object mapping file name to MD5 and writes a V2 list
            // with ManifestVersion 2.0 and the given version. Indexes follow the dictionary's
            // enumeration order from 1, so entries a, b, c get 1, 2, 3. The counter captured by
            // Select is advanced once per entry when ToArray enumerates.
            var sourceVersionData = File.ReadAllText(VersionPListPath);
            var infoSource = sourceVersionData.FromJson<Dictionary<string, string>>();
            int index = 0;

            var saveVersionPlist = new VersionPlistV2()
            {
                ManifestVersion = "2.0",
                Metadata = new Metadata() { Version = version },
                Files = infoSource.Select(x =>
                {
                    var t = new VFileInfo() { FileName = x.Key, MD5 = x.Value };
                    t.Index = ++index;
                    return t;
                }).ToArray()
            };
            var saveJson = saveVersionPlist.ToJson();
            if (string.IsNullOrEmpty(saveVersionPListV2Path))
            {
                // With no explicit target, the output sits beside the source with V2.json appended
                // to its base name; for example, C:\pkg\version.json becomes
                // C:\pkg\versionV2.json.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(VersionPListPath), Path.GetFileNameWithoutExtension(VersionPListPath) + "V2.json"), saveJson);
            }
            else
            {
                File.WriteAllText(saveVersionPListV2Path, saveJson);

            }
        }
        /// <summary>
        /// 查找需要上传的文件
        /// </summary>
        /// <param name="VersionPListV2Path"></param>
        /// <param name="idStr"></param>
        public static void Package_NeedUpload(string VersionPListV2Path, string idStr, string TempFolder = "")
        {
            // idStr lists V2 indexes in hexadecimal, comma-separated, each a single index or an
            // inclusive start-end range; for example, "a,10-12" selects index 10 and indexes 16 to
            // 18. The list is read and parsed before idStr is checked, so even an empty idStr
            // needs a readable file.
            var sourceVersionData = File.ReadAllText(VersionPListV2Path);
            var infoSource = sourceVersionData.FromJson<VersionPlistV2>();

            if (string.IsNullOrEmpty(idStr)) return;
            var fileIds = idStr.Split(',');
            List<VFileInfo> fileData = new List<VFileInfo>();

            foreach (var fileId in fileIds)
            {

                if (fileId.Contains("-"))
                {
                    // Non-hex text in either bound makes Convert.ToInt64 throw, and this method
                    // does not catch it.
                    var rangeIds = fileId.Split('-');
                    var startIndex = Convert.ToInt64(rangeIds[0], 16);
                    var endIndex = Convert.ToInt64(rangeIds[1], 16);

                    // Overlapping ids add the same entry twice; the existence check in the copy
                    // loop keeps it from being copied a second time.
                    var others = infoSource.Files.Where(x => x.Index >= startIndex && x.Index <= endIndex).ToList();
                    fileData.AddRange(others);
                }
                else
                {
                    var startIndex = Convert.ToInt64(fileId, 16);
                    var others = infoSource.Files.Where(x => x.Index == startIndex).ToList();
                    fileData.AddRange(others);
                }

            }

            string saveFolder = Path.GetDirectoryName(VersionPListV2Path);
            if (!string.IsNullOrEmpty(TempFolder))
            {
                // TempFolder replaces the list's folder both as the place source files are read
                // from and as the parent of the output folder.
                saveFolder = TempFolder;
            }
            string packageFolder = Path.Combine(saveFolder, "PackageThin" + infoSource.Metadata.Version);
            if (!Directory.Exists(packageFolder))
            {
                Directory.CreateDirectory(packageFolder);
            }
            foreach (var itemFile in fileData)
            {
                var sourceFilePath = Path.Combine(saveFolder, itemFile.FileName);

                // The index prefix attaches to the first segment of a relative name: index 3 and
                // img/a.png give PackageThin<version>/3_img/a.png, and CreateDirectory builds any
                // such subfolders.
                var saveFilePath = Path.Combine(packageFolder, itemFile.Index.ToString() + "_" + itemFile.FileName);
                Directory.CreateDirectory(Path.GetDirectoryName(saveFilePath));
                // Files missing from the source folder are skipped silently, and an existing copy
                // is never overwritten, so a rerun only fills gaps.
                if (File.Exists(sourceFilePath) && !File.Exists(saveFilePath))
                {
                    File.Copy(sourceFilePath, saveFilePath, true);
                }
            }
        }
        /// <summary>
        /// 查找变动的文件
        /// </summary>
        /// <param name="pV2list1"></param>
        /// <param name="pV2list2"></param>
        public static void VersionConpare(string pV2list1, string pV2list2)
        {
            // Takes files of the second list whose MD5 appears nowhere in the first and copies
            // them from the second list's folder into PackageCompare<v1>-<v2>; for example,
            // versions 1.0 and 1.1 give PackageCompare1.0-1.1. Only MD5 values are compared, so a
            // file that was just renamed or moved, or that was deleted, is not picked up.
            var sourceVersionData1 = File.ReadAllText(pV2list1);
            var infoSource1 = sourceVersionData1.FromJson<VersionPlistV2>();

            var sourceVersionData2 = File.ReadAllText(pV2list2);
            var infoSource2 = sourceVersionData2.FromJson<VersionPlistV2>();

            //2包含1不包括
            var md5List = infoSource2.Files.Select(x => x.MD5).ToList();
            var md5List1 = infoSource1.Files.Select(x => x.MD5).ToList();
            // Except also drops duplicate MD5s, so files in list 2 with identical content yield
            // one entry, and First below copies only the first of them.
            var md5Result = md5List.Except(md5List1).ToList();

            string saveFolder = Path.GetDirectoryName(pV2list2);

            string packageFolder = Path.Combine(saveFolder, "PackageCompare" + infoSource1.Metadata.Version + "-" + infoSource2.Metadata.Version);
            if (!Directory.Exists(packageFolder))
            {
                Directory.CreateDirectory(packageFolder);
            }
            foreach (var item in md5Result)
            {
                var itemFile = infoSource2.Files.First(x => x.MD5 == item);
                var sourceFilePath = Path.Combine(saveFolder, itemFile.FileName);

                var saveFilePath = Path.Combine(packageFolder, itemFile.FileName);
                var saveParentFilePath = Path.GetDirectoryName(saveFilePath);
                if (!Directory.Exists(saveParentFilePath))
                {
                    Directory.CreateDirectory(saveParentFilePath);
                }
                if (File.Exists(sourceFilePath) && !File.Exists(saveFilePath))
                {
                    File.Copy(sourceFilePath, saveFilePath, true);
                }
            }
        }

        /// <summary>
        /// Pairs a descriptor returned by preUpload with the local full path it was matched to, so
        /// files can be sorted by size before uploading.
        /// </summary>
        public class FileDescriptorMapModel
        {
            public FileDescriptor Source { get; set; }
            public string FullPath { get; set; }
        }


        /// <summary>
        /// 获取缺失文件 上传文件 合成版本 适用于文件夹上传
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="bta1"></param>
        /// <param name="pV2list1"></param>
        public static async Task UploadVersion(string domain, string bta1, string pV2list1)
        {
            // Resolves each file the server asks for relative to the version list's own folder,
            // uploads them one at a time smallest first, then calls compose with whatever
            // succeeded. If preUpload fails, nothing else happens and no error surfaces to the
            // caller.
            var folder = Path.GetDirectoryName(pV2list1);
            //step1 检查完整性将会返回不存在的文件
            var needUploadBack = UploadClient.GetNeedUploadFiles(domain, bta1, pV2list1);
            if (needUploadBack.Success)
            {
                var needUploadInfo = needUploadBack.Data;
                //step2 把文件列表拆分分组上传 默认单线程 规则 减小文件大小优先上传
                List<ResponseUploadFileInfo> hasUploadFile = new List<ResponseUploadFileInfo>();

                // The sort reads each file's Length, so a listed file missing from the folder
                // throws here, and the exception leaves this method.
                var fileSizeOrder = needUploadInfo.needUploadFiles.OrderBy(x => new FileInfo(Path.Combine(folder, x.fileName)).Length).ToList();

                foreach (var item in fileSizeOrder)
                {
                    // The descriptor is marked v20 in place before it is serialized into the
                    // upload request.
                    item.classType = "v20";
                    var itemFile = Path.Combine(folder, item.fileName);
                    Stopwatch sw = Stopwatch.StartNew();
                    Log.Debug("上传文件 开始" + itemFile);

                    var itemUploadBack = await UploadClient.UploadItemFileReTryAsync(domain, bta1, itemFile, item);
                    sw.Stop();
                    Log.Debug($"上传所有文件结束 耗时{sw.Elapsed.Minutes}分钟");
                    if (itemUploadBack.Success)
                    {
                        // Failed uploads are left out, so compose still runs with only the files
                        // that made it.
                        hasUploadFile.Add(itemUploadBack.Data);
                    }

                }

                //step3 拆分分组上传完成统一调用创建应用版本
                var composeAppPackageData = new ComposeDataInfo()
                {
                    applicationPackageVersion = needUploadInfo.applicationPackageVersion,
                    plistLogicFileId = needUploadInfo.plistLogicFileId,
                    manifestVersion = needUploadInfo.manifestVersion,
                    needUploadFiles = hasUploadFile.ToArray()
                };
                var composeAppBack = UploadClient.ComposeAppPackage(domain, bta1, composeAppPackageData);
                if (composeAppBack.Success)
                {
                    Log.Debug("后台创建版本成功 " + needUploadInfo.manifestVersion);
                }
                else
                {
                    Log.Debug("后台创建版本失败 " + needUploadInfo.manifestVersion);
                }
            }
        }


        /// <summary>
        /// Repeats the whole preUpload, upload and compose sequence until it reports success, up to
        /// retryMax + 1 times (4 by default), with no delay. No progress callback is passed on, and
        /// the caller gets no result.
        /// </summary>
        public static async Task UploadVersionWhenPackageReTry(string domain, string bta1, string pV2list1, Dictionary<string, string> fileList, int retryMax = 3)
        {
            int retryIndex = 0;
            while (retryIndex <= retryMax)
            {
                var uploadSuccess = await UploadVersionWhenPackageAsync(domain, bta1, pV2list1, fileList);
                if (uploadSuccess)
                {
                    break;
                }
                Log.Debug($"打包上传重试 {retryIndex}");
                retryIndex++;
            }
        }

        /// <summary>
        /// 打包时ok后上传新版本
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="bta1"></param>
        /// <param name="pV2list1"></param>
        /// <param name="fileList">文件列表</param>
        /// <returns></returns>
        public static async Task<bool> UploadVersionWhenPackageAsync(string domain, string bta1, string pV2list1, Dictionary<string, string> fileList, Action<double, string, string> UploadProgressAction = null)
        {
            // Same flow as UploadVersion, but local paths come from fileList, whose keys are
            // relative names matched to server names by CompareFileKey and whose values are full
            // paths. Returns true only when compose succeeds; a failed preUpload or an exception
            // outside the per-file handlers yields false.
            var UploadSuccess = false;
            try
            {
                Log.Debug("检查版本上传信息 开始 ");
                //step1 检查完整性将会返回不存在的文件
                var needUploadBack = UploadClient.GetNeedUploadFiles(domain, bta1, pV2list1);
                Log.Debug($"检查版本上传信息 结束 {needUploadBack.Success} ");
                if (needUploadBack.Success)
                {
                    var needUploadInfo = needUploadBack.Data;
                    Log.Debug($"等待上传文件个数 {needUploadInfo.needUploadFiles.Length} ");
                    //step2 把文件列表拆分分组上传 默认单线程 规则 减小文件大小优先上传
                    List<ResponseUploadFileInfo> hasUploadFile = new List<ResponseUploadFileInfo>();
                    List<FileDescriptorMapModel> fileSizeOrder = new List<FileDescriptorMapModel>();
                    foreach (var item in needUploadInfo.needUploadFiles)
                    {
                        try
                        {
                            FileDescriptorMapModel itemObj = new FileDescriptorMapModel();
                            itemObj.Source = item;
                            // A server name with no matching key makes First throw; the catch logs
                            // it and that file is not uploaded. When several keys match after
                            // normalization, the first in dictionary order wins.
                            itemObj.FullPath = fileList.First(y => CompareFileKey(y.Key, item.fileName)).Value;
                            fileSizeOrder.Add(itemObj);

                        }
                        catch (Exception ex)
                        {
                            Log.Debug($" 匹配文件失败 {item} {ex}");
                        }
                    }

                    // Length is read here, outside the per-file try, so a matched path that no
                    // longer exists throws to the outer catch and the method returns false without
                    // composing.
                    fileSizeOrder = fileSizeOrder.OrderBy(x => new FileInfo(x.FullPath).Length).ToList();
                    Stopwatch sw = Stopwatch.StartNew();
                    foreach (var itemObj in fileSizeOrder)
                    {

                        try
                        {
                            var item = itemObj.Source;
                            Stopwatch swItem = Stopwatch.StartNew();
                            // The fraction uses the zero-based position, so with 4 files it
                            // reports 0, 0.25, 0.5 and 0.75, each sent once before and once after
                            // that file's upload. The final call after compose reports 1 with an
                            // empty file name.
                            int fileIndex = fileSizeOrder.IndexOf(itemObj);
                            item.classType = "v20";
                            var itemFile = itemObj.FullPath;
                            var fileInfo = new FileInfo(itemFile);

                            var progressText = $"上传文件 开始 进度 {fileIndex}/{fileSizeOrder.Count} 文件大小[{fileInfo.Length}]";
                            Log.Debug($"上传文件 进度 {fileSizeOrder.IndexOf(itemObj)}/{fileSizeOrder.Count}");
                            UploadProgressAction?.Invoke(fileIndex * 1.0 / fileSizeOrder.Count, progressText, item.fileName);
                            Log.Debug("上传文件 开始" + itemFile);

                            var itemUploadBack = await UploadClient.UploadItemFileReTryAsync(domain, bta1, itemFile, item);
                            swItem.Stop();
                            Log.Debug($"上传文件结束 耗时{swItem.Elapsed.TotalSeconds}秒");
                            if (itemUploadBack.Success)
                            {
                                Log.Debug("上传文件 成功" + itemFile);
                                hasUploadFile.Add(itemUploadBack.Data);
                            }
                            else
                            {
                                Log.Debug("上传文件 失败" + itemFile);
                            }
                            progressText = $"上传文件 结束 进度 {fileIndex}/{fileSizeOrder.Count} 耗时{swItem.Elapsed.TotalSeconds}秒";
                            UploadProgressAction?.Invoke(fileIndex * 1.0 / fileSizeOrder.Count, progressText, item.fileName);
                        }
                        catch (Exception ex)
                        {
                            // An exception for one file is logged and the loop moves on, so one
                            // bad file does not stop the rest.
                            Log.Debug($"上传文件异常 {ex}");
                        }

                    }
                    sw.Stop();
                    Log.Debug($"上传所有文件结束 耗时{sw.Elapsed.Minutes}分钟");
                    //step3 拆分分组上传完成统一调用创建应用版本
                    var composeAppPackageData = new ComposeDataInfo()
                    {
                        applicationPackageVersion = needUploadInfo.applicationPackageVersion,
                        plistLogicFileId = needUploadInfo.plistLogicFileId,
                        manifestVersion = needUploadInfo.manifestVersion,
                        needUploadFiles = hasUploadFile.ToArray()
                    };
                    Log.Debug("后台创建版本开始 " + needUploadInfo.manifestVersion);
                    var composeAppBack = UploadClient.ComposeAppPackage(domain, bta1, composeAppPackageData);
                    // The return value reflects compose only; files that failed to upload do not
                    // by themselves make it false.
                    UploadSuccess = composeAppBack.Success;
                    var resultMsg = "后台创建版本" + (composeAppBack.Success ? "成功" : "失败") + " " + needUploadInfo.manifestVersion;
                    Log.Debug(resultMsg);
                    UploadProgressAction?.Invoke(1, resultMsg, "");
                   

                }
            }
            catch (Exception ex)
            {
                Log.Debug($"后台创建版本失败 {ex}");
            }

            return UploadSuccess;
        }

        /// <summary>
        /// Both names are normalized before an ordinal, case-sensitive comparison, so a/b.png
        /// equals a\b.png but not A/b.png.
        /// </summary>
        public static bool CompareFileKey(string file1, string file2)
        {
            return ReSetFileRout(file1) == ReSetFileRout(file2);
        }

        /// <summary>
        /// Rewrites every / as \ and then collapses each doubled backslash into one, recursing
        /// until neither pattern remains; for example, a//b/c becomes a\\b\c and then a\b\c. A null
        /// path throws at Contains.
        /// </summary>
        public static string ReSetFileRout(string filepath)
        {
            if (filepath.Contains("/"))
            {
                var patharr = filepath.Replace("/", @"\");
                return ReSetFileRout(patharr);
            }
            else if (filepath.Contains(@"\\"))
            {
                var patharr = filepath.Replace(@"\\", @"\");
                return ReSetFileRout(patharr);
            }
            else
            {
                return filepath;
            }
        }
    }
}
