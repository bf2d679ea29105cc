/*
 * Static file helpers that share no state: a file's MD5 as lowercase hex, a recursive directory
 * copy that reports each copied file name to a callback, and a fresh, empty folder under the
 * system temp path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace fenvoZo.Core
{
    public static class FileUtil
    {
        /// <summary>
        /// Streams the file through MD5 and turns the 16-byte digest into 32 lowercase hex
        /// characters. Any failure, such as a missing or locked file, returns an empty string
        /// instead of throwing, so callers must read empty as unreadable.
        /// </summary>
        public static string GetFileMD5(string fileName)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream fs = File.OpenRead(fileName))
                    {
                        byte[] hashBytes = md5.ComputeHash(fs);
                        StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                        foreach (byte b in hashBytes)
                        {
                            sb.Append(b.ToString("x2"));
                        }
                        return sb.ToString();
                    }
                }
            }
            catch (Exception)
            {

                return string.Empty;
            }

        }

        /// <summary>
        /// A missing source returns silently. With isOverWrite false, an existing target file makes
        /// CopyTo throw and aborts the copy. The action receives only the bare file name, not its
        /// path.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool isOverWrite, Action<string> action)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            //目录不存在
            if (!dir.Exists) return;
            //得到子目录；
            DirectoryInfo[] dirs = dir.GetDirectories();
            if (!Directory.Exists(destDirName))
            { Directory.CreateDirectory(destDirName); }
            //得到目录下的文件
            FileInfo[] files = dir.GetFiles();
            //将目录下的文件装入指定目录下
            foreach (FileInfo f in files)
            {
                var destFile = Path.Combine(destDirName, f.Name);
                f.CopyTo(destFile, isOverWrite);
                if (action != null) action(f.Name);
            }

            if (copySubDirs)
            {  //递归调用拷贝
                foreach (DirectoryInfo subdir in dirs)
                {
                    var destsubdir = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, destsubdir, true, isOverWrite, action);
                }
            }
        }

        /// <summary>
        /// For example, ("a","b") gives &lt;temp&gt;\a\b. Any folder already there is deleted with
        /// all its contents first, so the returned folder is always empty.
        /// </summary>
        public static string GetTempDirectory(params string[] subfolders)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.Combine(subfolders));
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
