/*
 * Dresses an enemy in a copy of a player's avatar and animates it each frame. ApplyDisguise clones
 * the target's visuals under an inactive staging object, reads bone and tool references from the
 * clone, strips gameplay scripts and physics, then parents the rig to this object and adds a grab
 * beam, flashlight, map, name tag and hurt-tint renderers. UpdateVisuals is called once per frame
 * with the AI's state. It derives a smoothed planar velocity, then runs placement, animator, lean,
 * head, eyes, arms and name tag steps in that order, each reading fields the earlier steps wrote.
 * ClearDisguise tears everything down and runs before every new disguise and on destroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using RepoMimicMod.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RepoMimicMod.Mimic
{
    /// <summary>
    /// Component on the enemy object. A non-null _visualRoot is the flag that a disguise is
    /// applied, and every per-frame step skips its part when the reference it needs was not found
    /// on the cloned rig.
    /// </summary>
    public sealed class MimicVisualController : MonoBehaviour
    {
        /// <summary>
        /// Root of the cloned rig. It is parented to this object, but its world position and
        /// rotation are overwritten every frame from _visualWorldPosition and _visualWorldRotation.
        /// </summary>
        private GameObject _visualRoot;
        private Animator _animator;
        /// <summary>
        /// Name hashes of the parameters the cloned controller actually defines. SetAnimBool and
        /// the sprint trigger skip any hash not in here, so a controller lacking a parameter never
        /// gets a set call for it.
        /// </summary>
        private readonly HashSet<int> _availableAnimParams = new HashSet<int>();
        /// <summary>
        /// Limits the ready message to one log per disguise; ClearDisguise resets it.
        /// </summary>
        private bool _loggedAnimReady;
        private Transform _headUpTransform;
        private Transform _bodyTopUpTransform;
        private Transform _headSideTransform;
        private Transform _bodyTopSideTransform;
        private Transform _leanTransform;
        private Transform _tiltTransform;
        private Transform _legTwistTransform;
        private Transform _jawTransform;
        /// <summary>
        /// Default jaw swing in degrees. It is replaced by the talk animation's own limit, clamped
        /// to 16..45, when ExtractRigReferences finds one.
        /// </summary>
        private float _maxJawAngle = 32f;
        /// <summary>
        /// Smoothed extra head yaw that leads into turns while moving and decays to zero while
        /// standing.
        /// </summary>
        private float _headSideSteer;
        private Transform _eyeLeft;
        private Transform _eyeRight;
        private Transform _pupilLeft;
        private Transform _pupilRight;
        /// <summary>
        /// Separate spring instances built from the player's eye springs, so the mimic's eyes carry
        /// their own spring state.
        /// </summary>
        private SpringQuaternion _eyeSpringLeft;
        private SpringQuaternion _eyeSpringRight;
        /// <summary>
        /// Seconds until a new random glance offset is drawn. It only counts down on the default
        /// gaze path in UpdateEyes.
        /// </summary>
        private float _eyeSaccadeTimer;
        private Vector2 _eyeSaccadeOffset;
        private Transform _leftArmTransform;
        private Vector3 _leftArmBasePose;
        /// <summary>
        /// Fallback arm poses in Euler degrees, used when the arm components are missing or report
        /// a zero pose.
        /// </summary>
        private Vector3 _leftArmFlashlightPose = new Vector3(-60f, 0f, 0f);
        private Transform _rightArmTransform;
        private Vector3 _rightArmBasePose;
        private Vector3 _rightArmGrabberPose = new Vector3(-75f, 0f, 0f);
        private Vector3 _rightArmMapPose = new Vector3(-55f, -20f, 15f);
        private Transform _grabberOrb;
        private Light _grabberLight;
        /// <summary>
        /// Full grabber light intensity at claw lerp 1. It is floored at 0.8 when read from the
        /// source light.
        /// </summary>
        private float _grabberLightBaseIntensity = 1.2f;
        private Transform _grabberClawParent;
        private Transform[] _grabberClawChildren;
        private Transform _beamOriginTransform;
        private LineRenderer _beamLineRenderer;
        private Material _beamMaterial;
        /// <summary>
        /// The per-renderer hurt-tint copies BindRenderersToEnemyHealth made, destroyed with the
        /// disguise.
        /// </summary>
        private readonly List<Material> _hurtTintMaterials = new List<Material>();
        /// <summary>
        /// Texture offset change per second for the beam material, scaled by dt when applied.
        /// </summary>
        private Vector2 _beamScrollSpeed = new Vector2(-1.5f, 0f);
        /// <summary>
        /// Smoothed control point of the beam curve. A value of Vector3.zero, or a disabled beam,
        /// makes the next frame take the raw point instead of easing toward it.
        /// </summary>
        private Vector3 _beamMidSmooth;
        /// <summary>
        /// Arm swing phase in radians. It only advances while moving, so the arms resume from where
        /// they stopped.
        /// </summary>
        private float _armSwingPhase;
        private float _clawSpinAngle;
        /// <summary>
        /// Progress of claw, orb and light from 0 to 1; _mapLerp does the same for the map. Both
        /// move at fixed rates rather than easing exponentially.
        /// </summary>
        private float _grabClawLerp;
        private GameObject _flashlightRoot;
        private Light _flashlightLight;
        private Behaviour _flashlightHalo;
        private float _flashlightBaseIntensity = 1.5f;
        private GameObject _mapVisualRoot;
        private float _mapLerp;
        private EnemyRigidbody _enemyRb;
        /// <summary>
        /// Enemy hierarchy root. Colliders under it are ignored by ground probes and name tag
        /// occlusion checks, so the enemy never stands on or hides behind itself.
        /// </summary>
        private Transform _selfRoot;
        private Transform _headLookAtTransform;
        /// <summary>
        /// Point a health-grab effect attaches to; TryGetHealthGrabPose supplies the fallbacks when
        /// it is null.
        /// </summary>
        private Transform _healthGrabAnchor;
        /// <summary>
        /// Name tag object. It is parented to the world-space UI rather than to this enemy.
        /// </summary>
        private GameObject _nameplateGo;
        private TextMeshProUGUI _nameplateText;
        private RectTransform _nameplateRect;
        /// <summary>
        /// Offset read from the name prefab's private positionOffset and added to the canvas
        /// position every frame.
        /// </summary>
        private Vector3 _nameplatePosOffset;
        /// <summary>
        /// _nameFollowTarget holds the smoothed horizontal position at foot height and
        /// _nameFollowTargetY the smoothed height above the feet. They ease at different rates and
        /// are summed in UpdateNameplate.
        /// </summary>
        private Vector3 _nameFollowTarget;
        private float _nameFollowTargetY;
        private bool _hasNameFollowTarget;
        /// <summary>
        /// Name tag timing. Checks run every 0.25 s and a sighting adds 0.25 to the total. The
        /// total clears after 0.5 s with no sighting, and a total of 1 keeps the name showing for
        /// 0.5 s.
        /// </summary>
        private float _nameCheckTimer;
        private float _nameShowTimer;
        private float _nameShowTimeTotal;
        private float _nameShowTimeTotalResetTimer;
        private LayerMask _nameObstructMask;
        private string _basePlayerName = string.Empty;
        private string _currentDisguiseSteamId = string.Empty;
        /// <summary>
        /// Random offset into the Perlin noise, redrawn in 0..100 for each disguise, so different
        /// mimics twitch out of step.
        /// </summary>
        private float _headTwitchSeed;
        /// <summary>
        /// Previous position, used to turn this object's per-frame displacement into a velocity.
        /// </summary>
        private Vector3 _lastSamplePos;
        private Vector3 _smoothedPlanarVelocity;
        /// <summary>
        /// Last frame's smoothed velocity. UpdateLeanAndTilt takes the difference against it to
        /// estimate acceleration.
        /// </summary>
        private Vector3 _prevPlanarVelocity;
        /// <summary>
        /// On peers other than the master, the last meaningful sampled velocity and how long it is
        /// still held. This bridges frames where the sampled displacement drops to near zero.
        /// </summary>
        private Vector3 _lastClientNonZeroVel;
        private float _clientVelHoldTimer;
        /// <summary>
        /// Rendered pose of the rig, eased toward the ground-snapped enemy position instead of
        /// copying it. _hasVisualPose says it has been seeded.
        /// </summary>
        private Vector3 _visualWorldPosition;
        private Quaternion _visualWorldRotation = Quaternion.identity;
        private bool _hasVisualPose;
        /// <summary>
        /// Written by every ResolveGroundedPosition call and read for the Falling parameter.
        /// </summary>
        private bool _isGrounded = true;
        /// <summary>
        /// Previous frame's sprint state, so the sprint impulse trigger fires only on the rising
        /// edge.
        /// </summary>
        private bool _wasSprinting;
        private LayerMask _groundMask;
        /// <summary>
        /// Reused hit buffer for ground probes. A probe with more than 16 hits only considers the
        /// 16 stored.
        /// </summary>
        private readonly RaycastHit[] _groundHits = new RaycastHit[16];

        /// <summary>
        /// Hashed once; each is checked against _availableAnimParams before it is set.
        /// </summary>
        private static readonly int AnimMoving = Animator.StringToHash("Moving");
        private static readonly int AnimSprinting = Animator.StringToHash("Sprinting");
        private static readonly int AnimSprintingImpulse = Animator.StringToHash("SprintingImpulse");
        private static readonly int AnimCrouching = Animator.StringToHash("Crouching");
        private static readonly int AnimCrawling = Animator.StringToHash("Crawling");
        private static readonly int AnimSliding = Animator.StringToHash("Sliding");
        private static readonly int AnimTurning = Animator.StringToHash("Turning");
        private static readonly int AnimGrabbing = Animator.StringToHash("Grabbing");
        private static readonly int AnimTumbling = Animator.StringToHash("Tumbling");
        private static readonly int AnimTumblingMove = Animator.StringToHash("TumblingMove");
        private static readonly int AnimJumping = Animator.StringToHash("Jumping");
        private static readonly int AnimFalling = Animator.StringToHash("Falling");

        /// <summary>
        /// Component types removed from the cloned avatar and all its children before it is made
        /// active. The list covers the player-driven animation scripts, cosmetics, network view,
        /// grab beam and audio.
        /// </summary>
        private static readonly Type[] DisguiseTypesToStrip =
        {
            typeof(PlayerAvatarVisuals), typeof(PlayerAvatarTalkAnimation), typeof(PlayerEyes),
            typeof(PlayerAvatarRightArm), typeof(PlayerAvatarLeftArm), typeof(PlayerAvatarEyelids),
            typeof(PlayerExpression), typeof(PlayerCosmetics), typeof(PlayerCrown),
            typeof(PlayerMaterial), typeof(PlayerSpringImpulse), typeof(PlayerAvatarAudioLowpassLogic),
            typeof(PhysGrabBeam), typeof(PhotonView), typeof(AudioSource)
        };

        /// <summary>
        /// Identifier of the current disguise target as returned by RepoReflection, set on each
        /// ApplyDisguise.
        /// </summary>
        public string CurrentDisguiseSteamId => _currentDisguiseSteamId;
        /// <summary>
        /// True as soon as a rig exists; HasActiveDisguise further requires a seeded pose.
        /// </summary>
        public bool HasDisguise => _visualRoot != null;

        /// <summary>
        /// Caches the rigidbody, the self-exclusion root and the layer masks used by every later
        /// ground probe and occlusion check.
        /// </summary>
        private void Awake()
        {
            _enemyRb = GetComponent<EnemyRigidbody>();
            EnemyParent enemyParent = GetComponentInParent<EnemyParent>();
            // Without an EnemyParent, the scene root of this object serves as the self-exclusion
            // root.
            _selfRoot = enemyParent != null ? enemyParent.transform : transform.root;
            // LayerMask.GetMask returns 0 when none of the named layers exist, so the probe then
            // falls back to Default alone.
            int groundMask = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default");
            }
            _groundMask = groundMask;
            // Vision obstruction layers minus Player, so a player standing between the camera and
            // the mimic does not suppress the name tag.
            _nameObstructMask = SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
        }

        /// <summary>
        /// Builds the disguise from the target's current avatar. It returns with no change when the
        /// target or its visuals are null. Otherwise the previous disguise is always cleared first,
        /// so two calls in a row replace the rig rather than stacking rigs.
        /// </summary>
        public void ApplyDisguise(PlayerAvatar target)
        {
            if (target == null || target.playerAvatarVisuals == null)
            {
                return;
            }

            ClearDisguise();

            // Identity and name are read before cloning; the name later feeds the name tag.
            _currentDisguiseSteamId = RepoReflection.GetPlayerSteamId(target);
            _basePlayerName = RepoReflection.GetPlayerName(target);
            _headTwitchSeed = UnityEngine.Random.Range(0f, 100f);

            // Cloning under an inactive parent keeps the copied player scripts from receiving
            // Awake or OnEnable before they are stripped.
            GameObject holder = new GameObject("MimicVisualStaging");
            holder.SetActive(false);

            try
            {
                // Instantiate copies the live avatar including its current bone rotations;
                // SetupGrabBeam later returns those to neutral.
                GameObject clone = Instantiate(target.playerAvatarVisuals.gameObject, holder.transform);
                clone.name = "MimicPlayerRig";

                // Order matters: references are read from the player scripts before
                // StripPlayerScriptsAndPhysics destroys those scripts. The Transforms and spring
                // settings captured here survive the strip.
                ExtractRigReferences(clone);
                StripPlayerScriptsAndPhysics(clone);

                // Parented with worldPositionStays false and reset to identity, so the rig sits
                // exactly on this object until the first placement step overrides its world pose.
                clone.transform.SetParent(transform, false);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                clone.transform.localScale = Vector3.one;
                clone.SetActive(true);

                // Layer and renderer settings are applied after activation. The animator setup
                // needs an active hierarchy to rebind and expose its parameters.
                ForceRenderersVisible(clone);
                InitializeAnimatorAndCacheParameters();
                // Besides building the beam, SetupGrabBeam returns the copied bones to neutral
                // rotations and hides the claw, orb and light.
                SetupGrabBeam(target, clone);
                SetupFlashlight(target, clone);
                SetupMapTool(target, clone);
                AttachAnimationEventBridge(target);
                CreatePlayerNameplate();
                BindRenderersToEnemyHealth(clone);

                // The health-grab anchor is the clone's counterpart of the player's follow
                // transform, matched by hierarchy path and name. Without one, the first non-null
                // of body top up, body top side and lean is used.
                Transform healthGrabTransform = target.healthGrab != null ? target.healthGrab.followTransform : null;
                _healthGrabAnchor = healthGrabTransform != null ? FindMatchingTransform(target.playerAvatarVisuals.transform, healthGrabTransform, clone.transform) : null;
                if (_healthGrabAnchor == null)
                {
                    _healthGrabAnchor = _bodyTopUpTransform ?? _bodyTopSideTransform ?? _leanTransform;
                }

                // _visualRoot is assigned last, so UpdateVisuals and HasDisguise only see a fully
                // built rig. The pose is seeded from a ground probe at this object's position, so
                // the first frame does not ease in from the origin.
                _visualRoot = clone;
                _lastSamplePos = transform.position;
                _visualWorldPosition = ResolveGroundedPosition(transform.position);
                _visualWorldRotation = transform.rotation;
                _visualRoot.transform.position = _visualWorldPosition;
                _visualRoot.transform.rotation = _visualWorldRotation;
                _hasVisualPose = true;
            }
            finally
            {
                // After a successful build only the empty staging object is left under the holder.
                // If a step throws before the rig is reparented, the partly built clone is
                // destroyed along with it.
                Destroy(holder);
            }
        }

        /// <summary>
        /// Destroys everything ApplyDisguise created and nulls every cached reference, which leaves
        /// the per-frame steps nothing to drive. The name tag lives under the world-space UI parent
        /// rather than under this object, so it has to be destroyed explicitly.
        /// </summary>
        public void ClearDisguise()
        {
            if (_visualRoot != null)
            {
                Destroy(_visualRoot);
                _visualRoot = null;
            }

            if (_flashlightRoot != null)
            {
                Destroy(_flashlightRoot);
                _flashlightRoot = null;
            }
            _flashlightLight = null;
            _flashlightHalo = null;

            if (_mapVisualRoot != null)
            {
                Destroy(_mapVisualRoot);
                _mapVisualRoot = null;
            }
            _mapLerp = 0f;

            if (_nameplateGo != null)
            {
                Destroy(_nameplateGo);
                _nameplateGo = null;
            }
            _nameplateText = null;
            _nameplateRect = null;
            _nameplatePosOffset = Vector3.zero;
            _hasNameFollowTarget = false;
            _nameCheckTimer = 0f;
            _nameShowTimer = 0f;
            _nameShowTimeTotal = 0f;
            _nameShowTimeTotalResetTimer = 0f;

            // The beam material was created with new Material and is not destroyed with the rig
            // GameObject, so it is destroyed here, as are the hurt-tint copies. The line renderer
            // itself goes with _visualRoot.
            if (_beamMaterial != null)
            {
                Destroy(_beamMaterial);
                _beamMaterial = null;
            }
            for (int i = 0; i < _hurtTintMaterials.Count; i++)
            {
                Destroy(_hurtTintMaterials[i]);
            }
            _hurtTintMaterials.Clear();
            _beamLineRenderer = null;

            // Parameter hashes belong to the old controller; clearing them makes UpdateAnimator
            // cache them again for the next one.
            _availableAnimParams.Clear();
            _loggedAnimReady = false;
            _animator = null;
            _headUpTransform = null;
            _bodyTopUpTransform = null;
            _headSideTransform = null;
            _bodyTopSideTransform = null;
            _headLookAtTransform = null;
            _healthGrabAnchor = null;
            _leanTransform = null;
            _tiltTransform = null;
            _legTwistTransform = null;
            _jawTransform = null;
            _eyeLeft = null;
            _eyeRight = null;
            _pupilLeft = null;
            _pupilRight = null;
            _eyeSpringLeft = null;
            _eyeSpringRight = null;
            _headSideSteer = 0f;
            _eyeSaccadeTimer = 0f;
            _eyeSaccadeOffset = Vector2.zero;
            _leftArmTransform = null;
            _rightArmTransform = null;
            _grabberOrb = null;
            _grabberLight = null;
            _grabberClawParent = null;
            _grabberClawChildren = null;
            _beamOriginTransform = null;
            _grabClawLerp = 0f;
            _lastClientNonZeroVel = Vector3.zero;
            _clientVelHoldTimer = 0f;
            _hasVisualPose = false;
            _wasSprinting = false;
        }

        /// <summary>
        /// Per-frame entry point; it returns at once when there is no rig. The flags and targets
        /// come from the caller. The three speed references scale animator playback and some
        /// thresholds.
        /// </summary>
        public void UpdateVisuals(
            bool sprinting,
            bool crouching,
            bool grabbing,
            bool stunned,
            bool lookingAtMap,
            bool tumbleDiving,
            float tumbleDiveProgress,
            Vector3 lookTarget,
            Vector3 grabTarget,
            float voiceLoudness,
            float walkSpeedRef,
            float sprintSpeedRef,
            float crouchSpeedRef,
            Vector3 navAgentVelocity)
        {
            if (_visualRoot == null)
            {
                return;
            }

            // dt is floored so the divisions below never see zero, for example on a paused frame.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);

            // Velocity is sampled from this object's own displacement, flattened to the horizontal
            // plane. For example, 0.05 moved in a 1/60 s frame gives 3 per second.
            Vector3 sampledDelta = transform.position - _lastSamplePos;
            _lastSamplePos = transform.position;
            Vector3 sampledVelocity = new Vector3(sampledDelta.x, 0f, sampledDelta.z) / dt;
            
            // Teleport guard: reset if sampled velocity exceeds 15 m/s (teleport or spawn jump).
            if (sampledVelocity.sqrMagnitude > 225f)
            {
                sampledVelocity = Vector3.zero;
                _lastClientNonZeroVel = Vector3.zero;
                _visualWorldPosition = ResolveGroundedPosition(transform.position);
            }

            Vector3 navVelocityPlanar = new Vector3(navAgentVelocity.x, 0f, navAgentVelocity.z);

            Vector3 targetVelocity;
            // On the master or in single player, the navigation velocity is the target whenever it
            // exceeds 0.05 (0.0025 squared). Otherwise a stunned body uses the sampled motion
            // capped at 10, and anything else settles to zero.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                targetVelocity = navVelocityPlanar.sqrMagnitude > 0.0025f
                    ? navVelocityPlanar
                    : (stunned ? Vector3.ClampMagnitude(sampledVelocity, 10f) : Vector3.zero);
            }
            else
            {
                // Other peers only have sampled motion. Any speed above 0.2 (0.04 squared) is
                // stored, capped at the larger of 8 and 1.4 times the sprint reference, and held
                // for 0.14 s. With a sprint reference of 7 the cap is 9.8; with 5 it stays 8.
                if (sampledVelocity.sqrMagnitude > 0.04f)
                {
                    _lastClientNonZeroVel = Vector3.ClampMagnitude(sampledVelocity, Mathf.Max(8f, sprintSpeedRef * 1.4f));
                    _clientVelHoldTimer = 0.14f;
                }
                else if (_clientVelHoldTimer > 0f)
                {
                    _clientVelHoldTimer -= dt;
                }
                else
                {
                    // Once the hold runs out with no new movement, the target drops to zero.
                    _lastClientNonZeroVel = Vector3.zero;
                }
                targetVelocity = _lastClientNonZeroVel;
            }

            // The previous smoothed value is saved before updating, so UpdateLeanAndTilt can
            // estimate acceleration from the difference.
            _prevPlanarVelocity = _smoothedPlanarVelocity;
            // Easing that does not depend on frame rate. At 60 fps the factor is 1 - e^(-14/60) ≈
            // 0.21, so about 21% of the remaining gap closes each frame and roughly 95% within
            // 0.21 s.
            float velocityLerpT = 1f - Mathf.Exp(-14f * dt);
            _smoothedPlanarVelocity = Vector3.Lerp(_smoothedPlanarVelocity, targetVelocity, velocityLerpT);

            float planarSpeed = _smoothedPlanarVelocity.magnitude;
            // Being held by a grabber also counts as ragdoll, so the rig follows the rigidbody
            // instead of the ground-snapped path. The field is read through reflection with false
            // as the default.
            bool ragdollGrabbed = _enemyRb != null &&
                                  RepoReflection.Get(RepoReflection.EnemyRigidbodyGrabbed, _enemyRb, false);
            bool ragdollMode = stunned || ragdollGrabbed;

            // Placement runs first because it produces yawDeltaRate, the turn speed in degrees per
            // second that the animator, head, eyes and arms all read. Map-looking is passed on
            // only when no grab, stun or dive overrides it.
            UpdateBodyPlacementAndRotation(dt, planarSpeed, ragdollMode, tumbleDiving, tumbleDiveProgress, lookTarget, out float yawDeltaRate);
            UpdateAnimator(planarSpeed, yawDeltaRate, sprinting, crouching, grabbing, stunned, tumbleDiving, walkSpeedRef, sprintSpeedRef, crouchSpeedRef);
            UpdateLeanAndTilt(dt, planarSpeed, sprinting, crouchSpeedRef);
            UpdateHeadAndJaw(dt, planarSpeed, yawDeltaRate, lookingAtMap && !grabbing && !stunned && !tumbleDiving, lookTarget, voiceLoudness);
            UpdateEyes(dt, planarSpeed, yawDeltaRate, grabbing, stunned || tumbleDiving, lookingAtMap && !grabbing, lookTarget, grabTarget);
            UpdateArmsAndBeam(dt, planarSpeed, yawDeltaRate, lookTarget, sprinting, grabbing, stunned, lookingAtMap, tumbleDiving, grabTarget);
            UpdateNameplate(dt);
        }

        /// <summary>
        /// Copies bone and tool references from the player scripts on the cloned rig into fields.
        /// It falls back to searching the children for an Animator or talk animation when the
        /// visuals component or its private fields are missing.
        /// </summary>
        private void ExtractRigReferences(GameObject rigRoot)
        {
            PlayerAvatarVisuals visuals = rigRoot.GetComponent<PlayerAvatarVisuals>();
            if (visuals != null)
            {
                _headUpTransform = visuals.headUpTransform;
                _bodyTopUpTransform = visuals.bodyTopUpTransform;
                _headSideTransform = visuals.headSideTransform;
                _bodyTopSideTransform = visuals.bodyTopSideTransform;
                // Falls back to the head-up bone; UpdateNameplate follows this transform.
                _headLookAtTransform = visuals.headLookAtTransform != null ? visuals.headLookAtTransform : _headUpTransform;
                _leanTransform = visuals.leanTransform;
                _tiltTransform = visuals.tiltTransform;
                _legTwistTransform = visuals.legTwistTransform;
                // The private animator field is read through reflection first, then found by a
                // search that includes inactive children.
                _animator = RepoReflection.Get<Animator>(RepoReflection.PlayerAvatarVisualsAnimator, visuals, null) ?? rigRoot.GetComponentInChildren<Animator>(true);

                PlayerAvatarTalkAnimation talk = RepoReflection.Get<PlayerAvatarTalkAnimation>(RepoReflection.PlayerAvatarVisualsTalkAnim, visuals, null) ?? rigRoot.GetComponentInChildren<PlayerAvatarTalkAnimation>(true);
                if (talk != null && talk.objectToRotate != null)
                {
                    _jawTransform = talk.objectToRotate.transform;
                    // The talk limit may be signed, so its magnitude is clamped: 60 becomes 45 and
                    // 5 becomes 16.
                    _maxJawAngle = Mathf.Clamp(Mathf.Abs(talk.rotationMaxAngle), 16f, 45f);
                }

                if (visuals.playerEyes != null)
                {
                    _eyeLeft = visuals.playerEyes.eyeLeft;
                    _eyeRight = visuals.playerEyes.eyeRight;
                    _pupilLeft = visuals.playerEyes.pupilLeft;
                    _pupilRight = visuals.playerEyes.pupilRight;
                    _eyeSpringLeft = CloneEyeSpring(visuals.playerEyes.springQuaternionLeft);
                    _eyeSpringRight = CloneEyeSpring(visuals.playerEyes.springQuaternionRight);
                }
            }
            else
            {
                _animator = rigRoot.GetComponentInChildren<Animator>(true);
            }

            PlayerAvatarRightArm rightArm = rigRoot.GetComponentInChildren<PlayerAvatarRightArm>(true);
            if (rightArm != null)
            {
                _rightArmTransform = rightArm.rightArmTransform;
                _rightArmBasePose = rightArm.basePose;
                _rightArmGrabberPose = rightArm.grabberPose;
                // A zero map or flashlight pose counts as unset and is replaced by the default.
                _rightArmMapPose = rightArm.mapPose != Vector3.zero ? rightArm.mapPose : new Vector3(-55f, -20f, 15f);
                _grabberOrb = rightArm.grabberOrb;
                _grabberLight = rightArm.grabberLight;
                if (_grabberLight != null)
                {
                    // The floor keeps the orb light visible even if the source light was dim or
                    // off when cloned.
                    _grabberLightBaseIntensity = Mathf.Max(0.8f, _grabberLight.intensity);
                }
                _grabberClawParent = rightArm.grabberClawParent;
                _grabberClawChildren = rightArm.grabberClawChildren;
                // The beam starts from the orb when there is one, otherwise from the claw parent,
                // otherwise from the arm bone.
                _beamOriginTransform = _grabberOrb != null ? _grabberOrb : (_grabberClawParent != null ? _grabberClawParent : _rightArmTransform);
            }

            PlayerAvatarLeftArm leftArm = rigRoot.GetComponentInChildren<PlayerAvatarLeftArm>(true);
            if (leftArm != null)
            {
                _leftArmTransform = leftArm.leftArmTransform;
                _leftArmBasePose = leftArm.basePose;
                _leftArmFlashlightPose = leftArm.flashlightPose != Vector3.zero ? leftArm.flashlightPose : new Vector3(-60f, 0f, 0f);
            }
        }

        /// <summary>
        /// Returns the copied bones to neutral and hides the claw, orb and light. It then builds a
        /// 16-point world-space line renderer for the beam, styled from the target's own beam when
        /// one can be found. The line starts disabled; UpdateArmsAndBeam enables and shapes it.
        /// </summary>
        private void SetupGrabBeam(PlayerAvatar target, GameObject rigRoot)
        {
            // Reset locomotion/eye rotations back to neutral so we can lerp from a clean state.
            if (_headUpTransform != null)
            {
                _headUpTransform.localRotation = Quaternion.identity;
            }
            if (_bodyTopUpTransform != null)
            {
                _bodyTopUpTransform.localRotation = Quaternion.identity;
            }
            if (_headSideTransform != null)
            {
                _headSideTransform.localRotation = Quaternion.identity;
            }
            if (_bodyTopSideTransform != null)
            {
                _bodyTopSideTransform.localRotation = Quaternion.identity;
            }
            if (_leanTransform != null)
            {
                _leanTransform.localRotation = Quaternion.identity;
            }
            if (_tiltTransform != null)
            {
                _tiltTransform.localRotation = Quaternion.identity;
            }
            if (_legTwistTransform != null)
            {
                _legTwistTransform.localRotation = Quaternion.identity;
            }
            if (_jawTransform != null)
            {
                _jawTransform.localRotation = Quaternion.identity;
            }
            if (_eyeLeft != null)
            {
                _eyeLeft.localRotation = Quaternion.identity;
            }
            if (_eyeRight != null)
            {
                _eyeRight.localRotation = Quaternion.identity;
            }
            if (_pupilLeft != null)
            {
                _pupilLeft.localScale = Vector3.one;
            }
            if (_pupilRight != null)
            {
                _pupilRight.localScale = Vector3.one;
            }
            _headSideSteer = 0f;
            _eyeSaccadeTimer = 0f;
            _eyeSaccadeOffset = Vector2.zero;

            // Reset arms/beam transforms.
            if (_leftArmTransform != null)
            {
                _leftArmTransform.localRotation = Quaternion.Euler(_leftArmBasePose);
            }
            if (_rightArmTransform != null)
            {
                _rightArmTransform.localRotation = Quaternion.Euler(_rightArmBasePose);
            }
            if (_grabberClawParent != null)
            {
                // Zero scale plus an inactive object keeps the claw unseen until _grabClawLerp
                // grows it.
                _grabberClawParent.localScale = Vector3.zero;
                _grabberClawParent.gameObject.SetActive(false);
            }
            if (_grabberOrb != null)
            {
                _grabberOrb.localScale = Vector3.zero;
            }
            if (_grabberLight != null)
            {
                _grabberLight.intensity = 0f;
            }

            // The source beam is searched under the physics grabber first, then anywhere under the
            // avatar.
            PhysGrabBeam originalBeam = null;
            if (target != null)
            {
                if (target.physGrabber != null)
                {
                    originalBeam = target.physGrabber.GetComponentInChildren<PhysGrabBeam>(true);
                }
                if (originalBeam == null)
                {
                    originalBeam = target.GetComponentInChildren<PhysGrabBeam>(true);
                }
            }

            GameObject beamObj = new GameObject("MimicGrabBeam");
            beamObj.transform.SetParent(rigRoot.transform, false);
            LineRenderer line = beamObj.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // The position count sets the curve's resolution; UpdateArmsAndBeam reads
            // positionCount rather than assuming 16.
            line.positionCount = 16;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;

            if (originalBeam != null && originalBeam.lineRenderer != null)
            {
                LineRenderer src = originalBeam.lineRenderer;
                if (src.sharedMaterial != null)
                {
                    // A private copy of the shared material lets the mimic scroll its texture
                    // offset without moving the target player's beam.
                    _beamMaterial = new Material(src.sharedMaterial);
                    line.material = _beamMaterial;
                }
                line.startWidth = src.startWidth;
                line.endWidth = src.endWidth;
                line.widthCurve = src.widthCurve;
                line.colorGradient = src.colorGradient;
                line.textureMode = src.textureMode;
                line.numCapVertices = src.numCapVertices;

                // Scroll speed prefers the stored original, then the current value, then the fixed
                // default, skipping any that are zero.
                _beamScrollSpeed = originalBeam.originalScrollSpeed != Vector2.zero
                    ? originalBeam.originalScrollSpeed
                    : (originalBeam.scrollSpeed != Vector2.zero ? originalBeam.scrollSpeed : new Vector2(-1.5f, 0f));
            }
            else
            {
                // Without a source beam, a fallback material and a yellow, partly transparent
                // gradient are used. If the shader is not found, no material is assigned.
                Shader lineShader = Shader.Find("Sprites/Default");
                if (lineShader != null)
                {
                    _beamMaterial = new Material(lineShader);
                    line.material = _beamMaterial;
                }
                line.startWidth = 0.045f;
                line.endWidth = 0.025f;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.85f, 0.2f), 0f), new GradientColorKey(new Color(1f, 0.95f, 0.55f), 1f) },
                    new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.65f, 1f) });
                line.colorGradient = gradient;
            }

            line.enabled = false;
            _beamLineRenderer = line;
        }

        /// <summary>
        /// Clones the target's flashlight under an inactive staging object, strips its behaviour
        /// and forces it visible and lit. It hangs the copy on the clone's counterpart of the
        /// flashlight's follow transform, or on the left arm when there is none. It returns without
        /// a flashlight when neither anchor exists.
        /// </summary>
        private void SetupFlashlight(PlayerAvatar target, GameObject rigRoot)
        {
            if (target == null || target.flashlightController == null)
            {
                return;
            }

            FlashlightController sourceFlashlightController = target.flashlightController;
            Transform sourceAvatarRoot = target.playerAvatarVisuals != null ? target.playerAvatarVisuals.transform : null;
            Transform clonedAnchor = FindMatchingTransform(sourceAvatarRoot, sourceFlashlightController.FollowTransformClient, rigRoot.transform)
                                     ?? _leftArmTransform;
            if (clonedAnchor == null)
            {
                return;
            }

            GameObject stagingRoot = new GameObject("MimicFlashStaging");
            stagingRoot.SetActive(false);
            try
            {
                GameObject flashlightClone = Instantiate(sourceFlashlightController.gameObject, stagingRoot.transform);
                flashlightClone.name = "MimicFlashlight";

                FlashlightController cloneController = flashlightClone.GetComponent<FlashlightController>();
                if (cloneController != null)
                {
                    // The separate shadow mesh is removed unless it is the same object as the
                    // visible mesh, because destroying that object would remove the flashlight
                    // body itself.
                    if (cloneController.meshShadows != null &&
                        (cloneController.mesh == null || cloneController.meshShadows.gameObject != cloneController.mesh.gameObject))
                    {
                        DestroyImmediate(cloneController.meshShadows.gameObject);
                    }

                    // Hidden or shrunken parts carried over from the player's current state are
                    // reset, so the copy shows in full.
                    if (cloneController.hideTransform != null)
                    {
                        cloneController.hideTransform.gameObject.SetActive(true);
                        cloneController.hideTransform.localScale = Vector3.one;
                        cloneController.hideTransform.localPosition = Vector3.zero;
                        cloneController.hideTransform.localRotation = Quaternion.identity;
                    }

                    if (cloneController.clickTransform != null)
                    {
                        cloneController.clickTransform.gameObject.SetActive(true);
                        cloneController.clickTransform.localScale = Vector3.one;
                    }

                    if (cloneController.mesh != null)
                    {
                        cloneController.mesh.gameObject.SetActive(true);
                        cloneController.mesh.enabled = true;
                    }

                    // The Light is captured here, before StripNonVisualPropComponents; it is a
                    // built-in component rather than a MonoBehaviour, so it survives the strip
                    // below.
                    _flashlightLight = cloneController.spotlight;
                    _flashlightHalo = cloneController.halo;
                }
                else
                {
                    _flashlightLight = flashlightClone.GetComponentInChildren<Light>(true);
                }

                // Base intensity comes from the source controller's private field when above 0.05,
                // otherwise from the light's current intensity when above 0.05, otherwise 1.5.
                float sourceBase = RepoReflection.Get(RepoReflection.FlashlightControllerBaseIntensity, sourceFlashlightController, 0f);
                _flashlightBaseIntensity = sourceBase > 0.05f ? sourceBase : (_flashlightLight != null && _flashlightLight.intensity > 0.05f ? _flashlightLight.intensity : 1.5f);

                StripNonVisualPropComponents(flashlightClone);
                ForceRenderersVisible(flashlightClone);

                // When the anchor fell back to the left arm, the follow transform's local position
                // and rotation are reused as the offset from the arm. A matched anchor already is
                // the follow point, so the clone sits at its origin.
                if (clonedAnchor == _leftArmTransform && sourceFlashlightController.FollowTransformClient != null)
                {
                    flashlightClone.transform.SetParent(clonedAnchor, false);
                    flashlightClone.transform.localPosition = sourceFlashlightController.FollowTransformClient.localPosition;
                    flashlightClone.transform.localRotation = sourceFlashlightController.FollowTransformClient.localRotation;
                    flashlightClone.transform.localScale = Vector3.one;
                }
                else
                {
                    flashlightClone.transform.SetParent(clonedAnchor, false);
                    flashlightClone.transform.localPosition = Vector3.zero;
                    flashlightClone.transform.localRotation = Quaternion.identity;
                    flashlightClone.transform.localScale = Vector3.one;
                }
                // Activation comes after the strip and under the final parent, so no stripped
                // component ever runs on the copy.
                flashlightClone.SetActive(true);

                if (_flashlightLight != null)
                {
                    _flashlightLight.gameObject.SetActive(true);
                    _flashlightLight.enabled = true;
                    _flashlightLight.intensity = _flashlightBaseIntensity;
                }
                if (_flashlightHalo != null)
                {
                    _flashlightHalo.enabled = true;
                }

                _flashlightRoot = flashlightClone;
            }
            finally
            {
                // Destroying the staging object only removes the empty holder, because the
                // flashlight has been moved out from under it.
                Destroy(stagingRoot);
            }
        }

        /// <summary>
        /// Builds a wrapper on the clone's map anchor, or on the right arm, and moves only the
        /// map's visual transform into it. The rest of the cloned map tool stays under the staging
        /// object and is destroyed with it. The wrapper starts at zero scale and inactive;
        /// UpdateArmsAndBeam shows it by scaling with _mapLerp.
        /// </summary>
        private void SetupMapTool(PlayerAvatar target, GameObject rigRoot)
        {
            if (target == null || target.mapToolController == null)
            {
                return;
            }

            MapToolController sourceMapToolController = target.mapToolController;
            Transform sourceAvatarRoot = target.playerAvatarVisuals != null ? target.playerAvatarVisuals.transform : null;
            Transform clonedParentAnchor = FindMatchingTransform(sourceAvatarRoot, sourceMapToolController.FollowTransformClient, rigRoot.transform)
                                           ?? _rightArmTransform;
            if (clonedParentAnchor == null)
            {
                return;
            }

            GameObject stagingRoot = new GameObject("MimicMapStaging");
            stagingRoot.SetActive(false);
            try
            {
                GameObject mapClone = Instantiate(sourceMapToolController.gameObject, stagingRoot.transform);
                mapClone.name = "MimicMapTool";

                MapToolController cloneController = mapClone.GetComponent<MapToolController>();
                // Without a controller or visual transform, the whole clone is treated as the
                // visual.
                Transform cloneVisual = cloneController != null && cloneController.VisualTransform != null ? cloneController.VisualTransform : mapClone.transform;

                if (cloneController != null)
                {
                    if (cloneController.LocalShadowsParent != null)
                    {
                        // DestroyImmediate removes the shadows now, so the strip and the renderer
                        // pass below never find its children.
                        DestroyImmediate(cloneController.LocalShadowsParent);
                    }

                    if (cloneController.DisplayMesh != null && sourceMapToolController.DisplayMaterialClient != null)
                    {
                        // The display gets the source's client material as it is, without a copy.
                        cloneController.DisplayMesh.material = sourceMapToolController.DisplayMaterialClient;
                    }

                    if (cloneController.HideTransform != null)
                    {
                        cloneController.HideTransform.gameObject.SetActive(true);
                        cloneController.HideTransform.localScale = Vector3.one;
                    }
                }

                // The visual's local pose inside the source tool is saved and reapplied under the
                // wrapper, so it keeps the same offset from the follow point.
                Vector3 savedLocalPos = sourceMapToolController.VisualTransform != null ? sourceMapToolController.VisualTransform.localPosition : Vector3.zero;
                Quaternion savedLocalRot = sourceMapToolController.VisualTransform != null ? sourceMapToolController.VisualTransform.localRotation : Quaternion.identity;

                GameObject wrapperRoot = new GameObject("MimicMapWrapper");
                if (clonedParentAnchor == _rightArmTransform && sourceMapToolController.FollowTransformClient != null)
                {
                    wrapperRoot.transform.SetParent(clonedParentAnchor, false);
                    wrapperRoot.transform.localPosition = sourceMapToolController.FollowTransformClient.localPosition;
                    wrapperRoot.transform.localRotation = sourceMapToolController.FollowTransformClient.localRotation;
                }
                else
                {
                    wrapperRoot.transform.SetParent(clonedParentAnchor, false);
                    wrapperRoot.transform.localPosition = Vector3.zero;
                    wrapperRoot.transform.localRotation = Quaternion.identity;
                }

                cloneVisual.gameObject.SetActive(true);
                StripNonVisualPropComponents(cloneVisual.gameObject);
                ForceRenderersVisible(cloneVisual.gameObject);

                cloneVisual.SetParent(wrapperRoot.transform, false);
                cloneVisual.localPosition = savedLocalPos;
                cloneVisual.localRotation = savedLocalRot;
                cloneVisual.localScale = Vector3.one;

                wrapperRoot.transform.localScale = Vector3.zero;
                wrapperRoot.SetActive(false);

                _mapVisualRoot = wrapperRoot;
                _mapLerp = 0f;
            }
            finally
            {
                Destroy(stagingRoot);
            }
        }

        /// <summary>
        /// Finds the clone's counterpart of a transform in the source hierarchy. When the target
        /// lies under sourceRoot, the path from the target up to the root is recorded as names and
        /// sibling indices, then walked down the clone: by name first, by sibling index when the
        /// name is missing. If that fails or ends on the clone root, the first transform under the
        /// clone with exactly the same name is returned, root included. It returns null when
        /// nothing matches or the target is null.
        /// </summary>
        private static Transform FindMatchingTransform(Transform sourceRoot, Transform sourceTarget, Transform clonedRoot)
        {
            if (sourceTarget == null || clonedRoot == null)
            {
                return null;
            }

            if (sourceRoot != null && sourceTarget.IsChildOf(sourceRoot))
            {
                List<int> siblingIndices = new List<int>();
                List<string> names = new List<string>();
                Transform current = sourceTarget;
                while (current != null && current != sourceRoot)
                {
                    siblingIndices.Add(current.GetSiblingIndex());
                    names.Add(current.name);
                    current = current.parent;
                }

                Transform resolved = clonedRoot;
                // The lists were built target-first, so the walk runs from the last entry back to
                // the target. For a target at root/Arm/Hand, names holds [Hand, Arm] and the loop
                // resolves Arm, then Hand.
                for (int i = names.Count - 1; i >= 0 && resolved != null; i--)
                {
                    Transform nextChild = resolved.Find(names[i]);
                    if (nextChild == null && siblingIndices[i] >= 0 && siblingIndices[i] < resolved.childCount)
                    {
                        nextChild = resolved.GetChild(siblingIndices[i]);
                    }
                    resolved = nextChild;
                }

                // Ending on the clone root means the path was empty, which happens when the target
                // is the source root itself; the name search then takes over.
                if (resolved != null && resolved != clonedRoot)
                {
                    return resolved;
                }
            }

            string targetName = sourceTarget.name;
            Transform[] all = clonedRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform candidate = all[i];
                if (candidate != null && string.Equals(candidate.name, targetName, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes colliders, rigidbodies, audio, network views and then every remaining
        /// MonoBehaviour from a prop and its children. Transforms, renderers, lights and other
        /// built-in components stay. DestroyImmediate removes them now rather than at the end of
        /// the frame, so none of them runs once the prop is activated.
        /// </summary>
        private static void StripNonVisualPropComponents(GameObject propRoot)
        {
            if (propRoot == null)
            {
                return;
            }

            foreach (Collider col in propRoot.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    DestroyImmediate(col);
                }
            }

            foreach (Rigidbody rb in propRoot.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb != null)
                {
                    DestroyImmediate(rb);
                }
            }

            foreach (AudioSource src in propRoot.GetComponentsInChildren<AudioSource>(true))
            {
                if (src != null)
                {
                    DestroyImmediate(src);
                }
            }

            foreach (PhotonView pview in propRoot.GetComponentsInChildren<PhotonView>(true))
            {
                if (pview != null)
                {
                    DestroyImmediate(pview);
                }
            }

            foreach (MonoBehaviour mb in propRoot.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb != null)
                {
                    DestroyImmediate(mb);
                }
            }
        }

        /// <summary>
        /// Root motion is off because the placement code owns the rig's position. AlwaysAnimate
        /// keeps the pose updating while the rig is off-screen.
        /// </summary>
        private void InitializeAnimatorAndCacheParameters()
        {
            if (_animator == null)
            {
                return;
            }

            _animator.enabled = true;
            _animator.applyRootMotion = false;
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animator.keepAnimatorStateOnDisable = true;
            // Rebind plus a zero-length update make the controller initialize so its parameters
            // can be read. When the hierarchy is inactive this is skipped, and UpdateAnimator
            // caches the parameters later.
            if (_animator.gameObject.activeInHierarchy)
            {
                _animator.Rebind();
                _animator.Update(0f);
                CacheAnimatorParameters();
            }
        }

        /// <summary>
        /// Rebuilds the parameter hash set from the controller. It returns without change when the
        /// animator is disabled or not yet initialized.
        /// </summary>
        private void CacheAnimatorParameters()
        {
            if (_animator == null || !_animator.isActiveAndEnabled || !_animator.isInitialized)
            {
                return;
            }

            _availableAnimParams.Clear();
            foreach (AnimatorControllerParameter p in _animator.parameters)
            {
                _availableAnimParams.Add(p.nameHash);
            }

            // Logs once per disguise, and only after some parameters were found.
            if (!_loggedAnimReady && _availableAnimParams.Count > 0)
            {
                _loggedAnimReady = true;
                string controllerName = _animator.runtimeAnimatorController != null ? _animator.runtimeAnimatorController.name : "null";
                MimicPlugin.Log?.LogInfo($"[MimicVisualController] Animator ready with {_availableAnimParams.Count} parameters (controller={controllerName}).");
            }
        }

        /// <summary>
        /// Puts a MimicAnimationEventBridge on the animator's own GameObject, reusing one if
        /// present, and initializes it with the source avatar. Unity delivers animation events to
        /// components on the animator's object.
        /// </summary>
        private void AttachAnimationEventBridge(PlayerAvatar sourceAvatar)
        {
            if (_animator == null)
            {
                return;
            }

            MimicAnimationEventBridge bridge = _animator.gameObject.GetComponent<MimicAnimationEventBridge>()
                                               ?? _animator.gameObject.AddComponent<MimicAnimationEventBridge>();
            bridge.Initialize(sourceAvatar);
        }

        /// <summary>
        /// Removes the listed types, then all colliders and rigidbodies, then any remaining
        /// MonoBehaviour whose type name starts with Player or contains Cosmetic or LowPass. The
        /// last pass catches player scripts not named in the list. Everything goes through
        /// DestroyImmediate, so nothing stripped is still attached when the rig activates.
        /// </summary>
        private static void StripPlayerScriptsAndPhysics(GameObject rigRoot)
        {
            foreach (Type t in DisguiseTypesToStrip)
            {
                Component[] comps = rigRoot.GetComponentsInChildren(t, true);
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] != null)
                    {
                        DestroyImmediate(comps[i]);
                    }
                }
            }

            foreach (Collider col in rigRoot.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    DestroyImmediate(col);
                }
            }

            foreach (Rigidbody rb in rigRoot.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb != null)
                {
                    DestroyImmediate(rb);
                }
            }

            foreach (MonoBehaviour mb in rigRoot.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null)
                {
                    continue;
                }
                string typeName = mb.GetType().Name;
                if (typeName.StartsWith("Player", StringComparison.Ordinal) ||
                    typeName.Contains("Cosmetic") ||
                    typeName.Contains("LowPass"))
                {
                    DestroyImmediate(mb);
                }
            }
        }

        /// <summary>
        /// Moves every object in the hierarchy to layer 0, Unity's Default layer, and turns every
        /// renderer on with shadow casting. This way no part keeps a layer or renderer state copied
        /// from the source.
        /// </summary>
        private static void ForceRenderersVisible(GameObject rigRoot)
        {
            Transform[] all = rigRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null)
                {
                    all[i].gameObject.layer = 0;
                }
            }

            Renderer[] renderers = rigRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                renderer.enabled = true;
                renderer.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        /// <summary>
        /// Creates a copy of the game's player name tag under the world-space UI parent, but only
        /// when the config option is on and a name was read. The component that would position it
        /// is destroyed after its text and private positionOffset are taken, so UpdateNameplate
        /// drives the tag and OnDisable hides it. The text starts fully transparent and the
        /// visibility timers start at zero.
        /// </summary>
        private void CreatePlayerNameplate()
        {
            if (!MimicConfig.ShowFakeNameplate.Value || string.IsNullOrEmpty(_basePlayerName))
            {
                return;
            }

            WorldSpaceUIParent uiParent = WorldSpaceUIParent.instance;
            if (uiParent == null || uiParent.playerNamePrefab == null)
            {
                return;
            }

            GameObject nameObject = Instantiate(uiParent.playerNamePrefab, uiParent.transform);
            nameObject.name = $"MimicPlayerName_{_basePlayerName}";

            WorldSpaceUIPlayerName worldUi = nameObject.GetComponent<WorldSpaceUIPlayerName>();
            if (worldUi != null)
            {
                // positionOffset is private on the WorldSpaceUIChild base type, so it is read with
                // Harmony's AccessTools. If the field is missing or not a Vector3, the offset
                // stays zero.
                FieldInfo offsetField = AccessTools.Field(typeof(WorldSpaceUIChild), "positionOffset");
                if (offsetField != null)
                {
                    object offsetValue = offsetField.GetValue(worldUi);
                    if (offsetValue is Vector3 offset)
                    {
                        _nameplatePosOffset = offset;
                    }
                }
                _nameplateText = worldUi.text;
                DestroyImmediate(worldUi);
            }

            if (_nameplateText == null)
            {
                _nameplateText = nameObject.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            _nameplateRect = nameObject.GetComponent<RectTransform>();

            if (_nameplateText != null)
            {
                _nameplateText.text = _basePlayerName;
                _nameplateText.color = new Color(1f, 1f, 1f, 0f);
            }

            _nameplateGo = nameObject;
            _hasNameFollowTarget = false;
            _nameCheckTimer = 0f;
            _nameShowTimer = 0f;
            _nameShowTimeTotal = 0f;
            _nameShowTimeTotalResetTimer = 0f;
        }

        /// <summary>
        /// Replaces the enemy health's renderer and material lists with the rig's renderers, so the
        /// hurt tint shows on the disguise. Particle renderers are skipped. Each distinct shared
        /// material gets one instance set to the hurt color, and later renderers with the same
        /// shared material reuse that instance, so materials shared in the source stay shared. It
        /// does nothing when any of the three lists can't be read.
        /// </summary>
        private void BindRenderersToEnemyHealth(GameObject rigRoot)
        {
            // Health is looked up on this object first, then on its parents.
            EnemyHealth health = GetComponent<EnemyHealth>() ?? GetComponentInParent<EnemyHealth>();
            if (health == null)
            {
                return;
            }

            List<Renderer> enemyRenderers = RepoReflection.Get<List<Renderer>>(RepoReflection.EnemyHealthRenderers, health, null);
            List<Material> sharedMaterials = RepoReflection.Get<List<Material>>(RepoReflection.EnemyHealthSharedMaterials, health, null);
            List<Material> instancedMaterials = RepoReflection.Get<List<Material>>(RepoReflection.EnemyHealthInstancedMaterials, health, null);
            if (enemyRenderers == null || sharedMaterials == null || instancedMaterials == null)
            {
                return;
            }

            enemyRenderers.Clear();
            sharedMaterials.Clear();
            instancedMaterials.Clear();

            int hurtColorPropertyId = RepoReflection.Get(RepoReflection.EnemyHealthMaterialHurtColor, health, 0);
            Color hurtColorValue = RepoReflection.Get<Color>(RepoReflection.EnemyHealthHurtColor, health, default);

            Renderer[] allRenderers = rigRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < allRenderers.Length; i++)
            {
                Renderer ren = allRenderers[i];
                if (ren == null || ren is ParticleSystemRenderer)
                {
                    continue;
                }

                enemyRenderers.Add(ren);

                Material originalMaterial = ren.sharedMaterial;
                int sharedIndex = sharedMaterials.IndexOf(originalMaterial);
                if (sharedIndex >= 0)
                {
                    ren.sharedMaterial = instancedMaterials[sharedIndex];
                    continue;
                }

                // A renderer with a null material is still registered in the renderer list but
                // adds no material entries.
                if (originalMaterial != null)
                {
                    sharedMaterials.Add(originalMaterial);
                    // Reading .material makes a per-renderer instance in Unity. Its color
                    // property, identified by the int id read from health, is set to the hurt
                    // color.
                    Material instanced = ren.material;
                    instanced.SetColor(hurtColorPropertyId, hurtColorValue);
                    instancedMaterials.Add(instanced);
                    _hurtTintMaterials.Add(instanced);
                }
            }
        }

        /// <summary>
        /// Casts straight down from 0.95 above the point for 3 units, so ground from 0.95 above to
        /// 2.05 below is found. Triggers and the enemy's own colliders are ignored, and the nearest
        /// hit is kept because RaycastNonAlloc results are not ordered. It returns the input with
        /// the hit's height, or the input unchanged when nothing was hit.
        /// </summary>
        private Vector3 ResolveGroundedPosition(Vector3 position)
        {
            int hitCount = Physics.RaycastNonAlloc(
                position + Vector3.up * 0.95f,
                Vector3.down,
                _groundHits,
                3f,
                _groundMask,
                QueryTriggerInteraction.Ignore);

            float bestDistance = float.MaxValue;
            float bestHitY = position.y;
            bool groundedThisFrame = false;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _groundHits[i];
                if (hit.collider == null)
                {
                    continue;
                }
                if (_selfRoot != null && hit.collider.transform.IsChildOf(_selfRoot))
                {
                    continue;
                }
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    bestHitY = hit.point.y;
                    groundedThisFrame = true;
                }
            }

            _isGrounded = groundedThisFrame;
            if (!groundedThisFrame)
            {
                return position;
            }

            return new Vector3(position.x, bestHitY, position.z);
        }

        /// <summary>
        /// Moves the smoothed pose toward its target and writes it, plus any dive offset, to the
        /// rig. It also returns how fast the yaw changed this frame.
        /// </summary>
        private void UpdateBodyPlacementAndRotation(
            float dt,
            float planarSpeed,
            bool ragdollMode,
            bool tumbleDiving,
            float tumbleDiveProgress,
            Vector3 lookTarget,
            out float yawDeltaRate)
        {
            // Seeds the pose when it is unset, taking the ground height and this object's
            // rotation.
            if (!_hasVisualPose)
            {
                _visualWorldPosition = ResolveGroundedPosition(transform.position);
                _visualWorldRotation = transform.rotation;
                _hasVisualPose = true;
            }

            float prevYaw = _visualWorldRotation.eulerAngles.y;

            // In ragdoll mode the rig tracks the enemy rigidbody's full position and rotation,
            // tilt included. At 60 fps that closes about 28% and 23% of the gap per frame.
            if (ragdollMode && _enemyRb != null)
            {
                float positionLerp = 1f - Mathf.Exp(-20f * dt);
                float rotationLerp = 1f - Mathf.Exp(-16f * dt);
                _visualWorldPosition = Vector3.Lerp(_visualWorldPosition, _enemyRb.transform.position, positionLerp);
                _visualWorldRotation = Quaternion.Slerp(_visualWorldRotation, _enemyRb.transform.rotation, rotationLerp);
            }
            else
            {
                Vector3 desiredGrounded = ResolveGroundedPosition(transform.position);
                // A gap over 2.5 snaps instead of easing, so spawns and teleports don't slide
                // across the level. Height eases more slowly than horizontal motion, which softens
                // steps.
                if (Vector3.SqrMagnitude(desiredGrounded - _visualWorldPosition) > 2.5f * 2.5f)
                {
                    _visualWorldPosition = desiredGrounded;
                }
                else
                {
                    float xzLerp = 1f - Mathf.Exp(-24f * dt);
                    float yLerp = 1f - Mathf.Exp(-18f * dt);
                    _visualWorldPosition.x = Mathf.Lerp(_visualWorldPosition.x, desiredGrounded.x, xzLerp);
                    _visualWorldPosition.z = Mathf.Lerp(_visualWorldPosition.z, desiredGrounded.z, xzLerp);
                    _visualWorldPosition.y = Mathf.Lerp(_visualWorldPosition.y, desiredGrounded.y, yLerp);
                }

                Vector3 desiredForward = Vector3.zero;
                // Facing follows movement above 0.14. Otherwise it turns toward the look target,
                // unless the target is within 0.2 horizontally, in which case the current facing
                // is kept.
                if (planarSpeed > 0.14f)
                {
                    desiredForward = _smoothedPlanarVelocity.normalized;
                }
                else
                {
                    Vector3 toLook = lookTarget - transform.position;
                    toLook.y = 0f;
                    if (toLook.sqrMagnitude > 0.04f)
                    {
                        desiredForward = toLook.normalized;
                    }
                }

                if (desiredForward.sqrMagnitude > 0.001f)
                {
                    Quaternion desiredRotation = Quaternion.LookRotation(desiredForward, Vector3.up);
                    // Turns faster while moving (rate 13) than when idly facing a target (rate
                    // 7.5).
                    float rotationSpeed = planarSpeed > 0.14f ? 13f : 7.5f;
                    float rotationLerp = 1f - Mathf.Exp(-rotationSpeed * dt);
                    _visualWorldRotation = Quaternion.Slerp(_visualWorldRotation, desiredRotation, rotationLerp);
                }
            }

            float tumbleDivePitch = 0f;
            float tumbleDiveYOffset = 0f;
            // Dive curve over progress 0..1. Height rises on a half sine to 0.34 at 0.225 and is
            // back to zero at 0.45. Forward pitch ramps from 0 to 72 degrees by 0.2, holds until
            // 0.72, then returns to 0 at 1. At 0.1, for example, pitch is 36 and height is
            // 0.34·sin(0.222π) ≈ 0.22.
            if (tumbleDiving && !ragdollMode)
            {
                float p = Mathf.Clamp01(tumbleDiveProgress);
                if (p < 0.45f)
                {
                    tumbleDiveYOffset = Mathf.Sin((p / 0.45f) * Mathf.PI) * 0.34f;
                }
                if (p < 0.2f)
                {
                    tumbleDivePitch = Mathf.Lerp(0f, 72f, p / 0.2f);
                }
                else if (p < 0.72f)
                {
                    tumbleDivePitch = 72f;
                }
                else
                {
                    tumbleDivePitch = Mathf.Lerp(72f, 0f, (p - 0.72f) / 0.28f);
                }
            }

            // The dive offset and pitch are applied only to the rig and not stored in the smoothed
            // pose, so they vanish as soon as diving stops.
            _visualRoot.transform.position = _visualWorldPosition + Vector3.up * tumbleDiveYOffset;
            _visualRoot.transform.rotation = _visualWorldRotation * Quaternion.Euler(tumbleDivePitch, 0f, 0f);

            // Yaw rate comes from the smoothed rotation without the dive pitch. DeltaAngle wraps,
            // so a move from 350 to 10 degrees counts as +20, which is 1200 degrees per second at
            // 60 fps.
            float currentYaw = _visualWorldRotation.eulerAngles.y;
            yawDeltaRate = Mathf.DeltaAngle(prevYaw, currentYaw) / dt;
        }

        /// <summary>
        /// Maps the movement state onto the controller's booleans and playback speed. Parameters
        /// are cached here lazily if InitializeAnimatorAndCacheParameters could not do it. Stun and
        /// dive block the other states and drive Tumbling.
        /// </summary>
        private void UpdateAnimator(
            float planarSpeed,
            float turnRate,
            bool sprinting,
            bool crouching,
            bool grabbing,
            bool stunned,
            bool tumbleDiving,
            float walkSpeedRef,
            float sprintSpeedRef,
            float crouchSpeedRef)
        {
            if (_animator == null)
            {
                return;
            }

            if (_availableAnimParams.Count == 0 && _animator.isActiveAndEnabled && _animator.isInitialized)
            {
                CacheAnimatorParameters();
            }

            bool blockedState = stunned || tumbleDiving;
            bool moving = planarSpeed > 0.12f;
            bool actuallySprinting = moving && sprinting && !crouching && !blockedState;

            // The impulse trigger fires only on the frame sprinting begins.
            if (actuallySprinting && !_wasSprinting && _availableAnimParams.Contains(AnimSprintingImpulse))
            {
                _animator.SetTrigger(AnimSprintingImpulse);
            }
            _wasSprinting = actuallySprinting;

            SetAnimBool(AnimMoving, moving && !blockedState);
            SetAnimBool(AnimSprinting, actuallySprinting);
            SetAnimBool(AnimCrouching, crouching && !blockedState);
            // Crawling, sliding and jumping are always set false here.
            SetAnimBool(AnimCrawling, false);
            SetAnimBool(AnimSliding, false);
            SetAnimBool(AnimJumping, false);
            // Turning in place plays when idle and the body yaws faster than 30 degrees per
            // second.
            SetAnimBool(AnimTurning, !moving && !blockedState && Mathf.Abs(turnRate) > 30f);
            SetAnimBool(AnimGrabbing, grabbing && !blockedState);
            SetAnimBool(AnimTumbling, blockedState);
            SetAnimBool(AnimTumblingMove, tumbleDiving && planarSpeed > 0.45f);
            SetAnimBool(AnimFalling, !_isGrounded && !blockedState);

            // Playback speed is 0.9 in a dive, 0.7 when stunned and 1 when idle. Otherwise it is
            // speed over the matching reference, clamped. A crouch at 1.2 with reference 1 plays
            // at 1.2; a walk at 2 with reference 4 gives 0.5, clamped up to 0.8. The references
            // are floored at 0.6, 2 and 1, so tiny values can't inflate the ratio.
            if (blockedState)
            {
                _animator.speed = tumbleDiving ? 0.9f : 0.7f;
                return;
            }

            if (!moving)
            {
                _animator.speed = 1f;
                return;
            }

            if (crouching)
            {
                _animator.speed = Mathf.Clamp(planarSpeed / Mathf.Max(0.6f, crouchSpeedRef), 0.8f, 1.35f);
                return;
            }
            if (actuallySprinting)
            {
                _animator.speed = Mathf.Clamp(planarSpeed / Mathf.Max(2f, sprintSpeedRef), 0.85f, 1.35f);
                return;
            }

            _animator.speed = Mathf.Clamp(planarSpeed / Mathf.Max(1f, walkSpeedRef), 0.8f, 1.35f);
        }

        /// <summary>
        /// Does nothing for hashes absent from the cached set, which includes every call made
        /// before the parameters are cached.
        /// </summary>
        private void SetAnimBool(int hash, bool value)
        {
            if (_availableAnimParams.Contains(hash))
            {
                _animator.SetBool(hash, value);
            }
        }

        /// <summary>
        /// Acceleration is the change in smoothed velocity over dt, turned into the rig's local
        /// frame. Forward acceleration pitches the lean bone by 0.22 degrees per unit up to 3.5,
        /// and sideways acceleration rolls it by -0.25 per unit up to 4. Speeding up forward at 10
        /// per second squared gives a 2.2 degree pitch.
        /// </summary>
        private void UpdateLeanAndTilt(float dt, float planarSpeed, bool sprinting, float crouchSpeedRef)
        {
            if (_leanTransform != null)
            {
                Vector3 accel = (_smoothedPlanarVelocity - _prevPlanarVelocity) / dt;
                Vector3 accelLocal = _visualRoot.transform.InverseTransformDirection(accel);

                float rollLean = Mathf.Clamp(-accelLocal.x * 0.25f, -4f, 4f);
                Quaternion targetLean = Quaternion.Euler(
                    Mathf.Clamp(accelLocal.z * 0.22f, -3.5f, 3.5f),
                    0f,
                    rollLean);

                _leanTransform.localRotation = Quaternion.Slerp(_leanTransform.localRotation, targetLean, Mathf.Clamp01(dt * 10f));
            }

            if (_tiltTransform != null)
            {
                // Forward tilt is 7.5 degrees when sprinting above 0.35, and 3 when faster than
                // the larger of 0.25 and half the crouch reference. Otherwise it is 0.
                float speedPitch = planarSpeed > 0.35f && sprinting ? 7.5f : (planarSpeed > Mathf.Max(0.25f, crouchSpeedRef * 0.5f) ? 3f : 0f);
                Quaternion targetTilt = Quaternion.Euler(speedPitch, 0f, 0f);
                _tiltTransform.localRotation = Quaternion.Slerp(_tiltTransform.localRotation, targetTilt, Mathf.Clamp01(dt * 9f));
            }

            if (_legTwistTransform != null)
            {
                // Leg twist is eased back to neutral every frame; nothing else turns it.
                _legTwistTransform.localRotation = Quaternion.Slerp(_legTwistTransform.localRotation, Quaternion.identity, Mathf.Clamp01(dt * 10f));
            }
        }

        /// <summary>
        /// Computes a yaw and a pitch toward the look target and splits each, so the head bone
        /// takes half and the upper body a quarter. It also opens the jaw with voice loudness.
        /// Looking at the map replaces both angles with fixed values of 8 yaw and 24 pitch.
        /// </summary>
        private void UpdateHeadAndJaw(
            float dt,
            float planarSpeed,
            float yawDeltaRate,
            bool lookingAtMap,
            Vector3 lookTarget,
            float voiceLoudness)
        {
            float glitchIntensity = MimicConfig.UncannyGlitchIntensity.Value;
            bool moving = planarSpeed > 0.20f;

            float activeHeadSideYaw = 0f;
            if (lookingAtMap)
            {
                activeHeadSideYaw = 8f;
            }
            else
            {
                Transform headRef = _headSideTransform != null ? _headSideTransform : _visualRoot.transform;
                Vector3 toLook = lookTarget - headRef.position;
                toLook.y = 0f;
                if (toLook.sqrMagnitude > 0.01f)
                {
                    // While moving, targets more than 85 degrees off the body's forward are
                    // ignored. The yaw is then capped at 26, plus a steer lead of 0.12 times the
                    // turn rate capped at 18, with the sum capped at 32. Idle, the head follows up
                    // to 40: a target 60 degrees to the right gives 40, so the head turns 20 and
                    // the upper body 10.
                    float signedYaw = Vector3.SignedAngle(_visualRoot.transform.forward, toLook.normalized, Vector3.up);
                    if (moving)
                    {
                        float targetYaw = Mathf.Abs(signedYaw) > 85f ? 0f : Mathf.Clamp(signedYaw, -26f, 26f);
                        float steerTarget = Mathf.Clamp(yawDeltaRate * 0.12f, -18f, 18f);
                        _headSideSteer = Mathf.Lerp(_headSideSteer, steerTarget, Mathf.Clamp01(dt * 12f));
                        activeHeadSideYaw = Mathf.Clamp(targetYaw + _headSideSteer, -32f, 32f);
                    }
                    else
                    {
                        _headSideSteer = Mathf.Lerp(_headSideSteer, 0f, Mathf.Clamp01(dt * 10f));
                        activeHeadSideYaw = Mathf.Clamp(signedYaw, -40f, 40f);
                    }
                }
            }

            if (glitchIntensity > 0.01f)
            {
                // The glitch twitch adds Perlin noise of up to ±2.5 degrees times the configured
                // intensity. It is skipped when the intensity is 0.01 or less.
                float twitchNoise = (Mathf.PerlinNoise(Time.time * 3.8f + _headTwitchSeed, 0.3f) - 0.5f) * 5f * glitchIntensity;
                activeHeadSideYaw += twitchNoise;
            }

            if (_headSideTransform != null)
            {
                Quaternion target = Quaternion.Euler(0f, activeHeadSideYaw * 0.5f, 0f);
                _headSideTransform.localRotation = Quaternion.Slerp(_headSideTransform.localRotation, target, Mathf.Clamp01(dt * 12f));
            }
            if (_bodyTopSideTransform != null)
            {
                Quaternion target = Quaternion.Euler(0f, activeHeadSideYaw * 0.25f, 0f);
                _bodyTopSideTransform.localRotation = Quaternion.Slerp(_bodyTopSideTransform.localRotation, target, Mathf.Clamp01(dt * 12f));
            }

            float activeHeadUpPitch = 0f;
            if (lookingAtMap)
            {
                activeHeadUpPitch = 24f;
            }
            else
            {
                Transform upRef = _headUpTransform != null ? _headUpTransform : _visualRoot.transform;
                Vector3 toLook = lookTarget - upRef.position;
                float horizontalDist = new Vector2(toLook.x, toLook.z).magnitude;
                if (horizontalDist > 0.05f)
                {
                    Vector3 tgtDirFlat = new Vector3(toLook.x, 0f, toLook.z).normalized;
                    // While moving, pitch is only taken from targets in front; a target behind
                    // leaves the head level.
                    if (!moving || Vector3.Dot(tgtDirFlat, _visualRoot.transform.forward) > 0f)
                    {
                        // This is the negative of the elevation angle, since a positive X rotation
                        // pitches down. The horizontal distance is floored at 0.25, so a target
                        // almost overhead does not spike. A target 1 up and 2 across gives -26.6,
                        // which lifts the head by 13.3 degrees.
                        activeHeadUpPitch = Mathf.Clamp(
                            -Mathf.Atan2(toLook.y, Mathf.Max(0.25f, horizontalDist)) * Mathf.Rad2Deg,
                            -35f,
                            35f);
                    }
                }
            }

            if (_headUpTransform != null)
            {
                Quaternion target = Quaternion.Euler(activeHeadUpPitch * 0.5f, 0f, 0f);
                _headUpTransform.localRotation = Quaternion.Slerp(_headUpTransform.localRotation, target, Mathf.Clamp01(dt * 12f));
            }
            if (_bodyTopUpTransform != null)
            {
                Quaternion target = Quaternion.Euler(activeHeadUpPitch * 0.25f, 0f, 0f);
                _bodyTopUpTransform.localRotation = Quaternion.Slerp(_bodyTopUpTransform.localRotation, target, Mathf.Clamp01(dt * 12f));
            }

            if (_jawTransform != null)
            {
                // Loudness is scaled by 2.2 and capped at 1, so 0.45 or more opens the jaw fully.
                // A loudness of 0.2 gives 0.44, about -14 degrees with the default 32 limit.
                float loudness = Mathf.Clamp01(voiceLoudness * 2.2f);
                float jawAngle = Mathf.Lerp(0f, -_maxJawAngle, loudness);
                Quaternion targetJaw = Quaternion.Euler(jawAngle, 0f, 0f);
                _jawTransform.localRotation = Quaternion.Slerp(_jawTransform.localRotation, targetJaw, Mathf.Clamp01(dt * 45f));
            }
        }

        /// <summary>
        /// Picks one gaze point for both eyes, in priority order. Stunned stares ahead and slightly
        /// up, map-looking watches the map, and grabbing watches the grab target. Turning faster
        /// than 25 degrees per second looks 32 degrees into the turn. Otherwise the look target is
        /// used, and only this last path runs the random glance timer.
        /// </summary>
        private void UpdateEyes(
            float dt,
            float planarSpeed,
            float yawDeltaRate,
            bool grabbing,
            bool stunned,
            bool lookingAtMap,
            Vector3 lookTarget,
            Vector3 grabTarget)
        {
            if (_eyeLeft == null && _eyeRight == null)
            {
                return;
            }

            Transform eyeFocusOrigin = _headUpTransform != null ? _headUpTransform : _visualRoot.transform;
            Vector3 rawGazeTarget;
            if (stunned)
            {
                rawGazeTarget = eyeFocusOrigin.position + _visualRoot.transform.forward * 4f + Vector3.up * 0.6f;
            }
            else if (lookingAtMap && _mapVisualRoot != null)
            {
                rawGazeTarget = _mapVisualRoot.transform.position;
            }
            else if (grabbing)
            {
                rawGazeTarget = grabTarget;
            }
            else if (Mathf.Abs(yawDeltaRate) > 25f)
            {
                float yawOnly = Mathf.Sign(yawDeltaRate) * 32f;
                Vector3 dirAcross = Quaternion.Euler(0f, yawOnly, 0f) * _visualRoot.transform.forward;
                rawGazeTarget = eyeFocusOrigin.position + dirAcross * 5f;
            }
            else
            {
                Vector3 headToTarget = lookTarget - eyeFocusOrigin.position;
                Vector3 flatDir = new Vector3(headToTarget.x, 0f, headToTarget.z);
                // While moving, a look target behind or beside the body (dot under 0.05) is
                // swapped for a point 6 ahead.
                if (planarSpeed > 0.2f && flatDir.sqrMagnitude > 0.04f)
                {
                    float forwardDot = Vector3.Dot(flatDir.normalized, _visualRoot.transform.forward);
                    if (forwardDot < 0.05f)
                    {
                        rawGazeTarget = eyeFocusOrigin.position + _visualRoot.transform.forward * 6f;
                    }
                    else
                    {
                        rawGazeTarget = lookTarget;
                    }
                }
                else
                {
                    rawGazeTarget = lookTarget;
                }

                // Every 1.1 to 2.5 seconds a new offset is drawn, up to 8 degrees sideways and 5
                // vertically, and it rotates the gaze direction around the head.
                _eyeSaccadeTimer -= dt;
                if (_eyeSaccadeTimer <= 0f)
                {
                    _eyeSaccadeTimer = UnityEngine.Random.Range(1.1f, 2.5f);
                    _eyeSaccadeOffset = new Vector2(
                        UnityEngine.Random.Range(-8f, 8f),
                        UnityEngine.Random.Range(-5f, 5f));
                }

                Vector3 toGaze = rawGazeTarget - eyeFocusOrigin.position;
                // The rotated gaze is placed at least 1.5 from the head, so a very close target
                // still gives a stable eye direction.
                float gazeDist = Mathf.Max(1.5f, toGaze.magnitude);
                if (gazeDist > 0.5f)
                {
                    Quaternion saccadeOffset = Quaternion.Euler(_eyeSaccadeOffset.y, _eyeSaccadeOffset.x, 0f);
                    rawGazeTarget = eyeFocusOrigin.position + (saccadeOffset * toGaze.normalized) * gazeDist;
                }
            }

            DriveSingleEye(_eyeLeft, _eyeSpringLeft, rawGazeTarget, dt);
            DriveSingleEye(_eyeRight, _eyeSpringRight, rawGazeTarget, dt);
        }

        /// <summary>
        /// Aims one eye at a world point. The direction goes through SemiFunc.ClampDirection with
        /// the parent's forward and 42, and is made relative to the eye's parent. Its X and Y Euler
        /// angles are then normalized to ±180 and clamped to ±28 and ±40. The spring eases the eye
        /// there when present; otherwise a plain slerp at rate 18 does. Missing eyes, eyes without
        /// a parent and targets within 0.02 are skipped.
        /// </summary>
        private static void DriveSingleEye(Transform eye, SpringQuaternion spring, Vector3 focusWorld, float dt)
        {
            if (eye == null || eye.parent == null)
            {
                return;
            }

            Vector3 toTarget = focusWorld - eye.position;
            if (toTarget.sqrMagnitude < 0.0004f)
            {
                return;
            }

            Quaternion desiredWorldRot = Quaternion.LookRotation(
                SemiFunc.ClampDirection(toTarget.normalized, eye.parent.forward, 42f),
                eye.parent.up);
            Quaternion desiredLocalRot = Quaternion.Inverse(eye.parent.rotation) * desiredWorldRot;

            Vector3 localEulerRaw = desiredLocalRot.eulerAngles;
            float localPitch = NormalizeSignedAngle(localEulerRaw.x);
            float localYaw = NormalizeSignedAngle(localEulerRaw.y);

            localPitch = Mathf.Clamp(localPitch, -28f, 28f);
            localYaw = Mathf.Clamp(localYaw, -40f, 40f);

            Quaternion targetLocal = Quaternion.Euler(localPitch, localYaw, 0f);
            if (spring != null)
            {
                eye.localRotation = SemiFunc.SpringQuaternionGet(spring, targetLocal, dt);
            }
            else
            {
                eye.localRotation = Quaternion.Slerp(eye.localRotation, targetLocal, Mathf.Clamp01(dt * 18f));
            }
        }

        /// <summary>
        /// Maps an angle into -180..180. For example, 350 becomes -10, and -200, which C# % leaves
        /// as -200, becomes 160.
        /// </summary>
        private static float NormalizeSignedAngle(float angle)
        {
            angle %= 360f;
            if (angle > 180f)
            {
                angle -= 360f;
            }
            if (angle < -180f)
            {
                angle += 360f;
            }
            return angle;
        }

        /// <summary>
        /// Builds a new spring with the source's settings, so the mimic's eye state is separate.
        /// Non-positive damping or speed, or a null source, falls back to 0.65 and 20.
        /// </summary>
        private static SpringQuaternion CloneEyeSpring(SpringQuaternion source)
        {
            SpringQuaternion spring = new SpringQuaternion();
            if (source != null)
            {
                spring.damping = source.damping > 0f ? source.damping : 0.65f;
                spring.speed = source.speed > 0f ? source.speed : 20f;
                spring.clamp = source.clamp;
                spring.maxAngle = source.maxAngle;
                spring.clampAdvanced = source.clampAdvanced;
                spring.clampX = source.clampX;
                spring.minAngleX = source.minAngleX;
                spring.maxAngleX = source.maxAngleX;
                spring.clampY = source.clampY;
                spring.minAngleY = source.minAngleY;
                spring.maxAngleY = source.maxAngleY;
                spring.clampZ = source.clampZ;
                spring.minAngleZ = source.minAngleZ;
                spring.maxAngleZ = source.maxAngleZ;
                spring.bounce = source.bounce;
            }
            else
            {
                spring.damping = 0.65f;
                spring.speed = 20f;
            }
            return spring;
        }

        /// <summary>
        /// Poses the arms and drives the tools from the same state. Stun or dive blocks everything,
        /// the left arm holds the flashlight, and the right arm grabs, holds the map or swings, in
        /// that priority.
        /// </summary>
        private void UpdateArmsAndBeam(
            float dt,
            float planarSpeed,
            float yawDeltaRate,
            Vector3 lookTarget,
            bool sprinting,
            bool grabbing,
            bool stunned,
            bool lookingAtMap,
            bool tumbleDiving,
            Vector3 grabTarget)
        {
            bool blocked = stunned || tumbleDiving;
            bool moving = planarSpeed > 0.14f && !blocked;
            if (moving)
            {
                // The swing phase runs at 7.8 radians per second when walking or 11.5 when
                // sprinting, with swings of 12 or 22 degrees. The right arm uses the negative, so
                // the arms move opposite each other. When walking, a full swing cycle lasts about
                // 0.8 s.
                _armSwingPhase += dt * (sprinting ? 11.5f : 7.8f);
            }
            float swingAngle = moving ? (Mathf.Sin(_armSwingPhase) * (sprinting ? 22f : 12f)) : 0f;

            // The flashlight shows whenever one was built and the body isn't stunned or diving.
            bool showFlashlight = !blocked && _flashlightRoot != null;

            if (_leftArmTransform != null)
            {
                Quaternion targetLeftRot;
                if (blocked)
                {
                    targetLeftRot = Quaternion.Euler(_leftArmBasePose + new Vector3(-25f, 0f, -15f));
                }
                else if (showFlashlight)
                {
                    float aimPitch = 0f;
                    Transform eyeOrigin = _headUpTransform != null ? _headUpTransform : _visualRoot.transform;
                    Vector3 toGaze = lookTarget - eyeOrigin.position;
                    float horizontal = new Vector2(toGaze.x, toGaze.z).magnitude;
                    if (horizontal > 0.1f)
                    {
                        // The flashlight arm follows 45% of the look elevation, capped at 22
                        // degrees, plus a small sway while moving.
                        aimPitch = Mathf.Clamp(-Mathf.Atan2(toGaze.y, horizontal) * Mathf.Rad2Deg * 0.45f, -22f, 22f);
                    }
                    float leftSway = moving ? (Mathf.Sin(_armSwingPhase) * (sprinting ? 4.5f : 2.5f)) : 0f;
                    targetLeftRot = Quaternion.Euler(_leftArmFlashlightPose + new Vector3(aimPitch + leftSway, 0f, 0f));
                }
                else
                {
                    targetLeftRot = Quaternion.Euler(_leftArmBasePose + new Vector3(swingAngle, 0f, 0f));
                }
                _leftArmTransform.localRotation = Quaternion.Slerp(_leftArmTransform.localRotation, targetLeftRot, Mathf.Clamp01(dt * 12f));
            }

            if (_flashlightLight != null)
            {
                if (_flashlightLight.enabled != showFlashlight)
                {
                    _flashlightLight.enabled = showFlashlight;
                }
                // Intensity is rewritten every frame, which restores the base value after a block
                // ends.
                _flashlightLight.intensity = showFlashlight ? _flashlightBaseIntensity : 0f;
            }
            if (_flashlightHalo != null)
            {
                if (_flashlightHalo.enabled != showFlashlight)
                {
                    _flashlightHalo.enabled = showFlashlight;
                }
            }

            bool grabActive = grabbing && !blocked;
            bool showMap = lookingAtMap && !grabActive && !blocked && _mapVisualRoot != null;

            // These are fixed rates: the claw takes 0.125 s to go fully in or out, and the map 1/7
            // s.
            _grabClawLerp = Mathf.MoveTowards(_grabClawLerp, grabActive ? 1f : 0f, dt * 8f);
            _mapLerp = Mathf.MoveTowards(_mapLerp, showMap ? 1f : 0f, dt * 7f);

            if (_mapVisualRoot != null)
            {
                // Below 0.01 the map is deactivated; above that, its scale equals the lerp.
                bool active = _mapLerp > 0.01f;
                if (_mapVisualRoot.activeSelf != active)
                {
                    _mapVisualRoot.SetActive(active);
                }
                if (active)
                {
                    _mapVisualRoot.transform.localScale = Vector3.one * _mapLerp;
                }
            }

            if (_rightArmTransform != null)
            {
                Quaternion targetRightRot;
                if (blocked)
                {
                    targetRightRot = Quaternion.Euler(_rightArmBasePose + new Vector3(-25f, 0f, 15f));
                }
                else if (grabActive)
                {
                    float grabPitch = 0f;
                    if (_beamOriginTransform != null)
                    {
                        Vector3 toGrabTarget = grabTarget - _beamOriginTransform.position;
                        float horizontal = new Vector2(toGrabTarget.x, toGrabTarget.z).magnitude;
                        // Grab pitch tracks 55% of the elevation from the beam origin to the grab
                        // target, capped at 25, with the horizontal distance floored at 0.25.
                        grabPitch = Mathf.Clamp(
                            -Mathf.Atan2(toGrabTarget.y, Mathf.Max(0.25f, horizontal)) * Mathf.Rad2Deg * 0.55f,
                            -25f,
                            25f);
                    }
                    targetRightRot = Quaternion.Euler(_rightArmGrabberPose + new Vector3(grabPitch, 0f, 0f));
                }
                else if (showMap)
                {
                    targetRightRot = Quaternion.Euler(_rightArmMapPose);
                }
                else
                {
                    targetRightRot = Quaternion.Euler(_rightArmBasePose + new Vector3(-swingAngle, 0f, 0f));
                }
                // Grab and map poses are reached faster (rate 14) than the others (rate 12).
                _rightArmTransform.localRotation = Quaternion.Slerp(_rightArmTransform.localRotation, targetRightRot, Mathf.Clamp01(dt * (grabActive || showMap ? 14f : 12f)));
            }

            if (_grabberClawParent != null)
            {
                bool active = _grabClawLerp > 0.01f;
                if (_grabberClawParent.gameObject.activeSelf != active)
                {
                    _grabberClawParent.gameObject.SetActive(active);
                }
                if (active)
                {
                    _grabberClawParent.localScale = Vector3.one * _grabClawLerp;
                    // The claw spins at 240 degrees per second while it is visible.
                    _clawSpinAngle += dt * 240f;
                    _grabberClawParent.localRotation = Quaternion.Euler(0f, 0f, _clawSpinAngle);
                }
            }
            if (_grabberOrb != null)
            {
                _grabberOrb.localScale = Vector3.one * _grabClawLerp;
            }
            if (_grabberLight != null)
            {
                // The orb light ramps up with the claw on the way in, but drops to zero at once
                // when the grab ends.
                _grabberLight.intensity = grabActive ? _grabberLightBaseIntensity * _grabClawLerp : 0f;
            }

            if (_beamLineRenderer != null)
            {
                // With no active grab or no beam origin the beam is hidden and the method ends
                // here; the beam is its last step.
                if (!grabActive || _beamOriginTransform == null)
                {
                    if (_beamLineRenderer.enabled)
                    {
                        _beamLineRenderer.enabled = false;
                    }
                    return;
                }

                Vector3 p1 = _beamOriginTransform.position;
                Vector3 p3 = grabTarget;
                float dist = Vector3.Distance(p1, p3);
                // The control point sits in front of the origin along the body's forward, by 45%
                // of the distance but at most 1.5, plus 0.05 up, so the beam bows out from the
                // hand. For a target 2 away, the point sits 0.9 ahead.
                Vector3 rawMid = p1 + _visualRoot.transform.forward * Mathf.Min(1.5f, dist * 0.45f) + Vector3.up * 0.05f;
                // Snapping when the beam was hidden keeps the curve from sweeping in from where
                // the last grab ended.
                if (_beamMidSmooth == Vector3.zero || !_beamLineRenderer.enabled)
                {
                    _beamMidSmooth = rawMid;
                }
                else
                {
                    _beamMidSmooth = Vector3.Lerp(_beamMidSmooth, rawMid, Mathf.Clamp01(dt * 16f));
                }

                int pointCount = _beamLineRenderer.positionCount;
                for (int i = 0; i < pointCount; i++)
                {
                    // Quadratic Bézier from origin to target through the smoothed control point; t
                    // runs from 0 to 1 in 15 equal steps over 16 points.
                    float t = i / (float)(pointCount - 1);
                    float oneMinusT = 1f - t;
                    Vector3 pos = oneMinusT * oneMinusT * p1
                                  + 2f * oneMinusT * t * _beamMidSmooth
                                  + t * t * p3;
                    _beamLineRenderer.SetPosition(i, pos);
                }

                if (_beamMaterial != null)
                {
                    // Scrolls the private material copy, scaled by frame time.
                    _beamMaterial.mainTextureOffset += _beamScrollSpeed * dt;
                }
                _beamLineRenderer.enabled = true;
            }
        }

        /// <summary>
        /// Shows the fake name tag under the same conditions as a player's. It appears only in the
        /// main game state, when not spectating, with the map closed and player names enabled. It
        /// also needs the camera's forward ray to have passed within 0.45 of the mimic's body on
        /// four unobstructed checks with no 0.5 s gap. It then fades in to half alpha and is kept
        /// placed above the head.
        /// </summary>
        private void UpdateNameplate(float dt)
        {
            if (_nameplateText == null || _nameplateRect == null)
            {
                return;
            }

            Camera cam = Camera.main;
            bool shouldShow = cam != null &&
                              SpectateCamera.instance == null &&
                              GameDirector.instance != null &&
                              GameDirector.instance.currentState == GameDirector.gameState.Main &&
                              (Map.Instance == null || !Map.Instance.Active) &&
                              GameplayManager.instance != null &&
                              RepoReflection.Get(RepoReflection.GameplayManagerPlayerNames, GameplayManager.instance, false);

            if (shouldShow)
            {
                _nameCheckTimer -= dt;
                if (_nameCheckTimer <= 0f)
                {
                    _nameCheckTimer = 0.25f;

                    Vector3 camPos = cam.transform.position;
                    // The camera ray is the 15-unit segment along its forward; the body is the
                    // vertical segment from 0.25 to 1.45 above the rig's feet.
                    Vector3 farPoint = camPos + cam.transform.forward * 15f;

                    Vector3 avatarFeetPos = _visualWorldPosition + Vector3.up * 0.25f;
                    Vector3 avatarHeadPos = _visualWorldPosition + Vector3.up * 1.45f;

                    ClosestPointsSegmentToSegment(camPos, farPoint, avatarFeetPos, avatarHeadPos, out Vector3 closestCameraRaySpot, out Vector3 closestAvatarSpot);

                    if ((closestCameraRaySpot - closestAvatarSpot).sqrMagnitude <= 0.45f * 0.45f)
                    {
                        Vector3 toAvatar = closestAvatarSpot - camPos;
                        float dist = toAvatar.magnitude;
                        // Checks closer than 0.25 count as unobstructed, and a hit on the enemy's
                        // own colliders is ignored.
                        bool obstructed = dist > 0.25f &&
                                          Physics.Raycast(camPos, toAvatar / dist, out RaycastHit visionHit, dist, _nameObstructMask, QueryTriggerInteraction.Ignore) &&
                                          (_selfRoot == null || !visionHit.collider.transform.IsChildOf(_selfRoot));
                        if (!obstructed)
                        {
                            _nameShowTimeTotal += 0.25f;
                            _nameShowTimeTotalResetTimer = 0.5f;

                            // The fourth sighting brings the total to 1.0 and starts a 0.5 s show
                            // timer; further sightings keep refreshing it.
                            if (_nameShowTimeTotal >= 1f)
                            {
                                _nameShowTimer = 0.5f;
                            }
                        }
                    }
                }
            }

            // With no sighting for 0.5 s the accumulated total drops to zero, so brief glances
            // never show the name.
            if (_nameShowTimeTotalResetTimer > 0f)
            {
                _nameShowTimeTotalResetTimer -= dt;
                if (_nameShowTimeTotalResetTimer <= 0f)
                {
                    _nameShowTimeTotal = 0f;
                }
            }

            if (!shouldShow || _nameShowTimer <= 0f)
            {
                // Fades out fast (rate 20) and in more slowly (rate 5), toward half alpha.
                _nameplateText.color = Color.Lerp(_nameplateText.color, new Color(1f, 1f, 1f, 0f), Mathf.Clamp01(dt * 20f));
            }
            else
            {
                _nameShowTimer -= dt;
                _nameplateText.color = Color.Lerp(_nameplateText.color, new Color(1f, 1f, 1f, 0.5f), Mathf.Clamp01(dt * 5f));
            }

            // The text is disabled once it is nearly transparent, and placement is skipped.
            bool visible = cam != null && _nameplateText.color.a > 0.005f;
            if (_nameplateText.enabled != visible)
            {
                _nameplateText.enabled = visible;
            }
            if (!visible)
            {
                return;
            }

            Transform targetTransform = _headLookAtTransform != null ? _headLookAtTransform : _visualRoot.transform;
            Vector3 followPos = targetTransform.position;
            // The horizontal position follows the head-look bone at foot height, eased at rate 30.
            // Height above the feet is smoothed separately, at rate 20 for jumps over 0.2 and rate
            // 3 otherwise, and sits 0.35 above the head. The first visible frame snaps both.
            followPos.y = _visualWorldPosition.y;

            _nameFollowTarget = _hasNameFollowTarget
                ? Vector3.Lerp(_nameFollowTarget, followPos, Mathf.Clamp01(dt * 30f))
                : followPos;

            float targetHeightAboveFeet = targetTransform.position.y - _visualWorldPosition.y + 0.35f;
            float lerpSpeed = Mathf.Abs(_nameFollowTargetY - targetHeightAboveFeet) > 0.2f ? 20f : 3f;

            _nameFollowTargetY = _hasNameFollowTarget
                ? Mathf.Lerp(_nameFollowTargetY, targetHeightAboveFeet, Mathf.Clamp01(dt * lerpSpeed))
                : targetHeightAboveFeet;

            _hasNameFollowTarget = true;

            Vector3 worldPos = _nameFollowTarget + Vector3.up * _nameFollowTargetY;

            Vector3 delta = worldPos - cam.transform.position;
            // A point behind or beside the camera would project to a mirrored screen position, so
            // the text is hidden instead.
            if (Vector3.Dot(cam.transform.forward, delta) <= 0.05f)
            {
                _nameplateText.enabled = false;
                return;
            }

            float distance = Vector3.Distance(worldPos, cam.transform.position);
            // The font shrinks by one per unit of distance, from 20 at the camera down to a floor
            // of 6 at 14 or more.
            _nameplateText.fontSize = Mathf.Max(6f, 20f - distance);

            // Restores the name if anything else changed the text.
            if (_nameplateText.text != _basePlayerName)
            {
                _nameplateText.text = _basePlayerName;
            }

            _nameplateRect.anchoredPosition = SemiFunc.UIWorldToCanvasPosition(worldPos) + _nameplatePosOffset;
        }

        /// <summary>
        /// Finds the closest pair of points between segments p1–q1 and p2–q2, with s and t as the
        /// 0..1 positions on each. The unclamped solution comes from requiring the connecting line
        /// to be perpendicular to both segments. s is clamped and t recomputed from it; if t leaves
        /// 0..1, it is clamped and s recomputed for that end. Segments shorter than about 0.001
        /// count as points, and parallel segments (zero denominator) start from s = 0.
        /// </summary>
        private static void ClosestPointsSegmentToSegment(
            Vector3 p1, Vector3 q1,
            Vector3 p2, Vector3 q2,
            out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;

            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);

            const float Epsilon = 1e-6f;

            if (a <= Epsilon && e <= Epsilon)
            {
                c1 = p1;
                c2 = p2;
                return;
            }

            float s, t;

            if (a <= Epsilon)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Epsilon)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;

                    if (denom != 0f)
                    {
                        s = Mathf.Clamp01((b * f - c * e) / denom);
                    }
                    else
                    {
                        s = 0f;
                    }

                    t = (b * s + f) / e;

                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }

            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>
        /// True only after a rig is built and its pose seeded.
        /// </summary>
        public bool HasActiveDisguise => _visualRoot != null && _hasVisualPose;
        /// <summary>
        /// Returns the health-grab anchor's pose. Without an anchor it uses a point 0.85 above the
        /// rig root. Without a rig it uses a point 0.85 above this object and returns false, the
        /// only case that does.
        /// </summary>
        public bool TryGetHealthGrabPose(out Vector3 position, out Quaternion rotation)
        {
            if (_healthGrabAnchor != null)
            {
                position = _healthGrabAnchor.position;
                rotation = _healthGrabAnchor.rotation;
                return true;
            }
            if (_visualRoot != null)
            {
                position = _visualRoot.transform.position + Vector3.up * 0.85f;
                rotation = _visualRoot.transform.rotation;
                return true;
            }
            position = transform.position + Vector3.up * 0.85f;
            rotation = transform.rotation;
            return false;
        }

        /// <summary>
        /// The game deactivates the enemy when it dies or despawns, which stops UpdateNameplate, so
        /// the name tag, which lives outside this hierarchy, is hidden here.
        /// </summary>
        private void OnDisable()
        {
            if (_nameplateText != null)
            {
                _nameplateText.enabled = false;
            }
        }

        /// <summary>
        /// Clearing on destroy removes the name tag, which lives outside this hierarchy, and the
        /// beam and hurt-tint material copies.
        /// </summary>
        private void OnDestroy()
        {
            ClearDisguise();
        }
    }
}
