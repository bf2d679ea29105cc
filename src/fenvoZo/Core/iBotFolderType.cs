namespace fenvoZo.Core
{
    /// <summary>
    /// 资源文件夹类型，名称即文件夹名
    /// </summary>
    public enum iBotFolderType
    {
        /// <summary>
        /// Renaming this member changes the config folder path, and settings saved under the old
        /// name are no longer found.
        /// </summary>
        Configs,
    }
}
