using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxnoVia
{
    /// <summary>
    /// Small tool window at the top of Word's right edge holding the 思考/快速 switch, used when
    /// Word offers no task pane. Mode is "think" unless 快速 is checked.
    /// </summary>
    internal sealed class ModePane : Form
    {
        private const int PaneWidth = 320;
        private const int PaneHeight = 80;
        private const int ContentPadding = 12;

        private readonly RadioButton _thinkRadio;
        private readonly RadioButton _quickRadio;
        private IntPtr _wordHwnd;

        public string Mode =>
            _quickRadio.Checked ? "quick" : "think";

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
                Rectangle area = InstructionPane.RightEdgeOf(value, PaneWidth);
                Bounds = new Rectangle(area.Left, area.Top, PaneWidth, PaneHeight);
            }
        }

        public ModePane()
        {
            PaneTheme.StyleToolWindow(this, "创作模式");

            _thinkRadio = new RadioButton { Text = "思考", Checked = true };
            PaneTheme.StyleSegmentRadio(_thinkRadio);
            _quickRadio = new RadioButton { Text = "快速" };
            PaneTheme.StyleSegmentRadio(_quickRadio);
            Controls.Add(_thinkRadio);
            Controls.Add(_quickRadio);

            // The two halves share the width with an 8-pixel gap between them.
            Resize += delegate { LayoutRadios(); };
            WordHwnd = IntPtr.Zero;
            LayoutRadios();
        }

        private void LayoutRadios()
        {
            int each = Math.Max((ClientSize.Width - ContentPadding * 2 - 8) / 2, 40);
            _thinkRadio.Bounds = new Rectangle(ContentPadding, 10, each, 28);
            _quickRadio.Bounds = new Rectangle(ContentPadding + each + 8, 10, each, 28);
        }
    }
}
