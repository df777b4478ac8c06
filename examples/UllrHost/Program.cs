// The host's part: loads the plug-in through the loader stand-in, starts the game stand-in and a
// new world, spawns the local player, then drives it from typed commands (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UllrSkiAndSnowboard;
using UllrSkiAndSnowboard.Physics;
using UnityEngine;

// Every numeric argument is parsed with the invariant culture, so "1.5" always uses a decimal
// point whatever the machine's locale.
var inv = CultureInfo.InvariantCulture;
// Plug-ins are loaded first. StartGame must then run before SpawnPlayer, which throws otherwise.
Chainloader.LoadPlugins(Directory.GetCurrentDirectory(), typeof(Jotunn.Main).Assembly, typeof(UllrPlugin).Assembly);
GameBoot.StartGame();
GameBoot.StartNewWorld("Ullr");
var player = GameBoot.SpawnPlayer(0f, 0f);
// Index 0 is always the local player. Each "remote" command appends a remote view, which
// PrintState labels "remote 1", "remote 2" and so on.
var players = new List<Player> { player };
// Command words map to prefab names. An unknown word such as "equip sled" throws
// KeyNotFoundException, which the catch below reports as bad arguments.
var items = new Dictionary<string, string> { ["skis"] = PlayerSkiController.SkisPrefabName, ["snowboard"] = PlayerSkiController.SnowboardPrefabName };
var pieces = new Dictionary<string, string> { ["ramp"] = "ullr_jump_ramp", ["gate"] = "ullr_slalom_gate", ["tow"] = "ullr_rope_tow" };
// Starting at -1, which no frame count equals, means the first press or hold needs no release
// frame.
var heldFrame = -1; // the last frame that a press or hold ran with its keys held

string line;
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so repeated spaces do no harm and a blank line is skipped.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    // Piped input is echoed so the output reads as a transcript of each command and its reply.
    if (Console.IsInputRedirected) Console.WriteLine("> " + line.Trim());
    // A missing argument throws IndexOutOfRangeException and a non-number throws FormatException,
    // and the catch below handles both.
    float F(int i) => float.Parse(a[i], inv);
    try
    {
        switch (a[0])
        {
            case "quit": return;
            // TeleportTo holds the player until the next LateUpdate, so one frame is run to finish
            // the teleport.
            case "goto": player.TeleportTo(F(1), F(2)); Engine.Frame(); break;
            case "look": player.SetLookYaw(F(1)); Engine.Frame(); break;
            case "equip":
                // Unequipping first lets "equip none" leave the slot empty. Otherwise the named
                // gear takes its place.
                if (player.m_utilityItem != null) player.UnequipItem(player.m_utilityItem);
                if (a[1] != "none") player.EquipItem(ItemDrop.TakeFromPrefab(ObjectDB.instance.GetItemPrefab(items[a[1]])));
                Engine.Frame();
                break;
            // The keys are held for exactly one frame and then released. heldFrame records that
            // frame so a following press or hold lets them go first.
            case "press": Hold(a.Skip(1)); Engine.Frame(); heldFrame = Time.frameCount; Input.HeldKeys.Clear(); break;
            // The last word is the duration in seconds and the words between are keys: "hold W
            // LeftShift 2" holds W and LeftShift for 2 s.
            case "hold": Hold(a.Skip(1).Take(a.Length - 2)); Engine.Step(F(a.Length - 1)); heldFrame = Time.frameCount; Input.HeldKeys.Clear(); break;
            case "wait": Engine.Step(F(1)); break;
            case "place":
                var prefab = ZNetScene.instance.GetPrefab(pieces[a[1]]);
                // The optional fourth argument is a yaw in degrees (default 0). PlacePiece
                // replaces the y of 0 with the ground height.
                player.PlacePiece(prefab, new Vector3(F(2), 0f, F(3)), Quaternion.Euler(0f, a.Length > 4 ? F(4) : 0f, 0f));
                Engine.Frame();
                break;
            case "hover": Console.WriteLine(player.GetHoverText()); break;
            case "weather": EnvMan.instance.SetForceEnvironment(a[1]); Engine.Frame(); break;
            case "remote": players.Add(GameBoot.SpawnRemoteView(player)); Engine.Frame(); break;
            case "state": PrintState(); break;
            case "list": PrintList(); break;
            default: Console.WriteLine("unknown command: " + a[0]); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
    {
        Console.WriteLine("bad arguments: " + line.Trim());
    }
}

// Key names parse case-insensitively, so "w" and "W" are the same key. An unknown name throws
// ArgumentException, which the command loop catches, and duplicates collapse in the set.
void Hold(IEnumerable<string> keys)
{
    var held = keys.Select(k => Enum.Parse<KeyCode>(k, true)).ToHashSet();
    // Keys held in the engine's last frame are let go for a frame first, so each command starts a new press.
    if (Time.frameCount == heldFrame) Engine.Frame();
    Input.HeldKeys = held;
}

void PrintState()
{
    var p = player.transform.position;
    var c = player.GetComponent<PlayerSkiController>();
    // Slope is the angle between straight up and the last ground normal: 0 on flat ground, 90
    // against a vertical face.
    Console.WriteLine($"position ({p.x:0.0}, {p.y:0.0}, {p.z:0.0})  biome {Heightmap.FindBiome(p)}  slope {Vector3.Angle(Vector3.up, player.m_lastGroundNormal):0.0} deg  speed {player.m_body.linearVelocity.magnitude:0.0} m/s");
    Console.WriteLine($"riding {c.IsOwnerActiveRider}  gear {c.EquippedGear}  flags {c.SyncedFlags}  health {player.GetHealth():0.0}");
    foreach (var se in player.m_statusEffects)
        Console.WriteLine($"status {se.m_name}: " + string.Join(", ", ((se as SE_Stats)?.m_mods ?? new List<HitData.DamageModPair>()).Select(m => $"{m.m_type} {m.m_modifier}")));
    foreach (var pin in Minimap.instance.m_pins) Console.WriteLine($"pin {pin.m_name} at ({pin.m_pos.x:0}, {pin.m_pos.z:0})");
    foreach (var hud in GUI.LastDrawn) Console.WriteLine("hud " + hud);
    for (int i = 0; i < players.Count; i++)
    {
        // A missing child counts as inactive, because the null-conditional makes the comparison
        // with true fail.
        var rig = new[] { "UllrActiveRideRig", "UllrStowedBackGear", "UllrLeftSkiPole", "UllrRightSkiPole" }
            .Where(n => players[i].transform.Find(n)?.gameObject.activeSelf == true);
        // DefaultIfEmpty prints "none" when no rig part is active.
        Console.WriteLine($"rig {(i == 0 ? "local" : "remote " + i)}: {string.Join(", ", rig.DefaultIfEmpty("none"))}");
    }
}

void PrintList()
{
    foreach (var r in ObjectDB.instance.m_recipes)
        Console.WriteLine($"item {r.m_item.m_itemData.m_shared.m_name} ({r.m_item.name}) at {r.m_craftingStation?.m_name ?? "hand"} level {r.m_minStationLevel}: {Costs(r.m_resources)}");
    // Only the Hammer's pieces in the plug-in's category are listed, so vanilla pieces such as the
    // workbench are left out.
    var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    foreach (var piece in hammer.m_pieces.Select(go => go.GetComponent<Piece>()).Where(pc => pc.m_category == UllrPlugin.PieceCategoryName))
        Console.WriteLine($"piece {piece.m_name} ({piece.name}) [{piece.m_category}]: {Costs(piece.m_resources)}");
}

// Each requirement prints as its item prefab name and amount, for example "Wood x10".
static string Costs(Piece.Requirement[] reqs) => string.Join(", ", reqs.Select(q => $"{q.m_resItem.name} x{q.m_amount}"));
