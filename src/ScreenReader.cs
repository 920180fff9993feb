using DavyKager;

namespace ZangHuaAccessibilityMod
{
    /// <summary>
    /// Speaks through Tolk, which hands the text to whatever screen reader the player runs.
    /// </summary>
    internal static class ScreenReader
    {
        private static bool _loaded;

        public static void Initialize()
        {
            if (_loaded) return;
            Tolk.Load();
            _loaded = true;
        }

        public static void Say(string text, bool interrupt)
        {
            // Blank text would only cut off what is being spoken.
            if (string.IsNullOrWhiteSpace(text)) return;
            Tolk.Output(text, interrupt);
        }

        /// <summary>
        /// A new story line replaces whatever is still being read.
        /// </summary>
        public static void SayDialog(string text)
        {
            Say(text, true);
        }

        /// <summary>
        /// Queues behind the current speech, so lines spoken one after another are all heard.
        /// </summary>
        public static void SayPriority(string text)
        {
            Say(text, false);
        }
    }
}
