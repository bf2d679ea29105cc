/*
 * Thin wrappers over SharpZipLib's FastZip: extract an archive into a folder, or zip a folder and
 * its subfolders into an archive.
 */
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace fenvoZo.Core.Helper
{
    public static class ZipHelper
    {
        /// <summary>
        /// 解压 zipFile 到 folder
        /// </summary>
        public static void UnzipFile(string zipFile, string folder)
        {
            new FastZip().ExtractZip(zipFile, folder, null);
        }

        /// <summary>
        /// 把 folder 及其子文件夹压缩为 zipFile
        /// </summary>
        public static void FastZip(string folder, string zipFile)
        {
            // The path is made full first, because Path.GetDirectoryName of a bare name such as
            // "a.zip" gives an empty string, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipFile)));
            new FastZip().CreateZip(zipFile, folder, true, null);
        }
    }
}
