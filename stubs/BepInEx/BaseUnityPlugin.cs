// Stand-in for the mod loader: the base class of every plug-in.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plug-in is a MonoBehaviour the loader adds to its manager GameObject. The constructor reads
    /// the class's [BepInPlugin] and sets up a log source named after the plug-in and its config file
    /// Paths.ConfigPath/GUID.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>(false);
            string guid = info?.GUID ?? GetType().FullName;
            string name = info?.Name ?? GetType().Name;
            Logger = new ManualLogSource(name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
        }

        /// <summary>Log source named after the plug-in's Name.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>The plug-in's config file.</summary>
        public ConfigFile Config { get; }
    }
}
