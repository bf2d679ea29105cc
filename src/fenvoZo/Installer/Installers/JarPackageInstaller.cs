/*
 * Describes the PDF-handling component, a zip unzipped into its TargetFolder under the install
 * folder. It starts unselected, so Simple mode leaves it out.
 */
using fenvoZo.Installer.Model;
using System;

namespace fenvoZo.Installer.Installers
{
    /// <summary>
    /// PDF操作
    /// </summary>
    class JarPackageInstaller:CompInfoModel
    {
        public JarPackageInstaller()
        {
            SizeMB = 249;
            CompName = "PDF";
            CompDescription = $"用于支持对PDF文件的操作{Environment.NewLine}";

            this.UnzipToInstallFolder = true;
            this.TargetFolder = "JARPackage";
            this.FileName = "JARPackage.zip";
        }
    }
}
