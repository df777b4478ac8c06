using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UllrSkiAndSnowboard;
using UllrSkiAndSnowboard.Physics;
using UllrSkiAndSnowboard.Structures;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace UllrSkiAndSnowboard.Tests;

/// <summary>The engine's scene and the plug-in's statics are process-wide, so every test runs in this one collection.</summary>
[CollectionDefinition("game", DisableParallelization = true)]
public class GameCollection { }

/// <summary>
/// A fresh game as the host joins it: the plug-in loaded through the loader stand-in (its config
/// file written first), the game's prefabs made available, a new world, the local player spawned.
/// Console output (messages, chat, log lines) is captured in <see cref="Output"/>.
/// </summary>
public sealed class GameSession : IDisposable
{
    public const string Seed = "UllrTestSeed";
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    public string Root { get; }
    public string ConfigPath => Path.Combine(Root, "BepInEx", "config", UllrPlugin.PluginGuid + ".cfg");
    public Player Player { get; private set; }
    public PlayerSkiController Controller => Player.GetComponent<PlayerSkiController>();
    public string Output => _out.ToString();

    /// <param name="config">Lines put in the config file before the plug-in loads, with their section headers.</param>
    public GameSession(string config = "", bool headless = false, string seedSection = "[2 - World Seed (Server)]\nDefaultNewWorldSeed = " + Seed + "\n", bool newWorld = true)
    {
        Engine.Reset();
        SlalomRaceTracker.CancelRace();
        SystemInfo.graphicsDeviceType = headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        Root = Path.Combine(Path.GetTempPath(), "ullr-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, seedSection + config);
        Console.SetOut(_out);
        Chainloader.LoadPlugins(Root, typeof(Jotunn.Main).Assembly, typeof(UllrPlugin).Assembly);
        GameBoot.StartGame();
        if (!newWorld) return;
        GameBoot.StartNewWorld("TestWorld");
        Player = GameBoot.SpawnPlayer(0f, 0f);
        Engine.Frame();
    }

    /// <summary>Ends the game; a script callback that threw during it fails the test.</summary>
    public void Dispose()
    {
        Console.SetOut(_console);
        Input.HeldKeys.Clear();
        var thrown = Engine.Exceptions.ToList();
        Engine.Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
        Assert.Empty(thrown);
    }

    /// <summary>Output printed since <paramref name="mark"/> (a length of <see cref="Output"/> taken earlier).</summary>
    public string Since(int mark) => Output.Substring(mark);

    public void Equip(string prefabName)
    {
        if (Player.m_utilityItem != null) Player.UnequipItem(Player.m_utilityItem);
        if (prefabName != null) Player.EquipItem(ItemDrop.TakeFromPrefab(ObjectDB.instance.GetItemPrefab(prefabName)));
        Engine.Frame();
    }

    public void Press(params KeyCode[] keys) => Hold(0f, keys);

    /// <summary>Holds the keys while time runs (one frame at least), then lets them go for a frame.</summary>
    public void Hold(float seconds, params KeyCode[] keys)
    {
        Input.HeldKeys = keys.ToHashSet();
        Engine.Step(seconds);
        Input.HeldKeys.Clear();
        Engine.Frame();
    }

    public void Goto(Vector3 at, float yaw)
    {
        GameBoot.PutOnGround(Player, at.x, at.z);
        Player.SetLookYaw(yaw);
        Player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Engine.Frame();
    }

    public GameObject Place(string pieceName, Vector3 at, float yaw = 0f)
    {
        var piece = Player.PlacePiece(ZNetScene.instance.GetPrefab(pieceName), at, Quaternion.Euler(0f, yaw, 0f));
        Engine.Frame();
        return piece;
    }

    public float PlanarSpeed { get { var v = Player.m_body.linearVelocity; return new Vector3(v.x, 0f, v.z).magnitude; } }

    /// <summary>
    /// A snowy (Mountain) point of the world whose slope lies between the given angles, searched
    /// outward from the highest peak, and the compass yaw that faces downhill there.
    /// </summary>
    public static Vector3 FindSlope(float minDeg, float maxDeg, out float downhillYaw)
    {
        var gen = WorldGenerator.instance;
        Vector2 peak = Vector2.zero;
        float best = float.MinValue;
        for (float x = -2600f; x <= 2600f; x += 25f)
            for (float z = -2600f; z <= 2600f; z += 25f)
            {
                float h = gen.GetHeight(x, z);
                if (h > best) { best = h; peak = new Vector2(x, z); }
            }
        for (float yaw = 0f; yaw < 360f; yaw += 15f)
        {
            var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            for (float d = 5f; d < 600f; d += 2f)
            {
                var p = new Vector3(peak.x + dir.x * d, 0f, peak.y + dir.z * d);
                float drop = gen.GetHeight(p.x, p.z) - gen.GetHeight(p.x + dir.x, p.z + dir.z);
                float slope = Mathf.Atan2(drop, 1f) * 57.29578f;
                if (slope >= minDeg && slope <= maxDeg && gen.GetBiome(p.x, p.z, 0.02f, false) == Heightmap.Biome.Mountain)
                {
                    downhillYaw = yaw;
                    p.y = gen.GetHeight(p.x, p.z);
                    return p;
                }
            }
        }
        throw new InvalidOperationException("no slope between " + minDeg + " and " + maxDeg + " degrees");
    }
}
