/*
 * Fills the base component model with fixed values for the PDF table package: 193 MB, name,
 * description, PdfConverter.zip, and JustCopyToPackageFolder set.
 */
using System;

namespace fenvoZo.Installer
{
    class PdfConverterInstaller : Model.CompInfoModel
    {
        public PdfConverterInstaller() : base()
        {
            SizeMB = 193;
            CompName = "PDF表格识别";
            CompDescription = $"支持PDF的表格提取功能{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "PdfConverter.zip";
        }
    }
}
