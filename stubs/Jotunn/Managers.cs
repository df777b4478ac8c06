// Replacement for the mod library: the managers that clone prefabs and register items, pieces, status effects and buttons with the game.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>Clones vanilla prefabs into an inactive holder and finds prefabs by name.</summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised each time the game's object database wakes, after the custom content is registered in it.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _holder;

        private Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("CustomPrefabs");
                    _holder.SetActive(false);
                }
                return _holder.transform;
            }
        }

        /// <summary>Copies the vanilla prefab <paramref name="baseName"/> under the inactive holder (so it does not wake) and names it <paramref name="name"/>.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var existing = FindCustom(name);
            if (existing != null)
            {
                Main.Warn($"CreateClonedPrefab: a custom prefab named '{name}' already exists; returning it.");
                return existing;
            }
            var vanilla = FindVanilla(baseName);
            if (vanilla == null)
            {
                Main.Warn($"CreateClonedPrefab: no vanilla prefab named '{baseName}' to clone as '{name}'.");
                return null;
            }
            var clone = Object.Instantiate(vanilla, Holder);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }

        /// <summary>The custom prefab of that name, else the vanilla one, else null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var custom = FindCustom(name);
            return custom != null ? custom : FindVanilla(name);
        }

        internal void Remember(GameObject prefab)
        {
            if (prefab != null && FindCustom(prefab.name) == null) _prefabs[prefab.name] = prefab;
        }

        private GameObject FindCustom(string name)
        {
            if (!_prefabs.TryGetValue(name, out var prefab)) return null;
            if (prefab != null) return prefab;
            _prefabs.Remove(name);
            return null;
        }

        private static GameObject FindVanilla(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var scene = ZNetScene.instance;
            var found = scene != null ? Registry.FindByName(scene.m_prefabs, name) : null;
            if (found != null) return found;
            var db = ObjectDB.instance;
            return db != null ? Registry.FindByName(db.m_items, name) : null;
        }

        internal static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        internal void Reset()
        {
            OnVanillaPrefabsAvailable = null;
            _prefabs.Clear();
            if (_holder != null) Object.Destroy(_holder);
            _holder = null;
        }
    }

    /// <summary>Registers custom items (with their recipes) and status effects in the object database.</summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (statusEffect == null || statusEffect.StatusEffect == null)
            {
                Main.Warn("AddStatusEffect: no status effect given.");
                return false;
            }
            if (_effects.Exists(e => e.StatusEffect == statusEffect.StatusEffect))
            {
                Main.Warn($"AddStatusEffect: '{statusEffect.StatusEffect.name}' was already added.");
                return false;
            }
            _effects.Add(statusEffect);
            var db = ObjectDB.instance;
            if (db != null) Register(statusEffect, db);
            return true;
        }

        public bool AddItem(CustomItem item)
        {
            if (item == null || item.ItemPrefab == null || item.ItemDrop == null)
            {
                Main.Warn("AddItem: the item needs a prefab with an ItemDrop.");
                return false;
            }
            if (_items.Exists(i => i.ItemPrefab == item.ItemPrefab || i.ItemPrefab.name == item.ItemPrefab.name))
            {
                Main.Warn($"AddItem: an item named '{item.ItemPrefab.name}' was already added.");
                return false;
            }
            ApplyConfig(item);
            PrefabManager.Instance.Remember(item.ItemPrefab);
            _items.Add(item);
            var db = ObjectDB.instance;
            if (db != null) Register(item, db);
            return true;
        }

        internal void RegisterAll(ObjectDB db)
        {
            foreach (var effect in _effects) Register(effect, db);
            foreach (var item in _items) Register(item, db);
        }

        internal void Reset()
        {
            _items.Clear();
            _effects.Clear();
        }

        private static void ApplyConfig(CustomItem item)
        {
            var data = item.ItemDrop.m_itemData;
            var shared = data != null ? data.m_shared : null;
            if (shared == null) return;
            var config = item.ItemConfig;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.Icon != null) shared.m_icons = new[] { config.Icon };
            if (config._weight.HasValue) shared.m_weight = config._weight.Value;
        }

        private static void Register(CustomStatusEffect effect, ObjectDB db)
        {
            Registry.AddOnce(db.m_StatusEffects, effect.StatusEffect);
        }

        private static void Register(CustomItem item, ObjectDB db)
        {
            var prefab = item.ItemPrefab;
            if (prefab == null) return;
            if (item.ItemDrop.m_itemData != null) item.ItemDrop.m_itemData.m_dropPrefab = prefab;

            Registry.AddOnce(db.m_items, prefab);
            Registry.AddToScene(prefab);

            var config = item.ItemConfig;
            if (item.Recipe == null)
            {
                item.Recipe = ScriptableObject.CreateInstance<Recipe>();
                item.Recipe.name = "Recipe_" + prefab.name;
            }
            var recipe = item.Recipe;
            recipe.m_item = item.ItemDrop;
            recipe.m_craftingStation = Registry.FindCraftingStation(config.CraftingStation, prefab.name);
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_resources = Registry.ResolveRequirements(config.Requirements, db, prefab.name);
            Registry.AddOnce(db.m_recipes, recipe);
        }
    }

    /// <summary>Registers custom build pieces in their piece table and the scene's prefab list.</summary>
    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece piece)
        {
            if (piece == null || piece.PiecePrefab == null || piece.Piece == null)
            {
                Main.Warn("AddPiece: the piece needs a prefab with a Piece.");
                return false;
            }
            if (_pieces.Exists(p => p.PiecePrefab == piece.PiecePrefab || p.PiecePrefab.name == piece.PiecePrefab.name))
            {
                Main.Warn($"AddPiece: a piece named '{piece.PiecePrefab.name}' was already added.");
                return false;
            }
            var config = piece.PieceConfig;
            var target = piece.Piece;
            if (config.Name != null) target.m_name = config.Name;
            if (config.Description != null) target.m_description = config.Description;
            if (config.Icon != null) target.m_icon = config.Icon;
            if (config.Category != null) target.m_category = config.Category;
            PrefabManager.Instance.Remember(piece.PiecePrefab);
            _pieces.Add(piece);
            var db = ObjectDB.instance;
            if (db != null) Register(piece, db);
            return true;
        }

        internal void RegisterAll(ObjectDB db)
        {
            foreach (var piece in _pieces) Register(piece, db);
        }

        internal void Reset() => _pieces.Clear();

        private static void Register(CustomPiece piece, ObjectDB db)
        {
            var prefab = piece.PiecePrefab;
            if (prefab == null || piece.Piece == null) return;
            var config = piece.PieceConfig;
            piece.Piece.m_craftingStation = Registry.FindCraftingStation(config.CraftingStation, prefab.name);
            piece.Piece.m_resources = Registry.ResolveRequirements(config.Requirements, db, prefab.name);

            var table = FindPieceTable(config.PieceTable, db);
            if (table != null) Registry.AddOnce(table.m_pieces, prefab);
            else Main.Warn($"AddPiece: no piece table '{config.PieceTable}' for '{prefab.name}'.");
            Registry.AddToScene(prefab);
        }

        /// <summary>The build-piece table of the tool item of that name (e.g. "Hammer").</summary>
        private static PieceTable FindPieceTable(string name, ObjectDB db)
        {
            var tool = Registry.FindByName(db.m_items, name);
            return tool != null ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        }
    }

    /// <summary>Registers plug-in buttons with the game's input.</summary>
    public class InputManager
    {
        private static InputManager _instance;
        public static InputManager Instance => _instance ??= new InputManager();

        /// <summary>Binds the button's name in the game's input to the key of its config entry (adding it or rebinding it).</summary>
        public void AddButton(string modGuid, ButtonConfig button)
        {
            // Binds at once and ignores modGuid. Jotunn's InputManager keeps the buttons it is
            // given for each mod and binds them when the game's input is set up.
            ZInput.AddButton(button.Name, button.Config.Value);
        }
    }

    /// <summary>Look-ups and list helpers shared by the managers.</summary>
    internal static class Registry
    {
        internal static GameObject FindByName(List<GameObject> list, string name)
        {
            if (list == null || string.IsNullOrEmpty(name)) return null;
            foreach (var go in list)
                if (go != null && go.name == name) return go;
            return null;
        }

        internal static void AddOnce<T>(List<T> list, T value) where T : Object
        {
            if (value != null && !list.Contains(value)) list.Add(value);
        }

        internal static void AddToScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            AddOnce(scene.m_prefabs, prefab);
        }

        /// <summary>The CraftingStation of the scene prefab of that name; null for no station ("" or null).</summary>
        internal static CraftingStation FindCraftingStation(string name, string owner)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var scene = ZNetScene.instance;
            var prefab = scene != null ? FindByName(scene.m_prefabs, name) : null;
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                Main.Warn($"'{owner}': no crafting station '{name}'.");
                return null;
            }
            return station;
        }

        /// <summary>One requirement per config whose item resolves to an ItemDrop; the others are skipped with a warning.</summary>
        internal static Piece.Requirement[] ResolveRequirements(RequirementConfig[] configs, ObjectDB db, string owner)
        {
            var result = new List<Piece.Requirement>();
            if (configs == null) return result.ToArray();
            foreach (var config in configs)
            {
                if (config == null || string.IsNullOrEmpty(config.Item)) continue;
                var prefab = FindByName(db.m_items, config.Item);
                if (prefab == null) prefab = PrefabManager.Instance.GetPrefab(config.Item);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Main.Warn($"'{owner}': requirement item '{config.Item}' not found.");
                    continue;
                }
                result.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = config.Amount,
                    m_amountPerLevel = config.AmountPerLevel,
                    m_recover = config.Recover
                });
            }
            return result.ToArray();
        }
    }
}
