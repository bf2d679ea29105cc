/*
 * Describes the offline text-recognition component for short text. It is a zip that Install unzips
 * into its TargetFolder under the install folder, and it starts unselected.
 */
using System;

namespace fenvoZo.Installer.Installers
{
    /// <summary>
    /// 低精度的离线文字识别库
    /// </summary>
    class Capture2TextInstaller:Model.CompInfoModel
    {
        public Capture2TextInstaller()
        {
            this.SizeMB = 184;
            this.CompName = "低精度文字识别";
            this.CompDescription = $"支持文字识别相关的功能。适用于短文本识别{Environment.NewLine}";
            this.UnzipToInstallFolder = true;
            this.TargetFolder = "Capture2Text";
            this.FileName = "Capture2Text.zip";
        }
    }
}
