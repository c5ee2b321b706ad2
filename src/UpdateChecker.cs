using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxnoVia
{
    /// <summary>
    /// Asks the writing service for its latest add-in version with GET {ApiBaseUrl}/version and
    /// compares it with BackendClient.ClientVersion. Every failure comes back as a Result with
    /// CheckSucceeded false, never as an exception.
    /// </summary>
    internal static class UpdateChecker
    {
        internal sealed class Result
        {
            public bool CheckSucceeded { get; set; }

            public bool UpdateAvailable { get; set; }

            public string CurrentVersion { get; set; }

            public string LatestVersion { get; set; }

            public string DownloadUrl { get; set; }

            public string ErrorMessage { get; set; }
        }

        public static async Task<Result> CheckForUpdateAsync()
        {
            var result = new Result { CurrentVersion = BackendClient.ClientVersion };
            string url = BackendClient.ApiBaseUrl.TrimEnd('/') + "/version";
            try
            {
                TlsSetup.Ensure();
                string body;
                int status;
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                {
                    status = (int)response.StatusCode;
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                AddinLog.Info(string.Format("UpdateChecker GET {0} status={1} bodyLen={2}", url, status, body.Length));

                var dict = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                object okVal;
                object errVal;
                if (dict == null || status < 200 || status >= 300
                    || !dict.TryGetValue("success", out okVal) || !Convert.ToBoolean(okVal))
                {
                    string err = dict != null && dict.TryGetValue("error", out errVal) && errVal != null
                        ? Convert.ToString(errVal)
                        : string.Format("请求失败 ({0})", status);
                    return Fail(result, err);
                }

                object dataVal;
                object latestVal;
                object downloadVal;
                Version latest;
                Version current;
                if (!dict.TryGetValue("data", out dataVal)
                    || !(dataVal is Dictionary<string, object> data)
                    || !data.TryGetValue("latest_version", out latestVal)
                    || !Version.TryParse(Convert.ToString(latestVal), out latest)
                    || !Version.TryParse(result.CurrentVersion, out current))
                {
                    return Fail(result, "服务返回的版本信息无效");
                }

                data.TryGetValue("download_url", out downloadVal);
                result.LatestVersion = Convert.ToString(latestVal);
                result.DownloadUrl = downloadVal == null ? null : Convert.ToString(downloadVal);
                result.UpdateAvailable = latest > current;
                result.CheckSucceeded = true;
                return result;
            }
            catch (Exception ex)
            {
                AddinLog.Error("UpdateChecker failed url=" + url, ex);
                return Fail(result, "无法连接更新服务（" + url + "）：" + BackendClient.DescribeException(ex));
            }
        }

        private static Result Fail(Result result, string detail)
        {
            result.CheckSucceeded = false;
            result.ErrorMessage = "检查更新失败：" + detail;
            return result;
        }
    }
}
