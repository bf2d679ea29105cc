/*
 * Tests update checks, downloads and uploads through UpdateClient, UpdateManager and UploadManager
 * over HTTP against the file server TestEnv starts. Each test deletes the server's catalogue file
 * and resets ConfigAccess, publishes the versions it needs with TestEnv.Publish, and reads them
 * back through CheckUpdateListAsync. Dispose resets the config again so a changed UpdateType does
 * not carry into the next test. Versions are derived from the running app's own version, so
 * "newer" and "older" hold whatever that version is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using fenvoZo.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace fenvoZo.Tests
{
    /// <summary>Update check, download and publish against the stand-in server, which starts each test with no versions.</summary>
    public class OnlineTests : IDisposable
    {
        static readonly Version Current = new Version(UpdateManager.GetMainAppVersion());
        static readonly string Newer = new Version(Current.Major + 1, 0, 0, 1).ToString();
        static readonly string Older = new Version(Current.Major - 1, 0, 0, 1).ToString();

        public OnlineTests()
        {
            TestEnv.Init();
            File.Delete(TestEnv.Server.CataloguePath);
            ConfigAccess.Reset();
        }

        public void Dispose() => ConfigAccess.Reset();

        /// <summary>
        /// Reads the version list through the configured update URL and fails the test at once on
        /// an unsuccessful answer, so callers can use the records directly.
        /// </summary>
        static async Task<VersionItemData[]> Listed()
        {
            var list = await UpdateClient.CheckUpdateListAsync(iBotCommonConfig.Load().GetAutoUpdateUrl(), "");
            Assert.True(list.Success);
            return list.Data.records;
        }

        /// <summary>
        /// Edits the catalogue JSON in place to change one version's packageStatus, moving a
        /// version between Test and Publish without publishing it again.
        /// </summary>
        static void SetStatus(string version, string status)
        {
            var catalogue = JArray.Parse(File.ReadAllText(TestEnv.Server.CataloguePath));
            catalogue.First(x => (string)x["targetVersion"] == version)["packageStatus"] = status;
            File.WriteAllText(TestEnv.Server.CataloguePath, catalogue.ToString());
        }

        [Fact]
        public async Task HasNewVersion_ComparesTheNewestPublishedVersion_TestPackagesOnlyForTestUpdates()
        {
            await TestEnv.Publish(Older, "a.txt");
            // With only an older version on the server, HasNewVersion reports no update.
            Assert.False((await UpdateManager.HasNewVersion()).Success);

            await TestEnv.Publish(Newer, "b.txt");
            // Marked Test, the newer version is ignored by an ordinary check, which still reports
            // Older with Success false, but seen once UpdateType is "test"; after switching it to
            // Publish and clearing UpdateType, an ordinary check reports it too.
            SetStatus(Newer, "Test");
            var release = await UpdateManager.HasNewVersion();
            iBotCommonConfig.Load().UpdateType = "test";
            var test = await UpdateManager.HasNewVersion();
            SetStatus(Newer, "Publish");
            iBotCommonConfig.Load().UpdateType = null;
            var published = await UpdateManager.HasNewVersion();

            Assert.Equal((false, Older), (release.Success, release.Data));
            Assert.Equal((true, Newer), (test.Success, test.Data));
            Assert.Equal((true, Newer), (published.Success, published.Data));
        }

        [Fact]
        public async Task CheckUpdateListAsync_FailsOnACatalogueItCannotRead()
        {
            // The catalogue holds a single record with only targetVersion and an unexpected
            // clientType; the list call must report failure, and HasNewVersion with it.
            File.WriteAllText(TestEnv.Server.CataloguePath, "[{\"targetVersion\":\"1.0.0.1\",\"clientType\":\"x\"}]");

            var list = await UpdateClient.CheckUpdateListAsync(iBotCommonConfig.Load().GetAutoUpdateUrl(), "");

            Assert.False(list.Success);
            Assert.False((await UpdateManager.HasNewVersion()).Success);
        }

        [Fact]
        public async Task DefaultCEList_HoldsAPublishAndATestPackage()
        {
            // DefaultCEList needs no published version; it must yield a Publish and a Test record,
            // in that order, each with a non-empty file list.
            var list = await UpdateClient.DefaultCEList();

            Assert.True(list.Success);
            Assert.Equal(new[] { "Publish", "Test" }, list.Data.records.Select(x => x.packageStatus));
            Assert.All(list.Data.records, x => Assert.False(x.IsEmptyFileList()));
        }

        [Fact]
        public async Task UpdateVersionTo_DownloadsTheMsiAndTheChangedPackagesWithProgress()
        {
            // X64OCR.zip is already in Packages with different content; the expected download is
            // exactly the msi, Capture2Text.zip and X64OCR.zip, while PdfConverter.zip and
            // other.dll are not fetched.
            await TestEnv.Publish(Newer, "iBotStudioThinInstaller.msi", "X64OCR.zip", "PdfConverter.zip", "Capture2Text.zip", "other.dll");
            var version = (await Listed()).Single();
            var install = TestEnv.TempFolder("install");
            Directory.CreateDirectory(Path.Combine(install, "Packages"));
            File.WriteAllText(Path.Combine(install, "Packages", "X64OCR.zip"), "installed before");
            var download = iBotPath.GetDownLoadFolder(Newer);
            // The version's download folder is cleared so the listing below shows only what this
            // call fetched.
            if (Directory.Exists(download)) Directory.Delete(download, true);
            var progress = new List<double>();
            var errors = new List<string>();
            var complete = false;

            await UpdateManager.UpdateVersionTo(install, Newer, version.correspondenceJson, new CancellationTokenSource(), progress.Add, errors.Add, () => complete = true);

            Assert.True(complete);
            Assert.Empty(errors);
            // Ordinal order puts upper-case names before lower-case ones, so Capture2Text and
            // X64OCR come before iBotStudioThinInstaller.msi.
            Assert.Equal(new[] { "Capture2Text.zip", "X64OCR.zip", "iBotStudioThinInstaller.msi" },
                Directory.GetFiles(download).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            var files = version.correspondenceJson.FromJson<List<VersionFileItemData>>();
            // Every downloaded file must match the MD5 the version's file list records for its
            // name.
            Assert.All(Directory.GetFiles(download), x => Assert.Equal(files.Single(y => y.path == Path.GetFileName(x)).md5, FileUtil.GetFileMD5(x)));
            Assert.Equal(100, progress.Last(), 3);
            // Every progress value must lie between 10 and 100, with a small margin above 100 for
            // floating-point rounding, and the last must be 100.
            Assert.All(progress, x => Assert.InRange(x, 10, 100.001));
        }

        [Fact]
        public async Task UpdateVersionTo_ReportsAFileTheServerLacks_AndDoesNotComplete()
        {
            await TestEnv.Publish(Newer, "other.dll");
            var files = (await Listed()).Single().correspondenceJson.FromJson<List<VersionFileItemData>>();
            // A file id the server does not hold is added to the real list; the update must report
            // exactly one error, for that file, and skip the completion callback.
            files.Add(new VersionFileItemData { path = "missing.dll", md5 = "0", fileId = 999 });
            var errors = new List<string>();
            var complete = false;

            await UpdateManager.UpdateVersionTo(TestEnv.TempFolder("install"), Newer, files.ToJson(), new CancellationTokenSource(), p => { }, errors.Add, () => complete = true);

            Assert.False(complete);
            Assert.Equal(new[] { "下载失败 missing.dll" }, errors);
        }

        [Fact]
        public async Task DownloadShowProgress_FailsWhenCancelledOnTheWay()
        {
            await TestEnv.Publish(Newer, "big.bin");
            var id = (await Listed()).Single().correspondenceJson.FromJson<List<VersionFileItemData>>().Single().fileId;
            // The file stored on the server under this id is replaced with 1 << 20 bytes, 1 MiB of
            // zeros; the progress handler cancels on its first report, and the download must end
            // unsuccessful.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(TestEnv.Server.CataloguePath), "files", id.ToString()), new byte[1 << 20]);
            var cancel = new CancellationTokenSource();

            var download = await UpdateClient.DownloadShowProgress(iBotCommonConfig.Load().GetAutoUpdateDownloadUrl() + "big.bin", "",
                Path.Combine(TestEnv.TempFolder("big"), "big.bin"), cancel, p => cancel.Cancel());

            Assert.False(download.Success);
        }

        [Fact]
        public async Task DownLoadFile_AndDownLoadMsiFile_FetchTheFileByItsKey()
        {
            var published = await TestEnv.Publish(Newer, "iBotStudioThinInstaller.msi");
            var msi = (await Listed()).Single().correspondenceJson.FromJson<List<VersionFileItemData>>().Single();
            var folder = TestEnv.TempFolder("downloaded");
            var progress = new List<int>();

            // The same msi record is fetched twice: DownLoadFile into a folder, and
            // DownLoadMsiFile to an explicit path with integer progress that must end at 100.
            var file = await UpdateClient.DownLoadFile(TestEnv.ServerUrl, "", folder, msi, new CancellationTokenSource());
            var msiFile = await UpdateClient.DownLoadMsiFile(TestEnv.ServerUrl, "", Path.Combine(folder, "msi", "setup.msi"), msi, new CancellationTokenSource(), progress.Add);

            var expected = File.ReadAllText(Path.Combine(published, "iBotStudioThinInstaller.msi"));
            Assert.True(file.Success);
            Assert.Equal(expected, File.ReadAllText(file.Data));
            Assert.True(msiFile.Success);
            Assert.Equal(expected, File.ReadAllText(msiFile.Data));
            Assert.Equal(100, progress.Last());

            // A record whose id the server lacks makes both calls fail; DownLoadMsiFile also takes
            // a null progress callback and must leave no file at its target path.
            var lacked = new VersionFileItemData { path = "lacked.msi", fileId = 999 };
            Assert.False((await UpdateClient.DownLoadFile(TestEnv.ServerUrl, "", folder, lacked, new CancellationTokenSource())).Success);
            Assert.False((await UpdateClient.DownLoadMsiFile(TestEnv.ServerUrl, "", Path.Combine(folder, "lacked.msi"), lacked, new CancellationTokenSource(), null)).Success);
            Assert.False(File.Exists(Path.Combine(folder, "lacked.msi")));
        }

        [Fact]
        public async Task UploadVersion_SendsOnlyTheFilesTheServerLacks()
        {
            // contents that no other test sends
            var version = new Version(Current.Major + 1, 1, 0, 0).ToString();
            var folder = TestEnv.TempFolder("held");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a.txt of " + version);
            // a.txt is uploaded alone first so the server already holds it, and an upload to a
            // wrong path must fail; the log is then cleared so only the publish's uploads are
            // examined.
            Assert.True((await UpdateClient.UploadFile(TestEnv.ServerUrl, "", Path.Combine(folder, "a.txt"), new CancellationTokenSource())).Success);
            Assert.False((await UpdateClient.UploadFile(TestEnv.ServerUrl + "/none", "", Path.Combine(folder, "a.txt"), new CancellationTokenSource())).Success);
            TestEnv.Logs.Clear();

            var published = await TestEnv.Publish(version, "a.txt", "b.txt");

            // Only upload-start lines are kept; a single one, for b.txt, shows that a.txt, already
            // held with the same content, was not sent again.
            var sent = TestEnv.Logs.GetEvents().Select(x => x.RenderedMessage).Where(x => x.Contains("上传文件 开始")).ToList();
            Assert.Equal(new[] { "[UploadVersion] 上传文件 开始" + Path.Combine(published, "b.txt") }, sent, StringComparer.Ordinal);
            // The upload must leave SSL 3 out of the process-wide ServicePointManager protocols.
            Assert.False(System.Net.ServicePointManager.SecurityProtocol.HasFlag(System.Net.SecurityProtocolType.Ssl3));
            // Both files still appear in the published version's list, in the order given.
            Assert.Equal(new[] { "a.txt", "b.txt" }, (await Listed()).Single().correspondenceJson.FromJson<List<VersionFileItemData>>().Select(x => x.path));
        }

        [Fact]
        public async Task UploadVersion_StopsWhenTheServerAnswersAnError()
        {
            // A local server answering every request with HTTP 200 and a body carrying code 1 and
            // a message; NotUseProxy makes the client reach it directly instead of through the
            // proxy TestEnv set.
            var server = TestEnv.Answering(200, "{\"code\":1,\"msg\":\"无权限\"}");
            var plist = Path.Combine(TestEnv.TempFolder("refused"), "VersionPListV2.json");
            File.WriteAllText(plist, "{}");
            UploadClient.NotUseProxy = true;
            try
            {
                // Both the needed-files query and the compose call must report failure on the code
                // 1 answer, and UploadVersion must return without throwing.
                Assert.False(UploadClient.GetNeedUploadFiles(server, "", plist).Success);
                Assert.False(UploadClient.ComposeAppPackage(server, "", new ComposeDataInfo()).Success);
                await UploadManager.UploadVersion(server, "", plist);
            }
            finally
            {
                // NotUseProxy is static, so it is restored in finally to keep later tests going
                // through the proxy.
                UploadClient.NotUseProxy = false;
            }
        }

        [Fact]
        public async Task UploadVersionWhenPackageAsync_ComposesOnlyWhenEveryFileIsHeld()
        {
            var folder = TestEnv.TempFolder("package");
            var files = new[] { "a.dll", "b.dll" }.ToDictionary(x => x, x => Path.Combine(folder, x));
            foreach (var file in files) File.WriteAllText(file.Value, file.Key + " " + Guid.NewGuid());
            var plist = Path.Combine(folder, "VersionPList.json");
            // Builds the v1 name-to-MD5 plist, then the v2 plist for the newer version, which
            // CreateV2ListFromeOld writes beside it as VersionPListV2.json.
            File.WriteAllText(plist, UpdateManager.GetlistMD5Json(files.ToDictionary(x => x.Key, x => FileUtil.GetFileMD5(x.Value))));
            UploadManager.CreateV2ListFromeOld(plist, Newer);
            var progress = new List<string>();

            // Offering only a.dll, the call returns false and no version appears on the server;
            // offering both files composes the version, and the last progress message reports it.
            var missing = await UploadManager.UploadVersionWhenPackageAsync(TestEnv.ServerUrl, "", Path.Combine(folder, "VersionPListV2.json"),
                files.Where(x => x.Key == "a.dll").ToDictionary(x => x.Key, x => x.Value));
            var listedAfterMissing = await Listed();
            var complete = await UploadManager.UploadVersionWhenPackageAsync(TestEnv.ServerUrl, "", Path.Combine(folder, "VersionPListV2.json"), files,
                (p, message, file) => progress.Add(message));

            Assert.False(missing);
            Assert.Empty(listedAfterMissing);
            Assert.True(complete);
            Assert.Equal(Newer, (await Listed()).Single().targetVersion);
            Assert.Equal("后台创建版本成功 2.0", progress.Last());
        }
    }
}
