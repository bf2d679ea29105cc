/*
 * Reads installed-software information from the Windows registry and from WMI, and removes earlier
 * installs of the product. CheckAndUnInstallOldVersion takes the uninstall commands found under
 * the HKLM uninstall keys, pulls the braced product code out of each, and runs msiexec on them one
 * at a time. The GetProductInfo overloads query Win32_Product, either by name pattern or for all
 * entries, and return one dictionary per product keyed by the Name and IdentifyingNumber
 * constants. The private helpers copy requested WMI properties into dictionaries and rethrow any
 * failure as a new Exception describing the query.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using fenvoZo.Core;
using fenvoZo.Core.Helper;

namespace fenvoZoV2.Core
{
    public class SystemInfoHelper
    {
        public class InfoMode
        {
            public string KeyName { get; set; }
        }


        /// <summary>
        /// Returns the UninstallString of each entry whose DisplayName contains keyword, using the
        /// case-sensitive string.Contains. Entries lacking either value are skipped, and an entry
        /// present in both registry views yields two strings. keyword must be non-null once a
        /// non-empty DisplayName is reached, because Contains throws on null.
        /// </summary>
        public static List<string> GetProductUnInstallInfo(string keyword)
        {
            // The second path is the 32-bit view of the uninstall list on 64-bit Windows, so both
            // 64-bit and 32-bit installs are searched.
            var keys = new string[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };

            var list = new List<string>();

            foreach (var key in keys)
            {
                using (var uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                {
                    if (uninstallKey != null)
                    {
                        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                        {
                            using (var appKey = uninstallKey.OpenSubKey(subKeyName))
                            {
                                var displayName = appKey.GetValue("DisplayName") as string;
                                var uninstallString = appKey.GetValue("UninstallString") as string;
                                if (!string.IsNullOrEmpty(displayName))
                                {
                                    if (displayName.Contains(keyword))
                                    {
                                        if (!string.IsNullOrEmpty(uninstallString))
                                        {
                                            list.Add(uninstallString);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 通过 msiexec 静默卸载已安装的旧版本，并等待每个卸载结束
        /// </summary>
        public static void CheckAndUnInstallOldVersion()
        {
            foreach (var uninstallString in GetProductUnInstallInfo(IBOTProduct))
            {
                // Takes the first brace-delimited run of hex digits and dashes, so "MsiExec.exe
                // /X{AB12-CD34}" gives "{AB12-CD34}". A command containing none is skipped.
                var productCode = Regex.Match(uninstallString, @"\{[0-9A-Fa-f-]+\}").Value;
                if (string.IsNullOrEmpty(productCode))
                {
                    continue;
                }
                Log.Debug($"卸载旧版本 {uninstallString}", nameof(CheckAndUnInstallOldVersion));
                // /x removes the product with that code and /quiet hides the msiexec UI. Waiting
                // here makes each uninstall finish before the next one starts and before this
                // method returns.
                using (var process = WindowsHelper.LaunchApp("msiexec", $"/x {productCode} /quiet", true))
                {
                    process.WaitForExit();
                }
            }
        }

        public static List<Dictionary<string, string>> GetProductInfo(string keyword)
        {
            // Backslash and single quote are escaped for the WQL string literal, so "a'b" becomes
            // "a\'b". A null keyword becomes empty, giving LIKE '%%', which matches every product.
            // % and _ are left as they are and still act as LIKE wildcards.
            string escapedKeyword = (keyword ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string query = "SELECT * FROM Win32_Product WHERE Name LIKE '%" + escapedKeyword + "%'";
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection collection = searcher.Get())
            foreach (ManagementObject software in collection)
            {
                Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
                // Either value is stored as null when WMI returns none, and each product is also
                // echoed to the console.
                var identifyingNumber = software[IdentifyingNumber]?.ToString();
                var name = software[NameTag]?.ToString();
                keyValuePairs.Add(NameTag, name);
                keyValuePairs.Add(IdentifyingNumber, identifyingNumber);
                Console.WriteLine("Software: " + name + ", IdentifyingNumber: " + identifyingNumber);
                list.Add(keyValuePairs);
            }
            return list;
        }

        /// <summary>
        /// 获取所有软件信息
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetProductInfo()
        {
            // Reads the same two properties as the keyword overload, but from every Win32_Product
            // instance via ManagementClass rather than a filtered query.
            string ClassName = "Win32_Product";
            List<string> KeyList = new List<string>();
            KeyList.Add(NameTag);
            KeyList.Add(IdentifyingNumber);
            return GetMachineInfoFromManagementClass(ClassName, KeyList);
        }


        /// <summary>
        /// These strings serve both as WMI property names and as the keys of each result
        /// dictionary, so callers look values up by them.
        /// </summary>
        public const string IdentifyingNumber = "IdentifyingNumber";
        public const string NameTag = "Name";

        /// <summary>
        /// Substring matched against registry DisplayName values to find earlier installs to
        /// remove.
        /// </summary>
        public const string IBOTProduct = "iBot CE Studio";

        /// <summary>
        /// GetMachineInfoFromManagementClass  获取类中列信息
        /// </summary>
        /// <param name="ClassName">类名称</param>
        /// <param name="KeyList">列名</param>
        /// <returns>返回指定类中列</returns>
        private static List<Dictionary<string, string>> GetMachineInfoFromManagementClass(string ClassName, List<string> KeyList)
        {
            // Any failure, including one from the collection helper, is rethrown as a plain
            // Exception. Its message holds the class name, the joined keys and the original
            // exception's text, but the original is not attached as InnerException.
            List<Dictionary<string, string>> ResultList = new List<Dictionary<string, string>>();
            try
            {
                ManagementClass mc = new ManagementClass(ClassName);
                GetInfoManagementObjectCollection(mc.GetInstances(), KeyList,  ref ResultList);
            }
            catch (Exception ex)
            {
                string strError = string.Format(
                    "Error when get machine info from ManagementClass  ClassName {0} TargetNames {1} .MachineInfoHelper0000000005 exception:{2}",
                    ClassName, string.Join(",", KeyList), ex);

                throw new Exception(strError);
            }

            return ResultList;
        }

        /// <summary>
        /// GetMachineInfoFromManagementSearcher 获取类中列信息
        /// </summary>
        /// <param name="ClassName">类名称</param>
        /// <param name="KeyList">列名</param>
        /// <returns>返回指定类中列</returns>
        private static List<Dictionary<string, string>> GetMachineInfoFromManagementSearcher(string ClassName, List<string> KeyList)
        {
            List<Dictionary<string, string>> ResultList = new List<Dictionary<string, string>>();
            try
            {
                // Builds the WQL text "select * from" plus ClassName and reads the result as the
                // ManagementClass variant does, with the same error wrapping.
                ManagementObjectSearcher mc = new ManagementObjectSearcher("select * from " + ClassName);
                GetInfoManagementObjectCollection(mc.Get(), KeyList,   ref ResultList);
            }
            catch (Exception ex)
            {
                string strError = string.Format(
                    "Error when get machine info from ManagementSearcher ClassName {0} TargetNames {1} .MachineInfoHelper0000000006 exception:{2}",
                    ClassName, string.Join(",", KeyList), ex);

                throw new Exception(strError);
            }

            return ResultList;
        }


        /// <summary>
        /// GetInfoManagementObjectCollection 获取类中列信息
        /// </summary>
        /// <param name="moc">对象集合</param>
        /// <param name="KeyList">列名</param>
        /// <param name="ResultList">返回指定类中列</param>
        private static void GetInfoManagementObjectCollection(ManagementObjectCollection moc,
            List<string> KeyList,   ref List<Dictionary<string, string>> ResultList)
        {
            // lastlogKey tracks the property being read, so the error message can name the key
            // that failed.
            string lastlogKey = string.Empty;
            string lastlogValue = string.Empty;

            try
            {

                // This throw sits inside the try, so the catch below wraps it, and the caller then
                // wraps it once more.
                if (moc == null)
                {

                    string StrError =
                        "Error when get machine info from ManagementObjectCollection is ManagementObjectCollection Null  MachineInfoHelper0000000007 ";

                    throw new Exception(StrError);

                }
                foreach (ManagementObject mo in moc)
                {
                    Dictionary<string, string> SingleResult = new Dictionary<string, string>();
                    // Each object yields one dictionary with an entry per requested key, in
                    // KeyList order. A key repeated in KeyList makes Dictionary.Add throw
                    // ArgumentException, and a property the class lacks makes the indexer throw;
                    // both are wrapped below.
                    foreach (string key in KeyList)
                    {
                        PropertyData propertydata = mo.Properties[key];
                        lastlogKey = key;


                        string strvalue = String.Empty;
                        //如果返回的类型是数组，需要特殊处理
                        string[] temparry;
                        // String arrays are flattened into one bracketed value, so { "a", "b" }
                        // becomes "[a,b]". Other values use ToString, and a null value stays null.
                        if (propertydata.Value != null && (temparry = propertydata.Value as string[]) != null)
                        {
                            strvalue = "[" + String.Join(",", temparry) + "]";
                        }
                        else
                        {

                            strvalue = propertydata.Value?.ToString();

                        }

                        SingleResult.Add(lastlogKey, strvalue);
                    }
                    ResultList.Add(SingleResult);
                }
            }
            catch (Exception ex)
            {
                string strError = string.Format(
                    "Error when get machine info from ManagementObjectCollection  TargetNames:{0}  lastlogKey={1} lastlogValue={2}.MachineInfoHelper0000000008 exception:{3}",

                    string.Join(",", KeyList), lastlogKey, lastlogValue, ex);

                throw new Exception(strError);
            }
        }
    }
}
