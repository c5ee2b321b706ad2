namespace IxnoVia
{
    /// <summary>
    /// The features the ribbon offers. Id is sent as the X-Feature header; DisplayName names the
    /// feature in error messages; BusyStatus shows on Word's status bar while it runs; ResultPrefix
    /// is typed before the result so it starts a new paragraph after the user's text.
    /// </summary>
    internal static class FeatureCatalog
    {
        private const string NewParagraph = "\r";

        public static readonly Feature Polish = new Feature("polish", "润色", "Banker妙笔正在润色…", NewParagraph);

        public static readonly Feature Expand = new Feature("expand", "扩写", "Banker妙笔正在扩写…", NewParagraph);

        public static readonly Feature Summarize = new Feature("summarize", "总结", "Banker妙笔正在总结…", NewParagraph);

        public static readonly Feature Create = new Feature("create", "按需创作", "Banker妙笔正在按需创作…", NewParagraph);

        public static readonly Feature ReplyComment = new Feature("reply_comment", "批注回复", "Banker妙笔正在回复批注…", NewParagraph);

        internal sealed class Feature
        {
            public Feature(string id, string displayName, string busyStatus, string resultPrefix)
            {
                Id = id;
                DisplayName = displayName;
                BusyStatus = busyStatus;
                ResultPrefix = resultPrefix;
            }

            public string Id { get; private set; }

            public string DisplayName { get; private set; }

            public string BusyStatus { get; private set; }

            public string ResultPrefix { get; private set; }
        }
    }
}
