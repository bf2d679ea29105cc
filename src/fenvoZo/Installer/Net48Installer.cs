/*
 * Fills the base component model with fixed values for the .NET Framework 4.8 installer
 * executable, preset with IsSelected true and IsEnableChange false.
 */
using System;

namespace fenvoZo.Installer
{
    class Net48Installer : Model.CompInfoModel
    {
        public Net48Installer() : base()
        {
            SizeMB = 115;
            CompName = "Net48环境";
            this.IsSelected = true;
            this.IsEnableChange = false;
            CompDescription = $"必要的环境文件，是程序可以运行起来。{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "NDP48-x86-x64-AllOS-ENU.exe";
        }
    }
}
