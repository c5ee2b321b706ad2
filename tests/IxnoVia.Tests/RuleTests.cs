/*
 * Unit checks on the add-in's rules that need no Word host: how the convert payload and service
 * URLs are built, and how a connection reset is recognised. They also cover how comment picks are
 * summarised, how the install id persists, how a failed update check reports, and whether every
 * ribbon callback and image resolves. Most call static members of the add-in directly with crafted
 * inputs. The URL test changes a process-wide environment variable and clears it in finally, so
 * that other tests see the default base.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace IxnoVia.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ConvertPayloadSendsTextAlwaysAndTheRestOnlyWhenGiven()
        {
            // Null text becomes an empty string, and a blank instruction, a null comment and mode
            // "think" are all left out, so only "text" is sent.
            var bare = BackendClient.BuildConvertPayload(null, " ", null, "think");
            Assert.Equal(new[] { "text" }, bare.Keys.ToArray());
            Assert.Equal(string.Empty, bare["text"]);

            // Instruction and comment are trimmed, and the mode is lowercased.
            var full = BackendClient.BuildConvertPayload("正文", "  更正式  ", " 请补充 ", "QUICK");
            Assert.Equal("更正式", full["instruction"]);
            Assert.Equal("请补充", full["comment"]);
            Assert.Equal("quick", full["mode"]);
        }

        [Fact]
        public void UrlsFollowTheApiBaseSetting()
        {
            try
            {
                Environment.SetEnvironmentVariable("ZENNEVEL_API_BASE_URL", null);
                Assert.Equal("https://addin.service.example/api/convert", BackendClient.ResolveConvertUrl());
                Assert.Equal("https://addin.service.example/api/anon/token", BackendClient.ResolveTokenUrl());
                Assert.Equal("https://addin.service.example/health", BackendClient.ResolveHealthUrl());

                // The trailing slash is dropped, and health resolves at the host root rather than
                // under /api.
                Environment.SetEnvironmentVariable("ZENNEVEL_API_BASE_URL", "http://127.0.0.1:9/api/");
                Assert.Equal("http://127.0.0.1:9/api", BackendClient.ApiBaseUrl.TrimEnd('/'));
                Assert.Equal("http://127.0.0.1:9/api/convert", BackendClient.ResolveConvertUrl());
                Assert.Equal("http://127.0.0.1:9/api/anon/token", BackendClient.ResolveTokenUrl());
                Assert.Equal("http://127.0.0.1:9/health", BackendClient.ResolveHealthUrl());

                // A base without /api gets it added for the token and keeps the root for health.
                Assert.Equal("http://h/api/anon/token", BackendClient.ResolveTokenUrl("http://h/"));
                Assert.Equal("http://h/health", BackendClient.ResolveHealthUrl("http://h"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ZENNEVEL_API_BASE_URL", null);
            }
        }

        [Fact]
        public void ConnectionResetIsFoundAnywhereInTheChain()
        {
            // Only the inner IOException carries the reset message, so the check walks
            // InnerException, not just the outer message.
            var reset = new WebException("outer", new IOException("远程主机强迫关闭了一个现有的连接。"));
            Assert.True(BackendClient.LooksLikeConnectionReset(reset));
            Assert.True(BackendClient.LooksLikeConnectionReset(new Exception("The underlying connection was closed")));
            // A timeout is not treated as a reset.
            Assert.False(BackendClient.LooksLikeConnectionReset(new WebException("The operation has timed out")));
        }

        [Fact]
        public void CommentSummaryIsOneShortLine()
        {
            var item = new CommentPickItem
            {
                Author = "  ",
                CommentText = "第一行\n" + new string('长', 60),
                AnchorText = null
            };
            // A blank author becomes 未知作者 and the newline becomes a space. The line is cut at 48
            // characters, "第一行 " plus 44 of 长, then "…" is added, and a null anchor adds no 原文
            // part.
            Assert.Equal("未知作者：第一行 " + new string('长', 44) + "…", item.ToString());

            item.Author = " 张三 ";
            item.CommentText = "好";
            item.AnchorText = "原文";
            // The author is trimmed, and a non-null anchor is appended after " ｜ 原文：".
            Assert.Equal("张三：好 ｜ 原文：原文", item.DisplaySummary);
        }

        [Fact]
        public void InstallIdIsKeptInItsFile()
        {
            string id = InstallIdStore.GetOrCreate();
            Assert.False(string.IsNullOrWhiteSpace(id));
            // A second call returns the same id rather than making a new one.
            Assert.Equal(id, InstallIdStore.GetOrCreate());
            Assert.Equal(id, File.ReadAllText(InstallIdStore.IdPath).Trim());
        }

        [Fact]
        public async Task UpdateCheckFailsQuietlyWhenNothingListens()
        {
            Service.PointAt(Service.FreePort());
            UpdateChecker.Result result = await UpdateChecker.CheckForUpdateAsync();
            Assert.False(result.CheckSucceeded);
            Assert.StartsWith("检查更新失败", result.ErrorMessage);
            // Even on failure, the result still reports the running client version.
            Assert.Equal(BackendClient.ClientVersion, result.CurrentVersion);
        }

        [Fact]
        public void RibbonCallbacksAndImagesExist()
        {
            XElement ui = XElement.Parse(new Connect().GetCustomUI("Microsoft.Word.Document"));
            var callbacks = ui.DescendantsAndSelf()
                .SelectMany(e => e.Attributes())
                .Where(a => a.Name == "onAction" || a.Name == "onLoad" || a.Name == "loadImage")
                .Select(a => a.Value)
                .ToList();
            // Ten callback attributes in all; each must name a public method on Connect, or the
            // ribbon could not invoke it.
            Assert.Equal(10, callbacks.Count);
            foreach (string callback in callbacks)
            {
                Assert.True(typeof(Connect).GetMethod(callback)?.IsPublic == true, callback);
            }

            foreach (string imageId in ui.Descendants().Select(e => (string)e.Attribute("image")).Where(i => i != null))
            {
                // Mono can't make the COM picture, so reaching that conversion shows the image was found.
                object picture = null;
                Exception error = Record.Exception(() => picture = RibbonImageHelper.GetPicture(imageId));
                Assert.True(picture != null || error is NotImplementedException, imageId);
            }
            // An unknown image id yields null rather than throwing.
            Assert.Null(RibbonImageHelper.GetPicture("no_such_image"));
        }
    }
}
