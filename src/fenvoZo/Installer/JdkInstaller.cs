/*
 * Fills the base component model with fixed values for the Java zip package, and presets it with
 * IsSelected true and IsEnableChange false.
 */
using System;

namespace fenvoZo.Installer
{
    class JdkInstaller : Model.CompInfoModel
    {
        public JdkInstaller() : base()
        {
            SizeMB = 230;
            CompName = "系统组件";
            this.IsSelected = true;
            this.IsEnableChange = false;
            CompDescription = $"必要的系统组件{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "java-1.8.0-openjdk-1.8.0.322-2.b06.dev.redhat.windows.x86_64.zip";
        }
    }
}
