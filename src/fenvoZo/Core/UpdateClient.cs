/*
 * Talks to a remote update service over HTTP. It fetches the package list, downloads or uploads
 * files, and measures file sizes before a download. Every method builds its own RestClient or
 * HttpClient. Each one reads the shared static NotUseProxy and TimeOut settings when it builds
 * that client, so changing them affects only calls made afterwards. Results are wrapped in
 * UpdateFeedback, which has Success, Data and Message. Most methods catch their exceptions and put
 * the text into Message instead of throwing. GetFilesSize is the exception: it lets failures
 * propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using RestSharp;

namespace fenvoZo.Core
{
    public static class UpdateClient
    {
         /// <summary>
         /// Process-wide switch read by every request method; when true, NoProxy(true) is applied
         /// to the RestClient or HttpClientHandler before the request is sent.
         /// </summary>
         public static bool NotUseProxy = false;
        /// <summary>
        /// Shared request timeout: RestSharp clients get it in milliseconds (30 s becomes 30000),
        /// HttpClient gets the TimeSpan directly, and DownloadShowProgress also uses it for its own
        /// CancellationTokenSource.
        /// </summary>
        public static TimeSpan TimeOut = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Delegates to GetListFromCEUrl with timeOutS left at -1, so the shared TimeOut applies.
        /// </summary>
        public static async Task<UpdateFeedback<QueryResponseData>> CheckUpdateListAsync(String domain, String bta1, String version = "")
        {
            return await GetListFromCEUrl(domain, bta1, version);
        }

        /// <summary>
        /// Builds a package list from an embedded JSON literal without any network call; since
        /// nothing is awaited, the task completes synchronously and Success is always true unless
        /// deserialization throws.
        /// </summary>
        public static async Task<UpdateFeedback<QueryResponseData>> DefaultCEList()
        {
            UpdateFeedback<QueryResponseData> updateFeedback = new UpdateFeedback<QueryResponseData>();

            // Each record's correspondenceJson is a JSON array escaped inside a string, whose
            // items carry md5, path and fileId like VersionFileItemData, so after this parse it is
            // still a plain string.
            string defaultJson = $@"{{""code"":""0"",""msg"":""成功"",""data"":{{""records"":[{{""pageSize"":10,""pageNum"":1,""fieldName"":null,""sort"":null,""id"":""474"",""md5"":""md5-45fee4d5-2aae-4d9d-8383-caca34977cc9"",""clientType"":5,""pubTime"":null,""supportedMinVersion"":null,""supportedMaxVersion"":null,""targetVersion"":""9.9.0.21587"",""url"":null,""originalFileMd5"":null,""name"":""9.9.0.21552"",""description"":null,""creatorId"":1,""createTime"":""2025-01-08 12:53:08"",""updateTime"":""2025-01-08 12:53:08"",""updatorId"":1,""deleted"":0,""packageStatus"":""Publish"",""packageStatusList"":null,""currentVersion"":null,""correspondenceJson"":""[{{\""md5\"":\""74e3aa67615ae54239f7da33e9868318\"",\""path\"":\""Capture2Text.zip\"",\""fileId\"":1}},{{\""md5\"":\""fb021ba150f387c378ef474dcb7b9e49\"",\""path\"":\""ChromeProtable.zip\"",\""fileId\"":2}},{{\""md5\"":\""dd018283d1e663cbf8955164e0ede4d3\"",\""path\"":\""iBot.Micro.Service.exe\"",\""fileId\"":3}},{{\""md5\"":\""a716b65a7e152326590f684c724ac96b\"",\""path\"":\""iBotStudioThinInstaller.msi\"",\""fileId\"":4}},{{\""md5\"":\""accbc630dd81b5d7b82923ed934e1775\"",\""path\"":\""image_preprocess.zip\"",\""fileId\"":5}},{{\""md5\"":\""09ddff2431844415f9b66995744e913a\"",\""path\"":\""JARPackage.zip\"",\""fileId\"":6}},{{\""md5\"":\""56d04e4b9656be7145e43fe1720e1c15\"",\""path\"":\""java-1.8.0-openjdk-1.8.0.322-2.b06.dev.redhat.windows.x86_64.zip\"",\""fileId\"":7}},{{\""md5\"":\""17e78568ba5d17c0086c2efc838fcae4\"",\""path\"":\""MicrosoftEdgeWebView2RuntimeInstallerX64.exe\"",\""fileId\"":8}},{{\""md5\"":\""e8ecc153be9e7be02d6186c4f42a3b13\"",\""path\"":\""ocrwordcode.zip\"",\""fileId\"":9}},{{\""md5\"":\""548a114b19dc5bc530c3b06f0a652140\"",\""path\"":\""PdfConverter.zip\"",\""fileId\"":10}},{{\""md5\"":\""2309ca5229fb60197d064b2ef067c188\"",\""path\"":\""X64OCR.zip\"",\""fileId\"":11}}]"",""packageManifestVersion"":""V2_0"",""downloadable"":true,""uploadUserName"":""admin"",""plistLogicFileId"":353990}},{{""pageSize"":10,""pageNum"":1,""fieldName"":null,""sort"":null,""id"":""474"",""md5"":""md5-45fee4d5-2aae-4d9d-8383-caca34977cc9"",""clientType"":5,""pubTime"":null,""supportedMinVersion"":null,""supportedMaxVersion"":null,""targetVersion"":""9.9.0.21590"",""url"":null,""originalFileMd5"":null,""name"":""9.9.0.21552"",""description"":null,""creatorId"":1,""createTime"":""2025-01-08 12:53:08"",""updateTime"":""2025-01-08 12:53:08"",""updatorId"":1,""deleted"":0,""packageStatus"":""Test"",""packageStatusList"":null,""currentVersion"":null,""correspondenceJson"":""[{{\""md5\"":\""74e3aa67615ae54239f7da33e9868318\"",\""path\"":\""Capture2Text.zip\"",\""fileId\"":1}},{{\""md5\"":\""fb021ba150f387c378ef474dcb7b9e49\"",\""path\"":\""ChromeProtable.zip\"",\""fileId\"":2}},{{\""md5\"":\""dd018283d1e663cbf8955164e0ede4d3\"",\""path\"":\""iBot.Micro.Service.exe\"",\""fileId\"":3}},{{\""md5\"":\""1939556d3bc0a9143f9bc78014158250\"",\""path\"":\""iBotStudioThinInstaller.msi\"",\""fileId\"":4}},{{\""md5\"":\""accbc630dd81b5d7b82923ed934e1775\"",\""path\"":\""image_preprocess.zip\"",\""fileId\"":5}},{{\""md5\"":\""09ddff2431844415f9b66995744e913a\"",\""path\"":\""JARPackage.zip\"",\""fileId\"":6}},{{\""md5\"":\""56d04e4b9656be7145e43fe1720e1c15\"",\""path\"":\""java-1.8.0-openjdk-1.8.0.322-2.b06.dev.redhat.windows.x86_64.zip\"",\""fileId\"":7}},{{\""md5\"":\""17e78568ba5d17c0086c2efc838fcae4\"",\""path\"":\""MicrosoftEdgeWebView2RuntimeInstallerX64.exe\"",\""fileId\"":8}},{{\""md5\"":\""e8ecc153be9e7be02d6186c4f42a3b13\"",\""path\"":\""ocrwordcode.zip\"",\""fileId\"":9}},{{\""md5\"":\""548a114b19dc5bc530c3b06f0a652140\"",\""path\"":\""PdfConverter.zip\"",\""fileId\"":10}},{{\""md5\"":\""2309ca5229fb60197d064b2ef067c188\"",\""path\"":\""X64OCR.zip\"",\""fileId\"":11}}]"",""packageManifestVersion"":""V2_0"",""downloadable"":true,""uploadUserName"":""admin"",""plistLogicFileId"":353990}}],""total"":245,""size"":10,""current"":1,""orders"":[],""searchCount"":true,""pages"":25}}}}";

            ResponseDataBase<QueryResponseData> responseData = JsonConvert.DeserializeObject<ResponseDataBase<QueryResponseData>>(defaultJson);
            updateFeedback.Success = true;
            updateFeedback.Data = responseData.data;
            return updateFeedback;
        }

        /// <summary>
        /// Fetches the package list with a GET and deserializes it into
        /// ResponseDataBase&lt;QueryResponseData&gt;. Success ends up true only when the status is
        /// 200 and parsing does not throw; on a non-200 status Success stays false and Message
        /// takes RestSharp's ErrorMessage.
        /// </summary>
        public static async Task<UpdateFeedback<QueryResponseData>> GetListFromCEUrl(string domain, string bta1, string version = "", int timeOutS = -1)
        {
            UpdateFeedback<QueryResponseData> updateFeedback = new UpdateFeedback<QueryResponseData>();
            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerYOUR_ACCESS_TOKEN";
            }
            try
            {
                string listUrl = "https://files.calnovia.com";
                var restClient = new RestClient(listUrl);
                var request = new RestRequest("/iBotCE.json");
                // A positive timeOutS wins, e.g. 10 gives 10000 ms; zero or the default -1 falls
                // back to TimeOut.
                if (timeOutS > 0)
                {
                    restClient.Timeout = (int)TimeSpan.FromSeconds(timeOutS).TotalMilliseconds;
                }
                else
                {
                    restClient.Timeout = (int)TimeOut.TotalMilliseconds;
                }
                if (NotUseProxy)
                {
                    restClient.NoProxy(true);
                }
                request.Method = Method.GET;
                var response = await restClient.ExecuteAsync(request, default(CancellationToken));
                Log.Debug($"请求接口 domain{listUrl} /iBotCE.json  {response.Content}");
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // Success is set before parsing, so the inner catch must reset it to false; an
                    // empty or null body makes DeserializeObject throw or return null, and both
                    // land in that catch.
                    updateFeedback.Success = true;
                    try
                    {
                        Log.Debug($"使用Content解析结果");
                        var responseData = JsonConvert.DeserializeObject<ResponseDataBase<QueryResponseData>>(response.Content);
                        updateFeedback.Data = responseData.data;
                        Log.Debug($"获取到请求结果Obj code{responseData.code}  msg{responseData.msg}");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"获取更新列表异常:{ex}");
                        updateFeedback.Success = false;
                        updateFeedback.Message = $"获取更新列表异常:{ex}";
                    }
                }
                else
                {
                    Log.Error("请求接口失败 " + response.ErrorMessage + " " + response.Content);
                    updateFeedback.Message = response.ErrorMessage;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Log.Error($"获取更新列表异常:{ex}");
                updateFeedback.Message = $"获取更新列表异常:{ex}";
            }

            return updateFeedback;
        }

        /// <summary>
        /// Same as CheckUpdateListAsync but lets the caller pass timeOutS through to
        /// GetListFromCEUrl.
        /// </summary>
        public static async Task<UpdateFeedback<QueryResponseData>> CheckOnlineInstallListAsync(String domain, String bta1, String version = "", int timeOutS = -1)
        {
            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerYOUR_ACCESS_TOKEN";
            }
            return await GetListFromCEUrl(domain, bta1, version, timeOutS);

        }

        /// <summary>
        /// Downloads one file by its fileId into saveFolder, keeping the file's relative path. The
        /// whole body is held in memory as RawBytes before it is written. On success Data holds the
        /// written full path.
        /// </summary>
        public static async Task<UpdateFeedback<string>> DownLoadFile(string domain,string bta1, string saveFolder, VersionFileItemData fileObj, CancellationTokenSource cancelToken)
        {

            UpdateFeedback<string> updateFeedback = new UpdateFeedback<string>();

            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerYOUR_ACCESS_TOKEN";
            }
            try
            {
                var restClient = new RestClient(domain);
                var request = new RestRequest("/files/download");
                restClient.Timeout = (int)TimeOut.TotalMilliseconds;
                if (NotUseProxy)
                {
                    restClient.NoProxy(true);
                }
                request.AddHeader("Authorization", bta1);
                // fileId is sent as the fileKey parameter; for a GET RestSharp puts it in the
                // query string.
                request.AddParameter("fileKey", fileObj.fileId);
                var responseData = await restClient.ExecuteAsync(request, cancelToken.Token);

                Log.Debug($"请求接口 domain{domain} /files/download 下载文件 {fileObj.fileId} {fileObj.path} ");
                if (responseData.IsSuccessful && responseData.RawBytes != null)
                {
                    string fileFullPath = System.IO.Path.Combine(saveFolder, fileObj.path);
                    var subfolder = System.IO.Path.GetDirectoryName(fileFullPath);
                    if (!Directory.Exists(subfolder))
                    {
                        Directory.CreateDirectory(subfolder);
                    }
                    // WriteAllBytes overwrites any existing file at that path.
                    File.WriteAllBytes(fileFullPath, responseData.RawBytes);
                    updateFeedback.Success = true;
                    updateFeedback.Data = fileFullPath;
                }
                else
                {
                    updateFeedback.Message = "下载失败";
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                updateFeedback.Message = $"获取更新列下载文件异常:{ex}";
            }

            return updateFeedback;

        }

        /// <summary>
        /// Unlike DownLoadFile, saveFolder is treated as the full destination file path, and only
        /// its parent directory is created. The progress it reports comes from writing the
        /// already-buffered bytes to disk, not from the network transfer.
        /// </summary>
        public static async Task<UpdateFeedback<string>> DownLoadMsiFile(string domain, string bta1, string saveFolder, VersionFileItemData fileObj, CancellationTokenSource cancelToken, Action<int> ProgressAction)
        {
            UpdateFeedback<string> updateFeedback = new UpdateFeedback<string>();
            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerYOUR_ACCESS_TOKEN";
            }
            string fileFullPath = saveFolder;
            // Runs before the try block, so an invalid path here throws to the caller rather than
            // becoming a failure Message.
            var subfolder = System.IO.Path.GetDirectoryName(fileFullPath);
            if (!Directory.Exists(subfolder))
            {
                Directory.CreateDirectory(subfolder);
            }

            try
            {
                var restClient = new RestClient(domain);
                var request = new RestRequest("/files/download");
                restClient.Timeout = (int)TimeOut.TotalMilliseconds;
                if (NotUseProxy)
                {
                    restClient.NoProxy(true);
                }
                request.AddParameter("fileKey", fileObj.fileId);
                var responseData = await restClient.ExecuteAsync(request, cancelToken.Token);
                if (responseData.IsSuccessful && responseData.RawBytes != null)
                {
                    using (var writer = new HikFileStream(fileFullPath))
                    {
                        // Percent is measured against the buffered length, e.g. CurrentSize 512 of
                        // 2048 bytes gives (512*100)/2048 = 25.
                        writer.Progress += (w, e) =>
                        {
                            Console.Write($"\rProgress: {writer.CurrentSize} / {(double)writer.CurrentSize / responseData.RawBytes.Length:P2}");
                            ProgressAction?.Invoke((int)((double)writer.CurrentSize * 100 / responseData.RawBytes.Length));
                        };
                        new MemoryStream(responseData.RawBytes).CopyTo(writer);
                    }
                    updateFeedback.Success = true;
                    updateFeedback.Data = fileFullPath;
                }
                else
                {
                    updateFeedback.Message = "下载失败";
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                updateFeedback.Message = $"获取更新列下载文件异常:{ex}";
            }

            return updateFeedback;

        }

        /// <summary>
        /// Returns a map from fileId to Content-Length for each file, fetched one request at a
        /// time. A duplicate fileId keeps the last size seen. Any missing length or request error
        /// throws out of the method, so callers get either every size or an exception.
        /// </summary>
        public static async Task<Dictionary<int, long>> GetFilesSize(string domain, string bta1, List<VersionFileItemData> files)
        {
            Dictionary<int, long> fileSize = new Dictionary<int, long>();
            foreach (var item in files)
            {
                string fileUrl = domain + item.path;
                // This one path is served under a different file name, so its size is requested
                // from that name instead.
                if (item.path == "iBotStudioThinInstaller.msi")
                {
                    fileUrl = domain + "iBotCEInstaller.msi";
                }
                HttpClientHandler handler = new HttpClientHandler();
                if (NotUseProxy)
                {
                    handler.NoProxy(true);
                }
                using (HttpClient client = new HttpClient(handler))
                {
                    client.Timeout = TimeOut;
                    // Defaulting bta1 inside the loop only changes it on the first pass; later
                    // iterations reuse the value.
                    if (string.IsNullOrEmpty(bta1))
                    {
                        bta1 = "BearerYOUR_ACCESS_TOKEN";
                    }
                    client.DefaultRequestHeaders.Add("Authorization", bta1);
                    // ResponseHeadersRead returns as soon as headers arrive, so only
                    // Content-Length is needed and the body is not downloaded before disposal.
                    using (HttpResponseMessage response = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            var totalBytes = response.Content.Headers.ContentLength;
                            // Without Content-Length no total can be computed, so the whole call
                            // is aborted rather than recording a partial map.
                            if (!response.Content.Headers.ContentLength.HasValue)
                            {
                                Log.Error($"未获取到文件大小 {item.path} {item.fileId}");
                                throw new Exception($"未获取到文件大小 {item.path} {item.fileId}");
                            }
                            else
                            {
                                fileSize[item.fileId] = totalBytes.Value;
                            }
                        }

                    }

                }


            }
            // Sum over the values gives the total byte count, e.g. sizes 100 and 250 log 350.
            Log.Debug($"获取文件总数量 {fileSize.Count} 所有文件总大小{fileSize.Sum(x => x.Value)} ");

            return fileSize;
        }

        /// <summary>
        /// Streams the URL in domain straight to savePath in 4 KB chunks, reporting progress after
        /// each chunk when Content-Length is known. Success is derived at the end from whether any
        /// handler set Message. A non-success status, a timeout or cancellation all end as Success
        /// false with the exception text.
        /// </summary>
        public static async Task<UpdateFeedback<bool>> DownloadShowProgress(string domain, string bta1, string savePath, CancellationTokenSource cancelToken, Action<int> ProgressAction, Action<long, long> FileProgressAction = null)
        {
            string fileUrl = domain;
            string destinationFilePath = savePath;
            UpdateFeedback<bool> updateFeedback = new UpdateFeedback<bool>();
            try
            {
                string fileFolder = System.IO.Path.GetDirectoryName(savePath);
                if (!Directory.Exists(fileFolder))
                {
                    Directory.CreateDirectory(fileFolder);
                }

                HttpClientHandler handler = new HttpClientHandler();
                if (NotUseProxy)
                {
                    handler.NoProxy(true);
                }
                using (HttpClient client = new HttpClient(handler))
                {
                    client.Timeout = TimeOut;
                    if (string.IsNullOrEmpty(bta1))
                    {
                        bta1 = "BearerYOUR_ACCESS_TOKEN";
                    }
                    client.DefaultRequestHeaders.Add("Authorization", bta1);
                    using (HttpResponseMessage response = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancelToken.Token))
                    {
                        // Throws HttpRequestException for non-2xx statuses; the outer generic
                        // catch turns it into Message.
                        response.EnsureSuccessStatusCode();
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            var totalBytes = response.Content.Headers.ContentLength;

                            // FileMode.Create truncates an existing file, and FileShare.None keeps
                            // other handles off it until the copy ends.
                            using (var destinationStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                var buffer = new byte[4096];
                                long totalBytesRead = 0;

                                // This source cancels itself after TimeOut; the catch below checks
                                // it only to decide whether to log a timeout or a cancellation.
                                using (var cts = new CancellationTokenSource(TimeOut))
                                {
                                    try
                                    {



                                        int bytesRead;
                                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancelToken.Token)) > 0)
                                        {
                                            // Checked after a read, so a cancel requested mid-read
                                            // is reported as a generic exception with its own
                                            // message, not OperationCanceledException.
                                            if (cancelToken.IsCancellationRequested)
                                            {
                                                throw new Exception("用户取消下载");
                                            }
                                            await destinationStream.WriteAsync(buffer, 0, bytesRead);
                                            totalBytesRead += bytesRead;
                                            if (totalBytes.HasValue)
                                            {

                                                try
                                                {
                                                    // Integer percent via long math, e.g. 2048 of 8192
                                                    // bytes gives 204800/8192 = 25; multiplying before
                                                    // dividing avoids truncating to 0.
                                                    int progressPercentage = (int)(totalBytesRead * 100 / totalBytes.Value);
                                                    ProgressAction?.Invoke(progressPercentage);
                                                    FileProgressAction?.Invoke(totalBytesRead, totalBytes.Value);
                                                }
                                                catch (Exception ex)
                                                {

                                                }
                                            }
                                        }
                                    }
                                    catch (OperationCanceledException ex)
                                    {
                                        if (cts.IsCancellationRequested)
                                        {
                                            Console.WriteLine("请求超时");
                                        }
                                        else
                                        {
                                            Console.WriteLine("请求被取消");
                                        }
                                        updateFeedback.Message = ex.ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("请求失败: " + ex.Message);
                                        updateFeedback.Message = ex.ToString();
                                    }
                                }
                            }
                        }
                        
                    }
                }
                // Every failure path assigns Message, so a null Message is the success signal;
                // this line is skipped when an exception escapes to the outer catches.
                updateFeedback.Success = updateFeedback.Message == null;
            }
            catch (TaskCanceledException ex)
            {
                updateFeedback.Message = ex.ToString();
                Console.WriteLine("请求超时");
            }
            catch (Exception ex)
            {
                updateFeedback.Message = ex.ToString();
            }
            Console.WriteLine("文件下载完成");
            return updateFeedback;
        }

        /// <summary>
        /// Posts the local file as a multipart form field named "files". Success is true only when
        /// RestSharp reports a successful response; the response body is not read.
        /// </summary>
        public static async Task<UpdateFeedback<string>> UploadFile(string domain, string bta1, string zipFile, CancellationTokenSource cancelToken)
        {
            UpdateFeedback<string> updateFeedback = new UpdateFeedback<string>();
            if (string.IsNullOrEmpty(bta1))
            {
                bta1 = "BearerYOUR_ACCESS_TOKEN";
            }
            try
            {
                var restClient = new RestClient(domain);
                var request = new RestRequest("/files/upload", Method.POST);
                restClient.Timeout = (int)TimeOut.TotalMilliseconds;
                if (NotUseProxy)
                {
                    restClient.NoProxy(true);
                }
                request.AddHeader("Authorization", bta1);
                // AddFile reads the file from the given path, so a missing file surfaces through
                // the exception handler below.
                request.AddFile("files", zipFile);
                var responseData = await restClient.ExecuteAsync(request, cancelToken.Token);
                if (responseData.IsSuccessful)
                {
                    updateFeedback.Success = true;
                }
                else
                {
                    updateFeedback.Message = "下载失败";
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                updateFeedback.Message = $"获取更新列下载文件异常:{ex}";
            }

            return updateFeedback;

        }
    }
}
