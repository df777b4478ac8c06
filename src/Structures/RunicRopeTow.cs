/*
 * Runs rope-tow pylons that link to one another into spans going uphill, and lets a rider latch
 * onto a span. Each pylon adds itself to a shared static list while it exists. About once a second
 * it searches that list for the nearest pylon that is both higher and in range, and stores it as
 * its uphill target. On clients that render, Update draws a cable between the two anchor points,
 * spins the bullwheel and moves an orb along the span. TryFindNearestTowSpan uses the same list
 * and the stored targets to find which span a rider is closest to.
 */
using System.Collections.Generic;
using UnityEngine;
using UllrSkiAndSnowboard.Assets;

namespace UllrSkiAndSnowboard.Structures
{
    /// <summary>
    /// Ullr's stationary Runic Rope Tow summit pylon.
    /// Auto-discovers uphill partner pylons within 85m in all directions to form a modular, spanning sky road.
    /// </summary>
    public class RunicRopeTow : MonoBehaviour, Hoverable, Interactable
    {
        public const float MaxSpanMeters = 85f;

        /// <summary>
        /// Awake adds each pylon and OnDestroy removes it, so the list holds every pylon that
        /// currently exists; both the link search and span capture scan it in full.
        /// </summary>
        public static readonly List<RunicRopeTow> ActivePylons = new List<RunicRopeTow>();

        private Transform _bullwheel;
        private Transform _cableAnchor;
        private LineRenderer _cableLine;
        private Transform _energyOrb;
        private RunicRopeTow _uphillTarget; // Links to the higher adjacent pylon (null if this IS the summit/top pylon)
        /// <summary>
        /// Seconds left until the next RefreshUphillLink call; Update counts it down by frame time.
        /// </summary>
        private float _relinkTimer;
        /// <summary>
        /// Orb position as a fraction of the span, from 0 at this pylon's anchor to 1 at the uphill
        /// anchor.
        /// </summary>
        private float _orbProgress;

        public RunicRopeTow UphillTarget => _uphillTarget;
        /// <summary>
        /// Falls back to a point 2.1m above the pylon's pivot when no "CableAnchor" child was found
        /// in Awake.
        /// </summary>
        public Vector3 AnchorWorldPos => _cableAnchor != null ? _cableAnchor.position : transform.position + Vector3.up * 2.1f;

        private void Awake()
        {
            ActivePylons.Add(this);

            _bullwheel = transform.Find("Bullwheel");
            _cableAnchor = transform.Find("CableAnchor");
            _energyOrb = transform.Find("EnergyOrb");

            // Headless instances get no LineRenderer, so _cableLine stays null there and Update's
            // null checks skip all cable drawing.
            if (!ProceduralAssets.IsHeadless)
            {
                var cableObj = new GameObject("RunicTowCable");
                cableObj.transform.SetParent(transform, false);
                _cableLine = cableObj.AddComponent<LineRenderer>();
                _cableLine.useWorldSpace = true;
                _cableLine.positionCount = 2;
                _cableLine.startWidth = 0.085f;
                _cableLine.endWidth = 0.085f;
                _cableLine.sharedMaterial = ProceduralAssets.FrostRuneMat;
                _cableLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _cableLine.enabled = false; // Hidden until partner found
            }

            // The first link search runs once about 0.1s of frame time has passed, not on the
            // spawn frame itself.
            _relinkTimer = 0.1f; // Immediate first check
        }

        private void OnDestroy()
        {
            ActivePylons.Remove(this);
        }

        private void Update()
        {
            _relinkTimer -= Time.deltaTime;
            if (_relinkTimer <= 0f)
            {
                _relinkTimer = 1.0f; // Relink check every 1s as players place pylons
                RefreshUphillLink();
            }

            // The link refresh above runs before this return, so headless instances still keep
            // _uphillTarget current and only the visuals are skipped.
            if (ProceduralAssets.IsHeadless) return;

            // Animate summit spinning wheel and glowing bullwheel
            if (_uphillTarget != null)
            {
                // Both ends are read again every frame, so the cable and orb follow either pylon
                // if it moves between link checks.
                Vector3 startPos = AnchorWorldPos;
                Vector3 endPos = _uphillTarget.AnchorWorldPos;

                if (_cableLine != null)
                {
                    _cableLine.enabled = true;
                    _cableLine.SetPosition(0, startPos);
                    _cableLine.SetPosition(1, endPos);
                }

                if (_bullwheel != null)
                {
                    _bullwheel.Rotate(Vector3.up, 160f * Time.deltaTime, Space.Self);
                }

                if (_energyOrb != null)
                {
                    _energyOrb.gameObject.SetActive(true);
                    // At 0.45 of the span per second a trip takes about 2.2s, whatever the span
                    // length; the modulo wraps the orb back to this pylon when it reaches 1.
                    _orbProgress = (_orbProgress + Time.deltaTime * 0.45f) % 1f;
                    _energyOrb.position = Vector3.Lerp(startPos, endPos, _orbProgress);
                }
            }
            else
            {
                if (_cableLine != null)
                {
                    _cableLine.enabled = false;
                }
                if (_energyOrb != null)
                {
                    _energyOrb.gameObject.SetActive(false);
                }
            }
        }

        public void RefreshUphillLink()
        {
            RunicRopeTow nearestUphill = null;
            // Seeding with MaxSpanMeters rejects any pylon farther than 85m away; because the test
            // below is <=, a later pylon in the list at exactly the same distance replaces an
            // earlier one.
            float minDist = MaxSpanMeters;

            Vector3 myPos = transform.position;

            for (int i = 0; i < ActivePylons.Count; i++)
            {
                var pylon = ActivePylons[i];
                if (pylon == null || pylon == this) continue;

                // Must be uphill: elevation difference of at least 1.0m
                float heightDiff = pylon.transform.position.y - myPos.y;
                // A pylon only 0.6m higher is rejected. Pylons at the same height therefore never
                // link, and a higher pylon can never pick a lower one, so each link points uphill.
                if (heightDiff < 1.0f) continue;

                // Straight-line 3D distance
                float dist = Vector3.Distance(myPos, pylon.transform.position);
                // Example: this pylon at the origin, B at (0,10,30) at about 31.6m and C at
                // (0,20,70) at about 72.8m; both are higher and in range, and B wins because it is
                // nearer.
                if (dist <= minDist)
                {
                    minDist = dist;
                    nearestUphill = pylon;
                }
            }

            // Stays null when nothing qualifies, which makes Update hide the cable and orb and
            // makes the hover text report a summit pylon.
            _uphillTarget = nearestUphill;
        }

        /// <summary>
        /// Finds the active rope span line (between this pylon and its uphill partner) closest to the player's horizontal/vertical position.
        /// </summary>
        public static bool TryFindNearestTowSpan(Vector3 playerPos, float maxCaptureRadius, out RunicRopeTow startPylon, out float tAlongSpan, out Vector3 closestPoint)
        {
            startPylon = null;
            tAlongSpan = 0f;
            closestPoint = Vector3.zero;

            // Only spans whose closest point lies strictly closer than maxCaptureRadius can be
            // returned; if two are equally close, the one earlier in the list is kept.
            float bestDist = maxCaptureRadius;

            for (int i = 0; i < ActivePylons.Count; i++)
            {
                var pylon = ActivePylons[i];
                if (pylon == null || pylon._uphillTarget == null) continue;

                // The span is measured between points 0.35m above each pylon's pivot, not between
                // the cable anchors that are drawn.
                Vector3 p1 = pylon.transform.position + Vector3.up * 0.35f;
                Vector3 p2 = pylon._uphillTarget.transform.position + Vector3.up * 0.35f;

                Vector3 segment = p2 - p1;
                float segmentSqLen = segment.sqrMagnitude;
                // Spans under 1m long are skipped, which also keeps the division below away from a
                // near-zero length.
                if (segmentSqLen < 1.0f) continue;

                // This projects the rider onto the span. Example: p1 (0,0,0), p2 (0,0,10), rider
                // at (1,0,4) gives t = 40/100 = 0.4, a projected point at (0,0,4) and a distance
                // of 1.
                float t = Vector3.Dot(playerPos - p1, segment) / segmentSqLen;
                t = Mathf.Clamp01(t);

                // A rider whose projection falls in the last 2% of a span, or past its top end
                // since t is clamped to 1, is not captured by that span.
                if (t > 0.98f) continue;

                Vector3 proj = p1 + segment * t;
                float d = Vector3.Distance(playerPos, proj);

                if (d < bestDist)
                {
                    bestDist = d;
                    startPylon = pylon;
                    tAlongSpan = t;
                    closestPoint = proj;
                }
            }

            return startPylon != null;
        }

        public string GetHoverText()
        {
            // The span length shown is the distance between pylon pivots, rounded to whole metres.
            string statusStr = _uphillTarget != null
                ? $"<color=#44EEFF>Active Uphill Span ({Vector3.Distance(transform.position, _uphillTarget.transform.position):0}m)</color>\n[<color=yellow><b>$KEY_Use</b></color>] Latch onto Runic Tow"
                : "<color=#FFCC66>Top Summit Pylon</color> (Place another pylon uphill within 85m to extend)";
                
            // Localize also resolves the $KEY_Use token in the text.
            return Localization.instance.Localize($"Ullr's Runic Rope Tow\n{statusStr}");
        }

        public string GetHoverName()
        {
            return "Ullr's Runic Rope Tow";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored, so only a single press can start a latch.
            if (hold) return false;

            var player = user as Player;
            if (player != null)
            {
                var controller = player.GetComponent<UllrSkiAndSnowboard.Physics.PlayerSkiController>();
                if (controller != null)
                {
                    // A latch attempt is made whether or not this pylon has an uphill target;
                    // returning true here skips the messages below.
                    if (controller.TryLatchOntoTowFromPylon(this))
                    {
                        return true;
                    }
                }
            }

            // A rider whose latch attempt failed at a linked pylon, or who has no ski controller,
            // gets the equipment message; the summit message is shown whenever there is no uphill
            // target.
            if (_uphillTarget == null)
            {
                user.Message(MessageHud.MessageType.Center, "Summit station! Place another Rope Tow higher uphill (up to 85m) to extend.");
            }
            else
            {
                user.Message(MessageHud.MessageType.Center, "Equip Ullr's Skis or Moder's Snowboard first to ride the Runic Tow!");
            }
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
