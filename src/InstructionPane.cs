using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxnoVia
{
    /// <summary>
    /// Floating twin of CreatePaneControl's instruction part, used when Word offers no task pane:
    /// a tool window inside Word's right edge. Submitted carries the trimmed instruction.
    /// </summary>
    internal sealed class InstructionPane : Form
    {
        private const int PaneWidth = 320;
        private const int ContentPadding = 12;

        private readonly TextBox _instructionBox;
        private readonly Button _submitButton;
        private readonly Label _statusLabel;
        private IntPtr _wordHwnd;
        private int _topInset;

        public event EventHandler<string> Submitted;

        /// <summary>
        /// The Word window to stand beside; Zero places the pane on the primary screen's right
        /// side.
        /// </summary>
        public IntPtr WordHwnd
        {
            get { return _wordHwnd; }
            set
            {
                _wordHwnd = value;
                PositionAgainstWord();
            }
        }

        /// <summary>
        /// Pixels kept clear at the top for the mode pane; setting it moves the window.
        /// </summary>
        public int TopInset
        {
            get { return _topInset; }
            set
            {
                _topInset = value;
                PositionAgainstWord();
            }
        }

        public InstructionPane()
        {
            PaneTheme.StyleToolWindow(this, "按需创作");

            var instructionLabel = new Label
            {
                Text = "请输入修改意见：",
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(ContentPadding, 8, ContentPadding, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = PaneTheme.BodyText
            };

            _instructionBox = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical
            };
            _instructionBox.KeyDown += InstructionBox_KeyDown;
            Control instructionHost = PaneTheme.WrapFocusedInput(_instructionBox, ContentPadding);

            var bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                Padding = new Padding(ContentPadding, 10, ContentPadding, 10)
            };

            _submitButton = new Button
            {
                Text = "生成",
                Dock = DockStyle.Right,
                Width = 88
            };
            PaneTheme.StyleAccentButton(_submitButton);
            _submitButton.Click += delegate { TryAccept(); };

            _statusLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = PaneTheme.BodyText,
                TextAlign = ContentAlignment.MiddleLeft
            };

            bottomBar.Controls.Add(_statusLabel);
            bottomBar.Controls.Add(_submitButton);

            // Added before the docked label and bar, so the instruction area fills what they leave.
            Controls.Add(instructionHost);
            Controls.Add(instructionLabel);
            Controls.Add(bottomBar);

            PositionAgainstWord();
        }

        public void PrepareForNewSelection()
        {
            _instructionBox.Text = string.Empty;
            SetBusyState(false, null);
            if (_instructionBox.CanFocus)
            {
                _instructionBox.Focus();
            }
        }

        /// <summary>
        /// A null status clears the label.
        /// </summary>
        public void SetBusyState(bool isBusy, string statusText)
        {
            _instructionBox.Enabled = !isBusy;
            _submitButton.Enabled = !isBusy;
            _statusLabel.Text = statusText ?? string.Empty;
        }

        /// <summary>
        /// The strip inside Word's right edge, clamped to the working area; without a usable Word
        /// window, the primary screen's right side.
        /// </summary>
        internal static Rectangle RightEdgeOf(IntPtr wordHwnd, int width)
        {
            NativeMethods.RECT rect;
            if (wordHwnd != IntPtr.Zero && NativeMethods.IsWindow(wordHwnd)
                && NativeMethods.GetWindowRect(wordHwnd, out rect))
            {
                Rectangle wa = Screen.FromHandle(wordHwnd).WorkingArea;
                int top = Math.Max(rect.Top, wa.Top);
                int left = Math.Max(rect.Right - width, wa.Left);
                return new Rectangle(left, top, width, Math.Min(rect.Bottom, wa.Bottom) - top);
            }

            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            return new Rectangle(screen.Right - width - 16, screen.Top + 40, width, screen.Height - 80);
        }

        private void PositionAgainstWord()
        {
            Rectangle area = RightEdgeOf(_wordHwnd, PaneWidth);
            int top = area.Top + _topInset;
            Bounds = new Rectangle(area.Left, top, PaneWidth, Math.Max(360, area.Bottom - top));
        }

        private void InstructionBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Return)
            {
                // Ctrl+Enter submits without also inserting a newline.
                e.SuppressKeyPress = true;
                e.Handled = true;
                TryAccept();
            }
        }

        private void TryAccept()
        {
            string text = (_instructionBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show(this, "请输入修改意见后再确定。", "Banker妙笔", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _instructionBox.Focus();
                return;
            }

            Submitted?.Invoke(this, text);
        }
    }
}
