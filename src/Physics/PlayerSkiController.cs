/*
 * Runs a player's ski or snowboard riding. On the owning local client, Update reads input every
 * frame: it detects the equipped utility item, toggles riding, charges hops and latches onto rope
 * tows. FixedUpdateRidePhysics replaces normal movement with slope gravity, carving friction, ramp
 * pops, air spins and wipeouts, and each of its branches ends in ApplyPlayerVisualAndAnim, which
 * copies lean, spin, flags and speed into the Synced properties. The owner writes those properties
 * to the network object at most every 0.05 s, and every other client reads and smooths them, so
 * the same Synced properties drive visuals everywhere. An immediate-mode HUD shows speed and
 * status to the local rider.
 */
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UllrSkiAndSnowboard.Assets;
using UllrSkiAndSnowboard.Structures;

namespace UllrSkiAndSnowboard.Physics
{
    /// <summary>
    /// Sits on the player object. Awake caches its Player and ZNetView, and the private fields hold
    /// owner-side ride state that remote copies never advance.
    /// </summary>
    public class PlayerSkiController : MonoBehaviour
    {
        /// <summary>
        /// The local owner compares these names with the utility item's drop prefab name. Remote
        /// copies compare their stable hashes with the networked utility item hash.
        /// </summary>
        public const string SkisPrefabName = "UllrSkis";
        public const string SnowboardPrefabName = "ModerSnowboard";

        private Player? _player;
        private ZNetView? _nview;

        /// <summary>
        /// Recomputed every owner frame from the utility slot and every remote frame from the
        /// networked item hash. When it becomes None on the owner, riding is switched off.
        /// </summary>
        private RideGearType _equippedGear = RideGearType.None;
        private bool _ridingActive = false;
        /// <summary>
        /// Travel direction in degrees around world up, kept in [0,360) by Mathf.Repeat. Every
        /// physics step sets the body rotation from it.
        /// </summary>
        private float _headingYaw = 0f;
        /// <summary>
        /// Horizontal velocity stored at the end of the previous physics step. Crash detection
        /// compares the current speed with it.
        /// </summary>
        private Vector3 _prevPlanarVel = Vector3.zero;
        private float _leanAngle = 0f;
        /// <summary>
        /// Visual spin wrapped into [0,360). _accumulatedSpin keeps the signed running total, so a
        /// 720 degree spin still reads as 720.
        /// </summary>
        private float _trickSpinYaw = 0f;
        private float _accumulatedSpin = 0f;
        private float _airTime = 0f;
        private bool _wasAirborne = false;
        /// <summary>
        /// Seconds the jump button has been held on the ground, capped at 0.45.
        /// </summary>
        private float _hopCharge = 0f;
        private bool _chargingHop = false;
        private float _poleCooldown = 0f;
        private float _poleAnimTimer = 0f;
        /// <summary>
        /// Positive while a wipeout recovery runs. During it the physics only slides and spins the
        /// rider, and hop input is ignored.
        /// </summary>
        private float _wipeoutTimer = 0f;
        private float _rampBoostCooldown = 0f;
        private float _autoEngageTimer = 0f;
        /// <summary>
        /// Seconds left to ride on non-snow ground before a slow rider is unclipped. It refills to
        /// 2.5 on snow, on ramps, or when AllowNonSnowRiding is on.
        /// </summary>
        private float _nonSnowGraceTimer = 0f;
        private bool _peakMarkedThisSession = false;
        /// <summary>
        /// Tow span being ridden. While it is non-null, rope tow motion replaces all slope physics.
        /// </summary>
        private RunicRopeTow? _activeTowStart = null;
        /// <summary>
        /// Fraction of the way from the span's pylon to its UphillTarget, from 0 up to about 0.98.
        /// </summary>
        private float _towProgress = 0f;
        /// <summary>
        /// Blocks relatching with Use for 0.8 s after leaving a tow.
        /// </summary>
        private float _towDetachCooldown = 0f;
        private float _zdoSyncTimer = 0f;

        // HUD styles
        private GUIStyle? _hudBoxStyle;
        private GUIStyle? _hudTitleStyle;
        private GUIStyle? _hudSubStyle;
        /// <summary>
        /// Ground normal eased toward the sampled normal on the ground, or toward up in the air.
        /// Hops launch partly along it.
        /// </summary>
        private Vector3 _smoothedNormal = Vector3.up;

        public RideGearType EquippedGear => _equippedGear;
        /// <summary>
        /// The owner's physics step sets these; other clients read them from the network object and
        /// smooth them. The HUD reads them on the local player.
        /// </summary>
        public RideGearType SyncedRideMode { get; private set; } = RideGearType.None;
        public float SyncedLeanAngle { get; private set; } = 0f;
        public float SyncedSpinYaw { get; private set; } = 0f;
        public RideSyncFlags SyncedFlags { get; private set; } = RideSyncFlags.None;
        public float SyncedSpeed { get; private set; } = 0f;

        /// <summary>
        /// Hold time scaled to 0..1; for example, holding for 0.225 s gives 0.5.
        /// </summary>
        public float HopChargeRatio => Mathf.Clamp01(_hopCharge / 0.45f);
        public float CurrentAirSpinDegrees => Mathf.Abs(_accumulatedSpin);
        public bool IsOwnerActiveRider => _ridingActive && _equippedGear != RideGearType.None && IsOwner();

        // ZDO Hashes
        private static readonly int ZdoRideMode = "ullr_mode".GetStableHashCode();
        /// <summary>
        /// Network keys are hashed once. Owner writes and remote reads must use the same strings.
        /// </summary>
        private static readonly int ZdoLean = "ullr_lean".GetStableHashCode();
        private static readonly int ZdoSpin = "ullr_spin".GetStableHashCode();
        private static readonly int ZdoFlags = "ullr_flags".GetStableHashCode();
        private static readonly int ZdoSpeed = "ullr_speed".GetStableHashCode();

        // Anim Hashes
        private static readonly int AnimForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
        /// <summary>
        /// Animator parameter ids that are written every physics step to hold a standing pose.
        /// </summary>
        private static readonly int AnimSidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
        private static readonly int AnimTurnSpeed = ZSyncAnimation.GetHash("turn_speed");
        private static readonly int AnimOnGround = ZSyncAnimation.GetHash("onGround");
        private static readonly int AnimInWater = ZSyncAnimation.GetHash("inWater");
        private static readonly int AnimEncumbered = ZSyncAnimation.GetHash("encumbered");
        private static readonly int AnimFalling = ZSyncAnimation.GetHash("falling");

        /// <summary>
        /// If either component is missing, Update returns immediately and nothing runs.
        /// </summary>
        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        private bool IsOwner()
        {
            return _nview != null && _nview.IsValid() && _nview.IsOwner();
        }

        /// <summary>
        /// Only the owner that is also the local player processes input and writes to the network.
        /// Every other copy just mirrors the networked values.
        /// </summary>
        private void Update()
        {
            if (_player == null || _nview == null || !_nview.IsValid()) return;

            if (IsOwner() && _player == Player.m_localPlayer)
            {
                UpdateLocalOwnerInput(Time.deltaTime);
                SyncOwnerToZdo(Time.deltaTime, false);
            }
            else
            {
                ReadRemoteFromZdo(Time.deltaTime);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: gear detection, cooldown ticks, auto-cancel, toggle key,
        /// auto-engage, tow latch, hop charge, then race tracking. Each later step relies on the
        /// earlier ones having left riding active.
        /// </summary>
        private void UpdateLocalOwnerInput(float dt)
        {
            RideGearType previousGear = _equippedGear;
            _equippedGear = DetectEquippedGearFromPlayer();
            // Gear changes are handled once, on the frame when the detected item differs from the
            // previous frame.
            if (_equippedGear != previousGear)
            {
                if (_equippedGear == RideGearType.None)
                {
                    SetRidingActive(false, true);
                }
                else
                {
                    OnGearNewlyEquipped(_equippedGear);
                }
            }

            // Cooldowns tick here, before the no-gear return, so they also count down while not
            // riding.
            if (_towDetachCooldown > 0f) _towDetachCooldown -= dt;
            if (_poleCooldown > 0f) _poleCooldown -= dt;
            if (_poleAnimTimer > 0f) _poleAnimTimer -= dt;
            if (_rampBoostCooldown > 0f) _rampBoostCooldown -= dt;

            if (_equippedGear == RideGearType.None)
            {
                return;
            }

            // Auto-Unclip / cancel when swimming, dead, or piloting offshore ships
            if (_player.IsDead() || _player.IsSwimming() || _player.InPlaceMode() || _player.IsAttached() || _player.IsTeleporting())
            {
                // Unclips silently on death, swimming, place mode, attachment or teleport. The
                // early return also stops any toggle or auto-engage from starting in these states.
                if (_ridingActive) SetRidingActive(false, true);
                return;
            }

            // When TakeInput is false, every button read below is skipped.
            bool gameplayInputReady = _player.TakeInput();

            // Toggle button: clip in / click out
            if (gameplayInputReady)
            {
                // Either the bound button or the configured key toggles riding. Clicking out has
                // no checks; clicking in must pass CanStartRidingHere.
                if (ZInput.GetButtonDown(UllrPlugin.ToggleRideButtonName) || Input.GetKeyDown(UllrPlugin.ToggleRideKey.Value))
                {
                    if (_ridingActive)
                    {
                        SetRidingActive(false, false);
                    }
                    else
                    {
                        if (CanStartRidingHere(out string denialReason))
                        {
                            SetRidingActive(true, false);
                        }
                        else
                        {
                            _player.Message(MessageHud.MessageType.Center, denialReason);
                        }
                    }
                }
            }

            // Slope-aware Auto-Engage on downhill snow
            if (!_ridingActive && UllrPlugin.AutoEngageOnSlope.Value && IsOnSnowOrRamp(out float slopeDeg) && slopeDeg >= 8.5f && _player.IsRunning())
            {
                // Running on snow or a ramp at 8.5 degrees or steeper for 0.25 s in a row engages
                // riding, which is about 15 frames at 60 fps. Any frame that fails the test resets
                // the timer.
                _autoEngageTimer += dt;
                if (_autoEngageTimer >= 0.25f)
                {
                    _autoEngageTimer = 0f;
                    SetRidingActive(true, false);
                }
            }
            else
            {
                _autoEngageTimer = 0f;
            }

            // Everything below applies only while riding.
            if (!_ridingActive) return;

            // Catch/Detach from Runic Rope Tow
            if (_activeTowStart == null && _towDetachCooldown <= 0f && gameplayInputReady)
            {
                // Pressing Use within 3.2 m of a span latches onto it at the span parameter t
                // returned by the search.
                if (ZInput.GetButtonDown("Use"))
                {
                    if (RunicRopeTow.TryFindNearestTowSpan(_player.transform.position, 3.2f, out RunicRopeTow? found, out float t, out _))
                    {
                        _activeTowStart = found;
                        _towProgress = t;
                        _player.Message(MessageHud.MessageType.Center, "Latched onto Ullr's Runic Tow! ([Space] to hop off)");
                    }
                }
            }

            // Jump / Pop handling
            if (_wipeoutTimer <= 0f && gameplayInputReady)
            {
                // While towed, jump only detaches the rider with a pop, so no hop can charge.
                if (_activeTowStart != null)
                {
                    // Space detaches from tow on ground or mid-air
                    if (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"))
                    {
                        DetachFromTow(jumpPop: true);
                    }
                }
                else
                {
                    // The hop charges while jump is held on the ground and fires on release, but
                    // only if still grounded; releasing in the air throws the charge away. For
                    // example, holding for 0.3 s gives a HopChargeRatio of about 0.67.
                    bool jumpHeld = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
                    bool isGrounded = IsGroundedForSki();
                    if (jumpHeld && isGrounded)
                    {
                        _chargingHop = true;
                        _hopCharge = Mathf.Min(0.45f, _hopCharge + dt);
                    }
                    else if (_chargingHop && !jumpHeld)
                    {
                        _chargingHop = false;
                        if (isGrounded) PerformBunnyHop();
                        _hopCharge = 0f;
                    }
                }
            }
            else
            {
                // During a wipeout, or without input, any partial charge is dropped.
                _chargingHop = false;
                _hopCharge = 0f;
            }

            // Slalom Checkpoint Race tracking
            string gearName = _equippedGear == RideGearType.Snowboard ? "Moder's Snowboard" : "Ullr's Skis";
            // The race tracker gets the body's current velocity, or zero when there is no body.
            SlalomRaceTracker.UpdateForLocalRider(_player, _player.m_body != null ? _player.m_body.linearVelocity : Vector3.zero, gearName);
        }

        /// <summary>
        /// Latches on from a pylon interaction and returns false without gear or without an uphill
        /// link. SetRidingActive clears _activeTowStart, so it has to run before the assignment
        /// below. Progress starts at 0.02, just past the pylon, and any wipeout is cancelled.
        /// </summary>
        public bool TryLatchOntoTowFromPylon(RunicRopeTow pylon)
        {
            if (pylon == null || pylon.UphillTarget == null) return false;
            if (_equippedGear == RideGearType.None) return false;
            
            if (!_ridingActive) SetRidingActive(true, true);

            _activeTowStart = pylon;
            _towProgress = 0.02f;
            _wipeoutTimer = 0f;
            _player.Message(MessageHud.MessageType.Center, "Riding Ullr's Runic Tow uphill! ([Space] to hop off)");
            return true;
        }

        private void DetachFromTow(bool jumpPop)
        {
            _activeTowStart = null;
            // The cooldown stops Use from relatching onto the same span at once.
            _towDetachCooldown = 0.8f;
            if (jumpPop && _player.m_body != null)
            {
                Vector3 launchVel = _player.m_body.linearVelocity;
                // Keeps an upward speed the rider already has, but guarantees at least 4.8 m/s.
                // Setting _wasAirborne stops the next physics step from treating the ground probe
                // hit as ground.
                launchVel.y = Mathf.Max(launchVel.y, 4.8f);
                _player.m_body.linearVelocity = launchVel;
                _wasAirborne = true;
                PlayClip(ProceduralAssets.JumpPopClip, 0.7f, 1.05f);
            }
        }

        /// <summary>
        /// Returns when the state already matches, so a repeat call shows no message and writes
        /// nothing. Otherwise it resets hop, spin, wipeout and tow state in both directions and
        /// always ends with a forced network write.
        /// </summary>
        public void SetRidingActive(bool active, bool silent)
        {
            if (_ridingActive == active) return;
            _ridingActive = active;
            _chargingHop = false;
            _hopCharge = 0f;
            _trickSpinYaw = 0f;
            _accumulatedSpin = 0f;
            _wipeoutTimer = 0f;
            _activeTowStart = null;

            if (active)
            {
                Vector3 flatForward;
                // A sqrMagnitude of 2.2 is about 1.48 m/s. Faster riders keep their travel
                // direction, while slower ones face where they look.
                if (_player.m_body != null && _player.m_body.linearVelocity.sqrMagnitude > 2.2f)
                {
                    flatForward = Vector3.ProjectOnPlane(_player.m_body.linearVelocity, Vector3.up);
                }
                else
                {
                    flatForward = Vector3.ProjectOnPlane(_player.GetLookDir(), Vector3.up);
                }

                // Falls back to the transform's forward when both candidates are almost vertical.
                if (flatForward.sqrMagnitude < 0.01f) flatForward = _player.transform.forward;

                _headingYaw = Quaternion.LookRotation(flatForward.normalized, Vector3.up).eulerAngles.y;
                _smoothedNormal = Vector3.up;
                // The full 2.5 s grace lets a rider click in near the edge of snow before the
                // non-snow check can unclip them.
                _nonSnowGraceTimer = 2.5f;
                _prevPlanarVel = _player.m_body != null ? Vector3.ProjectOnPlane(_player.m_body.linearVelocity, Vector3.up) : Vector3.zero;

                if (!silent)
                {
                    string clickedInMessage = _equippedGear == RideGearType.Snowboard ? "Clicked into Moder's Drakkar Snowboard!" : "Clicked into Ullr's Frost-Rune Skis!";
                    _player.Message(MessageHud.MessageType.Center, clickedInMessage);
                    PlayClip(ProceduralAssets.FrostChimeClip, 0.65f, 1.15f);
                }
            }
            else
            {
                // Synced values are cleared here because no physics step overwrites them once
                // riding stops.
                SyncedRideMode = RideGearType.None;
                SyncedLeanAngle = 0f;
                SyncedSpinYaw = 0f;
                SyncedFlags = RideSyncFlags.None;

                if (!silent)
                {
                    _player.Message(MessageHud.MessageType.TopLeft, "Skis unclipped — walking mode");
                }
            }

            // The forced write sends the new state at once instead of waiting for the throttle.
            SyncOwnerToZdo(0f, true);
        }

        /// <summary>
        /// One physics step of riding. Rope tow motion cuts everything short; otherwise wipeout
        /// recovery runs, then crash detection against last step's speed, then either grounded
        /// carving or air control. Every path that returns after tow and wipeout handling goes
        /// through ApplyPlayerVisualAndAnim, except the crash and the non-snow unclip.
        /// </summary>
        public void FixedUpdateRidePhysics(float dt)
        {
            if (_player == null || _player.m_body == null) return;

            Rigidbody body = _player.m_body;
            body.useGravity = true;
            // Sets the player's recorded peak air altitude to the current height on every step.
            _player.m_maxAirAltitude = _player.transform.position.y;

            if (_activeTowStart != null)
            {
                UpdateRopeTowMotion(body, dt);
                return;
            }

            // Surface detection
            bool grounded = SampleGround(out Vector3 groundNormal, out bool onSnow, out RunicJumpRamp? ramp);
            // A hop, ramp pop or tow hop-off still rising off the surface is airborne, though the ground probe reaches it.
            if (_wasAirborne && Vector3.Dot(body.linearVelocity, groundNormal) > 1f) grounded = false;
            // With a slerp factor of dt*10 and a 0.02 s step, the normal moves 20 percent of the
            // way per step.
            _smoothedNormal = Vector3.Slerp(_smoothedNormal, grounded ? groundNormal : Vector3.up, dt * 10f).normalized;

            RideSyncFlags flags = RideSyncFlags.None;

            // Wipeout Recovery Phase
            if (_wipeoutTimer > 0f)
            {
                // Horizontal speed drops by 14 m/s each second while vertical speed is left alone,
                // so a rider at 14 m/s stops within the first second of the 1.35 s recovery. Lean
                // eases toward 55 degrees, and the visual spin turns 380 degrees per second.
                _wipeoutTimer -= dt;
                Vector3 currentVel = body.linearVelocity;
                Vector3 planarSlideVel = new Vector3(currentVel.x, 0f, currentVel.z);
                planarSlideVel = Vector3.MoveTowards(planarSlideVel, Vector3.zero, 14f * dt);
                body.linearVelocity = new Vector3(planarSlideVel.x, currentVel.y, planarSlideVel.z);
                _prevPlanarVel = planarSlideVel;
                _leanAngle = Mathf.Lerp(_leanAngle, 55f, dt * 8f);
                _trickSpinYaw += 380f * dt;

                // When recovery ends, spin and lean snap back to zero.
                if (_wipeoutTimer <= 0f)
                {
                    _trickSpinYaw = 0f;
                    _leanAngle = 0f;
                }

                ApplyPlayerVisualAndAnim(body, grounded, 0f, RideSyncFlags.WipedOut);
                return;
            }

            // Crash detection
            Vector3 currentPlanarVel = new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z);
            // Deliberate braking never counts as a crash.
            bool braking = _player.TakeInput() && GetMoveForwardInput() < -0.25f;
            // A crash is a loss of more than 9.5 m/s within one step, starting above 13.5 m/s, for
            // example 15 down to 5. Slowing down gradually never triggers it.
            if (_prevPlanarVel.magnitude > 13.5f && !braking && (_prevPlanarVel.magnitude - currentPlanarVel.magnitude > 9.5f))
            {
                TriggerWipeout("Crashed! Watch those trees & rocks!");
                return;
            }

            // Without TakeInput, both inputs are zero and the rider coasts.
            float steerInput = _player.TakeInput() ? GetSteerInput() : 0f;
            float forwardInput = _player.TakeInput() ? GetMoveForwardInput() : 0f;

            bool isSnowboard = _equippedGear == RideGearType.Snowboard;
            // Top speed is 24.5 m/s on the board and 26 on skis, scaled by config; skis with a
            // multiplier of 1.5 cap at 39 m/s.
            float baseMaxSpeed = isSnowboard ? 24.5f : 26f;
            float effectiveMaxSpeed = baseMaxSpeed * UllrPlugin.MaxSpeedMultiplier.Value;

            if (grounded)
            {
                // Only landings after more than 0.25 s in the air are scored or can cause a
                // wipeout. Shorter hops just reset the air state.
                if (_wasAirborne && _airTime > 0.25f)
                {
                    EvaluateAirLanding(body, groundNormal);
                }
                _wasAirborne = false;
                _airTime = 0f;
                _accumulatedSpin = 0f;
                // Any remaining visual spin eases back to zero on the ground.
                _trickSpinYaw = Mathf.Lerp(_trickSpinYaw, 0f, dt * 12f);

                if (onSnow || ramp != null || UllrPlugin.AllowNonSnowRiding.Value)
                {
                    _nonSnowGraceTimer = 2.5f;
                }
                else
                {
                    _nonSnowGraceTimer -= dt;
                    // Unclipping needs both an expired grace timer and a speed under 1.6 m/s, so a
                    // fast rider can coast across bare ground.
                    if (currentPlanarVel.magnitude < 1.6f && _nonSnowGraceTimer <= 0f)
                    {
                        SetRidingActive(false, false);
                        return;
                    }
                }

                float baseSteerTurnRate = isSnowboard ? 128f : 112f;
                // Turn rate scales from 1.15x when stopped to 0.72x at top speed. Skis at half of
                // top speed and full steer turn 112*0.935, about 105 degrees per second.
                float turnRateModifier = Mathf.Lerp(1.15f, 0.72f, Mathf.Clamp01(currentPlanarVel.magnitude / effectiveMaxSpeed));
                float applyYawDelta = steerInput * baseSteerTurnRate * turnRateModifier * dt;

                if (forwardInput > 0.1f && Mathf.Abs(steerInput) < 0.2f)
                {
                    Vector3 playerLook = Vector3.ProjectOnPlane(_player.GetLookDir(), Vector3.up);
                    if (playerLook.sqrMagnitude > 0.01f)
                    {
                        float targetHeading = Quaternion.LookRotation(playerLook.normalized, Vector3.up).eulerAngles.y;
                        float headingGap = Mathf.DeltaAngle(_headingYaw, targetHeading);
                        // With forward held and little steer, the heading eases toward the camera
                        // direction. A 40 degree gap adds 72 degrees per second, and the rate
                        // shrinks as the gap closes.
                        applyYawDelta += headingGap * 1.8f * dt;
                    }
                }

                _headingYaw = Mathf.Repeat(_headingYaw + applyYawDelta, 360f);

                Vector3 worldForwardDir = Quaternion.Euler(0f, _headingYaw, 0f) * Vector3.forward;
                // Projecting the heading onto the slope lets speed be measured along the surface.
                // If the projection almost vanishes, the flat heading is used instead.
                Vector3 tangentialForward = Vector3.ProjectOnPlane(worldForwardDir, groundNormal);
                tangentialForward = tangentialForward.sqrMagnitude < 0.01f ? worldForwardDir : tangentialForward.normalized;

                // Across-slope direction to the rider's right, perpendicular to both the normal
                // and the surface heading.
                Vector3 slopeRightDir = Vector3.Cross(groundNormal, tangentialForward).normalized;

                // Slope Physics
                Vector3 currentVel = body.linearVelocity;
                Vector3 planarVel = Vector3.ProjectOnPlane(currentVel, groundNormal);
                // With tucking this becomes 1.32*1.15, about 1.52, times the config multiplier.
                float slopeGravityScale = 1.32f * UllrPlugin.SlopeAccelerationMultiplier.Value;

                if (forwardInput > 0.2f && planarVel.magnitude > 6f)
                {
                    slopeGravityScale *= 1.15f;
                    flags |= RideSyncFlags.Tucking;
                }

                // Only the part of gravity along the slope is added, so flat ground gives almost
                // no acceleration. With a scale of 1.32 on a 20 degree slope this adds about
                // 9.81*1.32*sin 20, or 4.4 m/s each second.
                Vector3 gravityDynamic = Vector3.ProjectOnPlane(UnityEngine.Physics.gravity * slopeGravityScale, groundNormal);
                planarVel += gravityDynamic * dt;

                // Downhill Ramp Boost
                if (ramp != null)
                {
                    Vector3 rampDownhill = Vector3.ProjectOnPlane(ramp.transform.forward, groundNormal).normalized;
                    // The ramp only pushes riders whose heading is within about 75 degrees of its
                    // forward axis, that is, a dot product above 0.25.
                    if (Vector3.Dot(tangentialForward, rampDownhill) > 0.25f)
                    {
                        planarVel += rampDownhill * (6.5f * dt);
                        Vector3 localPos = ramp.transform.InverseTransformPoint(_player.transform.position);
                        // The pop fires past 2.05 m along the ramp's local forward axis, only
                        // above 5 m/s and at most every 0.65 s. It adds 4.6 m/s upward and 2.8 m/s
                        // along the ramp, then returns before carving so the launch is not pressed
                        // flat.
                        if (localPos.z > 2.05f && _rampBoostCooldown <= 0f && planarVel.magnitude > 5f)
                        {
                            _rampBoostCooldown = 0.65f;
                            Vector3 pop = planarVel + Vector3.up * 4.6f + ramp.transform.forward * 2.8f;
                            body.linearVelocity = pop;
                            _prevPlanarVel = new Vector3(pop.x, 0f, pop.z);
                            _wasAirborne = true;
                            PlayClip(ProceduralAssets.JumpPopClip, 0.85f, 1.12f);
                            ApplyPlayerVisualAndAnim(body, false, steerInput, RideSyncFlags.Airborne);
                            return;
                        }
                    }
                }

                // carving & friction
                float forwardTarget = Vector3.Dot(planarVel, tangentialForward);
                // Splits velocity into an along-heading part and an across-slope part; carving and
                // braking treat each part separately.
                float sidewayTarget = Vector3.Dot(planarVel, slopeRightDir);

                float carveSnap = isSnowboard ? 7.8f : 8.6f;
                if (!onSnow && ramp == null && !UllrPlugin.AllowNonSnowRiding.Value)
                {
                    carveSnap = 5.0f;
                }

                // Each step removes a share carveSnap*dt of sideways speed, for example 8.6*0.02,
                // or 17 percent, on skis. While moving forward, 68 percent of the removed amount
                // becomes forward speed, so carving turns skid into speed. Sliding backward gets
                // no such gain.
                float sidewaysAlign = Mathf.Min(1.0f, carveSnap * dt);
                float lateralKilled = Mathf.Abs(sidewayTarget) * sidewaysAlign;
                sidewayTarget *= (1f - sidewaysAlign);
                if (forwardTarget >= 0f)
                {
                    forwardTarget += lateralKilled * 0.68f;
                }

                // Double Pole Push
                if (forwardInput > 0.25f && forwardTarget < 9.2f && _poleCooldown <= 0f)
                {
                    // A pole push adds a fixed 4.1 m/s on skis or 3.5 on the board. It fires only
                    // below 9.2 m/s forward and at most every 0.58 s, so holding forward gives
                    // rhythmic pushes. The 0.36 s animation timer drives the Poling flag.
                    _poleCooldown = 0.58f;
                    _poleAnimTimer = 0.36f;
                    forwardTarget += isSnowboard ? 3.5f : 4.1f;
                    PlayClip(ProceduralAssets.SnowStepClip, 0.55f, 1.12f);
                }

                if (_poleAnimTimer > 0f) flags |= RideSyncFlags.Poling;

                // Brake
                if (forwardInput < -0.2f)
                {
                    flags |= RideSyncFlags.Braking;
                    // Braking slows forward speed by 12.5 m/s per second times the input depth,
                    // and sideways speed by 14.
                    forwardTarget = Mathf.MoveTowards(forwardTarget, 0f, 12.5f * Mathf.Abs(forwardInput) * dt);
                    sidewayTarget = Mathf.MoveTowards(sidewayTarget, 0f, 14f * dt);
                }

                // Linear friction is 0.042 on snow or ramps, 0.085 off snow when allowed, and 0.78
                // on bare ground otherwise. Tucking cuts it by 35 percent.
                float slipperyFriction = (onSnow || ramp != null) ? 0.042f : (UllrPlugin.AllowNonSnowRiding.Value ? 0.085f : 0.78f);
                if ((flags & RideSyncFlags.Tucking) != 0) slipperyFriction *= 0.65f;
                // A charging hop is flagged as a tuck only after friction has been chosen, so it
                // gives no friction cut.
                if (_chargingHop) flags |= RideSyncFlags.Tucking;

                float currentSpeedTotal = Mathf.Sqrt(forwardTarget * forwardTarget + sidewayTarget * sidewayTarget);
                if (currentSpeedTotal > 0.01f)
                {
                    float drag = (slipperyFriction * currentSpeedTotal + 0.0014f * currentSpeedTotal * currentSpeedTotal) * dt;
                    // Drag is linear friction plus a small quadratic term. It is applied to the
                    // combined speed and then shared back onto both parts, and the result is also
                    // capped at top speed. For example, on snow at 20 m/s with dt 0.02, (0.042*20
                    // + 0.0014*400)*0.02 takes off 0.028 m/s.
                    float damping = Mathf.Min(effectiveMaxSpeed, Mathf.Max(0f, currentSpeedTotal - drag)) / currentSpeedTotal;
                    forwardTarget *= damping;
                    sidewayTarget *= damping;
                }

                Vector3 playerVel = tangentialForward * forwardTarget + slopeRightDir * sidewayTarget;

                if (ramp == null && playerVel.y > -0.2f && currentVel.y <= 0.5f)
                {
                    // Without a ramp, and unless already rising, a push of 0.35 m/s into the
                    // surface keeps the rider pressed down over crests.
                    playerVel -= groundNormal * 0.35f;
                }

                body.linearVelocity = playerVel;
                _prevPlanarVel = new Vector3(playerVel.x, 0f, playerVel.z);

                // Lean grows from 10 to 34 degrees per unit of steer as speed approaches top
                // speed. Braking adds 22 degrees, and the total is clamped to ±38.
                float visualLean = Mathf.Clamp(-steerInput * Mathf.Lerp(10f, 34f, currentSpeedTotal / effectiveMaxSpeed) + ((flags & RideSyncFlags.Braking) != 0 ? 22f : 0f), -38f, 38f);
                _leanAngle = Mathf.Lerp(_leanAngle, visualLean, dt * 9f);
            }
            else // In Air
            {
                flags |= RideSyncFlags.Airborne;
                _wasAirborne = true;
                _airTime += dt;

                // Steering spins the rider only after 0.12 s in the air. For example, full steer
                // on skis for 0.6 s adds 174 degrees to the signed total.
                if (_airTime > 0.12f && Mathf.Abs(steerInput) > 0.1f)
                {
                    float airSpinRate = isSnowboard ? 320f : 290f;
                    float spinStep = steerInput * airSpinRate * dt;
                    _trickSpinYaw = Mathf.Repeat(_trickSpinYaw + spinStep, 360f);
                    _accumulatedSpin += spinStep;
                }

                // The Grabbing flag is set while block or C is held after 0.15 s in the air. The
                // landing check reads it from the last airborne step.
                if (_player.TakeInput() && (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetKey(KeyCode.C)) && _airTime > 0.15f)
                {
                    flags |= RideSyncFlags.Grabbing;
                }

                Vector3 currentVel = body.linearVelocity;
                // Air control is weak, at 1.6 m/s² sideways and 1.8 m/s² forward relative to the
                // heading. Horizontal speed is capped at 1.15x top speed.
                Vector3 airSteerForce = Quaternion.Euler(0f, _headingYaw, 0f) * new Vector3(steerInput * 1.6f, 0f, forwardInput * 1.8f) * dt;
                Vector3 newPlanar = new Vector3(currentVel.x + airSteerForce.x, 0f, currentVel.z + airSteerForce.z);
                if (newPlanar.magnitude > effectiveMaxSpeed * 1.15f) newPlanar = newPlanar.normalized * (effectiveMaxSpeed * 1.15f);
                body.linearVelocity = new Vector3(newPlanar.x, currentVel.y, newPlanar.z);
                _prevPlanarVel = newPlanar;
                _leanAngle = Mathf.Lerp(_leanAngle, -steerInput * 16f, dt * 6f);
            }

            ApplyPlayerVisualAndAnim(body, grounded, steerInput, flags);
        }

        /// <summary>
        /// Moves the rider along the straight line from the current pylon to its uphill target at
        /// about 11.5 m/s and chains onto the next span at 98 percent. For example, a 46 m span
        /// advances progress by 0.25 per second, so it takes about 4 s.
        /// </summary>
        private void UpdateRopeTowMotion(Rigidbody body, float dt)
        {
            if (_activeTowStart == null || _activeTowStart.UphillTarget == null)
            {
                DetachFromTow(false);
                return;
            }

            Vector3 startPos = _activeTowStart.transform.position;
            Vector3 endPos = _activeTowStart.UphillTarget.transform.position;
            // The 1 m minimum keeps the progress step finite when the two pylons coincide.
            float dist = Mathf.Max(1f, Vector3.Distance(startPos, endPos));
            
            _towProgress += (11.5f / dist) * dt;
            if (_towProgress >= 0.98f)
            {
                RunicRopeTow nextUphill = _activeTowStart.UphillTarget;
                // The next pylon's link is refreshed before it is read. If that pylon has no
                // target, the ride ends at the summit.
                nextUphill.RefreshUphillLink();
                if (nextUphill.UphillTarget != null)
                {
                    _activeTowStart = nextUphill;
                    _towProgress = 0.01f;
                    startPos = _activeTowStart.transform.position;
                    endPos = _activeTowStart.UphillTarget.transform.position;
                }
                else
                {
                    _player.Message(MessageHud.MessageType.Center, "Reached Summit Station — Shred it!");
                    PlayClip(ProceduralAssets.FrostChimeClip, 0.75f, 1.25f);
                    DetachFromTow(false);
                    return;
                }
            }

            Vector3 nextPos = Vector3.Lerp(startPos, endPos, _towProgress);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(nextPos, out float terrainY))
            {
                // Keeps the target point at least 0.08 m above the terrain where the straight line
                // would dip under the ground.
                nextPos.y = Mathf.Max(nextPos.y, terrainY + 0.08f);
            }

            Vector3 heading = Vector3.ProjectOnPlane((endPos - startPos).normalized, Vector3.up);
            if (heading.sqrMagnitude > 0.01f)
            {
                _headingYaw = Quaternion.LookRotation(heading.normalized, Vector3.up).eulerAngles.y;
            }

            Vector3 targetVel = (nextPos - _player.transform.position) / Mathf.Max(0.01f, dt);
            // The velocity aims to reach the target point within one step, so drift corrects
            // itself. The 16.1 m/s clamp pulls a distant rider in over several steps.
            body.linearVelocity = Vector3.ClampMagnitude(targetVel, 16.1f);
            _prevPlanarVel = new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z);
            _leanAngle = Mathf.Lerp(_leanAngle, 0f, dt * 8f);
            _trickSpinYaw = 0f;

            ApplyPlayerVisualAndAnim(body, true, 0f, RideSyncFlags.OnRopeTow);
        }

        private void PerformBunnyHop()
        {
            if (_player.m_body == null) return;
            bool isSnowboard = _equippedGear == RideGearType.Snowboard;

            float minHop = isSnowboard ? 5.6f : 5.2f;
            float maxHop = isSnowboard ? 8.3f : 7.7f;
            float launchVertical = Mathf.Lerp(minHop, maxHop, HopChargeRatio);

            Vector3 currentVel = _player.m_body.linearVelocity;
            // Launch speed is a lerp between the minimum and maximum by charge; skis at a ratio of
            // 0.5 get 6.45 m/s. The direction lies 28 percent of the way from up toward the
            // smoothed normal, so hops tilt slightly with the slope.
            Vector3 snowNormal = Vector3.Slerp(Vector3.up, _smoothedNormal, 0.28f).normalized;
            currentVel += snowNormal * launchVertical;

            _player.m_body.linearVelocity = currentVel;
            _wasAirborne = true;
            // The air clock starts at 0.05 s, so a hop needs only 0.2 s more of air time before
            // its landing is scored.
            _airTime = 0.05f;
            _accumulatedSpin = 0f;
            PlayClip(ProceduralAssets.JumpPopClip, 0.75f, 1.08f);
        }

        private void EvaluateAirLanding(Rigidbody body, Vector3 groundNormal)
        {
            float totalSpinDeg = Mathf.Abs(_accumulatedSpin);
            float yawDelta = Mathf.Repeat(_trickSpinYaw, 180f);
            // Measures how far the visual spin is from facing straight ahead or straight back,
            // from 0 to 90 degrees. A spin yaw of 250 wraps to 70, which gives a misalignment of
            // 70.
            float misalignment = Mathf.Min(yawDelta, 180f - yawDelta);

            // A wipeout happens after more than 0.75 s in the air, when landing more than 62
            // degrees sideways at over 11 m/s horizontal speed.
            if (_airTime > 0.75f && misalignment > 62f && new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z).magnitude > 11f)
            {
                TriggerWipeout("Caught an edge on landing!");
                return;
            }

            Vector3 currentVel = body.linearVelocity;
            Vector3 alignedVel = Vector3.ProjectOnPlane(currentVel, groundNormal);
            // Hard landings on slopes steeper than about 16 degrees (normal.y below 0.96) turn
            // fall speed into downhill speed, capped at 7.5 m/s. Falling at 12 m/s adds 4.56.
            if (currentVel.y < -3f && groundNormal.y < 0.96f)
            {
                Vector3 slopeSlide = Vector3.ProjectOnPlane(Vector3.down, groundNormal).normalized;
                float landingImpact = Mathf.Min(7.5f, Mathf.Abs(currentVel.y) * 0.38f);
                alignedVel += slopeSlide * landingImpact;
            }

            // When the spin lands more than 90 degrees into a half turn, the heading is re-aimed
            // along the landing velocity, but only if that is above 2 m/s.
            if (yawDelta > 90f)
            {
                Vector3 spunFwd = new Vector3(alignedVel.x, 0f, alignedVel.z);
                if (spunFwd.sqrMagnitude > 4f)
                {
                    _headingYaw = Quaternion.LookRotation(spunFwd.normalized, Vector3.up).eulerAngles.y;
                }
            }

            _trickSpinYaw = 0f;

            if (totalSpinDeg >= 145f)
            {
                // The spin rounds to the nearest 180 degrees; for example, 200 reports 180 and 340
                // reports 360.
                int rotations = Mathf.RoundToInt(totalSpinDeg / 180f) * 180;
                if (rotations >= 180)
                {
                    // SyncedFlags still holds the flags from the last airborne step, because this
                    // runs before the grounded step writes new ones.
                    bool grabbed = (SyncedFlags & RideSyncFlags.Grabbing) != 0;
                    string msg = grabbed ? $"Clean {rotations}° Frost Grab! (+Speed Boost)" : $"Stomped {rotations}° Spin!";
                    _player.Message(MessageHud.MessageType.TopLeft, msg, 0, null);
                    if (alignedVel.sqrMagnitude > 1f)
                    {
                        // The landing bonus adds 2.6 m/s with a grab or 1.6 without, along the
                        // landing direction.
                        alignedVel += alignedVel.normalized * (grabbed ? 2.6f : 1.6f);
                    }
                    PlayClip(ProceduralAssets.FrostChimeClip, 0.75f, 1.25f);
                }
            }
            else if (_airTime > 0.55f)
            {
                // A long flight with no trick plays a softer landing sound.
                PlayClip(ProceduralAssets.SnowStepClip, 0.75f, 0.9f);
            }

            body.linearVelocity = alignedVel;
        }

        /// <summary>
        /// Starts a 1.35 s recovery and cancels the hop charge and any tow. Damage applies only
        /// above 12 health and is capped so that 8 health would remain; at 14 health the hit
        /// carries 6 blunt, marked as a fall.
        /// </summary>
        public void TriggerWipeout(string reason)
        {
            _wipeoutTimer = 1.35f;
            _chargingHop = false;
            _hopCharge = 0f;
            _activeTowStart = null;

            _player.Message(MessageHud.MessageType.Center, "WIPEOUT! " + reason);
            PlayClip(ProceduralAssets.CrashClip, 0.9f, 0.85f);

            if (_player.GetHealth() > 12f)
            {
                HitData hit = new HitData();
                hit.m_damage.m_blunt = Mathf.Min(7f, _player.GetHealth() - 8f);
                hit.m_point = _player.transform.position;
                hit.m_hitType = HitData.HitType.Fall;
                _player.Damage(hit);
            }
        }

        private void ApplyPlayerVisualAndAnim(Rigidbody body, bool grounded, float steerInput, RideSyncFlags flags)
        {
            // The body is held upright at the heading yaw. Lean and spin are not applied here;
            // they are only stored in the Synced properties.
            body.rotation = Quaternion.Euler(0f, _headingYaw, 0f);
            body.angularVelocity = Vector3.zero;

            _player.UpdateEyeRotation();

            float planarSpd = new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z).magnitude;
            // Gives the player the body's real velocity as its current velocity.
            _player.m_currentVel = body.linearVelocity;

            if (_player.m_zanim != null)
            {
                // Force rigid standing forward stance so vanilla Player.Update does not run leg strides
                float animFwd = (flags & RideSyncFlags.Poling) != 0 ? 2.2f : 0f;
                // Only poling sets a forward speed, 2.2, which plays a brief stride during the
                // push.
                _player.m_zanim.SetFloat(AnimForwardSpeed, animFwd);
                _player.m_zanim.SetFloat(AnimSidewaySpeed, 0f);
                _player.m_zanim.SetFloat(AnimTurnSpeed, 0f);
                _player.m_zanim.SetBool(AnimInWater, false);
                _player.m_zanim.SetBool(AnimOnGround, true);
                _player.m_zanim.SetBool(AnimFalling, false);
                _player.m_zanim.SetBool(AnimEncumbered, false);
            }

            // These values are what the owner's next throttled write sends out.
            SyncedRideMode = _equippedGear;
            SyncedLeanAngle = _leanAngle;
            SyncedSpinYaw = _trickSpinYaw;
            SyncedFlags = flags;
            SyncedSpeed = planarSpd;
        }

        /// <summary>
        /// When not riding, it writes zeros if forced or if the stored mode is still non-zero, so
        /// repeat frames skip the write. Lean and spin keys keep their last values. While riding,
        /// writes are throttled to one every 0.05 s unless forced.
        /// </summary>
        private void SyncOwnerToZdo(float dt, bool force)
        {
            ZDO? zdo = _nview?.GetZDO();
            if (zdo == null) return;

            if (!_ridingActive)
            {
                if (force || zdo.GetInt(ZdoRideMode, 0) != 0)
                {
                    zdo.Set(ZdoRideMode, 0);
                    zdo.Set(ZdoFlags, 0);
                    zdo.Set(ZdoSpeed, 0f);
                }
                return;
            }

            _zdoSyncTimer -= dt;
            if (!force && _zdoSyncTimer > 0f) return;
            // Resetting after a forced write also delays the next regular write by 0.05 s.
            _zdoSyncTimer = 0.05f;

            zdo.Set(ZdoRideMode, (int)SyncedRideMode);
            zdo.Set(ZdoLean, SyncedLeanAngle);
            zdo.Set(ZdoSpin, SyncedSpinYaw);
            zdo.Set(ZdoFlags, (int)SyncedFlags);
            zdo.Set(ZdoSpeed, SyncedSpeed);
        }

        /// <summary>
        /// Gear comes from the networked utility item hash compared with the stable hashes of the
        /// two prefab names. Mode and flags are copied directly, while lean, spin and speed are
        /// smoothed.
        /// </summary>
        private void ReadRemoteFromZdo(float dt)
        {
            ZDO? zdo = _nview?.GetZDO();
            if (zdo == null) return;

            int itemHash = zdo.GetInt(ZDOVars.s_utilityItem, 0);
            if (itemHash == SkisPrefabName.GetStableHashCode()) _equippedGear = RideGearType.Skis;
            else if (itemHash == SnowboardPrefabName.GetStableHashCode()) _equippedGear = RideGearType.Snowboard;
            else _equippedGear = RideGearType.None;

            SyncedRideMode = (RideGearType)zdo.GetInt(ZdoRideMode, 0);
            float targetLean = zdo.GetFloat(ZdoLean, 0f);
            float targetSpin = zdo.GetFloat(ZdoSpin, 0f);
            // A factor of dt*14 closes about 23 percent of the gap per frame at 60 fps.
            SyncedLeanAngle = Mathf.Lerp(SyncedLeanAngle, targetLean, dt * 14f);
            // LerpAngle takes the short way across 0/360, so going from 350 to 10 moves 20
            // degrees, not 340.
            SyncedSpinYaw = Mathf.LerpAngle(SyncedSpinYaw, targetSpin, dt * 16f);
            SyncedFlags = (RideSyncFlags)zdo.GetInt(ZdoFlags, 0);
            SyncedSpeed = Mathf.Lerp(SyncedSpeed, zdo.GetFloat(ZdoSpeed, 0f), dt * 12f);
        }

        private RideGearType DetectEquippedGearFromPlayer()
        {
            ItemDrop.ItemData? utilityItem = _player.m_utilityItem;
            if (utilityItem == null) return RideGearType.None;

            // Prefers the drop prefab's object name and falls back to the shared item name. If
            // both are empty, there is no gear.
            string? actualPrefab = utilityItem.m_dropPrefab != null ? utilityItem.m_dropPrefab.name : utilityItem.m_shared?.m_name;
            if (string.IsNullOrEmpty(actualPrefab)) return RideGearType.None;

            // Any shared name containing "Ullr's" counts as skis, and this check runs before the
            // snowboard check.
            if (actualPrefab == SkisPrefabName || utilityItem.m_shared.m_name == "$item_ullr_skis" || utilityItem.m_shared.m_name.Contains("Ullr's"))
            {
                return RideGearType.Skis;
            }
            if (actualPrefab == SnowboardPrefabName || utilityItem.m_shared.m_name == "$item_moder_snowboard" || utilityItem.m_shared.m_name.Contains("Moder's"))
            {
                return RideGearType.Snowboard;
            }
            return RideGearType.None;
        }

        /// <summary>
        /// Also true when SampleGround's sphere probe finds ground below, not only when the
        /// player's own ground flag is set.
        /// </summary>
        private bool IsGroundedForSki()
        {
            return _player.IsOnGround() || SampleGround(out _, out _, out _);
        }

        /// <summary>
        /// Allowed anywhere when AllowNonSnowRiding is on. Otherwise the rider must be on snow or a
        /// ramp, or within 4 m of a tow span. The reason stays empty on success.
        /// </summary>
        private bool CanStartRidingHere(out string reason)
        {
            reason = string.Empty;
            if (UllrPlugin.AllowNonSnowRiding.Value) return true;

            if (IsOnSnowOrRamp(out _)) return true;
            
            if (RunicRopeTow.TryFindNearestTowSpan(_player.transform.position, 4.0f, out _, out _, out _))
            {
                return true;
            }

            reason = "Need Mountain snow, snowy weather, or a Runic Ramp! (Toggle 'AllowNonSnowRiding' in config for grass)";
            return false;
        }

        private bool IsOnSnowOrRamp(out float slopeDeg)
        {
            SampleGround(out Vector3 normal, out bool sampledSnow, out RunicJumpRamp? ramp);
            // The slope is measured from vertical, so flat ground gives 0. When no ground is found
            // the normal stays up, the slope reads 0, and only the snow flag decides.
            slopeDeg = Vector3.Angle(Vector3.up, normal);
            return sampledSnow || ramp != null;
        }

        /// <summary>
        /// onSnow starts from biome and weather, and standing on a ramp collider forces it true.
        /// The player's own last ground contact and normal are preferred; otherwise a sphere of
        /// radius 0.28 is cast from 0.65 m up over 0.92 m, so its bottom reaches about 0.55 m below
        /// the player's position.
        /// </summary>
        private bool SampleGround(out Vector3 groundNormal, out bool onSnow, out RunicJumpRamp? ramp)
        {
            groundNormal = Vector3.up;
            onSnow = IsSnowEnvironmentOrBiome(_player.transform.position);
            ramp = null;

            Collider? col = _player.GetLastGroundCollider();
            if (_player.IsOnGround() && col != null)
            {
                // A near-zero stored normal falls back to up.
                groundNormal = _player.m_lastGroundNormal.sqrMagnitude > 0.1f ? _player.m_lastGroundNormal.normalized : Vector3.up;
                if (RunicJumpRamp.TryGetRamp(col, out ramp))
                {
                    onSnow = true;
                }
                return true;
            }

            Vector3 centerPos = _player.transform.position + Vector3.up * 0.65f;
            // Only these layers count as ground for the probe, and triggers are ignored.
            int groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            if (UnityEngine.Physics.SphereCast(centerPos, 0.28f, Vector3.down, out RaycastHit hit, 0.92f, groundMask, QueryTriggerInteraction.Ignore))
            {
                groundNormal = hit.normal.normalized;
                if (RunicJumpRamp.TryGetRamp(hit.collider, out ramp))
                {
                    onSnow = true;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// True in the Mountain or DeepNorth biome, according to the heightmap at the point or else
        /// the world generator's biome. Failing both, it is true when the current environment's
        /// name contains snow, winter or frost. The environment test ignores position, so such
        /// weather counts anywhere.
        /// </summary>
        public static bool IsSnowEnvironmentOrBiome(Vector3 worldPos)
        {
            Heightmap.Biome biome = Heightmap.FindBiome(worldPos);
            if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth)
            {
                return true;
            }

            if (WorldGenerator.instance != null)
            {
                Heightmap.Biome wgBiome = WorldGenerator.instance.GetBiome(worldPos.x, worldPos.z, 0.02f, false);
                if (wgBiome == Heightmap.Biome.Mountain || wgBiome == Heightmap.Biome.DeepNorth)
                {
                    return true;
                }
            }

            EnvMan? envMan = EnvMan.instance;
            if (envMan != null)
            {
                EnvSetup env = envMan.GetCurrentEnvironment();
                if (env != null && !string.IsNullOrEmpty(env.m_name))
                {
                    string envName = env.m_name.ToLowerInvariant();
                    if (envName.Contains("snow") || envName.Contains("twilight_snow") || envName.Contains("winter") || envName.Contains("frost"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Keys give ±1, and stick X beyond a 0.12 dead zone is added before clamping. For example,
        /// the right key with the stick at -0.5 gives 0.5.
        /// </summary>
        private static float GetSteerInput()
        {
            float val = 0f;
            if (ZInput.GetButton("Right")) val += 1f;
            if (ZInput.GetButton("Left")) val -= 1f;
            float joy = ZInput.GetJoyLeftStickX();
            if (Mathf.Abs(joy) > 0.12f) val += joy;
            return Mathf.Clamp(val, -1f, 1f);
        }

        private static float GetMoveForwardInput()
        {
            float val = 0f;
            if (ZInput.GetButton("Forward")) val += 1f;
            if (ZInput.GetButton("Backward")) val -= 1f;
            // Stick Y is negated so that pushing forward gives a positive value.
            float joy = -ZInput.GetJoyLeftStickY();
            if (Mathf.Abs(joy) > 0.12f) val += joy;
            return Mathf.Clamp(val, -1f, 1f);
        }

        private void OnGearNewlyEquipped(RideGearType gear)
        {
            string keyName = UllrPlugin.ToggleRideKey.Value.ToString();
            _player.Message(MessageHud.MessageType.TopLeft, $"Ullr's Frost Ward active! Press [{keyName}] on snow to shred (Hammer auto-stows)");
            // The nearest peak is searched at most once per component lifetime, and only when the
            // config allows it.
            if (!_peakMarkedThisSession && UllrPlugin.AutoMarkNearestPeak.Value)
            {
                _peakMarkedThisSession = true;
                TryMarkNearestMountainSummit();
            }
        }

        /// <summary>
        /// Samples rings from 250 m out to 2590 m in 90 m steps, with at least 16 points or one per
        /// 45 m of circumference radius (58 at the outer ring). Only Mountain points at 110 m or
        /// higher count. The score weighs 2.2 per metre of height against 0.08 per metre of
        /// distance, so 100 m higher is worth 2750 m farther.
        /// </summary>
        private void TryMarkNearestMountainSummit()
        {
            if (WorldGenerator.instance == null || Minimap.instance == null) return;
            Vector3 origin = _player.transform.position;
            Vector3 bestPos = Vector3.zero;
            float bestScore = -1f;
            float bestHeight = 0f;

            for (float search = 250f; search <= 2600f; search += 90f)
            {
                int steps = Mathf.Max(16, Mathf.RoundToInt(search / 45f));
                for (int i = 0; i < steps; i++)
                {
                    float angle = ((float)i / steps) * Mathf.PI * 2f;
                    float x = origin.x + Mathf.Cos(angle) * search;
                    float z = origin.z + Mathf.Sin(angle) * search;
                    if (WorldGenerator.instance.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Mountain)
                    {
                        continue;
                    }

                    float y = WorldGenerator.instance.GetHeight(x, z);
                    if (y < 110f) continue;
                    float score = y * 2.2f - search * 0.08f;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestHeight = y;
                        bestPos = new Vector3(x, y, z);
                    }
                }
            }

            // A qualifying point scores at least 110*2.2 - 2590*0.08, about 35, so a positive
            // score means a point was found.
            if (bestScore > 0f)
            {
                string peakName = $"Ullr's Summit ({Mathf.RoundToInt(bestHeight)}m)";
                // Any pin whose name starts with the summit prefix blocks adding another, so
                // repeated calls add no second pin.
                bool pinExists = false;
                if (Minimap.instance.m_pins != null)
                {
                    foreach (var pin in Minimap.instance.m_pins)
                    {
                        if (pin != null && pin.m_name != null && pin.m_name.StartsWith("Ullr's Summit"))
                        {
                            pinExists = true;
                            break;
                        }
                    }
                }

                if (!pinExists)
                {
                    Minimap.instance.AddPin(bestPos, Minimap.PinType.Icon3, peakName, true, false);
                    float dist = Vector2.Distance(new Vector2(origin.x, origin.z), new Vector2(bestPos.x, bestPos.z));
                    _player.Message(MessageHud.MessageType.Center, $"Marked {peakName} on your map ({Mathf.RoundToInt(dist)}m away)!");
                }
            }
        }

        private void PlayClip(AudioClip clip, float volume, float pitch)
        {
            // Plays 0.5 m above the player. Nothing plays in headless mode or with a null clip.
            if (ProceduralAssets.IsHeadless || clip == null || _player == null) return;
            AudioSource.PlayClipAtPoint(clip, _player.transform.position + Vector3.up * 0.5f, volume);
        }

        /// <summary>
        /// Drawn only for the local rider, and hidden behind the map, inventory or menu. Status
        /// text priority is tow, wipeout, airborne, braking, then tucking.
        /// </summary>
        private void OnGUI()
        {
            if (ProceduralAssets.IsHeadless || !UllrPlugin.ShowRidingHud.Value) return;
            if (_player == null || _player != Player.m_localPlayer || !_ridingActive) return;
            if (Hud.instance == null || Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible()) return;

            EnsureHudStyles();

            // Converts m/s to km/h, so 10 m/s shows as 36.
            float kmh = SyncedSpeed * 3.6f;
            string gearName = _equippedGear == RideGearType.Snowboard ? "MODER'S SNOWBOARD" : "ULLR'S SKIS";
            string statusTag = "";
            if ((SyncedFlags & RideSyncFlags.OnRopeTow) != 0) statusTag = "  •  ROPE TOW";
            else if ((SyncedFlags & RideSyncFlags.WipedOut) != 0) statusTag = "  •  WIPEOUT!";
            else if ((SyncedFlags & RideSyncFlags.Airborne) != 0)
            {
                int degs = Mathf.RoundToInt(CurrentAirSpinDegrees);
                string grabs = (SyncedFlags & RideSyncFlags.Grabbing) != 0 ? " + GRAB" : "";
                // Spins under 45 degrees show only AIRBORNE.
                statusTag = degs >= 45 ? $"  •  AIR {degs}°{grabs}" : "  •  AIRBORNE" + grabs;
            }
            else if ((SyncedFlags & RideSyncFlags.Braking) != 0) statusTag = "  •  CARVE BRAKE";
            else if ((SyncedFlags & RideSyncFlags.Tucking) != 0) statusTag = "  •  AERO TUCK";

            float boxW = 320f;
            // The box is taller during a race to fit the race line.
            float boxH = SlalomRaceTracker.IsRaceActive ? 74f : 54f;
            // Centred horizontally, with its top 156 px above the bottom of the screen.
            Rect hudRect = new Rect((Screen.width - boxW) * 0.5f, Screen.height - 156f, boxW, boxH);

            GUI.Box(hudRect, GUIContent.none, _hudBoxStyle);

            string row1 = $"{gearName}  •  {kmh:0} km/h{statusTag}";
            GUI.Label(new Rect(hudRect.x, hudRect.y + 6f, hudRect.width, 24f), row1, _hudTitleStyle);

            // The second row shows race stats first, then the hop charge, otherwise the control
            // hints.
            string row2 = SlalomRaceTracker.IsRaceActive
                ? $"SLALOM {SlalomRaceTracker.CurrentElapsed:0.00}s  |  Gates: {SlalomRaceTracker.CheckpointsCleared}  |  Peak: {SlalomRaceTracker.PeakSpeedKmh:0} km/h"
                : _chargingHop
                    ? $"POP CHARGE: {Mathf.RoundToInt(HopChargeRatio * 100f)}% (Release Space!)"
                    : $"[W] Tuck/Push  [S] Brake  [Space] Hop  [RMB] Air Grab  [{UllrPlugin.ToggleRideKey.Value}] Unclip";

            GUI.Label(new Rect(hudRect.x, hudRect.y + 30f, hudRect.width, 22f), row2, _hudSubStyle);
        }

        /// <summary>
        /// The styles are built once, lazily, inside OnGUI, because GUI.skin can only be read
        /// there. The 1x1 semi-transparent texture is stretched as the box background.
        /// </summary>
        private void EnsureHudStyles()
        {
            if (_hudBoxStyle != null) return;
            Texture2D boxBg = new Texture2D(1, 1);
            boxBg.SetPixel(0, 0, new Color(0.04f, 0.09f, 0.15f, 0.72f));
            boxBg.Apply();
            _hudBoxStyle = new GUIStyle(GUI.skin.box);
            _hudBoxStyle.normal.background = boxBg;
            _hudTitleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold };
            _hudTitleStyle.normal.textColor = new Color(0.45f, 0.95f, 1f, 1f);
            _hudSubStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 11 };
            _hudSubStyle.normal.textColor = new Color(0.84f, 0.93f, 1f, 0.92f);
        }
    }
}
