// Stand-in for BepInEx 5, the plug-in loader: the plug-in base class, its attributes and its log.
using System;

namespace BepInEx
{
    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            // The loader names a plug-in's log after the name in its BepInPlugin attribute.
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        protected Logging.ManualLogSource Logger { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Keeps only the name, unlike BepInEx, which also stores the GUID and version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { Name = name; }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid, string minimumVersion) { }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile { }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Writes to the console, unlike BepInEx, which passes entries to registered log
            // listeners.
            Console.WriteLine(string.Format("[{0,-7}:{1}] {2}", level, sourceName, data));
        }
    }
}
