using System.Drawing;
using System.Windows.Forms;

namespace IxnoVia
{
    /// <summary>
    /// Colours and control styles shared by the task pane and the floating panes.
    /// </summary>
    internal static class PaneTheme
    {
        public static readonly Color Background = Color.FromArgb(250, 250, 250);

        public static readonly Color Divider = Color.FromArgb(222, 222, 222);

        public static readonly Color BodyText = Color.FromArgb(51, 51, 51);

        private static readonly Color Accent = Color.FromArgb(0, 103, 192);

        /// <summary>
        /// Makes the radio one half of a two-part switch: a flat button whose checked half is
        /// filled with the accent colour.
        /// </summary>
        public static void StyleSegmentRadio(RadioButton radio)
        {
            radio.Appearance = Appearance.Button;
            radio.FlatStyle = FlatStyle.Flat;
            radio.TextAlign = ContentAlignment.MiddleCenter;
            radio.FlatAppearance.BorderColor = Divider;
            ShowSegmentState(radio);
            radio.CheckedChanged += delegate { ShowSegmentState(radio); };
        }

        private static void ShowSegmentState(RadioButton radio)
        {
            radio.BackColor = radio.Checked ? Accent : Color.White;
            radio.ForeColor = radio.Checked ? Color.White : BodyText;
        }

        /// <summary>
        /// Makes the form a titled tool window beside Word: fixed border, no taskbar entry, no
        /// minimize or maximize, placed by its caller.
        /// </summary>
        public static void StyleToolWindow(Form form, string title)
        {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Font = SystemFonts.MessageBoxFont;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.BackColor = Background;
        }

        public static void StyleAccentButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Accent;
            button.ForeColor = Color.White;
        }

        /// <summary>
        /// Returns the control to add in the box's place: it fills the space left and keeps the
        /// padding around a one-pixel border, drawn in the accent colour while the box has focus.
        /// </summary>
        public static Control WrapFocusedInput(TextBox box, int padding)
        {
            var border = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(1),
                BackColor = Divider
            };
            box.BorderStyle = BorderStyle.None;
            box.Dock = DockStyle.Fill;
            box.GotFocus += delegate { border.BackColor = Accent; };
            box.LostFocus += delegate { border.BackColor = Divider; };
            border.Controls.Add(box);

            var host = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(padding),
                BackColor = Background
            };
            host.Controls.Add(border);
            return host;
        }
    }
}
