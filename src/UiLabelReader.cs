using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    internal static class UiLabelReader
    {
        /// <summary>
        /// Refilled at most once per frame, since GetLabel runs for every selectable on each scan.
        /// </summary>
        private static readonly List<MonoBehaviour> ActiveConfigs = new List<MonoBehaviour>();
        private static int _configCacheFrame = -1;

        public static string GetLabel(GameObject gameObject)
        {
            if (gameObject == null) return string.Empty;
            // Labels built from game state (settings values, choice text, save slot fields) come
            // before visible text, because they carry the current value.
            string special = ReadComponentSpecificLabel(gameObject);
            if (!string.IsNullOrWhiteSpace(special))
            {
                return Loc.GetMenuLabel(Clean(special));
            }
            StringBuilder builder = new StringBuilder();
            AppendUnityText(builder, gameObject.GetComponentsInChildren<Text>(false));
            AppendTmpText(builder, gameObject.GetComponentsInChildren<TMP_Text>(false));
            special = builder.ToString().Trim();
            if (string.IsNullOrWhiteSpace(special))
            {
                // Sprite names are used only when no visible text exists; the GameObject name is
                // the last fallback.
                AppendImageNames(builder, gameObject.GetComponentsInChildren<Image>(false));
                special = builder.ToString().Trim();
            }
            if (string.IsNullOrWhiteSpace(special))
            {
                special = Clean(gameObject.name);
            }
            return Loc.GetMenuLabel(Clean(special));
        }

        private static string ReadComponentSpecificLabel(GameObject gameObject)
        {
            string configLabel = ReadConfigLabel(gameObject);
            if (!string.IsNullOrWhiteSpace(configLabel))
            {
                return configLabel;
            }
            MonoBehaviour[] behaviours = gameObject.GetComponentsInChildren<MonoBehaviour>(false);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null) continue;
                if (behaviour.GetType().FullName == "Utage.AdvUguiSelection")
                {
                    object data = GetProperty(behaviour, "Data");
                    string text = GetStringProperty(data, "Text");
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
                if (behaviour.GetType().FullName == "UtageUguiSaveLoadItem")
                {
                    string saveLabel = ReadSaveLoadItemLabel(behaviour);
                    if (!string.IsNullOrWhiteSpace(saveLabel)) return saveLabel;
                }
            }
            return string.Empty;
        }

        private static string ReadConfigLabel(GameObject gameObject)
        {
            // Several active config screens are tried in turn, and the first control that matches
            // decides the label.
            List<MonoBehaviour> configs = GetActiveConfigs();
            for (int i = 0; i < configs.Count; i++)
            {
                MonoBehaviour config = configs[i];
                Dropdown dropdown = GetFieldValue(config, "resolutionDrop") as Dropdown;
                if (MatchesComponent(gameObject, dropdown))
                {
                    return "分辨率，" + GetDropdownValue(dropdown);
                }

                string toggle = ReadToggle(config, gameObject, "checkFullscreen", "全屏");
                if (!string.IsNullOrWhiteSpace(toggle)) return toggle;
                toggle = ReadToggle(config, gameObject, "checkMouseWheel", "鼠标滚轮翻页");
                if (!string.IsNullOrWhiteSpace(toggle)) return toggle;
                toggle = ReadToggle(config, gameObject, "checkSkipUnread", "快进未读文本");
                if (!string.IsNullOrWhiteSpace(toggle)) return toggle;
                toggle = ReadToggle(config, gameObject, "checkStopSkipInSelection", "遇到选项停止快进");
                if (!string.IsNullOrWhiteSpace(toggle)) return toggle;
                // The field name is spelt as the game's own field, because it is looked up by
                // exact name.
                toggle = ReadToggle(config, gameObject, "checkHideMessageWindowOnPlyaingVoice", "播放语音时隐藏文本框");
                if (!string.IsNullOrWhiteSpace(toggle)) return toggle;

                string slider = ReadSlider(config, gameObject, "sliderMessageSpeed", "文字显示速度");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderMessageSpeedRead", "已读文字显示速度");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderAutoBrPageSpeed", "自动播放速度");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderMessageWindowTransparency", "文本框透明度");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderSoundMasterVolume", "总音量");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderBgmVolume", "音乐音量");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderSeVolume", "音效音量");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderAmbienceVolume", "环境音量");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;
                slider = ReadSlider(config, gameObject, "sliderVoiceVolume", "语音音量");
                if (!string.IsNullOrWhiteSpace(slider)) return slider;

                Button left = GetFieldValue(config, "ChangeLanguageLeft") as Button;
                if (MatchesComponent(gameObject, left)) return "上一个语言";
                Button right = GetFieldValue(config, "ChangeLanguageRight") as Button;
                if (MatchesComponent(gameObject, right)) return "下一个语言";
            }
            return string.Empty;
        }

        private static List<MonoBehaviour> GetActiveConfigs()
        {
            if (_configCacheFrame == Time.frameCount) return ActiveConfigs;
            _configCacheFrame = Time.frameCount;
            ActiveConfigs.Clear();

            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                // Matched by type name so the game's assembly is not needed at compile time; only
                // active configs count.
                if (behaviour != null && behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy && behaviour.GetType().FullName == "UtageUguiConfig")
                {
                    ActiveConfigs.Add(behaviour);
                }
            }
            return ActiveConfigs;
        }

        private static string ReadToggle(object config, GameObject gameObject, string fieldName, string label)
        {
            Toggle toggle = GetFieldValue(config, fieldName) as Toggle;
            if (!MatchesComponent(gameObject, toggle))
            {
                return string.Empty;
            }
            // For example "全屏，开启".
            return label + "，" + (toggle.isOn ? "开启" : "关闭");
        }

        private static string ReadSlider(object config, GameObject gameObject, string fieldName, string label)
        {
            Slider slider = GetFieldValue(config, fieldName) as Slider;
            if (!MatchesComponent(gameObject, slider))
            {
                return string.Empty;
            }
            // normalizedValue maps the slider's own min and max to 0..1, so the spoken value is a
            // percentage whatever the range; 0.456 becomes 46%.
            int percent = Mathf.RoundToInt(slider.normalizedValue * 100f);
            return label + "，" + percent + "%";
        }

        private static string GetDropdownValue(Dropdown dropdown)
        {
            if (dropdown == null) return string.Empty;
            if (dropdown.captionText != null && !string.IsNullOrWhiteSpace(dropdown.captionText.text))
            {
                return Clean(dropdown.captionText.text);
            }
            return string.Empty;
        }

        private static bool MatchesComponent(GameObject gameObject, Component component)
        {
            if (gameObject == null || component == null) return false;
            Transform a = gameObject.transform;
            Transform b = component.transform;
            // Matches the control itself, a child of it such as a label or handle, or a parent
            // that holds it, so focus on any part of the control gets the same label.
            return a == b || a.IsChildOf(b) || b.IsChildOf(a);
        }

        private static string ReadSaveLoadItemLabel(MonoBehaviour behaviour)
        {
            // Slot number, content and save date are joined with spaces, and empty parts are
            // dropped.
            Text number = GetFieldValue(behaviour, "no") as Text;
            Text content = GetFieldValue(behaviour, "text") as Text;
            Text date = GetFieldValue(behaviour, "date") as Text;

            StringBuilder builder = new StringBuilder();
            AppendText(builder, number != null ? number.text : string.Empty);
            AppendText(builder, content != null ? content.text : string.Empty);
            AppendText(builder, date != null ? date.text : string.Empty);
            return builder.ToString();
        }

        private static object GetProperty(object instance, string propertyName)
        {
            if (instance == null) return null;
            PropertyInfo property = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null) return null;
            return property.GetValue(instance, null);
        }

        private static string GetStringProperty(object instance, string propertyName)
        {
            return GetProperty(instance, propertyName) as string;
        }

        private static object GetFieldValue(object instance, string fieldName)
        {
            Type type = instance != null ? instance.GetType() : null;
            while (type != null)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return field.GetValue(instance);
                type = type.BaseType;
            }
            return null;
        }

        private static void AppendUnityText(StringBuilder builder, Text[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                Text text = texts[i];
                if (text == null || !text.gameObject.activeInHierarchy || string.IsNullOrWhiteSpace(text.text)) continue;
                AppendText(builder, text.text);
            }
        }

        private static void AppendTmpText(StringBuilder builder, TMP_Text[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text == null || !text.gameObject.activeInHierarchy || string.IsNullOrWhiteSpace(text.text)) continue;
                AppendText(builder, text.text);
            }
        }

        private static void AppendImageNames(StringBuilder builder, Image[] images)
        {
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null || !image.gameObject.activeInHierarchy || image.sprite == null) continue;
                AppendText(builder, image.sprite.name);
            }
        }

        private static void AppendText(StringBuilder builder, string text)
        {
            string clean = Clean(text);
            if (clean.Length == 0) return;
            if (builder.Length > 0) builder.Append(' ');
            builder.Append(clean);
        }

        public static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // The literal backslash-n sequence found in game strings is replaced before real
            // newlines. Underscores and hyphens become spaces so object names read as words.
            string value = text.Replace("\\n", " ")
                               .Replace("\r", " ")
                               .Replace("\n", " ")
                               .Replace("\t", " ")
                               .Replace("Utage.TextData", string.Empty)
                               .Replace("Utage TextData", string.Empty)
                               .Replace("(Clone)", string.Empty)
                               .Replace("_", " ")
                               .Replace("-", " ")
                               .Trim();
            // Strips rich-text tags such as <color=#fff>, then squeezes the runs of spaces left
            // behind.
            value = Regex.Replace(value, "<[^>]*>", string.Empty);
            value = value.Trim();
            while (value.Contains("  ")) value = value.Replace("  ", " ");
            return value;
        }
    }
}
