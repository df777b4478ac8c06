// Stand-in for the mod loader: the description, limit and tags of a config entry.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        /// <summary>The limit the value is clamped through, or null.</summary>
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>Free objects for other tools (e.g. a settings window); the file ignores them.</summary>
        public object[] Tags { get; }
    }
}
