// Stand-in for the mod loader: the attributes a plug-in class carries.
using System;

namespace BepInEx
{
    /// <summary>Marks a plug-in class with its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>A hard dependency: the plug-in loads after the one with this id, and is skipped without it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid)
        {
            DependencyGUID = guid;
        }

        public string DependencyGUID { get; }
    }
}
