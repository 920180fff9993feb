using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZangHuaAccessibilityMod
{
    [HarmonyPatch]
    internal static class SystemDialogReader
    {
        /// <summary>
        /// Harmony patches every returned method. Only parameterised Open overloads on the one-,
        /// two- and three-button dialog types are picked; a type that cannot be resolved is
        /// skipped, so the patch can apply with fewer targets.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] typeNames = { "Utage.SystemUiDialog1Button", "Utage.SystemUiDialog2Button", "Utage.SystemUiDialog3Button" };
            for (int i = 0; i < typeNames.Length; i++)
            {
                Type type = AccessTools.TypeByName(typeNames[i]);
                if (type == null) continue;
                MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int j = 0; j < methods.Length; j++)
                {
                    MethodInfo method = methods[j];
                    if (method.Name == "Open" && method.GetParameters().Length > 0) yield return method;
                }
            }
        }

        /// <summary>
        /// Runs after Open has filled in the dialog's texts. Any exception is logged as a warning
        /// and swallowed so the dialog still opens.
        /// </summary>
        private static void Postfix(object __instance)
        {
            try
            {
                AnnounceDialog(__instance);
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("System dialog reader failed: " + ex.Message);
            }
        }

        private static void AnnounceDialog(object dialog)
        {
            // Title and button texts are private fields read by name; a missing field or a
            // non-Text value gives null and is left out.
            Text title = GetFieldValue(dialog, "titleText") as Text;
            List<Text> buttons = new List<Text>();
            AddText(buttons, GetFieldValue(dialog, "button1Text") as Text);
            AddText(buttons, GetFieldValue(dialog, "button2Text") as Text);
            AddText(buttons, GetFieldValue(dialog, "button3Text") as Text);

            string titleText = title != null ? UiLabelReader.Clean(title.text) : string.Empty;
            List<string> buttonTexts = new List<string>();
            for (int i = 0; i < buttons.Count; i++)
            {
                string text = UiLabelReader.Clean(buttons[i].text);
                if (!string.IsNullOrWhiteSpace(text)) buttonTexts.Add(text);
            }

            // Nothing readable means no announcement and no focus change.
            if (string.IsNullOrWhiteSpace(titleText) && buttonTexts.Count == 0) return;

            // Focus goes to the Button above the first button label, so Enter works straight after
            // the announcement. The fields are read in the order 1, 2, 3, so this is button1 when
            // it exists.
            Button firstButton = buttons.Count > 0 ? buttons[0].GetComponentInParent<Button>() : null;
            if (firstButton != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(firstButton.gameObject);
            }

            string announcement = titleText;
            if (buttonTexts.Count > 0)
            {
                string buttonLine = "按钮：" + string.Join("，", buttonTexts.ToArray());
                // With title "保存?" and buttons "是", "否" this gives "保存?。按钮：是，否"; with no title
                // only the button line is spoken.
                announcement = announcement.Length > 0 ? announcement + "。" + buttonLine : buttonLine;
            }

            ScreenReader.Say(announcement, true);
            Main.Log.LogInfo("System dialog: " + announcement);
        }

        private static void AddText(List<Text> list, Text text)
        {
            if (text != null) list.Add(text);
        }

        /// <summary>
        /// Walks up the base types because a private field declared in a base class is not returned
        /// by GetField on the derived type.
        /// </summary>
        private static object GetFieldValue(object instance, string fieldName)
        {
            Type type = instance != null ? instance.GetType() : null;
            while (type != null)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(instance);
                type = type.BaseType;
            }
            return null;
        }
    }
}
