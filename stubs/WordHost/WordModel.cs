// Stand-in for the part of Word's object model that the add-in reaches through dynamic: the
// application, one document with ranges, the selection, comments and replies. Word itself can't
// be had here; this model keeps plain text with '\n' as the paragraph mark.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxnoVia.Stubs
{
    public sealed class WordApplication
    {
        private object _statusBar = false;

        public WordApplication(string text)
        {
            ActiveDocument = new Document(this, text);
            Selection = new Selection(ActiveDocument);
            ActiveWindow = new Window();
        }

        public event EventHandler StatusBarChanged;

        public Document ActiveDocument { get; private set; }

        public Selection Selection { get; private set; }

        public Window ActiveWindow { get; private set; }

        public string UserName
        {
            get { return Environment.UserName; }
        }

        /// <summary>
        /// A string while the add-in shows its status; false gives the bar back.
        /// </summary>
        public object StatusBar
        {
            get { return _statusBar; }
            set
            {
                _statusBar = value;
                StatusBarChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public sealed class Window
    {
        public long Hwnd { get; set; }
    }

    /// <summary>
    /// The text, the comments and the highlights. Every range made here keeps its place when
    /// text is inserted before it.
    /// </summary>
    public sealed class Document
    {
        private readonly List<Range> _ranges = new List<Range>();
        private readonly List<Comment> _comments = new List<Comment>();

        internal Document(WordApplication application, string text)
        {
            Application = application;
            Text = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        }

        public event EventHandler Changed;

        public WordApplication Application { get; private set; }

        public string Text { get; private set; }

        public Comments Comments
        {
            get { return new Comments(this, null, _comments); }
        }

        public IEnumerable<Range> Highlights
        {
            get { return _ranges.Where(r => r.HighlightColorIndex != 0); }
        }

        public Range Range(int start, int end)
        {
            var range = new Range(this, Math.Max(0, Math.Min(start, Text.Length)), Math.Max(0, Math.Min(end, Text.Length)));
            _ranges.Add(range);
            return range;
        }

        /// <summary>
        /// Adds a comment by author on the scope's text; a reply passes its parent as ancestor.
        /// </summary>
        public Comment AddComment(Range scope, string author, string text, Comment ancestor = null)
        {
            var comment = new Comment(author, new Document(Application, text).Range(0, text.Length), Range(scope.Start, scope.End), ancestor);
            _comments.Add(comment);
            OnChanged();
            return comment;
        }

        internal void Insert(int at, string text)
        {
            Text = Text.Insert(at, text);
            foreach (Range range in _ranges)
            {
                int start = range.Start >= at ? range.Start + text.Length : range.Start;
                int end = range.End > at ? range.End + text.Length : range.End;
                range.SetSpan(start, Math.Max(start, end));
            }
            OnChanged();
        }

        internal void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Range
    {
        private int _highlightColorIndex;

        internal Range(Document document, int start, int end)
        {
            Document = document;
            Start = start;
            End = end;
        }

        public Document Document { get; private set; }

        public int Start { get; private set; }

        public int End { get; private set; }

        public string Text
        {
            get { return Document.Text.Substring(Start, End - Start); }
        }

        public Range Duplicate
        {
            get { return Document.Range(Start, End); }
        }

        /// <summary>
        /// 7 is Word's yellow; 0 is no highlight.
        /// </summary>
        public int HighlightColorIndex
        {
            get { return _highlightColorIndex; }
            set
            {
                _highlightColorIndex = value;
                Document.OnChanged();
            }
        }

        public void Select()
        {
            Document.Application.Selection.SetRange(Start, End);
        }

        internal void SetSpan(int start, int end)
        {
            Start = start;
            End = end;
        }
    }

    public sealed class Selection
    {
        private readonly Range _span;

        internal Selection(Document document)
        {
            _span = document.Range(0, 0);
        }

        public event EventHandler Changed;

        public int Start
        {
            get { return _span.Start; }
        }

        public int End
        {
            get { return _span.End; }
        }

        public string Text
        {
            get { return _span.Text; }
        }

        public Range Range
        {
            get { return _span.Duplicate; }
        }

        /// <summary>
        /// The comments anchored on text that overlaps the selection, replies included.
        /// </summary>
        public Comments Comments
        {
            get
            {
                Document document = _span.Document;
                return new Comments(document, null, document.Comments.All
                    .Where(c => c.Scope.Start < End && Start < c.Scope.End).ToList());
            }
        }

        public void SetRange(int start, int end)
        {
            _span.SetSpan(start, end);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 0 collapses to the end, anything else to the start.
        /// </summary>
        public void Collapse(int direction = 1)
        {
            SetRange(direction == 0 ? End : Start, direction == 0 ? End : Start);
        }

        /// <summary>
        /// Types at the selection's start, with '\r' as the paragraph mark, and leaves the
        /// selection collapsed after the typed text.
        /// </summary>
        public void TypeText(string text)
        {
            _span.Document.Insert(Start, text.Replace('\r', '\n'));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class Comment
    {
        internal Comment(string author, Range range, Range scope, Comment ancestor)
        {
            Author = author;
            Range = range;
            Scope = scope;
            Ancestor = ancestor;
        }

        public string Author { get; private set; }

        /// <summary>
        /// The comment's own text.
        /// </summary>
        public Range Range { get; private set; }

        /// <summary>
        /// The document text the comment is anchored to.
        /// </summary>
        public Range Scope { get; private set; }

        public Range Reference
        {
            get { return Scope; }
        }

        /// <summary>
        /// Null on a root comment; the parent on a reply.
        /// </summary>
        public Comment Ancestor { get; private set; }

        public Comments Replies
        {
            get
            {
                Document document = Scope.Document;
                return new Comments(document, this, document.Comments.All.Where(c => c.Ancestor == this).ToList());
            }
        }
    }

    /// <summary>
    /// A 1-based list of comments; on a comment's Replies, Add makes a reply to that comment.
    /// </summary>
    public sealed class Comments
    {
        private readonly Document _document;
        private readonly Comment _parent;

        internal Comments(Document document, Comment parent, List<Comment> items)
        {
            _document = document;
            _parent = parent;
            All = items;
        }

        public int Count
        {
            get { return All.Count; }
        }

        internal List<Comment> All { get; private set; }

        public Comment Item(int index)
        {
            return All[index - 1];
        }

        public Comment Add(Range range, string text)
        {
            return _document.AddComment(range, _document.Application.UserName, text, _parent);
        }
    }
}
