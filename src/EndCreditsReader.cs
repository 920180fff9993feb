/*
 * Speaks end-credits text through the screen reader by three routes: a throttled polling pass over
 * live Unity text objects and sprites, a Harmony prefix on AlphaTextController.Init, and a Harmony
 * prefix on each story command's DoCommand. Each route turns raw strings into cleaned lines,
 * filters them with length and keyword heuristics, and passes survivors to SpeakLine. SpeakLine's
 * shared SpokenLines set makes each distinct line speak at most once until Reset. Alpha-text lines
 * also stamp _lastAlphaTextTime, which loosens the TextMesh visibility check for ten seconds. A
 * credits sprite or a FIN line triggers the fixed credits list, whose lines also dedupe through
 * SpokenLines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    /// <summary>
    /// All state is static and shared by every route, so Reset is the only way to let already
    /// spoken lines be heard again; the Unity object queries it makes are main-thread APIs.
    /// </summary>
    internal static class EndCreditsReader
    {
        /// <summary>
        /// Compares by object identity, so CollectStrings' visited set stops at the exact instance
        /// already walked, even when a type overrides Equals or GetHashCode to treat distinct
        /// objects as equal.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // RuntimeHelpers.GetHashCode ignores any override, which keeps the hash consistent
                // with ReferenceEquals.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Every line spoken since the last Reset, compared as exact strings after cleaning; Add
        /// returning false is what blocks repeats across all routes.
        /// </summary>
        private static readonly HashSet<string> SpokenLines = new HashSet<string>();

        /// <summary>
        /// Fixed text spoken in order when the credits appear as an image or a FIN marker, since
        /// that content has no readable text component.
        /// </summary>
        private static readonly string[] CreditsSpriteLines = new string[]
        {
            "制作组：零创游戏·青行灯工作室《葬花》制作组",
            "协力：白鹭、青松",
            "制作人、剧本、演出：柳岸",
            "场景原画：石泉",
            "角色原画：云舟",
            "CG：云舟、竹影、石泉",
            "程序：晚钟、秋禾、沙洲",
            "监制、总顾问：远山",
            "美术草图、修型：星河、竹影",
            "配音导演：海棠",
            "CV：松涛、海棠、林溪、陈墨、风铃、月湖、赵川等",
            "外包对接：春野，白鹭",
            "UI设计、PV设计、美宣设计：流萤，白鹭",
            "音效、配乐：雪松，白鹭",
            "外包项目管理：晴川，白鹭",
            "产品顾问：青松 HD"
        };

        /// <summary>
        /// Unscaled time before which Update skips scanning; zero lets the first call scan at once.
        /// </summary>
        private static float _nextScanTime;
        /// <summary>
        /// Unscaled time of the last alpha-text line; IsVisibleTextMesh keeps text with an
        /// invisible renderer eligible for ten seconds after it.
        /// </summary>
        private static float _lastAlphaTextTime;
        /// <summary>
        /// Set once the fixed list has been spoken, after which ScanCreditsSprites stops searching.
        /// </summary>
        private static bool _announcedCreditsSprite;

        /// <summary>
        /// Clears dedup and timing so the next credits run speaks again and the next Update scans
        /// immediately.
        /// </summary>
        public static void Reset()
        {
            SpokenLines.Clear();
            _nextScanTime = 0f;
            _lastAlphaTextTime = 0f;
            _announcedCreditsSprite = false;
        }

        /// <summary>
        /// Polling entry point meant to be called every frame; it throttles itself to one full scan
        /// per 0.6 seconds of unscaled time, so a zero timeScale does not stop it.
        /// </summary>
        public static void Update()
        {
            if (Time.unscaledTime < _nextScanTime)
            {
                return;
            }

            // Scheduling before scanning means a scan that throws still waits the full interval
            // before the next attempt.
            _nextScanTime = Time.unscaledTime + 0.6f;

            // Alpha controllers go first so their lines claim SpokenLines and refresh the
            // timestamp before the generic scans, including the TextMesh scan that reads that
            // timestamp.
            ScanAlphaTextControllers();
            ScanCreditsSprites();
            ScanUnityTexts();
            ScanTmpTexts();
            ScanTextMeshes();
        }

        /// <summary>
        /// Called before each story command runs. It decides whether the command is an alpha-text
        /// command from its Id member, its type name, or a string inside it, then speaks the first
        /// readable new line and stops.
        /// </summary>
        public static void OnAdvCommand(object command)
        {
            if (command == null)
            {
                return;
            }

            // Id is read reflectively because the command type is not referenced at compile time;
            // a missing member yields null, which Convert.ToString turns into an empty string.
            string id = UiLabelReader.Clean(Convert.ToString(GetMemberValue(command, "Id")));
            string typeName = command.GetType().Name;

            // Cheap early exit: without an AlphaText Id or Alpha in the type name, no reflection
            // walk happens at all.
            if (!string.Equals(id, "AlphaText", StringComparison.OrdinalIgnoreCase) &&
                (typeName == null || typeName.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) < 0))
            {
                return;
            }

            List<string> strings = new List<string>();
            object rowData = GetMemberValue(command, "RowData");
            // RowData strings are collected before the command's own members, so they are tried
            // first below; separate visited sets let the second walk reach RowData again through
            // the command.
            CollectStrings(rowData, strings, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
            CollectStrings(command, strings, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);

            bool isAlphaTextCommand = string.Equals(id, "AlphaText", StringComparison.OrdinalIgnoreCase) ||
                                      (typeName != null && typeName.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0);
            for (int i = 0; i < strings.Count; i++)
            {
                if (string.Equals(UiLabelReader.Clean(strings[i]), "AlphaText", StringComparison.OrdinalIgnoreCase))
                {
                    isAlphaTextCommand = true;
                    break;
                }
            }

            if (!isAlphaTextCommand)
            {
                return;
            }

            // Only one line per command is spoken. For example, with strings AlphaText, line A and
            // line B, the marker fails the CJK test, line A is spoken and the method returns, and
            // line B is never tried.
            for (int j = 0; j < strings.Count; j++)
            {
                string line = UiLabelReader.Clean(strings[j]);
                if (IsReadableAlphaTextLine(line) && SpeakLine(line, "AlphaText command"))
                {
                    _lastAlphaTextTime = Time.unscaledTime;
                    return;
                }
            }
        }

        /// <summary>
        /// Harmony prefix target for AlphaTextController.Init. Unlike OnAdvCommand it splits each
        /// string into lines and speaks every readable new line, not just the first.
        /// </summary>
        public static void OnAlphaTextInit(object instance, object[] args)
        {
            List<string> strings = new List<string>();
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Each argument gets its own visited set, so an object reachable from two
                    // arguments is walked twice; the duplicate strings are harmless because
                    // SpeakLine drops repeats.
                    CollectStrings(args[i], strings, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
                }
            }

            CollectStrings(instance, strings, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);

            bool spoke = false;
            for (int i = 0; i < strings.Count; i++)
            {
                string raw = strings[i];
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // A two-character backslash-n sequence and each carriage return both become
                // newlines, so a CR LF pair yields an extra empty piece between the two halves.
                string normalized = raw.Replace("\\n", "\n").Replace("\r", "\n");
                string[] lines = normalized.Split('\n');
                for (int j = 0; j < lines.Length; j++)
                {
                    string line = UiLabelReader.Clean(lines[j]);
                    // FIN triggers the fixed credits list even if the sprite scan already spoke
                    // it, relying on SpokenLines to suppress repeats; FIN itself is never spoken.
                    if (string.Equals(line, "FIN", StringComparison.OrdinalIgnoreCase))
                    {
                        SpeakCreditsSpriteLines("AlphaText FIN");
                        spoke = true;
                        _lastAlphaTextTime = Time.unscaledTime;
                        continue;
                    }

                    if (IsReadableAlphaTextLine(line) && SpeakLine(line, "AlphaTextController.Init"))
                    {
                        spoke = true;
                        _lastAlphaTextTime = Time.unscaledTime;
                    }
                }
            }

            // Logged only when nothing new was spoken, which also covers lines that were readable
            // but already in SpokenLines.
            if (!spoke)
            {
                Main.Log.LogInfo("AlphaTextController.Init detected, no readable text. args=" + (args == null ? "0" : args.Length.ToString()));
            }
        }

        /// <summary>
        /// Polls every loaded MonoBehaviour, including inactive ones that FindObjectsOfTypeAll
        /// returns, and keeps only active instances whose simple type name is AlphaTextController.
        /// </summary>
        private static void ScanAlphaTextControllers()
        {
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.gameObject == null)
                {
                    continue;
                }
                if (behaviour.GetType().Name != "AlphaTextController")
                {
                    continue;
                }
                if (!behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                List<string> strings = new List<string>();
                // With alphaSource true, ProcessRawText applies the looser alpha filter and
                // refreshes the timestamp for each readable line.
                CollectStrings(behaviour, strings, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
                for (int j = 0; j < strings.Count; j++)
                {
                    ProcessRawText(strings[j], true, "AlphaTextController");
                }
            }
        }

        /// <summary>
        /// Appends non-blank text from uGUI, TextMeshPro and TextMesh components on the component's
        /// own GameObject and its children, inactive ones included.
        /// </summary>
        private static void CollectChildText(Component component, List<string> strings)
        {
            Text[] uiTexts = component.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < uiTexts.Length; i++)
            {
                if (uiTexts[i] != null && !string.IsNullOrWhiteSpace(uiTexts[i].text))
                {
                    strings.Add(uiTexts[i].text);
                }
            }

            TMP_Text[] tmpTexts = component.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < tmpTexts.Length; i++)
            {
                if (tmpTexts[i] != null && !string.IsNullOrWhiteSpace(tmpTexts[i].text))
                {
                    strings.Add(tmpTexts[i].text);
                }
            }

            TextMesh[] textMeshes = component.GetComponentsInChildren<TextMesh>(true);
            for (int i = 0; i < textMeshes.Length; i++)
            {
                if (textMeshes[i] != null && !string.IsNullOrWhiteSpace(textMeshes[i].text))
                {
                    strings.Add(textMeshes[i].text);
                }
            }
        }

        /// <summary>
        /// Looks for an active Image, then an active SpriteRenderer, whose GameObject or sprite
        /// name marks the credits; the first match speaks the fixed list and ends the search, and
        /// once spoken the method does nothing until Reset.
        /// </summary>
        private static void ScanCreditsSprites()
        {
            if (_announcedCreditsSprite)
            {
                return;
            }

            Image[] images = Resources.FindObjectsOfTypeAll<Image>();
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null || image.gameObject == null)
                {
                    continue;
                }
                if (!image.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (IsCreditsSpriteName(image.gameObject.name) || (image.sprite != null && IsCreditsSpriteName(image.sprite.name)))
                {
                    SpeakCreditsSpriteLines("credits sprite");
                    return;
                }
            }

            SpriteRenderer[] spriteRenderers = Resources.FindObjectsOfTypeAll<SpriteRenderer>();
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = spriteRenderers[i];
                if (spriteRenderer == null || spriteRenderer.gameObject == null)
                {
                    continue;
                }
                if (!spriteRenderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (IsCreditsSpriteName(spriteRenderer.gameObject.name) || (spriteRenderer.sprite != null && IsCreditsSpriteName(spriteRenderer.sprite.name)))
                {
                    SpeakCreditsSpriteLines("credits sprite");
                    return;
                }
            }
        }

        /// <summary>
        /// Name keywords for the credits image; null or blank names never match.
        /// </summary>
        private static bool IsCreditsSpriteName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            return name.Contains("制作组") || name.Contains("ZhiZuoZu") || name.Contains("edcut_text");
        }

        /// <summary>
        /// Sets the flag before speaking so the sprite scan stops even when every line was already
        /// spoken; a second call speaks nothing new because of SpokenLines.
        /// </summary>
        private static void SpeakCreditsSpriteLines(string source)
        {
            _announcedCreditsSprite = true;
            for (int i = 0; i < CreditsSpriteLines.Length; i++)
            {
                SpeakLine(CreditsSpriteLines[i], source);
            }
        }

        /// <summary>
        /// The generic text scans use the stricter IsCreditsLine filter, so ordinary game UI text
        /// stays silent.
        /// </summary>
        private static void ScanUnityTexts()
        {
            Text[] texts = Resources.FindObjectsOfTypeAll<Text>();
            for (int i = 0; i < texts.Length; i++)
            {
                Text text = texts[i];
                if (!IsVisibleText(text))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(text.text))
                {
                    continue;
                }
                ProcessRawText(text.text, false, "Unity Text");
            }
        }

        private static void ScanTmpTexts()
        {
            TMP_Text[] texts = Resources.FindObjectsOfTypeAll<TMP_Text>();
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (!IsVisibleText(text))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(text.text))
                {
                    continue;
                }
                ProcessRawText(text.text, false, "TMP Text");
            }
        }

        private static void ScanTextMeshes()
        {
            TextMesh[] texts = Resources.FindObjectsOfTypeAll<TextMesh>();
            for (int i = 0; i < texts.Length; i++)
            {
                TextMesh text = texts[i];
                if (!IsVisibleTextMesh(text))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(text.text))
                {
                    continue;
                }
                ProcessRawText(text.text, false, "TextMesh");
            }
        }

        /// <summary>
        /// Shared line splitter for polled text. alphaSource picks the filter: the looser alpha
        /// filter, which also refreshes the timestamp, or the credits filter.
        /// </summary>
        private static void ProcessRawText(string raw, bool alphaSource, string source)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            string normalized = raw.Replace("\\n", "\n").Replace("\r", "\n");
            string[] lines = normalized.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = UiLabelReader.Clean(lines[i]);
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if (alphaSource && IsReadableAlphaTextLine(line))
                {
                    // The timestamp is set before SpeakLine, so a line that stays on screen keeps
                    // refreshing it even though it is spoken only once.
                    _lastAlphaTextTime = Time.unscaledTime;
                    SpeakLine(line, source);
                }
                else if (!alphaSource && IsCreditsLine(line))
                {
                    SpeakLine(line, source);
                }
            }
        }

        /// <summary>
        /// Single exit to the screen reader. Returns true only for a line not spoken since the last
        /// Reset; the same text from another source counts as already spoken.
        /// </summary>
        private static bool SpeakLine(string line, string source)
        {
            if (!SpokenLines.Add(line))
            {
                return false;
            }

            ScreenReader.SayPriority(line);
            Main.Log.LogInfo("End credits line (" + source + "): " + line);
            return true;
        }

        /// <summary>
        /// Credits filter for ordinary text: 2 to 80 characters with at least one CJK ideograph,
        /// not a menu label or dialogue, and then a staff-role line, a closing line, or one
        /// containing one of two fixed keywords.
        /// </summary>
        private static bool IsCreditsLine(string line)
        {
            if (line.Length < 2 || line.Length > 80 || !ContainsCjk(line))
            {
                return false;
            }

            if (IsIgnoredUiLine(line))
            {
                return false;
            }

            if (LooksLikeDialogueLine(line))
            {
                return false;
            }

            // For example, a line with a colon and the programming role keyword passes as a staff
            // role, while the settings label is dropped earlier as a menu label.
            return IsStaffRoleLine(line) ||
                   IsFinalCreditsLine(line) ||
                   line.Contains("零创游戏") ||
                   line.Contains("柳岸");
        }

        /// <summary>
        /// Looser filter for alpha-text sources: up to 100 characters and no keyword requirement,
        /// but menu labels, dialogue, asset paths, spreadsheet references and four fixed short
        /// labels are excluded.
        /// </summary>
        private static bool IsReadableAlphaTextLine(string line)
        {
            if (line.Length < 2 || line.Length > 100 || !ContainsCjk(line))
            {
                return false;
            }

            if (IsIgnoredUiLine(line) || LooksLikeDialogueLine(line))
            {
                return false;
            }

            if (line.Contains("Assets/") || line.Contains(".xls") || line.Contains("zanghua"))
            {
                return false;
            }

            if (line == "真结局" || line == "真結局" || line == "白" || line == "黑")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exact-match menu and button labels; a label with extra spacing or punctuation is not
        /// caught.
        /// </summary>
        private static bool IsIgnoredUiLine(string line)
        {
            return line == "返回" ||
                   line == "确认" ||
                   line == "取消" ||
                   line == "结束游戏" ||
                   line == "回到标题" ||
                   line == "从头开始" ||
                   line == "继续旅程" ||
                   line == "思绪整理" ||
                   line == "驻足回想" ||
                   line == "折镜之蝶" ||
                   line == "设置" ||
                   line == "退出";
        }

        /// <summary>
        /// Needs a full-width or ASCII colon, or the letters CG, and then at least one role
        /// keyword. CG satisfies both steps, so any line containing CG passes here.
        /// </summary>
        private static bool IsStaffRoleLine(string line)
        {
            bool hasColon = line.Contains("：") || line.Contains(":");
            if (!hasColon && !line.Contains("CG"))
            {
                return false;
            }

            return line.Contains("制作") ||
                   line.Contains("剧本") ||
                   line.Contains("演出") ||
                   line.Contains("设计") ||
                   line.Contains("程序") ||
                   line.Contains("美术") ||
                   line.Contains("原画") ||
                   line.Contains("场景") ||
                   line.Contains("角色") ||
                   line.Contains("CG") ||
                   line.Contains("音乐") ||
                   line.Contains("音效") ||
                   line.Contains("主题曲") ||
                   line.Contains("配音") ||
                   line.Contains("声优") ||
                   line.Contains("协力") ||
                   line.Contains("协助") ||
                   line.Contains("鸣谢") ||
                   line.Contains("测试") ||
                   line.Contains("脚本") ||
                   line.Contains("企划") ||
                   line.Contains("监制");
        }

        /// <summary>
        /// Fixed closing phrases that count as credits without a colon or role keyword.
        /// </summary>
        private static bool IsFinalCreditsLine(string line)
        {
            return line.Contains("一分一秒") ||
                   line.Contains("也是一世") ||
                   line.Contains("感谢有你");
        }

        /// <summary>
        /// Any bracket, or a line starting with one of several fixed speaker prefixes, marks
        /// dialogue; only the first prefix requires a following colon.
        /// </summary>
        private static bool LooksLikeDialogueLine(string line)
        {
            return line.Contains("[") ||
                   line.Contains("]") ||
                   line.StartsWith("纪明：") ||
                   line.StartsWith("双花") ||
                   line.StartsWith("村长") ||
                   line.StartsWith("如愿") ||
                   line.StartsWith("大牛");
        }

        /// <summary>
        /// A TextMesh counts as visible when active, when its renderer is missing or visible or an
        /// alpha-text line came in the last ten seconds, and when its position projects near the
        /// screen. Without a main camera the projection test is skipped.
        /// </summary>
        private static bool IsVisibleTextMesh(TextMesh text)
        {
            if (text == null || text.gameObject == null || !text.gameObject.activeInHierarchy)
            {
                return false;
            }

            Renderer renderer = text.GetComponent<Renderer>();
            // isVisible is false when no camera renders the object; the ten-second grace keeps
            // such text eligible right after alpha-text activity.
            if (renderer != null && !renderer.isVisible && Time.unscaledTime - _lastAlphaTextTime > 10f)
            {
                return false;
            }

            Vector3 world = text.transform.position;
            Camera camera = Camera.main;
            if (camera == null)
            {
                return true;
            }

            Vector3 screen = camera.WorldToScreenPoint(world);
            // z at or above -0.1 keeps points in front of, or nearly at, the camera; on a 1920 by
            // 1080 screen x must lie in -120 to 2040 and y in -120 to 1200.
            return screen.z >= -0.1f &&
                   screen.x >= -120f &&
                   screen.x <= Screen.width + 120f &&
                   screen.y >= -120f &&
                   screen.y <= Screen.height + 120f;
        }

        /// <summary>
        /// Tests only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF; kana, Hangul,
        /// extension blocks and full-width punctuation alone do not count.
        /// </summary>
        private static bool ContainsCjk(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= '\u4E00' && c <= '\u9FFF')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// uGUI visibility: active and enabled, rect center within 80 units of the screen, canvas
        /// renderer alpha and color alpha above 0.01, and no enabled ancestor CanvasGroup at alpha
        /// 0.01 or below.
        /// </summary>
        private static bool IsVisibleText(Graphic graphic)
        {
            if (graphic == null || graphic.gameObject == null)
            {
                return false;
            }

            if (!graphic.gameObject.activeInHierarchy || !graphic.IsActive())
            {
                return false;
            }

            RectTransform rect = graphic.transform as RectTransform;
            if (rect != null)
            {
                // The center's x and y are compared directly with Screen.width and Screen.height;
                // with a 1080 screen height, y may range from -80 to 1160.
                Vector3 center = GetCenter(rect);
                if (center.y < -80f || center.y > Screen.height + 80f || center.x < -80f || center.x > Screen.width + 80f)
                {
                    return false;
                }
            }

            if (graphic.canvasRenderer != null && graphic.canvasRenderer.GetAlpha() <= 0.01f)
            {
                return false;
            }

            if (graphic.color.a <= 0.01f)
            {
                return false;
            }

            // false excludes inactive parents; each group's own alpha is checked, not the product
            // of nested alphas, so two groups at 0.1 each still pass.
            CanvasGroup[] groups = graphic.GetComponentsInParent<CanvasGroup>(false);
            for (int i = 0; i < groups.Length; i++)
            {
                if (groups[i].enabled && groups[i].alpha <= 0.01f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so averaging
        /// corners 0 and 2 gives the midpoint of the diagonal.
        /// </summary>
        private static Vector3 GetCenter(RectTransform rectTransform)
        {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// <summary>
        /// Recursive reflection walk that appends every string reachable from value. The root is
        /// depth 0 and anything past depth 3 is dropped, so strings up to three member hops away
        /// are found; primitives and enums end a branch and visited stops cycles.
        /// </summary>
        private static void CollectStrings(object value, List<string> result, HashSet<object> visited, int depth)
        {
            if (value == null || depth > 3)
            {
                return;
            }

            // Strings are added without entering visited, so the same string reached twice is
            // added twice.
            string text = value as string;
            if (text != null)
            {
                result.Add(text);
                return;
            }

            Type type = value.GetType();
            // Boxed primitives and enums hold no strings, and skipping them before visited keeps
            // them out of the set.
            if (type.IsPrimitive || type.IsEnum)
            {
                return;
            }
            if (!visited.Add(value))
            {
                return;
            }

            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                // Primitive-typed members are not read; everything else, including strings,
                // structs and Unity objects, is followed.
                if (fields[i].FieldType == typeof(string) || !fields[i].FieldType.IsPrimitive)
                {
                    try
                    {
                        CollectStrings(fields[i].GetValue(value), result, visited, depth + 1);
                    }
                    catch
                    {
                    }
                }
            }

            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < properties.Length; i++)
            {
                // Indexers and write-only properties are skipped because they cannot be read
                // without arguments.
                if (properties[i].GetIndexParameters().Length != 0 || !properties[i].CanRead)
                {
                    continue;
                }
                if (properties[i].PropertyType == typeof(string) || !properties[i].PropertyType.IsPrimitive)
                {
                    try
                    {
                        // Property getters run arbitrary code; any exception is swallowed so one
                        // failing member does not abort the walk.
                        CollectStrings(properties[i].GetValue(value, null), result, visited, depth + 1);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Walks from the runtime type up through base types, at each level trying a readable
        /// property and then a field of that exact name; the first read that succeeds wins, and
        /// null comes back if nothing matches or every read throws.
        /// </summary>
        private static object GetMemberValue(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }

            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanRead)
                {
                    try
                    {
                        return property.GetValue(instance, null);
                    }
                    catch
                    {
                    }
                }

                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    try
                    {
                        return field.GetValue(instance);
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Harmony patch whose target is computed at patch time instead of named in attributes.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class AlphaTextControllerInitPatch
    {
        /// <summary>
        /// Finds AlphaTextController by name and picks its Init method; when the type is absent,
        /// null is returned.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            Type type = HarmonyLib.AccessTools.TypeByName("AlphaTextController");
            if (type == null)
            {
                return null;
            }
            return HarmonyLib.AccessTools.Method(type, "Init");
        }

        /// <summary>
        /// As a prefix it runs before Init, so the controller's members still hold their prior
        /// state while __args carries the values being passed in.
        /// </summary>
        private static void Prefix(object __instance, object[] __args)
        {
            EndCreditsReader.OnAlphaTextInit(__instance, __args);
        }
    }

    /// <summary>
    /// Hands every story command to EndCreditsReader before it runs. Each command type declares
    /// its own DoCommand, so every concrete type derived from AdvCommand is patched.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class AdvCommandPatch
    {
        /// <summary>
        /// Yields only a DoCommand declared directly on each concrete subclass; a type that only
        /// inherits DoCommand is skipped, and nothing is yielded when the base type is missing.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            Type commandType = HarmonyLib.AccessTools.TypeByName("Utage.AdvCommand");
            if (commandType == null)
            {
                yield break;
            }

            foreach (Type type in HarmonyLib.AccessTools.AllTypes())
            {
                if (type.IsAbstract || !type.IsSubclassOf(commandType))
                {
                    continue;
                }

                MethodInfo method = HarmonyLib.AccessTools.DeclaredMethod(type, "DoCommand");
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Runs before every patched DoCommand; OnAdvCommand itself filters out commands that are
        /// not alpha-text.
        /// </summary>
        private static void Prefix(object __instance)
        {
            EndCreditsReader.OnAdvCommand(__instance);
        }
    }
}
