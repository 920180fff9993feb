/*
 * Reads confirm/cancel message dialogs aloud. A Harmony postfix on the Init method of a type named
 * MessagePanel takes both buttons from the panel's fields, selects one and speaks the message.
 * Update and LateUpdate then turn arrow keys into switching between the two buttons and announce
 * focus changes made elsewhere. All state is static, so one dialog is tracked at a time. The state
 * is cleared once neither button is usable.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    /// <summary>
    /// The patch target is resolved at runtime by TargetMethod, and Postfix runs after it.
    /// </summary>
    [HarmonyPatch]
    internal static class MessagePanelReader
    {
        /// <summary>
        /// Index 1 refers to this button.
        /// </summary>
        private static Button _confirmButton;
        /// <summary>
        /// Index 0 refers to this button.
        /// </summary>
        private static Button _cancelButton;
        private static int _currentIndex;
        private static int _pendingDirection;
        private static GameObject _lastAnnounced;
        /// <summary>
        /// Set on capture so the first LateUpdate records the initial button as already announced.
        /// This means the button name is not spoken right after the message.
        /// </summary>
        private static bool _suppressInitialFocus;

        /// <summary>
        /// True while either captured button is usable. There is no separate flag for a closed
        /// dialog.
        /// </summary>
        public static bool IsActive
        {
            get { return IsButtonUsable(_confirmButton) || IsButtonUsable(_cancelButton); }
        }

        public static void Reset()
        {
            _confirmButton = null;
            _cancelButton = null;
            _currentIndex = 0;
            _pendingDirection = 0;
            _lastAnnounced = null;
            _suppressInitialFocus = false;
        }

        /// <summary>
        /// Clearing state when inactive drops stale buttons after the dialog closes. Left and Up
        /// record -1; Right and Down record +1.
        /// </summary>
        public static void Update()
        {
            if (!IsActive)
            {
                Reset();
                return;
            }

            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.UpArrow))
            {
                _pendingDirection = -1;
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.DownArrow))
            {
                _pendingDirection = 1;
            }
        }

        public static void LateUpdate()
        {
            if (!IsActive)
            {
                return;
            }

            if (_pendingDirection != 0)
            {
                Move(_pendingDirection);
                _pendingDirection = 0;
                return;
            }

            AnnounceCurrentSelection();
        }

        /// <summary>
        /// Looks up the type and method by name. Returns null after a warning when either is
        /// missing.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type panelType = AccessTools.TypeByName("MessagePanel");
            if (panelType == null)
            {
                Main.Log.LogWarning("MessagePanel was not found. Message panel reading is disabled.");
                return null;
            }

            MethodInfo method = AccessTools.Method(panelType, "Init");
            if (method == null)
            {
                Main.Log.LogWarning("MessagePanel.Init was not found. Message panel reading is disabled.");
            }
            return method;
        }

        /// <summary>
        /// Harmony binds these parameters by name: __instance to the panel and txt to Init's own
        /// parameter. Exceptions are logged here rather than passed on into the game's Init.
        /// </summary>
        private static void Postfix(object __instance, string txt)
        {
            try
            {
                CaptureAndAnnounce(__instance, txt);
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("Message panel reader failed: " + ex.Message);
            }
        }

        private static void CaptureAndAnnounce(object panel, string text)
        {
            // The field offButton is treated as cancel (index 0) and rightButton as confirm (index
            // 1).
            _cancelButton = GetFieldValue(panel, "offButton") as Button;
            _confirmButton = GetFieldValue(panel, "rightButton") as Button;
            _currentIndex = 0;
            _lastAnnounced = null;
            _suppressInitialFocus = true;

            // With index 0, the cancel button gets initial focus if it is usable, otherwise the
            // confirm button does.
            Button currentButton = GetCurrentButton();
            if (currentButton != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(currentButton.gameObject);
            }

            // Falls back to the panel's messageText field when txt is blank after cleaning.
            string label = UiLabelReader.Clean(text);
            if (string.IsNullOrWhiteSpace(label))
            {
                Text messageText = GetFieldValue(panel, "messageText") as Text;
                label = messageText != null ? UiLabelReader.Clean(messageText.text) : string.Empty;
            }

            ScreenReader.Say(label, true);
            Main.Log.LogInfo("Message panel: " + label + "; confirm=" + (_confirmButton != null) + "; cancel=" + (_cancelButton != null));
        }

        /// <summary>
        /// With both buttons usable, each press toggles between 0 and 1, so either arrow does the
        /// same thing. With only one usable, the index jumps to that button.
        /// </summary>
        private static void Move(int direction)
        {
            if (IsButtonUsable(_confirmButton) && IsButtonUsable(_cancelButton))
            {
                _currentIndex = _currentIndex == 0 ? 1 : 0;
            }
            else
            {
                _currentIndex = IsButtonUsable(_cancelButton) ? 0 : 1;
            }
            SelectAndAnnounceCurrent();
        }

        /// <summary>
        /// On the first frame after capture, it only records the initial button. If the selection
        /// is empty or outside the dialog, focus is pulled back onto the current button. A
        /// selection on a different dialog button updates the index and is spoken.
        /// </summary>
        private static void AnnounceCurrentSelection()
        {
            if (_suppressInitialFocus)
            {
                _suppressInitialFocus = false;
                Button initialButton = GetCurrentButton();
                _lastAnnounced = initialButton != null ? initialButton.gameObject : null;
                return;
            }

            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected == null || !IsDialogButton(selected))
            {
                SelectAndAnnounceCurrent();
                return;
            }

            int index = GetButtonIndex(selected);
            if (index >= 0 && selected != _lastAnnounced)
            {
                _currentIndex = index;
                AnnounceCurrentLabel();
            }
        }

        private static void SelectAndAnnounceCurrent()
        {
            Button button = GetCurrentButton();
            if (button == null)
            {
                return;
            }

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(button.gameObject);
            }
            AnnounceCurrentLabel();
        }

        /// <summary>
        /// Speaks nothing when the button is the one announced last. This is also why
        /// SelectAndAnnounceCurrent can run every frame without repeating.
        /// </summary>
        private static void AnnounceCurrentLabel()
        {
            Button button = GetCurrentButton();
            if (button == null || button.gameObject == _lastAnnounced)
            {
                return;
            }
            _lastAnnounced = button.gameObject;
            NativeUiFeedback.NotifyFocus(button.gameObject);

            ScreenReader.Say(GetCurrentLabel(), true);
            Main.Log.LogInfo("Message panel focus: " + GetCurrentLabel());
        }

        /// <summary>
        /// Prefers the button for the current index if it is usable, then cancel if usable.
        /// Otherwise it returns confirm, which may be null or unusable.
        /// </summary>
        private static Button GetCurrentButton()
        {
            if (_currentIndex == 0 && IsButtonUsable(_cancelButton))
            {
                return _cancelButton;
            }
            if (_currentIndex == 1 && IsButtonUsable(_confirmButton))
            {
                return _confirmButton;
            }
            return IsButtonUsable(_cancelButton) ? _cancelButton : _confirmButton;
        }

        /// <summary>
        /// The label is a fixed string chosen by index, not text read from the button.
        /// </summary>
        private static string GetCurrentLabel()
        {
            return _currentIndex == 0 ? "取消" : "确认";
        }

        private static bool IsDialogButton(GameObject selected)
        {
            return IsButtonObject(selected, _cancelButton) || IsButtonObject(selected, _confirmButton);
        }

        private static int GetButtonIndex(GameObject selected)
        {
            if (IsButtonObject(selected, _cancelButton))
            {
                return 0;
            }
            if (IsButtonObject(selected, _confirmButton))
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Matches the button itself or any child of it.
        /// </summary>
        private static bool IsButtonObject(GameObject selected, Button button)
        {
            return selected != null && button != null && (selected == button.gameObject || selected.transform.IsChildOf(button.transform));
        }

        private static bool IsButtonUsable(Button button)
        {
            return button != null && button.gameObject != null && button.gameObject.activeInHierarchy && button.IsActive() && button.IsInteractable();
        }

        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared on a
        /// base class. Returns null for a null instance or a missing field.
        /// </summary>
        private static object GetFieldValue(object instance, string fieldName)
        {
            Type type = instance != null ? instance.GetType() : null;
            while (type != null)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
                type = type.BaseType;
            }
            return null;
        }
    }
}
