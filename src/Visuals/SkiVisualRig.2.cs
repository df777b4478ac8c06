/*
 * Builds procedural ride gear for one player once, under the player's transform, the hand bones
 * and a back anchor, with everything hidden at first. Each LateUpdate then reads the ski
 * controller's synced gear, mode, lean, yaw, flags and speed and picks one of three states: all
 * off (dead or no gear), stowed on the back (gear but no ride mode), or riding. Riding aligns the
 * rig and the player's visual body to a smoothed ground normal and drives trails, poles, spray,
 * light and carve audio. The body pose it writes is reset once on leaving the riding state,
 * tracked by _wasRidingVisualApplied. Headless runs build and update nothing.
 */
using UnityEngine;
using UllrSkiAndSnowboard.Assets;
using UllrSkiAndSnowboard.Physics;

namespace UllrSkiAndSnowboard.Visuals
{
    /// <summary>
    /// Procedural ride visuals attached to each player at runtime.
    /// Builds runic twin skis, a snowboard, back-stowed gear, ski poles, spray trails,
    /// and slope-following body poses.
    /// </summary>
    public class SkiVisualRig : MonoBehaviour
    {
        /// <summary>
        /// Sibling components fetched in Awake. LateUpdate does nothing without the controller or
        /// player, and a missing VisEquipment only skips poles and back gear.
        /// </summary>
        private Player _player;
        private VisEquipment _visEquip;
        private PlayerSkiController _controller;

        // Active ride root container (tracks slope normals, carving lean, speed drift)
        private GameObject _activeRoot;
        /// <summary>
        /// While riding, exactly one of these two groups is active, chosen by the synced ride mode.
        /// </summary>
        private GameObject _skisGroup;
        private GameObject _snowboardGroup;

        // Persistent trajectory carving effects
        private TrailRenderer _leftTrail;
        /// <summary>
        /// Trails are built with emitting off and are switched each riding frame by speed and grab
        /// state.
        /// </summary>
        private TrailRenderer _rightTrail;
        private ParticleSystem _snowSpray;
        private Light _frostAuraLight;

        // Equipped pole models (child of native hands)
        private GameObject _leftPoleObj;
        /// <summary>
        /// Parented to the hand bones rather than under the ride root, so OnDestroy destroys them
        /// explicitly.
        /// </summary>
        private GameObject _rightPoleObj;

        // Unmounted portage assets strapped to player back anchor
        private GameObject _stowedBackRoot;
        private GameObject _stowedSkis;
        private GameObject _stowedBoard;

        /// <summary>
        /// Counts down at a speed-scaled rate. On reaching zero, a carve sound plays and the timer
        /// resets to 0.42.
        /// </summary>
        private float _carveStepTimer;
        /// <summary>
        /// Set whenever the riding pose is written to the player's visual. This lets the reset run
        /// only once per exit instead of overwriting the body transform every non-riding frame.
        /// </summary>
        private bool _wasRidingVisualApplied;
        /// <summary>
        /// Persists across frames so that ground-angle changes blend in rather than snap.
        /// </summary>
        private Quaternion _smoothedSlopeAlign = Quaternion.identity;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _visEquip = GetComponent<VisEquipment>();
            _controller = GetComponent<PlayerSkiController>();
        }

        private void Start()
        {
            // With no rendering nothing is built, and LateUpdate also returns early in this mode.
            if (ProceduralAssets.IsHeadless) return;
            BuildVisualHierarchy();
        }

        private void OnDestroy()
        {
            // These objects hang off the hand bones and the back anchor, not off this component's
            // own children, so they are removed here by hand.
            if (_leftPoleObj != null) Destroy(_leftPoleObj);
            if (_rightPoleObj != null) Destroy(_rightPoleObj);
            if (_stowedBackRoot != null) Destroy(_stowedBackRoot);
        }

        /// <summary>
        /// Instantiates all child mesh components programmatically.
        /// </summary>
        private void BuildVisualHierarchy()
        {
            // Makes the build idempotent; LateUpdate calls it whenever the root is still missing.
            if (_activeRoot != null) return;

            // Root container slightly elevated above snow ground plane
            _activeRoot = new GameObject("UllrActiveRideRig");
            _activeRoot.transform.SetParent(transform, false);
            _activeRoot.transform.localPosition = new Vector3(0f, 0.03f, 0f);

            // 1. Active Twin Skis Group
            _skisGroup = new GameObject("TwinSkisGroup");
            _skisGroup.transform.SetParent(_activeRoot.transform, false);

            // The two riding skis sit 0.38 apart, at x ±0.19.
            CreateSingleSkiVisual(_skisGroup.transform, new Vector3(-0.19f, 0f, 0.04f));
            CreateSingleSkiVisual(_skisGroup.transform, new Vector3(0.19f, 0f, 0.04f));

            // 2. Active Snowboard Mesh
            _snowboardGroup = new GameObject("SnowboardGroup");
            _snowboardGroup.transform.SetParent(_activeRoot.transform, false);
            CreateSnowboardVisual(_snowboardGroup.transform, new Vector3(0f, 0f, 0.02f));

            // 3. Dynamic Frost Ribbons & Spray
            _leftTrail = CreateFrostTrail(_activeRoot.transform, new Vector3(-0.18f, 0.04f, -0.78f));
            // These start offsets are overwritten each riding frame with ±0.19 (skis) or ±0.11
            // (board) at z -0.76.
            _rightTrail = CreateFrostTrail(_activeRoot.transform, new Vector3(0.18f, 0.04f, -0.78f));
            _snowSpray = CreateSnowSpraySystem(_activeRoot.transform);

            // Frost aura under feet
            GameObject lightObj = new GameObject("UllrFrostGlow");
            lightObj.transform.SetParent(_activeRoot.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 0.35f, 0.1f);
            _frostAuraLight = lightObj.AddComponent<Light>();
            _frostAuraLight.type = LightType.Point;
            _frostAuraLight.color = new Color(0.3f, 0.9f, 1.0f);
            _frostAuraLight.range = 4.4f;
            _frostAuraLight.intensity = 0.85f;
            // No shadows, so the point light adds no shadow-map cost.
            _frostAuraLight.shadows = LightShadows.None;

            // 4. Ski Poles
            if (_visEquip != null)
            {
                if (_visEquip.m_leftHand != null)
                {
                    _leftPoleObj = CreatePoleInstance("UllrLeftSkiPole", _visEquip.m_leftHand);
                }
                if (_visEquip.m_rightHand != null)
                {
                    _rightPoleObj = CreatePoleInstance("UllrRightSkiPole", _visEquip.m_rightHand);
                }

                // 5. Portage Stowed Back Mount
                Transform backAnchor = _visEquip.m_backTool != null ? _visEquip.m_backTool : (_player.m_visual != null ? _player.m_visual.transform : null);
                if (backAnchor != null)
                {
                    BuildStowedBackRig(backAnchor);
                }
            }

            // Starts hidden; LateUpdate alone decides which parts show.
            _activeRoot.SetActive(false);
        }

        private void BuildStowedBackRig(Transform backAnchor)
        {
            _stowedBackRoot = new GameObject("UllrStowedBackGear");
            _stowedBackRoot.transform.SetParent(backAnchor, false);
            
            // The offset depends on the anchor. On the back bone only a small push back is needed,
            // while on the visual root the gear is lifted 1.15 and moved 0.24 back to reach back
            // height.
            if (_visEquip != null && backAnchor == _visEquip.m_backTool)
            {
                _stowedBackRoot.transform.localPosition = new Vector3(0f, 0f, -0.06f);
                _stowedBackRoot.transform.localRotation = Quaternion.Euler(78f, 18f, 25f);
            }
            else
            {
                _stowedBackRoot.transform.localPosition = new Vector3(0f, 1.15f, -0.24f);
                _stowedBackRoot.transform.localRotation = Quaternion.Euler(82f, 0f, 28f);
            }
            
            // Shrinks the stowed skis and board to 78% of riding size.
            _stowedBackRoot.transform.localScale = Vector3.one * 0.78f;

            // Stowed Skis
            _stowedSkis = new GameObject("StowedSkis");
            _stowedSkis.transform.SetParent(_stowedBackRoot.transform, false);
            CreateSingleSkiVisual(_stowedSkis.transform, new Vector3(-0.07f, 0f, 0f));
            // The second ski is raised 0.025 so the pair sits staggered rather than coplanar.
            CreateSingleSkiVisual(_stowedSkis.transform, new Vector3(0.07f, 0.025f, 0f));

            // Stowed Board
            _stowedBoard = new GameObject("StowedBoard");
            _stowedBoard.transform.SetParent(_stowedBackRoot.transform, false);
            CreateSnowboardVisual(_stowedBoard.transform, Vector3.zero);

            // Hidden until LateUpdate enters the stowed state.
            _stowedBackRoot.SetActive(false);
        }

        /// <summary>
        /// Builds one ski from a deck mesh, a rune inlay mesh and a cube binding, assigning the
        /// shared procedural meshes and materials. It is reused for both riding and stowed skis.
        /// </summary>
        private static void CreateSingleSkiVisual(Transform parent, Vector3 localPos)
        {
            GameObject root = new GameObject("MythicSki");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;

            AddMeshChild(root.transform, "Deck", ProceduralAssets.SkiMesh, ProceduralAssets.DarkWoodMat);
            AddMeshChild(root.transform, "RuneInlay", ProceduralAssets.SkiRuneMesh, ProceduralAssets.FrostRuneMat);

            GameObject binding = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Primitives come with a collider; it is destroyed so the visual cube never takes part
            // in physics. Object.Destroy takes effect at the end of the frame.
            Object.Destroy(binding.GetComponent<Collider>());
            binding.name = "Binding";
            binding.transform.SetParent(root.transform, false);
            binding.transform.localPosition = new Vector3(0f, 0.032f, -0.04f);
            binding.transform.localScale = new Vector3(0.088f, 0.028f, 0.26f);
            binding.GetComponent<MeshRenderer>().sharedMaterial = ProceduralAssets.SilverEdgeMat;
        }

        private static void CreateSnowboardVisual(Transform parent, Vector3 localPos)
        {
            GameObject root = new GameObject("ModerDrakkarBoard");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;

            // Dragon longboat hull shaped deck
            AddMeshChild(root.transform, "Deck", ProceduralAssets.SnowboardMesh, ProceduralAssets.SilverEdgeMat);
            
            // Glowing rune spine
            AddMeshChild(root.transform, "RuneSpine", ProceduralAssets.SnowboardRuneMesh, ProceduralAssets.FrostRuneMat);

            // Leather heel/toe bindings angled -12 and 15 degrees
            float[] zPositions = { -0.26f, 0.26f };
            // Paired by index: the binding at z -0.26 is yawed -12° and the one at z +0.26 is
            // yawed +15°.
            float[] rotations = { -12f, 15f };

            for (int i = 0; i < 2; i++)
            {
                GameObject binding = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(binding.GetComponent<Collider>());
                binding.name = "BoardBinding";
                binding.transform.SetParent(root.transform, false);
                binding.transform.localPosition = new Vector3(0f, 0.034f, zPositions[i]);
                binding.transform.localRotation = Quaternion.Euler(0f, rotations[i], 0f);
                binding.transform.localScale = new Vector3(0.24f, 0.032f, 0.13f);
                binding.GetComponent<MeshRenderer>().sharedMaterial = ProceduralAssets.LeatherMat;
            }
        }

        /// <summary>
        /// Returns the pole inactive; LateUpdate activates it only while skiing and not wiped out.
        /// </summary>
        private static GameObject CreatePoleInstance(string name, Transform handBone)
        {
            // Pole shaft parented to the hand bone
            GameObject root = new GameObject(name);
            root.transform.SetParent(handBone, false);
            root.transform.localPosition = Vector3.zero;
            // A -55° base pitch, which LateUpdate keeps as the centre of its pole swing and tuck
            // tilt.
            root.transform.localRotation = Quaternion.Euler(-55f, 0f, 0f);

            AddMeshChild(root.transform, "PoleShaft", ProceduralAssets.PoleMesh, ProceduralAssets.SilverEdgeMat);
            
            // Rune pommel at grip top
            GameObject pommel = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(pommel.GetComponent<Collider>());
            pommel.name = "RunePommel";
            pommel.transform.SetParent(root.transform, false);
            pommel.transform.localPosition = new Vector3(0f, 0.13f, 0f);
            pommel.transform.localScale = Vector3.one * 0.048f;
            pommel.GetComponent<MeshRenderer>().sharedMaterial = ProceduralAssets.FrostRuneMat;

            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// Creates a child with a shared mesh and material and shadow casting on, and returns it so
        /// callers can adjust it further.
        /// </summary>
        private static GameObject AddMeshChild(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go;
        }

        /// <summary>
        /// Makes a ribbon that lasts 0.65 s, tapers from width 0.11 to 0.01 and fades to zero
        /// alpha. It starts with emitting off.
        /// </summary>
        private static TrailRenderer CreateFrostTrail(Transform parent, Vector3 localPos)
        {
            GameObject go = new GameObject("FrostRibbonTrail");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;

            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            trail.time = 0.65f;
            trail.minVertexDistance = 0.15f;
            trail.startWidth = 0.11f;
            trail.endWidth = 0.01f;
            trail.sharedMaterial = ProceduralAssets.TrailRibbonMat;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.startColor = new Color(0.45f, 0.94f, 1.0f, 0.72f);
            trail.endColor = new Color(0.75f, 0.98f, 1.0f, 0f);
            trail.emitting = false;

            return trail;
        }

        private static ParticleSystem CreateSnowSpraySystem(Transform parent)
        {
            GameObject go = new GameObject("SnowCarveSpray");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.08f, -0.55f);
            // Yawed 180° and pitched -25°, so the cone points backward and slightly up from behind
            // the feet.
            go.transform.localRotation = Quaternion.Euler(-25f, 180f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space keeps emitted particles where they spawned while the rider moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.8f, 5.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.34f);
            main.startColor = new Color(0.90f, 0.97f, 1.0f, 0.80f);
            main.gravityModifier = 0.65f;
            main.maxParticles = 220;

            var emission = ps.emission;
            // Rate starts at zero; LateUpdate sets it from speed each frame.
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 32f;
            shape.radius = 0.22f;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ProceduralAssets.SnowParticleMat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            return ps;
        }

        private void LateUpdate()
        {
            if (ProceduralAssets.IsHeadless || _controller == null || _player == null) return;

            // Builds on a later frame if the hierarchy does not exist yet. The second check stops
            // the update if the build still left no root.
            if (_activeRoot == null) BuildVisualHierarchy();
            if (_activeRoot == null) return;

            // EquippedGear says whether any gear is owned, and SyncedRideMode says whether it is
            // on the feet and which kind.
            RideGearType authoritativeGear = _controller.EquippedGear;
            RideGearType authoritativeMode = _controller.SyncedRideMode;

            // Dead or gearless: hide everything and restore the body pose.
            if (_player.IsDead() || authoritativeGear == RideGearType.None)
            {
                SetAllVisualsOff();
                return;
            }

            // PORTAGE ON BACK CONTRACT
            if (authoritativeMode == RideGearType.None)
            {
                // Stowed state: hide the riding rig and poles, undo any riding body pose, then
                // show only the owned item on the back.
                if (_activeRoot.activeSelf) _activeRoot.SetActive(false);
                if (_leftPoleObj != null && _leftPoleObj.activeSelf) _leftPoleObj.SetActive(false);
                if (_rightPoleObj != null && _rightPoleObj.activeSelf) _rightPoleObj.SetActive(false);
                
                RestorePlayerBodyStanceIfNeeded();

                if (_stowedBackRoot != null)
                {
                    if (!_stowedBackRoot.activeSelf) _stowedBackRoot.SetActive(true);
                    // For example, gear Skis shows the skis and hides the board; any other value
                    // hides both.
                    _stowedSkis.SetActive(authoritativeGear == RideGearType.Skis);
                    _stowedBoard.SetActive(authoritativeGear == RideGearType.Snowboard);
                }
                return;
            }

            // STRAPPED TO FEET CONTRACT
            if (_stowedBackRoot != null && _stowedBackRoot.activeSelf)
            {
                _stowedBackRoot.SetActive(false);
            }
            // Riding state: the back gear is hidden first so the same item never shows twice.
            if (!_activeRoot.activeSelf) _activeRoot.SetActive(true);

            bool isSnowboardActive = authoritativeMode == RideGearType.Snowboard;
            // Any riding mode other than Snowboard shows the skis.
            _skisGroup.SetActive(!isSnowboardActive);
            _snowboardGroup.SetActive(isSnowboardActive);

            float leanAngle = _controller.SyncedLeanAngle;
            float spinYaw = _controller.SyncedSpinYaw;
            RideSyncFlags flags = _controller.SyncedFlags;
            float speed = _controller.SyncedSpeed;

            // Each bit of the synced flags is decoded separately, so several states such as
            // braking and wiped out can apply at once.
            bool isAirborne = (flags & RideSyncFlags.Airborne) != 0;
            bool isGrabbing = (flags & RideSyncFlags.Grabbing) != 0;
            bool isBraking = (flags & RideSyncFlags.Braking) != 0;
            bool isTucking = (flags & RideSyncFlags.Tucking) != 0;
            bool isWipedOut = (flags & RideSyncFlags.WipedOut) != 0;
            bool isPoling = (flags & RideSyncFlags.Poling) != 0;

            // Ground Slope Orientation
            Quaternion targetSlopeAlign = Quaternion.identity;
            // The ray runs from 0.7 above the player to 0.7 below, ignoring triggers. While
            // airborne it is skipped and the target stays identity, so the rig eases back to
            // level.
            if (!isAirborne && UnityEngine.Physics.Raycast(transform.position + Vector3.up * 0.7f, Vector3.down, out RaycastHit groundHit, 1.4f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
            {
                Vector3 localGroundNormal = transform.InverseTransformDirection(groundHit.normal);
                // The ground normal is converted to local space, and local forward is projected
                // onto the ground plane. The length check skips near-degenerate projections,
                // leaving identity, before building a rotation whose up axis is the normal.
                Vector3 projectedForward = Vector3.ProjectOnPlane(Vector3.forward, localGroundNormal).normalized;
                if (projectedForward.sqrMagnitude > 0.01f)
                {
                    targetSlopeAlign = Quaternion.LookRotation(projectedForward, localGroundNormal);
                }
            }
            // Blends 14 times the frame time toward the target: at 60 fps, about 23% of the
            // remaining angle per frame. Slerp clamps t at 1 on long frames.
            _smoothedSlopeAlign = Quaternion.Slerp(_smoothedSlopeAlign, targetSlopeAlign, Time.deltaTime * 14f);

            // Physical Carving and Drift Poses
            float rootYaw = spinYaw + (isBraking ? (isSnowboardActive ? 58f : 26f) : 0f); // Stem on braking
            // Braking turns the stance by adding 58° to the spin yaw on a board or 26° on skis;
            // for example, spin 10° while braking on a board gives 68°. Grabbing pitches the rig
            // -16°.
            float rootPitchBias = isGrabbing ? -16f : 0f;
            float wipeoutRoll = isWipedOut ? 72f : 0f;

            // The slope rotation is applied first, then local pitch, yaw and roll. Roll is the
            // lean plus 72° during a wipeout.
            _activeRoot.transform.localRotation = _smoothedSlopeAlign * Quaternion.Euler(rootPitchBias, rootYaw, leanAngle + wipeoutRoll);

            // Spread mounting ribbons dynamically on speed/turns
            if (_leftTrail != null && _rightTrail != null)
            {
                float separation = isSnowboardActive ? 0.11f : 0.19f;
                _leftTrail.transform.localPosition = new Vector3(-separation, 0.04f, -0.76f);
                _rightTrail.transform.localPosition = new Vector3(separation, 0.04f, -0.76f);

                // Trails draw when grounded above speed 2.2, or during any grab, even in the air.
                bool emitTrail = (!isAirborne && speed > 2.2f) || isGrabbing;
                _leftTrail.emitting = emitTrail;
                _rightTrail.emitting = emitTrail;
            }

            // Visual Body Driven Transform
            if (_player.m_visual != null)
            {
                _wasRidingVisualApplied = true;
                // The body follows the rig yaw and turns a further 72° sideways on a board.
                float bodyYaw = rootYaw + (isSnowboardActive ? 72f : 0f);
                
                // The first matching case wins: tuck 18°, then grab 24°, then board 8°, otherwise
                // 6°.
                float bodyPitch = isTucking ? 18f : isGrabbing ? 24f : isSnowboardActive ? 8f : 6f;
                // The body takes 78% of the lean; a 20° lean gives 15.6° of roll, plus 68° when
                // wiped out.
                float bodyRoll = leanAngle * 0.78f + (isWipedOut ? 68f : 0f);

                // Drops the body 0.14 when tucking or grabbing and 0.04 otherwise.
                _player.m_visual.transform.localPosition = new Vector3(0f, (isTucking || isGrabbing) ? -0.14f : -0.04f, 0f);
                // Overwrites the player's visual transform every riding frame.
                // RestorePlayerBodyStanceIfNeeded puts it back to zero and identity on exit.
                _player.m_visual.transform.localRotation = _smoothedSlopeAlign * Quaternion.Euler(bodyPitch, bodyYaw, bodyRoll);
            }

            // Animate & Position Hands/Poles - poles only when skiing (not snowboard)
            bool showPoles = !isSnowboardActive && !isWipedOut;
            
            if (_leftPoleObj != null)
            {
                if (_leftPoleObj.activeSelf != showPoles) _leftPoleObj.SetActive(showPoles);
                if (showPoles)
                {
                    // Poling swings ±32° around -55° with the sine of time times 18, about 2.9
                    // cycles a second. Tucking fixes the pole at -90°.
                    float poleTiltAdjust = isPoling ? Mathf.Sin(Time.time * 18f) * 32f : isTucking ? -35f : 0f;
                    _leftPoleObj.transform.localRotation = Quaternion.Euler(-55f + poleTiltAdjust, 0f, 0f);
                }
            }

            if (_rightPoleObj != null)
            {
                if (_rightPoleObj.activeSelf != showPoles) _rightPoleObj.SetActive(showPoles);
                if (showPoles)
                {
                    float poleTiltAdjust = isPoling ? Mathf.Sin(Time.time * 18f) * 32f : isTucking ? -35f : 0f;
                    // Uses the same formula and phase as the left pole, so both poles swing
                    // together.
                    _rightPoleObj.transform.localRotation = Quaternion.Euler(-55f + poleTiltAdjust, 0f, 0f);
                }
            }

            // Snow Kickers / Carving Sprays
            if (_snowSpray != null)
            {
                // The emission module is a handle; writing through it changes the live system.
                ParticleSystem.EmissionModule sprayEmission = _snowSpray.emission;
                if (!isAirborne && speed > 2.5f)
                {
                    if (!_snowSpray.isPlaying) _snowSpray.Play();
                    // With speed 10, lean 20° and braking, the multiplier is 1 + 1.2 + 2.6 = 4.8
                    // and the rate is 10 × 3.8 × 4.8 = 182.4, which is clamped to 160.
                    float kickMultiplier = 1f + Mathf.Abs(leanAngle) * 0.06f + (isBraking ? 2.6f : 0f) + (isWipedOut ? 3f : 0f);
                    sprayEmission.rateOverTime = Mathf.Clamp(speed * 3.8f * kickMultiplier, 0f, 160f);
                }
                else
                {
                    // Only the rate drops to zero; the system keeps playing, so particles already
                    // out finish their lifetime.
                    sprayEmission.rateOverTime = 0f;
                }
            }

            if (_frostAuraLight != null)
            {
                // Intensity scales from 0.65 at rest to 1.55 at speed 24 or more, plus 0.5 while
                // grabbing; speed 12 gives 1.1.
                _frostAuraLight.intensity = Mathf.Lerp(0.65f, 1.55f, Mathf.Clamp01(speed / 24f)) + (isGrabbing ? 0.5f : 0f);
            }

            // Carving audio
            if (!isAirborne && speed > 3.2f && UllrSkiAndSnowboard.Assets.ProceduralAssets.SnowStepClip != null)
            {
                // The drain rate runs from 1.2 to 4.2 per second, so a 0.42 timer gives a sound
                // every 0.35 s when slow and every 0.1 s at speed 24. Below the threshold the
                // timer keeps its remaining value.
                _carveStepTimer -= Time.deltaTime * Mathf.Lerp(1.2f, 4.2f, Mathf.Clamp01(speed / 24f));
                if (_carveStepTimer <= 0f)
                {
                    _carveStepTimer = 0.42f;
                    // Volume runs from 0.08 to 0.28 with speed, plus 0.18 while braking.
                    float vol = Mathf.Lerp(0.08f, 0.28f, Mathf.Clamp01(speed / 24f)) + (isBraking ? 0.18f : 0f);
                    AudioSource.PlayClipAtPoint(UllrSkiAndSnowboard.Assets.ProceduralAssets.SnowStepClip, transform.position, vol);
                }
            }
        }

        /// <summary>
        /// Hides every gear group and restores the body pose. It tolerates parts that were never
        /// built.
        /// </summary>
        private void SetAllVisualsOff()
        {
            if (_activeRoot != null && _activeRoot.activeSelf) _activeRoot.SetActive(false);
            if (_stowedBackRoot != null && _stowedBackRoot.activeSelf) _stowedBackRoot.SetActive(false);
            if (_leftPoleObj != null && _leftPoleObj.activeSelf) _leftPoleObj.SetActive(false);
            if (_rightPoleObj != null && _rightPoleObj.activeSelf) _rightPoleObj.SetActive(false);
            RestorePlayerBodyStanceIfNeeded();
        }

        /// <summary>
        /// Runs its reset only once after a riding pose, then clears the flag, leaving the body
        /// transform alone on later frames.
        /// </summary>
        private void RestorePlayerBodyStanceIfNeeded()
        {
            if (!_wasRidingVisualApplied) return;
            _wasRidingVisualApplied = false;

            if (_player != null && _player.m_visual != null)
            {
                _player.m_visual.transform.localPosition = Vector3.zero;
                _player.m_visual.transform.localRotation = Quaternion.identity;
            }
        }
    }
}
