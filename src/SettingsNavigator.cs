/*
 * Drives keyboard navigation and spoken feedback for the game's settings screen, organised into
 * six groups of entries. Update polls the arrow and page keys into pending fields, and LateUpdate
 * applies at most one of them per frame: switching group, moving within a group, or changing a
 * value. Refresh runs every 0.2 seconds to rebuild the item list from the active config behaviour,
 * read by reflection, and from on-screen buttons with known labels. Each announcement rebuilds its
 * spoken text from the live control, so a value reads correctly straight after it changes. When
 * the settings screen disappears, the state is cleared and UiReturnRestorer is asked to restore
 * the earlier UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    internal sealed class SettingsNavigator
    {
        /// <summary>
        /// The declaration order is the Page Up/Page Down order, and each group's number is what
        /// _groupIndex holds.
        /// </summary>
        private enum SettingGroup
        {
            Language,
            Display,
            Options,
            Sound,
            Voice,
            Commands
        }

        /// <summary>
        /// Wraps one navigable entry. Only the fields that match its kind of control are set:
        /// Toggle, Dropdown or Slider for value controls, or the two buttons for the language
        /// stepper. Command entries put their own Button in LeftOrButton.
        /// </summary>
        private sealed class SettingItem
        {
            public readonly SettingGroup Group;
            public readonly string Label;
            public readonly Selectable Selectable;
            public readonly Toggle Toggle;
            public readonly Dropdown Dropdown;
            public readonly Slider Slider;
            public readonly Button LeftOrButton;
            public readonly Button RightButton;

            public SettingItem(SettingGroup group, string label, Selectable selectable, Toggle toggle, Dropdown dropdown, Slider slider, Button leftOrButton, Button rightButton)
            {
                Group = group;
                Label = label;
                Selectable = selectable;
                Toggle = toggle;
                Dropdown = dropdown;
                Slider = slider;
                LeftOrButton = leftOrButton;
                RightButton = rightButton;
            }
        }

        /// <summary>
        /// Must equal the number of SettingGroup members, because _groupIndex is cast straight to
        /// the enum and wrapped with this count.
        /// </summary>
        private const int GroupCount = 6;
        /// <summary>
        /// Every usable entry found by the latest Refresh, in the order it was added. That order is
        /// also the order within each group.
        /// </summary>
        private readonly List<SettingItem> _items = new List<SettingItem>();
        /// <summary>
        /// Scratch subset rebuilt by FillGroupItems. GetCurrentItem, ClampToValidGroup and the move
        /// methods all overwrite it, so it only holds the current group right after one of those
        /// calls.
        /// </summary>
        private readonly List<SettingItem> _groupItems = new List<SettingItem>();
        private float _nextRefreshTime;
        private int _groupIndex;
        private int _indexInGroup;
        /// <summary>
        /// The pending fields are set by Update and consumed and zeroed by LateUpdate in the same
        /// frame; zero means nothing is pending.
        /// </summary>
        private int _pendingVertical;
        private int _pendingGroup;
        private int _pendingAdjust;
        /// <summary>
        /// Zero means no deferred re-announcement is pending; otherwise it holds the unscaled time
        /// at which LateUpdate should re-read and announce the current item.
        /// </summary>
        private float _pendingReannounceTime;
        private bool _isActive;
        /// <summary>
        /// Records whether the first announcement has already been made for this opening of the
        /// screen, so that Refresh announces only on the transition to active.
        /// </summary>
        private bool _wasActive;
        /// <summary>
        /// Holds the last logged scan text, so that repeated scans are logged only when an entry or
        /// its displayed value changes.
        /// </summary>
        private string _lastLoggedSignature = string.Empty;

        public bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>
        /// Setting _nextRefreshTime to zero makes the next Update scan at once rather than waiting
        /// out the 0.2 second interval.
        /// </summary>
        public void Reset()
        {
            _items.Clear();
            _groupItems.Clear();
            _groupIndex = 0;
            _indexInGroup = 0;
            _pendingVertical = 0;
            _pendingGroup = 0;
            _pendingAdjust = 0;
            _pendingReannounceTime = 0f;
            _isActive = false;
            _wasActive = false;
            _lastLoggedSignature = string.Empty;
            _nextRefreshTime = 0f;
        }

        public void Update()
        {
            // Runs even while inactive, because this scan is the only way the navigator notices
            // the settings screen opening.
            if (Time.unscaledTime >= _nextRefreshTime)
            {
                Refresh();
            }

            if (!_isActive)
            {
                return;
            }

            // The else-if chain records only one key per frame; when keys are pressed together,
            // earlier branches win, for example Up over Page Down.
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                _pendingVertical = -1;
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                _pendingVertical = 1;
            }
            else if (Input.GetKeyDown(KeyCode.PageUp))
            {
                _pendingGroup = -1;
            }
            else if (Input.GetKeyDown(KeyCode.PageDown))
            {
                _pendingGroup = 1;
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                _pendingAdjust = -1;
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                _pendingAdjust = 1;
            }
        }

        /// <summary>
        /// Key handling is deferred to LateUpdate, after the game's own Update logic has run this
        /// frame.
        /// </summary>
        public void LateUpdate()
        {
            if (!_isActive)
            {
                return;
            }

            // Only one action runs per frame, in this priority. A deferred re-announcement waits
            // for a frame with no pending key.
            if (_pendingGroup != 0)
            {
                MoveGroup(_pendingGroup);
                _pendingGroup = 0;
            }
            else if (_pendingVertical != 0)
            {
                MoveInGroup(_pendingVertical);
                _pendingVertical = 0;
            }
            else if (_pendingAdjust != 0)
            {
                AdjustCurrent(_pendingAdjust);
                _pendingAdjust = 0;
            }
            else if (_pendingReannounceTime > 0f && Time.unscaledTime >= _pendingReannounceTime)
            {
                // Clearing the time before Refresh ensures the announcement fires only once.
                _pendingReannounceTime = 0f;
                Refresh();
                SelectAndAnnounce(GetCurrentItem());
            }
            else
            {
                // When idle, focus is put back on the tracked item every frame if something else
                // has taken the selection.
                RestoreSelectionIfNeeded();
            }
        }

        private void Refresh()
        {
            // Schedules the next periodic scan. Move and adjust calls also run Refresh, and each
            // of those pushes this time back as well.
            _nextRefreshTime = Time.unscaledTime + 0.2f;
            _items.Clear();
            MonoBehaviour config = FindActiveConfig();
            _isActive = config != null;

            if (!_isActive)
            {
                // Teardown happens only when the screen had been active. If the config was never
                // found, nothing is requested.
                if (_wasActive)
                {
                    UiReturnRestorer.Request("settings closed");
                    Reset();
                }

                return;
            }

            AddConfigItems(config);
            AddBottomItems();
            LogSnapshot();

            // Finding the config but no usable entries counts as inactive. _wasActive is left
            // unchanged here, so no restore is requested for this case.
            if (_items.Count == 0)
            {
                _isActive = false;
                return;
            }

            // Keeps _groupIndex on a non-empty group, because entries can vanish between scans.
            ClampToValidGroup();

            if (!_wasActive)
            {
                SelectAndAnnounce(GetCurrentItem());
            }

            _wasActive = true;
        }

        /// <summary>
        /// Reads the config's UI fields by name, including non-public ones. A field that is missing
        /// or has the wrong type yields null, and AddItem then drops that entry. The calls below
        /// therefore fix each group's contents and their order.
        /// </summary>
        private void AddConfigItems(MonoBehaviour config)
        {
            Button languageLeft = GetFieldValue(config, "ChangeLanguageLeft") as Button;
            Button languageRight = GetFieldValue(config, "ChangeLanguageRight") as Button;
            Dropdown resolutionDropdown = GetFieldValue(config, "resolutionDrop") as Dropdown;
            Toggle fullscreenToggle = GetFieldValue(config, "checkFullscreen") as Toggle;
            Toggle skipUnreadToggle = GetFieldValue(config, "checkSkipUnread") as Toggle;
            Toggle stopSkipToggle = GetFieldValue(config, "checkStopSkipInSelection") as Toggle;
            Toggle hideOnVoiceToggle = GetFieldValue(config, "checkHideMessageWindowOnPlyaingVoice") as Toggle;

            // The language entry is registered under its left button, so it only appears while
            // that button is usable. Both buttons are kept for AdjustCurrent.
            AddItem(SettingGroup.Language, "语言，" + GetLanguageText(config), languageLeft, null, null, null, languageLeft, languageRight);
            // This toggle's label names a mode instead of an on/off state; GetCurrentLabel repeats
            // the same wording.
            AddItem(SettingGroup.Display, "画面模式，" + (fullscreenToggle != null && fullscreenToggle.isOn ? "全屏" : "窗口模式"), fullscreenToggle, fullscreenToggle, null, null, null, null);
            AddItem(SettingGroup.Display, "分辨率，" + GetResolutionText(config, resolutionDropdown), resolutionDropdown, null, resolutionDropdown, null, null, null);
            AddItem(SettingGroup.Options, "快进模式，" + (skipUnreadToggle != null && skipUnreadToggle.isOn ? "跳过全部" : "跳过已读"), skipUnreadToggle, skipUnreadToggle, null, null, null, null);
            AddItem(SettingGroup.Options, "遇到选项停止快进，" + GetToggleState(stopSkipToggle), stopSkipToggle, stopSkipToggle, null, null, null, null);
            AddItem(SettingGroup.Options, "文字显示速度，" + GetSliderPercent(GetFieldValue(config, "sliderMessageSpeed") as Slider), GetFieldValue(config, "sliderMessageSpeed") as Selectable, null, null, GetFieldValue(config, "sliderMessageSpeed") as Slider, null, null);
            AddItem(SettingGroup.Options, "自动播放速度，" + GetSliderPercent(GetFieldValue(config, "sliderAutoBrPageSpeed") as Slider), GetFieldValue(config, "sliderAutoBrPageSpeed") as Selectable, null, null, GetFieldValue(config, "sliderAutoBrPageSpeed") as Slider, null, null);
            AddItem(SettingGroup.Options, "窗口透明度，" + GetSliderPercent(GetFieldValue(config, "sliderMessageWindowTransparency") as Slider), GetFieldValue(config, "sliderMessageWindowTransparency") as Selectable, null, null, GetFieldValue(config, "sliderMessageWindowTransparency") as Slider, null, null);
            AddItem(SettingGroup.Sound, "总音量，" + GetSliderPercent(GetFieldValue(config, "sliderSoundMasterVolume") as Slider), GetFieldValue(config, "sliderSoundMasterVolume") as Selectable, null, null, GetFieldValue(config, "sliderSoundMasterVolume") as Slider, null, null);
            AddItem(SettingGroup.Sound, "音乐音量，" + GetSliderPercent(GetFieldValue(config, "sliderBgmVolume") as Slider), GetFieldValue(config, "sliderBgmVolume") as Selectable, null, null, GetFieldValue(config, "sliderBgmVolume") as Slider, null, null);
            AddItem(SettingGroup.Sound, "音效音量，" + GetSliderPercent(GetFieldValue(config, "sliderSeVolume") as Slider), GetFieldValue(config, "sliderSeVolume") as Selectable, null, null, GetFieldValue(config, "sliderSeVolume") as Slider, null, null);
            AddItem(SettingGroup.Sound, "环境音量，" + GetSliderPercent(GetFieldValue(config, "sliderAmbienceVolume") as Slider), GetFieldValue(config, "sliderAmbienceVolume") as Selectable, null, null, GetFieldValue(config, "sliderAmbienceVolume") as Slider, null, null);
            AddItem(SettingGroup.Sound, "语音音量，" + GetSliderPercent(GetFieldValue(config, "sliderVoiceVolume") as Slider), GetFieldValue(config, "sliderVoiceVolume") as Selectable, null, null, GetFieldValue(config, "sliderVoiceVolume") as Slider, null, null);
            AddItem(SettingGroup.Voice, "播放语音时隐藏文本框，" + GetToggleState(hideOnVoiceToggle), hideOnVoiceToggle, hideOnVoiceToggle, null, null, null, null);
        }

        private void AddBottomItems()
        {
            // FindObjectsOfTypeAll also returns inactive objects, so IsUsable does the visibility
            // filtering. Entries are added in the order this array returns them.
            Selectable[] selectables = Resources.FindObjectsOfTypeAll<Selectable>();
            for (int i = 0; i < selectables.Length; i++)
            {
                Selectable selectable = selectables[i];
                if (!IsUsable(selectable))
                {
                    continue;
                }

                string label = UiLabelReader.GetLabel(selectable.gameObject);
                // Matches cleaned labels exactly, so a label with any extra text is not picked up
                // as a command.
                if (label == "重置设置" || label == "结束游戏" || label == "回到标题" || label == "返回")
                {
                    AddItem(SettingGroup.Commands, label, selectable, null, null, null, selectable as Button, null);
                }
            }
        }

        /// <summary>
        /// Rejects null, unusable or blank-labelled controls. It also rejects any selectable
        /// already listed, so the first registration of a control wins. For example, a config
        /// control whose label matches a command label keeps its config group.
        /// </summary>
        private void AddItem(SettingGroup group, string label, Selectable selectable, Toggle toggle, Dropdown dropdown, Slider slider, Button leftOrButton, Button rightButton)
        {
            if (selectable == null || !IsUsable(selectable) || string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Selectable == selectable)
                {
                    return;
                }
            }

            _items.Add(new SettingItem(group, label, selectable, toggle, dropdown, slider, leftOrButton, rightButton));
        }

        private void MoveGroup(int direction)
        {
            // Rescans first, so the group search below sees current visibility.
            Refresh();
            // Steps on in the same direction past empty groups, so Page Up can move back past a
            // group with no usable entries. ClampToValidGroup only acts when every group is empty.
            for (int attempts = 0; attempts < GroupCount; attempts++)
            {
                _groupIndex = Wrap(_groupIndex + direction, GroupCount);
                FillGroupItems(GetCurrentGroup());
                if (_groupItems.Count > 0) break;
            }
            // A group change always lands on the group's first entry.
            _indexInGroup = 0;
            ClampToValidGroup();
            AnnounceGroup();
            SelectAndAnnounce(GetCurrentItem());
        }

        /// <summary>
        /// Moves wrap within the group: Down on the last entry goes to the first, and Up on the
        /// first goes to the last.
        /// </summary>
        private void MoveInGroup(int direction)
        {
            Refresh();
            FillGroupItems(GetCurrentGroup());
            if (_groupItems.Count == 0)
            {
                return;
            }

            // Wrap returns -1 when the count is zero, which the early return above prevents here.
            _indexInGroup = Wrap(_indexInGroup + direction, _groupItems.Count);
            SelectAndAnnounce(_groupItems[_indexInGroup]);
        }

        private void AdjustCurrent(int direction)
        {
            // GetCurrentItem works on the list from the last scan; Refresh only runs after the
            // change is made.
            SettingItem item = GetCurrentItem();
            if (item == null)
            {
                return;
            }

            if (item.Slider != null)
            {
                // One step is a twentieth of the slider's span, with at least 0.01. For a slider
                // from 0 to 1, that is 0.05, so a value of 0.5 moves to 0.55 and is announced as
                // 55%.
                float range = Mathf.Max((item.Slider.maxValue - item.Slider.minValue) / 20f, 0.01f);
                item.Slider.value = Mathf.Clamp(item.Slider.value + range * direction, item.Slider.minValue, item.Slider.maxValue);
            }
            else if (item.Dropdown != null)
            {
                // The options list is read through reflection and treated as a non-generic IList,
                // so only its count is used.
                IList optionList = typeof(Dropdown).GetProperty("options").GetValue(item.Dropdown, null) as IList;
                int count = optionList != null ? optionList.Count : 0;
                if (count > 0)
                {
                    // Clamps instead of wrapping, so presses at either end of the list have no
                    // effect.
                    item.Dropdown.value = Mathf.Clamp(item.Dropdown.value + direction, 0, count - 1);
                    item.Dropdown.RefreshShownValue();
                }
            }
            else if (item.RightButton != null || (item.LeftOrButton != null && item.Group == SettingGroup.Language))
            {
                Button button = direction < 0 ? item.LeftOrButton : item.RightButton;
                if (button != null)
                {
                    // The click happens now, but the label is read again only after 0.15 seconds,
                    // in LateUpdate. The early return skips the immediate re-announce below.
                    button.onClick.Invoke();
                    _pendingReannounceTime = Time.unscaledTime + 0.15f;
                    return;
                }
            }
            else if (item.Toggle != null)
            {
                // Left always turns the toggle off and Right always turns it on, rather than
                // flipping it.
                item.Toggle.isOn = direction > 0;
            }

            Refresh();
            SelectAndAnnounce(GetCurrentItem());
        }

        /// <summary>
        /// Compares against the selectable that owns the selected object, so a focused child such
        /// as a slider handle still counts as the item. Reselecting here makes no announcement.
        /// </summary>
        private void RestoreSelectionIfNeeded()
        {
            SettingItem item = GetCurrentItem();
            if (item == null || EventSystem.current == null)
            {
                return;
            }

            GameObject current = EventSystem.current.currentSelectedGameObject;
            Selectable selected = current != null ? current.GetComponentInParent<Selectable>() : null;
            if (selected != item.Selectable)
            {
                EventSystem.current.SetSelectedGameObject(item.Selectable.gameObject);
            }
        }

        /// <summary>
        /// Has side effects: it may move _groupIndex to a non-empty group, it refills _groupItems
        /// and it clamps _indexInGroup. It returns null only when every group is empty.
        /// </summary>
        private SettingItem GetCurrentItem()
        {
            ClampToValidGroup();
            FillGroupItems(GetCurrentGroup());
            if (_groupItems.Count == 0)
            {
                return null;
            }

            _indexInGroup = Mathf.Clamp(_indexInGroup, 0, _groupItems.Count - 1);
            return _groupItems[_indexInGroup];
        }

        private void SelectAndAnnounce(SettingItem item)
        {
            if (item == null)
            {
                return;
            }

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(item.Selectable.gameObject);
            }

            // Feedback goes to three places: the EventSystem selection, NativeUiFeedback, and
            // speech plus a log line, all using the same freshly built label.
            NativeUiFeedback.NotifyFocus(item.Selectable.gameObject);
            ScreenReader.Say(GetCurrentLabel(item), true);
            Main.Log.LogInfo("Settings item: " + GetCurrentLabel(item));
        }

        private void AnnounceGroup()
        {
            ScreenReader.Say("设置类型：" + GetGroupName(GetCurrentGroup()), true);
        }

        /// <summary>
        /// Builds the spoken text from the control's current value instead of the value stored at
        /// scan time. StripAfterComma takes the name part from before the full-width comma that
        /// AddConfigItems puts after each name.
        /// </summary>
        private string GetCurrentLabel(SettingItem item)
        {
            if (item.Slider != null)
            {
                return StripAfterComma(item.Label) + "，" + GetSliderPercent(item.Slider);
            }

            if (item.Dropdown != null)
            {
                // The config is looked up again here because SettingItem does not store it.
                return StripAfterComma(item.Label) + "，" + GetResolutionText(FindActiveConfig(), item.Dropdown);
            }

            if (item.Toggle != null)
            {
                // The two mode toggles keep the mode wording that AddConfigItems gives them.
                string name = StripAfterComma(item.Label);
                if (name == "画面模式") return name + "，" + (item.Toggle.isOn ? "全屏" : "窗口模式");
                if (name == "快进模式") return name + "，" + (item.Toggle.isOn ? "跳过全部" : "跳过已读");
                return name + "，" + GetToggleState(item.Toggle);
            }

            if (item.Group == SettingGroup.Language)
            {
                // Language has no value control, so the text is read back from the config each
                // time.
                return "语言，" + GetLanguageText(FindActiveConfig());
            }

            // Command entries have no comma-separated value, so their stored label is spoken
            // unchanged.
            return item.Label;
        }

        /// <summary>
        /// Walks forward from the current group for up to GroupCount steps, resetting the in-group
        /// index at each step. If all groups are empty, _groupIndex returns to where it started.
        /// </summary>
        private void ClampToValidGroup()
        {
            for (int attempts = 0; attempts < GroupCount; attempts++)
            {
                SettingGroup group = (SettingGroup)_groupIndex;
                FillGroupItems(group);
                if (_groupItems.Count > 0)
                {
                    return;
                }

                _groupIndex = Wrap(_groupIndex + 1, GroupCount);
                _indexInGroup = 0;
            }
        }

        private void FillGroupItems(SettingGroup group)
        {
            _groupItems.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Group == group)
                {
                    _groupItems.Add(_items[i]);
                }
            }
        }

        private SettingGroup GetCurrentGroup()
        {
            return (SettingGroup)_groupIndex;
        }

        /// <summary>
        /// Returns the first active behaviour whose runtime type's full name matches exactly, so a
        /// namespaced type of the same short name would not match. FindObjectsOfTypeAll returns
        /// inactive objects too, which the activeInHierarchy check filters out.
        /// </summary>
        private static MonoBehaviour FindActiveConfig()
        {
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.gameObject == null || !behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (behaviour.GetType().FullName == "UtageUguiConfig")
                {
                    return behaviour;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up the base types because Type.GetField does not return private fields declared on
        /// a base class. Null input or a name that is never found gives null.
        /// </summary>
        private static object GetFieldValue(object instance, string fieldName)
        {
            Type type = instance != null ? instance.GetType() : null;
            while (type != null)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(instance);
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Tries the config's Config.SettingLanguage property first and maps it to a display name.
        /// Otherwise it looks for a visible language name under the config, and if that also fails
        /// it returns the placeholder string used for missing values.
        /// </summary>
        private static string GetLanguageText(MonoBehaviour config)
        {
            if (config == null)
            {
                config = FindActiveConfig();
            }

            object configValue = GetPropertyValue(config, "Config");
            object language = GetPropertyValue(configValue, "SettingLanguage");
            if (language != null)
            {
                return MapLanguageName(language.ToString());
            }

            string text = FindVisibleText(config, IsLanguageText);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return "未知";
        }

        private static string GetDropdownValue(Dropdown dropdown)
        {
            if (dropdown != null && dropdown.captionText != null && !string.IsNullOrWhiteSpace(dropdown.captionText.text))
            {
                return UiLabelReader.Clean(dropdown.captionText.text);
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the dropdown caption only if it looks like a resolution. Otherwise it searches
        /// visible text under the config, then all visible Text objects in the scene, and finally
        /// falls back to the placeholder.
        /// </summary>
        private static string GetResolutionText(MonoBehaviour config, Dropdown dropdown)
        {
            string value = GetDropdownValue(dropdown);
            if (!string.IsNullOrWhiteSpace(value) && IsResolutionText(value))
            {
                return value;
            }

            value = FindVisibleText(config, IsResolutionText);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = FindVisibleText(null, IsResolutionText);
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return "未知";
        }

        private static string FindVisibleText(MonoBehaviour root, Func<string, bool> predicate)
        {
            // Without a root, every loaded Text is scanned; the activeInHierarchy check below then
            // limits the search to visible objects.
            Text[] texts = root != null ? root.GetComponentsInChildren<Text>(false) : Resources.FindObjectsOfTypeAll<Text>();
            for (int i = 0; i < texts.Length; i++)
            {
                Text text = texts[i];
                if (text == null || text.gameObject == null || !text.gameObject.activeInHierarchy)
                {
                    continue;
                }

                string value = UiLabelReader.Clean(text.text);
                if (!string.IsNullOrWhiteSpace(value) && predicate(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static bool IsLanguageText(string text)
        {
            return text == "简体中文" || text == "繁體中文" || text == "繁体中文" || text.Equals("English", StringComparison.OrdinalIgnoreCase) || text == "日本語";
        }

        /// <summary>
        /// Known enum names are matched ignoring case. Any other non-blank name is spoken as it is,
        /// so a new language still reads out.
        /// </summary>
        private static string MapLanguageName(string languageName)
        {
            if (string.Equals(languageName, "SimpleCN", StringComparison.OrdinalIgnoreCase))
            {
                return "简体中文";
            }

            if (string.Equals(languageName, "TraditionalCN", StringComparison.OrdinalIgnoreCase))
            {
                return "繁体中文";
            }

            if (string.Equals(languageName, "English", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            if (string.Equals(languageName, "Japanese", StringComparison.OrdinalIgnoreCase))
            {
                return "日本語";
            }

            if (!string.IsNullOrWhiteSpace(languageName))
            {
                return languageName;
            }

            return "未知";
        }

        private static object GetPropertyValue(object instance, string propertyName)
        {
            Type type = instance != null ? instance.GetType() : null;
            while (type != null)
            {
                PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    return property.GetValue(instance, null);
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Checks only for a lowercase x and at least one digit. "1920x1080" passes, while
        /// "1920×1080" written with the multiplication sign fails.
        /// </summary>
        private static bool IsResolutionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.IndexOf('x') < 0)
            {
                return false;
            }

            bool hasDigit = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsDigit(text[i]))
                {
                    hasDigit = true;
                    break;
                }
            }

            return hasDigit;
        }

        private static string GetToggleState(Toggle toggle)
        {
            if (toggle == null)
            {
                return "未知";
            }

            return toggle.isOn ? "开启" : "关闭";
        }

        private static string GetSliderPercent(Slider slider)
        {
            if (slider == null)
            {
                return "未知";
            }

            // Uses normalizedValue, so the range does not matter. For example, 3 on a 0–10 slider
            // gives 0.3, which is spoken as 30%.
            return Mathf.RoundToInt(slider.normalizedValue * 100f) + "%";
        }

        /// <summary>
        /// A control counts as usable only if it is active, enabled and interactable, and no parent
        /// CanvasGroup is hidden (alpha at or below 0.01) or non-interactable.
        /// </summary>
        private static bool IsUsable(Selectable selectable)
        {
            if (selectable == null || selectable.gameObject == null || !selectable.gameObject.activeInHierarchy || !selectable.IsActive() || !selectable.IsInteractable())
            {
                return false;
            }

            CanvasGroup[] groups = selectable.GetComponentsInParent<CanvasGroup>(false);
            for (int i = 0; i < groups.Length; i++)
            {
                if (groups[i].alpha <= 0.01f || !groups[i].interactable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Splits on the full-width comma only; an ASCII comma is left as part of the name.
        /// </summary>
        private static string StripAfterComma(string label)
        {
            int index = label.IndexOf('，');
            if (index < 0)
            {
                return label;
            }

            return label.Substring(0, index);
        }

        /// <summary>
        /// Wraps by a single step. -1 becomes count-1, and any value at or above count becomes 0,
        /// so callers pass only ±1 moves. A count of zero returns -1.
        /// </summary>
        private static int Wrap(int value, int count)
        {
            if (count <= 0)
            {
                return -1;
            }

            if (value < 0)
            {
                return count - 1;
            }

            if (value >= count)
            {
                return 0;
            }

            return value;
        }

        private static string GetGroupName(SettingGroup group)
        {
            if (group == SettingGroup.Language)
            {
                return "语言";
            }

            if (group == SettingGroup.Display)
            {
                return "画面";
            }

            if (group == SettingGroup.Options)
            {
                return "选项";
            }

            if (group == SettingGroup.Sound)
            {
                return "声音";
            }

            if (group == SettingGroup.Voice)
            {
                return "中断语音";
            }

            // Commands is the only group that reaches this fallback.
            return "底部命令";
        }

        /// <summary>
        /// The signature includes each entry's label with the value it had at scan time. A value
        /// change therefore produces a new log line, while the 0.2 second rescans of an unchanged
        /// screen are not logged again.
        /// </summary>
        private void LogSnapshot()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("items=");
            sb.Append(_items.Count);
            for (int i = 0; i < _items.Count; i++)
            {
                sb.Append("; ");
                sb.Append(i + 1);
                sb.Append("=");
                sb.Append(GetGroupName(_items[i].Group));
                sb.Append("/");
                sb.Append(_items[i].Label);
            }

            string signature = sb.ToString();
            if (signature == _lastLoggedSignature)
            {
                return;
            }

            _lastLoggedSignature = signature;
            Main.Log.LogInfo("Settings scan: " + signature);
        }
    }
}
