/*
 * Wraps the HTTP steps of an application-package upload to the server at domain. preUpload posts a
 * version list and gets back the files the server still needs, uploadRelFile sends one such file
 * with its descriptor, and composeApplicationPackage submits the collected upload results. Callers
 * run them in that order and pass preUpload's plistLogicFileId and version on to compose. Each
 * call sends bta1 as Authorization, falling back to a fixed default when it is empty, and honours
 * the shared NotUseProxy switch. Errors are caught and reported through the returned Feedback
 * rather than thrown.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace fenvoZo.Core
{
    public class UploadClient
    {
        /// <summary>
        /// 获取需要从客户端上传的文件
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="pListV2Path"></param>
        /// <returns></returns>
        public static Feedback<PackageVersionData> GetNeedUploadFiles(string domain,string bta1, string pListV2Path)
        {
            // Success needs an HTTP 200 whose parsed body reports success and carries data. On any
            // other status nothing is assigned, so the Feedback keeps its initial state and gets
            // no Message.
            Feedback<PackageVersionData> feedbackData = new Feedback<PackageVersionData>();
            // An empty or null bta1 is replaced by a fixed default so the request still carries an
            // Authorization header.
            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerACCESS_TOKEN_PLACEHOLDER";
            }
            try
            {
                var client = new RestClient(domain);
                var request = new RestRequest("applicationPackageController/v2/preUpload", Method.POST);
                if (NotUseProxy)
                {
                    client.NoProxy(true);
                }
                request.AddHeader("Authorization", bta1);
                request.AddHeader("Content-Type", "multipart/form-data");
                // The version list goes as a multipart file part named plistJsonFile.
                request.AddFile("plistJsonFile", pListV2Path, "application/octet-stream");
                var response = client.Execute(request);
                Log.Debug("检查完整性 请求接口 domain" + domain + " /applicationPackageController/v2/preUpload " + pListV2Path + " " + response.Content);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responseData = response.Content.FromJson<ResponseDataBase<PackageVersionData>>();
                    feedbackData.Success = responseData != null && responseData.IsSuccess() && responseData.data != null;
                    if (feedbackData.Success)
                    {
                        feedbackData.Data = responseData.data;
                        Log.Debug("检查完整性请求成功，获取到待上传列表");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"检查完整性异常:{ex}");
                // The full exception text, stack trace included, becomes the Message returned to
                // the caller.
                feedbackData.Message = $"检查完整性异常:{ex}";
            }

            return feedbackData;
        }

        /// <summary>
        ///  创建后台版本 创建的版本需要验证md5
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="checkData"></param>
        /// <returns></returns>
        public static Feedback<PackageVersionData> ComposeAppPackage(string domain, string bta1, ComposeDataInfo checkData)
        {
            // Reports Success only when the server answers 200 and the parsed body says IsSuccess.
            // Any other outcome leaves Success unset and no Message.
            Feedback<PackageVersionData> feedbackData = new Feedback<PackageVersionData>();
            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerACCESS_TOKEN_PLACEHOLDER";
            }
            try
            {
                var client = new RestClient(domain);
                var request = new RestRequest("applicationPackageController/v2/composeApplicationPackage", Method.POST);

                if (NotUseProxy)
                {
                    client.NoProxy(true);
                }
                request.AddHeader("Authorization", bta1);

                request.AddHeader("Content-Type", "application/json");
                // The body always sends type "5" and manifestVersion "V2_0".
                // checkData.manifestVersion is not sent, and VersionName repeats
                // applicationPackageVersion.
                var param = new
                {
                    plistLogicFileId = checkData.plistLogicFileId,
                    applicationPackageVersion = checkData.applicationPackageVersion,
                    needUploadFiles = checkData.needUploadFiles,
                    type = "5",
                    manifestVersion = "V2_0",
                    VersionName = checkData.applicationPackageVersion,
                };
                var jsonBody = param.ToJson();
                request.AddJsonBody(jsonBody);
                Log.Debug("创建后台版本 body" + jsonBody);
                var response = client.Execute(request);
                // The null-conditional check turns a null parse result into a failure instead of
                // an exception.
                if (response.StatusCode == HttpStatusCode.OK && response.Content.FromJson<ResponseDataBase<object>>()?.IsSuccess() == true)
                {
                    feedbackData.Success = true;
                    feedbackData.Message = "创建后台版本成功";
                    Log.Debug("创建后台版本成功");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"创建后台版本异常:{ex}");
                feedbackData.Message = $"创建后台版本异常:{ex}";
            }

            return feedbackData;
        }

        /// <summary>
        /// A process-wide switch read by every request in this class. When true, each RestClient
        /// bypasses any proxy, so set it before an upload starts for all calls to behave alike.
        /// </summary>
        public static bool NotUseProxy = false;

        /// <summary>
        /// Calls UploadItemFileAsync until one attempt succeeds. The loop runs while retryIndex
        /// &lt;= retryMax, so the default of 3 allows up to 4 attempts, with no pause between them.
        /// The last attempt's Feedback is returned either way. A negative retryMax makes no attempt
        /// and returns a fresh Feedback.
        /// </summary>
        public static async Task<Feedback<ResponseUploadFileInfo>> UploadItemFileReTryAsync(string domain, string bta1, string filePath, FileDescriptor jsonInfo, int retryMax = 3)
        {
            var uploadSuccess = new Feedback<ResponseUploadFileInfo>();
            int retryIndex = 0;
            while (retryIndex <= retryMax)
            {
                uploadSuccess = await UploadItemFileAsync(domain, bta1, filePath, jsonInfo);
                if (uploadSuccess.Success)
                {
                    break;
                }
                Log.Debug($"上传文件重试 {retryIndex}");
                retryIndex++;
            }

            return uploadSuccess;
        }

        /// <summary>
        /// Uploads one file as two multipart parts: the bytes as uploadFileData, and as uploadFile
        /// a JSON file holding a ResponseUploadFileInfo that wraps jsonInfo. That JSON is written
        /// under a temp folder named by the current time down to six fractional-second digits, and
        /// the finally block deletes it whatever the outcome. On success, Data holds the server's
        /// ResponseUploadFileInfo, which callers pass on to ComposeAppPackage.
        /// </summary>
        public static async Task<Feedback<ResponseUploadFileInfo>> UploadItemFileAsync(string domain, string bta1, string filePath, FileDescriptor jsonInfo)
        {
            Feedback<ResponseUploadFileInfo> uploadFeedback = new Feedback<ResponseUploadFileInfo>();
            var mockDataPath = Path.Combine(Path.GetTempPath(), "zalvaZoTemp", DateTime.Now.ToString("yyyyMMddHHmmssffffff"), "mockDataPath.json");
            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerACCESS_TOKEN_PLACEHOLDER";
            }
            try
            {

                // Creating FileInfo does not touch the disk. A missing file surfaces when Length
                // is read below, and that exception lands in the catch.
                var fileInfo = new FileInfo(filePath);
                var client = new RestClient(domain);
                var request = new RestRequest("applicationPackageController/v2/uploadRelFile", Method.POST);
                // This sets the allowed TLS versions for the whole process, not just this client,
                // and they stay in effect for later requests.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                client.Timeout = -1;
                if (NotUseProxy)
                {
                    client.NoProxy(true);
                }
                request.AddHeader("Authorization", bta1);
                request.AddFile("uploadFileData", fileInfo.FullName, "application/octet-stream");
                Log.Debug($"上传文件 文件大小[{fileInfo.Length}]");
                var mockFilPath = Path.GetDirectoryName(mockDataPath);
                if (!Directory.Exists(mockFilPath))
                {
                    Directory.CreateDirectory(mockFilPath);
                }
                // relLogicFileId keeps its default of 0 in this request payload.
                var requestData = new ResponseUploadFileInfo() { fileDescriptor = jsonInfo };
                var requestDataJson = requestData.ToJson();
                File.WriteAllText(mockDataPath, requestDataJson);
                request.AddFile("uploadFile", mockDataPath, "application/json");
                Log.Debug("上传文件 请求接口 domain " + domain + " /applicationPackageController/v2/uploadRelFile body" + requestDataJson + " ");
                Stopwatch sw = Stopwatch.StartNew();
                var response = client.Execute(request);
                sw.Stop();
                Log.Debug($"上传文件结束 耗时{sw.Elapsed.TotalSeconds}秒");
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Log.Debug($"{response.Content}");
                    var responseData = response.Content.FromJson<ResponseDataBase<ResponseUploadFileInfo>>();
                    uploadFeedback.Success = responseData.IsSuccess();
                    if (uploadFeedback.Success)
                    {
                        uploadFeedback.Data = responseData.data;
                        Log.Debug("上传文件成功");
                    }
                }
                else
                {
                    // A non-200 status is only logged: Message stays unset, so callers see just
                    // Success false.
                    Log.Error("上传文件失败 " + response.ErrorMessage);
                }



            }
            catch (Exception ex)
            {
                Log.Error($"上传文件异常:{ex}");
                uploadFeedback.Message = $"上传文件异常:{ex}";
            }
            finally
            {
                // Deletion errors are logged and swallowed so they never replace the upload result
                // already decided above.
                try
                {
                    if (File.Exists(mockDataPath))
                    {
                        Log.Debug("删除临时文件开始:" + mockDataPath);
                        File.Delete(mockDataPath);
                        Log.Debug("删除临时文件结束:" + mockDataPath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"删除临时失败:{mockDataPath} {ex}");

                }
            }

            return uploadFeedback;
        }


    }
    /// <summary>
    /// The data part of the preUpload response: the files the server still needs, plus the
    /// plistLogicFileId and version that ComposeAppPackage must send back.
    /// </summary>
    public class PackageVersionData
    {
        public string manifestVersion { get; set; }
        public string applicationPackageVersion { get; set; }
        public FileDescriptor[] needUploadFiles { get; set; }
        public int plistLogicFileId { get; set; }
    }
    /// <summary>
    /// Input to ComposeAppPackage. It has the same shape as PackageVersionData, except that
    /// needUploadFiles holds the per-file upload results rather than bare descriptors.
    /// </summary>
    public class ComposeDataInfo
    {
        public string manifestVersion { get; set; }
        public string applicationPackageVersion { get; set; }
        public ResponseUploadFileInfo[] needUploadFiles { get; set; }
        public int plistLogicFileId { get; set; }
    }
    public class Plistlogicfile
    {
        public int creatorId { get; set; }
        public object updatorId { get; set; }
        public string createTime { get; set; }
        public string updateTime { get; set; }
        public bool deleted { get; set; }
        public int version { get; set; }
        public int id { get; set; }
        public string fileName { get; set; }
        public object jsonString { get; set; }
    }


    /// <summary>
    /// Used both as the JSON payload sent with each upload and as the result the server returns for
    /// it.
    /// </summary>
    public class ResponseUploadFileInfo
    {
        public int relLogicFileId { get; set; }
        public FileDescriptor fileDescriptor { get; set; }
    }

    public class FileDescriptor
    {
        [JsonProperty("@classType")]
        public string classType { get; set; }
        public string fileName { get; set; }
        public string index { get; set; }
        public string md5 { get; set; }
    }
}
