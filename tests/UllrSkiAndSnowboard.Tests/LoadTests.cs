/*
 * These tests start full game sessions from given config text and check what plugin loading leaves
 * behind. They cover the config file it writes, value clamping, the key binding, Harmony patches
 * owned by the plugin, and one-time registration of items, recipes, build pieces and the frost
 * status effect. They also check how the world seed is chosen from the environment variable and
 * the config, and the summit log line printed at zone start.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace UllrSkiAndSnowboard.Tests;

[Collection("game")]
public class LoadTests
{
    /// <summary>
    /// Counts the matches rather than just finding one, so duplicate registrations show up as a
    /// count above 1.
    /// </summary>
    private static int Count<T>(System.Collections.Generic.List<T> list, Predicate<T> match) => list.FindAll(match).Count;

    [Fact]
    public void LoadingWritesEveryEntryClampsOutOfRangeValuesPatchesAndRegistersTheToggleKey()
    {
        // Only two keys are given, and MaxSpeedMultiplier is set out of range at 9.
        using var game = new GameSession("[1 - Physics (Server Synced)]\nMaxSpeedMultiplier = 9\n[3 - Controls & HUD (Client)]\nToggleRideKey = V\n", newWorld: false);

        string file = File.ReadAllText(game.ConfigPath);
        // The written file must hold every entry, including the eight that were not supplied.
        foreach (var key in new[] { "MaxSpeedMultiplier", "SlopeAccelerationMultiplier", "GrantFrostResistance", "AllowNonSnowRiding",
            "DefaultNewWorldSeed", "ToggleRideKey", "AutoEngageOnSlope", "AutoMarkNearestPeak", "ShowRidingHud", "ShowStowedGearOnBack" })
            Assert.Contains(key + " = ", file);
        // The 9 from the config reads back as 2.5, so loading clamps it to that bound.
        Assert.Equal(2.5f, UllrPlugin.MaxSpeedMultiplier.Value);
        Assert.Equal(KeyCode.V, ZInput.GetButtonKey(UllrPlugin.ToggleRideButtonName));
        // Every listed method must carry a prefix (or, below, a postfix) registered under the
        // plugin's GUID.
        foreach (var (type, method) in new[] { (typeof(Character), "UpdateWalking"), (typeof(Character), "UpdateGroundContact"), (typeof(Character), "Jump") })
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(type, method)).Prefixes, p => p.owner == UllrPlugin.PluginGuid);
        foreach (var (type, method) in new[] { (typeof(Player), "Awake"), (typeof(Game), "Start"), (typeof(World), "GenerateSeed"), (typeof(ZoneSystem), "Start") })
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(type, method)).Postfixes, p => p.owner == UllrPlugin.PluginGuid);
    }

    [Fact]
    public void ContentIsRegisteredOnceEvenWhenThePrefabsBecomeAvailableTwice()
    {
        using var game = new GameSession(newWorld: false);
        // Starting the game a second time makes the prefabs available again, and every Count below
        // must still be 1.
        GameBoot.StartGame();

        var db = ObjectDB.instance;
        var ward = (SE_Stats)db.m_StatusEffects.Find(se => se.name == "SE_UllrFrostWard");
        Assert.Equal(1, Count(db.m_StatusEffects, se => se.name == "SE_UllrFrostWard"));
        Assert.Contains(ward.m_mods, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
        foreach (var name in new[] { "UllrSkis", "ModerSnowboard" })
        {
            Assert.Equal(1, Count(db.m_items, go => go.name == name));
            var shared = db.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(ItemDrop.ItemData.ItemType.Utility, shared.m_itemType);
            Assert.Same(ward, shared.m_equipStatusEffect);
            var recipe = Assert.Single(db.m_recipes, r => r.m_item.name == name);
            Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
            // Assert.Collection checks both the order and the number of entries: exactly Wood ×6
            // and then LeatherScraps ×2.
            Assert.Collection(recipe.m_resources,
                r => { Assert.Equal("Wood", r.m_resItem.name); Assert.Equal(6, r.m_amount); },
                r => { Assert.Equal("LeatherScraps", r.m_resItem.name); Assert.Equal(2, r.m_amount); });
        }
        var hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (var name in new[] { "ullr_jump_ramp", "ullr_slalom_gate", "ullr_rope_tow" })
        {
            Assert.Equal(1, Count(hammer.m_pieces, go => go.name == name));
            Assert.Equal(UllrPlugin.PieceCategoryName, hammer.m_pieces.Find(go => go.name == name).GetComponent<Piece>().m_category);
        }
        // The registration message must be logged once, not once per time the prefabs became
        // available.
        Assert.Single(game.Output.Split('\n'), l => l.Contains("Registered Ullr's Skis"));
    }

    [Fact]
    public void TheFrostWardCarriesNoModifierWhenFrostResistanceIsOff()
    {
        using var game = new GameSession("[1 - Physics (Server Synced)]\nGrantFrostResistance = false\n", newWorld: false);
        var ward = (SE_Stats)ObjectDB.instance.m_StatusEffects.Find(se => se.name == "SE_UllrFrostWard");
        // With resistance turned off, the effect still exists, but its modifier list is null or
        // empty.
        Assert.True(ward.m_mods == null || ward.m_mods.Count == 0);
    }

    [Fact]
    public void TheSeedComesFromTheVariableOverTheConfigTrimmedAndABlankOneKeepsTheGames()
    {
        try
        {
            // The variable is set before the session is built, because the seed is read during
            // startup, and its surrounding whitespace must be trimmed away.
            Environment.SetEnvironmentVariable("ULLR_WORLD_SEED", "  EnvSeed \t");
            using (new GameSession())
                Assert.Equal("EnvSeed", WorldGenerator.instance.m_world.m_seedName);

            // A whitespace-only variable is treated as absent, so the trimmed config value is
            // used.
            Environment.SetEnvironmentVariable("ULLR_WORLD_SEED", "   ");
            using (new GameSession(seedSection: "[2 - World Seed (Server)]\nDefaultNewWorldSeed =  CfgSeed  \n"))
                Assert.Equal("CfgSeed", WorldGenerator.instance.m_world.m_seedName);

            // The variable is still blank here and the config is blank too, so the game keeps its
            // own seed and no curated seed is logged.
            using (var game = new GameSession(seedSection: "[2 - World Seed (Server)]\nDefaultNewWorldSeed =    \n"))
            {
                Assert.False(string.IsNullOrWhiteSpace(WorldGenerator.instance.m_world.m_seedName));
                Assert.DoesNotContain("Applied curated", game.Output);
            }
        }
        finally
        {
            // Clearing the variable keeps it from leaking into later sessions in the same process.
            Environment.SetEnvironmentVariable("ULLR_WORLD_SEED", null);
        }
    }

    [Fact]
    public void TheSummitIsLoggedWhenTheZoneSystemStarts()
    {
        using var game = new GameSession();
        // The pattern is not anchored, so it only has to occur somewhere in the output;
        // [1-9][0-9]+ needs at least two digits with no leading zero, so "850m" matches while "7m"
        // does not.
        Assert.Matches($"\\[World Ready\\] World='TestWorld' Seed='{GameSession.Seed}' — Nearest Major Ski Summit: [1-9][0-9]+m elevation", game.Output);
    }
}
