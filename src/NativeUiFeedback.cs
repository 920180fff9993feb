/*
 * Sends an OnPointerEnter message with a null argument to the scripts on an active object, so
 * hover handlers run on keyboard focus; receivers are optional.
 */
using UnityEngine;

namespace ZangHuaAccessibilityMod
{
    internal static class NativeUiFeedback
    {
        public static void NotifyFocus(GameObject gameObject)
        {
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                return;
            }

            gameObject.SendMessage("OnPointerEnter", null, SendMessageOptions.DontRequireReceiver);
        }
    }
}
