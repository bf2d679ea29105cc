/*
 * Checks whether the runtime the process runs on reports version 4.8 or newer, judged by the last
 * word of RuntimeInformation.FrameworkDescription.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace fenvoZo.Installer
{
    public class DotNetVersionChecker
    {
        // 检查当前.NET Framework版本是否为4.8或更新版本
        public static bool IsDotNetFramework48OrNewerInstalled()
        {
            string name = RuntimeInformation.FrameworkDescription;

            string[] strs = name.Split(' ');

            string version = strs.LastOrDefault();

            // 定义最低要求的版本号
            Version minVersionRequired = new Version(4, 8, 0); // .NET Framework 4.8

            // 解析当前安装的版本号
            Version currentVersion = new Version(version);

            // For example, "4.8.9032.0" compares above 4.8.0, so the result is true. Text that is
            // not a version makes the Version constructor above throw.
            return currentVersion >= minVersionRequired;
        }
    }
}
