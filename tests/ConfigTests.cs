/*
 * Tests iBotCommonConfig's file round trip, its fallback to defaults on a bad file, its registry
 * thin-version flag and the iBotPath helpers. ConfigAccess inherits the static cache and file
 * path, so a test can drop the cached instance and read the file again. Each test starts and ends
 * by deleting the file and cache. Dispose also removes the registry key, so tests don't see each
 * other's state.
 */
using System;
using System.IO;
using fenvoZo.Core;
using fenvoZo.Core.Model;
using Microsoft.Win32;
using Xunit;

namespace fenvoZo.Tests
{
    /// <summary>Reaches iBotCommonConfig's cached instance and file, as a later start of the program would.</summary>
    public class ConfigAccess : iBotCommonConfig
    {
        public static string FilePath => _configPath;

        public static iBotCommonConfig Reload()
        {
            // With the cache emptied, Load cannot hand back the instance it already holds and must
            // read the file.
            _config = null;
            return Load();
        }

        public static void Reset()
        {
            // File.Delete does nothing when the file is absent, so Reset also works on a clean
            // start.
            File.Delete(_configPath);
            _config = null;
        }
    }

    public class ConfigTests : IDisposable
    {
        const string ThinKey = @"SOFTWARE\Calnovia\ThinVersion";
        static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public ConfigTests()
        {
            TestEnv.Init();
            ConfigAccess.Reset();
        }

        public void Dispose()
        {
            // False means no error when the key was never created.
            Registry.CurrentUser.DeleteSubKeyTree(ThinKey, false);
            ConfigAccess.Reset();
        }

        [Fact]
        public void SaveAndLoad_RoundTripModulesAndUpdateType()
        {
            var config = iBotCommonConfig.Load();
            Assert.True(File.Exists(ConfigAccess.FilePath));
            config.UpdateType = "Test";
            // PDF is switched on so the test can check that both an enabled and a disabled module
            // survive the save.
            config.ModulesSetting = config.InitModule();
            config.ModulesSetting.Find(x => x.Module == InstallModuleEnum.PDF).Enable = true;
            iBotCommonConfig.Save(config);

            var loaded = ConfigAccess.Reload();

            Assert.NotSame(config, loaded);
            Assert.Equal(15, loaded.ModulesSetting.Count);
            Assert.True(loaded.ModuleEnable(InstallModuleEnum.PDF));
            Assert.False(loaded.ModuleEnable(InstallModuleEnum.SAP));
            // UpdateType "Test" selects the test download folder; changing it to "release" selects
            // the published one.
            Assert.Equal("https://files.calnovia.com/iBotCE", loaded.GetAutoUpdateUrl());
            Assert.Equal("https://files.calnovia.com/iBotCE_Test/", loaded.GetAutoUpdateDownloadUrl());
            loaded.UpdateType = "release";
            Assert.Equal("https://files.calnovia.com/iBotCE/", loaded.GetAutoUpdateDownloadUrl());
        }

        [Fact]
        public void Load_ReplacesAnUnreadableOrEmptyFileWithDefaults()
        {
            // Malformed JSON must not throw: Load falls back to defaults, and a fresh reload
            // agrees with them.
            File.WriteAllText(ConfigAccess.FilePath, "{ not json");

            var config = iBotCommonConfig.Load();

            Assert.Equal("https://ibot.calnovia.com/", config.AutoUpdateUrl);
            Assert.False(config.ModuleEnable(InstallModuleEnum.OCR1));
            Assert.Equal(config.AutoUpdateUrl, ConfigAccess.Reload().AutoUpdateUrl);
            File.WriteAllText(ConfigAccess.FilePath, "");
            Assert.Equal("https://ibot.calnovia.com/", ConfigAccess.Reload().AutoUpdateUrl);
        }

        [Fact]
        public void IsInstallVersion_ReadsThinVersionFromTheRegistry()
        {
            // With no key the result is false, "0" also gives false, and only "1" gives true here.
            Assert.False(iBotCommonConfig.IsInstallVersion());
            using (var key = Registry.CurrentUser.CreateSubKey(ThinKey))
                key.SetValue("ThinVersion", "0");
            Assert.False(iBotCommonConfig.IsInstallVersion());
            using (var key = Registry.CurrentUser.CreateSubKey(ThinKey))
                key.SetValue("ThinVersion", "1");
            Assert.True(iBotCommonConfig.IsInstallVersion());

            // Load carries the registry flag into both IsThinVersion and InstallByDownloadTool.
            var config = iBotCommonConfig.Load();
            Assert.True(config.IsThinVersion);
            Assert.True(config.InstallByDownloadTool);
        }

        [Fact]
        public void Paths_AreUnderTheUsersCalnoviaFolders()
        {
            Assert.Equal(Path.Combine(Home, "Calnovia", "iBot.CE", "Configs", "a", "b.json"), iBotPath.GetConfigFolder("a", "b.json"));
            Assert.Equal(iBotPath.GetConfigFolder("b.json"), iBotPath.GetPath(iBotFolderType.Configs, "b.json"));
            Assert.Equal(Path.Combine(Home, "Downloads", "Calnovia", "Temp"), iBotPath.GetTempFolder());
            Assert.Equal(Path.Combine(iBotPath.GetTempFolder(), "1.0"), iBotPath.GetDownLoadFolder("1.0"));
            var temp = iBotPath.GetTempPath(".zip");
            Assert.Equal(iBotPath.GetTempFolder(), Path.GetDirectoryName(temp));
            Assert.EndsWith(".zip", temp);
            // Each GetTempPath call gives a new file name with the requested extension.
            Assert.NotEqual(temp, iBotPath.GetTempPath(".zip"));
        }
    }
}
