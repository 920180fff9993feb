using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The engine stand-in is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Drives the plug-in through the example's host: the plug-in is loaded once per process, since a
    /// second Awake would patch every method twice.
    /// </summary>
    internal static class Play
    {
        internal static readonly string StartLog;

        static Play()
        {
            StartLog = Capture(Host.Start);
        }

        /// <summary>Runs the example's commands and returns every line printed.</summary>
        internal static string[] Run(params string[] commands)
        {
            return Capture(() =>
            {
                foreach (string command in commands) Host.Run(command);
            }).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Runs the commands and returns what the screen reader spoke.</summary>
        internal static string[] Said(params string[] commands)
        {
            return Run(commands).Where(line => line.StartsWith("[Tolk] ")).Select(line => line.Substring(7)).ToArray();
        }

        internal static GameObject Named(string name)
        {
            return Resources.FindObjectsOfTypeAll<GameObject>().First(gameObject => gameObject.name == name);
        }

        internal static GameObject Labelled(string label)
        {
            return Resources.FindObjectsOfTypeAll<Text>().First(text => text.text == label && text.gameObject.activeInHierarchy).transform.parent.gameObject;
        }

        internal static GameObject Selected
        {
            get { return EventSystem.current.currentSelectedGameObject; }
            set { EventSystem.current.SetSelectedGameObject(value); }
        }

        private static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString().Replace("\r", string.Empty);
        }
    }
}
