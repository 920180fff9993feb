/*
 * Adds screen-reader output to the game through BepInEx. Harmony patches announce dialog lines and
 * affinity-related script commands, and react to button presses and submits, while navigator
 * objects read and move UI focus each frame. Main builds the navigators in Awake, applies every
 * patch class, and clears the navigators' and readers' state on each scene load. Each frame the
 * bottom-menu hotkey is checked first, then the readers run in a fixed priority chain, and
 * LateUpdate gives the late work to the first reader in that chain that reports itself active.
 * BottomMenuNavigator finds the in-story bottom menu buttons by label, orders them and steps
 * through them with the arrow keys; its static hook lets the submit patch swallow the close item's
 * submit and return focus to the story instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZangHuaAccessibilityMod
{
    /// <summary>
    /// The same identifier is used as the Harmony instance id in ApplyPatches.
    /// </summary>
    [BepInPlugin("ZangHuaAccessibilityMod", "ZangHuaAccessibilityMod", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake, so the patch classes and navigators can log through it; it is
        /// null before that.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Held on the instance so OnSceneLoaded, Update and LateUpdate all reach the same
        /// navigator; its constructor also stores itself as the static instance that SuppressSubmit
        /// reads.
        /// </summary>
        private BottomMenuNavigator _bottomMenuNavigator;
        private MainMenuNavigator _mainMenuNavigator;
        private SettingsNavigator _settingsNavigator;
        private NameInputNavigator _nameInputNavigator;
        private UiFocusReader _uiFocusReader;

        private void Awake()
        {
            Log = Logger;
            // The readers are initialized before ApplyPatches, so a patched method that runs right
            // after patching finds them ready.
            ScreenReader.Initialize();
            DialogTextReader.Initialize();
            // This object must be constructed here, because the submit patch reaches the navigator
            // only through the static instance its constructor records.
            _bottomMenuNavigator = new BottomMenuNavigator();
            _mainMenuNavigator = new MainMenuNavigator();
            _settingsNavigator = new SettingsNavigator();
            _nameInputNavigator = new NameInputNavigator();
            _uiFocusReader = new UiFocusReader();
            ApplyPatches();
            // Subscribed after the navigators exist, so every later scene load resets the objects
            // built above.
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo("Accessibility mod loaded.");
        }

        /// <summary>
        /// Each patch class is applied on its own, so one whose target this game build lacks is
        /// logged and skipped while the others still apply.
        /// </summary>
        private static void ApplyPatches()
        {
            Harmony harmony = new Harmony("ZangHuaAccessibilityMod");
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Main).Assembly))
            {
                // Only classes marked directly with HarmonyPatch are processed; the inherit flag
                // is false, so attributes on base classes are not considered.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try
                {
                    // Any exception thrown while processing this class is caught below, so the
                    // loop goes on and later classes are still patched.
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Patch " + type.Name + " was not applied: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A new scene replaces the UI objects the navigators held, so all cached items, indices
        /// and timers are dropped. DialogTextReader is initialized again so that a first line
        /// matching the old scene's last line is not skipped as a duplicate.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _bottomMenuNavigator.Reset();
            _mainMenuNavigator.Reset();
            _settingsNavigator.Reset();
            _nameInputNavigator.Reset();
            _uiFocusReader.Reset();
            MessagePanelReader.Reset();
            SelectionReader.Reset();
            UiReturnRestorer.Reset();
            EndCreditsReader.Reset();
            DialogTextReader.Initialize();
        }

        /// <summary>
        /// The readers are tried in priority order; a reader runs only while none before it is
        /// active, so one key press drives one screen.
        /// </summary>
        private void Update()
        {
            // Runs outside the priority chain, so the back-quote key is checked even when a
            // higher-priority reader is active and the bottom menu's own Update is skipped.
            _bottomMenuNavigator.HandleHotkey();
            UpdateReaders();
            // These two run every frame, whichever reader is active.
            UiReturnRestorer.Update();
            EndCreditsReader.Update();
        }

        /// <summary>
        /// Order sets precedence. Each reader's Update runs, and only if it then reports inactive
        /// does the next one get a turn. For example, while a message panel is showing, the bottom
        /// menu's arrow keys are not read that frame, and _uiFocusReader runs only when every
        /// reader before it is inactive.
        /// </summary>
        private void UpdateReaders()
        {
            MessagePanelReader.Update();
            if (MessagePanelReader.IsActive) return;
            _settingsNavigator.Update();
            if (_settingsNavigator.IsActive) return;
            _nameInputNavigator.Update();
            if (_nameInputNavigator.IsActive) return;
            _bottomMenuNavigator.Update();
            if (_bottomMenuNavigator.IsActive) return;
            SelectionReader.Update();
            if (SelectionReader.IsActive) return;
            _mainMenuNavigator.Update();
            if (_mainMenuNavigator.IsActive) return;
            _uiFocusReader.Update();
        }

        private void LateUpdate()
        {
            // Mirrors the chain in UpdateReaders using the IsActive values left after Update, so
            // exactly one reader's LateUpdate runs each frame and it is the same reader that
            // handled input.
            if (MessagePanelReader.IsActive) MessagePanelReader.LateUpdate();
            else if (_settingsNavigator.IsActive) _settingsNavigator.LateUpdate();
            else if (_nameInputNavigator.IsActive) _nameInputNavigator.LateUpdate();
            else if (_bottomMenuNavigator.IsActive) _bottomMenuNavigator.LateUpdate();
            else if (SelectionReader.IsActive) SelectionReader.LateUpdate();
            else if (_mainMenuNavigator.IsActive) _mainMenuNavigator.LateUpdate();
            else _uiFocusReader.LateUpdate();
        }
    }

    /// <summary>
    /// Postfix on the message window's text-changed handler that speaks the speaker name and line,
    /// dropping an identical line repeated within one second.
    /// </summary>
    [HarmonyPatch]
    internal static class DialogTextReader
    {
        /// <summary>
        /// Last spoken text and the unscaled time it was spoken; both are used only for the
        /// duplicate check.
        /// </summary>
        private static string _lastAnnouncement = string.Empty;
        private static float _lastAnnouncementTime;

        public static void Initialize()
        {
            _lastAnnouncement = string.Empty;
            _lastAnnouncementTime = 0f;
        }

        /// <summary>
        /// Returns null when the type or the method is absent, leaving dialog reading off for this
        /// game build; the warning records which lookup failed.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type advMessageWindowType = AccessTools.TypeByName("Utage.AdvUguiMessageWindow");
            if (advMessageWindowType == null)
            {
                Main.Log.LogWarning("Utage.AdvUguiMessageWindow was not found. Dialog text reading is disabled.");
                return null;
            }

            MethodInfo method = AccessTools.Method(advMessageWindowType, "OnTextChanged");
            if (method == null)
                Main.Log.LogWarning("Utage.AdvUguiMessageWindow.OnTextChanged was not found. Dialog text reading is disabled.");
            return method;
        }

        /// <summary>
        /// __0 is the patched method's first argument, the message window, typed as object because
        /// its type is known only by name. Exceptions are logged and swallowed so a reader failure
        /// does not propagate into the game's call.
        /// </summary>
        private static void Postfix(object __0)
        {
            try
            {
                AnnounceMessageWindow(__0);
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("Dialog text reader failed: " + ex.Message);
            }
        }

        private static void AnnounceMessageWindow(object advMessageWindow)
        {
            if (advMessageWindow == null) return;

            // Every value is read by reflection, and Clean turns null into empty, so a missing
            // member yields empty text instead of throwing.
            string name = Clean(GetStringProperty(advMessageWindow, "NameText"));
            object textData = GetProperty(advMessageWindow, "Text");
            // The text comes from the first non-blank source in this order: NoneMetaString, then
            // OriginalText, then the object's ToString.
            string text = Clean(GetStringProperty(textData, "NoneMetaString"));
            if (string.IsNullOrWhiteSpace(text)) text = Clean(GetStringProperty(textData, "OriginalText"));
            if (string.IsNullOrWhiteSpace(text) && textData != null)
            {
                // If ToString returns one of the two forms of the type name, the fallback is
                // dropped, so the class name itself is never read aloud.
                string fallback = Clean(textData.ToString());
                if (!string.Equals(fallback, "Utage.TextData", StringComparison.Ordinal) &&
                    !string.Equals(fallback, "Utage TextData", StringComparison.Ordinal))
                    text = fallback;
            }
            if (string.IsNullOrWhiteSpace(text)) return;

            // The name is joined with a full-width colon. For name "A" and text "hi" the
            // announcement is "A：hi"; with a blank name it is just "hi".
            string announcement = string.IsNullOrWhiteSpace(name) ? text : name + "：" + text;
            if (ShouldSkipDuplicate(announcement)) return;

            // Both fields change only after a line passes the duplicate check, so skipped repeats
            // do not extend the one-second window.
            _lastAnnouncement = announcement;
            _lastAnnouncementTime = Time.unscaledTime;
            ScreenReader.SayDialog(announcement);
            Main.Log.LogInfo("Dialog text: " + announcement);
        }

        /// <summary>
        /// A different text is always spoken; the same text is skipped only if less than one second
        /// of unscaled time has passed. If a line is spoken at 10.0 s, a repeat at 10.6 s is
        /// skipped and one at 11.1 s is spoken, because skipped repeats do not refresh the time.
        /// </summary>
        private static bool ShouldSkipDuplicate(string announcement)
        {
            if (announcement != _lastAnnouncement) return false;
            return Time.unscaledTime - _lastAnnouncementTime < 1.0f;
        }

        /// <summary>
        /// Looks up a public or non-public instance property on the runtime type. It returns null
        /// for a null instance or a missing property, so calls can be chained without checks.
        /// </summary>
        private static object GetProperty(object instance, string propertyName)
        {
            if (instance == null) return null;
            PropertyInfo property = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return property != null ? property.GetValue(instance, null) : null;
        }

        /// <summary>
        /// A value that exists but is not a string gives null, the same result as a missing
        /// property.
        /// </summary>
        private static string GetStringProperty(object instance, string propertyName)
        {
            return GetProperty(instance, propertyName) as string;
        }

        /// <summary>
        /// Shared with AffinityHintReader to turn raw text into one line of speakable text.
        /// </summary>
        internal static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // The non-greedy match removes each tag on its own, so "<b>Hi</b> there" becomes "Hi
            // there" rather than losing everything between the first < and the last >.
            string cleaned = Regex.Replace(text, "<.*?>", string.Empty);
            // The two-character sequence backslash-n, real line breaks and tabs all become spaces,
            // and the ends are trimmed. The loop that follows then collapses runs of spaces until
            // no double space remains, so "a   b" ends as "a b".
            cleaned = cleaned
                .Replace("\\n", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ")
                .Trim();
            while (cleaned.Contains("  ")) cleaned = cleaned.Replace("  ", " ");
            return cleaned;
        }
    }

    /// <summary>
    /// Prefix on the script command parameter's DoCommand that speaks a priority hint when the
    /// command's text mentions affinity-like words.
    /// </summary>
    [HarmonyPatch]
    internal static class AffinityHintReader
    {
        private static MethodBase TargetMethod()
        {
            Type commandParamType = AccessTools.TypeByName("Utage.AdvCommandParam");
            if (commandParamType == null)
            {
                Main.Log.LogWarning("AdvCommandParam was not found. Affinity hints are disabled.");
                return null;
            }

            return AccessTools.Method(commandParamType, "DoCommand");
        }

        /// <summary>
        /// Runs before the command executes, so the hint is spoken as the command is reached. The
        /// raw command text, not the cleaned message, goes to the log.
        /// </summary>
        private static void Prefix(object __instance)
        {
            try
            {
                string commandText = GetCommandText(__instance);
                if (string.IsNullOrWhiteSpace(commandText)) return;
                if (!LooksLikeAffinityChange(commandText)) return;

                string message = "提示：" + CleanAffinityText(commandText);
                ScreenReader.SayPriority(message);
                Main.Log.LogInfo("Affinity hint: " + commandText);
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("Affinity hint reader failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the text returned by a parameterless method named lode. If that method is absent
        /// or its result is blank, it joins the row's Strings with spaces; otherwise it returns
        /// empty.
        /// </summary>
        private static string GetCommandText(object command)
        {
            if (command == null) return string.Empty;

            // Only a zero-parameter lode is used, since it is invoked with no arguments.
            MethodInfo lode = command.GetType().GetMethod("lode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (lode != null && lode.GetParameters().Length == 0)
            {
                string rawText = lode.Invoke(command, null) as string;
                if (!string.IsNullOrWhiteSpace(rawText)) return DialogTextReader.Clean(rawText);
            }

            // RowData and Strings are read through GetMemberValue, which walks base types, so
            // members declared on a parent class are found too.
            object rowData = GetMemberValue(command, "RowData");
            string[] array = GetMemberValue(rowData, "Strings") as string[];
            if (array != null) return DialogTextReader.Clean(string.Join(" ", array));
            return string.Empty;
        }

        /// <summary>
        /// Chinese keywords are matched on the original text and English ones on the lower-cased
        /// copy, so "Favor" and "LOVE" also match.
        /// </summary>
        private static bool LooksLikeAffinityChange(string text)
        {
            string lower = text.ToLowerInvariant();
            return text.Contains("好感") ||
                   text.Contains("亲密") ||
                   text.Contains("羁绊") ||
                   lower.Contains("favor") ||
                   lower.Contains("favour") ||
                   lower.Contains("affection") ||
                   lower.Contains("love");
        }

        /// <summary>
        /// Order matters here: "+=" and "-=" are replaced before the bare "=", otherwise "+=" would
        /// turn into "+ 等于 ". For example, "Param好感+=5" becomes "好感 增加 5", which Prefix speaks as
        /// "提示：好感 增加 5".
        /// </summary>
        private static string CleanAffinityText(string text)
        {
            return text
                .Replace("Param", string.Empty)
                .Replace("param", string.Empty)
                .Replace("+=", " 增加 ")
                .Replace("-=", " 减少 ")
                .Replace("=", " 等于 ")
                .Trim();
        }

        /// <summary>
        /// Walks from the runtime type up through each base type, checking at each level for a
        /// non-indexed property and then a field of the given name. The first match wins, and the
        /// result is null when nothing matches or the target is null.
        /// </summary>
        private static object GetMemberValue(object target, string name)
        {
            if (target == null) return null;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);

                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target);
            }

            return null;
        }
    }

    /// <summary>
    /// Postfix on Button.Press that passes a request to UiReturnRestorer whenever a button labelled
    /// "返回" or "关闭" is pressed.
    /// </summary>
    [HarmonyPatch]
    internal static class ButtonPressPatch
    {
        private static MethodBase TargetMethod()
        {
            Type buttonType = AccessTools.TypeByName("UnityEngine.UI.Button");
            if (buttonType == null)
            {
                Main.Log.LogWarning("Button.Press patch target was not found.");
                return null;
            }

            return AccessTools.Method(buttonType, "Press");
        }

        private static void Postfix(object __instance)
        {
            try
            {
                // The instance arrives as object; anything that is not a Component, or a destroyed
                // one, which Unity's equality treats as null, is ignored.
                Component component = __instance as Component;
                if (component == null || component.gameObject == null) return;

                string label = UiLabelReader.GetLabel(component.gameObject);
                // The label match is exact against the string UiLabelReader returns.
                if (label == "返回" || label == "关闭") UiReturnRestorer.Request("button press: " + label);
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("Button press patch failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Prefix on Button.OnSubmit that can cancel a submit: returning false makes Harmony skip the
    /// original method, so the button's click does not fire.
    /// </summary>
    [HarmonyPatch]
    internal static class ButtonSubmitPatch
    {
        private static MethodBase TargetMethod()
        {
            Type buttonType = AccessTools.TypeByName("UnityEngine.UI.Button");
            Type eventDataType = AccessTools.TypeByName("UnityEngine.EventSystems.BaseEventData");
            if (buttonType == null || eventDataType == null)
            {
                Main.Log.LogWarning("Button.OnSubmit patch target was not found.");
                return null;
            }

            // Passing the parameter type selects the overload that takes BaseEventData.
            return AccessTools.Method(buttonType, "OnSubmit", new Type[] { eventDataType });
        }

        private static bool Prefix(object __instance)
        {
            try
            {
                Component component = __instance as Component;
                // Returns false only when BottomMenuNavigator claims the submit; after an
                // exception it falls through to true, so the game's submit still runs.
                if (component != null && BottomMenuNavigator.SuppressSubmit(component.gameObject)) return false;
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("Button submit patch failed: " + ex.Message);
            }

            return true;
        }
    }

    /// <summary>
    /// Tracks the bottom story menu as a sorted list of usable selectables found by label. The list
    /// is re-scanned at most every 0.15 s from Update and every frame from LateUpdate while the
    /// menu is active.
    /// </summary>
    internal sealed class BottomMenuNavigator
    {
        /// <summary>
        /// Set by the constructor so the static SuppressSubmit, called from the submit patch, can
        /// reach the live navigator; the most recently constructed navigator wins.
        /// </summary>
        private static BottomMenuNavigator _instance;
        /// <summary>
        /// Object closed by ExitToStory; a submit reaching it before _suppressSubmitUntil, which is
        /// 0.25 s after the close, is dropped.
        /// </summary>
        private static GameObject _suppressedSubmitObject;
        private static float _suppressSubmitUntil;

        /// <summary>
        /// Rebuilt from scratch on every Refresh, so an index into it is meaningful only until the
        /// next scan.
        /// </summary>
        private readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// -1 means no item is chosen; Refresh clamps it to the last item when the list shrinks.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// Arrow direction read in Update and applied in LateUpdate after the re-scan, then
        /// cleared.
        /// </summary>
        private int _pendingMove;
        /// <summary>
        /// True from the hotkey until the menu is found or the retry window ends; while it is set,
        /// an empty scan does not switch the navigator off.
        /// </summary>
        private bool _pendingOpen;
        private bool _active;
        /// <summary>
        /// Unscaled time after which open retries stop: one second after the hotkey, possibly cut
        /// shorter once the open button has been clicked.
        /// </summary>
        private float _retryUntil;
        private float _nextOpenAttemptTime;
        /// <summary>
        /// Counts TryShowMainGameUi calls during one open attempt; TryOpenOrFocus stops at 4.
        /// </summary>
        private int _openAttemptCount;
        /// <summary>
        /// Last logged scan summary, so a scan is logged only when the set of found items changes.
        /// </summary>
        private string _lastSignature = string.Empty;
        private float _restoreMainUiUntil;
        private float _nextRestoreAttemptTime;
        /// <summary>
        /// Earliest time Update will re-scan; each Refresh moves it 0.15 s ahead.
        /// </summary>
        private float _nextRefreshTime;

        public BottomMenuNavigator()
        {
            _instance = this;
        }

        public bool IsActive { get { return _active; } }

        /// <summary>
        /// Two cases swallow a submit. The first is the object closed by ExitToStory while its
        /// window lasts. The second is an active navigator whose current item is the close item,
        /// with the submit on that item's object; then the navigator leaves the menu itself before
        /// swallowing the submit.
        /// </summary>
        public static bool SuppressSubmit(GameObject gameObject)
        {
            if (gameObject == null) return false;
            if (_suppressedSubmitObject == gameObject && Time.unscaledTime <= _suppressSubmitUntil)
            {
                Main.Log.LogInfo("Bottom menu close submit suppressed after virtual close.");
                return true;
            }

            if (_instance == null || !_instance._active || !_instance.IsCurrentCloseItem()) return false;
            Item item = _instance.GetCurrentItem();
            if (item == null || item.Selectable == null || item.Selectable.gameObject != gameObject) return false;

            _instance.ExitToStory();
            Main.Log.LogInfo("Bottom menu close submit suppressed; returned to story focus instead.");
            return true;
        }

        /// <summary>
        /// Static suppression is cleared as well, since after a scene change the stored object
        /// belongs to the old scene.
        /// </summary>
        public void Reset()
        {
            _items.Clear();
            _currentIndex = -1;
            _pendingMove = 0;
            _pendingOpen = false;
            _active = false;
            _retryUntil = 0f;
            _nextOpenAttemptTime = 0f;
            _openAttemptCount = 0;
            _restoreMainUiUntil = 0f;
            _nextRestoreAttemptTime = 0f;
            _nextRefreshTime = 0f;
            _lastSignature = string.Empty;
            _suppressedSubmitObject = null;
            _suppressSubmitUntil = 0f;
        }

        /// <summary>
        /// Back-quote starts an open attempt: a one-second retry window, the index reset to the
        /// first item and one immediate try.
        /// </summary>
        public bool HandleHotkey()
        {
            if (!Input.GetKeyDown(KeyCode.BackQuote)) return false;

            _pendingOpen = true;
            _retryUntil = Time.unscaledTime + 1.0f;
            _nextOpenAttemptTime = 0f;
            _openAttemptCount = 0;
            // Starting at 0 means the first sorted item, "思绪整理" when present, is the one announced
            // on open.
            _currentIndex = 0;
            Refresh();
            TryOpenOrFocus(true);
            return true;
        }

        public void Update()
        {
            // The throttled scan keeps _items current even while the navigator is inactive; the
            // restore step and the open retries both read it.
            if (Time.unscaledTime >= _nextRefreshTime) Refresh();
            UpdateMainUiRestore();
            // Inside the window, each frame retries. On the first frame past it the attempt ends,
            // and the not-found message is spoken only if nothing was found. A successful try has
            // already cleared _pendingOpen, so this branch is skipped.
            if (_pendingOpen && Time.unscaledTime <= _retryUntil)
            {
                TryOpenOrFocus(false);
            }
            else if (_pendingOpen)
            {
                _pendingOpen = false;
                if (_items.Count == 0)
                {
                    ScreenReader.Say("未找到底部菜单", true);
                    Main.Log.LogInfo("Bottom menu hotkey: no menu items found after retry.");
                }
            }

            // The keys below are read only after the menu has been opened.
            if (!_active) return;

            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                _pendingMove = -1;
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                _pendingMove = 1;
            }

            // Enter, keypad Enter or Space on the close item leaves the menu here; on any other
            // item the key is left to the game's own submit handling.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                if (IsCurrentCloseItem()) ExitToStory();
            }
        }

        /// <summary>
        /// Re-scans every frame while active so that a move uses current positions. With no pending
        /// move, the current item is selected again if the game's focus has drifted.
        /// </summary>
        public void LateUpdate()
        {
            if (!_active) return;
            Refresh();
            // If the scan found nothing and no open is pending, Refresh has already switched the
            // navigator off.
            if (_items.Count == 0) return;

            if (_pendingMove != 0)
            {
                Move(_pendingMove);
                _pendingMove = 0;
            }
            else
            {
                RestoreSelection();
            }
        }

        /// <summary>
        /// Each call tries one step. It focuses the menu if it was found. Otherwise it clicks a
        /// usable button labelled "打开菜单", at most every 0.2 s. Failing that, it tries up to 4
        /// times, 0.2 s apart, to show the main game UI again.
        /// </summary>
        private void TryOpenOrFocus(bool announceImmediately)
        {
            Refresh();
            if (_items.Count > 0)
            {
                _pendingOpen = false;
                _active = true;
                // An index left over from before, or one past the end after a shorter scan, falls
                // back to the first item.
                if (_currentIndex < 0 || _currentIndex >= _items.Count) _currentIndex = 0;
                // Announced with the menu prefix, so opening is heard as the menu name followed by
                // the current item.
                SelectAndAnnounce(_currentIndex, true);
                return;
            }

            Button open = FindOpenButton();
            if (open != null && Time.unscaledTime >= _nextOpenAttemptTime)
            {
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(open.gameObject);
                // After clicking open, the next attempt waits 0.2 s and the retry window is cut to
                // 0.6 s from now, giving the menu time to appear. A later click never lengthens
                // the window, so a button that stays visible does not keep the search going.
                open.onClick.Invoke();
                _nextOpenAttemptTime = Time.unscaledTime + 0.2f;
                _retryUntil = Math.Min(_retryUntil, Time.unscaledTime + 0.6f);
            }
            else if (_openAttemptCount < 4 && Time.unscaledTime >= _nextOpenAttemptTime)
            {
                _openAttemptCount++;
                TryShowMainGameUi();
                _nextOpenAttemptTime = Time.unscaledTime + 0.2f;
            }
            else if (announceImmediately && Time.unscaledTime >= _retryUntil)
            {
                ScreenReader.Say("未找到底部菜单", true);
            }
        }

        /// <summary>
        /// While its window runs, shows the main game UI again at most every 0.2 s, and only while
        /// the last scan found no items. Once the window has passed, it switches itself off by
        /// zeroing the end time.
        /// </summary>
        private void UpdateMainUiRestore()
        {
            if (_restoreMainUiUntil <= 0f) return;
            if (Time.unscaledTime > _restoreMainUiUntil)
            {
                _restoreMainUiUntil = 0f;
                return;
            }

            if (Time.unscaledTime < _nextRestoreAttemptTime) return;
            _nextRestoreAttemptTime = Time.unscaledTime + 0.2f;
            if (_items.Count > 0) return;

            TryShowMainGameUi();
        }

        /// <summary>
        /// 7 is the rank GetMenuPriority gives "关闭菜单", so this is true only when that item is
        /// current.
        /// </summary>
        private bool IsCurrentCloseItem()
        {
            return _currentIndex >= 0 && _currentIndex < _items.Count && GetMenuPriority(_items[_currentIndex].Label) == 7;
        }

        private Item GetCurrentItem()
        {
            return _currentIndex >= 0 && _currentIndex < _items.Count ? _items[_currentIndex] : null;
        }

        /// <summary>
        /// Leaves the menu without pressing the game's close button. It records the current item
        /// for submit suppression, clears all navigation state, drops EventSystem focus and shows
        /// the main UI before speaking "返回剧情".
        /// </summary>
        private void ExitToStory()
        {
            Item item = GetCurrentItem();
            // Captured before _currentIndex is cleared below, because GetCurrentItem reads it.
            _suppressedSubmitObject = item != null && item.Selectable != null ? item.Selectable.gameObject : null;
            _suppressSubmitUntil = Time.unscaledTime + 0.25f;
            _pendingOpen = false;
            _active = false;
            _currentIndex = -1;
            _pendingMove = 0;
            _restoreMainUiUntil = 0f;
            _nextRestoreAttemptTime = 0f;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            TryShowMainGameUi();
            ScreenReader.Say("返回剧情", true);
            Main.Log.LogInfo("Bottom menu virtual close: returned to story focus without activating the game's hide-UI button.");
        }

        /// <summary>
        /// All three routes are always tried, even after one succeeds, and the result is true if
        /// any of them reported success. Each call sits on the left of its ||, so no later route is
        /// short-circuited.
        /// </summary>
        internal static bool TryShowMainGameUi()
        {
            bool shown = TryShowAdvUiManager();
            shown = TryShowViaMainGame() || shown;
            shown = TryOpenMessageWindowManager() || shown;
            return shown;
        }

        /// <summary>
        /// Scans every loaded MonoBehaviour, inactive ones included, and stops at the first
        /// AdvUiManager that ShowWithAdvUiManager handles without throwing.
        /// </summary>
        private static bool TryShowAdvUiManager()
        {
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.gameObject == null) continue;
                Type type = behaviour.GetType();
                if (type.FullName != "Utage.AdvUiManager" && type.Name != "AdvUiManager") continue;
                if (ShowWithAdvUiManager(behaviour)) return true;
            }

            return false;
        }

        /// <summary>
        /// For each UtageUguiMainGame it first tries the engine's UI manager. If that is missing or
        /// fails, it invokes a parameterless openMainGame or OnOpen, and moves to the next instance
        /// when neither exists or the call throws.
        /// </summary>
        private static bool TryShowViaMainGame()
        {
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.gameObject == null) continue;
                Type type = behaviour.GetType();
                if (type.FullName != "UtageUguiMainGame" && type.Name != "UtageUguiMainGame") continue;

                // Lower-case names are tried before upper-case ones, and GetMemberValue returns
                // null for a null target, so a missing engine also leaves uiManager null.
                object engine = GetMemberValue(behaviour, "engine") ?? GetMemberValue(behaviour, "Engine");
                object uiManager = GetMemberValue(engine, "uiManager") ?? GetMemberValue(engine, "UiManager");
                if (uiManager != null && ShowWithAdvUiManager(uiManager)) return true;

                Main.Log.LogInfo("Bottom menu hotkey: UtageUguiMainGame found; engine=" + (engine != null) + "; uiManager=" + (uiManager != null) + ".");
                MethodInfo method = type.GetMethod("openMainGame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) method = type.GetMethod("OnOpen", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetParameters().Length != 0) continue;

                try
                {
                    method.Invoke(behaviour, null);
                    Main.Log.LogInfo("Bottom menu hotkey: invoked " + type.FullName + "." + method.Name + " to restore main UI.");
                    return true;
                }
                catch (Exception ex)
                {
                    Main.Log.LogWarning("Bottom menu hotkey: failed to restore main UI: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Calls Open, ChangeStatus(Default), ShowMessageWindow and ShowMenuButton, then sets
        /// Status to Default, silently skipping any member that is absent. True means nothing
        /// threw, not that any member was found. An enum without a Default member makes Enum.Parse
        /// throw, which lands in the catch and returns false.
        /// </summary>
        private static bool ShowWithAdvUiManager(object uiManager)
        {
            Type type = uiManager.GetType();
            try
            {
                InvokeNoArg(uiManager, type, "Open");
                ChangeUiStatusDefault(uiManager, type);
                InvokeNoArg(uiManager, type, "ShowMessageWindow");
                InvokeNoArg(uiManager, type, "ShowMenuButton");
                SetUiStatusDefault(uiManager, type);
                Main.Log.LogInfo("Bottom menu hotkey: restored UI through " + type.FullName + ".");
                return true;
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("Bottom menu hotkey: failed to restore AdvUiManager: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens every message window manager found instead of stopping at the first, and reports
        /// true if any Open call did not throw.
        /// </summary>
        private static bool TryOpenMessageWindowManager()
        {
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            bool opened = false;
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.gameObject == null) continue;
                Type type = behaviour.GetType();
                if (type.FullName != "Utage.AdvUguiMessageWindowManager" && type.Name != "AdvUguiMessageWindowManager") continue;

                try
                {
                    InvokeNoArg(behaviour, type, "Open");
                    Main.Log.LogInfo("Bottom menu hotkey: opened " + type.FullName + ".");
                    opened = true;
                }
                catch (Exception ex)
                {
                    Main.Log.LogWarning("Bottom menu hotkey: failed to open message window manager: " + ex.Message);
                }
            }

            return opened;
        }

        /// <summary>
        /// Does nothing if the method is missing or takes parameters; an exception from the invoked
        /// method goes to the caller's catch.
        /// </summary>
        private static void InvokeNoArg(object target, Type type, string methodName)
        {
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null || method.GetParameters().Length != 0) return;
            method.Invoke(target, null);
        }

        /// <summary>
        /// Walks the same way as AffinityHintReader.GetMemberValue, but at each level a field is
        /// checked before a property.
        /// </summary>
        private static object GetMemberValue(object target, string name)
        {
            if (target == null) return null;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target);

                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);
            }

            return null;
        }

        /// <summary>
        /// Skipped unless Status is a writable property of an enum type.
        /// </summary>
        private static void SetUiStatusDefault(object uiManager, Type type)
        {
            PropertyInfo property = type.GetProperty("Status", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
            object defaultValue = Enum.Parse(property.PropertyType, "Default");
            property.SetValue(uiManager, defaultValue, null);
        }

        /// <summary>
        /// Only a ChangeStatus taking a single enum argument is called.
        /// </summary>
        private static void ChangeUiStatusDefault(object uiManager, Type type)
        {
            MethodInfo method = type.GetMethod("ChangeStatus", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum) return;
            object defaultValue = Enum.Parse(parameters[0].ParameterType, "Default");
            method.Invoke(uiManager, new object[] { defaultValue });
        }

        /// <summary>
        /// With a valid index, it steps by the direction and wraps around; an out-of-range index
        /// goes to the first item instead of stepping. Moves are announced without the menu prefix.
        /// </summary>
        private void Move(int direction)
        {
            if (_items.Count == 0) return;
            if (_currentIndex < 0 || _currentIndex >= _items.Count)
            {
                _currentIndex = 0;
            }
            else
            {
                _currentIndex = Wrap(_currentIndex + direction, _items.Count);
            }

            SelectAndAnnounce(_currentIndex, false);
        }

        /// <summary>
        /// Compares against the Selectable above the selected object, so focus on a child of the
        /// current item counts as correct and is left alone.
        /// </summary>
        private void RestoreSelection()
        {
            if (_currentIndex < 0 || _currentIndex >= _items.Count || EventSystem.current == null) return;
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            Selectable selectedSelectable = selected != null ? selected.GetComponentInParent<Selectable>() : null;
            if (selectedSelectable != _items[_currentIndex].Selectable)
            {
                EventSystem.current.SetSelectedGameObject(_items[_currentIndex].Selectable.gameObject);
            }
        }

        /// <summary>
        /// Opening on "历史" speaks "底部菜单。当前：历史"; later moves speak just the label. NativeUiFeedback
        /// is notified each time.
        /// </summary>
        private void SelectAndAnnounce(int index, bool withMenuPrefix)
        {
            if (index < 0 || index >= _items.Count) return;
            _currentIndex = index;
            Item item = _items[index];
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(item.Selectable.gameObject);
            NativeUiFeedback.NotifyFocus(item.Selectable.gameObject);
            ScreenReader.Say(withMenuPrefix ? "底部菜单。当前：" + item.Label : item.Label, true);
            Main.Log.LogInfo("Bottom menu item: " + item.Label);
        }

        private void Refresh()
        {
            _nextRefreshTime = Time.unscaledTime + 0.15f;
            _items.Clear();
            // FindObjectsOfTypeAll also returns inactive objects; IsUsable keeps only the visible,
            // interactable ones.
            Selectable[] selectables = Resources.FindObjectsOfTypeAll<Selectable>();
            for (int i = 0; i < selectables.Length; i++)
            {
                Selectable selectable = selectables[i];
                if (!IsUsable(selectable)) continue;

                string label = UiLabelReader.GetLabel(selectable.gameObject);
                if (!IsBottomMenuLabel(label)) continue;

                _items.Add(new Item(selectable, label, GetCenter(selectable.transform as RectTransform)));
            }

            // Sorted by the fixed menu rank, then left to right by world x when ranks are equal.
            _items.Sort(CompareItems);
            // Keeps the index inside a shrunken list; on an empty list this sets it to -1.
            if (_currentIndex >= _items.Count) _currentIndex = _items.Count - 1;
            if (_items.Count == 0 && !_pendingOpen)
            {
                _active = false;
                _currentIndex = -1;
            }
            LogSnapshot();
        }

        /// <summary>
        /// Returns the first usable selectable labelled "打开菜单", as a Button or through its Button
        /// component, and null if there is none.
        /// </summary>
        private static Button FindOpenButton()
        {
            Selectable[] selectables = Resources.FindObjectsOfTypeAll<Selectable>();
            for (int i = 0; i < selectables.Length; i++)
            {
                Selectable selectable = selectables[i];
                if (!IsUsable(selectable)) continue;
                if (UiLabelReader.GetLabel(selectable.gameObject) != "打开菜单") continue;

                Button button = selectable as Button;
                return button != null ? button : selectable.GetComponent<Button>();
            }

            return null;
        }

        /// <summary>
        /// Exactly the eight labels ranked by GetMenuPriority; any other label is not a menu item.
        /// </summary>
        private static bool IsBottomMenuLabel(string label)
        {
            return label == "思绪整理" ||
                   label == "历史" ||
                   label == "存档" ||
                   label == "快进" ||
                   label == "自动播放" ||
                   label == "读档" ||
                   label == "设置" ||
                   label == "关闭菜单";
        }

        /// <summary>
        /// Two items both labelled "存档" at x 300 and x 120 are ordered with the x = 120 item first.
        /// </summary>
        private static int CompareItems(Item left, Item right)
        {
            int leftPriority = GetMenuPriority(left.Label);
            int rightPriority = GetMenuPriority(right.Label);
            if (leftPriority != rightPriority) return leftPriority.CompareTo(rightPriority);
            return left.Center.x.CompareTo(right.Center.x);
        }

        private static int GetMenuPriority(string label)
        {
            if (label == "思绪整理") return 0;
            if (label == "历史") return 1;
            if (label == "存档") return 2;
            if (label == "快进") return 3;
            if (label == "自动播放") return 4;
            if (label == "读档") return 5;
            if (label == "设置") return 6;
            if (label == "关闭菜单") return 7;
            return 100;
        }

        /// <summary>
        /// Rejects hidden or disabled objects, and any object whose CanvasGroups, the one on the
        /// object itself included, are non-interactable or have alpha of 0.01 or less.
        /// </summary>
        private static bool IsUsable(Selectable selectable)
        {
            if (selectable == null || selectable.gameObject == null || !selectable.gameObject.activeInHierarchy ||
                !selectable.IsActive() || !selectable.IsInteractable()) return false;

            CanvasGroup[] groups = selectable.GetComponentsInParent<CanvasGroup>(false);
            for (int i = 0; i < groups.Length; i++)
            {
                CanvasGroup group = groups[i];
                if (group.alpha <= 0.01f || !group.interactable) return false;
            }

            return true;
        }

        /// <summary>
        /// Midpoint of the bottom-left and top-right world corners; only its x is used, for
        /// ordering.
        /// </summary>
        private static Vector3 GetCenter(RectTransform rectTransform)
        {
            if (rectTransform == null) return Vector3.zero;
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// <summary>
        /// Handles values up to one step outside the range, which is all Move passes: with 8 items,
        /// -1 becomes 7 and 8 becomes 0, and a count of zero gives -1.
        /// </summary>
        private static int Wrap(int value, int count)
        {
            if (count <= 0) return -1;
            if (value < 0) return count - 1;
            if (value >= count) return 0;
            return value;
        }

        /// <summary>
        /// Builds a summary such as "items=2; 1=历史; 2=存档" and logs it only when it differs from the
        /// last one, keeping repeated identical scans out of the log.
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
                sb.Append(_items[i].Label);
            }

            string signature = sb.ToString();
            if (signature == _lastSignature) return;
            _lastSignature = signature;
            Main.Log.LogInfo("Bottom menu scan: " + signature);
        }

        /// <summary>
        /// Snapshot of one menu entry at scan time: the control, its label and its world center.
        /// </summary>
        private sealed class Item
        {
            public readonly Selectable Selectable;
            public readonly string Label;
            public readonly Vector3 Center;

            public Item(Selectable selectable, string label, Vector3 center)
            {
                Selectable = selectable;
                Label = label;
                Center = center;
            }
        }
    }
}
