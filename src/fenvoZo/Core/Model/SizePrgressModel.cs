/*
 * Tracks one file's size in bytes (All) and whether its download has finished.
 */
namespace fenvoZo.Core.Model
{
    /// <summary>
    /// 单个文件的下载进度：文件Id、文件大小、是否已下载
    /// </summary>
    public class SizePrgressModel
    {
        public int FileId { get; set; }
        public long All { get; set; }
        public bool HasDownload { get; set; }
    }
}
