// Stand-in for the game: the host's handle on it (main menu with the vanilla prefabs, a new world, players), in place of the game's own start-up.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameBoot
{
    /// <summary>The local player's name.</summary>
    public static string PlayerName = "Skadi";

    static GameObject s_holder;
    static GameObject s_playerPrefab;
    static readonly List<AudioClip> s_clips = new List<AudioClip>();
    static readonly List<GameObject> s_worldObjects = new List<GameObject>();
    static long s_lastPeer = ZDO.LocalPeerId;

    /// <summary>
    /// The game at its main menu: the vanilla prefabs under an inactive holder, ZNetScene, then
    /// ObjectDB (whose Awake finds every vanilla prefab in place), placeholder sounds. Calling it
    /// again rebuilds all of it.
    /// </summary>
    public static void StartGame()
    {
        if (ObjectDB.instance != null) Object.DestroyImmediate(ObjectDB.instance.gameObject);
        if (ZNetScene.instance != null) Object.DestroyImmediate(ZNetScene.instance.gameObject);
        if (s_holder != null) Object.DestroyImmediate(s_holder);
        foreach (AudioClip clip in s_clips)
            if (clip != null) Object.DestroyImmediate(clip);
        s_clips.Clear();
        InventoryGui.m_visible = false;
        Menu.m_visible = false;
        Minimap.m_isOpen = false;

        foreach (string name in new[] { "sfx_footstep_snow", "sfx_ice_crystal_hit", "sfx_wood_break", "sfx_jump" })
            s_clips.Add(AudioClip.Create(name, 4410, 1, 44100, false));

        s_holder = new GameObject("_VanillaPrefabs");
        s_holder.SetActive(false);
        int itemLayer = LayerMask.NameToLayer("item");
        int pieceLayer = LayerMask.NameToLayer("piece");

        // Only these ten items exist here, each with just a name, type, weight, stack size and a
        // box model. The game has many more items, with icons and full item data.
        var items = new List<GameObject>
        {
            Item("BeltStrength", ItemDrop.ItemData.ItemType.Utility, 1f, 1, new Color(0.45f, 0.3f, 0.15f)),
            Item("Wood", ItemDrop.ItemData.ItemType.Material, 2f, 50, new Color(0.5f, 0.35f, 0.2f)),
            Item("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 0.5f, 50, new Color(0.4f, 0.25f, 0.12f)),
            Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 2f, 1, new Color(0.5f, 0.4f, 0.3f)),
            Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 4f, 1, new Color(0.3f, 0.2f, 0.1f)),
            Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 2f, 1, new Color(0.35f, 0.22f, 0.12f)),
            Item("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 5f, 1, new Color(0.42f, 0.26f, 0.13f)),
            Item("Silver", ItemDrop.ItemData.ItemType.Material, 1f, 30, new Color(0.8f, 0.85f, 0.9f)),
            Item("Crystal", ItemDrop.ItemData.ItemType.Material, 1f, 30, new Color(0.6f, 0.9f, 1f)),
            Item("Snowball", ItemDrop.ItemData.ItemType.Misc, 0.2f, 50, new Color(0.95f, 0.97f, 1f)),
        };
        ItemDrop wood = items[1].GetComponent<ItemDrop>();

        GameObject workbench = PiecePrefab("piece_workbench", "$piece_workbench", "Crafting", new Vector3(2f, 1f, 1f), wood, 10);
        var station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        GameObject stair = PiecePrefab("wood_stair", "$piece_woodstair", "Building", new Vector3(2f, 1f, 2f), wood, 2);
        GameObject pole = PiecePrefab("wood_pole2", "$piece_woodpole2", "Building", new Vector3(0.25f, 2f, 0.25f), wood, 1);
        stair.GetComponent<Piece>().m_craftingStation = station;
        pole.GetComponent<Piece>().m_craftingStation = station;

        var tableObject = new GameObject("_HammerPieceTable");
        tableObject.transform.SetParent(s_holder.transform, false);
        var table = tableObject.AddComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { workbench, stair, pole });
        items[3].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        s_playerPrefab = PlayerPrefab();

        var sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        var scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.AddRange(new[] { workbench, stair, pole, s_playerPrefab });
        sceneObject.SetActive(true);

        var dbObject = new GameObject("_ObjectDB");
        dbObject.SetActive(false);
        // Only items are handed to ObjectDB here and no vanilla recipes are added, while the
        // game's ObjectDB comes with its own recipes.
        var db = dbObject.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        dbObject.SetActive(true);

        GameObject Item(string name, ItemDrop.ItemData.ItemType type, float weight, int stack, Color color)
        {
            GameObject go = NewPrefab(name, itemLayer);
            go.AddComponent<ZNetView>();
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_description = shared.m_name + "_description";
            shared.m_itemType = type;
            shared.m_weight = weight;
            shared.m_maxStackSize = stack;
            go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.2f, 0.4f);
            Visual(go, "model", PrimitiveType.Cube, new Vector3(0f, 0.1f, 0f), new Vector3(0.4f, 0.2f, 0.4f), name, color);
            return go;
        }

        GameObject PiecePrefab(string name, string token, string category, Vector3 size, ItemDrop resource, int amount)
        {
            GameObject go = NewPrefab(name, pieceLayer);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_description = token + "_description";
            piece.m_category = category;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = resource, m_amount = amount } };
            var wear = go.AddComponent<WearNTear>();
            GameObject visual = Visual(go, "new", PrimitiveType.Cube, new Vector3(0f, size.y * 0.5f, 0f), size, name, new Color(0.5f, 0.35f, 0.2f));
            wear.m_new = visual;
            wear.m_worn = visual;
            wear.m_broken = visual;
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            box.size = size;
            return go;
        }
    }

    /// <summary>
    /// A new world: World (seed from World.GenerateSeed), WorldGenerator, ZRoutedRpc, then Game,
    /// ZoneSystem, EnvMan, Minimap, Hud, Chat and MessageHud; runs one frame so Game.Start and
    /// ZoneSystem.Start have run.
    /// </summary>
    public static World StartNewWorld(string worldName)
    {
        foreach (GameObject go in s_worldObjects)
            if (go != null) Object.DestroyImmediate(go);
        s_worldObjects.Clear();
        TerrainChunks.Clear();

        var world = new World(worldName, World.GenerateSeed());
        new WorldGenerator(world);
        new ZRoutedRpc();
        Add<Game>();
        Add<ZoneSystem>();
        Add<EnvMan>();
        Add<Minimap>();
        Add<Hud>();
        Add<Chat>();
        Add<MessageHud>();
        Engine.Frame();
        return world;

        static void Add<T>() where T : Component
        {
            var go = new GameObject("_" + typeof(T).Name);
            s_worldObjects.Add(go);
            go.AddComponent<T>();
        }
    }

    /// <summary>The local player, standing on the ground at x, z.</summary>
    public static Player SpawnPlayer(float x, float z)
    {
        if (s_playerPrefab == null) throw new InvalidOperationException("GameBoot.StartGame must run before SpawnPlayer");
        var at = new Vector3(x, 0f, z);
        TerrainChunks.Ensure(at);
        at.y = GroundHeight(x, z);
        GameObject go = Object.Instantiate(s_playerPrefab, at, Quaternion.identity);
        var player = go.GetComponent<Player>();
        player.m_playerName = PlayerName;
        player.m_maxAirAltitude = at.y;
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Moves a character to stand on the ground at x, z, with its velocity zeroed.</summary>
    public static void PutOnGround(Character c, float x, float z)
    {
        var at = new Vector3(x, 0f, z);
        TerrainChunks.Ensure(at);
        at.y = GroundProbe.Height(x, z, c.transform);
        c.transform.position = at;
        if (c.m_body != null)
        {
            c.m_body.linearVelocity = Vector3.zero;
            c.m_body.angularVelocity = Vector3.zero;
        }
        c.m_currentVel = Vector3.zero;
        c.m_maxAirAltitude = at.y;
    }

    /// <summary>The height the game stands things on at x, z: the higher of the terrain and the colliders found by a ray cast down.</summary>
    public static float GroundHeight(float x, float z) => GroundProbe.Height(x, z, null);

    /// <summary>A second view of the owner's ZDO, as another client would see that player: it follows the ZDO and neither simulates nor takes input.</summary>
    public static Player SpawnRemoteView(Player owner)
    {
        if (s_playerPrefab == null) throw new InvalidOperationException("GameBoot.StartGame must run before SpawnRemoteView");
        ZNetView.s_bindZdo = owner.m_nview.GetZDO();
        ZNetView.s_bindPeer = ++s_lastPeer;
        try
        {
            GameObject go = Object.Instantiate(s_playerPrefab, owner.transform.position, owner.transform.rotation);
            var view = go.GetComponent<Player>();
            view.m_playerName = owner.GetPlayerName();
            return view;
        }
        finally
        {
            ZNetView.s_bindZdo = null;
        }
    }

    // ---- prefab building ----

    static GameObject NewPrefab(string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(s_holder.transform, false);
        return go;
    }

    /// <summary>A child primitive without collider, drawn with a "Standard" material.</summary>
    static GameObject Visual(GameObject parent, string name, PrimitiveType type, Vector3 localPosition, Vector3 scale, string materialName, Color color)
    {
        GameObject v = GameObject.CreatePrimitive(type);
        v.name = name;
        v.layer = parent.layer;
        Object.DestroyImmediate(v.GetComponent<Collider>());
        v.transform.SetParent(parent.transform, false);
        v.transform.localPosition = localPosition;
        v.transform.localScale = scale;
        var material = new Material(Shader.Find("Standard")) { name = materialName };
        material.color = color;
        v.GetComponent<MeshRenderer>().sharedMaterial = material;
        return v;
    }

    /// <summary>"Player": ZNetView, Rigidbody, ZSyncAnimation, VisEquipment, Player (in that order), a "Visual" child; no collider.</summary>
    static GameObject PlayerPrefab()
    {
        // Unlike the game's player, this prefab has no collider. Ground contact comes from the
        // height probe in Character.UpdateGroundContact.
        GameObject go = NewPrefab("Player", LayerMask.NameToLayer("character"));
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        var vis = go.AddComponent<VisEquipment>();
        var player = go.AddComponent<Player>();

        var visual = new GameObject("Visual") { layer = go.layer };
        visual.transform.SetParent(go.transform, false);
        Visual(visual, "Body", PrimitiveType.Capsule, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 0.9f, 0.6f), "PlayerBody", new Color(0.6f, 0.5f, 0.4f));
        vis.m_backShield = Point(visual, "BackShield", new Vector3(0f, 1.3f, -0.2f));
        vis.m_leftHand = Point(visual, "LeftHand", new Vector3(-0.4f, 1.0f, 0.1f));
        vis.m_rightHand = Point(visual, "RightHand", new Vector3(0.4f, 1.0f, 0.1f));
        player.m_visual = visual;
        return go;

        static Transform Point(GameObject parent, string name, Vector3 localPosition)
        {
            var p = new GameObject(name) { layer = parent.layer };
            p.transform.SetParent(parent.transform, false);
            p.transform.localPosition = localPosition;
            return p.transform;
        }
    }
}
