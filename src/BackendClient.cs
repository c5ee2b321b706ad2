/*
 * Sends document text to a remote conversion service and returns the rewritten result, handling an
 * anonymous bearer token along the way. PolishAsync and ReplyCommentAsync build a payload,
 * ConvertAsync serializes and posts it, retries once with a fresh token on 401, and
 * ParseConvertBody unwraps data.result or throws. The token is cached in a static field shared by
 * all callers. Each POST runs a blocking HttpWebRequest on the thread pool, and a connection reset
 * triggers one retry that skips the system proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxnoVia
{
    internal static class BackendClient
    {
        /// <summary>
        /// Guards only reads and writes of _cachedAnonToken; the token fetch itself runs outside
        /// the lock, so two concurrent cache misses both fetch and the last one stored wins.
        /// </summary>
        private static readonly object TokenSync = new object();
        private static string _cachedAnonToken;
        /// <summary>
        /// Sent as the X-Client-Source header on every request.
        /// </summary>
        private const string ClientSource = "plugin-windows";
        internal const string ClientVersion = "1.4.1";

        /// <summary>
        /// The service's address: https://addin.service.example/api unless the environment
        /// variable ZENNEVEL_API_BASE_URL names another.
        /// </summary>
        internal static string ApiBaseUrl
        {
            get
            {
                // The variable is read on every access, so a change applies to the next request. A
                // blank or whitespace-only value counts as unset, and a set value is trimmed.
                string configured = Environment.GetEnvironmentVariable("ZENNEVEL_API_BASE_URL");
                return string.IsNullOrWhiteSpace(configured)
                    ? "https://addin.service.example/api"
                    : configured.Trim();
            }
        }

        /// <summary>
        /// Runs the TLS setup before any member is first used; PostJson calls it again before each
        /// request.
        /// </summary>
        static BackendClient()
        {
            TlsSetup.Ensure();
        }

        public static Task<string> PolishAsync(
            string text,
            string featureId = "polish",
            string instruction = null,
            string mode = null)
        {
            var payloadDict = BuildConvertPayload(text, instruction, null, mode);
            // A blank feature id falls back to "polish"; ConvertAsync applies the same fallback
            // again.
            string fid = string.IsNullOrWhiteSpace(featureId) ? "polish" : featureId;
            return ConvertAsync(payloadDict, fid);
        }

        public static Task<string> ReplyCommentAsync(
            string anchorText,
            string commentText,
            string mode = null)
        {
            // When the comment has no anchored passage, a fixed placeholder sentence is sent as
            // the text so that field is never blank; the comment itself goes in the separate
            // "comment" field.
            var payloadDict = BuildConvertPayload(
                string.IsNullOrWhiteSpace(anchorText) ? "（批注未关联正文片段）" : anchorText,
                null,
                commentText,
                mode);
            return ConvertAsync(payloadDict, "reply_comment");
        }

        internal static Dictionary<string, object> BuildConvertPayload(
            string text,
            string instruction,
            string comment,
            string mode)
        {
            // "text" is always present, and null becomes an empty string; the optional keys below
            // are added only when non-blank, and their values are trimmed.
            var payloadDict = new Dictionary<string, object>
            {
                ["text"] = text ?? string.Empty,
            };
            if (!string.IsNullOrWhiteSpace(instruction))
            {
                payloadDict["instruction"] = instruction.Trim();
            }
            if (!string.IsNullOrWhiteSpace(comment))
            {
                payloadDict["comment"] = comment.Trim();
            }
            // Only "quick", matched case-insensitively, is forwarded, normalized to lowercase; any
            // other mode value leaves the key out of the payload.
            if (string.Equals(mode, "quick", StringComparison.OrdinalIgnoreCase))
            {
                payloadDict["mode"] = "quick";
            }
            return payloadDict;
        }

        internal static string ResolveConvertUrl(string baseUrl = null)
        {
            // Trailing slashes are stripped first, so a base of "h/api/" gives "h/api/convert".
            string baseUrlValue = (baseUrl ?? ApiBaseUrl).TrimEnd('/');
            return baseUrlValue + "/convert";
        }

        internal static string ResolveTokenUrl(string baseUrl = null)
        {
            string baseUrlValue = (baseUrl ?? ApiBaseUrl).TrimEnd('/');
            // Both "h" and "h/api" resolve to "h/api/anon/token", so the base may be configured
            // with or without the "/api" suffix.
            if (baseUrlValue.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                return baseUrlValue + "/anon/token";
            }
            return baseUrlValue + "/api/anon/token";
        }

        internal static string ResolveHealthUrl(string baseUrl = null)
        {
            string baseUrlValue = (baseUrl ?? ApiBaseUrl).TrimEnd('/');
            if (baseUrlValue.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                // The health endpoint sits at the root: "h/api/" trims to "h/api", drops the four
                // characters of "/api" to get "h", and yields "h/health".
                baseUrlValue = baseUrlValue.Substring(0, baseUrlValue.Length - 4).TrimEnd('/');
            }
            return baseUrlValue + "/health";
        }

        internal static string ProbeRealTokenFetch()
        {
            try
            {
                // Forces a fresh fetch by blocking on the async call, which also replaces the
                // cached token on success; the report gives only the token's length, never the
                // token itself.
                string token = GetAnonTokenAsync(true).GetAwaiter().GetResult();
                return "OK tokenLen=" + (string.IsNullOrEmpty(token) ? 0 : token.Length);
            }
            catch (Exception ex)
            {
                return "FAIL " + DescribeException(ex);
            }
        }

        private static async Task<string> ConvertAsync(
            Dictionary<string, object> payloadDict,
            string featureId)
        {
            var serializer = new JavaScriptSerializer();
            // The same serializer instance is handed to ParseConvertBody to read the reply.
            string payload = serializer.Serialize(payloadDict);
            string url = ResolveConvertUrl();
            string fid = string.IsNullOrWhiteSpace(featureId) ? "polish" : featureId;

            // The first attempt uses the cached token. A 401 triggers exactly one retry with a
            // forced refresh, and the second response is parsed whatever its status, including a
            // second 401.
            RawResponse response = await SendConvertAsync(url, payload, fid, false).ConfigureAwait(true);
            if (response.StatusCode == (int)HttpStatusCode.Unauthorized)
            {
                AddinLog.Info("ConvertAsync got 401, refreshing anon token and retrying");
                response = await SendConvertAsync(url, payload, fid, true).ConfigureAwait(true);
            }

            // Body is never null here because ReadResponse substitutes an empty string.
            AddinLog.Info(string.Format("ConvertAsync status={0} bodyLen={1}", response.StatusCode, response.Body.Length));
            return ParseConvertBody(serializer, response);
        }

        private static string ParseConvertBody(JavaScriptSerializer serializer, RawResponse response)
        {
            Dictionary<string, object> dict;
            try
            {
                // A JSON array or scalar does not deserialize to a dictionary, so "as" yields null
                // and the empty-response check below rejects it.
                dict = serializer.DeserializeObject(response.Body) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                AddinLog.Error("ConvertAsync invalid JSON", ex);
                throw new InvalidOperationException("服务返回格式异常：" + ex.Message, ex);
            }

            if (dict == null)
            {
                throw new InvalidOperationException("服务返回为空");
            }

            // A 429 is handled before the success check so that, when the body carries no "error"
            // value, the user gets a rate-limit message rather than the generic status text.
            if (response.StatusCode == 429)
            {
                object errVal;
                dict.TryGetValue("error", out errVal);
                string err = errVal != null ? Convert.ToString(errVal) : "请求过于频繁，请稍后再试";
                throw new InvalidOperationException(err);
            }

            object okVal;
            // "success" must be present and convert to true; a missing key counts as failure even
            // on a 200.
            bool ok = dict.TryGetValue("success", out okVal) && Convert.ToBoolean(okVal);
            // Only statuses 200–299 with success true get past this point.
            if (response.StatusCode < (int)HttpStatusCode.OK
                || response.StatusCode >= (int)HttpStatusCode.MultipleChoices
                || !ok)
            {
                object errVal;
                string err = dict.TryGetValue("error", out errVal) && errVal != null
                    ? Convert.ToString(errVal)
                    : string.Format("请求失败 ({0})", response.StatusCode);
                throw new InvalidOperationException(err);
            }

            object dataVal;
            // The result must be a non-null "result" value inside a "data" object. A "data" value
            // that is not an object also fails, and a non-string result such as a number is
            // returned as its text.
            if (!dict.TryGetValue("data", out dataVal) ||
                !(dataVal is Dictionary<string, object> data) ||
                !data.TryGetValue("result", out object resultVal) ||
                resultVal == null)
            {
                throw new InvalidOperationException("服务返回内容为空，请稍后重试");
            }
            return Convert.ToString(resultVal);
        }

        private static async Task<RawResponse> SendConvertAsync(
            string url,
            string payloadJson,
            string feature,
            bool forceRefreshToken)
        {
            // A token is obtained before every attempt; without a forced refresh it normally comes
            // from the cache.
            string token = await GetAnonTokenAsync(forceRefreshToken).ConfigureAwait(true);
            AddinLog.Info("ConvertAsync POST " + url + " feature=" + feature);
            try
            {
                return await PostJsonWithProxyFallback(url, payloadJson, token, feature)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Reached only when no HTTP response came back at all. Error statuses arrive as a
                // RawResponse instead, because PostJson reads the response attached to the
                // WebException.
                string detail = DescribeException(ex);
                AddinLog.Error("ConvertAsync connection failed url=" + url + " detail=" + detail, ex);
                throw new InvalidOperationException(
                    "无法连接 Banker妙笔 服务（" + url + "）：" + detail,
                    ex);
            }
        }

        private static async Task<string> GetAnonTokenAsync(bool forceRefresh)
        {
            // The cache is consulted only when a refresh is not forced, and a blank cached value
            // counts as absent.
            if (!forceRefresh)
            {
                lock (TokenSync)
                {
                    if (!string.IsNullOrWhiteSpace(_cachedAnonToken))
                    {
                        return _cachedAnonToken;
                    }
                }
            }

            string tokenUrl = ResolveTokenUrl();
            var serializer = new JavaScriptSerializer();
            string body = serializer.Serialize(new Dictionary<string, object>
            {
                ["client_hint"] = "word-addin",
            });
            AddinLog.Info(string.Format("GetAnonToken POST {0} forceRefresh={1}", tokenUrl, forceRefresh));
            RawResponse response;
            try
            {
                // The token request carries no bearer token and no feature, so PostJson adds no
                // X-Feature or X-Install-Id headers.
                response = await PostJsonWithProxyFallback(tokenUrl, body, null, null)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                string detail = DescribeException(ex);
                AddinLog.Error("GetAnonToken connection failed url=" + tokenUrl + " detail=" + detail, ex);
                // The message includes the log file path and points the user to the add-in's
                // connection diagnostics.
                throw new InvalidOperationException(
                    "无法获取访问令牌（" + tokenUrl + "）：" + detail
                    + Environment.NewLine + Environment.NewLine
                    + "诊断日志：" + AddinLog.LogFilePath
                    + Environment.NewLine + "请在「Banker妙笔」选项卡点击「连接诊断」，把生成的报告发给我们。",
                    ex);
            }

            Dictionary<string, object> dict;
            try
            {
                dict = serializer.DeserializeObject(response.Body) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                AddinLog.Error("GetAnonToken invalid JSON", ex);
                throw new InvalidOperationException("获取访问令牌失败：返回格式异常", ex);
            }

            object tokenVal = null;
            // Success needs an object response, success true, and a non-blank token; tokenVal
            // stays null unless every earlier test passed.
            bool ok = dict != null
                && dict.TryGetValue("success", out object okVal)
                && Convert.ToBoolean(okVal)
                && dict.TryGetValue("token", out tokenVal)
                && tokenVal != null
                && !string.IsNullOrWhiteSpace(Convert.ToString(tokenVal));
            if (response.StatusCode < (int)HttpStatusCode.OK
                || response.StatusCode >= (int)HttpStatusCode.MultipleChoices
                || !ok)
            {
                object errVal;
                string err = dict != null && dict.TryGetValue("error", out errVal) && errVal != null
                    ? Convert.ToString(errVal)
                    : string.Format("获取访问令牌失败 ({0})", response.StatusCode);
                throw new InvalidOperationException(err);
            }

            // The token is trimmed before caching. Any earlier throw leaves the previous cached
            // token untouched.
            string freshToken = Convert.ToString(tokenVal).Trim();
            lock (TokenSync)
            {
                _cachedAnonToken = freshToken;
            }
            return freshToken;
        }

        // If the connection is reset, retry once bypassing the system proxy before giving up.
        private static async Task<RawResponse> PostJsonWithProxyFallback(
            string url,
            string bodyJson,
            string bearerToken,
            string feature)
        {
            // The first attempt uses the default proxy. Only errors that LooksLikeConnectionReset
            // recognizes get the direct retry; others are rethrown with their original stack, and
            // a failure of the retry propagates.
            try
            {
                return await PostJsonAsync(url, bodyJson, bearerToken, feature, bypassProxy: false)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                if (!LooksLikeConnectionReset(ex))
                {
                    throw;
                }
                AddinLog.Info("Retrying without system proxy after connection reset");
                return await PostJsonAsync(url, bodyJson, bearerToken, feature, bypassProxy: true)
                    .ConfigureAwait(true);
            }
        }

        private static Task<RawResponse> PostJsonAsync(
            string url,
            string bodyJson,
            string bearerToken,
            string feature,
            bool bypassProxy)
        {
            // HttpWebRequest is used synchronously here, so Task.Run keeps the calling thread free
            // while the request runs.
            return Task.Run(delegate { return PostJson(url, bodyJson, bearerToken, feature, bypassProxy); });
        }

        private static RawResponse PostJson(string url, string bodyJson, string bearerToken, string feature, bool bypassProxy)
        {
            TlsSetup.Ensure();
            AddinLog.Info("PostJson begin url=" + url
                + " bypassProxy=" + bypassProxy
                + " securityProtocol=" + ServicePointManager.SecurityProtocol
                + " defaultProxy=" + DescribeProxy(url));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            // KeepAlive is false, so each request opens a new connection. Both timeouts are five
            // minutes, which is 300000 ms.
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version11;
            request.Timeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
            request.ReadWriteTimeout = request.Timeout;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = "BankerMiaobi-WordAddin/" + ClientVersion;
            request.Headers["X-Client-Source"] = ClientSource;
            request.Headers["X-Client-Version"] = ClientVersion;
            request.Headers["X-Platform"] = "windows";
            // The feature and install-id headers go only on conversion requests, never on the
            // token fetch.
            if (!string.IsNullOrWhiteSpace(feature))
            {
                request.Headers["X-Feature"] = feature;
                request.Headers["X-Install-Id"] = InstallIdStore.GetOrCreate();
            }
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            if (bypassProxy)
            {
                // A null Proxy makes the request connect directly, ignoring the system proxy.
                request.Proxy = null;
            }

            // A null body is sent as "{}", and ContentLength is the UTF-8 byte count, not the
            // character count.
            byte[] bytes = Encoding.UTF8.GetBytes(bodyJson ?? "{}");
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                // GetResponse throws a WebException for 4xx and 5xx statuses. The catch below
                // reads the attached response the same way, so callers see the status and JSON
                // body.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadResponse(response);
                }
            }
            catch (WebException webEx)
            {
                var errResponse = webEx.Response as HttpWebResponse;
                if (errResponse != null)
                {
                    using (errResponse)
                    {
                        return ReadResponse(errResponse);
                    }
                }
                AddinLog.Error("PostJson WebException status=" + webEx.Status
                    + " url=" + url + " bypassProxy=" + bypassProxy
                    + " detail=" + DescribeException(webEx), webEx);
                // Only failures with no response, such as DNS errors, resets or timeouts, are
                // rethrown from here.
                throw;
            }
        }

        private static RawResponse ReadResponse(HttpWebResponse response)
        {
            // A null response stream is replaced with Stream.Null, which yields an empty body.
            using (Stream responseStream = response.GetResponseStream())
            using (var reader = new StreamReader(responseStream ?? Stream.Null, Encoding.UTF8))
            {
                return new RawResponse
                {
                    StatusCode = (int)response.StatusCode,
                    Body = reader.ReadToEnd() ?? string.Empty,
                };
            }
        }

        internal static bool LooksLikeConnectionReset(Exception ex)
        {
            // Walks the whole InnerException chain and matches English and Chinese
            // connection-closed message fragments case-insensitively, so detection depends on the
            // language of the system's error messages.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                string message = current.Message ?? string.Empty;
                if (message.IndexOf("强迫关闭", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("underlying connection was closed", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("基础连接已经关闭", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("发送时发生错误", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal static string DescribeException(Exception ex)
        {
            var parts = new List<string>();
            // Each level of the chain contributes its WebException status, socket error code and
            // non-blank message. For example, a WebException wrapping a SocketException gives four
            // " | "-joined parts; if every part is blank, the outer exception's type name is
            // returned.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                var webEx = current as WebException;
                if (webEx != null)
                {
                    parts.Add("WebException.Status=" + webEx.Status);
                }
                var sockEx = current as System.Net.Sockets.SocketException;
                if (sockEx != null)
                {
                    parts.Add("SocketError=" + sockEx.SocketErrorCode);
                }
                if (!string.IsNullOrWhiteSpace(current.Message))
                {
                    parts.Add(current.Message);
                }
            }
            return parts.Count > 0 ? string.Join(" | ", parts) : ex.GetType().Name;
        }

        internal static string DescribeProxy(string url)
        {
            try
            {
                // Reports, for logging, how the default proxy treats the URL: "(none)",
                // "(invalid-url)", "(bypassed)", "(direct)" when GetProxy returns null or the
                // target itself, or otherwise the proxy address. Any exception becomes text, so
                // this never throws.
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                if (proxy == null)
                {
                    return "(none)";
                }
                Uri target;
                if (!Uri.TryCreate(url, UriKind.Absolute, out target))
                {
                    return "(invalid-url)";
                }
                if (proxy.IsBypassed(target))
                {
                    return "(bypassed)";
                }
                Uri proxied = proxy.GetProxy(target);
                if (proxied == null || proxied == target)
                {
                    return "(direct)";
                }
                return proxied.ToString();
            }
            catch (Exception ex)
            {
                return "(error: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Carries the status code and body of any HTTP reply, successful or not; ReadResponse
        /// always sets Body to a non-null string.
        /// </summary>
        private sealed class RawResponse
        {
            public int StatusCode { get; set; }

            public string Body { get; set; }
        }
    }
}
