/*
 * Draws the player's riding gear on the client: procedural skis or a snowboard under the feet,
 * frost trails, snow spray, a glow light, hand poles, and a smaller copy of the gear on the back.
 * Start builds the whole hierarchy once, with everything hidden. Each LateUpdate then reads the
 * synced state from PlayerSkiController and picks one of three states: all off (dead or nothing
 * equipped), stowed (equipped but ride mode None), or riding. While riding, it tilts both the rig
 * and the player's m_visual to a smoothed slope alignment plus lean, spin and flag offsets, and
 * scales the effects by speed. Any body pose it writes is undone once riding stops, and nothing is
 * built when running headless.
 */
using UllrSkiAndSnowboard.Assets;
using UllrSkiAndSnowboard.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace UllrSkiAndSnowboard.Visuals
{
    public class SkiVisualRig : MonoBehaviour
    {
        private Player _player;
        private VisEquipment _visEquip;
        private PlayerSkiController _controller;

        /// <summary>
        /// Parent of everything shown while riding. It is non-null once the hierarchy has been
        /// built, and it starts inactive.
        /// </summary>
        private GameObject _activeRoot;
        private GameObject _skisGroup;
        private GameObject _snowboardGroup;
        
        private TrailRenderer _leftTrail;
        private TrailRenderer _rightTrail;
        private ParticleSystem _snowSpray;
        private Light _frostAuraLight;

        /// <summary>
        /// Poles and back gear hang off the player root rather than _activeRoot, so they are placed
        /// in world space each frame and do not follow the rig's slope or spin rotation.
        /// </summary>
        private GameObject _leftPoleObj;
        private GameObject _rightPoleObj;
        private GameObject _stowedBackRoot;
        private GameObject _stowedSkis;
        private GameObject _stowedBoard;

        /// <summary>
        /// Multiplication applies the right-hand factor first: the -90° turn about X swings the
        /// gear's length axis from forward to vertical, then the 8° pitch and 22° roll slant it
        /// across the back.
        /// </summary>
        private static readonly Quaternion StowedBackLocalRot = Quaternion.Euler(8f, 0f, 22f) * Quaternion.Euler(-90f, 0f, 0f);
        /// <summary>
        /// Carried across frames so terrain bumps ease in rather than snapping; it starts at
        /// identity.
        /// </summary>
        private Quaternion _smoothedSlopeAlign = Quaternion.identity;
        /// <summary>
        /// Counts down toward the next carve sound and keeps its leftover value while the sound
        /// conditions are not met.
        /// </summary>
        private float _carveStepTimer;
        /// <summary>
        /// Set whenever a ride pose is written onto m_visual, so the restore step only resets the
        /// body after this component has changed it.
        /// </summary>
        private bool _wasRidingVisualApplied;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _visEquip = GetComponent<VisEquipment>();
            _controller = GetComponent<PlayerSkiController>();
        }

        private void Start()
        {
            // No visuals are built on a headless instance; LateUpdate also exits early there.
            if (ProceduralAssets.IsHeadless) return;
            BuildVisualHierarchy();
        }

        private void OnDestroy()
        {
            // Poles and back gear are siblings of _activeRoot under the player, so destroying the
            // root alone would leave them behind.
            if (_activeRoot != null) Destroy(_activeRoot);
            if (_leftPoleObj != null) Destroy(_leftPoleObj);
            if (_rightPoleObj != null) Destroy(_rightPoleObj);
            if (_stowedBackRoot != null) Destroy(_stowedBackRoot);
        }

        private void BuildVisualHierarchy()
        {
            // The guard makes building happen only once, since LateUpdate may call this again.
            if (_activeRoot != null) return;

            _activeRoot = new GameObject("UllrActiveRideRig");
            _activeRoot.transform.SetParent(transform, false);
            _activeRoot.transform.localPosition = new Vector3(0f, 0.03f, 0f);
            _activeRoot.transform.localScale = Vector3.one;

            _skisGroup = new GameObject("TwinSkisGroup");
            _skisGroup.transform.SetParent(_activeRoot.transform, false);
            // Two skis mirrored 0.19 either side of centre and 0.04 forward; _skisGroup and
            // _snowboardGroup are toggled against each other while riding.
            CreateSingleSkiVisual(_skisGroup.transform, new Vector3(-0.19f, 0f, 0.04f));
            CreateSingleSkiVisual(_skisGroup.transform, new Vector3(0.19f, 0f, 0.04f));

            _snowboardGroup = new GameObject("SnowboardGroup");
            _snowboardGroup.transform.SetParent(_activeRoot.transform, false);
            CreateSnowboardVisual(_snowboardGroup.transform, new Vector3(0f, 0f, 0.02f));

            // These starting positions are overwritten every riding frame, which sets the x offset
            // to 0.19 for skis or 0.11 for the board, at z -0.76.
            _leftTrail = CreateFrostTrail(_activeRoot.transform, new Vector3(-0.18f, 0.04f, -0.78f));
            _rightTrail = CreateFrostTrail(_activeRoot.transform, new Vector3(0.18f, 0.04f, -0.78f));
            _snowSpray = CreateSnowSpraySystem(_activeRoot.transform);

            var auraObj = new GameObject("UllrFrostGlow");
            auraObj.transform.SetParent(_activeRoot.transform, false);
            auraObj.transform.localPosition = new Vector3(0f, 0.35f, 0.1f);
            _frostAuraLight = auraObj.AddComponent<Light>();
            _frostAuraLight.type = LightType.Point;
            _frostAuraLight.color = new Color(0.3f, 0.9f, 1.0f);
            _frostAuraLight.range = 4.4f;
            _frostAuraLight.intensity = 0.85f;
            _frostAuraLight.shadows = LightShadows.None;

            _leftPoleObj = CreatePoleInstance("UllrLeftSkiPole", transform);
            _rightPoleObj = CreatePoleInstance("UllrRightSkiPole", transform);

            BuildStowedBackRig();
            // Built hidden; LateUpdate turns on only what the current state needs.
            _activeRoot.SetActive(false);
        }

        private void BuildStowedBackRig()
        {
            _stowedBackRoot = new GameObject("UllrStowedBackGear");
            _stowedBackRoot.transform.SetParent(transform, false);
            // UpdateStowedBackGear reapplies this 0.68 scale every frame it runs.
            _stowedBackRoot.transform.localScale = Vector3.one * 0.68f;

            _stowedSkis = new GameObject("StowedSkis");
            _stowedSkis.transform.SetParent(_stowedBackRoot.transform, false);
            CreateSingleSkiVisual(_stowedSkis.transform, new Vector3(-0.07f, 0f, 0f));
            CreateSingleSkiVisual(_stowedSkis.transform, new Vector3(0.07f, 0.025f, 0f));

            _stowedBoard = new GameObject("StowedBoard");
            _stowedBoard.transform.SetParent(_stowedBackRoot.transform, false);
            CreateSnowboardVisual(_stowedBoard.transform, Vector3.zero);

            _stowedBackRoot.SetActive(false);
        }

        private static void CreateSingleSkiVisual(Transform parent, Vector3 localPos)
        {
            var skiObj = new GameObject("MythicSki");
            skiObj.transform.SetParent(parent, false);
            skiObj.transform.localPosition = localPos;

            AddMeshChild(skiObj.transform, "Deck", ProceduralAssets.SkiMesh, ProceduralAssets.DarkWoodMat);
            AddMeshChild(skiObj.transform, "RuneInlay", ProceduralAssets.SkiRuneMesh, ProceduralAssets.FrostRuneMat);

            var binding = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // CreatePrimitive adds a collider, so it is destroyed to keep the decorative cube out
            // of physics.
            Destroy(binding.GetComponent<Collider>());
            binding.name = "Binding";
            binding.transform.SetParent(skiObj.transform, false);
            binding.transform.localPosition = new Vector3(0f, 0.032f, -0.04f);
            binding.transform.localScale = new Vector3(0.088f, 0.028f, 0.26f);
            binding.GetComponent<MeshRenderer>().sharedMaterial = ProceduralAssets.SilverEdgeMat;
        }

        private static void CreateSnowboardVisual(Transform parent, Vector3 localPos)
        {
            var boardObj = new GameObject("ModerDrakkarBoard");
            boardObj.transform.SetParent(parent, false);
            boardObj.transform.localPosition = localPos;

            AddMeshChild(boardObj.transform, "Deck", ProceduralAssets.SnowboardMesh, ProceduralAssets.SilverEdgeMat);
            AddMeshChild(boardObj.transform, "RuneSpine", ProceduralAssets.SnowboardRuneMesh, ProceduralAssets.FrostRuneMat);

            // Two bindings at ±0.26 along the board, yawed -12° and 15° in index order.
            float[] zPos = { -0.26f, 0.26f };
            float[] yaw = { -12f, 15f };
            for (int i = 0; i < 2; i++)
            {
                var binding = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(binding.GetComponent<Collider>());
                binding.name = "BoardBinding";
                binding.transform.SetParent(boardObj.transform, false);
                binding.transform.localPosition = new Vector3(0f, 0.034f, zPos[i]);
                binding.transform.localRotation = Quaternion.Euler(0f, yaw[i], 0f);
                binding.transform.localScale = new Vector3(0.24f, 0.032f, 0.13f);
                binding.GetComponent<MeshRenderer>().sharedMaterial = ProceduralAssets.LeatherMat;
            }
        }

        /// <summary>
        /// The pole is returned inactive; UpdateHandPole shows it and positions it each frame.
        /// </summary>
        private static GameObject CreatePoleInstance(string name, Transform rootParent)
        {
            var poleObj = new GameObject(name);
            poleObj.transform.SetParent(rootParent, false);
            poleObj.transform.localScale = Vector3.one;

            AddMeshChild(poleObj.transform, "PoleShaft", ProceduralAssets.PoleMesh, ProceduralAssets.SilverEdgeMat);

            var pommel = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(pommel.GetComponent<Collider>());
            pommel.name = "RunePommel";
            pommel.transform.SetParent(poleObj.transform, false);
            pommel.transform.localPosition = new Vector3(0f, 0.13f, 0f);
            pommel.transform.localScale = Vector3.one * 0.045f;
            pommel.GetComponent<MeshRenderer>().sharedMaterial = ProceduralAssets.FrostRuneMat;

            poleObj.SetActive(false);
            return poleObj;
        }

        private static GameObject AddMeshChild(Transform parent, string name, Mesh mesh, Material mat)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            // Shared mesh and material are assigned, so every instance reuses the ProceduralAssets
            // objects instead of making per-renderer copies.
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = child.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            return child;
        }

        private static TrailRenderer CreateFrostTrail(Transform parent, Vector3 localPos)
        {
            var go = new GameObject("FrostRibbonTrail");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var trail = go.AddComponent<TrailRenderer>();
            // The ribbon tapers from 0.11 to 0.01 in width and fades to zero alpha over 0.65 s. It
            // starts with emitting off, and LateUpdate switches that on and off.
            trail.time = 0.65f;
            trail.minVertexDistance = 0.15f;
            trail.startWidth = 0.11f;
            trail.endWidth = 0.01f;
            trail.sharedMaterial = ProceduralAssets.TrailRibbonMat;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.startColor = new Color(0.45f, 0.94f, 1f, 0.72f);
            trail.endColor = new Color(0.75f, 0.98f, 1f, 0f);
            trail.emitting = false;
            return trail;
        }

        private static ParticleSystem CreateSnowSpraySystem(Transform parent)
        {
            var go = new GameObject("SnowCarveSpray");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.08f, -0.55f);
            // Yaw 180 points the cone backward and the -25 pitch tilts it upward, so snow kicks up
            // behind the rider.
            go.transform.localRotation = Quaternion.Euler(-25f, 180f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space leaves emitted particles where they spawned instead of dragging them
            // along with the player.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.8f, 5.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.34f);
            main.startColor = new Color(0.9f, 0.97f, 1f, 0.8f);
            main.gravityModifier = 0.65f;
            main.maxParticles = 220;
            var emission = ps.emission;
            // Starts at zero, so playing the system emits nothing until LateUpdate sets a
            // speed-based rate.
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 32f;
            shape.radius = 0.22f;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = ProceduralAssets.SnowParticleMat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return ps;
        }

        private void LateUpdate()
        {
            if (ProceduralAssets.IsHeadless || _controller == null || _player == null) return;
            // The hierarchy is rebuilt if it is missing; the second check stops the rest from
            // running if no root exists even after that.
            if (_activeRoot == null) BuildVisualHierarchy();
            if (_activeRoot == null) return;

            // Equipped gear and the synced ride mode are separate: gear can be equipped while the
            // player is not riding, which shows the back-stowed state.
            RideGearType equipped = _controller.EquippedGear;
            RideGearType rideMode = _controller.SyncedRideMode;

            // All-off state: the rig, poles and back gear are hidden, and the body pose is
            // restored.
            if (_player.IsDead() || equipped == RideGearType.None)
            {
                SetAllVisualsOff();
                return;
            }

            // Stowed state: the riding visuals are hidden and the body is reset before the back
            // gear is placed.
            if (rideMode == RideGearType.None)
            {
                if (_activeRoot.activeSelf) _activeRoot.SetActive(false);
                if (_leftPoleObj != null && _leftPoleObj.activeSelf) _leftPoleObj.SetActive(false);
                if (_rightPoleObj != null && _rightPoleObj.activeSelf) _rightPoleObj.SetActive(false);
                RestorePlayerBodyStanceIfNeeded();
                UpdateStowedBackGear(equipped);
                return;
            }
            else
            {
                if (_stowedBackRoot != null && _stowedBackRoot.activeSelf) _stowedBackRoot.SetActive(false);
                if (!_activeRoot.activeSelf) _activeRoot.SetActive(true);
            }

            // Any ride mode other than Snowboard shows the skis.
            bool isBoard = (rideMode == RideGearType.Snowboard);
            _skisGroup.SetActive(!isBoard);
            _snowboardGroup.SetActive(isBoard);

            float syncedLean = _controller.SyncedLeanAngle;
            float syncedSpin = _controller.SyncedSpinYaw;
            RideSyncFlags flags = _controller.SyncedFlags;
            float speed = _controller.SyncedSpeed;

            bool airborne = (flags & RideSyncFlags.Airborne) != 0;
            bool grabbing = (flags & RideSyncFlags.Grabbing) != 0;
            bool braking = (flags & RideSyncFlags.Braking) != 0;
            bool tucking = (flags & RideSyncFlags.Tucking) != 0;
            bool wipedOut = (flags & RideSyncFlags.WipedOut) != 0;
            bool poling = (flags & RideSyncFlags.Poling) != 0;

            Quaternion slopeAlign = Quaternion.identity;
            // The ray starts 0.7 above the origin and reaches 1.4 down, so it finds ground within
            // 0.7 above or below the feet. It is skipped in the air, so the alignment eases back
            // to identity during jumps.
            if (!airborne && UnityEngine.Physics.Raycast(transform.position + Vector3.up * 0.7f, Vector3.down,
                out RaycastHit hit, 1.4f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece"),
                QueryTriggerInteraction.Ignore))
            {
                // The normal is converted to local space because the result is used as a
                // localRotation.
                var localNormal = transform.InverseTransformDirection(hit.normal);
                var alignedForward = Vector3.ProjectOnPlane(Vector3.forward, localNormal);
                // On near-vertical surfaces the projected forward shrinks toward zero and
                // LookRotation would be ill-defined, so identity is kept instead.
                if (alignedForward.sqrMagnitude > 0.01f)
                {
                    slopeAlign = Quaternion.LookRotation(alignedForward.normalized, localNormal);
                }
            }
            // The blend fraction is deltaTime × 14, about 0.23 per frame at 60 fps, so smoothing
            // speed depends on frame rate.
            _smoothedSlopeAlign = Quaternion.Slerp(_smoothedSlopeAlign, slopeAlign, Time.deltaTime * 14f);

            // Braking turns the gear sideways: +58° for a board and +26° for skis. For example,
            // spin 90 while braking on a board gives 148.
            float yawOffset = syncedSpin + (braking ? (isBoard ? 58f : 26f) : 0f);
            float pitchOffset = grabbing ? -16f : 0f;
            float rollBank = syncedLean + (wipedOut ? 72f : 0f);
            // The pitch, yaw and roll offsets are applied inside the slope frame, so they stay
            // relative to the ground.
            _activeRoot.transform.localRotation = _smoothedSlopeAlign *
                Quaternion.Euler(pitchOffset, yawOffset, rollBank);

            if (_leftTrail != null && _rightTrail != null)
            {
                float edgeOffset = isBoard ? 0.11f : 0.19f;
                _leftTrail.transform.localPosition = new Vector3(-edgeOffset, 0.04f, -0.76f);
                _rightTrail.transform.localPosition = new Vector3(edgeOffset, 0.04f, -0.76f);
                // Trails draw on the ground above 2.2 speed, and during any grab, even in the air.
                bool emitTrail = (!airborne && speed > 2.2f) || grabbing;
                _leftTrail.emitting = emitTrail;
                _rightTrail.emitting = emitTrail;
            }

            // This falls back to the root rotation when there is no m_visual, so poles still get a
            // frame to follow.
            Quaternion visualRot = transform.rotation;
            if (_player.m_visual != null)
            {
                _wasRidingVisualApplied = true;
                // The extra 72° turns the body sideways for a snowboard stance.
                float bodyYaw = yawOffset + (isBoard ? 72f : 0f);
                // Forward lean is chosen by priority: tucking 18°, then grabbing 24°, then board
                // 8°, otherwise skis 6°.
                float bodyLean = tucking ? 18f : grabbing ? 24f : isBoard ? 8f : 6f;
                // The body rolls to 78% of the gear lean, so a lean of 20 gives 15.6, plus 68°
                // when wiped out.
                float bodyRoll = syncedLean * 0.78f + (wipedOut ? 68f : 0f);
                float bodyDip = (tucking || grabbing) ? -0.14f : -0.04f;

                _player.m_visual.transform.localPosition = new Vector3(0f, bodyDip, 0f);
                _player.m_visual.transform.localRotation = _smoothedSlopeAlign *
                    Quaternion.Euler(bodyLean, bodyYaw, bodyRoll);
                visualRot = _player.m_visual.transform.rotation;
            }

            // Poles appear only with skis and not during a wipeout.
            bool showPoles = !isBoard && !wipedOut;
            UpdateHandPole(_leftPoleObj, showPoles, true, visualRot, poling, tucking);
            UpdateHandPole(_rightPoleObj, showPoles, false, visualRot, poling, tucking);

            if (_snowSpray != null)
            {
                var emission = _snowSpray.emission;
                if (!airborne && speed > 2.5f)
                {
                    if (!_snowSpray.isPlaying) _snowSpray.Play();
                    // For example, lean 10 while braking gives 1 + 0.6 + 2.6 = 4.2, and at speed 8
                    // the rate is 8 × 3.8 × 4.2 ≈ 128, which is under the 160 cap.
                    float sprayMult = 1f + Mathf.Abs(syncedLean) * 0.06f + (braking ? 2.6f : 0f) + (wipedOut ? 3f : 0f);
                    emission.rateOverTime = Mathf.Clamp(speed * 3.8f * sprayMult, 0f, 160f);
                }
                else emission.rateOverTime = 0f;
            }

            if (_frostAuraLight != null)
            {
                // Intensity rises from 0.65 at rest to 1.55 at speed 24 or more, with 0.5 more
                // while grabbing.
                _frostAuraLight.intensity = Mathf.Lerp(0.65f, 1.55f,
                    Mathf.Clamp01(speed / 24f)) + (grabbing ? 0.5f : 0f);
            }

            if (!airborne && speed > 3.2f && ProceduralAssets.SnowStepClip != null)
            {
                // The timer drains at 1.2 to 4.2 per second, scaled by speed up to 24. At speed 12
                // it drains at 2.7 per second, so the 0.42 reset gives a sound about every 0.16 s.
                _carveStepTimer -= Time.deltaTime * Mathf.Lerp(1.2f, 4.2f, Mathf.Clamp01(speed / 24f));
                if (_carveStepTimer <= 0f)
                {
                    _carveStepTimer = 0.42f;
                    // Volume scales from 0.08 to 0.28 with speed, plus 0.18 while braking.
                    float vol = Mathf.Lerp(0.08f, 0.28f, Mathf.Clamp01(speed / 24f)) + (braking ? 0.18f : 0f);
                    AudioSource.PlayClipAtPoint(ProceduralAssets.SnowStepClip, transform.position, vol);
                }
            }
        }

        private void UpdateStowedBackGear(RideGearType equipped)
        {
            if (_stowedBackRoot == null) return;
            // A null config entry counts as enabled; back gear is also hidden while swimming or
            // attached.
            bool visible = (UllrPlugin.ShowStowedGearOnBack == null || UllrPlugin.ShowStowedGearOnBack.Value) && !_player.IsSwimming() && !_player.IsAttached();
            if (!visible)
            {
                if (_stowedBackRoot.activeSelf) _stowedBackRoot.SetActive(false);
                return;
            }
            if (!_stowedBackRoot.activeSelf) _stowedBackRoot.SetActive(true);
            _stowedSkis.SetActive(equipped == RideGearType.Skis);
            _stowedBoard.SetActive(equipped == RideGearType.Snowboard);
            Quaternion bodyRot = _player.m_visual != null ? _player.m_visual.transform.rotation : transform.rotation;
            bool crouching = _player.IsCrouching();
            // The fallback shoulder point is 1.18 up (0.9 when crouching) and 0.22 behind the
            // origin, in the body's rotation.
            Vector3 shoulderBase = transform.position + bodyRot * new Vector3(0f, crouching ? 0.9f : 1.18f, -0.22f);
            Vector3 targetPos = shoulderBase;
            if (_visEquip != null && _visEquip.m_backShield != null)
            {
                // This takes a point 6 cm behind the back-shield attach point, but only when it
                // lies within about 0.67 m (√0.45) of the shoulder point.
                Vector3 shieldOffset = _visEquip.m_backShield.position - (bodyRot * Vector3.forward * 0.06f);
                if ((shieldOffset - shoulderBase).sqrMagnitude < 0.45f) targetPos = shieldOffset;
            }
            // Crouching tips the gear an extra 20° to follow the bent posture.
            Quaternion postureTilt = crouching ? Quaternion.Euler(20f, 0f, 0f) : Quaternion.identity;
            _stowedBackRoot.transform.position = targetPos;
            _stowedBackRoot.transform.rotation = bodyRot * postureTilt * StowedBackLocalRot;
            _stowedBackRoot.transform.localScale = Vector3.one * 0.68f;
        }

        private void UpdateHandPole(GameObject poleObj, bool show, bool isLeft, Quaternion visualRot, bool poling, bool tucking)
        {
            if (poleObj == null) return;
            if (poleObj.activeSelf != show) poleObj.SetActive(show);
            if (!show) return;
            float side = isLeft ? -1f : 1f;
            // The fallback hand point is 0.34 to the side, 0.94 up (0.78 when tucking) and 0.16
            // forward, in the body's rotation.
            Vector3 handAnchor = transform.position + visualRot * new Vector3(side * 0.34f, tucking ? 0.78f : 0.94f, 0.16f);
            Vector3 targetPos = handAnchor;
            Transform attachPoint = _visEquip != null ? (isLeft ? _visEquip.m_leftHand : _visEquip.m_rightHand) : null;
            // The real hand transform is preferred when it lies within about 1.22 m (√1.5) of the
            // fallback.
            if (attachPoint != null && (attachPoint.position - handAnchor).sqrMagnitude < 1.5f) targetPos = attachPoint.position;
            float phase = isLeft ? 0f : Mathf.PI;
            // While poling, each pole swings ±28° on a sine at 16 rad/s, with the right half a
            // cycle behind the left so they alternate. Tucking holds both at 22°.
            float pokeAmount = poling ? Mathf.Sin(Time.time * 16f + phase) * 28f : (tucking ? 22f : 0f);
            poleObj.transform.position = targetPos;
            // The 52° base pitch angles the pole down from the hand, and the yaw and roll are
            // mirrored per side.
            poleObj.transform.rotation = visualRot * Quaternion.Euler(52f + pokeAmount, side * 8f, side * -6f);
            poleObj.transform.localScale = Vector3.one;
        }

        private void SetAllVisualsOff()
        {
            if (_activeRoot != null && _activeRoot.activeSelf) _activeRoot.SetActive(false);
            if (_stowedBackRoot != null && _stowedBackRoot.activeSelf) _stowedBackRoot.SetActive(false);
            if (_leftPoleObj != null && _leftPoleObj.activeSelf) _leftPoleObj.SetActive(false);
            if (_rightPoleObj != null && _rightPoleObj.activeSelf) _rightPoleObj.SetActive(false);
            RestorePlayerBodyStanceIfNeeded();
        }

        private void RestorePlayerBodyStanceIfNeeded()
        {
            // The flag is cleared before resetting, so the body transform is zeroed only once per
            // ride.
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
