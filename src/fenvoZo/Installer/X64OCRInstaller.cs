/*
 * Fills the base component model with fixed values for the text-recognition package: 675 MB, name,
 * description, X64OCR.zip, and JustCopyToPackageFolder set.
 */
using System;

namespace fenvoZo.Installer
{
    class X64OCRInstaller : Model.CompInfoModel
    {
        public X64OCRInstaller() : base()
        {
            SizeMB = 675;
            CompName = "文字识别";
            CompDescription = $"1、短文识别{Environment.NewLine}2、验证码识别{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "X64OCR.zip";
        }
    }
}
