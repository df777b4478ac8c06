// Replacement for the mod library: the configurations of buttons, items, pieces and recipe requirements.
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public bool ActiveInCustomGUI { get; set; }
        public bool ActiveInGUI { get; set; }
        public string Hint { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; } = true;

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string CraftingStation { get; set; } = "";
        public int MinStationLevel { get; set; } = 1;
        /// <summary>Applied to the item only when set.</summary>
        public float Weight { get => _weight ?? 0f; set => _weight = value; }
        internal float? _weight;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; } = "";
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public static class CraftingStations
    {
        public static string None => "";
        public static string Workbench => "piece_workbench";
    }

    public static class PieceTables
    {
        /// <summary>
        /// This is the tool item's name here, which PieceManager resolves through that item's
        /// m_buildPieces. Jotunn's own PieceTables.Hammer is the table prefab's name,
        /// "_HammerPieceTable".
        /// </summary>
        public static string Hammer => "Hammer";
    }
}
