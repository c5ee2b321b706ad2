/*
 * A COM-visible WinForms control that collects a revision instruction and a mode choice, then
 * raises Submitted with the trimmed text. The constructor builds the layout: mode radios at the
 * top, a prompt label, the instruction box wrapped by PaneTheme, and a bottom bar holding a status
 * label and the submit button. The host disables input with SetBusyState while work runs and calls
 * PrepareForNewSelection to reset the pane. The most recently constructed instance is exposed
 * through Current, which Dispose clears only if it still points to that instance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using IxnoVia.ComInterop;

namespace IxnoVia
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid(Clsid)]
    [System.Runtime.InteropServices.ProgId(ProgId)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class CreatePaneControl : UserControl, IObjectSafety
    {
        /// <summary>
        /// Both strings feed the class attributes, so they must stay compile-time constants;
        /// changing either changes the identity COM clients use to create the control.
        /// </summary>
        public const string Clsid = "8B7E2C4A-9F1D-4A6E-B3C8-2D5E7F90A1B2";
        public const string ProgId = "ZenneVel.CreatePane";
        /// <summary>
        /// Bit flags of the IObjectSafety options; both are combined in GetInterfaceSafetyOptions.
        /// </summary>
        private const int InterfaceSafeForUntrustedCaller = 0x00000001;
        private const int InterfaceSafeForUntrustedData = 0x00000002;

        private const int ContentPadding = 12;

        private readonly RadioButton _thinkRadio;
        private readonly RadioButton _quickRadio;
        private readonly TextBox _instructionBox;
        private readonly Button _submitButton;
        private readonly Label _statusLabel;

        /// <summary>
        /// Set in the constructor, so the last-created control wins; Dispose clears it only for
        /// that same instance.
        /// </summary>
        internal static CreatePaneControl Current { get; private set; }

        /// <summary>
        /// Raised only with non-empty, trimmed instruction text, from either the submit button or
        /// Ctrl+Enter.
        /// </summary>
        public event EventHandler<string> Submitted;

        /// <summary>
        /// Returns "quick" only when the quick radio is checked; since think starts checked, the
        /// default mode is "think".
        /// </summary>
        public string Mode =>
            _quickRadio.Checked ? "quick" : "think";

        public CreatePaneControl()
        {
            Current = this;
            Dock = DockStyle.Fill;
            BackColor = PaneTheme.Background;
            Font = System.Drawing.SystemFonts.MessageBoxFont;
            Padding = new Padding(0);

            var modeHost = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(ContentPadding, 10, ContentPadding, 8),
                BackColor = PaneTheme.Background
            };
            // Draws a one-pixel divider along the bottom edge of the mode strip.
            modeHost.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var p = new Pen(PaneTheme.Divider))
                {
                    e.Graphics.DrawLine(p, 0, modeHost.Height - 1, modeHost.Width, modeHost.Height - 1);
                }
            };

            _thinkRadio = new RadioButton
            {
                Text = "思考",
                Checked = true,
                Size = new Size(140, 28),
                Location = new Point(ContentPadding, 10)
            };
            PaneTheme.StyleSegmentRadio(_thinkRadio);

            _quickRadio = new RadioButton
            {
                Text = "快速",
                Size = new Size(140, 28),
                Location = new Point(ContentPadding + 140 + 8, 10)
            };
            PaneTheme.StyleSegmentRadio(_quickRadio);

            modeHost.Controls.Add(_thinkRadio);
            modeHost.Controls.Add(_quickRadio);
            // Splits the strip's width between the two radios with an 8px gap; e.g. client width
            // 300 gives w=276 and each=134, placing quick at x=154. Below the floor, w=80 gives
            // each=36, which is raised to 40.
            modeHost.Resize += delegate(object sender, EventArgs e)
            {
                var w = Math.Max(modeHost.ClientSize.Width - ContentPadding * 2, 80);
                var each = (w - 8) / 2;
                if (each < 40)
                {
                    each = 40;
                }
                _thinkRadio.Location = new Point(ContentPadding, 10);
                _thinkRadio.Size = new Size(each, 28);
                _quickRadio.Location = new Point(ContentPadding + each + 8, 10);
                _quickRadio.Size = new Size(each, 28);
            };

            var instructionLabel = new Label
            {
                Text = "请输入修改意见：",
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(ContentPadding, 8, ContentPadding, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = PaneTheme.BodyText,
                BackColor = PaneTheme.Background
            };

            _instructionBox = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical
            };
            _instructionBox.KeyDown += InstructionBox_KeyDown;
            var instructionHost = PaneTheme.WrapFocusedInput(_instructionBox, ContentPadding);

            var bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                Padding = new Padding(ContentPadding, 10, ContentPadding, 10),
                BackColor = PaneTheme.Background
            };
            bottomBar.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var p = new Pen(PaneTheme.Divider))
                {
                    e.Graphics.DrawLine(p, 0, 0, bottomBar.Width, 0);
                }
            };

            _submitButton = new Button
            {
                Text = "生成",
                Dock = DockStyle.Right,
                Width = 88
            };
            PaneTheme.StyleAccentButton(_submitButton);
            _submitButton.Click += delegate(object sender, EventArgs e) { TryAccept(); };

            _statusLabel = new Label
            {
                Text = string.Empty,
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = PaneTheme.BodyText,
                BackColor = PaneTheme.Background,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Docking is laid out from the last-added control backwards, so the right-docked
            // button claims its width first and the status label fills what is left.
            bottomBar.Controls.Add(_statusLabel);
            bottomBar.Controls.Add(_submitButton);

            // Same rule here: modeHost, added last, takes the top edge first, then bottomBar the
            // bottom, then instructionLabel under modeHost; changing this Add order changes the
            // stacking.
            Controls.Add(instructionHost);
            Controls.Add(instructionLabel);
            Controls.Add(bottomBar);
            Controls.Add(modeHost);
        }

        /// <summary>
        /// Clears text and status, re-enables every input and moves focus to the instruction box,
        /// ready for a new selection.
        /// </summary>
        public void PrepareForNewSelection()
        {
            _instructionBox.Text = string.Empty;
            _statusLabel.Text = string.Empty;
            SetBusyState(false, null);
            FocusInstruction();
        }

        /// <summary>
        /// Focus is attempted only when the box can take it, and any exception is ignored so a
        /// focus failure never interrupts the caller.
        /// </summary>
        public void FocusInstruction()
        {
            try
            {
                if (_instructionBox.CanFocus)
                {
                    _instructionBox.Focus();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One flag toggles the box, the button and both radios together; a null status clears the
        /// label.
        /// </summary>
        public void SetBusyState(bool isBusy, string statusText)
        {
            _instructionBox.Enabled = !isBusy;
            _submitButton.Enabled = !isBusy;
            _thinkRadio.Enabled = !isBusy;
            _quickRadio.Enabled = !isBusy;
            _statusLabel.Text = statusText ?? string.Empty;
        }

        private void InstructionBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter submits; SuppressKeyPress stops the multiline box, which accepts Return,
            // from inserting a newline.
            if (e.Control && e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                TryAccept();
            }
        }

        private void TryAccept()
        {
            // Text is trimmed before both the check and the event, so whitespace-only input shows
            // the prompt and never raises Submitted.
            var text = (_instructionBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show(this, "请输入修改意见后再确定。", "Banker妙笔", MessageBoxButtons.OK, MessageBoxIcon.Information);
                FocusInstruction();
                return;
            }

            // With no subscribers nothing happens; the control does not set its own busy state,
            // that is left to the handler.
            Submitted?.Invoke(this, text);
        }

        /// <summary>
        /// For any interface ID, both option flags are reported as supported and as enabled, and 0
        /// (S_OK) is returned.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = InterfaceSafeForUntrustedCaller | InterfaceSafeForUntrustedData;
            pdwEnabledOptions = pdwSupportedOptions;
            return 0;
        }

        /// <summary>
        /// The requested mask and options are not stored; the call always returns 0.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            return 0;
        }

        protected override void Dispose(bool disposing)
        {
            // The identity check stops an older instance being disposed from clearing Current
            // after a newer control has replaced it.
            if (disposing && ReferenceEquals(Current, this))
            {
                Current = null;
            }
            base.Dispose(disposing);
        }
    }
}
