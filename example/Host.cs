/*
 * Drives the plug-in from typed lines. Start loads the game's code, then attaches the plug-in's
 * Main to an object that is kept across scene loads. Run turns each line into one call on
 * StandInGame, StandIn or the selected input field, then steps frames so that per-frame code can
 * react. Start must come before any Run.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utage;
using ZangHuaAccessibilityMod;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the game, starts the plug-in as BepInEx's chainloader does, and
    /// turns typed commands into game events and key presses, each followed by half a second of frames.
    /// </summary>
    public static class Host
    {
        public static void Start()
        {
            // The game's code is loaded before BepInEx starts its plug-ins, so patches find their targets.
            Assembly.Load("Assembly-CSharp");
            GameObject manager = new GameObject("BepInEx_Manager");
            // Keeps the plug-in alive when the screen command loads a new scene.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Main>();
        }

        public static void Run(string line)
        {
            string command = line.Trim();
            int space = command.IndexOf(' ');
            string argument = space < 0 ? string.Empty : command.Substring(space + 1);
            // "line 甲|你好" gives parts [甲, 你好], so the name is 甲 and the text 你好; with no '|',
            // parts holds only the argument and the name is empty.
            string[] parts = argument.Split('|');
            if (space >= 0) command = command.Substring(0, space);

            // "wait 2" gives 120 frames and "wait 0.5" gives 30; a negative wait gives a negative
            // count, so no frame runs.
            int frames = 30;
            bool done = true;
            KeyCode key;
            float seconds;
            // A known word whose check fails, such as dialog with one part or more than four,
            // falls through to the unknown branch; only screen, line, choices and type can set
            // done to false.
            if (command == "screen") done = StandInGame.Show(argument);
            else if (command == "line") done = StandInGame.ShowLine(parts.Length > 1 ? parts[0] : string.Empty, parts[parts.Length - 1]);
            else if (command == "param") StandInGame.RunCommand(new AdvCommandParam(new StringGridRow("Param", argument)));
            else if (command == "alpha") StandInGame.RunCommand(new AdvCommandAlphaText(new StringGridRow("AlphaText", argument)));
            else if (command == "choices") done = StandInGame.ShowChoices(parts);
            else if (command == "panel") StandInGame.OpenPanel(argument);
            else if (command == "dialog" && parts.Length >= 2 && parts.Length <= 4) StandInGame.OpenDialog(parts[0], parts.Skip(1).ToArray());
            else if (command == "key" && Enum.TryParse(argument, out key)) StandIn.PressKey(key);
            else if (command == "type") done = TypeText(argument);
            else if (command == "wait" && float.TryParse(argument, out seconds)) frames = (int)Math.Round(seconds * 60f);
            else if (command.Length > 0)
            {
                Console.WriteLine("[Host] unknown command: " + line);
                return;
            }
            if (!done) Console.WriteLine("[Host] not on this screen: " + line);
            for (int i = 0; i < frames; i++) StandIn.RunFrame();
        }

        /// <summary>
        /// Gives false when nothing is selected or the selected object has no InputField; otherwise
        /// it replaces the field's whole text.
        /// </summary>
        private static bool TypeText(string text)
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            InputField input = selected != null ? selected.GetComponent<InputField>() : null;
            if (input == null) return false;
            input.text = text;
            return true;
        }
    }
}
