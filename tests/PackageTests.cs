/*
 * Covers packaging: zipping a studio folder with its MD5 plist, listing folder files with and
 * without hashes, turning a v1 plist into the indexed v2 form and copying chosen files, comparing
 * two versions, and matching file keys across path separators. Files are written into fresh temp
 * folders by Write, and the MD5 it returns is what plists and lists are checked against.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using fenvoZo.Core;
using fenvoZo.Core.Helper;
using Xunit;

namespace fenvoZo.Tests
{
    public class PackageTests
    {
        public PackageTests() => TestEnv.Init();

        /// <summary>
        /// Creates any sub-folder in the name, writes the text and returns FileUtil's MD5, so
        /// expected hashes come from the same routine the code under test uses.
        /// </summary>
        static string Write(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return FileUtil.GetFileMD5(path);
        }

        [Fact]
        public async Task PackageStudioFolder_ZipsTheFolderWithItsPListUnderTheStudioVersion()
        {
            var studio = TestEnv.TempFolder("studio");
            // any PE with a file version stands for the studio program
            File.Copy(typeof(UpdateManager).Assembly.Location, Path.Combine(studio, "iBot.Studio.exe"));
            var md5 = Write(studio, "a.txt", "a");
            var progress = new List<string>();

            // PackageStudioFolder writes VersionPList.json into the studio folder and zips the
            // folder into the download folder under a name built from iBot.Studio and the exe's
            // file version, here 1.0.0.0.
            var zip = await UpdateManager.PackageStudioFolder(studio, (p, step) => progress.Add(step));

            Assert.Equal(iBotPath.GetDownLoadFolder("iBot.Studio_1.0.0.0.zip"), zip);
            var plist = File.ReadAllText(Path.Combine(studio, "VersionPList.json")).FromJson<Dictionary<string, string>>();
            // on Linux the names keep their folder: the code takes off a Windows "\"
            Assert.Equal(md5, plist[Path.Combine(studio, "a.txt")]);
            Assert.Equal(2, plist.Count);
            var unzipped = TestEnv.TempFolder("unzipped");
            ZipHelper.UnzipFile(zip, unzipped);
            // The zip holds the folder's files flat, the generated plist included.
            Assert.Equal(new[] { "VersionPList.json", "a.txt", "iBot.Studio.exe" }, Directory.GetFiles(unzipped).Select(Path.GetFileName).OrderBy(x => x, System.StringComparer.Ordinal));
            Assert.Contains("打包结束...", progress);
            File.Delete(zip);
        }

        [Fact]
        public void RecursFolderFileLists_ListEveryFile_HashingOnlyWhenAsked()
        {
            var folder = TestEnv.TempFolder("recurs");
            var top = Write(folder, "top.txt", "top");
            var deep = Write(folder, Path.Combine("sub", "deep.txt"), "deep");

            // RecursFolderFileList lists top-level files before the sub-folder's files, each with
            // its MD5; the WithoutMD5 variant gives the same full paths in the same order with md5
            // left null.
            var withMD5 = UpdateManager.RecursFolderFileList(folder);
            var withoutMD5 = UpdateManager.RecursFolderFileWithoutMD5List(folder);

            Assert.Equal(new[] { top, deep }, withMD5.Select(x => x.md5));
            Assert.Equal(new string[] { null, null }, withoutMD5.Select(x => x.md5));
            Assert.Equal(new[] { Path.Combine(folder, "top.txt"), Path.Combine(folder, "sub", "deep.txt") }, withoutMD5.Select(x => x.fullPath));
            // GetlistMD5Json writes a plain name-to-hash JSON object with no spacing.
            Assert.Equal("{\"a.txt\":\"1\"}", UpdateManager.GetlistMD5Json(new Dictionary<string, string> { ["a.txt"] = "1" }));
        }

        [Fact]
        public void CreateV2ListFromeOld_ThenPackageNeedUpload_CopiesTheFilesOfTheHexIndexes()
        {
            var folder = TestEnv.TempFolder("plist");
            // Eleven files f1 to f11 plus sub/f12 give indexes 1 to 12, so hexadecimal b and c
            // stand for 11 and 12.
            var names = Enumerable.Range(1, 11).Select(i => $"f{i}.txt").Append(Path.Combine("sub", "f12.txt")).ToList();
            var plist = names.ToDictionary(x => x, x => Write(folder, x, x));
            File.WriteAllText(Path.Combine(folder, "VersionPList.json"), UpdateManager.GetlistMD5Json(plist));

            UploadManager.CreateV2ListFromeOld(Path.Combine(folder, "VersionPList.json"), "1.0.0.1");
            var v2Path = Path.Combine(folder, "VersionPListV2.json");
            // The selection "1,3-4,b-c" is read as hexadecimal numbers and ranges, giving 1, 3, 4,
            // 11 and 12; each chosen file is copied into PackageThin<version> as index_path, so
            // sub/f12.txt becomes 12_sub/f12.txt.
            UploadManager.Package_NeedUpload(v2Path, "1,3-4,b-c");

            var v2 = File.ReadAllText(v2Path).FromJson<VersionPlistV2>();
            Assert.Equal("1.0.0.1", v2.Metadata.Version);
            Assert.Equal(Enumerable.Range(1, 12), v2.Files.Select(x => x.Index));
            // Index 11 sits at list position 10 and carries f11's MD5.
            Assert.Equal(plist[names[10]], v2.Files[10].MD5);
            Assert.Equal(new[] { "11_f11.txt", "1_f1.txt", "3_f3.txt", "4_f4.txt" },
                Directory.GetFiles(Path.Combine(folder, "PackageThin1.0.0.1")).Select(Path.GetFileName).OrderBy(x => x, System.StringComparer.Ordinal));
            Assert.Equal("sub/f12.txt", File.ReadAllText(Path.Combine(folder, "PackageThin1.0.0.1", "12_sub", "f12.txt")));
        }

        [Fact]
        public void VersionConpare_CopiesTheFilesThatChanged()
        {
            var folder = TestEnv.TempFolder("compare");
            var old = new Dictionary<string, string> { ["a.txt"] = Write(folder, "a.txt", "a"), ["b.txt"] = Write(folder, "b.txt", "b") };
            File.WriteAllText(Path.Combine(folder, "old.json"), UpdateManager.GetlistMD5Json(old));
            UploadManager.CreateV2ListFromeOld(Path.Combine(folder, "old.json"), "1.0.0.1", Path.Combine(folder, "v1.json"));
            var now = new Dictionary<string, string> { ["a.txt"] = old["a.txt"], ["b.txt"] = Write(folder, "b.txt", "b2") };
            File.WriteAllText(Path.Combine(folder, "now.json"), UpdateManager.GetlistMD5Json(now));
            UploadManager.CreateV2ListFromeOld(Path.Combine(folder, "now.json"), "1.0.0.2", Path.Combine(folder, "v2.json"));

            // VersionConpare copies only files whose hash differs into PackageCompare<old>-<new>,
            // taking the content now on disk, here "b2".
            UploadManager.VersionConpare(Path.Combine(folder, "v1.json"), Path.Combine(folder, "v2.json"));

            var compare = Path.Combine(folder, "PackageCompare1.0.0.1-1.0.0.2");
            Assert.Equal(new[] { "b.txt" }, Directory.GetFiles(compare).Select(Path.GetFileName));
            Assert.Equal("b2", File.ReadAllText(Path.Combine(compare, "b.txt")));
        }

        [Fact]
        public void CompareFileKey_TakesEitherSeparator()
        {
            // Forward slashes, single backslashes and doubled backslashes compare equal, but a
            // path with a folder never matches the bare file name.
            Assert.True(UploadManager.CompareFileKey("lib/x64/a.dll", @"lib\x64\a.dll"));
            Assert.True(UploadManager.CompareFileKey(@"lib\\a.dll", @"lib\a.dll"));
            Assert.False(UploadManager.CompareFileKey("lib/a.dll", "a.dll"));
        }
    }
}
