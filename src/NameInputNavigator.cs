/*
 * Drives keyboard navigation and screen-reader speech for a screen that shows a visible,
 * interactable text input and a button labeled 确认. Every 0.2 seconds of unscaled time, Refresh
 * rescans the scene, rebuilds a two-entry list with the input first and the button second, and
 * turns the navigator on or off. The first time it turns on, it focuses the input and speaks it.
 * Update only records arrow, Enter or Space presses, and LateUpdate acts on them later in the
 * frame. On frames with no pending key, LateUpdate puts focus back on the current item if it moved
 * elsewhere, and logs text edits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    internal sealed class NameInputNavigator
    {
        /// <summary>
        /// Navigable entries, rebuilt by each Refresh; after sorting, the input is at index 0 and
        /// the button at index 1.
        /// </summary>
        private readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// Unscaled time of the next automatic rescan, so rescans keep running even when the game's
        /// time scale is zero.
        /// </summary>
        private float _nextRefreshTime;
        /// <summary>
        /// Set by Refresh and cleared by Reset; true only while both an input and the 确认 button are
        /// found.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Whether the previous Refresh found the screen; going from false to true triggers the
        /// first announcement, and from true to false triggers Reset.
        /// </summary>
        private bool _wasActive;
        private int _index;
        /// <summary>
        /// Step recorded in Update (-1 for up or left, 1 for down or right) and consumed in
        /// LateUpdate.
        /// </summary>
        private int _pendingMove;
        private bool _pendingSubmit;
        /// <summary>
        /// Last logged scan summary, so an unchanged layout is not logged again every 0.2 seconds.
        /// </summary>
        private string _lastSignature = string.Empty;
        /// <summary>
        /// Input text last seen, which AnnounceInputChange compares against so that only real edits
        /// are logged.
        /// </summary>
        private string _lastInputText = string.Empty;

        public bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>
        /// Setting _nextRefreshTime to zero makes the next Update rescan at once.
        /// </summary>
        public void Reset()
        {
            _items.Clear();
            _nextRefreshTime = 0f;
            _isActive = false;
            _wasActive = false;
            _index = 0;
            _pendingMove = 0;
            _pendingSubmit = false;
            _lastSignature = string.Empty;
            _lastInputText = string.Empty;
        }

        public void Update()
        {
            // Refresh also sets _isActive, which gates all key handling below.
            if (Time.unscaledTime >= _nextRefreshTime)
            {
                Refresh();
            }

            if (!_isActive)
            {
                return;
            }

            // A movement key returns early, so it wins over submit in the same frame; up and left
            // both step back, and down and right both step forward.
            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.LeftArrow))
            {
                _pendingMove = -1;
                return;
            }

            if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.RightArrow))
            {
                _pendingMove = 1;
                return;
            }

            // A space typed while the input has focus also sets this flag, and SubmitCurrent then
            // refocuses the field and reads it again.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                _pendingSubmit = true;
            }
        }

        /// <summary>
        /// At most one of move, submit or upkeep runs per frame, and each clears its own flag.
        /// </summary>
        public void LateUpdate()
        {
            if (!_isActive)
            {
                return;
            }

            if (_pendingMove != 0)
            {
                Move(_pendingMove);
                _pendingMove = 0;
                return;
            }

            if (_pendingSubmit)
            {
                SubmitCurrent();
                _pendingSubmit = false;
                return;
            }

            RestoreSelectionIfNeeded();
            AnnounceInputChange();
        }

        /// <summary>
        /// A legacy InputField takes priority, and a TMP input is searched for only when none is
        /// found. If this scan deactivates the navigator after an active scan, Reset also clears
        /// _index, so the next activation starts back on the input.
        /// </summary>
        private void Refresh()
        {
            _nextRefreshTime = Time.unscaledTime + 0.2f;
            _items.Clear();

            InputField input = FindInputField();
            TMP_InputField tmpInput = input == null ? FindTmpInputField() : null;
            Button confirm = FindConfirmButton();
            _isActive = (input != null || tmpInput != null) && confirm != null;

            if (!_isActive)
            {
                if (_wasActive)
                {
                    Reset();
                }
                return;
            }

            if (input != null)
            {
                _items.Add(new Item(input, null, null, GetCenter(input.transform as RectTransform)));
            }
            else
            {
                _items.Add(new Item(null, tmpInput, null, GetCenter(tmpInput.transform as RectTransform)));
            }
            _items.Add(new Item(null, null, confirm, GetCenter(confirm.transform as RectTransform)));
            // With exactly one input and one button, the comparer always puts the input at index
            // 0, whatever the layout.
            _items.Sort(CompareItems);
            // Keeps the previous position across rescans; the clamp covers a list that has shrunk.
            _index = Mathf.Clamp(_index, 0, _items.Count - 1);
            LogSnapshot();

            // Speech happens only on the change from inactive to active; later periodic rescans
            // stay silent.
            if (!_wasActive)
            {
                SelectAndAnnounce(_items[_index]);
            }
            _wasActive = true;
        }

        /// <summary>
        /// Rescans first so the step uses the current objects. If the rescan finds no screen, the
        /// list is empty and nothing happens. With two items, index 1 plus 1 wraps to 0, and index
        /// 0 minus 1 wraps to 1.
        /// </summary>
        private void Move(int direction)
        {
            Refresh();
            if (_items.Count == 0)
            {
                return;
            }

            _index = Wrap(_index + direction, _items.Count);
            SelectAndAnnounce(_items[_index]);
        }

        /// <summary>
        /// On an input, submit refocuses the field and reads it again without committing anything;
        /// on the button, it selects the button and triggers at most one click.
        /// </summary>
        private void SubmitCurrent()
        {
            Item item = GetCurrentItem();
            if (item == null)
            {
                return;
            }

            if (item.Input != null)
            {
                FocusInput(item.Input);
                ScreenReader.Say(GetInputLabel(item.Input), true);
                return;
            }

            if (item.TmpInput != null)
            {
                FocusInput(item.TmpInput);
                ScreenReader.Say(GetInputLabel(item.TmpInput), true);
                return;
            }

            if (item.Button != null)
            {
                // When the button is already selected, the EventSystem's submit for the same key
                // has clicked it, so it is not clicked a second time here.
                bool submittedByEventSystem = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == item.Button.gameObject;
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(item.Button.gameObject);
                }
                NativeUiFeedback.NotifyFocus(item.Button.gameObject);
                Main.Log.LogInfo("Name input submit: 确认");
                // Otherwise the game's click handlers run directly, bypassing any pointer or
                // submit event routing.
                if (!submittedByEventSystem) item.Button.onClick.Invoke();
            }
        }

        /// <summary>
        /// Puts the EventSystem selection back on the current item when something else has taken
        /// it. It leaves the selection alone when the selected object is the item or one of its
        /// descendants.
        /// </summary>
        private void RestoreSelectionIfNeeded()
        {
            Item item = GetCurrentItem();
            if (item == null || EventSystem.current == null)
            {
                return;
            }

            GameObject target = item.GameObject;
            GameObject current = EventSystem.current.currentSelectedGameObject;
            if (target != null && current != target)
            {
                if (current == null || !current.transform.IsChildOf(target.transform))
                {
                    EventSystem.current.SetSelectedGameObject(target);
                }
            }
        }

        /// <summary>
        /// Only logs edits; the new text is spoken the next time the field is announced through a
        /// move or a submit.
        /// </summary>
        private void AnnounceInputChange()
        {
            Item item = GetCurrentItem();
            if (item == null || !item.IsInput)
            {
                return;
            }

            // IsInput guarantees that TmpInput is non-null whenever Input is null.
            string text = item.Input != null ? item.Input.text : item.TmpInput.text;
            if (text == _lastInputText)
            {
                return;
            }

            _lastInputText = text;
            Main.Log.LogInfo("Name input text changed: " + text);
        }

        private void SelectAndAnnounce(Item item)
        {
            if (item == null)
            {
                return;
            }

            if (item.Input != null)
            {
                FocusInput(item.Input);
                // Records the text already present, so AnnounceInputChange does not log it as an
                // edit.
                _lastInputText = item.Input.text;
                ScreenReader.Say(GetInputLabel(item.Input), true);
                Main.Log.LogInfo("Name input item: " + GetInputLabel(item.Input));
                return;
            }

            if (item.TmpInput != null)
            {
                FocusInput(item.TmpInput);
                _lastInputText = item.TmpInput.text;
                ScreenReader.Say(GetInputLabel(item.TmpInput), true);
                Main.Log.LogInfo("Name input item: " + GetInputLabel(item.TmpInput));
                return;
            }

            if (item.Button != null)
            {
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(item.Button.gameObject);
                }
                NativeUiFeedback.NotifyFocus(item.Button.gameObject);
                ScreenReader.Say("确认", true);
                Main.Log.LogInfo("Name input item: 确认");
            }
        }

        /// <summary>
        /// Selects the field, starts text editing, then runs its hover handlers through
        /// NativeUiFeedback; the TMP overload below does the same.
        /// </summary>
        private static void FocusInput(InputField input)
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(input.gameObject);
            }
            input.ActivateInputField();
            NativeUiFeedback.NotifyFocus(input.gameObject);
        }

        private static void FocusInput(TMP_InputField input)
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(input.gameObject);
            }
            input.ActivateInputField();
            NativeUiFeedback.NotifyFocus(input.gameObject);
        }

        /// <summary>
        /// Returns null for an empty list; otherwise it clamps _index in place, so a stale index is
        /// corrected before use.
        /// </summary>
        private Item GetCurrentItem()
        {
            if (_items.Count == 0)
            {
                return null;
            }

            _index = Mathf.Clamp(_index, 0, _items.Count - 1);
            return _items[_index];
        }

        private static InputField FindInputField()
        {
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets, so IsVisible
            // and interactable filter them, and the first match in the returned order is used.
            InputField[] inputs = Resources.FindObjectsOfTypeAll<InputField>();
            for (int i = 0; i < inputs.Length; i++)
            {
                InputField input = inputs[i];
                if (input != null && IsVisible(input) && input.interactable)
                {
                    return input;
                }
            }
            return null;
        }

        private static TMP_InputField FindTmpInputField()
        {
            TMP_InputField[] inputs = Resources.FindObjectsOfTypeAll<TMP_InputField>();
            for (int i = 0; i < inputs.Length; i++)
            {
                TMP_InputField input = inputs[i];
                if (input != null && IsVisible(input) && input.interactable)
                {
                    return input;
                }
            }
            return null;
        }

        private static Button FindConfirmButton()
        {
            Button[] buttons = Resources.FindObjectsOfTypeAll<Button>();
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null || !IsVisible(button) || !button.IsInteractable())
                {
                    continue;
                }

                // The match is exact, so a label with extra characters is not treated as the
                // confirm button.
                string label = UiLabelReader.GetLabel(button.gameObject);
                if (label == "确认")
                {
                    return button;
                }
            }
            return null;
        }

        private static string GetInputLabel(InputField input)
        {
            string value = UiLabelReader.Clean(input.text);
            string placeholder = ReadPlaceholder(input.placeholder);
            return BuildInputLabel(value, placeholder);
        }

        private static string GetInputLabel(TMP_InputField input)
        {
            string value = UiLabelReader.Clean(input.text);
            string placeholder = ReadPlaceholder(input.placeholder);
            return BuildInputLabel(value, placeholder);
        }

        /// <summary>
        /// Empty or whitespace text gives the empty form, which includes the placeholder hint only
        /// when the hint has text. With text "Li", the result is "名字输入框，当前：Li".
        /// </summary>
        private static string BuildInputLabel(string text, string placeholder)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                if (string.IsNullOrWhiteSpace(placeholder))
                {
                    return "名字输入框，当前为空";
                }
                return "名字输入框，提示：" + placeholder + "，当前为空";
            }
            return "名字输入框，当前：" + text;
        }

        /// <summary>
        /// The placeholder is typed as Graphic, so both legacy Text and TMP_Text placeholders are
        /// read; any other Graphic, such as an Image, gives an empty string.
        /// </summary>
        private static string ReadPlaceholder(Graphic placeholder)
        {
            if (placeholder == null)
            {
                return string.Empty;
            }

            Text legacy = placeholder as Text;
            if (legacy != null)
            {
                return UiLabelReader.Clean(legacy.text);
            }

            TMP_Text tmp = placeholder as TMP_Text;
            if (tmp != null)
            {
                return UiLabelReader.Clean(tmp.text);
            }

            return string.Empty;
        }

        /// <summary>
        /// An item counts as hidden when it is inactive in the hierarchy, its component is
        /// disabled, or any CanvasGroup on it or its ancestors has alpha at or below 0.01. This
        /// catches panels that are faded out but still active.
        /// </summary>
        private static bool IsVisible(Selectable selectable)
        {
            if (selectable == null || selectable.gameObject == null || !selectable.gameObject.activeInHierarchy || !selectable.IsActive())
            {
                return false;
            }

            CanvasGroup[] groups = selectable.GetComponentsInParent<CanvasGroup>(false);
            for (int i = 0; i < groups.Length; i++)
            {
                if (groups[i].alpha <= 0.01f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Inputs sort before buttons. Within the same kind, higher centers come first, and centers
        /// within 5 units vertically count as one row ordered left to right. Example: left.y 100
        /// and right.y 90 give deltaY -10, so left sorts first.
        /// </summary>
        private static int CompareItems(Item left, Item right)
        {
            if (left.IsInput != right.IsInput)
            {
                return left.IsInput ? -1 : 1;
            }

            float deltaY = right.Center.y - left.Center.y;
            if (Mathf.Abs(deltaY) > 5f)
            {
                return deltaY > 0f ? 1 : -1;
            }
            return left.Center.x.CompareTo(right.Center.x);
        }

        /// <summary>
        /// Takes the midpoint of the bottom-left and top-right world corners; a transform that is
        /// not a RectTransform gives the origin.
        /// </summary>
        private static Vector3 GetCenter(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                return Vector3.zero;
            }

            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// <summary>
        /// Wraps into 0..count-1 by repeatedly adding or subtracting count, so value 2 with count 2
        /// gives 0, and -1 gives 1; a count of zero or less returns -1.
        /// </summary>
        private static int Wrap(int value, int count)
        {
            if (count <= 0)
            {
                return -1;
            }

            while (value < 0)
            {
                value += count;
            }
            while (value >= count)
            {
                value -= count;
            }
            return value;
        }

        /// <summary>
        /// Builds a summary such as "items=2; 1=名字输入框; 2=确认" and logs it only when it differs from
        /// the previous summary.
        /// </summary>
        private void LogSnapshot()
        {
            StringBuilder signature = new StringBuilder();
            signature.Append("items=");
            signature.Append(_items.Count);
            for (int i = 0; i < _items.Count; i++)
            {
                signature.Append("; ");
                signature.Append(i + 1);
                signature.Append("=");
                signature.Append(_items[i].IsInput ? "名字输入框" : "确认");
            }

            string result = signature.ToString();
            if (result == _lastSignature)
            {
                return;
            }

            _lastSignature = result;
            Main.Log.LogInfo("Name input scan: " + result);
        }

        /// <summary>
        /// One navigable entry. Refresh sets exactly one of Input, TmpInput and Button, and Center
        /// holds the world-space midpoint used for sorting.
        /// </summary>
        private sealed class Item
        {
            public readonly InputField Input;
            public readonly TMP_InputField TmpInput;
            public readonly Button Button;
            public readonly Vector3 Center;

            public Item(InputField input, TMP_InputField tmpInput, Button button, Vector3 center)
            {
                Input = input;
                TmpInput = tmpInput;
                Button = button;
                Center = center;
            }

            public bool IsInput
            {
                get { return Input != null || TmpInput != null; }
            }

            /// <summary>
            /// Object to select for this entry, checked in the same order as the handlers: legacy
            /// input, then TMP input, then button.
            /// </summary>
            public GameObject GameObject
            {
                get
                {
                    if (Input != null)
                    {
                        return Input.gameObject;
                    }
                    if (TmpInput != null)
                    {
                        return TmpInput.gameObject;
                    }
                    return Button == null ? null : Button.gameObject;
                }
            }
        }
    }
}
