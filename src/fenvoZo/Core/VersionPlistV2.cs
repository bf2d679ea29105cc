/*
 * Shape of a v2 version manifest: a manifest version, a metadata object holding the package
 * version, and an entry per file with its path, MD5 and index.
 */
namespace fenvoZo.Core
{
    /// <summary>
    /// v2格式plist：版本信息及文件列表
    /// </summary>
    public class VersionPlistV2
    {
        public string ManifestVersion { get; set; }
        public Metadata Metadata { get; set; }
        public VFileInfo[] Files { get; set; }
    }

    public class Metadata
    {
        public string Version { get; set; }
    }

    public class VFileInfo
    {
        // 文件内相对路径
        public string FileName { get; set; }
        public string MD5 { get; set; }
        public int Index { get; set; }
    }
}
