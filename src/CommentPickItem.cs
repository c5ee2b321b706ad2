/*
 * Holds one document comment offered for selection: its author, text, anchored passage and
 * underlying comment object. It renders a one-line summary that ToString returns as the list
 * display text.
 */
namespace IxnoVia
{
    internal sealed class CommentPickItem
    {
        public string Author { get; set; }

        public string CommentText { get; set; }

        public string AnchorText { get; set; }

        public object CommentObject { get; set; }

        public string DisplaySummary
        {
            get
            {
                string author = string.IsNullOrWhiteSpace(Author) ? "未知作者" : Author.Trim();
                string comment = Truncate(CommentText, 48);
                string anchor = Truncate(AnchorText, 32);
                if (string.IsNullOrWhiteSpace(anchor))
                {
                    return author + "：" + comment;
                }
                return author + "：" + comment + " ｜ 原文：" + anchor;
            }
        }

        public override string ToString()
        {
            return DisplaySummary;
        }

        private static string Truncate(string value, int maxChars)
        {
            // Line breaks become spaces so the summary stays on one line; a 50-character comment
            // keeps its first 48 characters plus an ellipsis.
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length <= maxChars)
            {
                return text;
            }
            return text.Substring(0, maxChars) + "…";
        }
    }
}
