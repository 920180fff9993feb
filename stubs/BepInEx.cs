// Stand-in for BepInEx 5: the plug-in attribute, the plug-in base class with its logger, and the log
// source that writes to the console as BepInEx's console listener does.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Unlike the BepInEx base class, which also gives each plug-in its Config and Info, this
        /// one sets up only the Logger.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
