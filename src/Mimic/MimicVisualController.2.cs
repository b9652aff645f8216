/*
 * Builds a copy of a player avatar's visual rig on an enemy object and animates it each frame from
 * state the caller supplies. ApplyDisguise clones the target's visuals into an inactive staging
 * object. It reads bone, eye and arm references from the player scripts, strips those scripts
 * along with colliders and rigidbodies, and reparents the clone here. It then adds a grab beam and
 * a nameplate, and points the enemy health tint at the clone. UpdateVisuals derives a smoothed
 * planar velocity and runs placement, animator, lean, head and jaw, eyes, arms and beam, and
 * nameplate steps in a fixed order, because placement produces the yaw rate the later steps read.
 * ClearDisguise destroys the rig and the material copies this class owns, and nulls the cached
 * references so another disguise can be applied.
 */
using System;
using System.Collections.Generic;
using RepoMimicMod.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace RepoMimicMod.Mimic
{
    /// <summary>
    /// The fields below are only meaningful while a rig is applied. ClearDisguise resets most of
    /// them, and ApplyDisguise and SetupGrabBeam fill them again.
    /// </summary>
    public sealed class MimicVisualController : MonoBehaviour
    {
        /// <summary>
        /// Hashes of the player animator's parameter names. They are written only when
        /// _availableAnimParams contains them, so a controller without one of these parameters is
        /// never called with an unknown name.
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
        /// Name hashes of the parameters the current animator exposes. CacheAnimatorParameters
        /// fills the set and ClearDisguise empties it. While it is empty, UpdateAnimator keeps
        /// trying to fill it and sets no parameters.
        /// </summary>
        private readonly HashSet<int> _availableAnimParams = new HashSet<int>();

        /// <summary>
        /// Component types removed from every object in the clone so the copy runs no player logic,
        /// network view, audio or real grab beam. StripPlayerScriptsAndPhysics walks this list in
        /// order before it removes colliders, rigidbodies and name-matched behaviours.
        /// </summary>
        private static readonly Type[] DisguiseTypesToStrip =
        {
            typeof(PlayerAvatarVisuals),
            typeof(PlayerAvatarTalkAnimation),
            typeof(PlayerEyes),
            typeof(PlayerAvatarRightArm),
            typeof(PlayerAvatarLeftArm),
            typeof(PlayerAvatarEyelids),
            typeof(PlayerExpression),
            typeof(PlayerCosmetics),
            typeof(PlayerCrown),
            typeof(PlayerMaterial),
            typeof(PlayerSpringImpulse),
            typeof(PlayerAvatarAudioLowpassLogic),
            typeof(PhysGrabBeam),
            typeof(Photon.Pun.PhotonView),
            typeof(AudioSource)
        };

        /// <summary>
        /// Root of the cloned rig under this object. It is set only at the end of a successful
        /// ApplyDisguise and nulled by ClearDisguise, and HasDisguise and UpdateVisuals both depend
        /// on it.
        /// </summary>
        private GameObject _visualRoot;
        private Animator _animator;
        /// <summary>
        /// Makes the animator-ready log line appear once per disguise. ClearDisguise resets it.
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
        /// Jaw opening in degrees at full voice. When the rig has a jaw, the talk animation's
        /// maximum replaces it, clamped to 16..45. ClearDisguise does not reset it, so without a
        /// jaw in the next rig the last value stays.
        /// </summary>
        private float _maxJawAngle = 32f;
        /// <summary>
        /// Extra head yaw in degrees that comes from turning while moving. It is smoothed across
        /// frames in UpdateHeadAndJaw and decays while the rig is slow.
        /// </summary>
        private float _headSideSteer;

        private Transform _eyeLeft;
        private Transform _eyeRight;
        private Transform _pupilLeft;
        private Transform _pupilRight;
        /// <summary>
        /// New spring objects copied from the source player's eye springs, so driving them never
        /// changes the real player's springs.
        /// </summary>
        private SpringQuaternion _eyeSpringLeft;
        private SpringQuaternion _eyeSpringRight;
        /// <summary>
        /// Seconds until the next random eye offset is chosen. UpdateEyes counts it down only in
        /// the free-look branch.
        /// </summary>
        private float _eyeSaccadeTimer;
        private Vector2 _eyeSaccadeOffset;

        private Transform _leftArmTransform;
        private Vector3 _leftArmBasePose;
        private Transform _rightArmTransform;
        private Vector3 _rightArmBasePose;
        /// <summary>
        /// Right arm grab pose as Euler degrees. It is the fallback when the rig has no right-arm
        /// component; otherwise the rig's grabberPose replaces it.
        /// </summary>
        private Vector3 _rightArmGrabberPose = new Vector3(-75f, 0f, 0f);
        private Transform _grabberOrb;
        private Light _grabberLight;
        private Transform _grabberClawParent;
        private Transform[] _grabberClawChildren;
        /// <summary>
        /// Grabber light intensity at full grab. It is taken from the cloned light with a floor of
        /// 0.8.
        /// </summary>
        private float _grabberLightBaseIntensity = 1.2f;

        /// <summary>
        /// Start point of the beam: the grabber orb if present, else the claw parent, else the
        /// right arm transform. When all three are missing it stays null and no beam is drawn.
        /// </summary>
        private Transform _beamOriginTransform;
        private LineRenderer _beamLineRenderer;
        private Material _beamMaterial;
        /// <summary>
        /// Material instances made for the enemy health tint. They are owned here and destroyed in
        /// ClearDisguise.
        /// </summary>
        private readonly List<Material> _hurtTintMaterials = new List<Material>();
        /// <summary>
        /// Scroll rate of the beam material's texture offset, in UV units per second.
        /// </summary>
        private Vector2 _beamScrollSpeed = new Vector2(-1.5f, 0f);
        /// <summary>
        /// Smoothed middle control point of the beam curve. A value of Vector3.zero is treated as
        /// unset and makes the next drawn frame snap to the new point.
        /// </summary>
        private Vector3 _beamMidSmooth;

        /// <summary>
        /// Phase in radians that advances only while walking. Its sine swings the left arm one way
        /// and the right arm the other.
        /// </summary>
        private float _armSwingPhase;
        private float _clawSpinAngle;
        /// <summary>
        /// Blend from 0 to 1 for the claw, orb and light. It moves 8 per second, so a full show or
        /// hide takes 0.125 s.
        /// </summary>
        private float _grabClawLerp;

        private EnemyRigidbody _enemyRb;
        private Transform _selfRoot;
        private TextMeshPro _nameplateText;
        /// <summary>
        /// Name shown on the nameplate. When it is empty, no nameplate is created.
        /// </summary>
        private string _basePlayerName = string.Empty;
        private string _currentDisguiseSteamId = string.Empty;
        /// <summary>
        /// Random value in 0..100 added to the noise time, so each disguise gets its own phase in
        /// the head-twitch Perlin noise.
        /// </summary>
        private float _headTwitchSeed;
        public string CurrentDisguiseSteamId => _currentDisguiseSteamId;
        public bool HasDisguise => _visualRoot != null;

        /// <summary>
        /// Transform position from the previous UpdateVisuals, used to measure this frame's
        /// movement.
        /// </summary>
        private Vector3 _lastSamplePos;
        private Vector3 _smoothedPlanarVelocity;
        /// <summary>
        /// Smoothed velocity from the previous frame. The difference between it and the current
        /// smoothed velocity is the acceleration that drives leaning.
        /// </summary>
        private Vector3 _prevPlanarVelocity;
        /// <summary>
        /// World pose the rig is placed at. It eases toward the grounded transform position instead
        /// of snapping to it, so the rig trails the enemy slightly.
        /// </summary>
        private Vector3 _visualWorldPosition;
        private Quaternion _visualWorldRotation = Quaternion.identity;
        /// <summary>
        /// False until a pose has been seeded. ApplyDisguise seeds one, and
        /// UpdateBodyPlacementAndRotation seeds one if it is still false.
        /// </summary>
        private bool _hasVisualPose;
        /// <summary>
        /// Reused buffer for the ground raycast. Hits beyond the sixteenth in one cast are not
        /// recorded.
        /// </summary>
        private readonly RaycastHit[] _groundHits = new RaycastHit[16];
        private LayerMask _groundMask;
        /// <summary>
        /// Result of the most recent ground raycast. When it is false and the rig is not stunned,
        /// the Falling parameter is set.
        /// </summary>
        private bool _isGrounded = true;
        /// <summary>
        /// Sprint state from the previous frame, so the sprint impulse trigger fires only when
        /// sprinting starts.
        /// </summary>
        private bool _wasSprinting;

        private void Awake()
        {
            // The enemy rigidbody supplies both the grabbed flag and the pose the rig follows
            // while it is grabbed.
            _enemyRb = GetComponent<EnemyRigidbody>();
            
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            // Ground hits on colliders under this root are skipped, so the rig never stands on the
            // enemy's own colliders. When no EnemyParent is found, the scene root of this
            // transform is used.
            _selfRoot = parent != null ? parent.transform : transform.root;

            // If none of the three layers resolves, the mask is 0, and the code falls back to
            // Default alone.
            int groundMask = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
            if (groundMask == 0) groundMask = LayerMask.GetMask("Default");
            _groundMask = groundMask;
        }

        public void ApplyDisguise(PlayerAvatar target)
        {
            // Without a target that has visuals, the method returns early and the current disguise
            // stays as it is.
            if (target == null || target.playerAvatarVisuals == null) return;

            // Removes any previous rig, its materials and its cached references before the new
            // clone is made.
            ClearDisguise();

            _currentDisguiseSteamId = RepoReflection.GetPlayerSteamId(target);
            _basePlayerName = RepoReflection.GetPlayerName(target);
            _headTwitchSeed = Random.Range(0f, 100f);

            // Cloning under an inactive parent leaves the copy inactive in the hierarchy, so its
            // components do not wake up before they are stripped.
            GameObject stagingRoot = new GameObject("MimicVisualStaging");
            stagingRoot.SetActive(false);
            try
            {
                GameObject sourceRig = target.playerAvatarVisuals.gameObject;
                GameObject clonedRig = Instantiate(sourceRig, stagingRoot.transform);
                clonedRig.name = "MimicPlayerRig";

                // References must be read before stripping, because they live in fields of the
                // player components that the strip step destroys.
                ExtractRigReferences(clonedRig);
                StripPlayerScriptsAndPhysics(clonedRig);

                // The clone is reparented with worldPositionStays false and its local transform is
                // reset, so it sits at this object's origin. Moving it out of staging also keeps
                // it alive when the staging root is destroyed below.
                clonedRig.transform.SetParent(transform, false);
                clonedRig.transform.localPosition = Vector3.zero;
                clonedRig.transform.localRotation = Quaternion.identity;
                clonedRig.transform.localScale = Vector3.one;
                // Activation is the first point at which the clone's remaining components, such as
                // the Animator, run.
                clonedRig.SetActive(true);

                // These steps need the rig to be active: the animator rebinds only when its object
                // is active in the hierarchy, and renderer and beam setup act on the live objects.
                ForceRenderersVisible(clonedRig);
                InitializeAnimatorAndCacheParameters();
                SetupGrabBeam(target, clonedRig);
                AttachAnimationEventBridge(target);
                CreatePlayerNameplate(clonedRig);
                BindRenderersToEnemyHealth(clonedRig);

                // Assigned only after every setup step has returned, so HasDisguise stays false if
                // a step throws.
                _visualRoot = clonedRig;
                _lastSamplePos = transform.position;
                // Seeds the pose at the grounded position so the first UpdateVisuals does not ease
                // in from an old or zero pose.
                _visualWorldPosition = ResolveGroundedPosition(transform.position);
                _visualWorldRotation = transform.rotation;
                _visualRoot.transform.position = _visualWorldPosition;
                _visualRoot.transform.rotation = _visualWorldRotation;
                _hasVisualPose = true;
            }
            finally
            {
                // Runs whether or not setup threw. By this point the rig has already been moved
                // out from under this object.
                Destroy(stagingRoot);
            }
        }

        /// <summary>
        /// Can be called with no disguise applied, because each release step checks for null first
        /// and the rest are plain resets.
        /// </summary>
        public void ClearDisguise()
        {
            if (_visualRoot != null)
            {
                // The beam object and nameplate are children of the rig, so they go with it.
                // Unity's Destroy takes effect at the end of the frame, while the field is cleared
                // at once.
                Destroy(_visualRoot);
                _visualRoot = null;
            }

            if (_beamMaterial != null)
            {
                Destroy(_beamMaterial);
                _beamMaterial = null;
            }

            // Copies made through r.material in BindRenderersToEnemyHealth are not children of the
            // rig, so they are destroyed one by one.
            for (int i = 0; i < _hurtTintMaterials.Count; i++)
            {
                Destroy(_hurtTintMaterials[i]);
            }
            _hurtTintMaterials.Clear();

            _beamLineRenderer = null;
            // Clearing the parameter set and the log flag makes the next rig cache and log its own
            // parameters.
            _availableAnimParams.Clear();
            _loggedAnimReady = false;
            _animator = null;

            _headUpTransform = null;
            _bodyTopUpTransform = null;
            _headSideTransform = null;
            _bodyTopSideTransform = null;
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

            _nameplateText = null;
            _hasVisualPose = false;
            _wasSprinting = false;
        }

        /// <summary>
        /// Per-frame entry point. The speed references are compared against planar speed in the
        /// same units, and voiceLoudness is scaled by 1.45 and clamped for the jaw, so values near
        /// 0..1 are expected. It does nothing while no rig is applied.
        /// </summary>
        public void UpdateVisuals(
            bool sprinting,
            bool crouching,
            bool grabbing,
            bool stunned,
            Vector3 lookTarget,
            Vector3 grabTarget,
            float voiceLoudness,
            float walkSpeedRef,
            float sprintSpeedRef,
            float crouchSpeedRef,
            Vector3 navAgentVelocity)
        {
            if (_visualRoot == null) return;

            // dt has a floor so the velocity and yaw-rate divisions stay finite on a zero-length
            // frame.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);

            Vector3 posDelta = transform.position - _lastSamplePos;
            _lastSamplePos = transform.position;
            // Velocity measured from this object's own movement, with vertical motion removed.
            Vector3 measuredVelocity = new Vector3(posDelta.x, 0f, posDelta.z) / dt;

            // The limit 225 is 15 squared, so a planar speed above 15 per second counts as a
            // teleport. The velocity is dropped and the pose is re-grounded at the new spot. For
            // example, 0.5 moved in a 1/60 s frame is 30 per second, which is over the limit.
            if (measuredVelocity.sqrMagnitude > 225f)
            {
                measuredVelocity = Vector3.zero;
                _visualWorldPosition = ResolveGroundedPosition(transform.position);
            }

            Vector3 navVel = new Vector3(navAgentVelocity.x, 0f, navAgentVelocity.z);
            // Whichever of the agent velocity and the measured velocity is larger is used, so the
            // rig animates when either source reports motion.
            Vector3 primaryVelocity = navVel.sqrMagnitude > measuredVelocity.sqrMagnitude ? navVel : measuredVelocity;

            _prevPlanarVelocity = _smoothedPlanarVelocity;
            // Smoothing runs at a rate of 18 per second. At 60 fps each frame closes 0.3 of the
            // gap to the new velocity.
            _smoothedPlanarVelocity = Vector3.Lerp(_smoothedPlanarVelocity, primaryVelocity, Mathf.Clamp01(dt * 18f));
            float planarSpeed = _smoothedPlanarVelocity.magnitude;

            // Being grabbed counts as stunned only for body placement. The animator, eyes and arms
            // still receive the stunned flag as the caller passed it.
            bool ragdollMode = _enemyRb != null && RepoReflection.Get<bool>(RepoReflection.EnemyRigidbodyGrabbed, _enemyRb, false);
            bool activeStunned = stunned || ragdollMode;

            // Placement runs first because it moves the rig and returns the yaw rate that the
            // animator, head and eyes use.
            UpdateBodyPlacementAndRotation(dt, planarSpeed, activeStunned, lookTarget, out float yawDeltaRate);
            UpdateAnimator(planarSpeed, yawDeltaRate, sprinting, crouching, grabbing, stunned, walkSpeedRef, sprintSpeedRef, crouchSpeedRef);
            UpdateLeanAndTilt(dt, planarSpeed, sprinting, crouchSpeedRef);
            UpdateHeadAndJaw(dt, planarSpeed, yawDeltaRate, lookTarget, voiceLoudness);
            UpdateEyes(dt, planarSpeed, yawDeltaRate, grabbing, stunned, lookTarget, grabTarget);
            UpdateArmsAndBeam(dt, planarSpeed, sprinting, grabbing, stunned, grabTarget);
            UpdateNameplate();
        }

        /// <summary>
        /// Collects the bone transforms, animator, jaw, eye and arm data from the player components
        /// on the clone. It must run before StripPlayerScriptsAndPhysics removes those components.
        /// </summary>
        private void ExtractRigReferences(GameObject rigRoot)
        {
            PlayerAvatarVisuals avatarVisuals = rigRoot.GetComponent<PlayerAvatarVisuals>();
            if (avatarVisuals != null)
            {
                _headUpTransform = avatarVisuals.headUpTransform;
                _bodyTopUpTransform = avatarVisuals.bodyTopUpTransform;
                _headSideTransform = avatarVisuals.headSideTransform;
                _bodyTopSideTransform = avatarVisuals.bodyTopSideTransform;
                _leanTransform = avatarVisuals.leanTransform;
                _tiltTransform = avatarVisuals.tiltTransform;
                _legTwistTransform = avatarVisuals.legTwistTransform;

                // Prefers the animator held by the visuals component and falls back to any
                // animator in the clone, including inactive ones.
                _animator = RepoReflection.Get<Animator>(RepoReflection.PlayerAvatarVisualsAnimator, avatarVisuals)
                         ?? rigRoot.GetComponentInChildren<Animator>(true);

                PlayerAvatarTalkAnimation talkAnim = RepoReflection.Get<PlayerAvatarTalkAnimation>(RepoReflection.PlayerAvatarVisualsTalkAnim, avatarVisuals)
                                                  ?? rigRoot.GetComponentInChildren<PlayerAvatarTalkAnimation>(true);
                if (talkAnim != null && talkAnim.objectToRotate != null)
                {
                    _jawTransform = talkAnim.objectToRotate.transform;
                    // The source's maximum jaw angle is made positive and held to 16..45 degrees.
                    // For example, -60 becomes 45 and 10 becomes 16.
                    _maxJawAngle = Mathf.Clamp(Mathf.Abs(talkAnim.rotationMaxAngle), 16f, 45f);
                }

                if (avatarVisuals.playerEyes != null)
                {
                    _eyeLeft = avatarVisuals.playerEyes.eyeLeft;
                    _eyeRight = avatarVisuals.playerEyes.eyeRight;
                    _pupilLeft = avatarVisuals.playerEyes.pupilLeft;
                    _pupilRight = avatarVisuals.playerEyes.pupilRight;
                    // Copies are made so the clone's eyes keep their own spring state apart from
                    // the player's.
                    _eyeSpringLeft = CloneEyeSpring(avatarVisuals.playerEyes.springQuaternionLeft);
                    _eyeSpringRight = CloneEyeSpring(avatarVisuals.playerEyes.springQuaternionRight);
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
                _grabberOrb = rightArm.grabberOrb;
                _grabberLight = rightArm.grabberLight;
                // The base intensity has a floor of 0.8, so a light that was off when cloned
                // (intensity 0) still glows during a grab.
                if (_grabberLight != null) _grabberLightBaseIntensity = Mathf.Max(0.8f, _grabberLight.intensity);
                _grabberClawParent = rightArm.grabberClawParent;
                _grabberClawChildren = rightArm.grabberClawChildren;

                _beamOriginTransform = _grabberOrb != null ? _grabberOrb
                    : (_grabberClawParent != null ? _grabberClawParent : _rightArmTransform);
            }

            PlayerAvatarLeftArm leftArm = rigRoot.GetComponentInChildren<PlayerAvatarLeftArm>(true);
            if (leftArm != null)
            {
                _leftArmTransform = leftArm.leftArmTransform;
                _leftArmBasePose = leftArm.basePose;
            }
        }

        /// <summary>
        /// Resets every cached bone to neutral and hides the grabber parts. It then builds a
        /// 16-point beam styled from the target's own grab beam if one is found, or from a fallback
        /// shader and gradient otherwise. The beam starts disabled.
        /// </summary>
        private void SetupGrabBeam(PlayerAvatar target, GameObject rigRoot)
        {
            // Clears any rotations the clone carried over from the source at copy time, so all
            // smoothing starts from neutral.
            if (_headUpTransform != null) _headUpTransform.localRotation = Quaternion.identity;
            if (_bodyTopUpTransform != null) _bodyTopUpTransform.localRotation = Quaternion.identity;
            if (_headSideTransform != null) _headSideTransform.localRotation = Quaternion.identity;
            if (_bodyTopSideTransform != null) _bodyTopSideTransform.localRotation = Quaternion.identity;
            if (_leanTransform != null) _leanTransform.localRotation = Quaternion.identity;
            if (_tiltTransform != null) _tiltTransform.localRotation = Quaternion.identity;
            if (_legTwistTransform != null) _legTwistTransform.localRotation = Quaternion.identity;
            if (_jawTransform != null) _jawTransform.localRotation = Quaternion.identity;

            if (_eyeLeft != null) _eyeLeft.localRotation = Quaternion.identity;
            if (_eyeRight != null) _eyeRight.localRotation = Quaternion.identity;
            if (_pupilLeft != null) _pupilLeft.localScale = Vector3.one;
            if (_pupilRight != null) _pupilRight.localScale = Vector3.one;
            _headSideSteer = 0f;
            _eyeSaccadeTimer = 0f;
            _eyeSaccadeOffset = Vector2.zero;

            if (_leftArmTransform != null) _leftArmTransform.localRotation = Quaternion.Euler(_leftArmBasePose);
            if (_rightArmTransform != null) _rightArmTransform.localRotation = Quaternion.Euler(_rightArmBasePose);

            if (_grabberClawParent != null)
            {
                // Claw, orb and light start hidden. UpdateArmsAndBeam grows them as _grabClawLerp
                // rises.
                _grabberClawParent.localScale = Vector3.zero;
                _grabberClawParent.gameObject.SetActive(false);
            }
            if (_grabberOrb != null) _grabberOrb.localScale = Vector3.zero;
            if (_grabberLight != null) _grabberLight.intensity = 0f;

            PhysGrabBeam playerBeam = null;
            if (target != null)
            {
                // Looks for the beam on the physics grabber first, then anywhere under the player.
                if (target.physGrabber != null)
                {
                    playerBeam = target.physGrabber.GetComponentInChildren<PhysGrabBeam>(true);
                }
                if (playerBeam == null)
                {
                    playerBeam = target.GetComponentInChildren<PhysGrabBeam>(true);
                }
            }

            GameObject beamGo = new GameObject("MimicGrabBeam");
            beamGo.transform.SetParent(rigRoot.transform, false);
            LineRenderer lr = beamGo.AddComponent<LineRenderer>();
            // World space is used because UpdateArmsAndBeam writes world points along the curve.
            lr.useWorldSpace = true;
            // UpdateArmsAndBeam samples the curve at positionCount points, so this count sets how
            // smooth the beam looks.
            lr.positionCount = 16;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;

            if (playerBeam != null && playerBeam.lineRenderer != null)
            {
                LineRenderer sourceLR = playerBeam.lineRenderer;
                if (sourceLR.sharedMaterial != null)
                {
                    // The copy lets the texture scroll without changing the player's own beam
                    // material. ClearDisguise destroys it.
                    _beamMaterial = new Material(sourceLR.sharedMaterial);
                    lr.material = _beamMaterial;
                }
                lr.startWidth = sourceLR.startWidth;
                lr.endWidth = sourceLR.endWidth;
                lr.widthCurve = sourceLR.widthCurve;
                lr.colorGradient = sourceLR.colorGradient;
                lr.textureMode = sourceLR.textureMode;
                lr.numCapVertices = sourceLR.numCapVertices;
                // Scroll speed comes from the original speed, then the current speed, then a fixed
                // -1.5 on x when both are zero.
                _beamScrollSpeed = playerBeam.originalScrollSpeed != Vector2.zero
                    ? playerBeam.originalScrollSpeed
                    : (playerBeam.scrollSpeed != Vector2.zero ? playerBeam.scrollSpeed : new Vector2(-1.5f, 0f));
            }
            else
            {
                // Fallback when the player has no usable beam. If the shader is not found,
                // _beamMaterial stays null and the beam texture does not scroll.
                Shader sharedShader = Shader.Find("Sprites/Default");
                if (sharedShader != null)
                {
                    _beamMaterial = new Material(sharedShader);
                    lr.material = _beamMaterial;
                }
                lr.startWidth = 0.045f;
                lr.endWidth = 0.025f;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.85f, 0.2f), 0f), new GradientColorKey(new Color(1f, 0.95f, 0.55f), 1f) },
                    new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.65f, 1f) }
                );
                lr.colorGradient = g;
            }

            lr.enabled = false;
            _beamLineRenderer = lr;
        }

        /// <summary>
        /// Sets the animator to update even when off screen and to leave rig movement to code,
        /// since placement is done by hand.
        /// </summary>
        private void InitializeAnimatorAndCacheParameters()
        {
            if (_animator == null) return;
            _animator.enabled = true;
            _animator.applyRootMotion = false;
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animator.keepAnimatorStateOnDisable = true;
            if (_animator.gameObject.activeInHierarchy)
            {
                // Rebind followed by a zero-length Update initialises the animator so its
                // parameters can be read at once. When the object is inactive, UpdateAnimator
                // retries the caching later.
                _animator.Rebind();
                _animator.Update(0f);
                CacheAnimatorParameters();
            }
        }

        /// <summary>
        /// Records the parameter hashes of an animator that is active and initialised. If the
        /// animator is not ready, the set stays as it was and UpdateAnimator calls this again on
        /// later frames.
        /// </summary>
        private void CacheAnimatorParameters()
        {
            if (_animator == null || !_animator.isActiveAndEnabled || !_animator.isInitialized) return;
            _availableAnimParams.Clear();
            foreach (AnimatorControllerParameter p in _animator.parameters)
            {
                _availableAnimParams.Add(p.nameHash);
            }
            if (!_loggedAnimReady && _availableAnimParams.Count > 0)
            {
                _loggedAnimReady = true;
                string controllerName = _animator.runtimeAnimatorController != null ? _animator.runtimeAnimatorController.name : "null";
                MimicPlugin.Log?.LogInfo($"[MimicVisualController] Animator ready with {_availableAnimParams.Count} parameters (controller={controllerName}).");
            }
        }

        /// <summary>
        /// Reuses or adds the event bridge on the animator's object and hands it the source avatar.
        /// Without an animator nothing is attached.
        /// </summary>
        private void AttachAnimationEventBridge(PlayerAvatar sourceAvatar)
        {
            if (_animator == null) return;
            MimicAnimationEventBridge bridge = _animator.gameObject.GetComponent<MimicAnimationEventBridge>();
            if (bridge == null) bridge = _animator.gameObject.AddComponent<MimicAnimationEventBridge>();
            bridge.Initialize(sourceAvatar);
        }

        /// <summary>
        /// DestroyImmediate is used because the clone is activated in the same frame. With deferred
        /// destruction, the stripped components would still be present when the rig becomes active.
        /// </summary>
        private static void StripPlayerScriptsAndPhysics(GameObject rigRoot)
        {
            foreach (Type t in DisguiseTypesToStrip)
            {
                Component[] comps = rigRoot.GetComponentsInChildren(t, true);
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] != null) DestroyImmediate(comps[i]);
                }
            }
            Collider[] cols = rigRoot.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++) if (cols[i] != null) DestroyImmediate(cols[i]);
            Rigidbody[] rbs = rigRoot.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++) if (rbs[i] != null) DestroyImmediate(rbs[i]);
            // After the type list, any remaining behaviour whose type name starts with Player or
            // contains Cosmetic or LowPass is also removed. This catches matching types that are
            // not in DisguiseTypesToStrip.
            MonoBehaviour[] behaviours = rigRoot.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour mb = behaviours[i];
                if (mb == null) continue;
                string name = mb.GetType().Name;
                if (name.StartsWith("Player", StringComparison.Ordinal) || name.Contains("Cosmetic") || name.Contains("LowPass")) DestroyImmediate(mb);
            }
        }

        /// <summary>
        /// Moves every object in the rig to layer 0 and turns on every renderer with shadow
        /// casting, so parts that were hidden or on special layers in the source are drawn like
        /// ordinary scene objects.
        /// </summary>
        private static void ForceRenderersVisible(GameObject rigRoot)
        {
            Transform[] transforms = rigRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++) if (transforms[i] != null) transforms[i].gameObject.layer = 0;
            Renderer[] renderers = rigRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                renderers[i].enabled = true;
                renderers[i].shadowCastingMode = ShadowCastingMode.On;
            }
        }

        /// <summary>
        /// Skipped when the config option is off or no name was read. The text sits 1.95 above the
        /// rig root, and UpdateNameplate turns and fades it each frame.
        /// </summary>
        private void CreatePlayerNameplate(GameObject rigRoot)
        {
            if (!MimicConfig.ShowFakeNameplate.Value || string.IsNullOrEmpty(_basePlayerName)) return;
            GameObject go = new GameObject("MimicPlayerNameplate");
            go.transform.SetParent(rigRoot.transform, false);
            go.transform.localPosition = new Vector3(0f, 1.95f, 0f);
            TextMeshPro tmp = go.AddComponent<TextMeshPro>();
            tmp.text = _basePlayerName;
            tmp.fontSize = 2.2f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = new Color(1f, 1f, 1f, 0.85f);
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.rectTransform.sizeDelta = new Vector2(4f, 0.8f);
            _nameplateText = tmp;
        }

        /// <summary>
        /// Points the enemy health component's renderer and material lists at the clone, so its
        /// hurt tint shows on the disguise. The shared and instanced lists stay index-aligned: the
        /// first renderer with material M appends M and a new instance of it, and later renderers
        /// with M are given that same instance.
        /// </summary>
        private void BindRenderersToEnemyHealth(GameObject rigRoot)
        {
            EnemyHealth health = GetComponent<EnemyHealth>() ?? GetComponentInParent<EnemyHealth>();
            if (health == null) return;
            List<Renderer> renderers = RepoReflection.Get<List<Renderer>>(RepoReflection.EnemyHealthRenderers, health);
            List<Material> sharedMats = RepoReflection.Get<List<Material>>(RepoReflection.EnemyHealthSharedMaterials, health);
            List<Material> instancedMats = RepoReflection.Get<List<Material>>(RepoReflection.EnemyHealthInstancedMaterials, health);
            // If any of the three lists cannot be read, the health lists are left untouched.
            if (renderers == null || sharedMats == null || instancedMats == null) return;
            renderers.Clear();
            sharedMats.Clear();
            instancedMats.Clear();
            Renderer[] localRenderers = rigRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < localRenderers.Length; i++)
            {
                Renderer r = localRenderers[i];
                // Particle system renderers are left out of the tint lists.
                if (r == null || r is ParticleSystemRenderer) continue;
                renderers.Add(r);
                Material sharedMat = r.sharedMaterial;
                int index = sharedMats.IndexOf(sharedMat);
                if (index >= 0)
                {
                    r.sharedMaterial = instancedMats[index];
                }
                else if (sharedMat != null)
                {
                    sharedMats.Add(sharedMat);
                    // Reading r.material creates a new instance. It is tracked here so
                    // ClearDisguise can destroy it.
                    Material instanced = r.material;
                    instancedMats.Add(instanced);
                    _hurtTintMaterials.Add(instanced);
                }
            }
        }

        /// <summary>
        /// Casts 3 units down from 0.95 above the position and returns the position with y set to
        /// the nearest hit that is not on this enemy. With no such hit, it returns the input
        /// unchanged. For example, a position at y 10 over a floor at 9.5 hits at distance 1.45 and
        /// returns y 9.5.
        /// </summary>
        private Vector3 ResolveGroundedPosition(Vector3 position)
        {
            int hits = Physics.RaycastNonAlloc(
                position + Vector3.up * 0.95f,
                Vector3.down,
                _groundHits,
                3f,
                _groundMask,
                QueryTriggerInteraction.Ignore);
            float nearestDistance = float.MaxValue;
            float groundedY = position.y;
            bool foundGround = false;

            // RaycastNonAlloc does not sort its results, so the whole buffer is scanned for the
            // nearest valid hit.
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = _groundHits[i];
                if (hit.collider == null) continue;
                if (_selfRoot != null && hit.collider.transform.IsChildOf(_selfRoot)) continue;

                if (hit.distance < nearestDistance)
                {
                    nearestDistance = hit.distance;
                    groundedY = hit.point.y;
                    foundGround = true;
                }
            }

            // This call also sets _isGrounded, so whichever call ran last decides the Falling
            // parameter.
            _isGrounded = foundGround;
            if (!foundGround) return position;
            return new Vector3(position.x, groundedY, position.z);
        }

        /// <summary>
        /// Seeds the pose if needed, then either follows the grabbed rigidbody or eases toward the
        /// grounded transform position and turns toward the direction of travel or the look target.
        /// It writes the rig transform and returns the yaw change in degrees per second.
        /// </summary>
        private void UpdateBodyPlacementAndRotation(float dt, float planarSpeed, bool ragdollMode, Vector3 lookTarget, out float yawDeltaRate)
        {
            if (!_hasVisualPose)
            {
                _visualWorldPosition = ResolveGroundedPosition(transform.position);
                _visualWorldRotation = transform.rotation;
                _hasVisualPose = true;
            }

            // Yaw before this frame's turn, used for the rate at the end of the method.
            float prevYaw = _visualWorldRotation.eulerAngles.y;

            if (ragdollMode && _enemyRb != null)
            {
                // While grabbed, the rig follows the rigidbody's position at a rate of 20 per
                // second and its rotation at 16, with no grounding.
                _visualWorldPosition = Vector3.Lerp(_visualWorldPosition, _enemyRb.transform.position, Mathf.Clamp01(dt * 20f));
                _visualWorldRotation = Quaternion.Slerp(_visualWorldRotation, _enemyRb.transform.rotation, Mathf.Clamp01(dt * 16f));
            }
            else
            {
                Vector3 groundedExpected = ResolveGroundedPosition(transform.position);
                // All three axes ease at a rate of 26 per second. At 60 fps about 0.43 of the gap
                // closes each frame.
                _visualWorldPosition.x = Mathf.Lerp(_visualWorldPosition.x, groundedExpected.x, Mathf.Clamp01(dt * 26f));
                _visualWorldPosition.z = Mathf.Lerp(_visualWorldPosition.z, groundedExpected.z, Mathf.Clamp01(dt * 26f));
                _visualWorldPosition.y = Mathf.Lerp(_visualWorldPosition.y, groundedExpected.y, Mathf.Clamp01(dt * 26f));

                Vector3 faceDir = Vector3.zero;
                // Above 0.14 the rig faces its smoothed velocity. Otherwise it faces the look
                // target, but only if that target is more than 0.2 away horizontally (0.04
                // squared).
                if (planarSpeed > 0.14f)
                {
                    faceDir = _smoothedPlanarVelocity.normalized;
                }
                else
                {
                    Vector3 diff = lookTarget - transform.position;
                    diff.y = 0f;
                    if (diff.sqrMagnitude > 0.04f) faceDir = diff.normalized;
                }

                if (faceDir.sqrMagnitude > 0.001f)
                {
                    Quaternion targetRot = Quaternion.LookRotation(faceDir, Vector3.up);
                    // The rig turns faster while moving (13) than when it is idle and facing a
                    // target (7.5).
                    float turnSpeed = planarSpeed > 0.14f ? 13f : 7.5f;
                    _visualWorldRotation = Quaternion.Slerp(_visualWorldRotation, targetRot, Mathf.Clamp01(dt * turnSpeed));
                }
            }

            _visualRoot.transform.position = _visualWorldPosition;
            _visualRoot.transform.rotation = _visualWorldRotation;

            float newYaw = _visualWorldRotation.eulerAngles.y;
            // DeltaAngle wraps the change into -180..180 before the division. For example, yaw
            // going from 350 to 10 degrees is +20, which is 1200 degrees per second at 60 fps.
            yawDeltaRate = Mathf.DeltaAngle(prevYaw, newYaw) / dt;
        }

        private void UpdateAnimator(float planarSpeed, float turnRate, bool sprinting, bool crouching, bool grabbing, bool stunned,
            float walkSpeedRef, float sprintSpeedRef, float crouchSpeedRef)
        {
            if (_animator == null) return;
            // Retries caching while the set is empty, for animators that were not ready during
            // setup.
            if (_availableAnimParams.Count == 0 && _animator.isActiveAndEnabled && _animator.isInitialized) CacheAnimatorParameters();

            bool moving = planarSpeed > 0.12f;
            // Sprint only counts while the rig is moving and not crouching.
            bool activeSprint = moving && sprinting && !crouching;

            // The impulse trigger fires only on the frame sprinting becomes active.
            if (activeSprint && !_wasSprinting && _availableAnimParams.Contains(AnimSprintingImpulse))
            {
                _animator.SetTrigger(AnimSprintingImpulse);
            }
            _wasSprinting = activeSprint;

            SetAnimBool(AnimMoving, moving);
            SetAnimBool(AnimSprinting, activeSprint);
            SetAnimBool(AnimCrouching, crouching);
            // States the mimic never uses are forced off every frame.
            SetAnimBool(AnimCrawling, false);
            SetAnimBool(AnimSliding, false);
            SetAnimBool(AnimJumping, false);
            // Turning in place means the rig is stationary and rotating faster than 30 degrees per
            // second.
            SetAnimBool(AnimTurning, !moving && Mathf.Abs(turnRate) > 30f);
            SetAnimBool(AnimGrabbing, grabbing);
            SetAnimBool(AnimTumbling, stunned);
            SetAnimBool(AnimTumblingMove, false);
            SetAnimBool(AnimFalling, !_isGrounded && !stunned);

            // Playback speed is 0.7 when stunned and 1 when idle. Otherwise it is speed divided by
            // the mode's reference speed, with floors of 0.6, 2 and 1, then clamped. For example,
            // walking at 1.5 with walkSpeedRef 2 gives 0.75, which is raised to 0.8.
            if (stunned)
            {
                _animator.speed = 0.7f;
            }
            else if (!moving)
            {
                _animator.speed = 1f;
            }
            else if (crouching)
            {
                _animator.speed = Mathf.Clamp(planarSpeed / Mathf.Max(0.6f, crouchSpeedRef), 0.8f, 1.35f);
            }
            else if (activeSprint)
            {
                _animator.speed = Mathf.Clamp(planarSpeed / Mathf.Max(2.0f, sprintSpeedRef), 0.85f, 1.35f);
            }
            else
            {
                _animator.speed = Mathf.Clamp(planarSpeed / Mathf.Max(1.0f, walkSpeedRef), 0.8f, 1.35f);
            }
        }

        /// <summary>
        /// Sets a bool only when the controller has that parameter.
        /// </summary>
        private void SetAnimBool(int hash, bool value)
        {
            if (_availableAnimParams.Contains(hash)) _animator.SetBool(hash, value);
        }

        /// <summary>
        /// Leans from acceleration in the rig's local frame, pitches the tilt bone forward with
        /// speed, and eases the leg twist back to neutral.
        /// </summary>
        private void UpdateLeanAndTilt(float dt, float planarSpeed, bool sprinting, float crouchSpeedRef)
        {
            if (_leanTransform != null)
            {
                // Acceleration is the change in smoothed velocity over this frame.
                Vector3 linearAccel = (_smoothedPlanarVelocity - _prevPlanarVelocity) / dt;
                Vector3 localAccel = _visualRoot.transform.InverseTransformDirection(linearAccel);

                // Forward acceleration pitches the rig and sideways acceleration rolls it the
                // opposite way, in degrees. For example, 10 units/s² forward gives 2.2, and 20
                // gives 4.4, capped at 3.5.
                float forwardLean = Mathf.Clamp(localAccel.z * 0.22f, -3.5f, 3.5f);
                float turnLean = Mathf.Clamp(-localAccel.x * 0.25f, -4.0f, 4.0f);

                Quaternion leanTarget = Quaternion.Euler(forwardLean, 0f, turnLean);
                _leanTransform.localRotation = Quaternion.Slerp(_leanTransform.localRotation, leanTarget, Mathf.Clamp01(dt * 10f));
            }

            if (_tiltTransform != null)
            {
                // Pitch is 7.5 degrees when sprinting faster than 0.35, and 3 when faster than
                // half the crouch reference (at least 0.25); otherwise it is 0. For example, with
                // crouchSpeedRef 1, a non-sprinting speed of 0.6 gives 3.
                float targetPitch = planarSpeed > 0.35f && sprinting ? 7.5f : (planarSpeed > Mathf.Max(0.25f, crouchSpeedRef * 0.5f) ? 3f : 0f);
                Quaternion tiltTarget = Quaternion.Euler(targetPitch, 0f, 0f);
                _tiltTransform.localRotation = Quaternion.Slerp(_tiltTransform.localRotation, tiltTarget, Mathf.Clamp01(dt * 9f));
            }

            if (_legTwistTransform != null)
            {
                _legTwistTransform.localRotation = Quaternion.Slerp(_legTwistTransform.localRotation, Quaternion.identity, Mathf.Clamp01(dt * 10f));
            }
        }

        /// <summary>
        /// Computes a signed yaw and pitch toward lookTarget and adds noise, then splits them
        /// between the head and upper-body bones at half and quarter strength. It also opens the
        /// jaw with voice loudness.
        /// </summary>
        private void UpdateHeadAndJaw(float dt, float planarSpeed, float yawDeltaRate, Vector3 lookTarget, float voiceLoudness)
        {
            float glitchIntensity = MimicConfig.UncannyGlitchIntensity.Value;

            bool stutterMove = planarSpeed > 0.2f;
            float headSideYaw = 0f;
            Transform headRef = _headSideTransform != null ? _headSideTransform : _visualRoot.transform;
            Vector3 lookDir = lookTarget - headRef.position;
            lookDir.y = 0f;
            if (lookDir.sqrMagnitude > 0.01f)
            {
                // Signed horizontal angle from the rig's facing to the target, positive toward the
                // rig's right.
                float localLookYaw = Vector3.SignedAngle(_visualRoot.transform.forward, lookDir.normalized, Vector3.up);
                if (stutterMove)
                {
                    // While moving, a target more than 85 degrees off is ignored, and others are
                    // held to ±26. A steer term from turning is added (0.12 times the yaw rate, at
                    // most ±18), and the total is capped at ±32. For example, a yaw rate of 100
                    // degrees per second gives a steer target of 12.
                    float safeLookYaw = Mathf.Abs(localLookYaw) > 85f ? 0f : Mathf.Clamp(localLookYaw, -26f, 26f);
                    float steerTarget = Mathf.Clamp(yawDeltaRate * 0.12f, -18f, 18f);
                    _headSideSteer = Mathf.Lerp(_headSideSteer, steerTarget, Mathf.Clamp01(dt * 12f));
                    headSideYaw = Mathf.Clamp(safeLookYaw + _headSideSteer, -32f, 32f);
                }
                else
                {
                    // When slow, the steer term decays and the head can follow the target up to
                    // ±40.
                    _headSideSteer = Mathf.Lerp(_headSideSteer, 0f, Mathf.Clamp01(dt * 10f));
                    headSideYaw = Mathf.Clamp(localLookYaw, -40f, 40f);
                }
            }

            // Perlin noise adds about ±2.5 degrees, scaled by the glitch setting.
            if (glitchIntensity > 0.01f)
            {
                float seededTime = Time.time * 3.8f + _headTwitchSeed;
                headSideYaw += (Mathf.PerlinNoise(seededTime, 0.3f) - 0.5f) * 5f * glitchIntensity;
            }

            if (_headSideTransform != null)
            {
                // The head side bone receives half of the yaw, and the upper-body bone below
                // receives a quarter.
                Quaternion headSideTarget = Quaternion.Euler(0f, headSideYaw * 0.5f, 0f);
                _headSideTransform.localRotation = Quaternion.Slerp(_headSideTransform.localRotation, headSideTarget, Mathf.Clamp01(dt * 12f));
            }

            if (_bodyTopSideTransform != null)
            {
                Quaternion bodyTopSideTarget = Quaternion.Euler(0f, headSideYaw * 0.25f, 0f);
                _bodyTopSideTransform.localRotation = Quaternion.Slerp(_bodyTopSideTransform.localRotation, bodyTopSideTarget, Mathf.Clamp01(dt * 12f));
            }

            float headUpPitch = 0f;
            Transform headUpRef = _headUpTransform != null ? _headUpTransform : _visualRoot.transform;
            Vector3 headUpDiff = lookTarget - headUpRef.position;
            float planarDist = new Vector2(headUpDiff.x, headUpDiff.z).magnitude;
            if (planarDist > 0.05f)
            {
                // While moving, the rig pitches only toward targets in front of it.
                if (!stutterMove || Vector3.Dot(new Vector3(headUpDiff.x, 0f, headUpDiff.z).normalized, _visualRoot.transform.forward) > 0f)
                {
                    // Pitch is the negated elevation angle, held to ±35, with the planar distance
                    // floored at 0.25 so very near targets do not produce extreme angles. For
                    // example, a target 1 up and 1 away gives -45, clamped to -35.
                    headUpPitch = -Mathf.Atan2(headUpDiff.y, Mathf.Max(0.25f, planarDist)) * Mathf.Rad2Deg;
                    headUpPitch = Mathf.Clamp(headUpPitch, -35f, 35f);
                }
            }

            if (_headUpTransform != null)
            {
                Quaternion headUpTarget = Quaternion.Euler(headUpPitch * 0.5f, 0f, 0f);
                _headUpTransform.localRotation = Quaternion.Slerp(_headUpTransform.localRotation, headUpTarget, Mathf.Clamp01(dt * 12f));
            }

            if (_bodyTopUpTransform != null)
            {
                Quaternion bodyTopUpTarget = Quaternion.Euler(headUpPitch * 0.25f, 0f, 0f);
                _bodyTopUpTransform.localRotation = Quaternion.Slerp(_bodyTopUpTransform.localRotation, bodyTopUpTarget, Mathf.Clamp01(dt * 12f));
            }

            if (_jawTransform != null)
            {
                // A loudness of about 0.69 (1/1.45) or more opens the jaw fully. For example, 0.3
                // gives 0.435 of _maxJawAngle.
                float jawBlend = Mathf.Clamp01(voiceLoudness * 1.45f);
                Quaternion jawTarget = Quaternion.Euler(Mathf.Lerp(0f, _maxJawAngle, jawBlend), 0f, 0f);
                _jawTransform.localRotation = Quaternion.Slerp(_jawTransform.localRotation, jawTarget, Mathf.Clamp01(dt * 20f));
            }
        }

        /// <summary>
        /// Picks one focus point for both eyes: ahead and up when stunned, the grab target when
        /// grabbing, 32 degrees into a fast turn, or else the look target plus a random offset.
        /// DriveSingleEye then turns each eye toward that point.
        /// </summary>
        private void UpdateEyes(float dt, float planarSpeed, float yawDeltaRate, bool grabbing, bool stunned,
            Vector3 lookTarget, Vector3 grabTarget)
        {
            if (_eyeLeft == null && _eyeRight == null) return;
            Transform headRef = _headUpTransform != null ? _headUpTransform : _visualRoot.transform;

            Vector3 eyeFocus;
            if (stunned)
            {
                eyeFocus = headRef.position + _visualRoot.transform.forward * 4f + Vector3.up * 0.6f;
            }
            else if (grabbing)
            {
                eyeFocus = grabTarget;
            }
            else if (Mathf.Abs(yawDeltaRate) > 25f)
            {
                float snapX = Mathf.Sign(yawDeltaRate) * 32f;
                Vector3 snapDir = Quaternion.Euler(0f, snapX, 0f) * _visualRoot.transform.forward;
                eyeFocus = headRef.position + snapDir * 5f;
            }
            else
            {
                Vector3 goal = lookTarget;
                Vector3 diff = lookTarget - headRef.position;
                Vector3 planarDiff = new Vector3(diff.x, 0f, diff.z);
                // While moving, a target that is not in front (dot below 0.05) is replaced by a
                // point 6 ahead of the rig.
                if (planarSpeed > 0.2f && planarDiff.sqrMagnitude > 0.04f && Vector3.Dot(planarDiff.normalized, _visualRoot.transform.forward) < 0.05f)
                {
                    goal = headRef.position + _visualRoot.transform.forward * 6f;
                }
                
                _eyeSaccadeTimer -= dt;
                // Every 1.1 to 2.5 seconds a new offset is chosen, up to ±8 degrees of yaw and ±5
                // of pitch.
                if (_eyeSaccadeTimer <= 0f)
                {
                    _eyeSaccadeTimer = Random.Range(1.1f, 2.5f);
                    _eyeSaccadeOffset = new Vector2(Random.Range(-8f, 8f), Random.Range(-5f, 5f));
                }
                
                Vector3 targetVec = goal - headRef.position;
                // Distance has a floor of 1.5, so a focus closer than that is pushed out to 1.5
                // along the offset direction.
                float distance = Mathf.Max(1.5f, targetVec.magnitude);
                if (distance > 0.5f)
                {
                    Quaternion offset = Quaternion.Euler(_eyeSaccadeOffset.y, _eyeSaccadeOffset.x, 0f);
                    goal = headRef.position + offset * targetVec.normalized * distance;
                }
                eyeFocus = goal;
            }

            DriveSingleEye(_eyeLeft, _eyeSpringLeft, eyeFocus, dt);
            DriveSingleEye(_eyeRight, _eyeSpringRight, eyeFocus, dt);
        }

        /// <summary>
        /// Converts the world focus into a rotation in the eye's parent space. It limits the
        /// rotation to 42 degrees from the parent's forward, then to ±28 pitch and ±40 yaw. The
        /// result is applied through the spring, or through an 18-per-second slerp when there is no
        /// spring.
        /// </summary>
        private static void DriveSingleEye(Transform eye, SpringQuaternion spring, Vector3 focusWorld, float dt)
        {
            if (eye == null || eye.parent == null) return;
            Vector3 vecToFocus = focusWorld - eye.position;
            // A focus within 0.02 units of the eye is skipped, because its direction is unstable.
            if (vecToFocus.sqrMagnitude < 0.0004f) return;
            Quaternion absTarget = Quaternion.LookRotation(SemiFunc.ClampDirection(vecToFocus.normalized, eye.parent.forward, 42f), eye.parent.up);
            Quaternion localOffset = Quaternion.Inverse(eye.parent.rotation) * absTarget;
            Vector3 euler = localOffset.eulerAngles;
            // eulerAngles returns values in 0..360, so they are mapped to -180..180 before
            // clamping. For example, 350 becomes -10.
            float nx = NormalizeSignedAngle(euler.x);
            float ny = NormalizeSignedAngle(euler.y);
            nx = Mathf.Clamp(nx, -28f, 28f);
            ny = Mathf.Clamp(ny, -40f, 40f);
            Quaternion clampedOffset = Quaternion.Euler(nx, ny, 0f);
            if (spring != null)
            {
                eye.localRotation = SemiFunc.SpringQuaternionGet(spring, clampedOffset, dt);
            }
            else
            {
                eye.localRotation = Quaternion.Slerp(eye.localRotation, clampedOffset, Mathf.Clamp01(dt * 18f));
            }
        }

        /// <summary>
        /// Wraps an angle into -180..180. For example, 540 becomes 180, and -200 (remainder -200)
        /// becomes 160.
        /// </summary>
        private static float NormalizeSignedAngle(float angle)
        {
            angle %= 360f;
            if (angle > 180f) angle -= 360f;
            if (angle < -180f) angle += 360f;
            return angle;
        }

        /// <summary>
        /// Copies the spring settings into a new spring. Damping 0.65 and speed 20 are used when
        /// there is no source or its values are not positive.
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
        /// Swings the arms while walking, poses them when stunned, and raises the right arm toward
        /// the grab target. It scales the claw, orb and light with _grabClawLerp and draws the beam
        /// as a quadratic Bezier curve.
        /// </summary>
        private void UpdateArmsAndBeam(float dt, float planarSpeed, bool sprinting, bool grabbing, bool stunned, Vector3 grabTarget)
        {
            bool walking = planarSpeed > 0.14f && !stunned;
            // The phase advances 11.5 or 7.8 radians per second, and the swing amplitude is 22 or
            // 12 degrees. The right arm uses the negated swing.
            if (walking) _armSwingPhase += dt * (sprinting ? 11.5f : 7.8f);
            float swingAmp = walking ? Mathf.Sin(_armSwingPhase) * (sprinting ? 22f : 12f) : 0f;

            if (_leftArmTransform != null)
            {
                Quaternion leftTarget = stunned
                    ? Quaternion.Euler(_leftArmBasePose + new Vector3(-25f, 0f, -15f))
                    : Quaternion.Euler(_leftArmBasePose + new Vector3(swingAmp, 0f, 0f));
                _leftArmTransform.localRotation = Quaternion.Slerp(_leftArmTransform.localRotation, leftTarget, Mathf.Clamp01(dt * 12f));
            }

            bool activeGrab = grabbing && !stunned;
            // Linear ramp between 0 and 1 at 8 per second, toward 1 only during an active grab.
            _grabClawLerp = Mathf.MoveTowards(_grabClawLerp, activeGrab ? 1f : 0f, dt * 8f);

            if (_rightArmTransform != null)
            {
                Quaternion rightTarget;
                if (stunned)
                {
                    rightTarget = Quaternion.Euler(_rightArmBasePose + new Vector3(-25f, 0f, 15f));
                }
                else if (activeGrab)
                {
                    float aimPitch = 0f;
                    if (_beamOriginTransform != null)
                    {
                        Vector3 aim = grabTarget - _beamOriginTransform.position;
                        float planar = new Vector2(aim.x, aim.z).magnitude;
                        // Aim pitch is 0.55 of the negated elevation angle, held to ±25. For
                        // example, a target 1 up and 2 away gives about -14.6.
                        aimPitch = Mathf.Clamp(-Mathf.Atan2(aim.y, Mathf.Max(0.25f, planar)) * Mathf.Rad2Deg * 0.55f, -25f, 25f);
                    }
                    rightTarget = Quaternion.Euler(_rightArmGrabberPose + new Vector3(aimPitch, 0f, 0f));
                }
                else
                {
                    rightTarget = Quaternion.Euler(_rightArmBasePose + new Vector3(-swingAmp, 0f, 0f));
                }
                // The grab pose eases slightly faster (14) than the other poses (12).
                _rightArmTransform.localRotation = Quaternion.Slerp(_rightArmTransform.localRotation, rightTarget, Mathf.Clamp01(dt * (activeGrab ? 14f : 12f)));
            }

            if (_grabberClawParent != null)
            {
                bool shouldShowClaw = _grabClawLerp > 0.01f;
                // SetActive is called only when visibility changes.
                if (_grabberClawParent.gameObject.activeSelf != shouldShowClaw)
                {
                    _grabberClawParent.gameObject.SetActive(shouldShowClaw);
                }
                if (shouldShowClaw)
                {
                    _grabberClawParent.localScale = Vector3.one * _grabClawLerp;
                    // While shown, the claw spins at 240 degrees per second around its local z
                    // axis.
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
                // The light is zero whenever there is no active grab, even while the orb is still
                // shrinking.
                _grabberLight.intensity = activeGrab ? _grabberLightBaseIntensity * _grabClawLerp : 0f;
            }

            if (_beamLineRenderer != null)
            {
                // Without an active grab or a beam origin, the beam is hidden and the method
                // returns, since this is its last step.
                if (!activeGrab || _beamOriginTransform == null)
                {
                    if (_beamLineRenderer.enabled) _beamLineRenderer.enabled = false;
                    return;
                }
                
                Vector3 p0 = _beamOriginTransform.position;
                Vector3 p2 = grabTarget;
                float dist = Vector3.Distance(p0, p2);
                // The control point sits ahead of the origin along the rig's facing, at 0.45 of
                // the distance but no more than 1.5, raised by 0.05. For example, a distance of 2
                // puts it 0.9 ahead.
                Vector3 anchor1 = p0 + _visualRoot.transform.forward * Mathf.Min(1.5f, dist * 0.45f) + Vector3.up * 0.05f;
                // The control point snaps when the beam was hidden or unset, so a new beam does
                // not sweep in from its old position.
                if (_beamMidSmooth == Vector3.zero || !_beamLineRenderer.enabled)
                {
                    _beamMidSmooth = anchor1;
                }
                else
                {
                    _beamMidSmooth = Vector3.Lerp(_beamMidSmooth, anchor1, Mathf.Clamp01(dt * 16f));
                }
                int smooths = _beamLineRenderer.positionCount;
                for (int i = 0; i < smooths; i++)
                {
                    // Quadratic Bezier from the origin through the control point to the target. t
                    // runs from 0 to 1 across the points, so the first point is the origin and the
                    // last is grabTarget.
                    float t = i / (float)(smooths - 1);
                    float invT = 1f - t;
                    Vector3 curvePoint = (invT * invT * p0) + (2f * invT * t * _beamMidSmooth) + (t * t * p2);
                    _beamLineRenderer.SetPosition(i, curvePoint);
                }
                
                if (_beamMaterial != null)
                {
                    // Scrolling the copied material's texture offset animates the beam.
                    _beamMaterial.mainTextureOffset += _beamScrollSpeed * dt;
                }
                _beamLineRenderer.enabled = true;
            }
        }

        /// <summary>
        /// Shows the name only within 11 units of the main camera and hides it when there is no
        /// main camera. Its forward is set along the camera-to-text direction, and its alpha falls
        /// from full at 5 units to zero at 11.
        /// </summary>
        private void UpdateNameplate()
        {
            if (_nameplateText == null) return;
            Camera mainCam = Camera.main;
            if (mainCam == null)
            {
                _nameplateText.enabled = false;
                return;
            }
            float distance = Vector3.Distance(mainCam.transform.position, _nameplateText.transform.position);
            bool visible = distance <= 11f;
            _nameplateText.enabled = visible;
            if (!visible) return;
            Vector3 diff = _nameplateText.transform.position - mainCam.transform.position;
            _nameplateText.transform.rotation = Quaternion.LookRotation(diff);
            // For example, at 8 units alpha is 0.5 × 0.85 = 0.425.
            float alphaScale = Mathf.Clamp01(1f - ((distance - 5f) / 6f));
            _nameplateText.color = new Color(1f, 1f, 1f, alphaScale * 0.85f);
            // Restores the stored name whenever the text differs from it.
            if (_nameplateText.text != _basePlayerName) _nameplateText.text = _basePlayerName;
        }

        private void OnDestroy()
        {
            // Clearing on destroy also frees the beam and hurt-tint material copies, which are not
            // part of the rig hierarchy.
            ClearDisguise();
        }
    }
}
