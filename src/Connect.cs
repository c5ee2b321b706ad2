/*
 * Connects an AI writing assistant to Word as a COM add-in. Word calls the lifecycle, ribbon and
 * task-pane callbacks; ribbon commands read the current selection or its comments, send the text
 * to BackendClient and write the results back into the document. The one-click features insert a
 * highlighted result right away. Create first stores the selection range in fields, then opens a
 * docked or floating pane, and the pane's Submitted event finishes the work later. The _isBusy
 * flag is shared by every command so that only one request runs at a time, and the teardown
 * methods null each field so they can safely run more than once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxnoVia.ComInterop;

namespace IxnoVia
{
    /// <summary>
    /// COM visibility, the fixed Guid and the ProgId let Office create this class through COM.
    /// AutoDispatch exposes the public methods through IDispatch, which is how the ribbon finds
    /// callbacks such as OnPolishClick by name.
    /// </summary>
    [ComVisible(true)]
    [Guid("13E75B5F-EC9C-4F6E-8C57-DCFF424967AA")]
    [ProgId("ZenneVel.Connect")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class Connect : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>
        /// Plain ints are used because _taskPane is dynamic, so the values go straight into the
        /// late-bound property setters.
        /// </summary>
        private const int MsoCtpDockPositionRight = 2;
        private const int MsoCtpDockPositionRestrictNoChange = 1;

        /// <summary>
        /// Set in OnConnection and cleared in OnDisconnection. Most entry points return early while
        /// it is null, so a command that arrives after disconnection does nothing.
        /// </summary>
        private dynamic _wordApp;
        /// <summary>
        /// Written only by SetBusyState. Each command checks it before starting, and awaits resume
        /// on the UI synchronization context, so the check and the set never race.
        /// </summary>
        private bool _isBusy;
        private InstructionPane _instructionPane;
        private ModePane _modePane;
        /// <summary>
        /// Non-null only between ScheduleModePaneAfterStartup and the first tick, which disposes
        /// it. That null check is what keeps it one-shot.
        /// </summary>
        private Timer _modePaneStartupTimer;
        /// <summary>
        /// Captured by RunCreate and used later by InstructionPane_Submitted. Both fields are
        /// cleared after one submission or when the instruction pane is disposed.
        /// </summary>
        private object _pendingCreateRange;
        private string _pendingCreateOriginalText;
        /// <summary>
        /// Delivered through CTPFactoryAvailable. While it is null, no docked task pane can be
        /// created and the floating windows are used instead.
        /// </summary>
        private object _ctpFactory;
        private dynamic _taskPane;
        /// <summary>
        /// The docked pane's control, with InstructionPane_Submitted attached.
        /// WireCreatePaneControl keeps exactly one subscription on it.
        /// </summary>
        private CreatePaneControl _createPaneControl;

        public void OnConnection(
            object Application,
            ext_ConnectMode ConnectMode,
            object AddInInst,
            ref Array custom)
        {
            try
            {
                _wordApp = Application;
                AddinLog.Info(string.Format(
                    "OnConnection mode={0} assembly={1}",
                    ConnectMode,
                    System.Reflection.Assembly.GetExecutingAssembly().Location));
                // Runs on every connection, before any ribbon command can start a backend request.
                TlsSetup.Ensure();
                // Installs a WinForms context if none exists. Without it, the awaits in the async
                // void ribbon handlers could resume off the UI thread and then touch Word COM
                // objects and forms from the wrong thread.
                if (System.Threading.SynchronizationContext.Current == null)
                {
                    System.Threading.SynchronizationContext.SetSynchronizationContext(
                        new System.Windows.Forms.WindowsFormsSynchronizationContext());
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("OnConnection failed", ex);
            }
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                AddinLog.Info("OnDisconnection mode=" + RemoveMode);
                // The task pane is removed first so its Submitted handler is detached. Disposing
                // the instruction pane next also drops the pending Create range.
                DisposeCreateTaskPane();
                DisposeInstructionPane();
                DisposeModePane();
                DisposeModePaneStartupTimer();
            }
            catch
            {
                // Word 正在卸载时可能触发 COM 调用而失败，吞掉以免弹窗。
            }

            // Set outside the try so the reference is released even when a disposal step throws.
            _wordApp = null;
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                AddinLog.Info("OnStartupComplete ctpFactory=" + (_ctpFactory != null));
                // If no factory has arrived by the end of startup, the docked pane is unavailable,
                // so the floating mode pane is scheduled instead.
                if (_ctpFactory == null)
                {
                    ScheduleModePaneAfterStartup();
                }
            }
            catch
            {
                // 部分 Word 版本在启动收尾阶段对 COM 调用有限制。
            }
        }

        private void ScheduleModePaneAfterStartup()
        {
            try
            {
                // Stops a second OnStartupComplete from starting a second timer.
                if (_modePaneStartupTimer != null)
                {
                    return;
                }

                // The 1500 ms interval shows the pane about 1.5 seconds after startup finishes.
                _modePaneStartupTimer = new Timer
                {
                    Interval = 1500
                };
                _modePaneStartupTimer.Tick += ModePaneStartupTimer_Tick;
                _modePaneStartupTimer.Start();
            }
            catch (Exception ex)
            {
                AddinLog.Error("ScheduleModePaneAfterStartup failed", ex);
            }
        }

        private void ModePaneStartupTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The timer is stopped, unhooked and disposed on its first tick, so the pane is
                // opened once.
                if (_modePaneStartupTimer != null)
                {
                    _modePaneStartupTimer.Stop();
                    _modePaneStartupTimer.Tick -= ModePaneStartupTimer_Tick;
                    _modePaneStartupTimer.Dispose();
                    _modePaneStartupTimer = null;
                }

                // Passing false shows the pane without activating it, so focus stays in the
                // document.
                EnsureModePaneVisible(false);
            }
            catch (Exception ex)
            {
                AddinLog.Error("ModePaneStartupTimer_Tick failed", ex);
            }
        }

        public void OnBeginShutdown(ref Array custom)
        {
            try
            {
                AddinLog.Info("OnBeginShutdown");
                // Same teardown as OnDisconnection. Each Dispose method checks for null and nulls
                // its field, so running both paths is a no-op the second time.
                DisposeCreateTaskPane();
                DisposeInstructionPane();
                DisposeModePane();
                DisposeModePaneStartupTimer();
            }
            catch
            {
                // 同 OnDisconnection
            }
        }

        public string GetCustomUI(string RibbonID)
        {
            try
            {
                // The resource name must match the embedded file's manifest name exactly. A
                // mismatch returns null, which is handled below.
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "IxnoVia.Ribbon.xml"))
                {
                    if (stream == null)
                    {
                        AddinLog.Error("Embedded Ribbon.xml resource not found", null);
                        // An empty string gives Word no custom ribbon and avoids an error dialog.
                        return string.Empty;
                    }

                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        string xml = reader.ReadToEnd();
                        AddinLog.Info(string.Format(
                            "GetCustomUI ribbon={0} xmlLength={1}",
                            RibbonID,
                            xml.Length));
                        return xml;
                    }
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("GetCustomUI failed", ex);
                return string.Empty;
            }
        }

        public void OnRibbonLoad(object ribbon)
        {
            try
            {
                AddinLog.Info("OnRibbonLoad");
            }
            catch
            {
                // ignore
            }
        }

        public void CTPFactoryAvailable(object CTPFactoryInst)
        {
            try
            {
                // The stored factory is what lets ShowNativeTaskPane create a docked pane later.
                _ctpFactory = CTPFactoryInst;
                AddinLog.Info("CTPFactoryAvailable");
            }
            catch (Exception ex)
            {
                AddinLog.Error("CTPFactoryAvailable failed", ex);
            }
        }

        public object LoadImage(string imageId)
        {
            try
            {
                AddinLog.Info("LoadImage id=" + (imageId ?? "(null)"));
                // Any exception here returns null, so the ribbon control simply shows no image.
                return RibbonImageHelper.GetPicture(imageId);
            }
            catch (Exception ex)
            {
                AddinLog.Error("LoadImage failed", ex);
                return null;
            }
        }

        /// <summary>
        /// The three one-click buttons share RunFeatureAsync and differ only in the feature
        /// descriptor they pass.
        /// </summary>
        public async void OnPolishClick(IRibbonControl control)
        {
            await RunFeatureAsync(FeatureCatalog.Polish);
        }

        public async void OnExpandClick(IRibbonControl control)
        {
            await RunFeatureAsync(FeatureCatalog.Expand);
        }

        public async void OnSummarizeClick(IRibbonControl control)
        {
            await RunFeatureAsync(FeatureCatalog.Summarize);
        }

        /// <summary>
        /// Synchronous, because clicking only captures the selection and opens a pane. The request
        /// is sent later from InstructionPane_Submitted.
        /// </summary>
        public void OnCreateClick(IRibbonControl control)
        {
            RunCreate();
        }

        public async void OnReplyCommentClick(IRibbonControl control)
        {
            await RunReplyCommentAsync();
        }

        public void OnModeClick(IRibbonControl control)
        {
            try
            {
                // Prefers the docked pane. If it cannot be created, the floating mode pane is
                // shown and activated.
                if (!ShowNativeTaskPane())
                {
                    EnsureModePaneVisible(true);
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("OnModeClick failed", ex);
                ShowError("打开创作模式失败：" + ex.Message);
            }
        }

        public async void OnDiagnoseClick(IRibbonControl control)
        {
            // Checked before SetBusyState, so a rejected click leaves the running task's state
            // alone.
            if (_isBusy)
            {
                ShowBusyNotice();
                return;
            }

            SetBusyState(true, "Banker妙笔正在诊断连接…");
            try
            {
                // The probe runs on the thread pool so Word's UI stays responsive.
                // ConfigureAwait(true) brings execution back to the UI thread for the message box.
                string report = await Task.Run(() => ConnectivityProbe.Run()).ConfigureAwait(true);
                AddinLog.Info("OnDiagnoseClick reportLen=" + (report == null ? 0 : report.Length));

                // Only the first 1400 characters go into the dialog. The full text stays in the
                // report file, whose path is shown next.
                string prefix = TruncateReport(report, 1400);
                DialogResult result = MessageBox.Show(
                    prefix + Environment.NewLine + Environment.NewLine
                    + "完整报告：" + ConnectivityProbe.ReportPath + Environment.NewLine
                    + "插件日志：" + AddinLog.LogFilePath + Environment.NewLine + Environment.NewLine
                    + "是否打开报告所在文件夹？把这两份文件发给我们即可定位。",
                    "Banker妙笔",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (result == DialogResult.Yes)
                {
                    OpenReportFolder();
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("OnDiagnoseClick failed", ex);
                ShowError("连接诊断失败：" + ex.Message);
            }
            finally
            {
                // Runs on every path, including exceptions, so the busy flag and status bar are
                // always reset.
                SetBusyState(false, null);
            }
        }

        private static string TruncateReport(string report, int maxChars)
        {
            // Null and empty reports both show a placeholder, so the dialog is never blank.
            if (string.IsNullOrEmpty(report))
            {
                return "(空报告)";
            }

            // Line endings are made uniform before measuring. For example, "a\r\nb\rc" becomes
            // "a\nb\nc", five characters instead of six. A 2000-character report is then cut to
            // 1400 characters plus the truncation note.
            string normalized = report.Replace("\r\n", "\n").Replace('\r', '\n');
            if (normalized.Length <= maxChars)
            {
                return normalized;
            }

            return normalized.Substring(0, maxChars) + Environment.NewLine + "…（已截断，完整内容见报告文件）";
        }

        private static void OpenReportFolder()
        {
            try
            {
                string path = ConnectivityProbe.ReportPath;
                // If the report exists, Explorer opens with that file selected through the /select
                // argument. Otherwise the temp folder is opened.
                if (System.IO.File.Exists(path))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + path + "\"",
                        UseShellExecute = true
                    });
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = System.IO.Path.GetTempPath(),
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("OpenReportFolder failed", ex);
            }
        }

        public async void OnCheckUpdateClick(IRibbonControl control)
        {
            if (_isBusy)
            {
                ShowBusyNotice();
                return;
            }

            SetBusyState(true, "Banker妙笔正在检查更新…");
            try
            {
                UpdateChecker.Result result = await UpdateChecker.CheckForUpdateAsync().ConfigureAwait(true);
                // A failed check still offers a download page: the result's URL when one is given,
                // otherwise the fixed fallback.
                if (!result.CheckSucceeded)
                {
                    string message = result.ErrorMessage
                        ?? "检查更新失败，请稍后重试或前往官网下载。";
                    string fallbackUrl = string.IsNullOrWhiteSpace(result.DownloadUrl)
                        ? "https://addin.example/download.html"
                        : result.DownloadUrl;

                    DialogResult choice = MessageBox.Show(
                        message + "\n\n下载页：" + fallbackUrl,
                        "Banker妙笔",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (choice == DialogResult.Yes)
                    {
                        OpenInBrowser(fallbackUrl);
                    }

                    // Returning inside the try still runs the finally, which clears the busy
                    // state.
                    return;
                }

                if (result.UpdateAvailable)
                {
                    DialogResult choice = MessageBox.Show(
                        "发现新版本 v" + result.LatestVersion + "（当前 v" + result.CurrentVersion + "）。\n\n"
                        + "是否前往下载页面？\n安装前请先完全退出 Word。",
                        "Banker妙笔",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (choice == DialogResult.Yes)
                    {
                        // DownloadUrl may be empty here. OpenInBrowser ignores blank URLs, so
                        // choosing Yes then does nothing.
                        OpenInBrowser(result.DownloadUrl);
                    }
                }
                else
                {
                    MessageBox.Show(
                        "当前已是最新版本 v" + result.CurrentVersion + "。",
                        "Banker妙笔",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("OnCheckUpdateClick failed", ex);
                ShowError("检查更新失败：" + ex.Message);
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        private static void OpenInBrowser(string url)
        {
            // Blank or null URLs return quietly. Other failures show the URL so the user can open
            // it by hand.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AddinLog.Error("OpenInBrowser failed url=" + url, ex);
                ShowError("无法打开浏览器，请手动访问：" + url);
            }
        }

        private async Task RunFeatureAsync(FeatureCatalog.Feature feature)
        {
            // A null feature or a detached Word instance ends the command silently.
            if (_wordApp == null || feature == null)
            {
                return;
            }

            if (_isBusy)
            {
                ShowBusyNotice();
                return;
            }

            dynamic selection;
            dynamic range;
            string original;

            try
            {
                // Reading the selection can throw COM errors, so it is done before the busy state
                // is set. An early return then leaves nothing to undo.
                selection = _wordApp.Selection;
                original = ((string)selection.Text) ?? string.Empty;
                // Word includes the paragraph mark in selection text. Trimming it means a
                // selection holding only an empty paragraph ("\r") becomes "" and triggers the
                // prompt below.
                original = original.TrimEnd('\r', '\n');
                // As in RunCreate, a duplicate range keeps the selection's position while the
                // request runs, since the user may move the cursor in the meantime.
                range = selection.Range.Duplicate;
            }
            catch (Exception ex)
            {
                AddinLog.Error("Read selection failed", ex);
                ShowError("无法读取当前选中内容：" + ex.Message);
                return;
            }

            if (string.IsNullOrWhiteSpace(original))
            {
                MessageBox.Show(
                    "请先在 Word 中选中需要处理的文字。",
                    "Banker妙笔",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Set only after validation, so the prompts above never leave the flag stuck.
            SetBusyState(true, feature.BusyStatus);

            try
            {
                string resultText;
                try
                {
                    // One-click features send a null instruction. The mode comes from whichever
                    // pane is active.
                    resultText = await BackendClient.PolishAsync(original, feature.Id, null, CurrentMode());
                }
                catch (Exception ex)
                {
                    AddinLog.Error(feature.Id + " request failed", ex);
                    ShowError(feature.DisplayName + "失败：" + ex.Message);
                    // This return still passes through the outer finally, which resets the busy
                    // state.
                    return;
                }

                try
                {
                    // InsertFeatureResult writes at the selection, so the saved range is selected
                    // again first to put the result next to the original text.
                    range.Select();
                    InsertFeatureResult(_wordApp.Selection, feature.ResultPrefix, resultText);
                    AddinLog.Info(feature.Id + " completed");
                }
                catch (Exception ex)
                {
                    AddinLog.Error("Write back failed", ex);
                    ShowError("写回文档失败：" + ex.Message);
                }
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        private void RunCreate()
        {
            // Create follows the same validation as RunFeatureAsync but does not send a request
            // here.
            FeatureCatalog.Feature feature = FeatureCatalog.Create;

            if (_wordApp == null || feature == null)
            {
                return;
            }

            if (_isBusy)
            {
                ShowBusyNotice();
                return;
            }

            dynamic selection;
            string original;

            try
            {
                selection = _wordApp.Selection;
                original = ((string)selection.Text) ?? string.Empty;
                original = original.TrimEnd('\r', '\n');
            }
            catch (Exception ex)
            {
                AddinLog.Error("Read selection failed", ex);
                ShowError("无法读取当前选中内容：" + ex.Message);
                return;
            }

            if (string.IsNullOrWhiteSpace(original))
            {
                MessageBox.Show(
                    "请先在 Word 中选中需要处理的文字。",
                    "Banker妙笔",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The range and text are saved now because the instruction arrives later through
                // the pane's Submitted event, when the selection may have changed.
                _pendingCreateRange = selection.Range.Duplicate;
                _pendingCreateOriginalText = original;
            }
            catch (Exception ex)
            {
                AddinLog.Error("Capture create range failed", ex);
                ShowError("无法捕获选区位置：" + ex.Message);
                return;
            }

            try
            {
                if (ShowNativeTaskPane())
                {
                    // The pane control may not be wired yet, so the static Current instance is the
                    // fallback. PrepareForNewSelection readies it for the new request.
                    CreatePaneControl control = _createPaneControl ?? CreatePaneControl.Current;
                    control?.PrepareForNewSelection();
                    AddinLog.Info("Create pane shown as Word Custom Task Pane");
                    return;
                }

                // Reached only when the docked pane could not be shown.
                ShowFloatingInstructionPane();
            }
            catch (Exception ex)
            {
                AddinLog.Error("Open InstructionPane failed", ex);
                ShowError("打开按需创作面板失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Handles Submitted from both the floating InstructionPane and the docked
        /// CreatePaneControl. It works on the range captured by RunCreate, not on the live
        /// selection.
        /// </summary>
        private async void InstructionPane_Submitted(object sender, string instruction)
        {
            FeatureCatalog.Feature feature = FeatureCatalog.Create;
            // Unlike the ribbon commands, a submit while busy is dropped without a notice.
            if (_wordApp == null || _isBusy || feature == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(instruction))
            {
                return;
            }

            string original = _pendingCreateOriginalText;
            dynamic range = _pendingCreateRange;
            // Both pending fields are null when no RunCreate happened since the last submission,
            // so a repeat submit shows this message.
            if (string.IsNullOrWhiteSpace(original) || range == null)
            {
                ShowError("选区已失效，请重新选中文字后再试。");
                return;
            }

            SetBusyState(true, feature.BusyStatus);
            // Both panes are marked busy because either one may have raised the event.
            // Null-conditional calls skip whichever does not exist.
            _instructionPane?.SetBusyState(true, "生成中…");
            (_createPaneControl ?? CreatePaneControl.Current)?.SetBusyState(true, "生成中…");

            try
            {
                string resultText;
                try
                {
                    resultText = await BackendClient.PolishAsync(original, feature.Id, instruction, CurrentMode());
                }
                catch (Exception ex)
                {
                    AddinLog.Error(feature.Id + " request failed", ex);
                    ShowError(feature.DisplayName + "失败：" + ex.Message);
                    return;
                }

                try
                {
                    // The captured range is selected again so the result is inserted where the
                    // user had selected text.
                    range.Select();
                    dynamic selection = _wordApp.Selection;
                    InsertFeatureResult(selection, feature.ResultPrefix, resultText);
                    AddinLog.Info(feature.Id + " completed with instruction");
                }
                catch (Exception ex)
                {
                    AddinLog.Error("Write back failed", ex);
                    ShowError("写回文档失败：" + ex.Message);
                }
            }
            finally
            {
                SetBusyState(false, null);
                _instructionPane?.SetBusyState(false, null);
                (_createPaneControl ?? CreatePaneControl.Current)?.SetBusyState(false, null);
                // Clearing here makes each captured selection serve one submission. The early
                // returns above happen before the try and leave the pending fields in place.
                _pendingCreateRange = null;
                _pendingCreateOriginalText = null;
            }
        }

        private async Task RunReplyCommentAsync()
        {
            FeatureCatalog.Feature feature = FeatureCatalog.ReplyComment;

            if (_wordApp == null || feature == null)
            {
                return;
            }

            if (_isBusy)
            {
                ShowBusyNotice();
                return;
            }

            List<CommentPickItem> roots;
            try
            {
                // Any COM failure while listing comments aborts the command before the busy state
                // is set.
                roots = CollectRootCommentsInSelection();
            }
            catch (Exception ex)
            {
                AddinLog.Error("CollectRootCommentsInSelection failed", ex);
                ShowError("读取批注失败：" + ex.Message);
                return;
            }

            if (roots.Count == 0)
            {
                MessageBox.Show(
                    "当前选中内容未包含批注，请先选中包含批注的文字后再试。",
                    "Banker妙笔",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            List<CommentPickItem> selected;
            // With one root comment the picker is skipped and that comment is answered directly.
            if (roots.Count == 1)
            {
                selected = roots;
            }
            else
            {
                // A null or empty result means the user cancelled or the picker failed, and
                // nothing is sent.
                selected = await ShowCommentPickerAsync(roots).ConfigureAwait(true);
                if (selected == null || selected.Count == 0)
                {
                    return;
                }
            }

            SetBusyState(true, feature.BusyStatus);

            int successCount = 0;
            var failures = new List<string>();
            // The mode is read once so every reply in the batch uses the same mode.
            string mode = CurrentMode();

            try
            {
                // Each comment is requested and written back on its own. A failure is recorded and
                // the loop continues with the next comment.
                for (int i = 0; i < selected.Count; i++)
                {
                    CommentPickItem item = selected[i];
                    // The label identifies the comment in the summary. With a blank author, the
                    // third item gets a numbered fallback label with index 3.
                    string label = string.IsNullOrWhiteSpace(item.Author)
                        ? "批注" + (i + 1)
                        : item.Author.Trim();

                    try
                    {
                        string replyText = await BackendClient.ReplyCommentAsync(
                            item.AnchorText,
                            item.CommentText,
                            mode).ConfigureAwait(true);

                        // An empty reply is counted as a failure, not written.
                        if (string.IsNullOrWhiteSpace(replyText))
                        {
                            failures.Add(label + "：服务返回为空");
                            continue;
                        }

                        try
                        {
                            dynamic comment = item.CommentObject;
                            // The reply is attached to the original comment through the replies
                            // collection, using the comment's reference as its anchor.
                            comment.Replies.Add(comment.Reference, replyText);
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            AddinLog.Error("Write comment reply failed for " + label, ex);
                            failures.Add(label + "：写回失败 — " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddinLog.Error("ReplyCommentAsync failed for " + label, ex);
                        failures.Add(label + "：" + ex.Message);
                    }
                }
            }
            finally
            {
                SetBusyState(false, null);
            }

            // Shown after the finally, so the busy state is cleared before the summary dialog
            // blocks.
            ShowReplyCommentSummary(successCount, failures);
        }

        private async Task<List<CommentPickItem>> ShowCommentPickerAsync(List<CommentPickItem> roots)
        {
            // Owned by Word's top-level window when one can be found. A zero handle is passed
            // through unchanged.
            IntPtr owner = TryGetWordHwnd();
            CommentReplySidebarWindow window = null;
            try
            {
                window = new CommentReplySidebarWindow(roots, owner);
                window.ShowBesideWord(owner);
                // Completion finishes when the user confirms or closes the window, and yields the
                // chosen comments.
                return await window.Completion.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AddinLog.Error("ShowCommentPickerAsync failed", ex);
                ShowError("打开批注选择窗口失败：" + ex.Message);
                return null;
            }
            finally
            {
                // The window is disposed on every path, including cancel and exceptions.
                if (window != null && !window.IsDisposed)
                {
                    try
                    {
                        window.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        private List<CommentPickItem> CollectRootCommentsInSelection()
        {
            var result = new List<CommentPickItem>();
            // Only comments within the current selection are considered. Word's collections are
            // 1-based, hence the loop from 1 to Count.
            dynamic comments = _wordApp.Selection.Comments;
            int total = (int)comments.Count;

            for (int i = 1; i <= total; i++)
            {
                dynamic comment = comments.Item(i);
                // Replies are skipped so each thread is answered once, at its root.
                if (IsReplyComment(comment))
                {
                    continue;
                }

                string author = string.Empty;
                // Each property is read in its own try, so one failing property leaves an empty
                // string instead of dropping the comment.
                try
                {
                    author = (string)comment.Author ?? string.Empty;
                }
                catch
                {
                    // ignore
                }

                string commentText = string.Empty;
                try
                {
                    // Trailing carriage returns, line feeds and bell characters are removed from
                    // the comment body. The anchor text below is trimmed the same way.
                    commentText = ((string)comment.Range.Text ?? string.Empty).TrimEnd('\r', '\n', '\a');
                }
                catch
                {
                    // ignore
                }

                string anchor = string.Empty;
                try
                {
                    anchor = ((string)comment.Scope.Text ?? string.Empty).TrimEnd('\r', '\n', '\a');
                }
                catch
                {
                    // ignore
                }

                // The live COM comment is kept so the reply can be written back to it later.
                result.Add(new CommentPickItem
                {
                    Author = author,
                    CommentText = commentText,
                    AnchorText = anchor,
                    CommentObject = comment
                });
            }

            return result;
        }

        /// <summary>
        /// Comment.Ancestor 仅在回复上非空；根批注为 null。
        /// </summary>
        private static bool IsReplyComment(object comment)
        {
            try
            {
                object ancestor = ((dynamic)comment).Ancestor;
                return ancestor != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 定位 Word 顶层窗口句柄：优先 Process.MainWindowHandle，
        /// 其次 ActiveWindow.Hwnd 的根窗口，最后按窗口类 OpusApp 查找。
        /// </summary>
        private IntPtr TryGetWordHwnd()
        {
            try
            {
                IntPtr mainHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (mainHandle != IntPtr.Zero && NativeMethods.IsWindow(mainHandle))
                {
                    return mainHandle;
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("TryGetWordHwnd MainWindowHandle failed", ex);
            }

            try
            {
                // Convert.ToInt64 accepts the handle whether COM boxes it as an int or a long.
                IntPtr active = new IntPtr(Convert.ToInt64(_wordApp.ActiveWindow.Hwnd));

                if (active != IntPtr.Zero && NativeMethods.IsWindow(active))
                {
                    // GA_ROOT walks up from the document window to its top-level frame. If that
                    // fails, the document window itself is used.
                    IntPtr root = NativeMethods.GetAncestor(active, NativeMethods.GA_ROOT);
                    if (root != IntPtr.Zero && NativeMethods.IsWindow(root))
                    {
                        return root;
                    }

                    return active;
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("TryGetWordHwnd ActiveWindow.Hwnd failed", ex);
            }

            try
            {
                IntPtr frame = NativeMethods.FindWindow("OpusApp", null);
                if (frame != IntPtr.Zero && NativeMethods.IsWindow(frame))
                {
                    return frame;
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("TryGetWordHwnd FindWindow(OpusApp) failed", ex);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The docked pane's mode wins, then the floating mode pane's mode, then the default
        /// "think".
        /// </summary>
        private string CurrentMode()
        {
            CreatePaneControl createPane = _createPaneControl ?? CreatePaneControl.Current;
            if (createPane != null)
            {
                return createPane.Mode;
            }

            if (_modePane != null && !_modePane.IsDisposed)
            {
                return _modePane.Mode;
            }

            return "think";
        }

        /// <summary>
        /// Returns true only when a docked pane is visible and a CreatePaneControl was found.
        /// Callers treat false as the cue to use the floating windows.
        /// </summary>
        private bool ShowNativeTaskPane()
        {
            if (_ctpFactory == null)
            {
                AddinLog.Info("ShowNativeTaskPane skipped: no ICTPFactory");
                return false;
            }

            try
            {
                // An existing pane is reused. If setting Visible throws, the pane is treated as
                // stale, both fields are cleared, and a new pane is created below.
                if (_taskPane != null)
                {
                    try
                    {
                        _taskPane.Visible = true;
                        WireCreatePaneControl();
                        HideFloatingPanes();
                        return _createPaneControl != null
                               || CreatePaneControl.Current != null;
                    }
                    catch (Exception ex)
                    {
                        AddinLog.Error("Existing Custom Task Pane was invalid, recreating", ex);
                        _taskPane = null;
                        _createPaneControl = null;
                    }
                }

                // CreateCTP hosts the COM control registered under the given ProgId, with the
                // second argument as the pane title.
                _taskPane = ((dynamic)_ctpFactory).CreateCTP(
                    "ZenneVel.CreatePane",
                    "按需创作");

                _taskPane.DockPosition = MsoCtpDockPositionRight;
                try
                {
                    // Stops the user from moving the pane away from the right edge. Failures are
                    // ignored, as the existing comment notes.
                    _taskPane.DockPositionRestrict = MsoCtpDockPositionRestrictNoChange;
                }
                catch
                {
                    // 旧版 Word 无该属性，忽略。
                }

                try
                {
                    _taskPane.Width = 340;
                }
                catch
                {
                    // 部分 Word 版本对初始 Width 有限制，忽略。
                }

                // The pane is made visible before wiring because the hosted control may not exist
                // until then.
                _taskPane.Visible = true;

                WireCreatePaneControl();
                if (_createPaneControl == null && CreatePaneControl.Current == null)
                {
                    AddinLog.Error(
                        "CreateCTP succeeded but CreatePaneControl instance was not found",
                        null);
                    // A visible pane without a usable control returns false, so the caller falls
                    // back to the floating pane even though the docked pane stays open.
                    return false;
                }

                HideFloatingPanes();
                AddinLog.Info("Custom Task Pane created");
                return true;
            }
            catch (Exception ex)
            {
                AddinLog.Error("ShowNativeTaskPane failed", ex);
                // Clearing both fields makes the next call try a fresh creation.
                _taskPane = null;
                _createPaneControl = null;
                return false;
            }
        }

        /// <summary>
        /// 取得当前的创作面板实例（必要时向 ContentControl 要一次），
        /// 并把 Submitted 事件绑定到该实例。
        /// </summary>
        private void WireCreatePaneControl()
        {
            // The static Current instance is tried before asking the pane for its ContentControl.
            CreatePaneControl control = CreatePaneControl.Current;

            try
            {
                if (control == null && _taskPane != null)
                {
                    object contentControl = _taskPane.ContentControl;
                    control = contentControl as CreatePaneControl;
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("Read ContentControl failed", ex);
            }

            if (control == null)
            {
                return;
            }

            // The handler is re-attached only when the instance changes, so the same control never
            // gets two subscriptions and InstructionPane_Submitted never runs twice per submit.
            if (!ReferenceEquals(_createPaneControl, control))
            {
                if (_createPaneControl != null)
                {
                    _createPaneControl.Submitted -= InstructionPane_Submitted;
                }

                _createPaneControl = control;
                _createPaneControl.Submitted += InstructionPane_Submitted;
            }
        }

        private void ShowFloatingInstructionPane()
        {
            IntPtr wordHwnd = TryGetWordHwnd();

            // The Submitted handler is attached only when a new pane is created, so reusing the
            // pane does not add another subscription.
            if (_instructionPane == null || _instructionPane.IsDisposed)
            {
                _instructionPane = new InstructionPane();
                _instructionPane.Submitted += InstructionPane_Submitted;
            }

            _instructionPane.WordHwnd = wordHwnd;
            // When the mode pane is visible the instruction pane is pushed down 80 units so the
            // two floating windows do not overlap. Otherwise the offset is 0.
            _instructionPane.TopInset =
                _modePane != null && !_modePane.IsDisposed && _modePane.Visible ? 80 : 0;
            _instructionPane.PrepareForNewSelection();

            // Show is called only when the pane is hidden. A zero handle shows it without an owner
            // window.
            if (!_instructionPane.Visible)
            {
                if (wordHwnd != IntPtr.Zero)
                {
                    _instructionPane.Show(new Win32WindowWrapper(wordHwnd));
                }
                else
                {
                    _instructionPane.Show();
                }
            }

            // Whether the pane was just shown or already open, it is raised and focused for the
            // new selection.
            _instructionPane.BringToFront();
            _instructionPane.Activate();
            AddinLog.Info(string.Format(
                "InstructionPane fallback shown bounds={0} hwnd={1}",
                _instructionPane.Bounds,
                wordHwnd));
        }

        /// <summary>
        /// 仅隐藏漂浮窗口，不销毁。
        /// </summary>
        private void HideFloatingPanes()
        {
            // Each pane is hidden in its own try so a failure on one still lets the other hide.
            // Hide keeps the form and its subscriptions alive for reuse.
            try
            {
                if (_instructionPane != null && !_instructionPane.IsDisposed
                    && _instructionPane.Visible)
                {
                    _instructionPane.Hide();
                }
            }
            catch
            {
                // 忽略 Word 退出时的 COM 竞争。
            }

            try
            {
                if (_modePane != null && !_modePane.IsDisposed && _modePane.Visible)
                {
                    _modePane.Hide();
                }
            }
            catch
            {
                // 忽略 Word 退出时的 COM 竞争。
            }
        }

        /// <summary>
        /// 关闭插件时调用：解除事件绑定并删除 Word 侧边栏实例。
        /// </summary>
        private void DisposeCreateTaskPane()
        {
            try
            {
                // The handler is detached before the pane is deleted, so a late event cannot reach
                // this object.
                if (_createPaneControl != null)
                {
                    _createPaneControl.Submitted -= InstructionPane_Submitted;
                }
            }
            catch
            {
                // ignore
            }

            // Cleared outside the try so the reference is dropped even if detaching threw.
            _createPaneControl = null;

            try
            {
                if (_taskPane != null)
                {
                    _taskPane.Delete();
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("DisposeCreateTaskPane failed", ex);
            }
            finally
            {
                // Reset in finally so a failed Delete does not leave a stale pane to reuse.
                _taskPane = null;
            }
        }

        private static void ShowReplyCommentSummary(int successCount, List<string> failures)
        {
            var builder = new StringBuilder();
            // For two successes and one failure this builds a header with both counts, then one
            // bullet line per failure, and picks the warning icon.
            builder.Append("批注回复完成：成功 ").Append(successCount).Append(" 条");
            if (failures != null && failures.Count > 0)
            {
                builder.Append("，失败 ").Append(failures.Count).Append(" 条：\n");
                foreach (string line in failures)
                {
                    builder.Append("· ").Append(line).Append('\n');
                }
            }
            else
            {
                builder.Append("。");
            }

            MessageBox.Show(
                builder.ToString().TrimEnd(),
                "Banker妙笔",
                MessageBoxButtons.OK,
                failures != null && failures.Count > 0
                    ? MessageBoxIcon.Warning
                    : MessageBoxIcon.Information);
        }

        private void DisposeInstructionPane()
        {
            if (_instructionPane == null)
            {
                return;
            }

            try
            {
                // Detached before Dispose so no Submitted event arrives during teardown.
                _instructionPane.Submitted -= InstructionPane_Submitted;
                if (!_instructionPane.IsDisposed)
                {
                    _instructionPane.Dispose();
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("DisposeInstructionPane failed", ex);
            }
            finally
            {
                _instructionPane = null;
                // The pending Create selection is dropped with the pane, so the docked pane cannot
                // later submit against a range captured for this one.
                _pendingCreateRange = null;
                _pendingCreateOriginalText = null;
            }
        }

        private void EnsureModePaneVisible(bool activate)
        {
            // Does nothing when Word is not connected, for example if the startup timer fires
            // after disconnection.
            if (_wordApp == null)
            {
                return;
            }

            try
            {
                IntPtr wordHwnd = TryGetWordHwnd();
                if (_modePane == null || _modePane.IsDisposed)
                {
                    _modePane = new ModePane();
                    // Hooked only on a new instance, so the instruction pane's inset follows every
                    // show and hide of the mode pane.
                    _modePane.VisibleChanged += ModePane_VisibleChanged;
                }

                _modePane.WordHwnd = wordHwnd;
                // Run before showing because WordHwnd and the inset are set on each call, even for
                // an existing pane.
                SyncInstructionPaneTopInset();

                if (!_modePane.Visible)
                {
                    if (wordHwnd != IntPtr.Zero)
                    {
                        _modePane.Show(new Win32WindowWrapper(wordHwnd));
                    }
                    else
                    {
                        _modePane.Show();
                    }
                }

                // The startup path passes false so the pane appears without taking focus. The
                // ribbon button passes true.
                if (activate)
                {
                    _modePane.BringToFront();
                    _modePane.Activate();
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("EnsureModePaneVisible failed", ex);
            }
        }

        private void ModePane_VisibleChanged(object sender, EventArgs e)
        {
            SyncInstructionPaneTopInset();
        }

        private void SyncInstructionPaneTopInset()
        {
            if (_instructionPane == null || _instructionPane.IsDisposed)
            {
                return;
            }

            // Sets the same offset rule as ShowFloatingInstructionPane, applied after every
            // visibility change of the mode pane.
            _instructionPane.TopInset =
                _modePane != null && !_modePane.IsDisposed && _modePane.Visible ? 80 : 0;
        }

        private void DisposeModePaneStartupTimer()
        {
            if (_modePaneStartupTimer == null)
            {
                return;
            }

            try
            {
                // Same one-shot teardown as the tick handler, for when shutdown comes before the
                // first tick.
                _modePaneStartupTimer.Stop();
                _modePaneStartupTimer.Tick -= ModePaneStartupTimer_Tick;
                _modePaneStartupTimer.Dispose();
            }
            catch
            {
                // ignore
            }
            finally
            {
                _modePaneStartupTimer = null;
            }
        }

        private void DisposeModePane()
        {
            if (_modePane == null)
            {
                return;
            }

            try
            {
                // The event is detached before disposal, so the VisibleChanged raised while
                // disposing does not run the sync against a half-disposed pane.
                _modePane.VisibleChanged -= ModePane_VisibleChanged;
                if (!_modePane.IsDisposed)
                {
                    _modePane.Dispose();
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("DisposeModePane failed", ex);
            }
            finally
            {
                _modePane = null;
                // Runs after _modePane is null, so the instruction pane's inset returns to 0.
                SyncInstructionPaneTopInset();
            }
        }

        private void InsertFeatureResult(dynamic selection, string prefix, string resultText)
        {
            // Collapsing turns the selection into an insertion point, so TypeText adds text
            // instead of overwriting the selection. insertStart is where that point ends up.
            selection.Collapse(0);
            int insertStart = (int)selection.Range.Start;

            // The prefix and result are typed as one string, so both are inside the highlighted
            // span.
            selection.TypeText(prefix + resultText);
            int insertEnd = (int)selection.Range.End;

            // The typed span is rebuilt from the saved offsets. If the insertion point was at 120
            // and prefix plus result is 30 characters, positions 120 to 150 are highlighted, which
            // marks the generated text for the user.
            dynamic insertedRange = _wordApp.ActiveDocument.Range(insertStart, insertEnd);
            insertedRange.HighlightColorIndex = 7;
        }

        private void SetBusyState(bool isBusy, string statusText)
        {
            // The flag is set before the COM calls, so a status-bar failure cannot leave it out of
            // sync.
            _isBusy = isBusy;

            try
            {
                if (_wordApp == null)
                {
                    return;
                }

                if (isBusy)
                {
                    _wordApp.StatusBar = statusText ?? "Banker妙笔处理中，请稍候…";
                }
                else
                {
                    // Assigning false to StatusBar hands the status bar back to Word instead of
                    // leaving the last message.
                    _wordApp.StatusBar = false;
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void ShowBusyNotice()
        {
            MessageBox.Show(
                "当前还有任务正在进行，请等待完成后再试。",
                "Banker妙笔",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private static void ShowError(string message)
        {
            // Every error dialog ends with the log file path, so users can attach the log when
            // reporting a problem.
            MessageBox.Show(
                message + Environment.NewLine + Environment.NewLine
                + "诊断日志：" + AddinLog.LogFilePath,
                "Banker妙笔",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
