// Stand-in for the writing service that the add-in calls over HTTP. The real service can't be
// had here; this one answers the same requests on 127.0.0.1 with no language model behind it:
// each result is built from the fields that arrived, so a run shows what the add-in sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace IxnoVia.Stubs
{
    /// <summary>
    /// Answers POST /api/anon/token, POST /api/convert, GET /health and GET /api/version in the
    /// service's JSON envelope. Tokens are kept in memory only.
    /// </summary>
    public sealed class WritingService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly string _latestVersion;

        public WritingService(int port, string latestVersion = null)
        {
            Port = port;
            _latestVersion = latestVersion ?? BackendClient.ClientVersion;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; private set; }

        /// <summary>
        /// Usage: WritingService.exe PORT [--latest VERSION]
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: WritingService.exe PORT [--latest VERSION]");
                return 2;
            }

            int latestAt = Array.IndexOf(args, "--latest");
            string latest = latestAt >= 0 && latestAt + 1 < args.Length ? args[latestAt + 1] : null;
            using (var service = new WritingService(port, latest))
            {
                service.Start();
                Console.WriteLine("writing-service stand-in on http://127.0.0.1:" + port + "/api");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(ar);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                // The listener was closed.
                return;
            }

            try
            {
                Handle(context);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("request failed: " + ex);
                context.Response.Abort();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            string bearer = authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : null;
            string feature = request.Headers["X-Feature"];
            Console.WriteLine("{0} {1} feature={2} installId={3} bearer={4}",
                request.HttpMethod,
                path,
                feature ?? "-",
                string.IsNullOrEmpty(request.Headers["X-Install-Id"]) ? "no" : "yes",
                bearer == null ? "no" : "yes");

            string route = request.HttpMethod + " " + path;
            if (route == "GET /health")
            {
                Reply(context, 200, new Dictionary<string, object> { ["status"] = "ok" });
            }
            else if (route == "GET /api/version")
            {
                Reply(context, 200, Success("data", new Dictionary<string, object>
                {
                    ["latest_version"] = _latestVersion,
                    ["download_url"] = "http://127.0.0.1:" + Port + "/download"
                }));
            }
            else if (route == "POST /api/anon/token")
            {
                string token = Guid.NewGuid().ToString("N");
                lock (_tokens)
                {
                    _tokens.Add(token);
                }
                Reply(context, 200, Success("token", token));
            }
            else if (route == "POST /api/convert")
            {
                Convert(context, bearer, feature);
            }
            else
            {
                Reply(context, 404, Failure("未知接口：" + route));
            }
        }

        private void Convert(HttpListenerContext context, string bearer, string feature)
        {
            bool known;
            lock (_tokens)
            {
                known = bearer != null && _tokens.Contains(bearer);
            }
            if (!known)
            {
                Reply(context, 401, Failure("访问令牌无效，请重新获取"));
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var payload = _json.DeserializeObject(body) as Dictionary<string, object>;
            string text = Field(payload, "text");
            if (string.IsNullOrWhiteSpace(text))
            {
                Reply(context, 400, Failure("缺少待处理的文本"));
                return;
            }

            var result = new StringBuilder();
            result.Append("【").Append(feature ?? "polish").Append("·").Append(Field(payload, "mode") ?? "think").Append("】");
            result.Append(text);
            string instruction = Field(payload, "instruction");
            if (instruction != null)
            {
                result.Append("（指令：").Append(instruction).Append("）");
            }
            string comment = Field(payload, "comment");
            if (comment != null)
            {
                result.Append("（批注：").Append(comment).Append("）");
            }
            Reply(context, 200, Success("data", new Dictionary<string, object> { ["result"] = result.ToString() }));
        }

        private static string Field(Dictionary<string, object> payload, string name)
        {
            object value;
            return payload != null && payload.TryGetValue(name, out value) && value != null
                ? System.Convert.ToString(value)
                : null;
        }

        private static Dictionary<string, object> Success(string key, object value)
        {
            return new Dictionary<string, object> { ["success"] = true, [key] = value };
        }

        private static Dictionary<string, object> Failure(string error)
        {
            return new Dictionary<string, object> { ["success"] = false, ["error"] = error };
        }

        private void Reply(HttpListenerContext context, int status, Dictionary<string, object> body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
