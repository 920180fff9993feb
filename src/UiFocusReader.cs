using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    /// <summary>
    /// Keeps a sorted list of usable, labelled Selectables and speaks the focused one once each
    /// time focus changes.
    /// </summary>
    internal sealed class UiFocusReader
    {
        private readonly List<Selectable> _selectables = new List<Selectable>();
        private float _nextRefreshTime;
        private GameObject _lastAnnounced;
        private string _lastSignature = string.Empty;

        public void Reset()
        {
            _selectables.Clear();
            _lastAnnounced = null;
            _lastSignature = string.Empty;
            _nextRefreshTime = 0f;
        }

        public void Update()
        {
            // The list is rebuilt at most every 0.35 s of unscaled time, so the scan still runs
            // while the game is paused with timeScale 0.
            if (Time.unscaledTime < _nextRefreshTime)
            {
                return;
            }

            Refresh();
        }

        public void LateUpdate()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            Selectable current = FindSelectable(selected);
            // When focus is lost or sits on something outside the list, it is forced onto the
            // first save slot, but only while save slots are on screen.
            if (current == null || !_selectables.Contains(current))
            {
                if (_selectables.Count > 0 && ContainsSaveLoadItem())
                {
                    current = GetFirstSaveLoadItem();
                    if (eventSystem != null && current != null)
                    {
                        eventSystem.SetSelectedGameObject(current.gameObject);
                    }
                }
            }
            // Story choices are focused automatically only when nothing at all is selected, so a
            // selection the game made itself is left alone.
            if (current == null && selected == null && _selectables.Count > 0 && ContainsSelectionWidget())
            {
                current = _selectables[0];
                if (eventSystem != null)
                {
                    eventSystem.SetSelectedGameObject(current.gameObject);
                }
            }
            // A repeated focus is not spoken again. _lastAnnounced is set only after a label is
            // found, so an unlabelled item is tried again next frame.
            if (current == null || current.gameObject == _lastAnnounced)
            {
                return;
            }

            string label = UiLabelReader.GetLabel(current.gameObject);
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            _lastAnnounced = current.gameObject;
            NativeUiFeedback.NotifyFocus(current.gameObject);
            ScreenReader.Say(label, true);
            Main.Log.LogInfo("UI focus: " + label);
        }

        public bool TryFocusBottomMenu()
        {
            // Rebuilds at once so the hotkey does not act on a list up to 0.35 s old.
            Refresh();
            Selectable best = null;
            int bestOrder = int.MaxValue;
            for (int i = 0; i < _selectables.Count; i++)
            {
                string label = UiLabelReader.GetLabel(_selectables[i].gameObject);
                int order = GetBottomMenuOrder(label);
                // The lowest order wins; unknown labels get int.MaxValue and never beat it, so
                // best stays null when no bottom-menu label is visible.
                if (order < bestOrder)
                {
                    best = _selectables[i];
                    bestOrder = order;
                }
            }

            if (best == null)
            {
                ScreenReader.Say("未找到底部菜单", true);
                Main.Log.LogInfo("Bottom menu hotkey: no menu items found.");
                return false;
            }

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(best.gameObject);
            }

            string bestLabel = UiLabelReader.GetLabel(best.gameObject);
            // Set here so LateUpdate does not speak the same item a second time after the hotkey
            // message.
            _lastAnnounced = best.gameObject;
            NativeUiFeedback.NotifyFocus(best.gameObject);
            ScreenReader.Say("底部菜单。当前：" + bestLabel, true);
            Main.Log.LogInfo("Bottom menu hotkey focused: " + bestLabel);
            return true;
        }

        private void Refresh()
        {
            _nextRefreshTime = Time.unscaledTime + 0.35f;
            _selectables.Clear();

            // FindObjectsOfTypeAll also returns inactive and asset objects; IsUsable filters these
            // down to what is live in the scene.
            Selectable[] all = Resources.FindObjectsOfTypeAll<Selectable>();
            for (int i = 0; i < all.Length; i++)
            {
                Selectable selectable = all[i];
                if (!IsUsable(selectable)) continue;
                string label = UiLabelReader.GetLabel(selectable.gameObject);
                if (string.IsNullOrWhiteSpace(label)) continue;
                _selectables.Add(selectable);
            }

            // The order is save slots first, then page buttons, then the rest from top to bottom
            // and left to right. _selectables[0] therefore depends on this sort.
            _selectables.Sort(CompareByPosition);
            LogSnapshot();
        }

        private bool ContainsSelectionWidget()
        {
            for (int i = 0; i < _selectables.Count; i++)
            {
                // HasComponent also skips a selectable destroyed since the last refresh.
                if (HasComponent(_selectables[i], "Utage.AdvUguiSelection")) return true;
            }
            return false;
        }

        private bool ContainsSaveLoadItem()
        {
            return GetFirstSaveLoadItem() != null;
        }

        private Selectable GetFirstSaveLoadItem()
        {
            for (int i = 0; i < _selectables.Count; i++)
            {
                if (HasComponent(_selectables[i], "UtageUguiSaveLoadItem")) return _selectables[i];
            }
            return null;
        }

        private static bool HasComponent(Selectable selectable, string fullName)
        {
            if (selectable == null) return false;
            MonoBehaviour[] behaviours = selectable.GetComponentsInChildren<MonoBehaviour>(false);
            for (int j = 0; j < behaviours.Length; j++)
            {
                MonoBehaviour behaviour = behaviours[j];
                if (behaviour != null && behaviour.GetType().FullName == fullName) return true;
            }
            return false;
        }

        private Selectable FindSelectable(GameObject selected)
        {
            if (selected == null) return null;
            Selectable selectable = selected.GetComponentInParent<Selectable>();
            if (selectable == null || !IsUsable(selectable)) return null;
            return selectable;
        }

        private static bool IsUsable(Selectable selectable)
        {
            if (selectable == null || selectable.gameObject == null || !selectable.gameObject.activeInHierarchy || !selectable.IsActive() || !selectable.IsInteractable())
            {
                return false;
            }

            CanvasGroup[] groups = selectable.GetComponentsInParent<CanvasGroup>(false);
            for (int i = 0; i < groups.Length; i++)
            {
                // A near-transparent or non-interactable parent group means the control sits on a
                // hidden panel even though it is active.
                if (groups[i].alpha <= 0.01f || !groups[i].interactable) return false;
            }
            return true;
        }

        private static int CompareByPosition(Selectable left, Selectable right)
        {
            Vector3 a = GetCenter(left.transform as RectTransform);
            Vector3 b = GetCenter(right.transform as RectTransform);
            int priorityCompare = GetPriority(left).CompareTo(GetPriority(right));
            if (priorityCompare != 0)
            {
                return priorityCompare;
            }
            // Unity world y grows upward, so the higher item sorts first. Centres within 5 units
            // on an axis count as level, and the label breaks the tie so the order stays stable.
            float yDelta = b.y - a.y;
            if (Mathf.Abs(yDelta) > 5f) return yDelta > 0 ? 1 : -1;
            float xDelta = a.x - b.x;
            if (Mathf.Abs(xDelta) > 5f) return xDelta > 0 ? 1 : -1;
            return string.Compare(UiLabelReader.GetLabel(left.gameObject), UiLabelReader.GetLabel(right.gameObject), StringComparison.Ordinal);
        }

        private static int GetPriority(Selectable selectable)
        {
            if (HasComponent(selectable, "UtageUguiSaveLoadItem")) return 0;
            string label = UiLabelReader.GetLabel(selectable.gameObject);
            // Matches page labels such as "第 3 页".
            if (label.StartsWith("第 ") && label.EndsWith(" 页")) return 1;
            return 2;
        }

        private static int GetBottomMenuOrder(string label)
        {
            if (label == "关闭菜单") return 0;
            if (label == "历史") return 1;
            if (label == "快进") return 2;
            if (label == "自动播放") return 3;
            if (label == "读档") return 4;
            if (label == "存档") return 5;
            if (label == "思绪整理") return 6;
            if (label == "设置") return 7;
            if (label == "打开菜单") return 8;
            return int.MaxValue;
        }

        private static Vector3 GetCenter(RectTransform rectTransform)
        {
            if (rectTransform == null) return Vector3.zero;
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        private void LogSnapshot()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("items=");
            builder.Append(_selectables.Count);
            for (int i = 0; i < _selectables.Count; i++)
            {
                builder.Append("; ");
                builder.Append(i + 1);
                builder.Append("=");
                builder.Append(UiLabelReader.GetLabel(_selectables[i].gameObject));
            }

            string signature = builder.ToString();
            // Logs only when the list changes, because the scan runs about three times a second.
            if (signature == _lastSignature) return;
            _lastSignature = signature;
            Main.Log.LogInfo("UI scan: " + signature);
        }
    }
}
