/*
 * Fills the base component model with fixed values for the image-processing package: 288 MB, name,
 * description, image_preprocess.zip, and JustCopyToPackageFolder set.
 */
using System;

namespace fenvoZo.Installer
{
    class ImagePreprocessInstaller : Model.CompInfoModel
    {
        public ImagePreprocessInstaller() : base()
        {
            SizeMB = 288;
            CompName = "图片处理";
            CompDescription = $"支持图像预处理功能、旋转、二值化、降噪、去水印等功能{Environment.NewLine}";
            JustCopyToPackageFolder = true;
            FileName = "image_preprocess.zip";
        }
    }
}
