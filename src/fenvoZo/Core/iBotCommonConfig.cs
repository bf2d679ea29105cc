/*
 * Holds installer and update settings, stored as JSON in a Configs folder under the user's
 * Documents, plus path helpers that build those folders. Load reads the file once into a shared
 * static instance under a double-checked lock and writes a default file when reading fails. On
 * every call it also refreshes the thin-version flags from the current user registry through
 * Register. Instance helpers such as GetAutoUpdateUrl read that shared instance rather than this
 * one, so Load must run first. Save writes whatever instance it is given back to the same path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using fenvoZo.Core.Model;

namespace fenvoZo.Core
{
    public class iBotCommonConfig
    {
        protected static readonly object _lock = new object();
        /// <summary>
        /// Resolves through GetPath to the Configs folder under Documents. It is initialised before
        /// the static constructor body, which relies on it.
        /// </summary>
        protected static string _configPath = iBotPath.GetPath(iBotFolderType.Configs, "FenvoZoConfiguration.json");
        public string AutoUpdateUrl { get; set; } = "https://ibot.calnovia.com/";
        public string UpdateType { get; set; }
        public string PackageVersion { get; set; }
        public string PackageJson { get; set; }
        public string ConfigVersion { get; set; }
        public bool IsLiteVersion { get; set; }
        /// <summary>
        /// true: 轻量化版本的升级工具，只用来安装主程序 
        /// false：完整版本的安装工具，用来安装核心包和其他组件的安装工具
        /// iBotOnlineInstall.exe 是轻量化版本
        /// 例如： iBotInstall.exe, iBotOnlineInstaller.exe , vc_... etc
        /// 通过 IsLiteVersion 判断是否为轻量化版本的升级工具，取值从 Register ThinVersion.ThinVersionName 的值判断
        /// </summary>
        [JsonIgnore]
        public bool IsThinVersion { get; set; }
        /// <summary>
        /// The value stored in the file is never used: Load overwrites it with IsThinVersion on
        /// every call, though it is still saved.
        /// </summary>
        public bool InstallByDownloadTool { get; set; }
        public string BTA1 { get; set; } = "";
        public List<PackageInfo> PackageInstallInfo { get; set; } = new List<PackageInfo>();
        public bool IsFlagship { get; set; } 
        //设置模块是否可用
        public List<Model.InstallModuleSettingModel> ModulesSetting { get; set; } = new List<Model.InstallModuleSettingModel>();

        /// <summary>
        /// 云平台打包
        /// </summary>
        /// <returns></returns>
        public List<InstallModuleSettingModel> InitModule()
        {
            // Returns a new default list and leaves ModulesSetting alone. Enable is not set here,
            // and modules such as OCR1, PIP and OCRWordCode carry no toolbox IDs.
            return new List<InstallModuleSettingModel>()
            {
                new InstallModuleSettingModel(){Module =InstallModuleEnum.OCR1},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.OCR2},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.ImageOCR,ToolBoxIds=new List<string>(){"iBot.Activities.Citrix"}},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.DataProcess,ToolBoxIds=new List<string>(){"iBot.Activities.Database", "iBot.Activities.DataProcess","BackgroundData","657e0644db7746e9bdbf25f6cedad327" }},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.AI,ToolBoxIds=new List<string>(){  "iBot.Activities.AI3rdParts", "iBot.Activities.AIBrain" }},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.PDF,ToolBoxIds=new List<string>(){"iBot.Activities.PDF" }},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.Mobile,ToolBoxIds=new List<string>(){"iBot.Activities.Mobile"}},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.SAP,ToolBoxIds=new List<string>(){"iBot.Activities.SAP"}},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.PIP},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.OFD,ToolBoxIds=new List<string>(){ "iBot.Activities.OFD" }},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.Flash,ToolBoxIds=new List<string>(){ "iBot.Activities.Flex" }},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.ImagePreprocess,ToolBoxIds=new List<string>(){ "cfcb652f4e4d49a19b64427ef6e55586" }},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.OCRWordCode},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.ThirdConnect,ToolBoxIds=new List<string>(){"WeChat","DingTalk","Lark","iBot.Activities.ThirdConnector"}},
                new InstallModuleSettingModel(){Module =InstallModuleEnum.Default,ToolBoxIds=new List<string>(){ "iBot.Activities.Customize","iBot.Activities.SuperAutomation", "iBot.Activities.RemoteDesktop", "iBot.Activities.FTP", "iBot.Activities.HardwareDevices" }},
            };
        }
        private static readonly string ThinVersionKey = @"SOFTWARE\Calnovia\ThinVersion";
        /// <summary>
        /// Uses the first setting for the module. A missing entry, or an exception such as a null
        /// ModulesSetting after deserialisation, yields false.
        /// </summary>
        public bool ModuleEnable(InstallModuleEnum moduleEnum)
        {
            try
            {
                var module = ModulesSetting.FirstOrDefault(x => x.Module == moduleEnum);
                if (module != null)
                {
                    return module.Enable;
                }
            }
            catch (Exception ex)
            {
                Log.Exception($"获取模块是否可用失败 {moduleEnum}", ex);
            }

            return false;
        }
        /// <summary>
        /// True only when the ThinVersionKey subkey has a value named ThinVersion whose text equals
        /// "1". For example, a DWORD 1 or a string "1" passes, while "0" or a missing key gives
        /// false. Registry errors are logged and also give false.
        /// </summary>
        public static bool IsInstallVersion()
        {// 注册表
            try
            {
                Register reg = new Register(ThinVersionKey, RegDomain.CurrentUser);
                var exist = reg.IsRegeditKeyExist(iBotBase.ThinVersionName);
                if (exist)
                {
                    var regDataJson = reg.ReadRegeditKey(iBotBase.ThinVersionName);
                    var value = regDataJson?.ToString();
                    return value == iBotBase.ThinVersion;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Exception("注册表获取是否为在线安装失败", e);
                return false;
            }
        }
        
        // 记录上次弹出消息框的时间点, 数据Key为版本号
        public Dictionary<string, DateTime> VersionsRemindTime { get; set; } = new Dictionary<string, DateTime>();


        /// <summary>
        /// Makes sure the Configs folder exists so that Save and the default write in Load can
        /// create the file. It does not create the file itself.
        /// </summary>
        static iBotCommonConfig()
        {
            if (!File.Exists(_configPath))
            {
                new FileInfo(_configPath).Directory.Create();
            }
        }

        /// <summary>
        /// The outer null test skips the lock once the config is loaded. The inner test stops two
        /// threads that both saw null from each reading the file.
        /// </summary>
        public static iBotCommonConfig Load()
        {
            try
            {
                if (_config == null)
                {
                    lock (_lock)
                    {
                        if (_config == null)
                        {
                            var str = File.ReadAllText(_configPath);
                            // A file holding a JSON null deserialises to null, so a fresh default
                            // instance is used instead.
                            var result = JsonConvert.DeserializeObject<iBotCommonConfig>(str) ?? new iBotCommonConfig();
                            _config = result;
                            return result;
                        }
                        return _config;
                    }
                }
                return _config;
            }
            catch (Exception e)
            {
                // Covers a missing or malformed file: defaults replace the cache and are written
                // out. If that write throws too, the exception escapes, but the finally block
                // still runs first.
                Log.Exception("读取配置失败，使用默认配置", e);
                _config = new iBotCommonConfig();
                var str = JsonConvert.SerializeObject(_config);
                File.WriteAllText(_configPath, str);
            }
            finally
            {
                // Runs on every call, cached or not, so the registry is read each time and both
                // flags on the shared instance are refreshed. IsThinVersion is JsonIgnore, so this
                // is its only source.
                _config.IsThinVersion = IsInstallVersion();
                _config.InstallByDownloadTool = _config.IsThinVersion; //设置全局下载工具模式
            }
            return _config;
        }
        /// <summary>
        /// Returns the fixed base address assigned below, without a trailing slash. It reads the
        /// shared instance from Load, so it throws if Load has not run.
        /// </summary>
        public string GetAutoUpdateUrl()
        {
            string updateUrl = _config.AutoUpdateUrl;

            if (!string.IsNullOrEmpty(updateUrl) && updateUrl.Last() != '/')
                updateUrl += '/';
            string url = "https://files.calnovia.com/iBotCE";
            updateUrl = url;
            return updateUrl;
        }
        /// <summary>
        /// Chooses by this instance's UpdateType: "test" in any casing, e.g. "Test", selects the
        /// test-server base, and anything else, including null, selects the normal base. In both
        /// cases a trailing slash is appended.
        /// </summary>
        public string GetAutoUpdateDownloadUrl()
        {
            string updateUrl = _config.AutoUpdateUrl;

            string url = "https://files.calnovia.com/iBotCE";
            updateUrl = url;

            if (!string.IsNullOrEmpty(UpdateType)&& UpdateType.Equals("test", StringComparison.OrdinalIgnoreCase))
            {//升级时 如果是test 测试包则去测试服务器取测试包
                 url = "https://files.calnovia.com/iBotCE_Test";
                updateUrl = url;
            }



            if (!string.IsNullOrEmpty(updateUrl) && updateUrl.Last() != '/')
                updateUrl += '/';
            return updateUrl;
        }
        /// <summary>
        /// Save the iBotCommonConfig as json string.
        /// </summary>
        /// <param name="config">the iBotCommonConfig instance that waiting for writing to json string.</param>
        public static void Save(iBotCommonConfig config)
        {
            try
            {
                // Overwrites the whole file. Failures are logged and not rethrown. The cached
                // instance from Load is not replaced, so a later Load in the same process still
                // returns the cached object.
                File.WriteAllText(_configPath, JsonConvert.SerializeObject(config));
            }
            catch (Exception e)
            {
                Log.Error("write iBotCommonConfig to json occur err: " + e.Message + "\r\n" + e.StackTrace+"  iBotCommonConfig001");
            }
        }

        /// <summary>
        /// Shared cache filled by Load; null until the first Load.
        /// </summary>
        protected static iBotCommonConfig _config;
    }


    /// <summary>
    /// One entry of PackageInstallInfo, saved together with the config.
    /// </summary>
    public class PackageInfo
    {
        public bool Installed { get; set; }
        public string PackageName { get; set; }
        public string MD5 { get; set; }
    }

    /// <summary>
    /// Plain static fields, not constants. ThinVersionName and ThinVersion are the registry value
    /// name and the expected text checked by IsInstallVersion; iBotRootPath is the folder under
    /// Documents used by iBotPath.
    /// </summary>
    public static class iBotBase
    {
        public static string iBotRootPath = "iBot.CE";

        public static string ThinVersionName = "ThinVersion";

        public static string ThinVersion = "1";
    }

    public class iBotPath
    {
        /// <summary>
        /// Builds a Configs path under Documents and appends the subfolders in order. With no
        /// arguments it equals GetPath for the Configs folder type. Nothing is created on disk.
        /// </summary>
        public static string GetConfigFolder(params string[] subFolders)
        {
            var documentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var folder = Path.Combine(documentPath, "Calnovia" , iBotBase.iBotRootPath, "Configs");
            foreach (var item in subFolders)
            {
                folder = Path.Combine(folder, item);
            }
            return folder;
        }
        
        public static string GetDownLoadFolder(params string[] subFolders)
        {
            var folder = GetTempFolder();
            foreach (var item in subFolders)
            {
                folder = Path.Combine(folder, item);
            }
            return folder;
        }

        /// <summary>
        /// 获取临时目录
        /// </summary>
        /// <returns></returns>
        public static string GetTempFolder()
        {
            // A fixed Temp folder inside the user's Downloads folder; it is not created here.
            var userPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var downloadsPath = Path.Combine(userPath,"Downloads");
            return Path.Combine(downloadsPath, "Calnovia", "Temp");
        }

        public static string GetTempPath(string extension = "")
        {
            var folder = GetTempFolder();
            // Each call gives a new GUID-named path. extension is appended as it is, so it needs
            // its leading dot, e.g. ".zip".
            return Path.Combine(folder, Guid.NewGuid().ToString() + extension);
        }

        /// <summary>
        /// 拼接资源路径
        /// </summary>
        /// <param name="folderType"></param>
        /// <param name="combines"></param>
        /// <returns></returns>
        public static string GetPath(iBotFolderType folderType, params string[] combines)
        {
            // The folder comes first, then each combine in order. Path.Combine restarts from any
            // rooted element, so an absolute combine replaces everything before it.
            var folder = GetPath(folderType);
            List<string> waitCombinePaths = new List<string>();
            waitCombinePaths.Add(folder);
            waitCombinePaths.AddRange(combines);
            return Path.Combine(waitCombinePaths.ToArray());
        }
        /// <summary>
        /// 获取资源路径
        /// </summary>
        /// <param name="folderType"></param>
        /// <returns></returns>
        public static string GetPath( iBotFolderType folderType)
        {
            var documentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The enum member's name becomes the folder name. Example: Configs gives a Configs
            // folder under the root folder in Documents.
            return Path.Combine(documentPath, "Calnovia" , iBotBase.iBotRootPath, folderType.ToString());
        }
    }
}
