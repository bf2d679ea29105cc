/*
 * Fills the base component model with fixed values for one package: 730 MB, name, description,
 * airecord.zip, and JustCopyToPackageFolder set.
 */
using System;

namespace fenvoZo.Installer
{
    class AIRecordInstaller : Model.CompInfoModel
    {
        public AIRecordInstaller() : base()
        {
            SizeMB = 730;
            CompName = "AI录制";
            CompDescription = $"1、通过AI识别控件{Environment.NewLine}2、录制并生成流程{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "airecord.zip";
        }
    }
}
