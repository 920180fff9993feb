using System.Collections.Generic;

namespace ZangHuaAccessibilityMod
{
    internal static class Loc
    {
        /// <summary>
        /// The title menu buttons are images, so their cleaned sprite names stand in for the labels
        /// that the game draws on them.
        /// </summary>
        private static readonly Dictionary<string, string> MenuLabels = new Dictionary<string, string>
        {
            { "title menu start b", "从头开始" },
            { "title menu load b", "继续旅程" },
            { "title menu flowchart b", "思绪整理" },
            { "title menu extra b", "驻足回想" },
            { "title menu dlc b", "折镜之蝶" },
            { "title menu sys b", "设置" },
            { "title menu exit b", "退出" }
        };

        /// <summary>
        /// Any text that is not a known sprite name is returned unchanged.
        /// </summary>
        public static string GetMenuLabel(string text)
        {
            string label;
            if (text != null && MenuLabels.TryGetValue(text, out label)) return label;
            return text;
        }
    }
}
