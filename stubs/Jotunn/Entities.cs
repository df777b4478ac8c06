// Replacement for the mod library: the custom items, pieces and status effects a plug-in hands to the managers.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        /// <summary>Kept as data: this replacement resolves no placeholder references.</summary>
        public bool FixReference { get; }
        internal Recipe Recipe;

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
            ItemConfig = itemConfig ?? new ItemConfig();
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
        /// <summary>Kept as data: this replacement resolves no placeholder references.</summary>
        public bool FixReference { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            FixReference = fixReference;
            PieceConfig = pieceConfig ?? new PieceConfig();
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>Kept as data: this replacement resolves no placeholder references.</summary>
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }
}
