/*
 * Fills the base component model with fixed values for the WebView2 runtime installer executable,
 * preset with IsSelected true and IsEnableChange false.
 */
using System;

namespace fenvoZo.Installer
{
    class WebView2Installer : Model.CompInfoModel
    {
        public WebView2Installer() : base()
        {
            SizeMB = 114;
            CompName = "图表插件";
            this.IsSelected = true;
            this.IsEnableChange = false;
            CompDescription = $"必要的图表插件，支持界面的可视化显示。{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "MicrosoftEdgeWebView2RuntimeInstallerX64.exe";
        }
    }
}
