/*
 * Three plain string properties, null until set; nothing here checks that the folders or the app
 * name exist.
 */
namespace fenvoZo.Core.Model
{
    /// <summary>
    /// 升级信息：下载目录、安装目录及重启的主程序
    /// </summary>
    public class UpdateInfoModel
    {
        public string CopyFromPath { get; set; }
        public string CopyToPath { get; set; }
        public string AppName { get; set; }
    }
}
