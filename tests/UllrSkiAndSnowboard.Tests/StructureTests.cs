/*
 * Places the mod's build pieces (jump ramp, rope-tow pylons and slalom gates) into a `GameSession`
 * and checks how they act on the rider and on each other. Rope-tow tests move pylons and call
 * `RefreshUphillLink` or the static `TryFindNearestTowSpan` directly, to pin down the link and
 * capture geometry with exact coordinates. Gate tests drive the mode cycle through interaction and
 * through the stored ZDO value. The race tests use the static `SlalomRaceTracker`, whose state
 * outlives a single gate. That is why these tests share the serialized "game" collection.
 */
using UllrSkiAndSnowboard.Physics;
using UllrSkiAndSnowboard.Structures;
using UnityEngine;
using Xunit;

namespace UllrSkiAndSnowboard.Tests;

[Collection("game")]
public class StructureTests
{
    /// <summary>
    /// Forcing snowy weather lets the rider click in on the flat ground at the origin without any
    /// slope search.
    /// </summary>
    private static GameSession OnSnowyMeadow()
    {
        var game = new GameSession();
        EnvMan.instance.SetForceEnvironment("Snow");
        game.Equip(PlayerSkiController.SkisPrefabName);
        return game;
    }

    private static RunicRopeTow Pylon(GameSession game, Vector3 at)
    {
        var tow = game.Place("ullr_rope_tow", at).GetComponent<RunicRopeTow>();
        // The position is set again after placement so that link and span tests work from the
        // exact coordinates given.
        tow.transform.position = at;
        return tow;
    }

    [Fact]
    public void TheRampBoostsAndPopsTheRiderAtItsLip()
    {
        using var game = new GameSession();
        game.Equip(PlayerSkiController.SkisPrefabName);
        var start = GameSession.FindSlope(12f, 18f, out float yaw);
        var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        // The ramp sits 40 m downhill of the start along the facing direction, so the rider
        // reaches it by riding straight.
        var ramp = game.Place("ullr_jump_ramp", start + dir * 40f, yaw);
        game.Goto(start, yaw);
        game.Press(KeyCode.X);

        float rise = 0f;
        bool popped = false;
        for (int i = 0; i < 300 && !popped; i++)
        {
            Engine.Frame();
            var local = ramp.transform.InverseTransformPoint(game.Player.transform.position);
            // Popped means the player is past 2.05 m forward in the ramp's local space (beyond its
            // lip) and moving up faster than 4; the loop gives up after 300 frames.
            popped = local.z > 2.05f && game.Player.m_body.linearVelocity.y > 4f;
        }
        Assert.True(popped);
        for (int i = 0; i < 25; i++)
        {
            Engine.Frame();
            // Height is measured against the terrain under the player, so a rise above 1.5 m shows
            // real lift off the ground, not only the slope falling away.
            rise = Mathf.Max(rise, game.Player.transform.position.y - GameBoot.GroundHeight(game.Player.transform.position.x, game.Player.transform.position.z));
        }
        Assert.True(rise > 1.5f, "rose " + rise);
        Assert.True((game.Controller.SyncedFlags & RideSyncFlags.Airborne) != 0);
    }

    [Fact]
    public void TheRopeTowLinksUphillLatchesTheRiderCarriesItToTheSummitAndLetsItHopOff()
    {
        using var game = new GameSession();
        game.Equip(PlayerSkiController.SkisPrefabName);
        var low = GameSession.FindSlope(10f, 20f, out float yaw);
        // The slope yaw faces downhill, so turning it 180° gives the uphill direction for the
        // second pylon.
        var up = Quaternion.Euler(0f, yaw + 180f, 0f) * Vector3.forward;
        var lower = game.Place("ullr_rope_tow", low).GetComponent<RunicRopeTow>();
        var upper = game.Place("ullr_rope_tow", low + up * 40f).GetComponent<RunicRopeTow>();
        // A short step lets the placed pylons find each other before their links are checked.
        Engine.Step(0.2f);
        Assert.Same(upper, lower.UphillTarget);
        // The upper pylon has nothing above it, so it has no uphill target.
        Assert.Null(upper.UphillTarget);

        // The rider starts 1.5 m up the span facing uphill, close enough to latch when it presses
        // E.
        game.Goto(low + up * 1.5f, yaw + 180f);
        game.Press(KeyCode.E);
        Assert.Contains("[Center] Riding Ullr's Runic Tow uphill! ([Space] to hop off)", game.Output);
        Engine.Step(1f);
        Assert.True((game.Controller.SyncedFlags & RideSyncFlags.OnRopeTow) != 0);
        Engine.Step(4f);
        Assert.Contains("[Center] Reached Summit Station — Shred it!", game.Output);
        // Five seconds of towing carries the rider the 40 m to within 4 m of the upper pylon.
        Assert.True(Vector3.Distance(game.Player.transform.position, upper.transform.position) < 4f);

        game.Goto(low + up * 1.5f, yaw + 180f);
        game.Press(KeyCode.E);
        Engine.Step(1f);
        game.Press(KeyCode.Space);
        // Space while towed launches upward at over 2 and releases the tow.
        Assert.True(game.Player.m_body.linearVelocity.y > 2f);
        Engine.Step(0.5f);
        Assert.True((game.Controller.SyncedFlags & RideSyncFlags.OnRopeTow) == 0);
    }

    [Fact]
    public void TowsLinkOnlyToPylonsAtLeastAMetreUpAndAtMost85MetresAway()
    {
        using var game = new GameSession();
        var a = Pylon(game, new Vector3(0f, 30f, 0f));
        // Starting from 30 m: `flat` rises only 0.9 m; `far` is about 85.9 m away in 3D (80.5
        // horizontal, 30 up), so neither links.
        var flat = Pylon(game, new Vector3(0f, 30.9f, 10f));
        var far = Pylon(game, new Vector3(0f, 60f, 80.5f));
        a.RefreshUphillLink();
        Assert.Null(a.UphillTarget);

        flat.transform.position = new Vector3(0f, 31f, 20f);
        // Now `flat` rises exactly 1 m and `far` is about 84.97 m away, so both qualify and the
        // nearer `flat` (about 20 m) wins.
        far.transform.position = new Vector3(0f, 60f, 79.5f);
        a.RefreshUphillLink();
        Assert.Same(flat, a.UphillTarget);
        // Dropping `flat` to zero rise disqualifies it, leaving `far` as the link.
        flat.transform.position = new Vector3(0f, 30f, 20f);
        a.RefreshUphillLink();
        Assert.Same(far, a.UphillTarget);
    }

    [Fact]
    public void ASpanCapturesWithinItsRadiusButNotInItsLastTwoPercent()
    {
        using var game = new GameSession();
        var a = Pylon(game, new Vector3(0f, 30f, 0f));
        Pylon(game, new Vector3(0f, 40f, 50f));
        a.RefreshUphillLink();
        // Each probe is raised 0.35 m by `lift` before the span lookup.
        var lift = Vector3.up * 0.35f;

        // This probe sits 3 m sideways of the span's midpoint, inside radius 3.2, so t is 0.5; the
        // next one sits 3.5 m sideways and misses.
        Assert.True(RunicRopeTow.TryFindNearestTowSpan(new Vector3(3f, 35f, 25f) + lift, 3.2f, out var found, out float t, out _));
        Assert.Same(a, found);
        Assert.Equal(0.5f, t, 2);
        Assert.False(RunicRopeTow.TryFindNearestTowSpan(new Vector3(3.5f, 35f, 25f) + lift, 3.2f, out _, out _, out _));
        // Both end probes lie on the span: (9.7·10 + 48.5·50)/2600 = 0.97 is still captured, while
        // (9.9·10 + 49.5·50)/2600 = 0.99 falls in the excluded last 2 %.
        Assert.True(RunicRopeTow.TryFindNearestTowSpan(new Vector3(0f, 39.7f, 48.5f) + lift, 3.2f, out _, out _, out _));
        Assert.False(RunicRopeTow.TryFindNearestTowSpan(new Vector3(0f, 39.9f, 49.5f) + lift, 3.2f, out _, out _, out _));
    }

    [Fact]
    public void InteractingWithAGateCyclesItsModeAndTheHoverTextFollows()
    {
        using var game = new GameSession();
        game.Place("ullr_slalom_gate", new Vector3(0f, 0f, 2f));
        Assert.Contains("CHECKPOINT GATE", game.Player.GetHoverText());
        Assert.Contains("[<color=yellow><b>E</b></color>] Cycle Gate Type", game.Player.GetHoverText());
        // Each E press steps the mode from Checkpoint to Finish, then Start, then back to
        // Checkpoint.
        foreach (var (label, hover) in new[] { ("FINISH Gate", "FINISH GATE"), ("START Gate", "START GATE"), ("CHECKPOINT Gate", "CHECKPOINT GATE") })
        {
            game.Press(KeyCode.E);
            Assert.Contains("[Center] Slalom Gate set to " + label, game.Output);
            Assert.Contains(hover, game.Player.GetHoverText());
        }
    }

    [Fact]
    public void AStoredGateModeIsClampedAndAnUnsetOneReadsAsCheckpoint()
    {
        using var game = new GameSession();
        var gate = game.Place("ullr_slalom_gate", new Vector3(0f, 0f, 2f)).GetComponent<SlalomGate>();
        Assert.Equal(SlalomGateMode.Checkpoint, gate.Mode);
        var zdo = gate.GetComponent<ZNetView>().GetZDO();
        // A stored 7 clamps to the highest mode, Finish, and -3 clamps to the lowest, Start; with
        // no value stored the gate reads as Checkpoint.
        zdo.Set("ullr_gate_mode".GetStableHashCode(), 7);
        Assert.Equal(SlalomGateMode.Finish, gate.Mode);
        zdo.Set("ullr_gate_mode".GetStableHashCode(), -3);
        Assert.Equal(SlalomGateMode.Start, gate.Mode);
    }

    private static SlalomGate Gate(GameSession game, float z, int cycles)
    {
        var gate = game.Place("ullr_slalom_gate", new Vector3(0f, 0f, z)).GetComponent<SlalomGate>();
        // Following the cycle order, 0 interactions leave a Checkpoint, 1 gives Finish and 2 gives
        // Start.
        for (int i = 0; i < cycles; i++) gate.Interact(game.Player, false, false);
        return gate;
    }

    /// <summary>A start, a checkpoint and a finish gate on snowy flat ground, the rider clicked in.</summary>
    private static GameSession RaceCourse(out SlalomGate start, out SlalomGate check, out SlalomGate finish)
    {
        var game = OnSnowyMeadow();
        // The gates stand 20 m apart along z; the rider is clicked in only after all three are
        // placed.
        start = Gate(game, 10f, 2);
        check = Gate(game, 30f, 0);
        finish = Gate(game, 50f, 1);
        game.Press(KeyCode.X);
        return game;
    }

    private static void PassThrough(GameSession game, SlalomGate gate)
    {
        // The rider is teleported into the gate rather than ridden through, and then 2.1 s are
        // stepped after each pass.
        game.Goto(gate.transform.position, 0f);
        Engine.Step(2.1f);
    }

    [Fact]
    public void ARaceStartsCountsCheckpointsFinishesAndBroadcastsTheResult()
    {
        using var game = RaceCourse(out var start, out var check, out var finish);

        PassThrough(game, start);
        Assert.Contains("[Center] SLALOM RACE STARTED! Shred through the gates!", game.Output);
        PassThrough(game, check);
        Assert.Matches(@"\[TopLeft\] Gate 1 — [0-9.]+s", game.Output);
        PassThrough(game, finish);
        // The finish message gives the time, the count of checkpoints cleared and the peak speed.
        Assert.Matches(@"\[Center\] FINISH! [0-9.]+s \(1 gates \| Peak [0-9]+ km/h\)", game.Output);
        Assert.Matches(@"\[TopLeft\] Skadi shredded the Slalom on Ullr's Skis in [0-9]+\.[0-9]{2}s \(1 gates, peak [0-9]+ km/h\)!", game.Output);
        Assert.Contains("[Shout] Skadi: <color=#44EEFF>[Ullr's Slalom]</color> Skadi shredded the Slalom on Ullr's Skis", game.Output);
        // Finishing also ends the race in the shared tracker.
        Assert.False(SlalomRaceTracker.IsRaceActive);
    }

    [Fact]
    public void ACheckpointCountsOnceAndAFinishWithoutAStartIsIgnored()
    {
        using var game = RaceCourse(out var start, out var check, out var finish);

        // With no race started the finish gate does nothing, and the checkpoint gives only the
        // plain gate message with the standing speed of 0 km/h.
        PassThrough(game, finish);
        PassThrough(game, check);
        Assert.DoesNotContain("FINISH!", game.Output);
        Assert.Contains("[TopLeft] Slalom Gate! (0 km/h)", game.Output);

        PassThrough(game, start);
        PassThrough(game, check);
        PassThrough(game, check);
        // Passing the same checkpoint twice in one race counts it once, so no second gate split is
        // shown.
        Assert.Equal(1, SlalomRaceTracker.CheckpointsCleared);
        Assert.DoesNotContain("Gate 2 —", game.Output);
    }
}
