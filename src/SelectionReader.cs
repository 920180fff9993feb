/*
 * Tracks the choice buttons of a selection menu so that arrow keys move among them and each
 * focused option is spoken through the screen reader. A Harmony postfix on
 * Utage.AdvUguiSelectionManager.OnBeginWaitInput reads the manager's Items by reflection and fills
 * a shared static list of selectable and label pairs, then announces the count and the first
 * option. TryRestoreFromVisible can rebuild the same list by scanning loaded
 * Utage.AdvUguiSelection behaviours. Update only records arrow presses, and LateUpdate acts on
 * them in the same frame. Both prune options that became inactive or non-interactable, and an
 * empty list resets all state, which turns the reader off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    [HarmonyPatch]
    internal static class SelectionReader
    {
        /// <summary>
        /// Pairs an option's Selectable with the text spoken for it. Both are captured once, when
        /// the list is built.
        /// </summary>
        private sealed class SelectItem
        {
            public readonly Selectable Selectable;
            public readonly string Label;

            public SelectItem(Selectable selectable, string label)
            {
                Selectable = selectable;
                Label = label;
            }
        }

        /// <summary>
        /// Ordered options that _currentIndex points into; an empty list means the reader is
        /// inactive.
        /// </summary>
        private static readonly List<SelectItem> ActiveItems = new List<SelectItem>();
        /// <summary>
        /// -1 when no option is current.
        /// </summary>
        private static int _currentIndex = -1;
        /// <summary>
        /// -1 for up, 1 for down, 0 for none; Update sets it and LateUpdate consumes it.
        /// </summary>
        private static int _pendingDirection;
        /// <summary>
        /// Set on left or right so that LateUpdate puts Unity's selection back on the current
        /// option if it moved elsewhere.
        /// </summary>
        private static bool _restoreAfterHorizontal;
        /// <summary>
        /// Last object spoken, so an option Unity keeps selected is not read again every frame.
        /// </summary>
        private static GameObject _lastAnnounced;

        public static bool IsActive
        {
            get
            {
                return ActiveItems.Count > 0;
            }
        }

        public static void Reset()
        {
            ActiveItems.Clear();
            _currentIndex = -1;
            _pendingDirection = 0;
            _restoreAfterHorizontal = false;
            _lastAnnounced = null;
        }

        /// <summary>
        /// The else-if chain means up beats down, and vertical beats horizontal, when several keys
        /// go down in one frame.
        /// </summary>
        public static void Update()
        {
            RemoveInactiveItems();
            if (!IsActive)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                _pendingDirection = -1;
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                _pendingDirection = 1;
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow))
            {
                _restoreAfterHorizontal = true;
            }
        }

        /// <summary>
        /// Announces "返回选项。" instead of a count. With nothing visible it returns false and leaves
        /// the existing state untouched.
        /// </summary>
        public static bool TryRestoreFromVisible(string reason)
        {
            List<GameObject> visible = FindVisibleSelectionObjects();
            if (visible.Count == 0)
            {
                return false;
            }

            CaptureSelectionObjects(visible, true);
            Main.Log.LogInfo("Selection reader restored from visible selections: " + reason);
            return IsActive;
        }

        /// <summary>
        /// Does at most one action per frame, in this priority: a pending vertical move, then a
        /// horizontal restore, otherwise announcing a selection change made by Unity.
        /// </summary>
        public static void LateUpdate()
        {
            RemoveInactiveItems();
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

            if (_restoreAfterHorizontal)
            {
                RestoreCurrentSelection();
                _restoreAfterHorizontal = false;
                return;
            }

            AnnounceCurrentUnitySelection();
        }

        /// <summary>
        /// Looks up the game type and method by name at runtime. A warning is logged when either is
        /// missing, and the lookup result is returned as is.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            Type type = AccessTools.TypeByName("Utage.AdvUguiSelectionManager");
            if (type == null)
            {
                Main.Log.LogWarning("Utage.AdvUguiSelectionManager was not found. Selection reading is disabled.");
                return null;
            }

            System.Reflection.MethodInfo method = AccessTools.Method(type, "OnBeginWaitInput");
            if (method == null)
            {
                Main.Log.LogWarning("Utage.AdvUguiSelectionManager.OnBeginWaitInput was not found. Selection reading is disabled.");
            }

            return method;
        }

        /// <summary>
        /// Exceptions are logged and swallowed so that a failure here does not propagate out of the
        /// game's call.
        /// </summary>
        private static void Postfix(object __instance)
        {
            try
            {
                CaptureSelections(__instance);
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("Selection reader failed: " + ex.Message);
            }
        }

        private static void CaptureSelections(object manager)
        {
            CaptureSelectionObjects(GetItems(manager), false);
        }

        /// <summary>
        /// Clearing first makes a new menu replace the old one. An item is skipped if it is
        /// inactive, has no active Selectable below it, or has a blank label. If none survive, all
        /// state is reset.
        /// </summary>
        private static void CaptureSelectionObjects(List<GameObject> items, bool restored)
        {
            ActiveItems.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                GameObject item = items[i];
                if (item == null || !item.activeInHierarchy)
                {
                    continue;
                }

                Selectable selectable = item.GetComponentInChildren<Selectable>(false);
                string label = UiLabelReader.GetLabel(item);
                if (selectable != null && !string.IsNullOrWhiteSpace(label))
                {
                    ActiveItems.Add(new SelectItem(selectable, label));
                }
            }

            if (ActiveItems.Count == 0)
            {
                Reset();
                return;
            }

            _currentIndex = 0;
            // The first item is spoken with the count below, so the next announce check does not
            // read it again and cut the count off.
            _lastAnnounced = ActiveItems[0].Selectable.gameObject;
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(ActiveItems[0].Selectable.gameObject);
            }

            // Three options with "A" first give "出现 3 个选项。当前：A"; a restore gives "返回选项。当前：A".
            string prefix = restored ? "返回选项。" : "出现 " + ActiveItems.Count + " 个选项。";
            string message = prefix + "当前：" + ActiveItems[0].Label;
            ScreenReader.Say(message, true);
            Main.Log.LogInfo("Selections: " + GetActiveLabelsForLog());
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so the activeInHierarchy check
        /// filters those out. The type is matched by its full name, and each option needs an
        /// active, interactable Selectable and a non-blank label.
        /// </summary>
        private static List<GameObject> FindVisibleSelectionObjects()
        {
            List<GameObject> result = new List<GameObject>();
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.gameObject == null || !behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (behaviour.GetType().FullName != "Utage.AdvUguiSelection")
                {
                    continue;
                }

                Selectable selectable = behaviour.GetComponentInChildren<Selectable>(false);
                string label = UiLabelReader.GetLabel(behaviour.gameObject);
                if (selectable != null && selectable.gameObject.activeInHierarchy && selectable.IsActive() && selectable.IsInteractable() && !string.IsNullOrWhiteSpace(label))
                {
                    result.Add(behaviour.gameObject);
                }
            }

            // A higher world-space y sorts first, so the topmost option on screen becomes index 0.
            result.Sort(delegate(GameObject a, GameObject b)
            {
                return GetCenter(a.transform as RectTransform).y > GetCenter(b.transform as RectTransform).y ? -1 : 1;
            });
            return result;
        }

        /// <summary>
        /// Starts from _currentIndex, then falls back to Unity's selection. With neither, down
        /// gives Wrap(-1+1)=0 and up gives Wrap(0-1)=count-1, so the first press lands on an end.
        /// Example: count 3, current 2, down gives 3, which wraps to 0.
        /// </summary>
        private static void Move(int direction)
        {
            EventSystem eventSystem = EventSystem.current;
            int selectedIndex = IndexOfSelected(eventSystem != null ? eventSystem.currentSelectedGameObject : null);
            int activeIndex = _currentIndex >= 0 ? _currentIndex : selectedIndex;
            if (activeIndex < 0)
            {
                activeIndex = direction > 0 ? -1 : 0;
            }

            int next = Wrap(activeIndex + direction, ActiveItems.Count);
            SelectAndAnnounce(next);
        }

        /// <summary>
        /// Re-selects the current option only when something else is selected, and logs the
        /// correction. An out-of-range index does nothing.
        /// </summary>
        private static void RestoreCurrentSelection()
        {
            if (_currentIndex < 0 || _currentIndex >= ActiveItems.Count)
            {
                return;
            }

            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && eventSystem.currentSelectedGameObject != ActiveItems[_currentIndex].Selectable.gameObject)
            {
                eventSystem.SetSelectedGameObject(ActiveItems[_currentIndex].Selectable.gameObject);
                Main.Log.LogInfo("Selection horizontal navigation restored to: " + ActiveItems[_currentIndex].Label);
            }
        }

        /// <summary>
        /// Handles selection changes made by Unity itself. A newly selected option is announced, a
        /// selection outside the list is pulled back to the current option, and the option already
        /// announced is left alone.
        /// </summary>
        private static void AnnounceCurrentUnitySelection()
        {
            EventSystem eventSystem = EventSystem.current;
            int selected = IndexOfSelected(eventSystem != null ? eventSystem.currentSelectedGameObject : null);
            if (selected >= 0 && ActiveItems[selected].Selectable.gameObject != _lastAnnounced)
            {
                SelectAndAnnounce(selected);
            }
            else if (selected < 0)
            {
                RestoreCurrentSelection();
            }
        }

        /// <summary>
        /// Updates the index, Unity's selection and _lastAnnounced together, so
        /// AnnounceCurrentUnitySelection does not repeat this option next frame. An out-of-range
        /// index is ignored.
        /// </summary>
        private static void SelectAndAnnounce(int index)
        {
            if (index < 0 || index >= ActiveItems.Count)
            {
                return;
            }

            _currentIndex = index;
            SelectItem item = ActiveItems[index];
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(item.Selectable.gameObject);
            }

            _lastAnnounced = item.Selectable.gameObject;
            NativeUiFeedback.NotifyFocus(item.Selectable.gameObject);
            ScreenReader.Say(item.Label, true);
            Main.Log.LogInfo("Selection item: " + item.Label);
        }

        /// <summary>
        /// Matches the option's own object or a descendant of its Selectable first, then the
        /// nearest Selectable ancestor. Null or no match gives -1.
        /// </summary>
        private static int IndexOfSelected(GameObject selected)
        {
            if (selected == null)
            {
                return -1;
            }

            for (int i = 0; i < ActiveItems.Count; i++)
            {
                if (ActiveItems[i].Selectable.gameObject == selected || selected.transform.IsChildOf(ActiveItems[i].Selectable.transform))
                {
                    return i;
                }
            }

            Selectable parent = selected.GetComponentInParent<Selectable>();
            if (parent == null)
            {
                return -1;
            }

            for (int i = 0; i < ActiveItems.Count; i++)
            {
                if (ActiveItems[i].Selectable == parent)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Iterating backwards keeps RemoveAt from skipping elements.
        /// </summary>
        private static void RemoveInactiveItems()
        {
            for (int i = ActiveItems.Count - 1; i >= 0; i--)
            {
                Selectable selectable = ActiveItems[i].Selectable;
                if (selectable == null || selectable.gameObject == null || !selectable.gameObject.activeInHierarchy || !selectable.IsActive() || !selectable.IsInteractable())
                {
                    ActiveItems.RemoveAt(i);
                    // An option removed before the current one shifts it down by one.
                    if (i < _currentIndex) _currentIndex--;
                }
            }

            if (ActiveItems.Count == 0)
            {
                Reset();
                return;
            }

            // Example: four options with the last one current; if the last is removed, the index 3
            // equals the count and is clamped to 2.
            if (_currentIndex >= ActiveItems.Count)
            {
                _currentIndex = ActiveItems.Count - 1;
            }
        }

        /// <summary>
        /// Reads the manager's Items property and keeps only GameObject elements. A missing or
        /// non-enumerable property gives an empty list.
        /// </summary>
        private static List<GameObject> GetItems(object manager)
        {
            List<GameObject> result = new List<GameObject>();
            System.Collections.IEnumerable enumerable = GetProperty(manager, "Items") as System.Collections.IEnumerable;
            if (enumerable == null)
            {
                return result;
            }

            foreach (object item in enumerable)
            {
                GameObject gameObject = item as GameObject;
                if (gameObject != null)
                {
                    result.Add(gameObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Finds a public or non-public instance property. A null instance or a missing property
        /// yields null.
        /// </summary>
        private static object GetProperty(object instance, string propertyName)
        {
            if (instance == null)
            {
                return null;
            }

            System.Reflection.PropertyInfo property = instance.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            return property == null ? null : property.GetValue(instance, null);
        }

        /// <summary>
        /// Sends one step past either end to the other end; any negative value maps to count-1 and
        /// anything at or above count maps to 0. A count of 0 gives -1, which SelectAndAnnounce
        /// ignores.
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

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        /// are diagonal and their midpoint is the centre. A transform that is not a RectTransform
        /// gives zero.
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
        /// Joins the labels as "A | B | C" for the log.
        /// </summary>
        private static string GetActiveLabelsForLog()
        {
            List<string> labels = new List<string>();
            for (int i = 0; i < ActiveItems.Count; i++)
            {
                labels.Add(ActiveItems[i].Label);
            }

            return string.Join(" | ", labels.ToArray());
        }
    }
}
