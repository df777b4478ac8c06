/*
 * Runs a networked slalom gate whose type can be Start, Checkpoint or Finish. The type lives in
 * the gate's ZDO under a stable hashed key, so every client reads the same value. Interact
 * advances it by one each press. Update checks the type every frame and only rebuilds the banner
 * material and light colour when it changes. Gates add themselves to a shared static list, which
 * the race tracker scans to detect riders passing through.
 */
using System.Collections.Generic;
using UnityEngine;
using UllrSkiAndSnowboard.Assets;

namespace UllrSkiAndSnowboard.Structures
{
    /// <summary>
    /// Ullr's Slalom Gate (Start / Checkpoint / Finish gates) for downhill mountain racing with interactive timing and chime feedback.
    /// </summary>
    public class SlalomGate : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Awake adds each gate and OnDestroy removes it; SlalomRaceTracker scans this list every
        /// time it checks for gate passes.
        /// </summary>
        public static readonly List<SlalomGate> ActiveGates = new List<SlalomGate>();
        /// <summary>
        /// GetStableHashCode gives the same key on every client, unlike string.GetHashCode, so all
        /// clients read and write the same ZDO field.
        /// </summary>
        private static readonly int GateModeHash = "ullr_gate_mode".GetStableHashCode();

        private ZNetView _nview;
        private MeshRenderer[] _accentRenderers;
        private Light _gateLight;
        private Material _bannerMat;
        /// <summary>
        /// -1 matches no valid mode, so the first comparison in RefreshVisuals always counts as a
        /// change.
        /// </summary>
        private SlalomGateMode _cachedMode = (SlalomGateMode)(-1);

        public SlalomGateMode Mode
        {
            get
            {
                if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
                {
                    // Gates without a stored value read as Checkpoint, and stored values outside
                    // 0..2 are clamped to the nearest end of that range.
                    return (SlalomGateMode)Mathf.Clamp(_nview.GetZDO().GetInt(GateModeHash, (int)SlalomGateMode.Checkpoint), 0, 2);
                }
                return SlalomGateMode.Checkpoint;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            ActiveGates.Add(this);

            // Gather accent banner renderers (named "GateAccent...") for dynamic color coding
            var accents = new List<MeshRenderer>();
            // Passing true includes inactive children, so accents that are hidden at spawn are
            // still recoloured.
            var allRenders = GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < allRenders.Length; i++)
            {
                var m = allRenders[i];
                if (m != null && m.gameObject.name.StartsWith("GateAccent"))
                {
                    accents.Add(m);
                }
            }
            _accentRenderers = accents.ToArray();

            // Only the first Light found among the children is recoloured.
            _gateLight = GetComponentInChildren<Light>(true);
            RefreshVisuals(true);
        }

        private void OnDestroy()
        {
            ActiveGates.Remove(this);
            if (_bannerMat != null) Destroy(_bannerMat);
        }

        private void Update()
        {
            // Calling this every frame picks up mode changes made by other clients through the
            // ZDO; the cached-mode check keeps it cheap when nothing changed.
            RefreshVisuals(false);
        }

        private void RefreshVisuals(bool force)
        {
            var mode = Mode;
            // The cached mode is updated before the headless return, so headless instances track
            // changes without building any materials.
            if (!force && mode == _cachedMode) return;
            _cachedMode = mode;

            if (ProceduralAssets.IsHeadless) return;

            // Color mapping: Start (Cyan/Teal), Checkpoint (Sky Blue), Finish (Orange)
            Color accentColor;
            Color emitColor;
            switch (mode)
            {
                case SlalomGateMode.Start:
                    accentColor = new Color(0.18f, 1f, 0.78f); // Cyan/Teal
                    emitColor = new Color(0.15f, 0.95f, 0.72f) * 2.6f;
                    break;
                case SlalomGateMode.Finish:
                    accentColor = new Color(1f, 0.62f, 0.18f); // Orange
                    emitColor = new Color(1f, 0.48f, 0.12f) * 2.8f;
                    break;
                default: // Checkpoint
                    accentColor = new Color(0.28f, 0.8f, 1f); // Sky Blue
                    emitColor = new Color(0.22f, 0.75f, 1f) * 2.4f;
                    break;
            }

            // Runs only when the mode changes, so a material is not built every frame. The one it
            // replaces is destroyed, as is the last one when the gate goes.
            var bannerMat = ProceduralAssets.CreateGateBannerMaterial(accentColor, emitColor);
            if (_bannerMat != null) Destroy(_bannerMat);
            _bannerMat = bannerMat;
            if (_accentRenderers != null)
            {
                for (int i = 0; i < _accentRenderers.Length; i++)
                {
                    if (_accentRenderers[i] != null)
                    {
                        // Every accent renderer shares the one material, so destroying it when it
                        // is replaced or when the gate is destroyed covers all of them.
                        _accentRenderers[i].sharedMaterial = bannerMat;
                    }
                }
            }

            if (_gateLight != null)
            {
                // Only the light's colour changes; its intensity is left as it is.
                _gateLight.color = accentColor;
            }
        }

        public string GetHoverText()
        {
            string typeLabel;
            switch (Mode)
            {
                case SlalomGateMode.Start: typeLabel = "<color=#33FFCC>START GATE</color>"; break;
                case SlalomGateMode.Finish: typeLabel = "<color=#FFAA33>FINISH GATE</color>"; break;
                default: typeLabel = "<color=#55CCFF>CHECKPOINT GATE</color>"; break;
            }
            return Localization.instance.Localize($"Ullr's Slalom Gate ({typeLabel})\n[<color=yellow><b>$KEY_Use</b></color>] Cycle Gate Type");
        }

        public string GetHoverName()
        {
            return "Ullr's Slalom Gate";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A gate without a valid network view cannot store its mode, so the press is refused.
            if (hold || _nview == null || !_nview.IsValid()) return false;

            // Ownership is claimed before writing so that this client's change to the ZDO is the
            // one that applies.
            _nview.ClaimOwnership();

            // Steps through the three values in enum order and wraps from the last back to the
            // first.
            int nextMode = ((int)Mode + 1) % 3;
            _nview.GetZDO().Set(GateModeHash, nextMode, false);
            // Forcing the refresh shows the new colours right away instead of waiting for the next
            // Update.
            RefreshVisuals(true);

            string nextLabel = ((SlalomGateMode)nextMode) switch
            {
                SlalomGateMode.Start => "START Gate",
                SlalomGateMode.Finish => "FINISH Gate",
                _ => "CHECKPOINT Gate"
            };

            user.Message(MessageHud.MessageType.Center, $"Slalom Gate set to {nextLabel}");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
