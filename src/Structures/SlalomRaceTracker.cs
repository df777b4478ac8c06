/*
 * Tracks one local rider's slalom race in static state: start time, the set of gates cleared and
 * peak speed. Each call to UpdateForLocalRider tests the rider's chest point against a box around
 * every active gate. Each gate has a 2-second cooldown, so a single pass fires once. OnPassGate
 * then starts the race at a Start gate, counts each distinct checkpoint once, or ends the race at
 * a Finish gate and sends the result over a routed RPC.
 */
using System.Collections.Generic;
using UnityEngine;
using UllrSkiAndSnowboard.Assets;

namespace UllrSkiAndSnowboard.Structures
{
    /// <summary>
    /// Center-line gate passage detection with spatial chimes and network broadcasts of finish results.
    /// </summary>
    public static class SlalomRaceTracker
    {
        private static bool _raceActive;
        private static float _raceStartTime;
        /// <summary>
        /// Gates are identified by Unity instance ID, so the same physical gate counts once per
        /// race.
        /// </summary>
        private static readonly HashSet<int> _clearedGateIds = new HashSet<int>();
        /// <summary>
        /// Maps a gate's instance ID to the Time.time before which further passes through it are
        /// ignored; these entries are never cleared, and later passes overwrite them.
        /// </summary>
        private static readonly Dictionary<int, float> _gateCooldowns = new Dictionary<int, float>();
        /// <summary>
        /// Stored in metres per second; PeakSpeedKmh multiplies by 3.6, so 10 m/s reads as 36 km/h.
        /// </summary>
        private static float _peakSpeedMps;

        public static bool IsRaceActive => _raceActive;
        public static float CurrentElapsed => _raceActive ? Time.time - _raceStartTime : 0f;
        public static int CheckpointsCleared => _clearedGateIds.Count;
        public static float PeakSpeedKmh => _peakSpeedMps * 3.6f;

        public static void UpdateForLocalRider(Player player, Vector3 velocity, string gearDisplayName)
        {
            if (player == null) return;

            // Track speed record during race
            float speedMps = velocity.magnitude;
            // Peak speed only grows while a race is active; a Start gate seeds it with the speed
            // at which the rider passed through.
            if (_raceActive && speedMps > _peakSpeedMps)
            {
                _peakSpeedMps = speedMps;
            }

            // Check if player crosses central plane of any active gate (Z axis local forward plane thin trigger bounds)
            Vector3 playerPos = player.transform.position + Vector3.up * 0.9f;

            float now = Time.time;
            for (int i = 0; i < SlalomGate.ActiveGates.Count; i++)
            {
                var gate = SlalomGate.ActiveGates[i];
                if (gate == null) continue;

                int gateId = gate.GetInstanceID();
                // Skips a gate that fired less than 2 seconds ago, because the rider's point stays
                // inside the 2.5m-thick box across several frames.
                if (_gateCooldowns.TryGetValue(gateId, out float cooldownEnd) && now < cooldownEnd)
                {
                    continue;
                }

                // The test works in the gate's local space, so the box follows the gate's rotation
                // and, through the inverse transform, its scale.
                Vector3 localPoint = gate.transform.InverseTransformPoint(playerPos);

                // Gate span box: Width +/- 2.25m, Height -0.8 to 3.9m, Thickness +/- 1.25m center plane forward axis
                bool inBoundsX = Mathf.Abs(localPoint.x) <= 2.25f;
                bool inBoundsY = localPoint.y >= -0.8f && localPoint.y <= 3.9f;
                bool inBoundsZ = Mathf.Abs(localPoint.z) <= 1.25f;

                if (inBoundsX && inBoundsY && inBoundsZ)
                {
                    // The cooldown is set before OnPassGate runs, so a Finish gate that ends the
                    // race cannot fire again on the next frame.
                    _gateCooldowns[gateId] = now + 2.0f;
                    OnPassGate(player, gate, gateId, speedMps, gearDisplayName);
                }
            }
        }

        /// <summary>
        /// Peak speed and gate cooldowns are left unchanged; the next Start gate resets the peak.
        /// </summary>
        public static void CancelRace()
        {
            _raceActive = false;
            _clearedGateIds.Clear();
        }

        private static void OnPassGate(Player player, SlalomGate gate, int gateId, float speedMps, string gearName)
        {
            // Play spatial gate fly-through feedback chime at gate coordinates
            PlayGateChime(gate.transform.position, gate.Mode == SlalomGateMode.Finish ? 1.32f : 1.08f);

            switch (gate.Mode)
            {
                // Passing a Start gate during a race restarts it, resetting the clock, the peak
                // speed and the cleared gates.
                case SlalomGateMode.Start:
                    _raceActive = true;
                    _raceStartTime = Time.time;
                    _peakSpeedMps = speedMps;
                    _clearedGateIds.Clear();
                    player.Message(MessageHud.MessageType.Center, "SLALOM RACE STARTED! Shred through the gates!");
                    break;

                case SlalomGateMode.Checkpoint:
                    // Outside a race a checkpoint shows only the rider's speed and counts nothing.
                    if (!_raceActive)
                    {
                        player.Message(MessageHud.MessageType.TopLeft, $"Slalom Gate! ({speedMps * 3.6f:0} km/h)");
                        return;
                    }
                    // Add returns false for a gate already cleared in this race, so a second pass
                    // through it shows no message.
                    if (_clearedGateIds.Add(gateId))
                    {
                        float elapsed = Time.time - _raceStartTime;
                        player.Message(MessageHud.MessageType.TopLeft, $"Gate {_clearedGateIds.Count} — {elapsed:0.00}s ({speedMps * 3.6f:0} km/h)");
                    }
                    break;

                case SlalomGateMode.Finish:
                    if (!_raceActive) return;

                    // The 0.05s floor keeps the reported time above zero.
                    float elapsedTotal = Mathf.Max(0.05f, Time.time - _raceStartTime);
                    int gatesCount = _clearedGateIds.Count;
                    // The peak includes the finishing speed, in case the rider was at their
                    // fastest while crossing the line.
                    float finalPeakKmh = Mathf.Max(_peakSpeedMps, speedMps) * 3.6f;

                    _raceActive = false;
                    _clearedGateIds.Clear();

                    player.Message(MessageHud.MessageType.Center, $"FINISH! {elapsedTotal:0.00}s ({gatesCount} gates | Peak {finalPeakKmh:0} km/h)");

                    // Broadcast finish leaderboard stats to other players on the server
                    if (ZRoutedRpc.instance != null)
                    {
                        // Target 0L sends the RPC to every peer, carrying name, gear, time, gate
                        // count and peak km/h in that order.
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Ullr_RaceBroadcast", 
                            player.GetPlayerName(), 
                            gearName, 
                            elapsedTotal, 
                            gatesCount, 
                            finalPeakKmh);
                    }
                    break;
            }
        }

        private static void PlayGateChime(Vector3 pos, float pitch)
        {
            // Nothing plays on headless instances or when the chime clip was not created;
            // otherwise the clip plays at the gate's position at volume 0.85.
            if (ProceduralAssets.IsHeadless || ProceduralAssets.FrostChimeClip == null) return;

            AudioSource.PlayClipAtPoint(ProceduralAssets.FrostChimeClip, pos, 0.85f);
        }
    }
}
