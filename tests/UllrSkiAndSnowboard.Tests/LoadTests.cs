using HarmonyLib;
using UllrSkiAndSnowboard.Structures;
using UnityEngine;
using Xunit;

namespace UllrSkiAndSnowboard.Tests;

[Collection("game")]
public class LoadTests
{
    [Fact]
    public void LoadingAppliesPatchesAndRegistersContentOncePrefabsAreAvailable()
    {
        using var game = new GameSession(newWorld: false);

        var walking = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "UpdateWalking"));
        Assert.Contains(walking.Prefixes, p => p.owner == UllrPlugin.PluginGuid);
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Awake")).Postfixes, p => p.owner == UllrPlugin.PluginGuid);

        Assert.NotNull(ObjectDB.instance.m_StatusEffects.Find(se => se.name == "SE_UllrFrostWard"));
        foreach (var item in new[] { "UllrSkis", "ModerSnowboard" })
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(item));
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (var piece in new[] { "ullr_jump_ramp", "ullr_slalom_gate", "ullr_rope_tow" })
            Assert.Contains(hammer.m_pieces, p => p.name == piece);
    }
}
