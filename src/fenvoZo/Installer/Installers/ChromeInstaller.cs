/*
 * Describes the embedded browser component, a zip that Install unzips into its TargetFolder under
 * the install folder.
 */
using System;

namespace fenvoZo.Installer.Installers
{
    /// <summary>
    /// 谷歌浏览器安装
    /// </summary>
    class ChromeInstaller : Model.CompInfoModel
    {
        public ChromeInstaller() {
            this.SizeMB = 215;
            this.CompName = "Chrome";
            // Starting selected and locked means it is installed in every mode, because Simple
            // mode selects exactly the locked entries.
            this.IsSelected = true;
            this.IsEnableChange = false;                         //不能修改此选项及选项值
                this.CompDescription = $"内嵌的谷歌浏览器，没有本地缓存的干扰，干净稳定。{Environment.NewLine}";

            this.UnzipToInstallFolder = true;
            this.TargetFolder = "ChromeProtable";
            this.FileName = "ChromeProtable.zip";
        }

    }
}
