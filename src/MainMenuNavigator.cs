/*
 * Tracks the game's title menu and reads its items through the screen reader. Update records arrow
 * keys and rescans the scene every 0.35 seconds. LateUpdate then acts on what was recorded: it
 * moves focus up or down itself, puts focus back after a left or right key, or announces a focus
 * change made by other input. RefreshItems rebuilds a sorted item list whenever a live title root
 * exists. _currentIndex and _lastAnnounced carry the focus between frames, and a static
 * suppression window lets other code silence the automatic first-item announcement.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    internal sealed class MainMenuNavigator
    {
        /// <summary>
        /// Usable, labelled selectables from the latest scan, sorted by CompareMenuItems.
        /// _currentIndex is a position in this list, and the list is rebuilt on every scan.
        /// </summary>
        private readonly List<MenuItem> _items = new List<MenuItem>();
        /// <summary>
        /// Labels already taken in the current scan; a second selectable with the same label is
        /// dropped.
        /// </summary>
        private readonly HashSet<string> _seenLabels = new HashSet<string>();
        /// <summary>
        /// -1 means the navigator has not chosen an item yet. A rescan does not recompute it, so it
        /// keeps pointing at the same position in the newly sorted list.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// Uses unscaled time, so scans keep running while the game's time scale is zero.
        /// </summary>
        private float _nextRefreshTime;
        /// <summary>
        /// -1 for up, +1 for down, 0 for none. Update sets it and LateUpdate consumes it.
        /// </summary>
        private int _pendingDirection;
        private bool _restoreAfterHorizontal;
        private bool _isActive;
        /// <summary>
        /// The object spoken last, compared against the current selection so the same item is not
        /// announced twice.
        /// </summary>
        private GameObject _lastAnnounced;
        private string _lastLoggedSignature = string.Empty;
        /// <summary>
        /// Static, so every instance shares one deadline measured in unscaled time.
        /// </summary>
        private static float _suppressAutoAnnouncementUntil;

        public bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>
        /// The deadline only ever moves later. For example, if the deadline is 12.0 and a call at
        /// time 10 asks for 1 second, the result would be 11, so 12.0 is kept.
        /// </summary>
        public static void SuppressAutoAnnouncement(float seconds)
        {
            float until = Time.unscaledTime + seconds;
            if (until > _suppressAutoAnnouncementUntil)
            {
                _suppressAutoAnnouncementUntil = until;
            }
        }

        /// <summary>
        /// Setting _nextRefreshTime to 0 makes the next Update rescan at once.
        /// </summary>
        public void Reset()
        {
            _items.Clear();
            _seenLabels.Clear();
            _currentIndex = -1;
            _pendingDirection = 0;
            _restoreAfterHorizontal = false;
            _isActive = false;
            _lastAnnounced = null;
            _lastLoggedSignature = string.Empty;
            _nextRefreshTime = 0f;
        }

        /// <summary>
        /// Keys are read only while a title root is active. Up wins over Down, and both win over a
        /// horizontal key in the same frame. The periodic scan runs even while inactive, which is
        /// how the menu's appearance is detected.
        /// </summary>
        public void Update()
        {
            if (_isActive)
            {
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

            if (Time.unscaledTime >= _nextRefreshTime)
            {
                RefreshItems();
            }
        }

        /// <summary>
        /// Does at most one action per frame, in this priority: a pending vertical move, then
        /// restoring after a horizontal key, then announcing a selection change.
        /// </summary>
        public void LateUpdate()
        {
            if (!_isActive)
            {
                return;
            }

            if (_pendingDirection != 0)
            {
                MoveByPendingDirection();
                return;
            }

            if (_restoreAfterHorizontal)
            {
                RestoreCurrentSelection();
                _restoreAfterHorizontal = false;
                return;
            }

            AnnounceSelectionChange();
        }

        /// <summary>
        /// Rescans first, so the move uses the current list. The starting point is the remembered
        /// index, then the EventSystem selection. With neither, Down starts from -1 and lands on
        /// item 0. With four items, Up starts from 0, and 0 - 1 wraps to item 3.
        /// </summary>
        private void MoveByPendingDirection()
        {
            RefreshItems();
            if (_items.Count == 0)
            {
                _pendingDirection = 0;
                return;
            }

            EventSystem eventSystem = EnsureEventSystem();
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            int selectedIndex = IndexOfSelected(selected);
            int sourceIndex = _currentIndex >= 0 ? _currentIndex : selectedIndex;
            if (sourceIndex < 0)
            {
                sourceIndex = _pendingDirection > 0 ? -1 : 0;
            }

            int target = Wrap(sourceIndex + _pendingDirection, _items.Count);
            SelectAndAnnounce(target, true);
            _pendingDirection = 0;
        }

        /// <summary>
        /// If a left or right key moved the EventSystem selection off the remembered item, the
        /// selection is set back onto it.
        /// </summary>
        private void RestoreCurrentSelection()
        {
            if (_currentIndex < 0 || _currentIndex >= _items.Count)
            {
                return;
            }

            EventSystem eventSystem = EnsureEventSystem();
            if (eventSystem != null && eventSystem.currentSelectedGameObject != _items[_currentIndex].Selectable.gameObject)
            {
                eventSystem.SetSelectedGameObject(_items[_currentIndex].Selectable.gameObject);
                Main.Log.LogInfo("Main menu horizontal navigation restored to: " + _items[_currentIndex].Label);
            }
        }

        /// <summary>
        /// Reads only EventSystem.current, with no fallback. It speaks when the selection lands on
        /// a listed item, or a child of one, that differs from the last one spoken. A selection
        /// outside the list is ignored.
        /// </summary>
        private void AnnounceSelectionChange()
        {
            if (_items.Count == 0)
            {
                return;
            }

            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            int selectedIndex = IndexOfSelected(selected);
            if (selectedIndex >= 0 && selected != _lastAnnounced)
            {
                SelectAndAnnounce(selectedIndex, false);
            }
        }

        /// <summary>
        /// When forceUnitySelection is true, the EventSystem selection is moved as well. False is
        /// used when following a selection that was already made. _lastAnnounced is set here, so
        /// the next AnnounceSelectionChange sees no change and stays silent.
        /// </summary>
        private void SelectAndAnnounce(int index, bool forceUnitySelection)
        {
            if (index < 0 || index >= _items.Count)
            {
                return;
            }

            MenuItem item = _items[index];
            _currentIndex = index;
            if (forceUnitySelection)
            {
                EventSystem eventSystem = EnsureEventSystem();
                if (eventSystem != null)
                {
                    eventSystem.SetSelectedGameObject(item.Selectable.gameObject);
                }
            }

            _lastAnnounced = item.Selectable.gameObject;
            NativeUiFeedback.NotifyFocus(item.Selectable.gameObject);
            ScreenReader.Say(item.Label, true);
            Main.Log.LogInfo("Main menu item: " + item.Label);
        }

        /// <summary>
        /// Clears and rebuilds the list and sets _isActive from the presence of title roots. With
        /// no roots the list stays empty, and the log records zero roots.
        /// </summary>
        private void RefreshItems()
        {
            // Scheduled even when called from MoveByPendingDirection, so a move also delays the
            // next periodic scan.
            _nextRefreshTime = Time.unscaledTime + 0.35f;
            _items.Clear();
            _seenLabels.Clear();

            List<GameObject> titleRoots = FindActiveTitleRoots();
            _isActive = titleRoots.Count > 0;
            if (!_isActive)
            {
                LogMenuSnapshot(0);
                return;
            }

            AddAllActiveSelectables();

            _items.Sort(CompareMenuItems);
            LogMenuSnapshot(titleRoots.Count);

            EventSystem eventSystem = EnsureEventSystem();
            // Gives a starting focus only when nothing is selected, so an existing selection is
            // left alone. A pending arrow move gives its own focus instead, so item 0 is neither
            // announced first nor stepped over.
            if (_items.Count > 0 && eventSystem != null && eventSystem.currentSelectedGameObject == null && _pendingDirection == 0)
            {
                // During the suppression window, item 0 is focused silently. _lastAnnounced is
                // still set so that AnnounceSelectionChange does not speak it on a later frame.
                if (Time.unscaledTime < _suppressAutoAnnouncementUntil)
                {
                    _currentIndex = 0;
                    eventSystem.SetSelectedGameObject(_items[0].Selectable.gameObject);
                    _lastAnnounced = _items[0].Selectable.gameObject;
                    NativeUiFeedback.NotifyFocus(_items[0].Selectable.gameObject);
                    Main.Log.LogInfo("Main menu auto focus suppressed: " + _items[0].Label);
                }
                else
                {
                    SelectAndAnnounce(0, true);
                }
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive and non-scene objects, so only those active
        /// in the hierarchy count. Roots are matched by the type name string, so no reference to
        /// that type is needed.
        /// </summary>
        private List<GameObject> FindActiveTitleRoots()
        {
            List<GameObject> roots = new List<GameObject>();
            MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour.gameObject == null || !behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Type type = behaviour.GetType();
                if (type != null && type.Name == "UtageUguiTitle")
                {
                    roots.Add(behaviour.gameObject);
                }
            }
            return roots;
        }

        /// <summary>
        /// Scans every Selectable loaded, not only those under the title roots, so any usable
        /// labelled control counts. Blank labels are skipped.
        /// </summary>
        private void AddAllActiveSelectables()
        {
            Selectable[] selectables = Resources.FindObjectsOfTypeAll<Selectable>();
            for (int i = 0; i < selectables.Length; i++)
            {
                Selectable selectable = selectables[i];
                if (!IsUsable(selectable))
                {
                    continue;
                }

                string label = UiLabelReader.GetLabel(selectable.gameObject);
                // HashSet.Add returns false for a duplicate, so whichever duplicate
                // FindObjectsOfTypeAll returns first is kept.
                if (string.IsNullOrWhiteSpace(label) || !_seenLabels.Add(label))
                {
                    continue;
                }

                _items.Add(new MenuItem(selectable, label, GetCenter(selectable.transform as RectTransform)));
            }
        }

        /// <summary>
        /// Builds a signature such as "titleRoots=1; items=2; 1=A; 2=B". It logs only when the
        /// signature changes, so the 0.35-second rescans do not repeat identical lines.
        /// </summary>
        private void LogMenuSnapshot(int titleRootCount)
        {
            StringBuilder signature = new StringBuilder();
            signature.Append("titleRoots=");
            signature.Append(titleRootCount);
            signature.Append("; items=");
            signature.Append(_items.Count);
            for (int i = 0; i < _items.Count; i++)
            {
                signature.Append("; ");
                signature.Append(i + 1);
                signature.Append("=");
                signature.Append(_items[i].Label);
            }

            string value = signature.ToString();
            if (value == _lastLoggedSignature)
            {
                return;
            }

            _lastLoggedSignature = value;
            Main.Log.LogInfo("Main menu scan: " + value);
        }

        /// <summary>
        /// Beyond being active and interactable, the control is rejected if a CanvasGroup on it or
        /// an ancestor has alpha at or below 0.01 or is not interactable.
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
        /// GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so the
        /// midpoint of corners 0 and 2 is the centre in world space. A missing RectTransform gives
        /// the zero vector.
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
        /// Known title entries come first, in fixed order. Next, the higher item on screen comes
        /// first, then the one further left, then ordinal label order. Offsets of 5 units or less
        /// count as equal: left y 100 and right y 103 differ by 3, so x decides.
        /// </summary>
        private static int CompareMenuItems(MenuItem left, MenuItem right)
        {
            int leftOrder = GetTitleMenuOrder(left.Label);
            int rightOrder = GetTitleMenuOrder(right.Label);
            if (leftOrder != rightOrder)
            {
                return leftOrder.CompareTo(rightOrder);
            }

            // A positive delta means the right item sits higher, so it sorts before the left item
            // (return 1).
            float yDelta = right.Center.y - left.Center.y;
            if (Mathf.Abs(yDelta) > 5f)
            {
                return yDelta > 0f ? 1 : -1;
            }

            float xDelta = left.Center.x - right.Center.x;
            if (Mathf.Abs(xDelta) > 5f)
            {
                return xDelta > 0f ? 1 : -1;
            }
            return string.Compare(left.Label, right.Label, StringComparison.Ordinal);
        }

        /// <summary>
        /// Matches an English keyword as a case-insensitive substring, or the exact localized
        /// label. Checks run in order, so a label containing both "start" and "load" gets 0.
        /// Substrings match widely, for example "system" contains "sys". Everything else gets 100,
        /// after all known entries.
        /// </summary>
        private static int GetTitleMenuOrder(string label)
        {
            string text = label == null ? string.Empty : label.ToLowerInvariant();
            if (text.Contains("start") || label == Loc.GetMenuLabel("title menu start b")) return 0;
            if (text.Contains("load") || label == Loc.GetMenuLabel("title menu load b")) return 1;
            if (text.Contains("flowchart") || label == Loc.GetMenuLabel("title menu flowchart b")) return 2;
            if (text.Contains("extra") || label == Loc.GetMenuLabel("title menu extra b")) return 3;
            if (text.Contains("dlc") || label == Loc.GetMenuLabel("title menu dlc b")) return 4;
            if (text.Contains("sys") || label == Loc.GetMenuLabel("title menu sys b")) return 5;
            if (text.Contains("exit") || label == Loc.GetMenuLabel("title menu exit b")) return 6;
            return 100;
        }

        /// <summary>
        /// The first pass matches an item or any child of it. The second pass uses the nearest
        /// Selectable among the object and its ancestors. Returns -1 for null or no match.
        /// </summary>
        private int IndexOfSelected(GameObject selected)
        {
            if (selected == null)
            {
                return -1;
            }

            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Selectable.gameObject == selected || selected.transform.IsChildOf(_items[i].Selectable.transform))
                {
                    return i;
                }
            }

            Selectable parentSelectable = selected.GetComponentInParent<Selectable>();
            if (parentSelectable == null)
            {
                return -1;
            }

            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Selectable == parentSelectable)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Handles only a single step past either end, which is all the ±1 moves need. Returns -1
        /// for an empty list.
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
        /// Falls back to the first EventSystem found when none is current, and returns null when
        /// none exists. No EventSystem is ever created.
        /// </summary>
        private static EventSystem EnsureEventSystem()
        {
            EventSystem current = EventSystem.current;
            if (current != null)
            {
                return current;
            }

            EventSystem[] systems = UnityEngine.Object.FindObjectsOfType<EventSystem>();
            return systems.Length > 0 ? systems[0] : null;
        }

        /// <summary>
        /// A snapshot taken at scan time. Center is not updated until the next scan.
        /// </summary>
        private sealed class MenuItem
        {
            public readonly Selectable Selectable;
            public readonly string Label;
            public readonly Vector3 Center;

            public MenuItem(Selectable selectable, string label, Vector3 center)
            {
                Selectable = selectable;
                Label = label;
                Center = center;
            }
        }
    }
}
