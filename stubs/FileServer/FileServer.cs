// Stand-in for Calnovia's file and package server (files.calnovia.com and the package
// controller), which can't be had here. On its port it is also the proxy that http_proxy and
// https_proxy name: a CONNECT gets a TLS tunnel with a self-signed certificate for
// files.calnovia.com (made by openssl once, in ApplicationData/fenvoZo-FileServer, and put in
// Mono's user trust folder .mono/new-certs/Trust). It keeps all it is sent in its data folder:
//   files/<id>      the files sent to it; files.json lists id, md5 and name of each
//   catalogue.json  the versions it made; an admin may set a version's packageStatus to "Test"
// and answers what fenvoZoV2.Core asks of the real server:
//   GET  /iBotCE.json                     the catalogue
//   GET  /iBotCE/<path>, /iBotCE_Test/<path>  a file of the newest "Publish" / "Test" version
//   GET  /files/download?fileKey=<id>     a file by id
//   POST /files/upload                    multipart "files"
//   POST /applicationPackageController/v2/preUpload | uploadRelFile | composeApplicationPackage
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileServer
{
    public class FileServer
    {
        private const string MsiName = "iBotStudioThinInstaller.msi";
        private const string MsiPublishedName = "iBotCEInstaller.msi";
        private readonly HttpListener listener = new HttpListener();
        private readonly TcpListener front;
        private readonly int innerPort;
        private readonly string dataFolder;
        private X509Certificate2 certificate;

        public FileServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(Path.Combine(dataFolder, "files"));
            front = new TcpListener(IPAddress.Any, port);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            innerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://*:{innerPort}/");
        }

        public string CataloguePath => Path.Combine(dataFolder, "catalogue.json");
        private string FilesPath => Path.Combine(dataFolder, "files.json");

        public void Start()
        {
            certificate = Certificate();
            listener.Start();
            front.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = front.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    Task.Run(() => Serve(client));
                }
            }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            front.Stop();
            listener.Stop();
        }

        // 代理：CONNECT 建立 TLS 隧道，其余请求原样交给 HttpListener
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var head = new List<byte>();
                    while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
                    {
                        var b = stream.ReadByte();
                        if (b < 0) return;
                        head.Add((byte)b);
                    }
                    if (Encoding.ASCII.GetString(head.ToArray()).StartsWith("CONNECT "))
                    {
                        var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(established, 0, established.Length);
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                        head.Clear();
                    }
                    using (var inner = new TcpClient("127.0.0.1", innerPort))
                    {
                        var innerStream = inner.GetStream();
                        innerStream.Write(head.ToArray(), 0, head.Count);
                        Task.WaitAny(stream.CopyToAsync(innerStream), innerStream.CopyToAsync(stream));
                    }
                }
                catch (Exception)
                {
                    // the client went away or refused the certificate
                }
            }
        }

        // files.calnovia.com 的自签名证书，并放入 Mono 的用户信任证书文件夹
        private static X509Certificate2 Certificate()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fenvoZo-FileServer");
            var pem = Path.Combine(folder, "files.calnovia.com.pem");
            var pfx = Path.Combine(folder, "files.calnovia.com.pfx");
            if (!File.Exists(pfx))
            {
                var key = Path.Combine(folder, "files.calnovia.com.key");
                Directory.CreateDirectory(folder);
                OpenSsl($"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=files.calnovia.com -addext subjectAltName=DNS:files.calnovia.com -keyout \"{key}\" -out \"{pem}\"");
                OpenSsl($"pkcs12 -export -inkey \"{key}\" -in \"{pem}\" -out \"{pfx}\" -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            }
            var trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            File.Copy(pem, Path.Combine(trust, OpenSsl($"x509 -in \"{pem}\" -noout -subject_hash").Trim() + ".0"), true);
            return new X509Certificate2(pfx, "");
        }

        private static string OpenSsl(string args)
        {
            using (var process = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("openssl " + args + ": " + error.Result);
                return output;
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                if (path == "/iBotCE.json")
                {
                    var records = LoadList(CataloguePath);
                    Reply(response, 200, new JObject { ["code"] = 0, ["msg"] = "成功", ["data"] = new JObject { ["records"] = records, ["total"] = records.Count, ["size"] = records.Count, ["current"] = 1, ["pages"] = 1 } });
                }
                else if (path.StartsWith("/iBotCE/") || path.StartsWith("/iBotCE_Test/"))
                {
                    var status = path.StartsWith("/iBotCE/") ? "Publish" : "Test";
                    var name = path.Substring(path.IndexOf('/', 1) + 1);
                    if (name == MsiPublishedName) name = MsiName;
                    var file = LoadList(CataloguePath)
                        .Where(x => (string)x["packageStatus"] == status)
                        .OrderByDescending(x => new Version((string)x["targetVersion"]))
                        .SelectMany(x => JArray.Parse((string)x["correspondenceJson"]))
                        .FirstOrDefault(x => (string)x["path"] == name);
                    SendFile(response, file == null ? -1 : (int)file["fileId"]);
                }
                else if (path == "/files/download")
                {
                    SendFile(response, int.Parse(context.Request.QueryString["fileKey"]));
                }
                else if (path == "/files/upload")
                {
                    var parts = ReadParts(context.Request);
                    Reply(response, 200, Ok(StoreFile(parts["files"].Item2, parts["files"].Item1)));
                }
                else if (path == "/applicationPackageController/v2/preUpload")
                {
                    PreUpload(response, ReadParts(context.Request)["plistJsonFile"].Item2);
                }
                else if (path == "/applicationPackageController/v2/uploadRelFile")
                {
                    UploadRelFile(response, ReadParts(context.Request));
                }
                else if (path == "/applicationPackageController/v2/composeApplicationPackage")
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    Compose(response, JObject.Parse(body));
                }
                else
                {
                    Reply(response, 404, Error("not found: " + path));
                }
            }
            catch (Exception ex)
            {
                Reply(response, 500, Error(ex.Message));
            }
        }

        // 预上传：保存plist，回复还没有保存的文件
        private void PreUpload(HttpListenerResponse response, byte[] plistBytes)
        {
            var plist = JObject.Parse(Encoding.UTF8.GetString(plistBytes));
            var plistId = StoreFile(plistBytes, "VersionPListV2.json");
            var held = LoadList(FilesPath).Select(x => (string)x["md5"]).ToList();
            var needUpload = new JArray(plist["Files"]
                .Where(x => !held.Contains(((string)x["MD5"]).ToLower()))
                .Select(x => new JObject { ["fileName"] = x["FileName"], ["index"] = x["Index"].ToString(), ["md5"] = x["MD5"] }));
            Reply(response, 200, Ok(new JObject
            {
                ["manifestVersion"] = plist["ManifestVersion"],
                ["applicationPackageVersion"] = plist["Metadata"]["Version"],
                ["needUploadFiles"] = needUpload,
                ["plistLogicFileId"] = plistId,
            }));
        }

        private void UploadRelFile(HttpListenerResponse response, Dictionary<string, Tuple<string, byte[]>> parts)
        {
            var info = JObject.Parse(Encoding.UTF8.GetString(parts["uploadFile"].Item2));
            var descriptor = info["fileDescriptor"];
            var bytes = parts["uploadFileData"].Item2;
            if (Md5(bytes) != ((string)descriptor["md5"]).ToLower())
            {
                Reply(response, 200, Error("MD5 不一致 " + descriptor["fileName"]));
                return;
            }
            info["relLogicFileId"] = StoreFile(bytes, (string)descriptor["fileName"]);
            Reply(response, 200, Ok(info));
        }

        // 合成版本：plist 的所有文件都已保存时，把版本加入目录
        private void Compose(HttpListenerResponse response, JObject body)
        {
            var plist = JObject.Parse(File.ReadAllText(BlobPath((int)body["plistLogicFileId"])));
            var files = LoadList(FilesPath);
            var correspondence = new JArray();
            foreach (var item in plist["Files"])
            {
                var held = files.FirstOrDefault(x => (string)x["md5"] == ((string)item["MD5"]).ToLower());
                if (held == null)
                {
                    Reply(response, 400, Error("缺少文件 " + item["FileName"]));
                    return;
                }
                correspondence.Add(new JObject { ["md5"] = item["MD5"], ["path"] = item["FileName"], ["fileId"] = held["id"] });
            }
            var version = (string)body["applicationPackageVersion"];
            var catalogue = LoadList(CataloguePath);
            catalogue.Where(x => (string)x["targetVersion"] == version).ToList().ForEach(x => x.Remove());
            catalogue.Add(new JObject
            {
                ["targetVersion"] = version,
                ["name"] = version,
                ["packageStatus"] = "Publish",
                ["createTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["correspondenceJson"] = correspondence.ToString(Formatting.None),
            });
            File.WriteAllText(CataloguePath, catalogue.ToString());
            Reply(response, 200, Ok(null));
        }

        private int StoreFile(byte[] bytes, string name)
        {
            var files = LoadList(FilesPath);
            var md5 = Md5(bytes);
            var held = files.FirstOrDefault(x => (string)x["md5"] == md5);
            if (held != null) return (int)held["id"];
            var id = files.Count + 1;
            File.WriteAllBytes(BlobPath(id), bytes);
            files.Add(new JObject { ["id"] = id, ["md5"] = md5, ["name"] = name });
            File.WriteAllText(FilesPath, files.ToString());
            return id;
        }

        private void SendFile(HttpListenerResponse response, int id)
        {
            if (!File.Exists(BlobPath(id)))
            {
                Reply(response, 404, Error("no file " + id));
                return;
            }
            var bytes = File.ReadAllBytes(BlobPath(id));
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static Dictionary<string, Tuple<string, byte[]>> ReadParts(HttpListenerRequest request)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            var parts = new Dictionary<string, Tuple<string, byte[]>>();
            foreach (var part in content.ReadAsMultipartAsync().Result.Contents)
            {
                var disposition = part.Headers.ContentDisposition;
                parts[disposition.Name.Trim('"')] = Tuple.Create(disposition.FileName?.Trim('"'), part.ReadAsByteArrayAsync().Result);
            }
            return parts;
        }

        private string BlobPath(int id) => Path.Combine(dataFolder, "files", id.ToString());

        private static JArray LoadList(string path) => File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();

        private static string Md5(byte[] bytes)
        {
            using (var md5 = MD5.Create()) return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        private static JObject Ok(JToken data) => new JObject { ["code"] = 0, ["msg"] = "成功", ["data"] = data };

        private static JObject Error(string msg) => new JObject { ["code"] = 1, ["msg"] = msg };

        private static void Reply(HttpListenerResponse response, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
