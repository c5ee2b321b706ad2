/*
 * Runs BackendClient and UpdateChecker against WritingService instances on loopback ports, and
 * against CannedServer for answers WritingService never gives. Each call's result is checked
 * either as returned text or as the message of the InvalidOperationException it throws. Each test
 * points the client at a port through Service first, so the order of steps inside a test decides
 * which server a call reaches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxnoVia.Stubs;
using Xunit;

namespace IxnoVia.Tests
{
    /// <summary>
    /// BackendClient and UpdateChecker against the writing-service stand-in, and the error paths
    /// against a canned listener.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public async Task EachFeatureAnswerCarriesItsFields()
        {
            Service.Use();
            // WritingService echoes feature and mode in brackets before the text and puts the
            // instruction after it, and the mode "Quick" comes back lower-case.
            Assert.Equal("【expand·quick】正文（指令：更长）",
                await BackendClient.PolishAsync("正文", "expand", "更长", "Quick"));
            // A blank second argument is expected to fall back to polish in think mode.
            Assert.Equal("【polish·think】正文", await BackendClient.PolishAsync("正文", " "));
            // A blank passage is expected to give a fixed placeholder in its place, followed by
            // the comment text.
            Assert.Equal("【reply_comment·think】（批注未关联正文片段）（批注：请补充）",
                await BackendClient.ReplyCommentAsync(" ", "请补充"));
        }

        [Fact]
        public async Task ForgottenTokenIsRefreshedOnce()
        {
            Service.Use();
            // This call goes to the shared service, so the next one reaches a separately started
            // service and must still succeed.
            await BackendClient.PolishAsync("缓存令牌");
            using (WritingService restarted = Service.Start())
            {
                Service.PointAt(restarted.Port);
                Assert.Equal("【polish·think】再来", await BackendClient.PolishAsync("再来"));
            }

            var answers = new Dictionary<string, Tuple<int, string>>
            {
                ["/api/convert"] = Tuple.Create(401, "{\"success\":false,\"error\":\"令牌无效\"}"),
                ["/api/anon/token"] = Tuple.Create(200, "{\"success\":true,\"token\":\"t\"}")
            };
            using (var server = new CannedServer(answers))
            {
                Service.PointAt(server.Port);
                Assert.Equal("令牌无效", await Failure(BackendClient.PolishAsync("x")));
                // Convert always answers 401 while tokens are granted, so exactly two convert
                // requests means one retry and then the server's error text as the message.
                Assert.Equal(2, server.Paths.FindAll(p => p == "/api/convert").Count);
            }
        }

        [Fact]
        public async Task UpdateCheckerComparesVersions()
        {
            using (WritingService newer = Service.Start("1.10.0"))
            {
                Service.PointAt(newer.Port);
                UpdateChecker.Result result = await UpdateChecker.CheckForUpdateAsync();
                Assert.True(result.CheckSucceeded);
                Assert.True(result.UpdateAvailable);
                Assert.Equal("1.10.0", result.LatestVersion);
                // The download link is expected on the service's host root, outside the /api base
                // that PointAt sets.
                Assert.Equal("http://127.0.0.1:" + newer.Port + "/download", result.DownloadUrl);
            }

            // The shared service was started with no latest version, so no update is expected.
            Service.Use();
            UpdateChecker.Result same = await UpdateChecker.CheckForUpdateAsync();
            Assert.True(same.CheckSucceeded);
            Assert.False(same.UpdateAvailable);
        }

        /// <summary>
        /// Each row pairs a canned convert answer with the start of the expected message. An error
        /// field in the body wins; otherwise a fixed message follows from the status, a body that
        /// isn't JSON, or missing data.
        /// </summary>
        [Theory]
        [InlineData(429, "{\"success\":false,\"error\":\"慢一点\"}", "慢一点")]
        [InlineData(429, "{\"success\":false}", "请求过于频繁，请稍后再试")]
        [InlineData(502, "<html>Bad gateway</html>", "服务返回格式异常")]
        [InlineData(200, "{\"success\":true,\"data\":{}}", "服务返回内容为空，请稍后重试")]
        [InlineData(200, "{\"success\":true}", "服务返回内容为空，请稍后重试")]
        public async Task ConvertErrorsBecomeMessages(int status, string body, string message)
        {
            var answers = new Dictionary<string, Tuple<int, string>>
            {
                ["/api/convert"] = Tuple.Create(status, body),
                ["/api/anon/token"] = Tuple.Create(200, "{\"success\":true,\"token\":\"t\"}")
            };
            using (var server = new CannedServer(answers))
            {
                Service.PointAt(server.Port);
                Assert.StartsWith(message, await Failure(BackendClient.PolishAsync("x")));
            }
        }

        [Fact]
        public async Task RefusedTokenStopsTheRequest()
        {
            // The token request is refused after the 401, so its error text is expected to end the
            // call with no further retry.
            var answers = new Dictionary<string, Tuple<int, string>>
            {
                ["/api/convert"] = Tuple.Create(401, "{\"success\":false}"),
                ["/api/anon/token"] = Tuple.Create(403, "{\"success\":false,\"error\":\"已停用\"}")
            };
            using (var server = new CannedServer(answers))
            {
                Service.PointAt(server.Port);
                Assert.Equal("已停用", await Failure(BackendClient.PolishAsync("x")));
                Assert.Equal("已停用", await Failure(BackendClient.ReplyCommentAsync("x", "y")));
            }
        }

        /// <summary>
        /// Assert.ThrowsAsync accepts only exactly InvalidOperationException, not a subtype, and
        /// the helper returns the exception's message.
        /// </summary>
        private static async Task<string> Failure(Task<string> call)
        {
            return (await Assert.ThrowsAsync<InvalidOperationException>(() => call)).Message;
        }
    }
}
