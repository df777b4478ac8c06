/*
 * These tests check what another client sees of a rider. A spawned remote view of the local player
 * has to pick up the equipped board, the ride mode, the lean and the speed, and show the matching
 * gear objects. A headless session has to skip every visual and every GUI draw while the rope tows
 * still find their uphill partner.
 */
using UllrSkiAndSnowboard.Physics;
using UllrSkiAndSnowboard.Structures;
using UnityEngine;
using Xunit;

namespace UllrSkiAndSnowboard.Tests;

/// <summary>
/// Tests in the "game" collection run one after another rather than in parallel, since they share
/// the engine's static state.
/// </summary>
[Collection("game")]
public class ClientTests
{
    [Fact]
    public void ARemoteViewShowsTheRidersGearAndPoseFromTheZdo()
    {
        using var game = new GameSession();
        game.Equip(PlayerSkiController.SnowboardPrefabName);
        game.Goto(GameSession.FindSlope(14f, 22f, out float yaw), yaw);
        var remote = GameBoot.SpawnRemoteView(game.Player);
        Engine.Step(0.5f);
        // Before any ride starts, the equipped board already shows as stowed gear on the remote
        // player's back.
        Assert.True(remote.transform.Find("UllrStowedBackGear").gameObject.activeSelf);

        game.Press(KeyCode.X);
        Input.HeldKeys.Add(KeyCode.A);
        Engine.Step(1f);
        var view = remote.GetComponent<PlayerSkiController>();
        Assert.Equal(RideGearType.Snowboard, view.EquippedGear);
        Assert.Equal(RideGearType.Snowboard, view.SyncedRideMode);
        // The remote view only learns the lean from synced data, so holding A for a simulated
        // second must turn it past 5 degrees there too.
        Assert.True(view.SyncedLeanAngle > 5f);
        // A precision of 0 rounds both speeds to whole units, so 7.4 and 7.2 would pass as 7.
        Assert.Equal(game.Controller.SyncedSpeed, view.SyncedSpeed, 0);
        Assert.True(remote.transform.Find("UllrActiveRideRig").gameObject.activeSelf);
        Assert.True(remote.transform.Find("UllrActiveRideRig/SnowboardGroup").gameObject.activeSelf);
        Assert.NotEqual(Quaternion.identity, remote.m_visual.transform.localRotation);
        // The remote copy is never the owner, so it must not run the rider logic itself even while
        // showing the ride.
        Assert.False(view.IsOwnerActiveRider);
    }

    [Fact]
    public void HeadlessNoVisualsAreBuiltButTheRopeTowStillLinks()
    {
        using var game = new GameSession(headless: true);
        game.Equip(PlayerSkiController.SkisPrefabName);
        game.Goto(GameSession.FindSlope(14f, 22f, out float yaw), yaw);
        game.Press(KeyCode.X);
        Engine.Step(0.5f);
        Assert.True(game.Controller.IsOwnerActiveRider);
        // Headless means the ride rig object is never created, even though the rider is active.
        Assert.Null(game.Player.transform.Find("UllrActiveRideRig"));
        Assert.Empty(GUI.LastDrawn);

        var low = game.Place("ullr_rope_tow", new Vector3(0f, 0f, 0f));
        var high = game.Place("ullr_rope_tow", new Vector3(0f, 0f, 20f));
        // Raising the far tow by 5 units is what makes it the higher end, and so the uphill target
        // of the near one.
        high.transform.position += Vector3.up * 5f;
        Engine.Step(1.2f);
        Assert.Same(high.GetComponent<RunicRopeTow>(), low.GetComponent<RunicRopeTow>().UphillTarget);
        // The link exists, but the cable visual is skipped in headless mode.
        Assert.Null(low.transform.Find("RunicTowCable"));
    }
}
