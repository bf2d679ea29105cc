/*
 * FileStream that creates or overwrites a file for exclusive writing and raises Progress after
 * each array Write. CurrentSize holds the running byte total.
 */
using System;
using System.IO;

namespace fenvoZo.Core
{
    /// <summary>
    /// 写入文件时通过 Progress 通知已写入的大小
    /// </summary>
    public class HikFileStream : FileStream
    {
        public event EventHandler Progress;

        public long CurrentSize { get; private set; }

        public HikFileStream(string path) : base(path, FileMode.Create, FileAccess.Write, FileShare.None)
        {
        }

        public override void Write(byte[] array, int offset, int count)
        {
            base.Write(array, offset, count);
            // Added only after base.Write returns, so a write that throws leaves the count
            // unchanged.
            CurrentSize += count;
            Progress?.Invoke(this, EventArgs.Empty);
        }
    }
}
