/*
 * Harmony patches hook into Valheim's player, character, game, world and zone startup code. Player
 * Awake attaches the ride controller and gear visual components. The walking, ground contact and
 * jump prefixes look that controller up on each call and, while it reports an active owner rider,
 * hand movement to it, pin the air altitude to the current height and cancel jumps. Game Start
 * registers a routed RPC that shows slalom results. The world seed can be overridden from the
 * environment or config, and zone startup scans for a high mountain point and logs it.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UllrSkiAndSnowboard.Physics;
using UllrSkiAndSnowboard.Visuals;
using UnityEngine;

namespace UllrSkiAndSnowboard.Patches
{
    [HarmonyPatch]
    public static class HarmonyPatches
    {
        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void Player_Awake_Postfix(Player __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Each component is added only when it is missing, so a repeated Awake cannot stack
            // duplicates; the prefixes below read one controller through GetComponent.
            if (__instance.GetComponent<PlayerSkiController>() == null)
            {
                __instance.gameObject.AddComponent<PlayerSkiController>();
            }

            // Attach the player's gear visual renderer
            if (__instance.GetComponent<SkiVisualRig>() == null)
            {
                __instance.gameObject.AddComponent<SkiVisualRig>();
            }
        }

        // Fully intercept and replace Valheim's ground locomotion physics (UpdateWalking) while skiing or snowboarding
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        private static bool Character_UpdateWalking_Prefix(Character __instance, float dt)
        {
            // Non-player characters, and players without an active ride, fall through to Valheim's
            // own walking.
            if (__instance is Player player)
            {
                PlayerSkiController controller = player.GetComponent<PlayerSkiController>();
                if (controller != null && controller.IsOwnerActiveRider)
                {
                    // Returning false right after this call skips the original UpdateWalking, so
                    // the controller's physics is the only ground movement for that frame, driven
                    // by the same dt.
                    controller.FixedUpdateRidePhysics(dt);
                    return false; // Skip original UpdateWalking
                }
            }

            return true;
        }

        // Keep the max air altitude at the current height while riding
        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        [HarmonyPrefix]
        private static void Character_UpdateGroundContact_Prefix(Character __instance)
        {
            if (__instance is Player player)
            {
                PlayerSkiController controller = player.GetComponent<PlayerSkiController>();
                // Raising m_maxAirAltitude to the current height before ground contact is
                // processed means any fall measured from it on landing comes out near zero while
                // riding.
                if (controller != null && controller.IsOwnerActiveRider)
                {
                    // Update max air altitude to current height
                    __instance.m_maxAirAltitude = __instance.transform.position.y;
                }
            }
        }

        // Block traditional Valheim jumping while skiing or snowboarding
        [HarmonyPatch(typeof(Character), "Jump")]
        [HarmonyPrefix]
        private static bool Character_Jump_Prefix(Character __instance)
        {
            if (__instance is Player player)
            {
                PlayerSkiController controller = player.GetComponent<PlayerSkiController>();
                if (controller != null && controller.IsOwnerActiveRider)
                {
                    return false; // Cancel jump
                }
            }

            return true;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void Game_Start_Postfix()
        {
            if (ZRoutedRpc.instance != null)
            {
                // The handler's parameters after sender must match these generic types in order
                // (string, string, float, int, float). Nothing is registered if no routed RPC
                // instance exists at Game Start.
                ZRoutedRpc.instance.Register<string, string, float, int, float>(
                    "Ullr_RaceBroadcast", RPC_RaceBroadcast);
            }
        }

        private static void RPC_RaceBroadcast(
            long sender, string playerName, string gearName,
            float timeSeconds, int gates, float peakKmh)
        {
            // Time rounds to two decimals and speed to whole km/h, so 42.357 s and 61.6 km/h read
            // "42.36s" and "peak 62 km/h".
            string msg = string.Format("{0} shredded the Slalom on {1} in {2:0.00}s ({3} gates, peak {4:0} km/h)!",
                playerName, gearName, timeSeconds, gates, peakKmh);
            UllrPlugin.Log?.LogInfo("[Slalom Race] " + msg);

            // The on-screen message and the chat line are each skipped independently when their
            // target is absent; the log line above is always written.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, msg, 0, null, false);
            }
            if (Chat.instance != null)
            {
                // The text is posted as a shout at the world origin, tagged with the sender's id
                // and the local user's info.
                Chat.instance.AddInworldText(
                    null,
                    sender,
                    Vector3.zero,
                    Talker.Type.Shout,
                    UserInfo.GetLocalUser(),
                    "<color=#44EEFF>[Ullr's Slalom]</color> " + msg);
            }
        }

        [HarmonyPatch(typeof(World), "GenerateSeed")]
        [HarmonyPostfix]
        private static void World_GenerateSeed_Postfix(ref string __result)
        {
            // 1. Check for programmatic override via Environment variable
            string envSeed = Environment.GetEnvironmentVariable("ULLR_WORLD_SEED");
            // 2. Check for custom config starting seed override
            string configSeed = UllrPlugin.DefaultNewWorldSeed != null ? UllrPlugin.DefaultNewWorldSeed.Value : string.Empty;

            string finalSeed;

            // A non-blank environment value wins over config. For example, an env value of "  " is
            // ignored, so a config value of "Alps " becomes "Alps".
            if (string.IsNullOrWhiteSpace(envSeed))
            {
                // Apply the configured seed
                finalSeed = configSeed?.Trim();
            }
            else
            {
                finalSeed = envSeed.Trim();
            }

            // When both sources are empty or whitespace, the randomly generated seed is left
            // unchanged.
            if (!string.IsNullOrEmpty(finalSeed))
            {
                __result = finalSeed;
                UllrPlugin.Log?.LogInfo($"[WorldGen] Applied curated ski mountain world seed: '{__result}'");
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        [HarmonyPostfix]
        private static void ZoneSystem_Start_Postfix()
        {
            if (WorldGenerator.instance == null || WorldGenerator.instance.m_world == null)
            {
                return;
            }

            World currentWorld = WorldGenerator.instance.m_world;
            
            // Programmatically locate highest point of contiguous Mountain Biome (Heightmap.Biome.Mountain = 4)
            float highestMountainElev = 0f;
            // With a starting height of 0, finding no mountain sample above 0 logs 0m at (0, 0).
            Vector2 summitPos = Vector2.zero;
            
            // Samples rings at 27 radii from 400 to 3000 in steps of 100, at 48 angles 7.5 degrees
            // apart, giving 1296 points in all.
            for (float r = 400f; r <= 3000f; r += 100f)
            {
                for (int a = 0; a < 48; a++)
                {
                    float angle = (a / 48f) * Mathf.PI * 2f;
                    float testX = Mathf.Cos(angle) * r;
                    float testZ = Mathf.Sin(angle) * r;
                    
                    Heightmap.Biome testBiome = WorldGenerator.instance.GetBiome(testX, testZ, 0.02f, false);
                    if (testBiome == Heightmap.Biome.Mountain)
                    {
                        float testH = WorldGenerator.instance.GetHeight(testX, testZ);
                        // The strict comparison keeps the first sample found when heights tie.
                        if (testH > highestMountainElev)
                        {
                            highestMountainElev = testH;
                            summitPos = new Vector2(testX, testZ);
                        }
                    }
                }
            }
            
            // The result is only logged, not stored. The distance is from the world origin, so a
            // summit at (300, 400) reports 500m.
            UllrPlugin.Log?.LogInfo($"[World Ready] World='{currentWorld.m_name}' Seed='{currentWorld.m_seedName}' — Nearest Major Ski Summit: {highestMountainElev:0}m elevation at ({summitPos.x:0}, {summitPos.y:0}) ({summitPos.magnitude:0}m from center)");
        }
    }
}
