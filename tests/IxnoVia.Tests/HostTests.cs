using System.IO;
using System.Linq;
using System.Windows.Forms;
using IxnoVia.Stubs;
using Xunit;

namespace IxnoVia.Tests
{
    /// <summary>
    /// Each ribbon job, through Connect as the Word stand-in loads it, against the service
    /// stand-in.
    /// </summary>
    public class HostTests
    {
        private const string Text = "第一段：原文甲。\n第二段：原文乙。";

        [Theory]
        [InlineData("PolishButton", "polish")]
        [InlineData("ExpandButton", "expand")]
        [InlineData("SummarizeButton", "summarize")]
        public void RewriteIsWrittenHighlightedAfterTheSelection(string button, string feature)
        {
            Ui.WithHost(Text, true, async host =>
            {
                Service.Use();
                host.Word.Selection.SetRange(4, 7);
                Ui.Click(host, button);
                // Moving the cursor while the request runs does not move where the answer goes.
                host.Word.Selection.SetRange(0, 0);
                // The answer goes at the selection's end, offset 7, after a paragraph mark, so the
                // document reads "…原文甲\n【polish·think】原文甲。…".
                string answer = "\n【" + feature + "·think】原文甲";
                await Ui.Until(() => host.Word.ActiveDocument.Text.Contains(answer));
                Assert.Equal(Text.Insert(7, answer), host.Word.ActiveDocument.Text);
                // Exactly one highlighted range exists, and it covers only the inserted answer,
                // not the original selection.
                Range highlight = host.Word.ActiveDocument.Highlights.Single();
                Assert.Equal(answer, highlight.Text);
                Assert.Equal(7, highlight.HighlightColorIndex);
                // The status bar must be false once the job ends, meaning the add-in handed the
                // bar back to Word.
                Assert.Equal(false, host.Word.StatusBar);
            });
        }

        [Fact]
        public void CreateFromTheTaskPaneAnswersTheCapturedSelection()
        {
            Ui.WithHost(Text, true, async host =>
            {
                Service.Use();
                host.Word.Selection.SetRange(13, 16);
                Ui.Click(host, "CreateButton");
                CreatePaneControl pane = CreatePaneControl.Current;
                Assert.True(pane.Visible);
                // Typing elsewhere before submitting moves the captured selection along.
                host.Word.Selection.SetRange(0, 0);
                // '\r' becomes '\n', so three characters land at offset 0 and the captured range
                // 13..16 shifts to 16..19.
                host.Word.Selection.TypeText("序。\r");
                // The surrounding spaces are trimmed before sending, which is why the expected
                // note reads "写得正式些".
                Ui.Find<TextBox>(pane).Text = " 写得正式些 ";
                Ui.Find<Button>(pane, "生成").PerformClick();
                await Ui.Until(() => host.Word.ActiveDocument.Text.EndsWith("（指令：写得正式些）。"));
                // The answer sits right after the shifted "原文乙", before the final "。", and the
                // typed prefix stays in front.
                Assert.Equal("序。\n" + Text.Insert(16, "\n【create·think】原文乙（指令：写得正式些）"), host.Word.ActiveDocument.Text);
            });
        }

        [Fact]
        public void CreateWithoutTaskPanesUsesFloatingPanesBelowTheModePane()
        {
            // false turns task panes off, so the add-in falls back to floating windows.
            Ui.WithHost(Text, false, async host =>
            {
                Service.Use();
                await Ui.Until(() => Ui.Open<ModePane>() != null);
                host.Word.Selection.SetRange(4, 7);
                Ui.Click(host, "CreateButton");
                InstructionPane pane = Ui.Open<InstructionPane>();
                // The instruction window is placed exactly 80 pixels below the mode window.
                Assert.Equal(Ui.Open<ModePane>().Top + 80, pane.Top);
                Ui.Find<TextBox>(pane).Text = "加一句结论";
                Ui.Find<Button>(pane, "生成").PerformClick();
                await Ui.Until(() => host.Word.ActiveDocument.Text.Contains("（指令：加一句结论）"));
                Assert.StartsWith("第一段：原文甲\n【create·think】原文甲（指令：加一句结论）。", host.Word.ActiveDocument.Text);
            });
        }

        [Fact]
        public void ModeSwitchSendsQuick()
        {
            Ui.WithHost(Text, false, async host =>
            {
                Service.Use();
                Ui.Click(host, "ModeButton");
                // Choosing 快速 changes the mode tag in the echoed answer from think to quick.
                Ui.Find<RadioButton>(Ui.Open<ModePane>(), "快速").Checked = true;
                host.Word.Selection.SetRange(4, 7);
                Ui.Click(host, "PolishButton");
                await Ui.Until(() => host.Word.ActiveDocument.Text.Contains("【polish·quick】原文甲"));
            });
        }

        [Fact]
        public void OneCommentIsRepliedAtOnce()
        {
            Ui.WithHost(Text, true, async host =>
            {
                Service.Use();
                Document document = host.Word.ActiveDocument;
                Comment comment = document.AddComment(document.Range(4, 7), "张三", "请补充数据");
                // Selecting the whole document makes the comment on 4..7 overlap the selection.
                host.Word.Selection.SetRange(0, document.Text.Length);
                Ui.Click(host, "ReplyCommentButton");
                await Ui.Until(() => Ui.Shown.Count > 0);
                Assert.Equal("批注回复完成：成功 1 条。", Ui.Shown.Single());
                // The reply text carries the anchored text and the comment text, so the add-in
                // sent both.
                Assert.Equal("【reply_comment·think】原文甲（批注：请补充数据）", comment.Replies.Item(1).Range.Text);
            });
        }

        [Fact]
        public void SeveralCommentsArePickedInTheSidebar()
        {
            Ui.WithHost(Text, true, async host =>
            {
                Service.Use();
                Document document = host.Word.ActiveDocument;
                Comment first = document.AddComment(document.Range(4, 7), "张三", "甲");
                // Passing first as the ancestor makes this a reply to first; Selection.Comments
                // still returns it among its three items.
                document.AddComment(document.Range(4, 7), "王五", "已阅", first);
                Comment second = document.AddComment(document.Range(13, 16), "李四", "乙");
                host.Word.Selection.SetRange(0, document.Text.Length);
                Ui.Click(host, "ReplyCommentButton");
                await Ui.Until(() => Ui.Open<CommentReplySidebarWindow>() != null);
                CommentReplySidebarWindow sidebar = Ui.Open<CommentReplySidebarWindow>();
                CheckedListBox list = Ui.Find<CheckedListBox>(sidebar);
                // Only the two root comments are offered, so replies are not candidates for
                // answering.
                Assert.Equal(2, list.Items.Count);
                // Unchecking the first root leaves only the second to answer. first.Replies stays
                // at its one existing reply from 王五.
                list.SetItemChecked(0, false);
                Ui.Find<Button>(sidebar, "开始生成").PerformClick();
                await Ui.Until(() => Ui.Shown.Count > 0);
                Assert.Equal("批注回复完成：成功 1 条。", Ui.Shown.Single());
                Assert.Equal(1, first.Replies.Count);
                Assert.Equal("【reply_comment·think】原文乙（批注：乙）", second.Replies.Item(1).Range.Text);
            });
        }

        [Fact]
        public void DiagnosisWritesAndShowsItsReport()
        {
            Ui.WithHost(Text, true, async host =>
            {
                string api = Service.Use();
                // Deleting the report beforehand means the file read below must come from this
                // run.
                File.Delete(ConnectivityProbe.ReportPath);
                Ui.Click(host, "DiagnoseButton");
                await Ui.Until(() => Ui.Shown.Count > 0);
                string report = File.ReadAllText(ConnectivityProbe.ReportPath);
                Assert.Contains("ApiBaseUrl=" + api, report);
                Assert.Contains("OK tokenLen=32", report);
                Assert.Contains("完整报告：" + ConnectivityProbe.ReportPath, Ui.Shown.Single());
            });
        }

        [Fact]
        public void UpdateCheckSaysNewerCurrentOrFailed()
        {
            Ui.WithHost(Text, true, async host =>
            {
                using (WritingService newer = Service.Start("2.0"))
                {
                    Service.PointAt(newer.Port);
                    Ui.Click(host, "CheckUpdateButton");
                    // The status bar is also awaited because the check shows progress there and
                    // must restore it before the next step.
                    await Ui.Until(() => Ui.Shown.Count == 1 && false.Equals(host.Word.StatusBar));
                }
                Service.Use();
                Ui.Click(host, "CheckUpdateButton");
                // A service answering with its default latest version yields the "already latest"
                // notice.
                await Ui.Until(() => Ui.Shown.Count == 2 && false.Equals(host.Word.StatusBar));
                // Nothing listens on a free port, so the third check fails.
                Service.PointAt(Service.FreePort());
                Ui.Click(host, "CheckUpdateButton");
                await Ui.Until(() => Ui.Shown.Count == 3);
                // v1.4.1 is the client version these assertions expect.
                Assert.StartsWith("发现新版本 v2.0（当前 v1.4.1）", Ui.Shown[0]);
                Assert.Equal("当前已是最新版本 v1.4.1。", Ui.Shown[1]);
                Assert.StartsWith("检查更新失败：", Ui.Shown[2]);
            });
        }

        [Fact]
        public void NoticesStopBeforeTheService()
        {
            Ui.WithHost(Text, true, async host =>
            {
                // No service is reachable, so each notice below must come from the add-in's own
                // input checks, before any request.
                Service.PointAt(Service.FreePort());
                // The selection is still the empty 0..0 span it starts with.
                Ui.Click(host, "PolishButton");
                await Ui.Until(() => Ui.Shown.Count == 1);
                host.Word.Selection.SetRange(4, 7);
                // Text 4..7 is selected but carries no comment.
                Ui.Click(host, "ReplyCommentButton");
                await Ui.Until(() => Ui.Shown.Count == 2);
                Ui.Click(host, "CreateButton");
                // Submitting with the instruction box left empty.
                Ui.Find<Button>(CreatePaneControl.Current, "生成").PerformClick();
                await Ui.Until(() => Ui.Shown.Count == 3);
                Assert.Equal(new[]
                {
                    "请先在 Word 中选中需要处理的文字。",
                    "当前选中内容未包含批注，请先选中包含批注的文字后再试。",
                    "请输入修改意见后再确定。"
                }, Ui.Shown);
                // None of the three jobs changed the document.
                Assert.Equal(Text, host.Word.ActiveDocument.Text);
            });
        }
    }
}
