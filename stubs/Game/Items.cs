// Stand-in for the game: items (ItemDrop and its data), the object database and recipes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Host: a copy of the prefab's item data, carrying the prefab as m_dropPrefab.</summary>
    public static ItemData TakeFromPrefab(GameObject prefab)
    {
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) throw new ArgumentException("'" + prefab.name + "' has no ItemDrop", nameof(prefab));
        ItemData data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        return data;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;

        /// <summary>A copy that shares m_shared with this one.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { None, Material, OneHandedWeapon, Shield, Chest, Utility, Tool, Misc }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_teleportable = true;
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    /// <summary>Runs when the database wakes, after the host filled it with the vanilla items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (m_items == null) return null;
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
