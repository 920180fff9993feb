using UnityEngine;
using UnityEngine.EventSystems;

namespace ZangHuaAccessibilityMod
{
    /// <summary>
    /// After returning to the game, retries for about one second to put focus back on a visible
    /// choice.
    /// </summary>
    internal static class UiReturnRestorer
    {
        private static float _restoreUntil;
        private static float _nextAttemptTime;
        private static bool _announced;
        private static string _reason;

        public static void Request(string reason)
        {
            _restoreUntil = Time.unscaledTime + 1f;
            // The first attempt waits 0.05 s so the returning screen can activate first.
            _nextAttemptTime = Time.unscaledTime + 0.05f;
            _announced = false;
            _reason = reason;
            Main.Log.LogInfo("Return restore requested: " + reason);
        }

        public static void Update()
        {
            if (_restoreUntil <= 0f)
            {
                return;
            }

            if (Time.unscaledTime > _restoreUntil)
            {
                _restoreUntil = 0f;
                return;
            }

            if (Time.unscaledTime < _nextAttemptTime)
            {
                return;
            }
            _nextAttemptTime = Time.unscaledTime + 0.18f;

            if (EventSystem.current != null)
            {
                // Clearing the selection makes the next focus count as a change, so it is spoken
                // again.
                EventSystem.current.SetSelectedGameObject(null);
            }

            BottomMenuNavigator.TryShowMainGameUi();
            if (SelectionReader.TryRestoreFromVisible("return restore: " + _reason))
            {
                // Success ends the window at once; otherwise another try comes 0.18 s later until
                // the one second runs out.
                _restoreUntil = 0f;
                return;
            }

            if (!_announced)
            {
                _announced = true;
                Main.Log.LogInfo("Return restore waiting silently: " + _reason);
            }
            Main.Log.LogInfo("Return restore attempt: " + _reason);
        }

        public static void Reset()
        {
            _restoreUntil = 0f;
            _nextAttemptTime = 0f;
            _announced = false;
            _reason = string.Empty;
        }
    }
}
