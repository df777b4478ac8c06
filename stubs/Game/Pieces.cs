// Stand-in for the game: build pieces, piece tables, wear, crafting stations, and the hover/interact interfaces.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    /// <summary>
    /// A plain string here, where the game's Piece keeps its category as the PieceCategory enum.
    /// </summary>
    public string m_category = "Building";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_allowAltGroundPlacement;
    public bool m_clipEverything;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A piece's health and its wear-state visuals (kept as data).</summary>
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_snowDamageImmune;
    public float m_health = 100f;
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
