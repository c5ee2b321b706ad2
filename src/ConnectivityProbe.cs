/*
 * Builds a plain-text connectivity report for the add-in's backend, saves it to a temp file and
 * returns it. Run calls TlsSetup.Ensure first and then appends sections in a fixed order. Local
 * state comes first: process and ServicePointManager settings, registry values for .NET TLS and
 * the per-user proxy, proxy hints and certificate store matches. Network probes against the token
 * URL's host follow, stepping from DNS to TCP, TLS and HTTP, and the report ends with
 * BackendClient's own token fetch. Each Append helper catches its own exceptions and writes a FAIL
 * or error line, so a failing probe does not stop the sections after it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace IxnoVia
{
    internal static class ConnectivityProbe
    {
        /// <summary>
        /// The path is fixed under the user's temp folder, so each run overwrites the previous
        /// report; Run also prints this path at the end of the report.
        /// </summary>
        internal static readonly string ReportPath = Path.Combine(Path.GetTempPath(), "ZenneVel-connectivity.txt");

        /// <summary>
        /// Both values are built only from constants, so BackendClient.ClientVersion must itself be
        /// a const for these declarations to compile.
        /// </summary>
        private const string ProbeUserAgent = "BankerMiaobi-WordAddin/" + BackendClient.ClientVersion + "-probe";
        private const string ProbeClientVersion = BackendClient.ClientVersion;

        public static string Run()
        {
            // Called before any section is appended, so the environment section and every probe
            // below see whatever process-wide state it sets up.
            TlsSetup.Ensure();

            var sb = new StringBuilder();
            sb.AppendLine("Banker妙笔 连接诊断  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("说明：本报告用与 Word 插件相同的 .NET Framework / Schannel 栈探测。");
            sb.AppendLine("浏览器或 curl 能打开同一网址，不能证明插件能连上。");
            sb.AppendLine();
            AppendEnvironment(sb);
            AppendRegistry(sb);
            AppendProxyWarning(sb);
            AppendCertificates(sb);

            // Only tokenUrl is parsed; its host and port drive the DNS, TCP, TLS and filing-block
            // probes and both POSTs, while healthUrl is used only by the GET.
            string tokenUrl = BackendClient.ResolveTokenUrl(null);
            string healthUrl = BackendClient.ResolveHealthUrl(null);
            Uri tokenUri;
            // If tokenUrl is not an absolute URI, the report stops after the local sections and
            // skips every network probe, but Finish still saves it.
            if (!Uri.TryCreate(tokenUrl, UriKind.Absolute, out tokenUri))
            {
                sb.AppendLine("tokenUrl 无效: " + tokenUrl);
                return Finish(sb);
            }

            sb.AppendLine("--- URLs ---");
            sb.AppendLine("ApiBaseUrl=" + BackendClient.ApiBaseUrl);
            sb.AppendLine("tokenUrl=" + tokenUrl);
            sb.AppendLine("healthUrl=" + healthUrl);
            sb.AppendLine("defaultProxy=" + BackendClient.DescribeProxy(tokenUrl));
            sb.AppendLine();

            // The reference handshake runs before any probe of the backend host, so a failure here
            // points at the local TLS stack or network path rather than at the server.
            AppendReferenceTls(sb);
            AppendDns(sb, tokenUri.Host);
            AppendTcp(sb, tokenUri.Host, tokenUri.Port);
            // The handshake runs twice, strict first and then with certificate errors ignored; for
            // example, strict FAIL with lenient OK isolates a certificate-chain problem from a
            // network or protocol one.
            AppendTlsHandshake(sb, tokenUri.Host, tokenUri.Port, true, SslProtocols.Tls12);
            AppendTlsHandshake(sb, tokenUri.Host, tokenUri.Port, false, SslProtocols.Tls12);
            AppendIcpBlockCheck(sb, tokenUri.Host);
            // The GET and the first POST use the default proxy; the POST is then repeated with the
            // proxy bypassed, so comparing the two POST results shows whether the proxy changes
            // the outcome.
            AppendHttpGet(sb, healthUrl, false);
            AppendHttpPost(sb, tokenUrl, false);
            AppendHttpPost(sb, tokenUrl, true);
            sb.AppendLine("--- Real add-in token path (proxy fallback included) ---");
            // Whatever string ProbeRealTokenFetch returns is appended unchanged as this section's
            // body.
            sb.AppendLine(BackendClient.ProbeRealTokenFetch());
            sb.AppendLine();
            sb.AppendLine("插件运行日志: " + AddinLog.LogFilePath);
            sb.AppendLine("本报告路径: " + ReportPath);

            return Finish(sb);
        }

        /// <summary>
        /// Saves the report and hands the same text back; a failed write is only logged, so the
        /// caller still gets the full text to show.
        /// </summary>
        private static string Finish(StringBuilder sb)
        {
            var text = sb.ToString();
            try
            {
                // UTF8Encoding(false) writes UTF-8 without a byte-order mark; the Chinese header
                // lines are still encoded as UTF-8.
                File.WriteAllText(ReportPath, text, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                AddinLog.Error("ConnectivityProbe failed to write report", ex);
            }

            // This line sits after the try/catch, so the Info entry is logged whether or not the
            // write succeeded.
            AddinLog.Info("ConnectivityProbe wrote " + ReportPath + " chars=" + text.Length);
            return text;
        }

        private static void AppendEnvironment(StringBuilder sb)
        {
            sb.AppendLine("--- Environment ---");
            sb.AppendLine("ClientVersion=" + ProbeClientVersion);
            try
            {
                // Only the two reflection lookups are inside the try; if either throws, one error
                // line replaces them and the rest of the section is still written.
                sb.AppendLine("assembly=" + System.Reflection.Assembly.GetExecutingAssembly().Location);
                sb.AppendLine("fileVersion=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            }
            catch (Exception ex)
            {
                sb.AppendLine("assembly=(error " + ex.Message + ")");
            }

            sb.AppendLine("OS=" + Environment.OSVersion);
            sb.AppendLine("CLR=" + Environment.Version);
            sb.AppendLine("Is64BitProcess=" + Environment.Is64BitProcess);
            sb.AppendLine("Is64BitOS=" + Environment.Is64BitOperatingSystem);
            // These are process-wide ServicePointManager values read after TlsSetup.Ensure, i.e.
            // what every HttpWebRequest in this process inherits.
            sb.AppendLine("SecurityProtocol=" + ServicePointManager.SecurityProtocol);
            sb.AppendLine("Expect100Continue=" + ServicePointManager.Expect100Continue);
            sb.AppendLine("CheckCertificateRevocationList=" + ServicePointManager.CheckCertificateRevocationList);
            sb.AppendLine();
        }

        private static void AppendRegistry(StringBuilder sb)
        {
            sb.AppendLine("--- .NET TLS registry ---");
            // Each value is read under both the plain and the WOW6432Node path; which one a
            // process actually uses depends on its bitness, shown as Is64BitProcess above.
            AppendDword(sb, @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto");
            AppendDword(sb, @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SystemDefaultTlsVersions");
            AppendDword(sb, @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto");
            AppendDword(sb, @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319", "SystemDefaultTlsVersions");
            sb.AppendLine();

            sb.AppendLine("--- WinINET proxy (IE/Word often inherit this) ---");
            try
            {
                // A missing HKCU key yields a note line instead of values; a missing value
                // concatenates as an empty string, so it prints as e.g. "ProxyServer=".
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (key == null)
                    {
                        sb.AppendLine("(missing HKCU Internet Settings)");
                    }
                    else
                    {
                        sb.AppendLine("ProxyEnable=" + key.GetValue("ProxyEnable"));
                        sb.AppendLine("ProxyServer=" + key.GetValue("ProxyServer"));
                        sb.AppendLine("ProxyOverride=" + key.GetValue("ProxyOverride"));
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("WinINET read failed: " + ex.Message);
            }
            sb.AppendLine();
        }

        private static void AppendProxyWarning(StringBuilder sb)
        {
            sb.AppendLine("--- Proxy hints ---");
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    // A missing key is treated the same as unset values, which leads to the final
                    // OK branch.
                    var enabled = key == null ? null : key.GetValue("ProxyEnable");
                    var server = key == null ? null : key.GetValue("ProxyServer") as string;
                    // The checks run in order: a non-blank ProxyServer warns whatever ProxyEnable
                    // says, so ProxyServer set with ProxyEnable=0 still takes the first branch;
                    // otherwise a nonzero ProxyEnable warns; otherwise OK.
                    if (!string.IsNullOrWhiteSpace(server))
                    {
                        sb.AppendLine("WARN ProxyServer is set (" + server + ") even when ProxyEnable=" + (enabled ?? "?") + ". Parallels/Clash TUN may still intercept .NET Schannel.");
                        sb.AppendLine("     Try: quit Clash on Mac, clear ProxyServer in Internet Options, restart Word.");
                    }
                    else if (enabled != null && Convert.ToInt32(enabled) != 0)
                    {
                        sb.AppendLine("WARN system proxy is enabled; Schannel may differ from browser.");
                    }
                    else
                    {
                        sb.AppendLine("OK no ProxyServer configured in WinINET.");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("proxy hint failed: " + ex.Message);
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Reads one value under HKLM; a missing key or value prints "(missing)", and an exception
        /// is written inline with the same key path so the section keeps its shape.
        /// </summary>
        private static void AppendDword(StringBuilder sb, string subKey, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    var value = key == null ? null : key.GetValue(name);
                    sb.AppendLine(@"HKLM\" + subKey + @"\" + name + "=" + (value ?? "(missing)"));
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(@"HKLM\" + subKey + @"\" + name + "=(error " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Three store sections are written: intermediates in CurrentUser, then the Root store in
        /// both CurrentUser and LocalMachine, searched for the same subject fragments.
        /// </summary>
        private static void AppendCertificates(StringBuilder sb)
        {
            AppendCertStoreSection(sb, "CurrentUser CertificateAuthority (need YR1 intermediate)",
                StoreName.CertificateAuthority, StoreLocation.CurrentUser, new string[] { "YR1", "Let's Encrypt" });
            AppendCertStoreSection(sb, "CurrentUser Root (need ISRG Root YR + ISRG Root X1)",
                StoreName.Root, StoreLocation.CurrentUser, new string[] { "ISRG Root YR", "ISRG Root X1" });
            AppendCertStoreSection(sb, "LocalMachine Root (fallback if CurrentUser install failed)",
                StoreName.Root, StoreLocation.LocalMachine, new string[] { "ISRG Root YR", "ISRG Root X1" });
        }

        /// <summary>
        /// Case-insensitive substring match on each certificate's Subject; the break means a
        /// certificate is listed at most once even if several fragments match, so found counts
        /// certificates, not fragments.
        /// </summary>
        private static void AppendCertStoreSection(
            StringBuilder sb,
            string title,
            StoreName storeName,
            StoreLocation location,
            string[] needles)
        {
            sb.AppendLine("--- " + title + " ---");
            try
            {
                using (var store = new X509Store(storeName, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var found = 0;
                    foreach (var cert in store.Certificates)
                    {
                        var subject = cert.Subject ?? string.Empty;
                        foreach (var needle in needles)
                        {
                            if (subject.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // NotAfter is converted to UTC and cut to a date, so the listed
                                // expiry does not depend on the machine's time zone.
                                sb.AppendLine(subject + "  thumbprint=" + cert.Thumbprint + "  notAfter=" + cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd"));
                                found++;
                                break;
                            }
                        }
                    }

                    // The "(none matching)" line appears only when no certificate matched, listing
                    // every fragment searched for.
                    if (found == 0)
                    {
                        sb.AppendLine("(none matching: " + string.Join(", ", needles) + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("cert store read failed: " + ex.Message);
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Two independent checks of the backend host: a TLS handshake that presents an unrelated
        /// SNI, then a plain-HTTP HEAD on the default port; both use port 80/443 rather than
        /// tokenUri.Port.
        /// </summary>
        private static void AppendIcpBlockCheck(StringBuilder sb, string host)
        {
            sb.AppendLine("--- ICP filing block check (host=" + host + ") ---");
            // Certificate errors are ignored here, so the line reports only whether the host
            // completes a handshake for a name that is not its own.
            sb.AppendLine("same IP, unrelated SNI: " + ProbeTlsLine(host, 443, false, "www.microsoft.com"));

            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://" + host + "/");
                req.Method = "HEAD";
                // Redirects are off, so the status of the host's own reply is reported instead of
                // the target of a redirect.
                req.AllowAutoRedirect = false;
                req.Timeout = 10000;
                req.UserAgent = ProbeUserAgent;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    sb.AppendLine("http://" + host + " status=" + (int)resp.StatusCode + " server=" + (resp.Headers["Server"] ?? "(none)"));
                }
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    using (resp)
                    {
                        sb.AppendLine("http://" + host + " status=" + (int)resp.StatusCode + " server=" + (resp.Headers["Server"] ?? "(none)"));
                        if (resp.StatusCode == HttpStatusCode.Forbidden)
                        {
                            sb.AppendLine("  => 403 on plain HTTP usually means ICP filing block (备案拦截).");
                        }
                    }
                }
                else
                {
                    // No response object means the request never got an HTTP reply (DNS, connect
                    // or timeout failure), so only the exception is described.
                    sb.AppendLine("http://" + host + " FAIL " + BackendClient.DescribeException(ex));
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("http://" + host + " FAIL " + BackendClient.DescribeException(ex));
            }
            sb.AppendLine();
        }

        private static void AppendReferenceTls(StringBuilder sb)
        {
            sb.AppendLine("--- Reference TLS (www.microsoft.com, same Schannel stack) ---");
            // Validation is strict here, so this line also tests that the machine's root store can
            // build a chain for a well-known public host.
            sb.AppendLine(ProbeTlsLine("www.microsoft.com", 443, true) + "  (if FAIL here too, suspect VM proxy/TUN or broken Schannel)");
            sb.AppendLine();
        }

        /// <summary>
        /// Returns a one-line result; with strictCert false any certificate is accepted, so only
        /// reachability and protocol negotiation are tested. serverName, when given, is sent as
        /// the SNI in place of host.
        /// </summary>
        private static string ProbeTlsLine(string host, int port, bool strictCert, string serverName = null)
        {
            // The client is declared outside the try so the finally block closes it on every path,
            // including the timeout return.
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                var connect = client.BeginConnect(host, port, null, null);
                // Waits up to 8 seconds for the connect; on timeout it returns without calling
                // EndConnect and the finally block closes the socket.
                if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(8)))
                {
                    return "FAIL TCP timeout";
                }

                client.EndConnect(connect);
                RemoteCertificateValidationCallback callback =
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        // In lenient mode every certificate is accepted; in strict mode only a
                        // certificate with no policy errors is.
                        return !strictCert || errors == SslPolicyErrors.None;
                    };

                using (var ssl = new SslStream(client.GetStream(), false, callback))
                {
                    // The arguments are: no client certificates, TLS 1.2 only, and no revocation
                    // check; serverName, when given, replaces host as the SNI.
                    ssl.AuthenticateAsClient(serverName ?? host, null, SslProtocols.Tls12, false);
                    return "OK protocol=" + ssl.SslProtocol + " cipher=" + ssl.CipherAlgorithm;
                }
            }
            catch (Exception ex)
            {
                return "FAIL " + BackendClient.DescribeException(ex);
            }
            finally
            {
                if (client != null)
                {
                    client.Close();
                }
            }
        }

        private static void AppendDns(StringBuilder sb, string host)
        {
            sb.AppendLine("--- DNS " + host + " ---");
            try
            {
                // Every resolved address is listed one per line; an empty result leaves only the
                // section header.
                foreach (var address in System.Net.Dns.GetHostAddresses(host))
                {
                    sb.AppendLine(address.ToString());
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("FAIL " + BackendClient.DescribeException(ex));
            }
            sb.AppendLine();
        }

        private static void AppendTcp(StringBuilder sb, string host, int port)
        {
            sb.AppendLine("--- TCP " + host + ":" + port + " ---");
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.BeginConnect(host, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(8)))
                    {
                        sb.AppendLine("FAIL timeout");
                    }
                    else
                    {
                        client.EndConnect(connect);
                        // Printing both endpoints shows which local interface and which resolved
                        // address the connection actually used.
                        sb.AppendLine("OK local=" + client.Client.LocalEndPoint + " remote=" + client.Client.RemoteEndPoint);
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("FAIL " + BackendClient.DescribeException(ex));
            }
            sb.AppendLine();
        }

        private static void AppendTlsHandshake(
            StringBuilder sb,
            string host,
            int port,
            bool strictCert,
            SslProtocols protocols)
        {
            sb.AppendLine("--- TLS handshake host=" + host + " protocols=" + protocols + " strictCert=" + strictCert + " ---");
            // Like ProbeTlsLine, but it records each validation callback and reports more
            // negotiated details, and it always presents host as the SNI.
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                var connect = client.BeginConnect(host, port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(8)))
                {
                    sb.AppendLine("FAIL TCP timeout before TLS");
                    return;
                }

                client.EndConnect(connect);
                RemoteCertificateValidationCallback callback =
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        // The callback runs during AuthenticateAsClient, so its policyErrors line
                        // lands between the section header and the OK or FAIL line, even when the
                        // handshake later fails.
                        sb.AppendLine("  policyErrors=" + errors + " subject=" + (certificate == null ? "" : certificate.Subject));
                        return !strictCert || errors == SslPolicyErrors.None;
                    };

                using (var ssl = new SslStream(client.GetStream(), false, callback))
                {
                    ssl.AuthenticateAsClient(host, null, protocols, false);
                    // Hash and key-exchange algorithms are added here so a handshake that succeeds
                    // can still be compared across machines.
                    sb.AppendLine("OK protocol=" + ssl.SslProtocol + " cipher=" + ssl.CipherAlgorithm + " hash=" + ssl.HashAlgorithm + " keyEx=" + ssl.KeyExchangeAlgorithm);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("FAIL " + BackendClient.DescribeException(ex));
            }
            finally
            {
                if (client != null)
                {
                    client.Close();
                }
            }
            sb.AppendLine();
        }

        private static void AppendHttpGet(StringBuilder sb, string url, bool bypassProxy)
        {
            sb.AppendLine("--- HTTP GET " + url + " bypassProxy=" + bypassProxy + " ---");
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // KeepAlive=false stops the connection from being pooled, so a later probe to the
                // same host opens its own connection and handshake instead of reusing this one.
                req.KeepAlive = false;
                req.ProtocolVersion = HttpVersion.Version11;
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.UserAgent = ProbeUserAgent;
                if (bypassProxy)
                {
                    // A null Proxy sends the request direct; otherwise the request keeps the
                    // default proxy it was created with.
                    req.Proxy = null;
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
                {
                    var body = reader.ReadToEnd() ?? string.Empty;
                    sb.AppendLine("OK status=" + (int)resp.StatusCode + " bodyLen=" + body.Length);
                }
            }
            catch (Exception ex)
            {
                // A non-success status leaves its response on the exception; it is closed here.
                (ex as WebException)?.Response?.Dispose();
                sb.AppendLine("FAIL " + BackendClient.DescribeException(ex));
            }
            sb.AppendLine();
        }

        private static void AppendHttpPost(StringBuilder sb, string url, bool bypassProxy)
        {
            sb.AppendLine("--- HTTP POST " + url + " bypassProxy=" + bypassProxy + " ---");
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Accept = "application/json";
                req.KeepAlive = false;
                req.ProtocolVersion = HttpVersion.Version11;
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                // Automatic decompression means bodyLen counts characters of the decompressed
                // body.
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                req.UserAgent = ProbeUserAgent;
                // These headers and the client_hint body below identify the request as coming from
                // the probe rather than from the add-in's normal token call.
                req.Headers["X-Client-Source"] = "plugin-windows-probe";
                req.Headers["X-Client-Version"] = ProbeClientVersion;
                if (bypassProxy)
                {
                    req.Proxy = null;
                }

                var body = Encoding.UTF8.GetBytes("{\"client_hint\":\"word-addin-probe\"}");
                // ContentLength is set before GetRequestStream, because HttpWebRequest does not
                // allow it to change once the request stream has been obtained.
                req.ContentLength = body.Length;
                using (var requestStream = req.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
                {
                    var text = reader.ReadToEnd() ?? string.Empty;
                    sb.AppendLine("OK status=" + (int)resp.StatusCode + " bodyLen=" + text.Length);
                }
            }
            catch (Exception ex)
            {
                // A non-success status leaves its response on the exception; it is closed here.
                (ex as WebException)?.Response?.Dispose();
                sb.AppendLine("FAIL " + BackendClient.DescribeException(ex));
            }
            sb.AppendLine();
        }
    }
}
