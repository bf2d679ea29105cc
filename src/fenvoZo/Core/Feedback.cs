/*
 * Generic result wrappers pairing a success flag and message with typed data; UpdateFeedback adds
 * no members of its own.
 */
namespace fenvoZo.Core
{
    /// <summary>
    /// 操作结果：是否成功、提示信息及返回数据
    /// </summary>
    public class Feedback<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    /// <summary>
    /// 升级接口的操作结果
    /// </summary>
    public class UpdateFeedback<T> : Feedback<T>
    {
    }
}
