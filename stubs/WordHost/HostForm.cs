// Stand-in for Word as the host of the add-in: a small window that loads IxnoVia.Connect in
// Word's order, builds the ribbon tab from its customUI XML, docks its task panes and shows the
// document, its comments and the status bar. Word itself can't be had here.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using IxnoVia.ComInterop;

namespace IxnoVia.Stubs
{
    public sealed class HostForm : Form
    {
        private readonly Connect _addin = new Connect();
        private readonly bool _taskPanes;
        private readonly RichTextBox _text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, HideSelection = false, BackColor = Color.White };
        private readonly ListBox _commentList = new ListBox { Dock = DockStyle.Fill };
        private readonly TextBox _authorBox = new TextBox { Dock = DockStyle.Top, Text = Environment.UserName };
        private readonly TextBox _commentBox = new TextBox { Dock = DockStyle.Top };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private bool _syncing;

        /// <summary>
        /// Usage: WordHost.exe [--no-task-panes] [document.txt]
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string file = args.FirstOrDefault(a => a != "--no-task-panes");
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new HostForm(
                file == null ? string.Empty : File.ReadAllText(file, System.Text.Encoding.UTF8),
                !args.Contains("--no-task-panes")));
        }

        public HostForm(string text, bool taskPanes)
        {
            Text = "Word";
            Size = new Size(1100, 700);
            Word = new WordApplication(text);
            _taskPanes = taskPanes;

            var commentPanel = new Panel { Dock = DockStyle.Right, Width = 260 };
            var addButton = new Button { Dock = DockStyle.Top, Text = "添加批注" };
            addButton.Click += delegate
            {
                Word.ActiveDocument.AddComment(Word.Selection.Range, _authorBox.Text, _commentBox.Text);
                _commentBox.Clear();
            };
            commentPanel.Controls.Add(_commentList);
            commentPanel.Controls.Add(addButton);
            commentPanel.Controls.Add(_commentBox);
            commentPanel.Controls.Add(_authorBox);
            commentPanel.Controls.Add(new Label { Dock = DockStyle.Top, Text = "批注（作者 / 内容）" });

            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);
            Controls.Add(_text);
            Controls.Add(commentPanel);
            Controls.Add(statusStrip);

            Word.ActiveDocument.Changed += delegate { ShowDocument(); };
            Word.Selection.Changed += delegate { ShowSelection(); };
            Word.StatusBarChanged += delegate { _status.Text = Word.StatusBar as string ?? "就绪"; };
            _text.SelectionChanged += delegate
            {
                if (!_syncing)
                {
                    // Mono's SelectionLength counts line breaks twice; SelectedText is right.
                    Word.Selection.SetRange(_text.SelectionStart, _text.SelectionStart + _text.SelectedText.Length);
                }
            };
            _status.Text = "就绪";
            ShowDocument();
        }

        public WordApplication Word { get; private set; }

        /// <summary>
        /// Loads the add-in as Word does: OnConnection, GetCustomUI, the customUI's onLoad,
        /// CTPFactoryAvailable (skipped without task panes), then OnStartupComplete.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Word.ActiveWindow.Hwnd = Handle.ToInt64();
            Array custom = new object[0];
            _addin.OnConnection(Word, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            BuildRibbon(_addin.GetCustomUI("Microsoft.Word.Document"));
            if (_taskPanes)
            {
                _addin.CTPFactoryAvailable(new TaskPaneFactory(this));
            }
            _addin.OnStartupComplete(ref custom);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Array custom = new object[0];
            _addin.OnBeginShutdown(ref custom);
            _addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            base.OnFormClosing(e);
        }

        private object Call(string method, params object[] args)
        {
            return typeof(Connect).GetMethod(method).Invoke(_addin, args);
        }

        private void BuildRibbon(string customUi)
        {
            XElement root = XElement.Parse(customUi);
            XNamespace ns = root.Name.Namespace;
            var tabs = new TabControl { Dock = DockStyle.Top, Height = 96 };
            foreach (XElement tab in root.Descendants(ns + "tab"))
            {
                var page = new TabPage((string)tab.Attribute("label"));
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
                foreach (XElement element in tab.Descendants(ns + "button"))
                {
                    string id = (string)element.Attribute("id");
                    string onAction = (string)element.Attribute("onAction");
                    var button = new Button
                    {
                        Name = id,
                        Text = (string)element.Attribute("label"),
                        Size = new Size(88, 56),
                        TextImageRelation = TextImageRelation.ImageAboveText,
                        Image = Call((string)root.Attribute("loadImage"), (string)element.Attribute("image")) as Image
                    };
                    button.Click += delegate { Call(onAction, new RibbonControl(id)); };
                    buttons.Controls.Add(button);
                }
                page.Controls.Add(buttons);
                tabs.TabPages.Add(page);
            }
            Controls.Add(tabs);
            Call((string)root.Attribute("onLoad"), tabs);
        }

        private void ShowDocument()
        {
            _syncing = true;
            string text = Word.ActiveDocument.Text;
            _text.Text = text;
            var bold = new Font(_text.Font, FontStyle.Bold);
            foreach (Range range in Word.ActiveDocument.Highlights)
            {
                // Mono's RichTextBox draws no background colour, so the highlight colours the text,
                // one line at a time: a colouring selection across a line break runs past its end.
                Color color = range.HighlightColorIndex == 7 ? Color.DarkGoldenrod : Color.Gray;
                for (int start = range.Start; start < range.End; )
                {
                    int lineEnd = text.IndexOf('\n', start, range.End - start);
                    int end = lineEnd < 0 ? range.End : lineEnd;
                    _text.Select(start, end - start);
                    _text.SelectionColor = color;
                    _text.SelectionFont = bold;
                    start = end + 1;
                }
            }
            _syncing = false;
            ShowSelection();

            _commentList.Items.Clear();
            Comments comments = Word.ActiveDocument.Comments;
            for (int i = 1; i <= comments.Count; i++)
            {
                Comment comment = comments.Item(i);
                _commentList.Items.Add((comment.Ancestor == null ? "" : "    ↳ ") + comment.Author + "：" + comment.Range.Text
                    + (comment.Ancestor == null ? " ｜ " + comment.Scope.Text : ""));
            }
        }

        private void ShowSelection()
        {
            _syncing = true;
            _text.Select(Word.Selection.Start, Word.Selection.End - Word.Selection.Start);
            _syncing = false;
        }

        /// <summary>
        /// Word's task pane factory: CreateCTP makes the control registered under the ProgId and
        /// docks it at the right in a titled pane.
        /// </summary>
        public sealed class TaskPaneFactory
        {
            private readonly HostForm _host;

            internal TaskPaneFactory(HostForm host)
            {
                _host = host;
            }

            public TaskPane CreateCTP(string progId, string title)
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => a.GetTypes())
                    .First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                        .Cast<ProgIdAttribute>().Any(p => p.Value == progId));
                var pane = new TaskPane((Control)Activator.CreateInstance(type), title);
                _host.Controls.Add(pane.Host);
                _host.Controls.SetChildIndex(pane.Host, 1);
                return pane;
            }
        }

        public sealed class TaskPane
        {
            internal TaskPane(Control content, string title)
            {
                ContentControl = content;
                Host = new Panel { Dock = DockStyle.Right, Width = 300, Visible = false };
                Host.Controls.Add(content);
                Host.Controls.Add(new Label { Dock = DockStyle.Top, Text = title, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) });
            }

            internal Panel Host { get; private set; }

            public Control ContentControl { get; private set; }

            public bool Visible
            {
                get { return Host.Visible; }
                set { Host.Visible = value; }
            }

            public int Width
            {
                get { return Host.Width; }
                set { Host.Width = value; }
            }

            /// <summary>
            /// Word's msoCTPDockPosition; this host docks every pane at the right.
            /// </summary>
            public int DockPosition { get; set; }

            public int DockPositionRestrict { get; set; }

            public void Delete()
            {
                Host.Parent?.Controls.Remove(Host);
                Host.Dispose();
            }
        }

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id)
            {
                Id = id;
            }

            public string Id { get; private set; }

            public object Context
            {
                get { return null; }
            }

            public string Tag
            {
                get { return string.Empty; }
            }
        }
    }
}
