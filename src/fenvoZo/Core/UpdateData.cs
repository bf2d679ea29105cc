/*
 * Defines the JSON shapes exchanged with the update service. These are the list request, the paged
 * response envelope and its records, and the per-file entries that a record's correspondenceJson
 * decodes into. Property names are lowercase to match the JSON keys directly.
 */
using Newtonsoft.Json;

namespace fenvoZo.Core
{
    public class QueryRequestData
    {
        /*
        "pageParam":{"pageNo":1,"pageSize":10},"name":null,"clientType":2,"fieldName":null,"sort":null
        */
        public Pageparam pageParam { get; set; }
        public string name { get; set; }
        public int clientType { get; set; }
        public string fieldName { get; set; }
        public string sort { get; set; }
    }

    public class Pageparam
    {
        public int pageNo { get; set; }
        public int pageSize { get; set; }
    }

    /// <summary>
    /// Generic response envelope; T is the payload type, e.g. QueryResponseData for the package
    /// list.
    /// </summary>
    public class ResponseDataBase<T>
    {

        /*
        {"code":"0","msg":"成功","data":{"records":[{"pageSize":10,"pageNum":1,"fieldName":null,"sort":null,"id":"109","md5":"md5-3354dd14-8027-45d9-b5d7-14296df08f5b","clientType":1,"pubTime":null,"supportedMinVersion":null,"supportedMaxVersion":null,"targetVersion":"2.0.1.1773","url":"","originalFileMd5":"5791dc86f24fd89c0b875b3d2798829d","name":"2.0.1.1773","description":null,"creatorId":1,"createTime":"2024-04-08 15:04:59","updateTime":"2024-04-08 15:04:59","updatorId":1,"deleted":0,"packageStatus":null,"packageStatusList":null,"currentVersion":null}],"total":10,"size":10,"current":1,"orders":[],"searchCount":true,"pages":1}}
*/

        //全局服务版本
        public string serverVersion { get; set; }
        public int code { get; set; }
        public string msg { get; set; }
        public T data { get; set; }

        /// <summary>
        /// Success means a numeric code of 0; Json.NET converts a quoted "0" in the JSON into this
        /// int.
        /// </summary>
        public bool IsSuccess() { return code == 0; }


    }

    /// <summary>
    /// One page of results: records holds the items, while total, pages and current describe the
    /// whole query.
    /// </summary>
    public class QueryResponseData
    {
        public VersionItemData[] records { get; set; }
        public int total { get; set; }
        public int size { get; set; }
        public int current { get; set; }
        public string[] orders { get; set; }
        public bool searchCount { get; set; }
        public int pages { get; set; }
    }
    public class VersionItemData
    {
        public string md5 { get; set; }
        public int clientType { get; set; }

        public string targetVersion { get; set; }
        public string url { get; set; }
        public string originalFileMd5 { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string createTime { get; set; }

        public string updateTime { get; set; }

        public string packageStatus { get; set; }
        /// <summary>
        /// A JSON array kept as a string; its items match VersionFileItemData.
        /// </summary>
        public string correspondenceJson { get; set; }

        /// <summary>
        /// Only a null or empty string counts as empty; an array text "[]" returns false.
        /// </summary>
        public bool IsEmptyFileList()
        {
            if (string.IsNullOrEmpty(correspondenceJson)) { return true; }
            return false;
        }
    }

    public class VersionFileItemData
    {
        /// <summary>
        /// Excluded from serialization, so it is set locally and never sent or read from JSON.
        /// </summary>
        [JsonIgnore]
        public string fullPath { get; set; }
        // 文件内相对路径
        public string path { get; set; }
        public string md5 { get; set; }
        // 存储库文件HashId
        public int fileId { get; set; }
    }
}
