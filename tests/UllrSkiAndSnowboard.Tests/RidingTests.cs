/*
 * Exercises the ski controller and its visual rig end to end through a `GameSession` that spawns a
 * player, equips gear, moves it and feeds key presses, while `Engine` advances simulated time.
 * `OnSlope` and `Riding` build the usual starting states, so a failing click-in surfaces in setup
 * rather than deep in a test. Assertions read the controller's synced speed and flags, the
 * player's body velocity and health, the captured `game.Output` messages and `GUI.LastDrawn`.
 * Input goes through the shared `Input.HeldKeys` set, so tests clear or replace it themselves.
 */
using System.Linq;
using UllrSkiAndSnowboard.Physics;
using UllrSkiAndSnowboard.Visuals;
using UnityEngine;
using Xunit;

namespace UllrSkiAndSnowboard.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel; these share static singletons such as
/// `EnvMan.instance`, `Minimap.instance`, `Input` and `GUI`.
/// </summary>
[Collection("game")]
public class RidingTests
{
    /// <summary>Skis equipped, standing on a snowy slope facing downhill.</summary>
    private static GameSession OnSlope(string config = "", float minDeg = 14f, float maxDeg = 22f)
    {
        var game = new GameSession(config);
        // Gear is equipped before moving so the controller already knows its gear type when the
        // player arrives on snow.
        game.Equip(PlayerSkiController.SkisPrefabName);
        // `FindSlope` returns a point whose gradient lies between minDeg and maxDeg and outputs a
        // yaw facing downhill; `Goto` places and orients the player there.
        game.Goto(GameSession.FindSlope(minDeg, maxDeg, out float yaw), yaw);
        return game;
    }

    private static GameSession Riding(string config = "")
    {
        var game = OnSlope(config);
        game.Press(KeyCode.X);
        // Checking click-in here makes a test fail at setup when the slope search lands somewhere
        // the toggle is refused.
        Assert.True(game.Controller.IsOwnerActiveRider);
        return game;
    }

    /// <summary>
    /// A missing child makes the null-conditional chain yield null, which `== true` turns into
    /// false, so absent parts count as inactive.
    /// </summary>
    private static bool Active(Player p, string part) => p.transform.Find(part)?.gameObject.activeSelf == true;

    [Fact]
    public void ASpawnedPlayerGetsTheControllerAndTheRig()
    {
        using var game = new GameSession();
        Assert.Single(game.Player.GetComponents<PlayerSkiController>());
        Assert.Single(game.Player.GetComponents<SkiVisualRig>());
        Assert.NotNull(game.Player.transform.Find("UllrActiveRideRig"));
    }

    [Fact]
    public void EquippingGearGivesTheMessageTheFrostWardAndTheSummitPin()
    {
        using var game = new GameSession();
        game.Equip(PlayerSkiController.SnowboardPrefabName);

        Assert.Contains("[TopLeft] Ullr's Frost Ward active! Press [X] on snow to shred", game.Output);
        Assert.Contains(game.Player.m_statusEffects, se => se.name == "SE_UllrFrostWard");
        Assert.Contains(Minimap.instance.m_pins, p => p.m_name.StartsWith("Ullr's Summit ("));
        // The status effect, the minimap pin and the gear type are all dropped or reset by
        // `Equip(null)` below.
        Assert.Equal(RideGearType.Snowboard, game.Controller.EquippedGear);

        game.Equip(null);
        Assert.DoesNotContain(game.Player.m_statusEffects, se => se.name == "SE_UllrFrostWard");
        Assert.Equal(RideGearType.None, game.Controller.EquippedGear);
    }

    [Fact]
    public void TheToggleClicksInOnSnowRefusesOffSnowAndClicksOut()
    {
        using var game = OnSlope();
        game.Press(KeyCode.X);
        Assert.Contains("[Center] Clicked into Ullr's Frost-Rune Skis!", game.Output);
        Assert.True(game.Controller.IsOwnerActiveRider);
        game.Press(KeyCode.X);
        Assert.Contains("[TopLeft] Skis unclipped — walking mode", game.Output);
        Assert.False(game.Controller.IsOwnerActiveRider);

        // The world origin is ground without mountain snow, and the default environment is not
        // snowy, so the same toggle is refused there.
        game.Goto(Vector3.zero, 0f);
        game.Press(KeyCode.X);
        Assert.Contains("[Center] Need Mountain snow, snowy weather, or a Runic Ramp!", game.Output);
        Assert.False(game.Controller.IsOwnerActiveRider);
    }

    [Fact]
    public void OffTheMountainSnowyWeatherOrAllowNonSnowRidingLetsTheRiderClickIn()
    {
        using (var game = new GameSession())
        {
            game.Equip(PlayerSkiController.SkisPrefabName);
            // Forcing the `Snow` environment alone, without moving to a slope, is enough to allow
            // click-in.
            EnvMan.instance.SetForceEnvironment("Snow");
            game.Press(KeyCode.X);
            Assert.True(game.Controller.IsOwnerActiveRider);
        }
        // The config text uses section headers and key = value lines, the same form as the other
        // sessions' config strings.
        using (var game = new GameSession("[1 - Physics (Server Synced)]\nAllowNonSnowRiding = true\n"))
        {
            game.Equip(PlayerSkiController.SkisPrefabName);
            game.Press(KeyCode.X);
            Assert.True(game.Controller.IsOwnerActiveRider);
        }
    }

    [Fact]
    public void RunningOntoASnowySlopeClicksIn()
    {
        using var game = OnSlope();
        // Sprinting forward for a second onto the slope clicks in without pressing X.
        game.Hold(1f, KeyCode.W, KeyCode.LeftShift);
        Assert.True(game.Controller.IsOwnerActiveRider);
    }

    [Fact]
    public void OffSnowTheRiderUnclipsOnlyAfterTheGrace()
    {
        using var game = Riding();
        game.Goto(Vector3.zero, 0f);
        // After 1.5 s off snow the rider is still clicked in, and after 3 s it is not, so the
        // grace lies between those times.
        Engine.Step(1.5f);
        Assert.True(game.Controller.IsOwnerActiveRider);
        Engine.Step(1.5f);
        Assert.False(game.Controller.IsOwnerActiveRider);
        Assert.Contains("Skis unclipped", game.Output);
    }

    [Fact]
    public void RidingDownhillGainsSpeedUpToTheScaledCapAndBrakingSlows()
    {
        // With `MaxSpeedMultiplier` 0.5 the top speed must stay at or below 26 × 0.5 = 13 (plus
        // 0.01 tolerance) and reach at least 12, so the run nearly hits the scaled cap.
        using var game = Riding("[1 - Physics (Server Synced)]\nMaxSpeedMultiplier = 0.5\n");
        float top = 0f;
        // 250 frames of downhill riding; the maximum is tracked because speed may wobble once it
        // sits at the cap.
        for (int i = 0; i < 250; i++) { Engine.Frame(); top = Mathf.Max(top, game.Controller.SyncedSpeed); }
        Assert.InRange(top, 12f, 26f * 0.5f + 0.01f);
        Assert.True(game.Controller.IsOwnerActiveRider);

        float before = game.Controller.SyncedSpeed;
        // Holding S for a second must cut speed by more than 3 and raise the `Braking` flag.
        Input.HeldKeys.Add(KeyCode.S);
        Engine.Step(1f);
        Assert.True(game.Controller.SyncedSpeed < before - 3f, $"{game.Controller.SyncedSpeed} after braking from {before}");
        Assert.True((game.Controller.SyncedFlags & RideSyncFlags.Braking) != 0);
    }

    [Fact]
    public void AChargedHopLaunchesTheRiderAndTheGamesJumpIsBlockedWhileRiding()
    {
        using var game = Riding();
        game.Player.Jump();
        // The game's own jump is swallowed while riding, leaving vertical velocity below 1.
        Assert.True(game.Player.m_body.linearVelocity.y < 1f);

        Input.HeldKeys.Add(KeyCode.Space);
        // Half a second of holding Space already gives a full charge ratio of 1.
        Engine.Step(0.5f);
        Assert.Equal(1f, game.Controller.HopChargeRatio);
        Input.HeldKeys.Clear();
        // The hop fires on release, within the single frame after Space is let go.
        Engine.Frame();
        Assert.True(game.Player.m_body.linearVelocity.y > 3f);
        Engine.Step(0.2f);
        Assert.True((game.Controller.SyncedFlags & RideSyncFlags.Airborne) != 0);

        game.Press(KeyCode.X);
        // After unclipping, two seconds let the rider settle before the ordinary jump is expected
        // to work again.
        Engine.Step(2f);
        game.Player.Jump();
        Assert.True(game.Player.m_body.linearVelocity.y > 3f);
    }

    /// <summary>Hops with a full charge, then steers left in the air until the spin reaches <paramref name="spin"/> degrees, and lands.</summary>
    private static void HopAndSpin(GameSession game, float spin)
    {
        Input.HeldKeys.Add(KeyCode.Space);
        Engine.Step(0.5f);
        // Replacing the set drops Space, which releases the charged hop, and holds only A, which
        // steers left in the air.
        Input.HeldKeys = new() { KeyCode.A };
        // Both loops stop after 200 frames at most, so a hop that never spins or never lands
        // cannot hang the test.
        for (int i = 0; i < 200 && game.Controller.CurrentAirSpinDegrees < spin; i++) Engine.Frame();
        Input.HeldKeys.Clear();
        for (int i = 0; i < 200 && (game.Controller.SyncedFlags & RideSyncFlags.Airborne) != 0; i++) Engine.Frame();
        Engine.Step(0.1f);
    }

    [Fact]
    public void ALandedSpinGivesItsTrickMessageAndALandingFarOutOfLineWipesOut()
    {
        using (var game = Riding())
        {
            HopAndSpin(game, 350f);
            // Either 360 or 540 is accepted, so the check does not depend on how far the spin
            // carries past 350° before touchdown.
            Assert.Matches(@"\[TopLeft\] Stomped (360|540)° Spin!", game.Output);
        }
        using (var game = Riding())
        {
            Engine.Step(2f);
            // A 90° spin lands the rider sideways to its travel, which must end in the edge-catch
            // wipeout.
            HopAndSpin(game, 90f);
            Assert.Contains("[Center] WIPEOUT! Caught an edge on landing!", game.Output);
        }
    }

    [Fact]
    public void ACrashIntoAnObstacleWipesOutAndHurts()
    {
        using var game = Riding();
        Engine.Step(3f);
        // The speed check makes sure the rider hits the wall at well over 14, not while still
        // crawling.
        Assert.True(game.PlanarSpeed > 14f);
        var p = game.Player.transform.position;
        var heading = game.Player.m_body.linearVelocity;
        heading.y = 0f;
        var wall = new GameObject("Wall");
        // The wall stands 12 m ahead along the planar velocity and faces it, so its 40 × 60 face
        // spans the path; at over 14 per second the rider reaches it within the 1.5 s stepped
        // below.
        wall.transform.position = p + heading.normalized * 12f;
        wall.transform.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up);
        wall.AddComponent<BoxCollider>().size = new Vector3(40f, 60f, 1f);
        Engine.Step(1.5f);

        Assert.Contains("[Center] WIPEOUT! Crashed! Watch those trees & rocks!", game.Output);
        Assert.True(game.Player.GetHealth() < 100f);
    }

    [Fact]
    public void ThereIsNoFallDamageWhileRidingButThereIsWhenWalking()
    {
        using var game = Riding();
        void Drop()
        {
            game.Player.transform.position += Vector3.up * 12f;
            // Zeroing velocity makes each drop a plain 12 m fall from rest, and 2.5 s is long
            // enough to land.
            game.Player.m_body.linearVelocity = Vector3.zero;
            Engine.Step(2.5f);
        }
        Drop();
        // A fall while riding leaves health at 100; after unclipping, the same fall must hurt.
        Assert.Equal(100f, game.Player.GetHealth());
        game.Press(KeyCode.X);
        Drop();
        Assert.True(game.Player.GetHealth() < 100f);
    }

    [Fact]
    public void TheHudShowsWhileRidingUnlessTurnedOff()
    {
        using (var game = Riding())
        {
            // The HUD line starts with the gear label and carries a km/h speed readout.
            Assert.Contains(GUI.LastDrawn, l => l.StartsWith("ULLR'S SKIS  •  ") && l.Contains(" km/h"));
            game.Press(KeyCode.X);
            Assert.Empty(GUI.LastDrawn);
        }
        // With `ShowRidingHud` off nothing is drawn even while riding.
        using (var game = Riding("[3 - Controls & HUD (Client)]\nShowRidingHud = false\n"))
            Assert.Empty(GUI.LastDrawn);
    }

    [Fact]
    public void TheRigHangsTheGearOnTheBackWhenNotRidingOnTheFeetWhenRidingAndHidesItWhenUnequipped()
    {
        using (var game = OnSlope())
        {
            Assert.True(Active(game.Player, "UllrStowedBackGear"));
            Assert.False(Active(game.Player, "UllrActiveRideRig"));
            game.Press(KeyCode.X);
            Assert.True(Active(game.Player, "UllrActiveRideRig"));
            Assert.True(Active(game.Player, "UllrLeftSkiPole"));
            Assert.False(Active(game.Player, "UllrStowedBackGear"));
            game.Equip(null);
            // Unequipping hides every rig part, including both poles, whatever the riding state
            // was.
            Assert.DoesNotContain(new[] { "UllrActiveRideRig", "UllrStowedBackGear", "UllrLeftSkiPole", "UllrRightSkiPole" }, part => Active(game.Player, part));
        }
        using (var game = OnSlope("[3 - Controls & HUD (Client)]\nShowStowedGearOnBack = false\n"))
            Assert.False(Active(game.Player, "UllrStowedBackGear"));
    }
}
