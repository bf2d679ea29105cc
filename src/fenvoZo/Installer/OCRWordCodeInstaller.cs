/*
 * Fills the base component model with fixed values for the form-recognition package: 197 MB, name,
 * description, ocrwordcode.zip, and JustCopyToPackageFolder set.
 */
using System;

namespace fenvoZo.Installer
{
    class OCRWordCodeInstaller : Model.CompInfoModel
    {
        public OCRWordCodeInstaller() : base()
        {
            SizeMB = 197;
            CompName = "表单识别工具";
            CompDescription = $"支持自定义表单OCR识别{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "ocrwordcode.zip";
        }
    }
}
