/*
 * Lists fifteen installable feature modules; Default is the zero value that an unset Module
 * property holds.
 */
namespace fenvoZo.Core.Model
{
    /// <summary>
    /// 可安装的功能模块
    /// </summary>
    public enum InstallModuleEnum
    {
        Default,
        OCR1,
        OCR2,
        ImageOCR,
        DataProcess,
        AI,
        PDF,
        Mobile,
        SAP,
        PIP,
        OFD,
        Flash,
        ImagePreprocess,
        OCRWordCode,
        ThirdConnect,
    }
}
