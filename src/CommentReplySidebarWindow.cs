/*
 * Shows a tool window that lists comments with checkboxes, all checked at first, and reports the
 * user's choice through the Completion task. Confirm resolves the task with the checked items,
 * while cancel or closing resolves it with null; Complete makes only the first outcome count. The
 * window is a fixed-width column aligned to the right edge of the host window whose handle is
 * passed in, or to the primary screen when that handle is unusable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxnoVia
{
    internal sealed class CommentReplySidebarWindow : Form
    {
        private const int PaneWidth = 320;

        private readonly CheckedListBox _list;
        private readonly Button _confirmButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// Created with the form, so callers can await Completion before the window is shown; only
        /// Complete sets its result.
        /// </summary>
        private readonly TaskCompletionSource<List<CommentPickItem>> _tcs =
            new TaskCompletionSource<List<CommentPickItem>>();
        private bool _completed;

        public Task<List<CommentPickItem>> Completion
        {
            get { return _tcs.Task; }
        }

        /// <summary>
        /// A null or empty list throws ArgumentException, so callers must check for comments before
        /// constructing the window.
        /// </summary>
        public CommentReplySidebarWindow(IList<CommentPickItem> items, IntPtr wordHwnd)
        {
            if (items == null || items.Count == 0)
            {
                throw new ArgumentException("items must not be empty", "items");
            }

            Text = "回复批注";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Font = SystemFonts.MessageBoxFont;
            MinimizeBox = false;
            MaximizeBox = false;

            var header = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(10, 8, 10, 4),
                Text = "共找到 " + items.Count + " 处批注，请选择需要生成回复的批注："
            };

            _list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                IntegralHeight = false
            };
            foreach (CommentPickItem item in items)
            {
                _list.Items.Add(item, true);
            }

            var buttonBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                Padding = new Padding(8)
            };

            _confirmButton = new Button
            {
                Text = "开始生成",
                Size = new Size(96, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _confirmButton.Click += ConfirmButton_Click;

            _cancelButton = new Button
            {
                Text = "取消",
                Size = new Size(72, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _cancelButton.Click += CancelButton_Click;

            buttonBar.Controls.Add(_cancelButton);
            buttonBar.Controls.Add(_confirmButton);
            // The buttons are placed on each resize: cancel sits 8 px from the bar's right edge
            // and confirm 8 px to its left.
            buttonBar.Resize += (s, e) =>
            {
                _cancelButton.Location = new Point(buttonBar.ClientSize.Width - _cancelButton.Width - 8, 8);
                _confirmButton.Location = new Point(_cancelButton.Left - _confirmButton.Width - 8, 8);
            };

            // WinForms docks the last-added control first, so the header takes the top, the button
            // bar the bottom, and the list fills what remains.
            Controls.Add(_list);
            Controls.Add(buttonBar);
            Controls.Add(header);

            PositionAgainstWord(wordHwnd);
        }

        public void ShowBesideWord(IntPtr wordHwnd)
        {
            if (wordHwnd != IntPtr.Zero && NativeMethods.IsWindow(wordHwnd))
            {
                // Owning the window by the host handle keeps it above that window; an invalid
                // handle falls back to an ownerless Show.
                Show(new Win32WindowWrapper(wordHwnd));
                return;
            }
            Show();
        }

        private void ConfirmButton_Click(object sender, EventArgs e)
        {
            // The checked entries are the CommentPickItem objects added earlier. An empty
            // selection keeps the window open.
            List<CommentPickItem> selected = _list.CheckedItems.Cast<CommentPickItem>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "请至少选择一条批注。", "Banker妙笔", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Complete(selected);
            // Complete runs before Close, so the Complete(null) in OnFormClosed is ignored and the
            // selection stands.
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Complete(null);
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Covers closing from the title bar or elsewhere; after a confirm or cancel this call
            // does nothing.
            Complete(null);
            base.OnFormClosed(e);
        }

        private void Complete(List<CommentPickItem> result)
        {
            if (_completed)
            {
                return;
            }
            _completed = true;
            _tcs.TrySetResult(result);
        }

        private void PositionAgainstWord(IntPtr wordHwnd)
        {
            int height;
            int left;
            int top;

            NativeMethods.RECT rect;
            if (wordHwnd != IntPtr.Zero && NativeMethods.IsWindow(wordHwnd)
                && NativeMethods.GetWindowRect(wordHwnd, out rect))
            {
                // Height is at least 360 px and the pane's right edge matches the host's. For
                // example, a host rect with Right 1920 gives left 1600; the position is then
                // clamped into the working area, and an overflowing height shrinks but never below
                // 360.
                height = Math.Max(360, rect.Height);
                left = rect.Right - PaneWidth;
                top = rect.Top;
                Rectangle wa = Screen.FromHandle(wordHwnd).WorkingArea;
                if (left < wa.Left)
                {
                    left = wa.Left;
                }
                if (top < wa.Top)
                {
                    top = wa.Top;
                }
                if (top + height > wa.Bottom)
                {
                    height = Math.Max(360, wa.Bottom - top);
                }
            }
            else
            {
                // Without a usable host window, the pane sits 40 px below the working area's top
                // and 16 px from its right edge, with a height of the working area minus 80.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                height = Math.Max(360, wa.Height - 80);
                left = wa.Right - PaneWidth - 16;
                top = wa.Top + 40;
            }

            Bounds = new Rectangle(left, top, PaneWidth, height);
        }
    }
}
