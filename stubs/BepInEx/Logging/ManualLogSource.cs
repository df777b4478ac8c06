// Stand-in for the mod loader: a named log source printing to Console.Out.
using System;

namespace BepInEx.Logging
{
    /// <summary>Prints each message as "[Level  :SourceName] text" (level padded to 7).</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}
