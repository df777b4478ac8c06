/*
 * Registers a BepInEx plugin that adds two wearable riding items (skis and a snowboard) and three
 * hammer-built pieces (jump ramp, slalom gate, rope tow) to the game through Jotunn. Awake binds
 * the config entries, registers the toggle button and applies every Harmony patch in the assembly,
 * then subscribes RegisterAllContent to Jotunn's vanilla-prefabs event. When that event fires,
 * procedural assets are built first, a shared frost status effect is created, and each item and
 * piece is cloned from a vanilla prefab, stripped of its old visuals and colliders, and rebuilt
 * from procedural meshes and materials. The static config properties are the shared state that
 * other classes read.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UllrSkiAndSnowboard
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class UllrPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.jalderen.ullrski";
        public const string PluginName = "Ullr's Peak: Mythic Ski & Snowboard";
        public const string PluginVersion = "1.0.0";
        public const string ToggleRideButtonName = "Ullr_ToggleRide";
        public const string PieceCategoryName = "Ullr's Peak";

        /// <summary>
        /// Assigned at the start of Awake, so anything logging before Awake runs would find it
        /// null.
        /// </summary>
        public static ManualLogSource Log { get; private set; }
        /// <summary>
        /// The physics entries are static so patches and components elsewhere can read their
        /// current values without a plugin reference.
        /// </summary>
        public static ConfigEntry<float> MaxSpeedMultiplier { get; private set; }
        public static ConfigEntry<float> SlopeAccelerationMultiplier { get; private set; }
        public static ConfigEntry<bool> GrantFrostResistance { get; private set; }
        public static ConfigEntry<bool> AllowNonSnowRiding { get; private set; }
        public static ConfigEntry<string> DefaultNewWorldSeed { get; private set; }

        public static ConfigEntry<KeyCode> ToggleRideKey { get; private set; }
        public static ConfigEntry<bool> AutoEngageOnSlope { get; private set; }
        public static ConfigEntry<bool> AutoMarkNearestPeak { get; private set; }
        public static ConfigEntry<bool> ShowRidingHud { get; private set; }
        public static ConfigEntry<bool> ShowStowedGearOnBack { get; private set; }

        /// <summary>
        /// Harmony instance whose id is PluginGuid, so UnpatchSelf in OnDestroy removes only this
        /// plugin's patches.
        /// </summary>
        private Harmony _harmony;
        private ButtonConfig _toggleRideButton;
        /// <summary>
        /// Set when RegisterAllContent first runs; guards against registering duplicate prefabs if
        /// the vanilla-prefabs event is raised again.
        /// </summary>
        private bool _contentRegistered;

        private void Awake()
        {
            // Logger is exposed statically before any other step so configuration, input and
            // registration code can already log.
            Log = Logger;
            BindConfiguration();
            RegisterInputs();

            // Patches every [HarmonyPatch] class in this assembly at once, before any world
            // content exists.
            _harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), PluginGuid);
            // Content cannot be built in Awake because cloning needs vanilla prefabs such as the
            // stair and pole pieces, which only exist once this event fires.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterAllContent;

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded — Praise Ullr & Moder!");
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the event from calling into a destroyed plugin; the
            // null-conditional below covers an Awake that failed before Harmony was created.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterAllContent;
            _harmony?.UnpatchSelf();
        }

        private void BindConfiguration()
        {
            // Every programmatic change to a bound entry is written to the config file
            // immediately.
            Config.SaveOnConfigSet = true;
            // One attribute object is shared by all server-side entries; Jotunn treats IsAdminOnly
            // entries as server-controlled and syncs them to clients.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // The range clamps the value, so at most 2.5 times and at least half of the base top
            // speed is possible.
            MaxSpeedMultiplier = Config.Bind("1 - Physics (Server Synced)", "MaxSpeedMultiplier", 1.0f, new ConfigDescription("Multiplier on top downhill speed (~25 m/s / 90 km/h at 1.0).", new AcceptableValueRange<float>(0.5f, 2.5f), adminOnly));
            SlopeAccelerationMultiplier = Config.Bind("1 - Physics (Server Synced)", "SlopeAccelerationMultiplier", 1.0f, new ConfigDescription("Multiplier on downhill slope gravity acceleration.", new AcceptableValueRange<float>(0.5f, 2.5f), adminOnly));
            // Read only once, when RegisterFrostWardStatusEffect builds the effect, so changing it
            // later does not alter an effect already registered.
            GrantFrostResistance = Config.Bind("1 - Physics (Server Synced)", "GrantFrostResistance", true, new ConfigDescription("Grant Ullr's Frost Ward (Frost Resistance) while Mythic Skis or Snowboard are equipped.", null, adminOnly));
            AllowNonSnowRiding = Config.Bind("1 - Physics (Server Synced)", "AllowNonSnowRiding", false, new ConfigDescription("If true, allows full-speed skiing/snowboarding on grass/dirt outside Mountain/Snow too.", null, adminOnly));
            DefaultNewWorldSeed = Config.Bind("2 - World Seed (Server)", "DefaultNewWorldSeed", "", new ConfigDescription("Optional curated world seed applied when creating a brand new world (overridden by ULLR_WORLD_SEED env var).", null, adminOnly));

            // Client entries carry no admin attribute, so each player keeps their own values.
            ToggleRideKey = Config.Bind("3 - Controls & HUD (Client)", "ToggleRideKey", KeyCode.X, "Hotkey to click into / unclip from your equipped Skis or Snowboard.");
            AutoEngageOnSlope = Config.Bind("3 - Controls & HUD (Client)", "AutoEngageOnSlope", true, "Automatically click into riding mode when sprinting onto a snowy slope (>8.5 deg) or Jump Ramp.");
            AutoMarkNearestPeak = Config.Bind("3 - Controls & HUD (Client)", "AutoMarkNearestPeak", true, "Automatically place a 'Ullr's Summit' minimap pin on the tallest nearby Mountain peak on first equip.");
            ShowRidingHud = Config.Bind("3 - Controls & HUD (Client)", "ShowRidingHud", true, "Display the compact speedometer, hop-charge, and slalom timer widget while actively riding.");
            ShowStowedGearOnBack = Config.Bind("3 - Controls & HUD (Client)", "ShowStowedGearOnBack", true, "Show the equipped Skis or Snowboard stowed on your back while not riding.");
        }

        private void RegisterInputs()
        {
            // Binding the button to the ToggleRideKey entry means the key follows the config value
            // rather than a fixed key.
            _toggleRideButton = new ButtonConfig
            {
                Name = ToggleRideButtonName,
                Config = ToggleRideKey,
                ActiveInCustomGUI = false,
                ActiveInGUI = false,
                Hint = "Toggle Ski / Snowboard"
            };
            InputManager.Instance.AddButton(PluginGuid, _toggleRideButton);
        }

        private void RegisterAllContent()
        {
            // The flag is set before any registration, so a second event call returns immediately
            // even if registration later throws.
            if (_contentRegistered) return;
            _contentRegistered = true;

            // Must run first: every icon, mesh and material read by the register methods below
            // comes from ProceduralAssets.
            Assets.ProceduralAssets.Initialize();

            // Created before the items because both items store this same instance as their equip
            // effect.
            var frostWard = RegisterFrostWardStatusEffect();

            RegisterMythicSkis(frostWard);
            RegisterModerSnowboard(frostWard);
            RegisterJumpRampPiece();
            RegisterSlalomGatePiece();
            RegisterRopeTowPiece();

            Log.LogInfo("Registered Ullr's Skis, Moder's Snowboard, and 3 Mountain Park build pieces.");
        }

        private static StatusEffect RegisterFrostWardStatusEffect()
        {
            // SE_Stats is used because it can carry damage modifiers; the internal name below is
            // the identifier, m_name is what players see.
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = "SE_UllrFrostWard";
            effect.m_name = "Ullr's Frost Ward";
            effect.m_tooltip = "Mythic frost runes woven by Ullr and Moder shield your bones from freezing mountain winds.";
            effect.m_startMessageType = MessageHud.MessageType.TopLeft;
            effect.m_startMessage = "";
            effect.m_icon = Assets.ProceduralAssets.FrostWardIcon;

            // When frost resistance is disabled the effect is still registered, but with no damage
            // modifiers, so equipping gives only the icon and tooltip.
            if (GrantFrostResistance.Value)
            {
                // Resistant on the Frost type lowers frost damage taken while the item is
                // equipped.
                effect.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair
                    {
                        m_type = HitData.DamageType.Frost,
                        m_modifier = HitData.DamageModifier.Resistant
                    }
                };
            }

            // fixReference false tells Jotunn not to resolve mock references, since the effect is
            // built entirely from real objects.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, fixReference: false));
            return effect;
        }

        private static void RegisterMythicSkis(StatusEffect frostWard)
        {
            // Cloning a vanilla item prefab gives the new item a working ItemDrop and its shared
            // data, which are then overwritten below.
            var prefab = PrefabManager.Instance.CreateClonedPrefab("UllrSkis", "BeltStrength");
            // Removes the cloned item's children, colliders and renderers so only the procedural
            // ski model built next is visible.
            StripClonedItemVisuals(prefab);

            var visuals = new GameObject("DroppedSkisVisual");
            visuals.transform.SetParent(prefab.transform, false);
            BuildDroppedSkiPair(visuals.transform);

            // The strip above removed the clone's colliders, so this yields a fresh box sized to
            // the two skis lying flat.
            var col = prefab.GetComponent<BoxCollider>() ?? prefab.AddComponent<BoxCollider>();
            // With center y 0.05 and height 0.12 the box spans from -0.01 to 0.11, sitting just at
            // the drop's origin so it rests on the ground.
            col.center = new Vector3(0f, 0.05f, 0f);
            // X of 0.38 covers two skis placed 0.2 apart; Z of 1.85 matches ski length.
            col.size = new Vector3(0.38f, 0.12f, 1.85f);

            var item = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Utility type puts the skis in the utility slot; a single stack and no durability
            // mean each pair is one unbreakable item.
            item.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            item.m_maxStackSize = 1;
            item.m_maxQuality = 4;
            item.m_useDurability = false;
            item.m_teleportable = true;
            // The shared frost ward is applied while the item is equipped and removed on unequip.
            item.m_equipStatusEffect = frostWard;

            var config = new ItemConfig
            {
                Name = "Ullr's Frost-Rune Skis",
                Description = "Twin carved ash skis edged in boreal silver and etched with Ullr's glowing frost runes. Includes Skadi's Runic Poles.\n<color=#44EEFF>Equip in Utility slot • Press [X] on snow to shred!</color>",
                Icon = Assets.ProceduralAssets.SkisIcon,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Weight = 2f,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 6, 2, true),
                    new RequirementConfig("LeatherScraps", 2, 1, true)
                }
            };

            ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false, config));
        }

        /// <summary>
        /// Mirrors RegisterMythicSkis step for step; only the model, collider size, material and
        /// texts differ.
        /// </summary>
        private static void RegisterModerSnowboard(StatusEffect frostWard)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab("ModerSnowboard", "BeltStrength");
            StripClonedItemVisuals(prefab);

            var visuals = new GameObject("DroppedBoardVisual");
            visuals.transform.SetParent(prefab.transform, false);
            BuildDroppedSnowboard(visuals.transform);

            var col = prefab.GetComponent<BoxCollider>() ?? prefab.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.05f, 0f);
            // A narrower, shorter box than the skis: 0.34 wide and 1.66 long for a single board.
            col.size = new Vector3(0.34f, 0.12f, 1.66f);

            var item = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            item.m_maxStackSize = 1;
            item.m_maxQuality = 4;
            item.m_useDurability = false;
            item.m_teleportable = true;
            item.m_equipStatusEffect = frostWard;

            var config = new ItemConfig
            {
                Name = "Moder's Drakkar Snowboard",
                Description = "A wide twin-tip drakkar snowboard channeled with Moder's frost-crystal runes for deep carves, lofty bunny-hops, and stylish grabs.\n<color=#44EEFF>Equip in Utility slot • Press [X] on snow to shred!</color>",
                Icon = Assets.ProceduralAssets.SnowboardIcon,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Weight = 2f,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 6, 2, true),
                    new RequirementConfig("LeatherScraps", 2, 1, true)
                }
            };

            ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false, config));
        }

        private static void RegisterJumpRampPiece()
        {
            // Cloning the wood stair piece gives the ramp the vanilla Piece and WearNTear
            // components, which ResetPieceVisualAndWear then repurposes.
            var prefab = PrefabManager.Instance.CreateClonedPrefab("ullr_jump_ramp", "wood_stair");
            // NameToLayer returns -1 when the layer is unknown, so a fixed layer index is used in
            // that case to keep children on a valid layer.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = 10;

            // 400 becomes the WearNTear health, so the ramp is sturdier than the gate at 250 and
            // weaker than the tow at 500.
            var visualRoot = ResetPieceVisualAndWear(prefab, pieceLayer, 400f);

            var deck = new GameObject("RampDeck") { layer = pieceLayer };
            deck.transform.SetParent(visualRoot.transform, false);
            deck.AddComponent<MeshFilter>().sharedMesh = Assets.ProceduralAssets.RampDeckMesh;
            deck.AddComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.SnowDeckMat;
            // A non-convex mesh collider follows the curved deck exactly rather than a convex
            // hull, which would fill the underside; the piece is static, so non-convex is allowed.
            var deckCol = deck.AddComponent<MeshCollider>();
            deckCol.sharedMesh = Assets.ProceduralAssets.RampDeckMesh;
            deckCol.convex = false;

            // The rails have no collider, so riders only touch the deck surface.
            var rails = new GameObject("RampRuneRails") { layer = pieceLayer };
            rails.transform.SetParent(visualRoot.transform, false);
            rails.AddComponent<MeshFilter>().sharedMesh = Assets.ProceduralAssets.RampRailMesh;
            rails.AddComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.FrostRuneMat;

            var piece = prefab.GetComponent<Piece>();
            // Clearing both ground flags lets the ramp be placed on built surfaces as well as
            // terrain.
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_allowAltGroundPlacement = true;
            piece.m_clipEverything = true;

            // Added last so the component sees the fully built visual hierarchy on the prefab.
            prefab.AddComponent<Structures.RunicJumpRamp>();

            var config = new PieceConfig
            {
                Name = "Ullr's Frost-Rune Kicker Ramp",
                Description = "Smooth curved snow & timber launch kicker infused with frost boost runes. Buildable anywhere on the mountain without a Workbench.",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategoryName,
                CraftingStation = CraftingStations.None,
                Icon = Assets.ProceduralAssets.RampIcon,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 8, 0, true)
                }
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, config));
        }

        private static void RegisterSlalomGatePiece()
        {
            // Cloned from a wooden pole piece for its Piece and WearNTear components; all of its
            // visuals are replaced.
            var prefab = PrefabManager.Instance.CreateClonedPrefab("ullr_slalom_gate", "wood_pole2");
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = 10;

            var visualRoot = ResetPieceVisualAndWear(prefab, pieceLayer, 250f);

            // Two poles 4.2 m apart between centers form the gate opening.
            float[] offsets = { -2.1f, 2.1f };
            for (int i = 0; i < offsets.Length; i++)
            {
                // A Unity cylinder primitive is 2 units tall, so a Y scale of 2.15 gives a 4.3 m
                // pole; centered at 1.35 it spans about -0.8 to 3.5, sinking slightly into the
                // ground.
                var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                pole.name = "SlalomPole_" + i;
                pole.layer = pieceLayer;
                pole.transform.SetParent(visualRoot.transform, false);
                pole.transform.localPosition = new Vector3(offsets[i], 1.35f, 0f);
                pole.transform.localScale = new Vector3(0.14f, 2.15f, 0.14f);
                pole.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.SilverEdgeMat;
                // The primitive's capsule collider is removed immediately so the box added next is
                // the pole's only collider.
                UnityEngine.Object.DestroyImmediate(pole.GetComponent<Collider>());
                var poleCol = pole.AddComponent<BoxCollider>();
                // Box size is in local units and inherits the pole's scale: 1.4 by 0.14 gives
                // about 0.2 m wide and 2 by 2.15 gives 4.3 m tall, matching the pole.
                poleCol.size = new Vector3(1.4f, 2f, 1.4f);

                var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Decorative parts have colliders removed at once so they never block riders or
                // placement.
                UnityEngine.Object.DestroyImmediate(orb.GetComponent<Collider>());
                orb.name = "GateAccentOrb_" + i;
                orb.transform.SetParent(visualRoot.transform, false);
                // The pole top is at 3.5 and the orb radius is 0.14, so a center of 3.58 seats
                // each orb just on its pole.
                orb.transform.localPosition = new Vector3(offsets[i], 3.58f, 0f);
                orb.transform.localScale = Vector3.one * 0.28f;
                orb.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.FrostRuneMat;
            }

            var banner = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(banner.GetComponent<Collider>());
            banner.name = "GateAccentBanner";
            banner.transform.SetParent(visualRoot.transform, false);
            banner.transform.localPosition = new Vector3(0f, 3.22f, 0f);
            // Width 4.32 is slightly more than the 4.2 m between pole centers, so the banner
            // reaches across both poles.
            banner.transform.localScale = new Vector3(4.32f, 0.42f, 0.08f);
            banner.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.FrostRuneMat;

            // The light is skipped on headless instances, where nothing is rendered.
            if (!Assets.ProceduralAssets.IsHeadless)
            {
                var lightObj = new GameObject("GateLight");
                lightObj.transform.SetParent(visualRoot.transform, false);
                lightObj.transform.localPosition = new Vector3(0f, 3.1f, 0f);
                var light = lightObj.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 7.5f;
                light.intensity = 1.15f;
                light.color = new Color(0.28f, 0.85f, 1.0f);
                // Shadows are off to keep the cost of the point light low when many gates are
                // built.
                light.shadows = LightShadows.None;
            }

            var piece = prefab.GetComponent<Piece>();
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_allowAltGroundPlacement = true;
            piece.m_clipEverything = true;

            // The gate component is added after the visuals and flags are set, the same order as
            // the other pieces.
            prefab.AddComponent<Structures.SlalomGate>();

            var config = new PieceConfig
            {
                Name = "Ullr's Slalom Race Gate",
                Description = "Runic mountain race gate. Press [E] to cycle between Start, Checkpoint, and Finish gates to time downhill races with friends!",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategoryName,
                CraftingStation = CraftingStations.None,
                Icon = Assets.ProceduralAssets.GateIcon,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 4, 0, true)
                }
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, config));
        }

        private static void RegisterRopeTowPiece()
        {
            // The tow pylon also starts from the wooden pole clone and gets the highest health of
            // the three pieces.
            var prefab = PrefabManager.Instance.CreateClonedPrefab("ullr_rope_tow", "wood_pole2");
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = 10;

            var visualRoot = ResetPieceVisualAndWear(prefab, pieceLayer, 500f);

            float[] legOffsets = { -0.45f, 0.45f };
            float[] legAngles = { -11f, 11f };
            // Two legs at x ±0.45 tilted ±11 degrees lean toward each other to form an A-frame
            // under the crossbeam.
            for (int i = 0; i < 2; i++)
            {
                var leg = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.DestroyImmediate(leg.GetComponent<Collider>());
                leg.name = "PylonLeg_" + i;
                leg.layer = pieceLayer;
                leg.transform.SetParent(visualRoot.transform, false);
                leg.transform.localPosition = new Vector3(legOffsets[i], 0.85f, 0f);
                leg.transform.localRotation = Quaternion.Euler(0f, 0f, legAngles[i]);
                // Scaled 3.4 tall and centered at 0.85, each leg runs from about -0.85 to 2.55
                // before tilting, so its lower part sits below the ground.
                leg.transform.localScale = new Vector3(0.18f, 3.4f, 0.18f);
                leg.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.DarkWoodMat;
            }

            var cross = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(cross.GetComponent<Collider>());
            cross.name = "Crossbeam";
            cross.layer = pieceLayer;
            cross.transform.SetParent(visualRoot.transform, false);
            cross.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            cross.transform.localScale = new Vector3(1.1f, 0.18f, 0.24f);
            cross.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.DarkWoodMat;

            // One box on VisualRoot replaces the collider-less legs and beam: centered at 1.15 and
            // 2.5 tall, it covers about -0.1 to 2.4.
            var towCol = visualRoot.AddComponent<BoxCollider>();
            towCol.center = new Vector3(0f, 1.15f, 0f);
            towCol.size = new Vector3(1.25f, 2.5f, 0.65f);

            // The wheel, anchor and orb are children of the prefab, not of VisualRoot, so they
            // stay outside the visual root that WearNTear shows.
            var wheel = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.DestroyImmediate(wheel.GetComponent<Collider>());
            wheel.name = "Bullwheel";
            wheel.transform.SetParent(prefab.transform, false);
            wheel.transform.localPosition = new Vector3(0f, 2.34f, 0f);
            // A Y scale of 0.06 flattens the cylinder into a disc about 0.95 m across at the
            // crossbeam's top.
            wheel.transform.localScale = new Vector3(0.95f, 0.06f, 0.95f);
            wheel.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.SilverEdgeMat;

            var runeCenter = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(runeCenter.GetComponent<Collider>());
            runeCenter.name = "RuneCross";
            // As a child of the wheel, the rune cross inherits its flattening scale, so its local
            // 1.3 height becomes very thin in world space.
            runeCenter.transform.SetParent(wheel.transform, false);
            runeCenter.transform.localScale = new Vector3(0.92f, 1.3f, 0.16f);
            runeCenter.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.FrostRuneMat;

            // An empty object at the wheel height marks a fixed point on the pylon without adding
            // visuals or colliders.
            var anchor = new GameObject("CableAnchor");
            anchor.transform.SetParent(prefab.transform, false);
            anchor.transform.localPosition = new Vector3(0f, 2.34f, 0f);

            var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.DestroyImmediate(orb.GetComponent<Collider>());
            orb.name = "EnergyOrb";
            orb.transform.SetParent(prefab.transform, false);
            orb.transform.localPosition = new Vector3(0f, 2.34f, 0f);
            orb.transform.localScale = Vector3.one * 0.24f;
            orb.GetComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.FrostRuneMat;
            // The energy orb starts hidden on the prefab, so every placed pylon begins with it
            // disabled.
            orb.SetActive(false);

            var piece = prefab.GetComponent<Piece>();
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_allowAltGroundPlacement = true;
            piece.m_clipEverything = true;

            // The tow component is attached once the anchor, wheel and orb exist on the prefab.
            prefab.AddComponent<Structures.RunicRopeTow>();

            var config = new PieceConfig
            {
                Name = "Ullr's Runic Rope Tow",
                Description = "Chain two or more pylons up a mountain (up to 85m per span) to create a frost-powered uphill ski lift! Press [E] to ride to the summit.",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategoryName,
                CraftingStation = CraftingStations.None,
                Icon = Assets.ProceduralAssets.RopeTowIcon,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 10, 0, true),
                    new RequirementConfig("LeatherScraps", 2, 0, true)
                }
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, config));
        }

        /// <summary>
        /// Used only for item clones: the ItemDrop and other non-visual components stay, while
        /// children, colliders and renderers go.
        /// </summary>
        private static void StripClonedItemVisuals(GameObject prefab)
        {
            // Iterating from the last child backward keeps the remaining indices valid while
            // children are removed.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                // DestroyImmediate is needed because later code on the same frame adds new
                // children and colliders and must not still find the old ones.
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }
            var cols = prefab.GetComponents<Collider>();
            foreach (var c in cols) UnityEngine.Object.DestroyImmediate(c);
            var rends = prefab.GetComponents<Renderer>();
            foreach (var r in rends) UnityEngine.Object.DestroyImmediate(r);
        }

        /// <summary>
        /// Empties a cloned piece and returns a new VisualRoot to build into, setting WearNTear so
        /// damage states all show that root.
        /// </summary>
        private static GameObject ResetPieceVisualAndWear(GameObject prefab, int pieceLayer, float health)
        {
            // The prefab's own layer is set so placement and raycasts treat the root object as a
            // piece.
            prefab.layer = pieceLayer;

            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }

            // All old colliders go so only the colliders added by each register method define the
            // new shape.
            var allCols = prefab.GetComponents<Collider>();
            foreach (var c in allCols) UnityEngine.Object.DestroyImmediate(c);

            var visualRoot = new GameObject("VisualRoot");
            visualRoot.layer = pieceLayer;
            visualRoot.transform.SetParent(prefab.transform, false);

            // Skipped when the clone has no WearNTear; the caller still gets a valid VisualRoot.
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // New, worn and broken all point at the same root, so the model stays the same as
                // health drops instead of swapping states.
                wear.m_new = visualRoot;
                wear.m_worn = visualRoot;
                wear.m_broken = visualRoot;
                // Wet and snow overlays are cleared because they referenced the removed vanilla
                // children.
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_noRoofWear = false;
                wear.m_noSupportWear = false;
                // Immune to snow damage so pieces on snowy slopes do not wear down from weather.
                wear.m_snowDamageImmune = true;
                // Health is the caller's value: 400 for the ramp, 250 for the gate, 500 for the
                // tow.
                wear.m_health = health;
            }

            return visualRoot;
        }

        private static void BuildDroppedSkiPair(Transform parent)
        {
            // Each ski is offset 0.10 m from center, placing the pair 0.2 m apart inside the 0.38
            // m wide drop collider.
            float[] offsets = { -0.10f, 0.10f };
            foreach (var off in offsets)
            {
                var skiRoot = new GameObject("Ski");
                skiRoot.transform.SetParent(parent, false);
                skiRoot.transform.localPosition = new Vector3(off, 0f, 0f);

                // Deck and rune share the ski's transform, so the rune mesh lies over the deck at
                // the same position.
                var deck = new GameObject("Deck");
                deck.transform.SetParent(skiRoot.transform, false);
                deck.AddComponent<MeshFilter>().sharedMesh = Assets.ProceduralAssets.SkiMesh;
                deck.AddComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.DarkWoodMat;

                var rune = new GameObject("Rune");
                rune.transform.SetParent(skiRoot.transform, false);
                rune.AddComponent<MeshFilter>().sharedMesh = Assets.ProceduralAssets.SkiRuneMesh;
                rune.AddComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.FrostRuneMat;
            }
        }

        /// <summary>
        /// A single deck with a rune overlay, both parented directly to the given transform with no
        /// offset.
        /// </summary>
        private static void BuildDroppedSnowboard(Transform parent)
        {
            var deck = new GameObject("Deck");
            deck.transform.SetParent(parent, false);
            deck.AddComponent<MeshFilter>().sharedMesh = Assets.ProceduralAssets.SnowboardMesh;
            deck.AddComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.SilverEdgeMat;

            var rune = new GameObject("Rune");
            rune.transform.SetParent(parent, false);
            rune.AddComponent<MeshFilter>().sharedMesh = Assets.ProceduralAssets.SnowboardRuneMesh;
            rune.AddComponent<MeshRenderer>().sharedMaterial = Assets.ProceduralAssets.FrostRuneMat;
        }
    }
}
