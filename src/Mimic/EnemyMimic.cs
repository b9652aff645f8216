/*
 * Runs a disguised enemy as a per-frame state machine. The AI runs only on the master client or in
 * singleplayer; other peers just receive its state and animate it. Update calls UpdateMasterAi,
 * which ticks cooldowns, overhead crouch and stamina, then dispatches on _state to one Tick
 * method. Each Tick steers the navigation wrapper through MoveAtPlayerPace or MoveAgentWithSpeed
 * and sets the look, grab, crouch, sprint, map and dive flags. State changes go through
 * TransitionTo, which resets per-state fields, mirrors the state onto the game's Enemy and
 * broadcasts it. Event listeners wired in Start feed vision, investigation, damage, grab and spawn
 * events into the same machine.
 */
using HarmonyLib;
using RepoMimicMod.Network;
using RepoMimicMod.Reflection;
using RepoMimicMod.Voice;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RepoMimicMod.Mimic
{
    /// <summary>
    /// Sits on the enemy object beside the game's Enemy component. Update returns at once when that
    /// Enemy is missing, so no AI or visuals run without it. The other enemy parts, the visual
    /// controller and the voice emitter are optional: each use is null-checked or guarded by a
    /// helper.
    /// </summary>
    public sealed class EnemyMimic : MonoBehaviour
    {
        private Enemy _enemy;
        private EnemyParent _enemyParent;
        private EnemyNavMeshAgent _navWrapper;
        private NavMeshAgent _unityNavAgent;
        private EnemyVision _vision;
        private EnemyHealth _health;
        private EnemyRigidbody _enemyRb;
        private PhysGrabObject _physGrabObject;
        private EnemyOnScreen _onScreen;
        private EnemyStateInvestigate _stateInvestigate;
        private EnemyStateSpawn _stateSpawn;
        private EnemyStateDespawn _stateDespawn;
        private EnemyStateStunned _stateStunned;
        private Photon.Pun.PhotonView _photonView;

        private MimicVisualController _visuals;
        private MimicVoiceEmitter _voiceEmitter;

        /// <summary>
        /// The byte value of this enum is what BroadcastNetworkState sends and ApplyNetworkState
        /// casts back, so every peer must use the same enum order. On the master it changes through
        /// TransitionTo, the door detour, RestoreStateFromOpenDoor and OnDeath; on clients it
        /// changes only through ApplyNetworkState.
        /// </summary>
        private MimicAiState _state = MimicAiState.Spawn;
        /// <summary>
        /// Seconds spent in the current state. TransitionTo and the door code zero it. Ticks use it
        /// as a timeout, and OpenDoor uses it as the clock for each opening step.
        /// </summary>
        private float _stateTimer;
        private float _bumpCooldownTimer;

        /// <summary>
        /// These starting cooldowns only matter until Start, which replaces voice, sabotage and
        /// hazard push with random values so two mimics spawned together do not act in step.
        /// </summary>
        private float _voiceCooldownTimer = 4f;
        private float _sabotageCooldownTimer = 8f;
        private float _hazardPushCooldownTimer = 10f;
        /// <summary>
        /// Time.time values before which the push and sabotage scans in
        /// TryEvaluateOpportunisticActions may not run again; they throttle scans that walk every
        /// player or valuable.
        /// </summary>
        private float _nextSabotageScanTime;
        private float _nextHazardScanTime;
        /// <summary>
        /// Shared pause clock for the blend activities. While it is above zero most activities
        /// stand still and look around. A new activity zeroes it, and a small bump in
        /// OnTouchPlayerGrabbedObject raises it to at least 0.35 seconds.
        /// </summary>
        private float _blendPauseTimer;
        /// <summary>
        /// Time.time at which LookAtInterestingNearby may pick a new idle gaze point.
        /// </summary>
        private float _nextIdleGazeTime;
        /// <summary>
        /// Time.time at which the periodic broadcast in UpdateMasterAi is due. Every
        /// BroadcastNetworkState call pushes it 0.16 seconds ahead, so an event-driven send also
        /// delays the periodic one.
        /// </summary>
        private float _nextNetworkSyncTime;
        /// <summary>
        /// Progress of one sabotage attempt: the windup clock, whether it finished, how many breaks
        /// were dealt (0 to 2) and whether the lift impulse was given. TickSabotageValuable reads
        /// all four, and both places that start a sabotage reset them.
        /// </summary>
        private float _sabotageWindupTimer;
        private bool _sabotageExecuted;
        private int _sabotageHitCount;
        private bool _sabotageLifted;
        /// <summary>
        /// Sprint bookkeeping for TickStaminaAndSprintBurst and TryStartSprintBurst. The burst
        /// timer is how long the current sprint may last; the cooldown blocks the next burst.
        /// </summary>
        private float _sprintBurstTimer;
        private float _sprintCooldownTimer;
        /// <summary>
        /// Stamina runs from 0 to 1. It drains at 0.28 per second while sprinting and refills at
        /// 0.24 per second otherwise.
        /// </summary>
        private float _stamina = 1f;

        /// <summary>
        /// Which blend activity TickBlendWithPlayers runs, how long it has run, how long it may
        /// run, and how many stops are left in a room search.
        /// </summary>
        private BlendActivity _blendActivity = BlendActivity.SearchRoom;
        private float _activityTimer;
        private float _activityDuration = 8f;
        private int _activityStepsRemaining;
        /// <summary>
        /// Targets of the current activity. ChooseNextBlendActivity clears all three and sets only
        /// the one that fits the chosen activity.
        /// </summary>
        private ValuableObject _inspectValuable;
        private PhysGrabCart _inspectCart;
        private PhysGrabHinge _inspectContainer;
        /// <summary>
        /// Per-attempt state for opening a container. It is passed by reference into
        /// ApplyHingeOpenStep and reset whenever OpenContainer is chosen.
        /// </summary>
        private Vector3 _containerPushDir;
        private float _containerInitialAngle;
        private bool _containerUnlatched;
        private bool _containerFlippedDir;
        private bool _containerOpened = false;
        private float _containerOpenElapsed = 0f;

        /// <summary>
        /// Reused buffer for the overhead sphere cast, so the per-frame crouch check allocates
        /// nothing; any hits past the twelfth are dropped.
        /// </summary>
        private readonly RaycastHit[] _overheadHits = new RaycastHit[12];
        private float _clearanceCrouchHoldTimer;
        private LayerMask _overheadMask;

        /// <summary>
        /// Mask for the PhysGrabObjectHinge layer, used only by the door check ahead of the mimic.
        /// </summary>
        private LayerMask _doorLayerMask;
        /// <summary>
        /// Root used to skip the mimic's own colliders in sphere casts and overhead checks.
        /// </summary>
        private Transform _selfRoot;
        /// <summary>
        /// Maps a hinge's instance id to the Time.time until which it is ignored. Doors and
        /// containers share this map, so a container just opened is also skipped by the door check.
        /// OnEnemySpawn clears it.
        /// </summary>
        private readonly Dictionary<int, float> _doorCooldowns = new Dictionary<int, float>();
        /// <summary>
        /// Door being opened during the OpenDoor detour, with its push direction, starting joint
        /// angle and latch and flip flags for ApplyHingeOpenStep.
        /// </summary>
        private PhysGrabHinge _activeDoor;
        private Vector3 _doorPushDir;
        private float _doorInitialAngle;
        private bool _doorUnlatched;
        private bool _doorFlippedDir;
        /// <summary>
        /// State to return to after a successful door open; TryDetectBlockingDoorAhead saves it
        /// before switching to OpenDoor.
        /// </summary>
        private MimicAiState _doorStateBefore = MimicAiState.BlendWithPlayers;

        /// <summary>
        /// Gaze goal set by the Tick methods. On the master, Update eases _lookTarget toward it
        /// each frame; the eased value is what is drawn and sent.
        /// </summary>
        private Vector3 _desiredLookTarget;
        private float _nextGazeSweepTime;
        /// <summary>
        /// Yaw in degrees and height offset in metres for the travel gaze sweep, rerolled by
        /// SetTravelGaze.
        /// </summary>
        private float _gazeOffsetYaw;
        private float _gazeOffsetHeight;

        /// <summary>
        /// Posture flags that drive the visuals. BroadcastNetworkState packs them into bits 1, 2,
        /// 4, 8 and 16, in this order.
        /// </summary>
        private bool _isCrouching;
        private bool _isSprinting;
        private bool _isFakeGrabbing;
        private bool _isLookingAtMap;
        private bool _isTumbleDiving;
        /// <summary>
        /// Point the hands aim at while fake grabbing. A zero vector means unset, and then the
        /// visuals fall back to the look target.
        /// </summary>
        private Vector3 _grabTarget;
        private bool _hasDestination;
        private Vector3 _destination;
        private Vector3 _lookTarget;

        /// <summary>
        /// Dive cooldown and check throttle, elapsed time, duration, direction and a one-shot guard
        /// for the stop sound.
        /// </summary>
        private float _tumbleDiveCooldownTimer;
        private float _nextTumbleCheckTime;
        private float _tumbleDiveElapsed;
        private float _tumbleDiveDuration = 1.3f;
        private Vector3 _tumbleDiveDir;
        private bool _tumbleDiveStopSoundPlayed;
        /// <summary>
        /// Client-side dive clock, because the master's elapsed dive time is not sent; it only
        /// drives the visual progress on clients.
        /// </summary>
        private float _clientTumbleDiveTimer;

        /// <summary>
        /// While above zero, TryAvoidDisguisePlayer keeps following its current away route and uses
        /// the wider 14.5 metre release distance.
        /// </summary>
        private float _disguiseAvoidHoldTimer;
        private Vector3 _disguiseAvoidDest;

        /// <summary>
        /// Identity of the copied player. The id string and view id are sent to clients; the avatar
        /// reference is local to each peer.
        /// </summary>
        private string _disguiseSteamId = string.Empty;
        private PlayerAvatar _disguisePlayer;
        private int _disguisePlayerViewId;
        /// <summary>
        /// Teammate the mimic keeps near while blending.
        /// </summary>
        private PlayerAvatar _anchorPlayer;
        /// <summary>
        /// Victim and flat push direction chosen by TryFindHazardOpportunity, used by
        /// TickHazardPush.
        /// </summary>
        private PlayerAvatar _pushVictim;
        private Vector3 _pushHazardDirection;
        private ValuableObject _sabotageTarget;

        /// <summary>
        /// Scene scans cached per spawn. Hazards are scanned once, carts rescanned at most every 6
        /// seconds and hinges every 8; OnEnemySpawn clears all three.
        /// </summary>
        private bool _hazardsScanned;
        private DeathPitForce[] _deathPits;
        private HurtCollider[] _pitHurtColliders;
        private Trap[] _levelTraps;
        private PhysGrabCart[] _levelCarts;
        private float _nextCartScanTime;
        private PhysGrabHinge[] _levelHinges;
        private float _nextHingeScanTime;

        public MimicAiState CurrentState => _state;
        /// <summary>
        /// True only while the game reports the enemy stunned; Update uses it to lift the per-frame
        /// grab block.
        /// </summary>
        public bool IsGrabbableLikePlayer => _enemy != null && _enemy.IsStunned();

        /// <summary>
        /// Momentum of recent small bumps. It is cleared 1.6 seconds after the last one, and once
        /// this total plus a new hit reaches 4.2 the hit counts as a knockdown.
        /// </summary>
        private float _recentBumpAccum;
        private float _recentBumpDecayTimer;

        /// <summary>
        /// Collects component references once. The grab object is looked for on this object, then
        /// its children, then the enemy parent's children. The photon view is looked for here, then
        /// on a parent. Each lookup falls through only when the previous one finds nothing.
        /// </summary>
        private void Awake()
        {
            _enemy = GetComponent<Enemy>();
            _enemyParent = GetComponentInParent<EnemyParent>();
            _navWrapper = GetComponent<EnemyNavMeshAgent>();
            _vision = GetComponent<EnemyVision>();
            _health = GetComponent<EnemyHealth>();
            _enemyRb = GetComponent<EnemyRigidbody>();
            _physGrabObject = GetComponent<PhysGrabObject>() ?? GetComponentInChildren<PhysGrabObject>(true) ?? (_enemyParent != null ? _enemyParent.GetComponentInChildren<PhysGrabObject>(true) : null);
            _onScreen = GetComponent<EnemyOnScreen>();
            _stateInvestigate = GetComponent<EnemyStateInvestigate>();
            _stateSpawn = GetComponent<EnemyStateSpawn>();
            _stateDespawn = GetComponent<EnemyStateDespawn>();
            _stateStunned = GetComponent<EnemyStateStunned>() ?? GetComponentInChildren<EnemyStateStunned>(true);
            _photonView = GetComponent<Photon.Pun.PhotonView>() ?? GetComponentInParent<Photon.Pun.PhotonView>();

            _visuals = GetComponent<MimicVisualController>();
            _voiceEmitter = GetComponent<MimicVoiceEmitter>();

            // Falls back to the scene root when no enemy parent exists, so the self-collider
            // filter always has a root to test against.
            _selfRoot = _enemyParent != null ? _enemyParent.transform : transform.root;
            // LayerMask.GetMask returns 0 when none of the names exist, and the checks that use
            // these masks return early on 0.
            _overheadMask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObject");
            _doorLayerMask = LayerMask.GetMask("PhysGrabObjectHinge");

            // Rotation updates are switched off on both the wrapper and the underlying
            // NavMeshAgent, so path following moves the mimic but never turns it.
            if (_navWrapper != null)
            {
                _navWrapper.updateRotation = false;
                _unityNavAgent = RepoReflection.GetNavAgent(_navWrapper);
                if (_unityNavAgent != null)
                {
                    _unityNavAgent.updateRotation = false;
                }
            }
        }

        /// <summary>
        /// Wires the game's enemy events to handlers, mutes the sighting stinger and near-enemy
        /// music, picks a disguise, then randomizes the first cooldowns. The first activity is
        /// chosen last, after the look target is set. No listener is removed anywhere in this
        /// class.
        /// </summary>
        private void Start()
        {
            if (_vision != null)
            {
                _vision.onVisionTriggered.AddListener(OnVisionTriggered);
            }

            if (_stateInvestigate != null)
            {
                _stateInvestigate.onInvestigateTriggered.AddListener(OnInvestigateTriggered);
            }

            if (_stateSpawn != null)
            {
                _stateSpawn.OnSpawn.AddListener(OnEnemySpawn);
            }

            if (_stateDespawn != null)
            {
                _stateDespawn.OnDespawn.AddListener(OnEnemyDespawn);
            }

            if (_health != null)
            {
                _health.onHurt.AddListener(OnHurt);
                _health.onDeath.AddListener(OnDeath);
                _health.onObjectHurt.AddListener(OnObjectHurt);
            }

            if (_enemyRb != null)
            {
                _enemyRb.onGrabbed.AddListener(OnGrabbed);
                _enemyRb.onTouchPlayerGrabbedObject.AddListener(OnTouchPlayerGrabbedObject);
            }

            if (_enemy != null)
            {
                // Both flags are cleared again on every Update and on despawn and death, not only
                // here.
                _enemy.SightingStinger = false;
                _enemy.EnemyNearMusic = false;
            }

            SelectAndApplyDisguise();
            _voiceCooldownTimer = Random.Range(3f, 7f);
            _sabotageCooldownTimer = Random.Range(6f, 12f);
            _hazardPushCooldownTimer = Random.Range(8f, 14f);
            // The first dive cannot happen for 18 to 32 seconds; later cooldowns are longer, 24 to
            // 46 seconds.
            _tumbleDiveCooldownTimer = Random.Range(18f, 32f);

            // Starts the gaze 4 metres ahead at 1.35 metres, the head height used for player gaze
            // elsewhere, so the first eased frames do not swing from the origin.
            _desiredLookTarget = transform.position + transform.forward * 4f + Vector3.up * 1.35f;
            _lookTarget = _desiredLookTarget;
            ChooseNextBlendActivity(true);
        }

        /// <summary>
        /// Runs on every peer. The grab block and music flags are renewed here, only the master
        /// runs the AI and eases the look target, and every peer then updates the visuals from the
        /// current flags.
        /// </summary>
        private void Update()
        {
            if (_enemy == null)
            {
                return;
            }

            _enemy.SightingStinger = false;
            _enemy.EnemyNearMusic = false;

            // Renews a 0.3 second grab block on every frame while not stunned, so the block only
            // lapses once a stun begins.
            if (_physGrabObject != null && !IsGrabbableLikePlayer)
            {
                _physGrabObject.OverrideGrabDisable(0.3f);
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                UpdateMasterAi();
                // Moves 6.5 times the frame time of the remaining gap each frame, clamped to 1. At
                // 60 frames per second that is about 11 percent per frame, so a sudden new target
                // becomes a short sweep of the head.
                _lookTarget = Vector3.Lerp(_lookTarget, _desiredLookTarget, Mathf.Clamp01(Time.deltaTime * 6.5f));
            }
            else
            {
                // Counts up only while the dive flag from the network is set and resets otherwise,
                // giving UpdateVisualPresentation a local progress clock.
                _clientTumbleDiveTimer = _isTumbleDiving ? _clientTumbleDiveTimer + Time.deltaTime : 0f;
            }

            UpdateVisualPresentation();
        }

        /// <summary>
        /// Plays one voice line locally and asks MimicNetworkSync to play the same one elsewhere.
        /// The snippet is looked up by the disguise id with allowFallback set to true, unlike the
        /// stricter lookup in SelectAndApplyDisguise. Nothing plays when no emitter exists or the
        /// lookup returns null.
        /// </summary>
        public void ForcePlayVoiceSnippet(bool distorted)
        {
            if (_voiceEmitter == null)
            {
                return;
            }

            VoiceSnippet snippet = VoiceSnippetManager.Instance.SelectBestSnippet(_disguiseSteamId, allowFallback: true);
            if (snippet == null)
            {
                return;
            }

            // A glitch is forced when distorted is set, otherwise rolled against the configured
            // chance. Glitched lines get a wider pitch band, 0.91 to 1.07 instead of 0.97 to 1.03.
            bool subtleGlitch = distorted || Random.value < MimicConfig.SubtleVoiceGlitchChance.Value;
            float pitch = subtleGlitch
                ? Random.Range(0.91f, 1.07f)
                : Random.Range(0.97f, 1.03f);

            _voiceEmitter.PlaySnippet(snippet, pitch, subtleGlitch);

            // View id 0 is sent when the mimic has no PhotonView.
            int mimicViewId = _photonView != null ? _photonView.ViewID : 0;
            MimicNetworkSync.Instance.BroadcastVoicePlay(mimicViewId, snippet, pitch, subtleGlitch);
        }

        /// <summary>
        /// Client side of state sync; it returns at once on the master, so the master's own
        /// simulation is never overwritten. The bits must match BroadcastNetworkState: 1 crouch, 2
        /// sprint, 4 fake grab, 8 map, 16 dive. For example, flags 6 mean sprinting and fake
        /// grabbing only. The single look target fills both gaze and grab target, because the
        /// sender already picks whichever one is active.
        /// </summary>
        public void ApplyNetworkState(byte aiStateByte, string disguiseSteamId, int disguisePlayerViewId, byte postureFlags, Vector3 lookTarget)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            _state = (MimicAiState)aiStateByte;
            _isCrouching = (postureFlags & 1) != 0;
            _isSprinting = (postureFlags & 2) != 0;
            _isFakeGrabbing = (postureFlags & 4) != 0;
            _isLookingAtMap = (postureFlags & 8) != 0;
            _isTumbleDiving = (postureFlags & 16) != 0;
            if (!_isTumbleDiving)
            {
                _clientTumbleDiveTimer = 0f;
            }
            _lookTarget = lookTarget;
            _grabTarget = lookTarget;

            // The disguise is looked up again only when the id changes, so repeated packets do not
            // reapply the look. If the player cannot be found, the old disguise and id stay, and
            // the next packet tries again.
            if (!string.IsNullOrEmpty(disguiseSteamId) && disguiseSteamId != _disguiseSteamId)
            {
                PlayerAvatar player = FindPlayerForDisguise(disguiseSteamId, disguisePlayerViewId);
                if (player != null)
                {
                    ApplyDisguisePlayer(player);
                }
            }
        }

        /// <summary>
        /// One master AI frame, in fixed order: death check, stun and forced-leave overrides,
        /// cooldown ticks, overhead crouch, stamina, the state's Tick, then the periodic broadcast.
        /// Crouch is decided before the Tick so MoveAtPlayerPace sees this frame's crouch when it
        /// picks a speed.
        /// </summary>
        private void UpdateMasterAi()
        {
            // Death is read through reflection with false as the fallback. Once dead, every
            // posture flag drops, the state moves to Despawn and the parent is asked to despawn on
            // each frame, and nothing below runs.
            bool mimicDead = _health != null && RepoReflection.Get(RepoReflection.EnemyHealthDead, _health, false);
            if (mimicDead)
            {
                StopAgent();
                _isSprinting = false;
                _isFakeGrabbing = false;
                _isLookingAtMap = false;
                _isTumbleDiving = false;
                _isCrouching = false;
                if (_state != MimicAiState.Despawn)
                {
                    TransitionTo(MimicAiState.Despawn);
                }
                _enemyParent?.Despawn();
                return;
            }

            // A stun always takes over. Forced leave applies only when not stunned, and only
            // outside Retreat, Despawn and a door detour (which resumes its own state within 1.25
            // seconds), so Retreat is entered once and Despawn is never pulled back into it.
            if (_enemy.IsStunned())
            {
                if (_state != MimicAiState.Stunned)
                {
                    TransitionTo(MimicAiState.Stunned);
                }
            }
            else if (SemiFunc.EnemyForceLeave(_enemy) && _state != MimicAiState.Retreat && _state != MimicAiState.Despawn && _state != MimicAiState.OpenDoor)
            {
                TransitionTo(MimicAiState.Retreat);
            }

            // Cooldowns count down past zero by up to one frame and stop there; every check treats
            // zero or below as ready.
            if (_sabotageCooldownTimer > 0f)
            {
                _sabotageCooldownTimer -= Time.deltaTime;
            }

            if (_hazardPushCooldownTimer > 0f)
            {
                _hazardPushCooldownTimer -= Time.deltaTime;
            }

            if (_tumbleDiveCooldownTimer > 0f)
            {
                _tumbleDiveCooldownTimer -= Time.deltaTime;
            }

            if (_bumpCooldownTimer > 0f)
            {
                _bumpCooldownTimer -= Time.deltaTime;
            }

            // The bump total is cleared once 1.6 seconds pass without another small bump.
            if (_recentBumpDecayTimer > 0f)
            {
                _recentBumpDecayTimer -= Time.deltaTime;
                if (_recentBumpDecayTimer <= 0f)
                {
                    _recentBumpAccum = 0f;
                }
            }

            // Stunned and despawning mimics never crouch or read the map, so a knocked-down body
            // does not keep a crouched pose.
            if (_state != MimicAiState.Stunned && _state != MimicAiState.Despawn)
            {
                UpdateClearanceCrouch(Time.deltaTime);
            }
            else
            {
                _isCrouching = false;
                _isLookingAtMap = false;
            }

            // Stamina is ticked before the state's Tick, so a burst that ran out this frame is
            // already zero when the Tick decides whether to sprint.
            TickStaminaAndSprintBurst(Time.deltaTime);
            _stateTimer += Time.deltaTime;

            switch (_state)
            {
                case MimicAiState.Spawn:
                    TickSpawn();
                    break;
                case MimicAiState.BlendWithPlayers:
                    TickBlendWithPlayers();
                    break;
                case MimicAiState.WanderNearby:
                    TickWanderNearby();
                    break;
                case MimicAiState.Investigate:
                    TickInvestigate();
                    break;
                case MimicAiState.SabotageValuable:
                    TickSabotageValuable();
                    break;
                case MimicAiState.HazardPush:
                    TickHazardPush();
                    break;
                case MimicAiState.Evade:
                    TickEvade();
                    break;
                case MimicAiState.Stunned:
                    TickStunned();
                    break;
                case MimicAiState.Retreat:
                    TickRetreat();
                    break;
                case MimicAiState.Despawn:
                    TickDespawn();
                    break;
                case MimicAiState.OpenDoor:
                    TickOpenDoor();
                    break;
                case MimicAiState.TumbleDive:
                    TickTumbleDive();
                    break;
            }

            // Sends state at least every 0.16 seconds even when nothing changes, so clients that
            // missed a packet catch up.
            if (Time.time >= _nextNetworkSyncTime)
            {
                BroadcastNetworkState();
            }
        }

        /// <summary>
        /// Holds still for 0.35 seconds after spawning. It retries the disguise when the visuals
        /// still have none, then starts blending.
        /// </summary>
        private void TickSpawn()
        {
            StopAgent();
            if (_stateTimer >= 0.35f)
            {
                if (_visuals != null && !_visuals.HasDisguise)
                {
                    SelectAndApplyDisguise();
                }
                TransitionTo(MimicAiState.BlendWithPlayers);
            }
        }

        /// <summary>
        /// Main disguised behaviour, in priority order: a chance to push or sabotage first, then
        /// moving away from the copied player, then the current activity. Dive checks follow only
        /// the moving activities, and a started dive returns before the voice tick. Voice only
        /// plays when a living player is within 25 metres.
        /// </summary>
        private void TickBlendWithPlayers()
        {
            if (TryEvaluateOpportunisticActions())
            {
                return;
            }

            if (TryAvoidDisguisePlayer())
            {
                TickPeriodicVoice(25f);
                return;
            }

            // The anchor is picked again when it is no longer a valid player, or when it is the
            // copied player while someone else is alive, so the mimic does not tail the person it
            // looks like.
            if (!IsPlayerValidTarget(_anchorPlayer) ||
                (_anchorPlayer == _disguisePlayer && HasOtherLivingPlayerBesidesDisguise()))
            {
                _anchorPlayer = PickAnchorPlayer();
            }

            // With no valid player at all the mimic wanders; TickWanderNearby comes back here once
            // any player is within 60 metres.
            if (_anchorPlayer == null)
            {
                TransitionTo(MimicAiState.WanderNearby);
                return;
            }

            float dt = Time.deltaTime;
            _activityTimer += dt;

            // Activity time runs out regardless of progress, so a stuck walk or an unreachable
            // target still ends.
            if (_activityTimer >= _activityDuration)
            {
                ChooseNextBlendActivity(false);
            }

            switch (_blendActivity)
            {
                case BlendActivity.InspectValuable:
                    TickInspectValuable(dt);
                    break;
                case BlendActivity.CheckCart:
                    TickCheckCart(dt);
                    break;
                case BlendActivity.HangWithTeammate:
                    TickHangWithTeammate(dt);
                    if (TryStartTumbleDive())
                    {
                        return;
                    }
                    break;
                case BlendActivity.ScoutNearby:
                    TickScoutNearby(dt);
                    if (TryStartTumbleDive())
                    {
                        return;
                    }
                    break;
                case BlendActivity.OpenContainer:
                    TickOpenContainer(dt);
                    break;
                case BlendActivity.CheckMap:
                    TickCheckMap(dt);
                    break;
                default:
                    TickSearchRoom(dt);
                    if (TryStartTumbleDive())
                    {
                        return;
                    }
                    break;
            }

            TickPeriodicVoice(25f);
        }

        /// <summary>
        /// Weighted random choice of the next blend activity. All per-activity state is cleared
        /// first. When the anchor is over 16 metres away, HangWithTeammate is forced so the mimic
        /// catches up. Valuable, cart and container activities are offered only when such a target
        /// was found, and the previous activity's weight drops to a quarter. Example, not initial,
        /// last activity SearchRoom, a valuable nearby: 0.525 + 1.8 + 1.4 + 1.3 + 2.2 = 7.225, so a
        /// repeat has about a 7 percent chance.
        /// </summary>
        private void ChooseNextBlendActivity(bool initial)
        {
            _activityTimer = 0f;
            _blendPauseTimer = 0f;
            _hasDestination = false;
            _isFakeGrabbing = false;
            _isLookingAtMap = false;
            _inspectValuable = null;
            _inspectCart = null;
            _inspectContainer = null;

            float anchorDist = _anchorPlayer != null
                ? Vector3.Distance(transform.position, _anchorPlayer.transform.position)
                : 0f;
            // The forced catch-up skips the weighted pick and gets its own 6 to 10 second
            // duration.
            if (_anchorPlayer != null && anchorDist > 16f)
            {
                _blendActivity = BlendActivity.HangWithTeammate;
                _activityDuration = Random.Range(6f, 10f);
                return;
            }

            // The three searches use different radii: 15 metres for valuables, 18 for carts and 14
            // for closed containers.
            var valuable = FindNearbyValuable(15f);
            var cart = FindNearbyCart(18f);
            var container = FindNearbyClosedContainer(14f);
            // The first choice after spawn favours searching the room and makes reading the map
            // rare.
            var weights = new List<(BlendActivity act, float weight)>
            {
                (BlendActivity.SearchRoom, initial ? 2.5f : 2.1f),
                (BlendActivity.HangWithTeammate, 1.8f),
                (BlendActivity.ScoutNearby, 1.4f),
                (BlendActivity.CheckMap, initial ? 0.5f : 1.3f)
            };

            if (valuable != null)
            {
                weights.Add((BlendActivity.InspectValuable, 2.2f));
            }

            if (cart != null)
            {
                weights.Add((BlendActivity.CheckCart, 1.5f));
            }

            if (container != null)
            {
                weights.Add((BlendActivity.OpenContainer, 2.3f));
            }

            float totalWeight = 0f;
            for (int index = 0; index < weights.Count; index++)
            {
                // The weight of the activity just finished is cut to a quarter (none has finished
                // on the initial pick). The list always holds at least four entries, so the count
                // test always passes here.
                float candidateWeight = !initial && weights[index].act == _blendActivity && weights.Count > 1
                    ? weights[index].weight * 0.25f
                    : weights[index].weight;
                totalWeight += candidateWeight;
                weights[index] = (weights[index].act, candidateWeight);
            }

            // Cumulative pick: each weight covers its own slice of 0 to totalWeight. SearchRoom
            // stays the result if rounding lets the pick pass every slice.
            float pick = Random.Range(0f, totalWeight);
            float cumulative = 0f;
            BlendActivity chosen = BlendActivity.SearchRoom;
            foreach ((BlendActivity act, float weight) in weights)
            {
                cumulative += weight;
                if (pick <= cumulative)
                {
                    chosen = act;
                    break;
                }
            }

            _blendActivity = chosen;

            // Sets the duration for the chosen activity and its target. Some activities also roll
            // a sprint burst at the start; for example, InspectValuable sprints with a 45 percent
            // chance, for 1.2 to 2.2 seconds.
            switch (_blendActivity)
            {
                case BlendActivity.SearchRoom:
                    _activityDuration = Random.Range(7f, 13f);
                    // The integer overload of Random.Range excludes its upper bound, so a room
                    // search has 2 or 3 stops.
                    _activityStepsRemaining = Random.Range(2, 4);
                    break;
                case BlendActivity.InspectValuable:
                    _inspectValuable = valuable;
                    _activityDuration = Random.Range(4.5f, 7.5f);
                    TryStartSprintBurst(0.45f, 1.2f, 2.2f);
                    break;
                case BlendActivity.CheckCart:
                    _inspectCart = cart;
                    _activityDuration = Random.Range(4f, 6.5f);
                    TryStartSprintBurst(0.55f, 1.1f, 2f);
                    break;
                case BlendActivity.HangWithTeammate:
                    _activityDuration = Random.Range(6f, 11f);
                    break;
                case BlendActivity.ScoutNearby:
                    _activityDuration = Random.Range(5.5f, 9.5f);
                    TryStartSprintBurst(0.75f, 1.4f, 2.6f);
                    break;
                case BlendActivity.OpenContainer:
                    _inspectContainer = container;
                    _containerPushDir = Vector3.zero;
                    _containerInitialAngle = 0f;
                    _containerUnlatched = false;
                    _containerFlippedDir = false;
                    _containerOpened = false;
                    _containerOpenElapsed = 0f;
                    _activityDuration = Random.Range(6.5f, 9.5f);
                    TryStartSprintBurst(0.4f, 1f, 1.9f);
                    break;
                case BlendActivity.CheckMap:
                    _activityDuration = Random.Range(2.2f, 4.2f);
                    // The map pose is set at once, so it shows on the first frame of the activity.
                    _isLookingAtMap = true;
                    break;
            }
        }

        /// <summary>
        /// Walks to a few points near a spot 35 percent of the way toward the anchor, pausing 0.7
        /// to 1.8 seconds at each stop and looking around, then picks a new activity after the last
        /// stop. A stop counts as reached within 1.1 metres, ignoring height.
        /// </summary>
        private void TickSearchRoom(float dt)
        {
            if (_blendPauseTimer > 0f)
            {
                _blendPauseTimer -= dt;
                _isSprinting = false;
                StopAgent();
                LookAtInterestingNearby(_anchorPlayer.transform.position);
                return;
            }

            // Without a destination a new point is picked and no stop is counted. A reached
            // destination counts one stop, then either ends the activity or starts a pause; the
            // next point is picked after that pause.
            if (!_hasDestination || ReachedDestination(1.1f))
            {
                if (_hasDestination)
                {
                    _activityStepsRemaining--;
                    if (_activityStepsRemaining <= 0)
                    {
                        ChooseNextBlendActivity(false);
                        return;
                    }

                    _blendPauseTimer = Random.Range(0.7f, 1.8f);
                    _isFakeGrabbing = false;
                    _hasDestination = false;
                    return;
                }

                // Example: with the anchor 20 metres east, the centre lies 7 metres east, and the
                // point falls 3.5 to 8.25 metres from it, since PickCasualBlendPointNear caps the
                // ring at 75 percent of the maximum.
                Vector3 searchCentre = Vector3.Lerp(transform.position, _anchorPlayer.transform.position, 0.35f);
                _destination = PickCasualBlendPointNear(searchCentre, 3.5f, 11f);
                _hasDestination = true;
                _isFakeGrabbing = false;
                if (!_isCrouching)
                {
                    TryStartSprintBurst(0.4f, 1.1f, 2.1f);
                }
            }

            // Sprint lasts only while the burst timer runs and never while crouched.
            _isSprinting = !_isCrouching && _sprintBurstTimer > 0f;
            MoveAtPlayerPace(_destination);
            SetTravelGaze(_destination, true);
        }

        /// <summary>
        /// Walks to a chosen valuable and either starts a sabotage or mimes handling it. The
        /// activity ends once the valuable is destroyed or inactive.
        /// </summary>
        private void TickInspectValuable(float dt)
        {
            if (_inspectValuable == null || !_inspectValuable.gameObject.activeInHierarchy)
            {
                ChooseNextBlendActivity(false);
                return;
            }

            Vector3 targetPos = _inspectValuable.transform.position;
            float distToTarget = Vector3.Distance(transform.position, targetPos);

            // Sabotage needs the feature on, the cooldown over and the item within 3.2 metres. The
            // item must also be worth more than 0.5, not committed to extraction and not held by
            // anyone.
            if (MimicConfig.EnableValuableSabotage.Value && _sabotageCooldownTimer <= 0f && distToTarget <= 3.2f)
            {
                float dollarValue = RepoReflection.GetValuableDollarValue(_inspectValuable);
                var physObj = RepoReflection.GetValuablePhysGrabObject(_inspectValuable);
                if (dollarValue > 0.5f &&
                    !RepoReflection.IsValuableCommittedToExtraction(_inspectValuable) &&
                    (physObj == null || physObj.playerGrabbing == null || physObj.playerGrabbing.Count == 0))
                {
                    // Both the mimic and the item must be unseen; a player watching either blocks
                    // the switch. The sabotage fields are reset before the switch, as in
                    // TryEvaluateOpportunisticActions.
                    if (!IsObservedByAnyLivingPlayer(transform.position) && !IsObservedByAnyLivingPlayer(targetPos))
                    {
                        _sabotageTarget = _inspectValuable;
                        _sabotageWindupTimer = 0f;
                        _sabotageExecuted = false;
                        _sabotageHitCount = 0;
                        _sabotageLifted = false;
                        TransitionTo(MimicAiState.SabotageValuable);
                        return;
                    }
                }
            }

            // Approaches until 1.85 metres. Once a pause has started it stays in the standing
            // branch even if the item drifts away, so the mime plays to its end.
            if (distToTarget > 1.85f && _blendPauseTimer <= 0f)
            {
                _isFakeGrabbing = false;
                // Sprints only while still more than 4.5 metres out, so it slows to a walk for the
                // last steps.
                _isSprinting = !_isCrouching && _sprintBurstTimer > 0f && distToTarget > 4.5f;
                MoveAtPlayerPace(targetPos);
                SetTravelGaze(targetPos, scanning: false);
            }
            else
            {
                StopAgent();
                _isSprinting = false;

                // Arrival starts a 1.5 to 3.1 second pause. The hands reach only while between
                // 0.35 and 1.8 seconds remain, so a 3 second pause looks for 1.2 seconds, grabs
                // for 1.45 and lets go for the last 0.35.
                if (_blendPauseTimer <= 0f)
                {
                    _blendPauseTimer = Random.Range(1.5f, 3.1f);
                }

                _blendPauseTimer -= dt;
                _isFakeGrabbing = _blendPauseTimer > 0.35f && _blendPauseTimer < 1.8f;
                _desiredLookTarget = targetPos;
                _grabTarget = targetPos;

                if (_blendPauseTimer <= 0f)
                {
                    _isFakeGrabbing = false;
                    ChooseNextBlendActivity(false);
                }
            }
        }

        /// <summary>
        /// Walks to the nearest cart, stops within 2.2 metres and looks into it for 1.4 to 2.8
        /// seconds, then picks a new activity. A destroyed or inactive cart ends the activity at
        /// once.
        /// </summary>
        private void TickCheckCart(float dt)
        {
            if (_inspectCart == null || !_inspectCart.gameObject.activeInHierarchy)
            {
                ChooseNextBlendActivity(false);
                return;
            }

            Vector3 targetPos = _inspectCart.transform.position;
            float distToTarget = Vector3.Distance(transform.position, targetPos);

            if (distToTarget > 2.2f && _blendPauseTimer <= 0f)
            {
                _isFakeGrabbing = false;
                _isSprinting = !_isCrouching && _sprintBurstTimer > 0f && distToTarget > 5f;
                MoveAtPlayerPace(targetPos);
                SetTravelGaze(targetPos, scanning: false);
            }
            else
            {
                StopAgent();
                _isSprinting = false;

                // The fake grab is rolled once per pause, with a 45 percent chance, and held for
                // the whole pause.
                if (_blendPauseTimer <= 0f)
                {
                    _blendPauseTimer = Random.Range(1.4f, 2.8f);
                    _isFakeGrabbing = Random.value < 0.45f;
                }

                _blendPauseTimer -= dt;
                // Gaze and hands aim 0.45 metres above the cart's origin.
                _desiredLookTarget = targetPos + Vector3.up * 0.45f;
                _grabTarget = targetPos + Vector3.up * 0.45f;

                if (_blendPauseTimer <= 0f)
                {
                    _isFakeGrabbing = false;
                    ChooseNextBlendActivity(false);
                }
            }
        }

        /// <summary>
        /// Stays inside the configured follow band around the anchor. Outside the band it heads
        /// straight back toward the anchor. Inside, half of the arrivals pause to look around and
        /// the rest walk to another point in the band.
        /// </summary>
        private void TickHangWithTeammate(float dt)
        {
            Vector3 anchorPos = _anchorPlayer.transform.position;
            float dist = Vector3.Distance(transform.position, anchorPos);
            float minD = MimicConfig.FollowDistanceMin.Value;
            // The band is at least 1.5 metres wide even when the config gives a maximum below the
            // minimum: min 3 and max 2 become 3 to 4.5.
            float maxD = Mathf.Max(minD + 1.5f, MimicConfig.FollowDistanceMax.Value);

            if (dist > maxD)
            {
                _blendPauseTimer = 0f;
                _isFakeGrabbing = false;
                if (!_isCrouching && dist > maxD + 2.5f)
                {
                    TryStartSprintBurst(0.85f, 1.4f, 2.6f);
                }

                // Far behind, more than 6 metres past the band, it sprints even without a burst,
                // so it never falls far behind a running teammate.
                _isSprinting = !_isCrouching && (_sprintBurstTimer > 0f || dist > maxD + 6f);

                // The follow point is on the anchor's near side, minD to minD plus 1.6 metres from
                // the anchor along the line to the mimic. When the two stand on the same spot it
                // uses the point behind the anchor instead.
                Vector3 awayFromPlayer = transform.position - anchorPos;
                awayFromPlayer.y = 0f;
                Vector3 approachDir = awayFromPlayer.sqrMagnitude > 0.1f
                    ? awayFromPlayer.normalized
                    : -_anchorPlayer.transform.forward;

                Vector3 followTarget = anchorPos + approachDir * RandomRange(minD, minD + 1.6f);
                MoveAtPlayerPace(followTarget);
                SetTravelGaze(anchorPos + Vector3.up * 1.35f, scanning: true);
                return;
            }

            if (_blendPauseTimer > 0f)
            {
                _blendPauseTimer -= dt;
                _isSprinting = false;
                StopAgent();
                if (!TryLookAtTalkingPlayer())
                {
                    // During a pause a talking player is watched first. Otherwise there is a 2
                    // percent chance each frame to look 6 metres along the anchor's facing, as if
                    // looking where they look.
                    if (Random.value < 0.02f)
                    {
                        _desiredLookTarget = _anchorPlayer.transform.position +
                                             _anchorPlayer.transform.forward * 6f +
                                             Vector3.up * 1.1f;
                    }
                    else
                    {
                        LookAtInterestingNearby(anchorPos);
                    }
                }
                return;
            }

            // Each reached point is a coin flip: pause for 1.2 to 2.8 seconds, or pick another
            // point in the band straight away.
            if (!_hasDestination || ReachedDestination(1.05f))
            {
                if (Random.value < 0.5f)
                {
                    _blendPauseTimer = Random.Range(1.2f, 2.8f);
                    _isSprinting = false;
                    _isFakeGrabbing = false;
                    _hasDestination = false;
                    return;
                }

                _destination = PickCasualBlendPointNear(anchorPos, minD, maxD);
                _hasDestination = true;
                _isFakeGrabbing = false;
                // Sprint bursts here only start when the anchor is sprinting, so the mimic matches
                // the anchor's pace.
                if (!_isCrouching && RepoReflection.IsPlayerSprinting(_anchorPlayer))
                {
                    TryStartSprintBurst(0.65f, 1.1f, 2f);
                }
            }

            _isSprinting = !_isCrouching && _sprintBurstTimer > 0f;
            MoveAtPlayerPace(_destination);
            SetTravelGaze(_destination, scanning: true);
        }

        /// <summary>
        /// Walks to one roam point from the game, with a chance to sprint, then pauses 1 to 2.2
        /// seconds and picks a new activity. When the game gives no roam point the activity ends at
        /// once.
        /// </summary>
        private void TickScoutNearby(float dt)
        {
            if (!_hasDestination)
            {
                if (SemiFunc.EnemyRoamPoint(_enemy, out Vector3 roamPoint))
                {
                    _destination = roamPoint;
                    _hasDestination = true;
                    _isFakeGrabbing = false;
                    if (!_isCrouching)
                    {
                        TryStartSprintBurst(0.7f, 1.3f, 2.4f);
                    }
                }
                else
                {
                    ChooseNextBlendActivity(false);
                    return;
                }
            }

            if (_blendPauseTimer > 0f)
            {
                _blendPauseTimer -= dt;
                _isSprinting = false;
                StopAgent();
                LookAtInterestingNearby(_anchorPlayer.transform.position);
                if (_blendPauseTimer <= 0f) ChooseNextBlendActivity(false);
                return;
            }

            _isSprinting = !_isCrouching && _sprintBurstTimer > 0f;
            MoveAtPlayerPace(_destination);
            SetTravelGaze(_destination, scanning: true);

            float distToAnchor = Vector3.Distance(transform.position, _anchorPlayer.transform.position);
            // The pause also starts when the anchor is more than 21 metres away, so scouting never
            // strays far before the next choice.
            if (ReachedDestination(1.3f) || distToAnchor > 21f)
            {
                _blendPauseTimer = Random.Range(1f, 2.2f);
            }
        }

        /// <summary>
        /// Mimes reading the map. For the first 30 percent of the activity it drifts to a point
        /// about 1.4 metres ahead at 55 percent walking speed, then stands still.
        /// </summary>
        private void TickCheckMap(float dt)
        {
            _isLookingAtMap = true;
            _isSprinting = false;
            _isFakeGrabbing = false;

            // The drift point is sampled once. If the navmesh has nothing within 1.2 metres, the
            // mimic stays still for the whole activity.
            if (_activityTimer < _activityDuration * 0.3f && !_hasDestination)
            {
                Vector3 initialSway = transform.forward;
                initialSway.y = 0f;
                if (initialSway.sqrMagnitude < 0.01f)
                {
                    initialSway = Vector3.forward;
                }
                if (NavMesh.SamplePosition(transform.position + initialSway.normalized * 1.4f, out NavMeshHit swayHit, 1.2f, NavMesh.AllAreas))
                {
                    _destination = swayHit.position;
                    _hasDestination = true;
                }
            }

            if (_hasDestination && _activityTimer < _activityDuration * 0.3f && !ReachedDestination(0.45f))
            {
                MoveAgentWithSpeed(_destination, GetPlayerWalkSpeed() * 0.55f);
            }
            else
            {
                StopAgent();
            }

            Vector3 mapFacing = transform.forward;
            mapFacing.y = 0f;
            if (mapFacing.sqrMagnitude < 0.01f)
            {
                mapFacing = Vector3.forward;
            }
            // Gaze stays 2.5 metres ahead and only 0.72 metres up, a lowered head over the map.
            _desiredLookTarget = transform.position + mapFacing.normalized * 2.5f + Vector3.up * 0.72f;
        }

        /// <summary>
        /// Fakes a player's tumble along _tumbleDiveDir. Speed fades from 6.4 to 0.4 over the first
        /// 82 percent of the dive, then the mimic stops and plays the copied player's tumble stop
        /// sound once. Example: 1.3 seconds long and 0.533 seconds in gives progress 0.41, push 0.5
        /// and speed 3.4.
        /// </summary>
        private void TickTumbleDive()
        {
            _isTumbleDiving = true;
            _isSprinting = false;
            _isLookingAtMap = false;
            _isFakeGrabbing = false;

            _tumbleDiveElapsed += Time.deltaTime;
            // The duration is floored at 0.4 seconds, so progress never divides by a tiny or zero
            // value.
            float progress = Mathf.Clamp01(_tumbleDiveElapsed / Mathf.Max(0.4f, _tumbleDiveDuration));

            if (progress < 0.82f)
            {
                float push = progress / 0.82f;
                float diveSpeed = Mathf.Lerp(6.4f, 0.4f, push);

                // Each frame the goal is 2 metres ahead snapped to the navmesh within 1.5 metres.
                // Without navmesh there it falls back to a raw point 0.8 metres ahead.
                if (NavMesh.SamplePosition(transform.position + _tumbleDiveDir * 2f, out NavMeshHit tHit, 1.5f, NavMesh.AllAreas))
                {
                    _destination = tHit.position;
                }
                else
                {
                    _destination = transform.position + (_tumbleDiveDir * 0.8f);
                }

                MoveAgentWithSpeed(_destination, diveSpeed);
            }
            else
            {
                StopAgent();
                if (!_tumbleDiveStopSoundPlayed)
                {
                    _tumbleDiveStopSoundPlayed = true;
                    TryPlayPlayerSound(_disguisePlayer?.tumbleStopSound, transform.position);
                }
            }

            // Gaze is held low along the dive direction for the whole dive.
            _desiredLookTarget = transform.position + _tumbleDiveDir * 4f + Vector3.up * 0.8f;

            if (_tumbleDiveElapsed >= _tumbleDiveDuration)
            {
                _isTumbleDiving = false;
                TransitionTo(MimicAiState.BlendWithPlayers);
            }
        }

        /// <summary>
        /// Decides whether to start a spontaneous dive, cheapest checks first: posture, cooldown,
        /// state, throttle, a moving agent, a 24 percent roll, a clear path and ground ahead, and
        /// no death pit near the landing. Only when all pass does it set the cooldown, play the
        /// start sound and enter TumbleDive.
        /// </summary>
        private bool TryStartTumbleDive()
        {
            if (_isCrouching || _isFakeGrabbing || _isLookingAtMap || _tumbleDiveCooldownTimer > 0f)
            {
                return false;
            }

            if (_state != MimicAiState.BlendWithPlayers && _state != MimicAiState.WanderNearby)
            {
                return false;
            }

            if (Time.time < _nextTumbleCheckTime)
            {
                return false;
            }
            // The throttle is set before the costly checks, so every failed attempt also waits 1.2
            // seconds.
            _nextTumbleCheckTime = Time.time + 1.2f;

            if (_unityNavAgent == null || !_unityNavAgent.enabled || !_unityNavAgent.isOnNavMesh)
            {
                return false;
            }

            Vector3 vel = _unityNavAgent.velocity;
            vel.y = 0f;
            // Dives only happen at over 1.8 metres per second of flat speed, moving faster than a
            // stroll.
            if (vel.magnitude < 1.8f)
            {
                return false;
            }

            if (Random.value > 0.24f)
            {
                return false;
            }

            Vector3 forward = vel.normalized;

            LayerMask visMask = SemiFunc.LayerMaskGetVisionObstruct();
            // A 0.28 metre sphere from 0.7 metres up must travel 3.6 metres along the heading
            // without striking a vision blocker.
            if (Physics.SphereCast(
                transform.position + Vector3.up * 0.7f,
                0.28f,
                forward,
                out RaycastHit obsHit,
                3.6f,
                visMask,
                QueryTriggerInteraction.Ignore))
            {
                // A hit on the mimic's own body does not block the dive; without a root every hit
                // blocks.
                if (_selfRoot == null || !obsHit.collider.transform.IsChildOf(_selfRoot))
                {
                    return false;
                }
            }

            Vector3 scanPointMid = transform.position + forward * 1.8f;
            Vector3 scanPointFar = transform.position + forward * 3.5f;
            // Both 1.8 and 3.5 metres ahead must have navmesh within 1 metre.
            if (!NavMesh.SamplePosition(scanPointMid, out NavMeshHit midHit, 1.0f, NavMesh.AllAreas) ||
                !NavMesh.SamplePosition(scanPointFar, out NavMeshHit farHit, 1.0f, NavMesh.AllAreas))
            {
                return false;
            }

            // There must be a vision-blocking surface within 2.5 metres below a point 0.8 metres
            // above the far landing point.
            if (!Physics.Raycast(farHit.position + Vector3.up * 0.8f, Vector3.down, 2.5f, visMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            EnsureHazardsCached();
            if (_deathPits != null)
            {
                foreach (DeathPitForce pit in _deathPits)
                {
                    if (pit != null && pit.gameObject.activeInHierarchy)
                    {
                        float pitDistSq = (pit.transform.position - farHit.position).sqrMagnitude;
                        // Squared distance 16 means any active death pit within 4 metres of the
                        // landing point cancels the dive.
                        if (pitDistSq < 16f)
                        {
                            return false;
                        }
                    }
                }
            }

            // A successful start sets a long 24 to 46 second cooldown and a dive length of 1.15 to
            // 1.5 seconds.
            _tumbleDiveCooldownTimer = Random.Range(24f, 46f);
            _tumbleDiveDuration = Random.Range(1.15f, 1.5f);
            _tumbleDiveElapsed = 0f;
            _tumbleDiveDir = forward;
            _tumbleDiveStopSoundPlayed = false;

            _isTumbleDiving = true;
            _isLookingAtMap = false;
            _isFakeGrabbing = false;

            TryPlayPlayerSound(_disguisePlayer?.tumbleStartSound, transform.position);
            TransitionTo(MimicAiState.TumbleDive);

            return true;
        }

        /// <summary>
        /// True only when some living player other than the copied one exists. It is false when no
        /// disguise is set, so then callers skip every step that keeps away from the copied player.
        /// </summary>
        private bool HasOtherLivingPlayerBesidesDisguise()
        {
            if (_disguisePlayer == null)
            {
                return false;
            }

            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null)
            {
                return false;
            }

            foreach (PlayerAvatar candidate in players)
            {
                if (IsPlayerValidTarget(candidate) && candidate != _disguisePlayer)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the mimic away from the copied player, but only while someone else is alive to
        /// stand near. It takes over within 10.5 metres and, once its 3.5 second hold is running,
        /// keeps going until beyond 14.5 metres, so it does not flicker at one distance. It sprints
        /// while closer than 8.5 metres.
        /// </summary>
        private bool TryAvoidDisguisePlayer()
        {
            if (!HasOtherLivingPlayerBesidesDisguise() || !IsPlayerValidTarget(_disguisePlayer))
            {
                return false;
            }

            float distToDisguise = Vector3.Distance(transform.position, _disguisePlayer.transform.position);
            bool holdingAvoidanceRoute = _disguiseAvoidHoldTimer > 0f;

            // Going out of range ends the avoidance and clears the hold, so the next approach
            // starts afresh.
            if (distToDisguise > (holdingAvoidanceRoute ? 14.5f : 10.5f))
            {
                _disguiseAvoidHoldTimer = 0f;
                return false;
            }

            // Entering avoidance picks a new anchor and an away point. During the hold a fresh
            // point is picked on arrival within 1.25 metres. When the hold runs out while still
            // close, the next frame enters again with a new 3.5 seconds.
            if (!holdingAvoidanceRoute)
            {
                _disguiseAvoidHoldTimer = 3.5f;
                _anchorPlayer = PickAnchorPlayer();
                _isLookingAtMap = false;
                _isFakeGrabbing = false;
                _disguiseAvoidDest = PickPointAwayFromDisguise();
            }
            else
            {
                _disguiseAvoidHoldTimer -= Time.deltaTime;
                if (Vector3.Distance(transform.position, _disguiseAvoidDest) <= 1.25f)
                {
                    _disguiseAvoidDest = PickPointAwayFromDisguise();
                }
            }

            _isSprinting = !_isCrouching && distToDisguise < 8.5f;

            MoveAtPlayerPace(_disguiseAvoidDest);
            SetTravelGaze(_disguiseAvoidDest, scanning: true);

            return true;
        }

        /// <summary>
        /// Picks a point away from the copied player. First it tries a point 3.2 to 8.5 metres from
        /// the anchor, if that lies at least 12 metres from the copied player. Otherwise it keeps
        /// whichever sample ends up farthest from the copied player.
        /// </summary>
        private Vector3 PickPointAwayFromDisguise()
        {
            Vector3 disguiseWorldPos = _disguisePlayer.transform.position;
            Vector3 awayDir = transform.position - disguiseWorldPos;
            awayDir.y = 0f;
            if (awayDir.sqrMagnitude < 0.04f)
            {
                awayDir = transform.forward;
            }
            awayDir.Normalize();

            Vector3 fallback = transform.position + awayDir * 10f;
            float bestDist = float.MinValue;

            // Using the anchor keeps the mimic near someone while it moves away, rather than
            // walking off alone.
            if (IsPlayerValidTarget(_anchorPlayer) && _anchorPlayer != _disguisePlayer)
            {
                Vector3 blendPoint = PickCasualBlendPointNear(_anchorPlayer.transform.position, 3.2f, 8.5f);
                if (Vector3.Distance(blendPoint, disguiseWorldPos) >= 12f)
                {
                    return blendPoint;
                }
            }

            // Eight samples 8 to 15 metres out: the first straight away, the rest turned up to 70
            // degrees either side. If none reach the navmesh, the raw point 10 metres straight
            // away is returned.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float yawOffset = attempt == 0 ? 0f : Random.Range(-70f, 70f);
                Vector3 dir = Quaternion.Euler(0f, yawOffset, 0f) * awayDir;
                float probeDistance = Random.Range(8f, 15f);
                Vector3 probePoint = transform.position + dir * probeDistance;

                if (NavMesh.SamplePosition(probePoint, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                {
                    float distFromDisguise = Vector3.Distance(hit.position, disguiseWorldPos);
                    if (distFromDisguise > bestDist)
                    {
                        bestDist = distFromDisguise;
                        fallback = hit.position;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Plays a sound taken from the copied player's avatar at a position. It skips a null sound
        /// or one with no clips.
        /// </summary>
        private static void TryPlayPlayerSound(Sound sound, Vector3 position)
        {
            if (sound == null)
            {
                return;
            }

            // Any exception thrown while playing is swallowed, so a failed sound never stops the
            // AI frame.
            try
            {
                if (sound.Sounds != null && sound.Sounds.Length > 0)
                {
                    sound.Play(position, 1f, 1f, 1f, 1f);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks to a closed hinged container and pulls it open. Broken, dead or missing hinges end
        /// the activity. Within 1.95 metres it stops and calls ApplyHingeOpenStep each frame,
        /// applying force from 0.16 to 0.9 seconds. The open counts as done at 38 degrees while not
        /// closed, or after 1.05 seconds regardless. The mimic then looks at it for 0.75 to 1.45
        /// seconds before picking a new activity.
        /// </summary>
        private void TickOpenContainer(float dt)
        {
            if (_inspectContainer == null || RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, _inspectContainer, false) ||
                RepoReflection.Get(RepoReflection.PhysGrabHingeDead, _inspectContainer, false))
            {
                _isFakeGrabbing = false;
                ChooseNextBlendActivity(false);
                return;
            }

            // The aim point is the hinged body's centre of mass when a rigidbody is found, else
            // the hinge's own position.
            var containerPhys = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabHingePhysGrabObject, _inspectContainer, null);
            var containerRb = containerPhys != null ? containerPhys.rb : _inspectContainer.GetComponent<Rigidbody>();
            Vector3 containerPos = containerRb != null ? containerRb.worldCenterOfMass : _inspectContainer.transform.position;

            float distToTarget = Vector3.Distance(transform.position, containerPos);

            if (!_containerOpened)
            {
                // Once the latch has been released the mimic stays put even if the lid swings out
                // past 1.95 metres, so the pull is not cut short.
                if (distToTarget > 1.95f && !_containerUnlatched)
                {
                    _isFakeGrabbing = false;
                    _isSprinting = !_isCrouching && _sprintBurstTimer > 0f && distToTarget > 4.5f;
                    MoveAtPlayerPace(containerPos);
                    SetTravelGaze(containerPos, scanning: false);
                    return;
                }

                StopAgent();
                _isSprinting = false;

                // The starting angle and push direction are taken once, on the first close frame;
                // a zero push direction marks that they are not set yet.
                if (_containerPushDir == Vector3.zero)
                {
                    var hJoint = RepoReflection.Get<HingeJoint>(RepoReflection.PhysGrabHingeJoint, _inspectContainer, null);
                    _containerInitialAngle = hJoint != null ? hJoint.angle : 0f;

                    Vector3 toContainer = containerPos - transform.position;
                    toContainer.y = 0f;
                    if (toContainer.sqrMagnitude < 0.01f)
                    {
                        toContainer = transform.forward;
                    }
                    _containerPushDir = toContainer.normalized;
                }

                _containerOpenElapsed += dt;
                _isFakeGrabbing = true;

                // The first 0.16 seconds are a reach, during which ApplyHingeOpenStep does
                // nothing.
                bool applyForce = _containerOpenElapsed >= 0.16f;
                float angle = ApplyHingeOpenStep(_inspectContainer, _containerOpenElapsed, 14f, applyForce && _containerOpenElapsed < 0.9f, ref _containerUnlatched, ref _containerFlippedDir, ref _containerPushDir, _containerInitialAngle, out Vector3 handlePoint);
                _desiredLookTarget = handlePoint;
                _grabTarget = handlePoint;

                // The angle is compared in absolute terms against the joint's zero, not against
                // the recorded starting angle.
                if ((!RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, _inspectContainer, false) && Mathf.Abs(angle) >= 38f) || _containerOpenElapsed >= 1.05f)
                {
                    _containerOpened = true;
                    _isFakeGrabbing = false;
                    _blendPauseTimer = Random.Range(0.75f, 1.45f);
                    // A 25 second cooldown keeps both the container pick and the door check from
                    // choosing this hinge again right away.
                    _doorCooldowns[_inspectContainer.GetInstanceID()] = Time.time + 25f;
                }
                return;
            }

            StopAgent();
            _isSprinting = false;
            _isFakeGrabbing = false;

            _desiredLookTarget = containerPos;
            _blendPauseTimer -= dt;
            if (_blendPauseTimer <= 0f)
            {
                ChooseNextBlendActivity(false);
            }
        }

        /// <summary>
        /// Used when no anchor exists. It roams to game roam points and talks now and then, and
        /// returns to blending when a living player is within 60 metres, or at once when no roam
        /// point is given.
        /// </summary>
        private void TickWanderNearby()
        {
            if (TryEvaluateOpportunisticActions())
            {
                return;
            }

            if (!_hasDestination)
            {
                if (SemiFunc.EnemyRoamPoint(_enemy, out Vector3 roamPoint))
                {
                    _destination = roamPoint;
                    _hasDestination = true;
                    _isFakeGrabbing = false;
                    if (!_isCrouching)
                    {
                        TryStartSprintBurst(0.45f, 1.2f, 2.2f);
                    }
                }
                else
                {
                    TransitionTo(MimicAiState.BlendWithPlayers);
                    return;
                }
            }

            _isSprinting = !_isCrouching && _sprintBurstTimer > 0f;
            MoveAtPlayerPace(_destination);
            SetTravelGaze(_destination, scanning: true);

            TickPeriodicVoice(maxPlayerRange: 25f);

            // The nearest player becomes the anchor, except the copied one while someone else is
            // alive; then a random other player is picked.
            PlayerAvatar nearest = FindNearestLivingPlayer(transform.position, 60f);
            if (nearest != null)
            {
                if (nearest == _disguisePlayer && HasOtherLivingPlayerBesidesDisguise())
                {
                    _anchorPlayer = PickAnchorPlayer();
                }
                else
                {
                    _anchorPlayer = nearest;
                }
                TransitionTo(MimicAiState.BlendWithPlayers);
                return;
            }

            if (TryStartTumbleDive())
            {
                return;
            }

            // A new roam point is picked on arrival within 1.3 metres, or once 8.5 seconds have
            // passed since the last pick.
            if (ReachedDestination(1.3f) || _stateTimer > 8.5f)
            {
                _hasDestination = false;
                _stateTimer = 0f;
            }
        }

        /// <summary>
        /// Heads to the point the investigate event gave. TransitionTo clears _hasDestination but
        /// keeps _destination, so OnInvestigateTriggered can store the point before switching. It
        /// returns to blending within 1.5 metres or after 8 seconds.
        /// </summary>
        private void TickInvestigate()
        {
            if (TryEvaluateOpportunisticActions())
            {
                return;
            }

            _isSprinting = !_isCrouching && _sprintBurstTimer > 0f;
            _isFakeGrabbing = false;
            MoveAtPlayerPace(_destination);
            SetTravelGaze(_destination, scanning: true);
            TickPeriodicVoice(maxPlayerRange: 24f);

            if (ReachedDestination(1.5f) || _stateTimer > 8f)
            {
                TransitionTo(MimicAiState.BlendWithPlayers);
            }
        }

        /// <summary>
        /// Breaks a chosen valuable unseen. It aborts when the item is gone, worth 0.5 or less, or
        /// committed to extraction. A player holding the item ends the attempt with a 4 second
        /// cooldown, or keeps the configured one that the first break started. The mimic walks up
        /// to 1.85 metres, then runs a short timeline of lift, break and exit.
        /// </summary>
        private void TickSabotageValuable()
        {
            if (_sabotageTarget == null ||
                RepoReflection.GetValuableDollarValue(_sabotageTarget) <= 0.5f ||
                RepoReflection.IsValuableCommittedToExtraction(_sabotageTarget))
            {
                TransitionTo(MimicAiState.BlendWithPlayers);
                return;
            }

            // The hold check runs on every frame, even after the first break, so a grab at any
            // point ends the attempt.
            var phys = RepoReflection.GetValuablePhysGrabObject(_sabotageTarget);
            if (phys != null && phys.playerGrabbing != null && phys.playerGrabbing.Count > 0)
            {
                _sabotageCooldownTimer = Mathf.Max(_sabotageCooldownTimer, 4.0f);
                TransitionTo(MimicAiState.BlendWithPlayers);
                return;
            }

            Vector3 targetPos = _sabotageTarget.transform.position;
            // Being seen only aborts before the first break; after it, the sequence finishes even
            // in view. On abort the mimic glances at the nearest player within 24 metres.
            if (_sabotageHitCount == 0)
            {
                if (IsObservedByAnyLivingPlayer(transform.position) || IsObservedByAnyLivingPlayer(targetPos))
                {
                    _isFakeGrabbing = false;
                    _sabotageCooldownTimer = 4.5f;
                    PlayerAvatar saw = FindNearestLivingPlayer(transform.position, 24f);
                    if (saw != null)
                    {
                        _desiredLookTarget = saw.transform.position + Vector3.up * 1.35f;
                    }
                    TransitionTo(MimicAiState.BlendWithPlayers);
                    return;
                }
            }

            float dist = Vector3.Distance(transform.position, targetPos);
            _desiredLookTarget = targetPos;

            // The approach gives up after 7 seconds in this state with a 5 second cooldown.
            if (dist > 1.85f && _sabotageHitCount == 0 && !_sabotageExecuted)
            {
                _isSprinting = false;
                _isFakeGrabbing = false;
                MoveAtPlayerPace(targetPos);
                if (_stateTimer > 7f)
                {
                    _sabotageCooldownTimer = 5f;
                    TransitionTo(MimicAiState.BlendWithPlayers);
                }
                return;
            }

            StopAgent();
            _isFakeGrabbing = true;
            _grabTarget = targetPos;
            _sabotageWindupTimer += Time.deltaTime;

            // Timeline: lift impulse of 2 upward at 0.08 seconds, first break at 0.30, a second
            // break at 0.58 only at strength 2 or more, and exit at 0.85.
            if (!_sabotageLifted && _sabotageWindupTimer >= 0.08f)
            {
                _sabotageLifted = true;
                Rigidbody rb = RepoReflection.GetValuableRigidbody(_sabotageTarget);
                if (rb != null && !rb.isKinematic)
                {
                    rb.AddForce(Vector3.up * 2.0f, ForceMode.Impulse);
                }
            }

            int strengthLevel = MimicConfig.ValuableSabotageStrength.Value;

            // The configured sabotage cooldown starts at the first break, not at the end of the
            // sequence.
            if (_sabotageHitCount == 0 && _sabotageWindupTimer >= 0.30f)
            {
                ExecuteValuableSabotage(_sabotageTarget, strengthLevel);
                _sabotageHitCount = 1;
                _sabotageCooldownTimer = MimicConfig.ValuableSabotageCooldownSeconds.Value;
            }
            else if (_sabotageHitCount == 1 && strengthLevel >= 2 && _sabotageWindupTimer >= 0.58f)
            {
                // Strength 1 never gets here, so it goes from one break straight to the 0.85
                // second exit.
                ExecuteValuableSabotage(_sabotageTarget, strengthLevel);
                _sabotageHitCount = 2;
            }
            else if (_sabotageWindupTimer >= 0.85f)
            {
                _isFakeGrabbing = false;
                _sabotageExecuted = true;
                TransitionTo(MimicAiState.BlendWithPlayers);
            }
        }

        /// <summary>
        /// Closes in on the victim picked by TryFindHazardOpportunity and shoves them toward the
        /// chosen hazard. It gives up with a 5 second cooldown beyond 11 metres, after 5.5 seconds,
        /// or when any other player watches.
        /// </summary>
        private void TickHazardPush()
        {
            if (!IsPlayerValidTarget(_pushVictim))
            {
                TransitionTo(MimicAiState.BlendWithPlayers);
                return;
            }

            Vector3 victimPos = _pushVictim.transform.position;
            float dist = Vector3.Distance(transform.position, victimPos);

            if (dist > 11f || _stateTimer > 5.5f || HasThirdPartyWitnessWatching(_pushVictim))
            {
                _hazardPushCooldownTimer = 5f;
                TransitionTo(MimicAiState.BlendWithPlayers);
                return;
            }

            // When back-turned pushes are required, a victim more than 2.2 metres away who turns
            // toward the mimic, a dot above 0.4, also ends the attempt. Within 2.2 metres the
            // facing is no longer checked.
            if (MimicConfig.RequireBackTurnedForPush.Value && dist > 2.2f)
            {
                Vector3 toMimic = transform.position - victimPos;
                toMimic.y = 0f;
                if (toMimic.sqrMagnitude > 0.01f)
                {
                    float dot = Vector3.Dot(_pushVictim.transform.forward, toMimic.normalized);
                    if (dot > 0.4f)
                    {
                        _hazardPushCooldownTimer = 5f;
                        TransitionTo(MimicAiState.BlendWithPlayers);
                        return;
                    }
                }
            }

            // The approach point is 1.1 metres on the far side of the victim from the hazard, so
            // the shove points at the hazard.
            Vector3 holdPoint = victimPos - _pushHazardDirection * 1.1f;
            _desiredLookTarget = victimPos + Vector3.up * 1.25f;

            // The approach runs at 1.18 times walking speed, with no crouch or sprint adjustment;
            // the shove comes once within 1.85 metres.
            if (dist > 1.85f)
            {
                _isSprinting = false;
                _isFakeGrabbing = false;
                MoveAgentWithSpeed(holdPoint, GetPlayerWalkSpeed() * 1.18f);
                return;
            }

            StopAgent();
            _isFakeGrabbing = true;
            _grabTarget = victimPos + Vector3.up * 1.15f;

            ExecuteHazardShove(_pushVictim, _pushHazardDirection);
            _hazardPushCooldownTimer = MimicConfig.HazardPushCooldownSeconds.Value;
            _isFakeGrabbing = false;
            TransitionTo(MimicAiState.BlendWithPlayers);
        }

        /// <summary>
        /// Flees after being hurt, grabbed or coming out of a stun. The flee point is picked once
        /// and the mimic sprints unless crouched. It returns to blending within 1.5 metres or after
        /// 4.5 seconds.
        /// </summary>
        private void TickEvade()
        {
            _isSprinting = !_isCrouching;
            _isFakeGrabbing = false;
            if (!_hasDestination)
            {
                PlayerAvatar nearest = FindNearestLivingPlayer(transform.position, 20f);
                Vector3 fleeDir = nearest != null ? transform.position - nearest.transform.position : -transform.forward;
                fleeDir.y = 0f;
                if (fleeDir.sqrMagnitude < 0.01f)
                {
                    fleeDir = transform.forward;
                }

                fleeDir.Normalize();
                // The flee point is 10 metres away from the nearest player within 20 metres,
                // snapped within 5 metres. Without navmesh it falls back to a game roam point, and
                // without that it stays where it is.
                if (NavMesh.SamplePosition(transform.position + (fleeDir * 10f), out NavMeshHit hit, 5f, NavMesh.AllAreas))
                {
                    _destination = hit.position;
                }
                else if (SemiFunc.EnemyRoamPoint(_enemy, out Vector3 fallback))
                {
                    _destination = fallback;
                }
                else
                {
                    _destination = transform.position;
                }

                _hasDestination = true;
            }

            MoveAtPlayerPace(_destination);
            _desiredLookTarget = _destination + Vector3.up * 1.35f;
            if (ReachedDestination(1.5f) || _stateTimer > 4.5f)
            {
                _isSprinting = false;
                TransitionTo(MimicAiState.BlendWithPlayers);
            }
        }

        /// <summary>
        /// Stands still while the game reports a stun. When the stun ends it plays the copied
        /// player's tumble stop sound and flees.
        /// </summary>
        private void TickStunned()
        {
            StopAgent();
            _isFakeGrabbing = false;
            _isLookingAtMap = false;
            if (!_enemy.IsStunned())
            {
                if (_enemyRb != null && _navWrapper != null)
                {
                    Vector3 resumePos = _enemyRb.transform.position;
                    if (NavMesh.SamplePosition(resumePos, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                    {
                        resumePos = hit.position;
                    }
                    // Warps the agent to where the physics body ended up, snapped to navmesh
                    // within 2.5 metres, so the agent continues from the body's new spot.
                    _navWrapper.Warp(resumePos, true);
                }

                TryPlayPlayerSound(_disguisePlayer?.tumbleStopSound, transform.position);
                TransitionTo(MimicAiState.Evade);
            }
        }

        /// <summary>
        /// Leaves after the game forces enemies out and despawns on arrival within 1.75 metres or
        /// after 12 seconds. When no leave point is given, it asks again each frame and despawns
        /// after 4 seconds.
        /// </summary>
        private void TickRetreat()
        {
            _isSprinting = !_isCrouching;
            _isFakeGrabbing = false;
            if (!_hasDestination && SemiFunc.EnemyLeavePoint(_enemy, out Vector3 leavePoint))
            {
                _destination = leavePoint;
                _hasDestination = true;
            }

            if (_hasDestination)
            {
                MoveAtPlayerPace(_destination);
                _desiredLookTarget = _destination + Vector3.up * 1.30f;
                if (ReachedDestination(1.75f) || _stateTimer > 12.0f)
                {
                    TransitionTo(MimicAiState.Despawn);
                }
            }
            else if (_stateTimer > 4.0f)
            {
                TransitionTo(MimicAiState.Despawn);
            }
        }

        /// <summary>
        /// Waits 0.3 seconds, then asks the parent to despawn on every frame until it is gone.
        /// </summary>
        private void TickDespawn()
        {
            StopAgent();
            if (_enemyParent != null && _stateTimer > 0.3f)
            {
                _enemyParent.Despawn();
            }
        }

        /// <summary>
        /// Door detour entered from TryDetectBlockingDoorAhead, clocked by _stateTimer. Force of 22
        /// is applied from 0.2 to 0.85 seconds. Success means not closed and 44 degrees, or 30
        /// degrees once 0.85 seconds have passed. It then sets a 4.5 second cooldown and resumes
        /// the saved state. After 1.25 seconds without success it sets an 8 second cooldown and
        /// reroutes to a new blend activity.
        /// </summary>
        private void TickOpenDoor()
        {
            StopAgent();
            _isSprinting = false;

            if (_activeDoor == null || RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, _activeDoor, false) ||
                RepoReflection.Get(RepoReflection.PhysGrabHingeDead, _activeDoor, false))
            {
                _isFakeGrabbing = false;
                RestoreStateFromOpenDoor(reroute: false);
                return;
            }

            _isFakeGrabbing = true;
            // The force window starts after the 0.16 second reach in ApplyHingeOpenStep.
            bool applyForce = _stateTimer >= 0.2f && _stateTimer < 0.85f;

            float angle = ApplyHingeOpenStep(_activeDoor, _stateTimer, 22f, applyForce, ref _doorUnlatched, ref _doorFlippedDir, ref _doorPushDir, _doorInitialAngle, out Vector3 handlePoint);
            _desiredLookTarget = handlePoint;
            _grabTarget = handlePoint;

            // The && binds tighter than ||, so the 30 degree test applies only from 0.85 seconds
            // on.
            if (!RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, _activeDoor, false) &&
                (Mathf.Abs(angle) >= 44f || _stateTimer >= 0.85f && Mathf.Abs(angle) >= 30f))
            {
                _doorCooldowns[_activeDoor.GetInstanceID()] = Time.time + 4.5f;
                _isFakeGrabbing = false;
                _activeDoor = null;
                RestoreStateFromOpenDoor(reroute: false);
                return;
            }

            // Timeout path: _activeDoor is read for its cooldown key before being cleared.
            if (_stateTimer >= 1.25f)
            {
                _doorCooldowns[_activeDoor.GetInstanceID()] = Time.time + 8f;
                _isFakeGrabbing = false;
                _activeDoor = null;
                RestoreStateFromOpenDoor(reroute: true);
            }
        }

        /// <summary>
        /// One frame of opening any hinge, shared by doors and containers; it returns the joint
        /// angle, or 0 without a joint. Nothing happens before 0.16 seconds. On the first later
        /// call it releases a closed hinge and lines up the push with the swing. If the hinge has
        /// moved under 7 degrees by 0.36 seconds, the push flips once. Force goes to the handle
        /// only when asked for and the body is not kinematic.
        /// </summary>
        private float ApplyHingeOpenStep(PhysGrabHinge hinge, float elapsed, float forceMagnitude, bool applyForce, ref bool unlatched, ref bool flippedDir, ref Vector3 pushDir, float initialAngle, out Vector3 handlePoint)
        {
            var hingeJoint = RepoReflection.Get<HingeJoint>(RepoReflection.PhysGrabHingeJoint, hinge, null);
            var physObj = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabHingePhysGrabObject, hinge, null);
            var rb = physObj != null ? physObj.rb : hinge.GetComponent<Rigidbody>();

            // The handle lies on the line from the pivot through the centre of mass, 1.25 times as
            // far out and at least 0.35 metres. Example: a centre 0.4 metres from the pivot puts
            // the handle at 0.5 metres.
            Vector3 com = rb != null ? rb.worldCenterOfMass : hinge.transform.position;
            handlePoint = com;
            if (hinge.hingePoint != null)
            {
                Vector3 fromHingePoint = com - hinge.hingePoint.position;
                if (fromHingePoint.sqrMagnitude > 0.005f)
                {
                    handlePoint = hinge.hingePoint.position + fromHingePoint.normalized * Mathf.Max(0.35f, fromHingePoint.magnitude * 1.25f);
                }
            }
            float currentAngle = hingeJoint != null ? hingeJoint.angle : 0f;

            if (elapsed < 0.16f)
            {
                return currentAngle;
            }

            bool closedBefore = RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, hinge, false);
            // Releases the latch once per attempt. A closed hinge has its closed flag cleared, a
            // 1.8 second close-disable timer set and its body made dynamic, and its open impulse
            // invoked when that method exists.
            if (!unlatched)
            {
                unlatched = true;
                if (closedBefore)
                {
                    RepoReflection.Set(RepoReflection.PhysGrabHingeClosed, hinge, false);
                    RepoReflection.Set(RepoReflection.PhysGrabHingeCloseDisableTimer, hinge, 1.8f);
                    if (rb != null)
                    {
                        rb.isKinematic = false;
                    }
                    RepoReflection.PhysGrabHingeOpenImpulse?.Invoke(hinge, null);
                }

                // The cross product of the world hinge axis and the pivot-to-handle offset is the
                // direction the handle moves as the hinge turns. The push is set along it or
                // against it.
                if (hingeJoint != null && rb != null && hinge.hingePoint != null)
                {
                    Vector3 worldAxis = rb.transform.TransformDirection(hingeJoint.axis).normalized;
                    Vector3 rel = handlePoint - hinge.hingePoint.position;
                    Vector3 perp = Vector3.Cross(worldAxis, rel);
                    if (perp.sqrMagnitude > 0.0001f)
                    {
                        perp.Normalize();
                        // A push that clearly agrees with that tangent, beyond 0.15, keeps its
                        // sign. An unclear one is biased upward and slightly toward the mimic.
                        float alignment = Vector3.Dot(perp, pushDir);
                        if (Mathf.Abs(alignment) > 0.15f)
                        {
                            pushDir = (alignment >= 0f) ? perp : -perp;
                        }
                        else
                        {
                            Vector3 bias = Vector3.up + ((transform.position - com).normalized * 0.25f);
                            pushDir = (Vector3.Dot(perp, bias) >= 0f) ? perp : -perp;
                        }
                    }
                }
            }

            // Under 7 degrees of movement by 0.36 seconds means the hinge is likely pushing
            // against a stop, so the direction flips, at most once.
            if (elapsed >= 0.36f && !flippedDir && Mathf.Abs(currentAngle - initialAngle) < 7f)
            {
                flippedDir = true;
                pushDir = -pushDir;
            }

            // ForceMode.Force at the handle point gives torque about the hinge, like a hand
            // pulling on the edge.
            if (applyForce && rb != null && !rb.isKinematic)
            {
                rb.AddForceAtPosition(pushDir * forceMagnitude, handlePoint, ForceMode.Force);
            }

            return currentAngle;
        }

        /// <summary>
        /// With reroute set, the mimic goes through TransitionTo into blending with a fresh anchor
        /// and activity. Without it, the saved state is restored directly, skipping TransitionTo,
        /// so destinations, targets and pause timers survive the detour.
        /// </summary>
        private void RestoreStateFromOpenDoor(bool reroute)
        {
            if (reroute)
            {
                _hasDestination = false;
                _anchorPlayer = PickAnchorPlayer();
                ChooseNextBlendActivity(false);
                TransitionTo(MimicAiState.BlendWithPlayers);
            }
            else
            {
                // Only the state timer restarts here, so timeouts such as the 7 second sabotage
                // approach count again from zero. The Enemy state is set with the same mapping
                // TransitionTo uses.
                _state = _doorStateBefore;
                _stateTimer = 0f;
                _enemy.CurrentState = _state == MimicAiState.Investigate ? EnemyState.Investigate :
                                      (_state == MimicAiState.Retreat || _state == MimicAiState.Despawn) ? EnemyState.Despawn :
                                      (_state == MimicAiState.SabotageValuable || _state == MimicAiState.HazardPush) ? EnemyState.Sneak : EnemyState.Roaming;
                BroadcastNetworkState();
            }
        }

        /// <summary>
        /// Checked first by the blend, wander and investigate ticks; a hazard push is tried before
        /// sabotage. Each needs its config switch, an expired cooldown and its own scan interval,
        /// 0.35 or 0.55 seconds. This caps the full player or valuable scans at about three and two
        /// per second.
        /// </summary>
        private bool TryEvaluateOpportunisticActions()
        {
            if (MimicConfig.EnableHazardPush.Value && _hazardPushCooldownTimer <= 0f && Time.time >= _nextHazardScanTime)
            {
                _nextHazardScanTime = Time.time + 0.35f;
                if (TryFindHazardOpportunity(out PlayerAvatar victim, out Vector3 hazardDir))
                {
                    _pushVictim = victim;
                    _pushHazardDirection = hazardDir;
                    TransitionTo(MimicAiState.HazardPush);
                    return true;
                }
            }

            if (MimicConfig.EnableValuableSabotage.Value && _sabotageCooldownTimer <= 0f && Time.time >= _nextSabotageScanTime)
            {
                _nextSabotageScanTime = Time.time + 0.55f;
                if (TryFindSabotageValuable(out ValuableObject valuable))
                {
                    _sabotageTarget = valuable;
                    _sabotageWindupTimer = 0f;
                    _sabotageExecuted = false;
                    _sabotageHitCount = 0;
                    _sabotageLifted = false;
                    TransitionTo(MimicAiState.SabotageValuable);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the best unseen, reachable valuable within the configured radius, and only while
        /// the mimic itself is unseen. Score is 0.002 per unit of value, capped at 10, plus 6 minus
        /// 0.35 per metre. Example: an item worth 2000 at 6 metres scores 4 + 3.9 = 7.9, while one
        /// worth 10000 at 20 metres scores 10 − 1 = 9 and wins.
        /// </summary>
        private bool TryFindSabotageValuable(out ValuableObject bestValuable)
        {
            bestValuable = null;
            if (IsObservedByAnyLivingPlayer(transform.position))
            {
                return false;
            }

            // The director's list is used when present; otherwise every ValuableObject in the
            // scene is searched.
            var valuableList = ValuableDirector.instance != null ? ValuableDirector.instance.valuableList : null;
            IList<ValuableObject> candidates = (valuableList != null) ? valuableList : FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            if (candidates == null || candidates.Count == 0)
            {
                return false;
            }

            float searchR = MimicConfig.ValuableSearchRadius.Value;
            float radiusSq = searchR * searchR;
            float bestPriority = float.MinValue;

            foreach (ValuableObject valuable in candidates)
            {
                if (valuable == null || !valuable.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float dollarValue = RepoReflection.GetValuableDollarValue(valuable);
                if (dollarValue <= 0.5f || RepoReflection.IsValuableCommittedToExtraction(valuable))
                {
                    continue;
                }

                var phys = RepoReflection.GetValuablePhysGrabObject(valuable);
                if (phys != null && phys.playerGrabbing != null && phys.playerGrabbing.Count > 0)
                {
                    continue;
                }

                Vector3 pos = valuable.transform.position;
                float distSq = (pos - transform.position).sqrMagnitude;
                if (distSq > radiusSq)
                {
                    continue;
                }

                if (IsObservedByAnyLivingPlayer(pos))
                {
                    continue;
                }

                // CanReach with a 2.2 metre margin drops items on ledges or behind obstacles the
                // mimic cannot path to.
                if (_navWrapper != null && !_navWrapper.CanReach(pos, 2.2f))
                {
                    continue;
                }

                float valueScore = Mathf.Min(10f, dollarValue * 0.002f);
                float proximityScore = 6.0f - (Mathf.Sqrt(distSq) * 0.35f);
                float priority = valueScore + proximityScore;

                if (priority > bestPriority)
                {
                    bestPriority = priority;
                    bestValuable = valuable;
                }
            }

            return bestValuable != null;
        }

        /// <summary>
        /// Breaks the item through its impact detector with enemyBreak set: strength 1 is a light
        /// break, 3 heavy, anything else medium. A body that is not kinematic is then thrown 4.8
        /// away from the mimic and 2.4 upward, with a random spin.
        /// </summary>
        private void ExecuteValuableSabotage(ValuableObject valuable, int strength)
        {
            if (valuable == null)
            {
                return;
            }

            PhysGrabObjectImpactDetector detector = RepoReflection.GetValuableImpactDetector(valuable);
            Vector3 impactPoint = valuable.transform.position;

            if (detector != null)
            {
                // Only 1 and 3 have their own case, so 2 and any out-of-range config value give a
                // medium break.
                switch (strength)
                {
                    case 1:
                        detector.BreakLight(impactPoint, enemyBreak: true);
                        break;
                    case 3:
                        detector.BreakHeavy(impactPoint, enemyBreak: true);
                        break;
                    default:
                        detector.BreakMedium(impactPoint, enemyBreak: true);
                        break;
                }
            }

            Rigidbody rb = RepoReflection.GetValuableRigidbody(valuable);
            if (rb != null && !rb.isKinematic)
            {
                Vector3 throwDir = impactPoint - transform.position;
                throwDir.y = 0f;
                if (throwDir.sqrMagnitude < 0.01f)
                {
                    throwDir = transform.forward;
                }
                throwDir = (throwDir.normalized * 4.8f) + Vector3.up * 2.4f;
                rb.AddForce(throwDir, ForceMode.Impulse);
                rb.AddTorque(Random.insideUnitSphere * 3.5f, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Chooses the nearest valid player within 11 metres who is not watched by another player
        /// and has a hazard near them. When back-turned pushes are required, the player must face
        /// away: a facing-to-mimic dot of at most 0.35, about 69 degrees or more off.
        /// </summary>
        private bool TryFindHazardOpportunity(out PlayerAvatar bestVictim, out Vector3 pushDirection)
        {
            bestVictim = null;
            pushDirection = Vector3.zero;
            EnsureHazardsCached();

            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null)
            {
                return false;
            }

            // Each accepted candidate shrinks the limit to its own distance, so later candidates
            // must be closer to replace it.
            float bestDistSq = 11f * 11f;
            foreach (PlayerAvatar candidate in players)
            {
                if (!IsPlayerValidTarget(candidate))
                {
                    continue;
                }

                float distSq = (candidate.transform.position - transform.position).sqrMagnitude;
                if (distSq > bestDistSq)
                {
                    continue;
                }

                if (MimicConfig.RequireBackTurnedForPush.Value)
                {
                    Vector3 toMimic = transform.position - candidate.transform.position;
                    toMimic.y = 0f;
                    if (toMimic.sqrMagnitude > 0.01f)
                    {
                        float dot = Vector3.Dot(candidate.transform.forward, toMimic.normalized);
                        if (dot > 0.35f)
                        {
                            continue;
                        }
                    }
                }

                if (HasThirdPartyWitnessWatching(candidate))
                {
                    continue;
                }

                if (!TryGetNearestHazardDirection(candidate.transform.position, out Vector3 hazardDir))
                {
                    continue;
                }

                bestDistSq = distSq;
                bestVictim = candidate;
                pushDirection = hazardDir;
            }

            return bestVictim != null;
        }

        /// <summary>
        /// Returns the flat direction from a player to the closest hazard within 4.4 metres. Death
        /// pit forces, hurt colliders marked as death pits and traps all count. Hazards closer than
        /// about 0.22 metres, squared 0.05, are skipped because their direction is unreliable.
        /// </summary>
        private bool TryGetNearestHazardDirection(Vector3 playerPos, out Vector3 hazardDir)
        {
            hazardDir = Vector3.zero;
            float bestDistSq = 4.4f * 4.4f;
            bool foundHazard = false;

            if (_deathPits != null)
            {
                foreach (DeathPitForce pit in _deathPits)
                {
                    if (pit == null || !pit.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Vector3 diff = pit.transform.position - playerPos;
                    diff.y = 0f;
                    float distSq = diff.sqrMagnitude;
                    if (distSq > 0.05f && distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        hazardDir = diff.normalized;
                        foundHazard = true;
                    }
                }
            }

            if (_pitHurtColliders != null)
            {
                foreach (HurtCollider hurtCol in _pitHurtColliders)
                {
                    if (hurtCol == null || !hurtCol.gameObject.activeInHierarchy || !hurtCol.deathPit)
                    {
                        continue;
                    }

                    Vector3 diff = hurtCol.transform.position - playerPos;
                    diff.y = 0f;
                    float distSq = diff.sqrMagnitude;
                    if (distSq > 0.05f && distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        hazardDir = diff.normalized;
                        foundHazard = true;
                    }
                }
            }

            if (_levelTraps != null)
            {
                foreach (Trap trap in _levelTraps)
                {
                    if (trap == null || !trap.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Vector3 diff = trap.transform.position - playerPos;
                    diff.y = 0f;
                    float distSq = diff.sqrMagnitude;
                    if (distSq > 0.05f && distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        hazardDir = diff.normalized;
                        foundHazard = true;
                    }
                }
            }

            // A real hazard always wins over the drop probe below.
            if (foundHazard)
            {
                return true;
            }

            // With no hazard found, probes eight compass directions 2.6 metres out. From 0.8
            // metres up it casts 4.5 metres down, and the first direction with no floor within 3.7
            // metres below foot level counts as a drop.
            LayerMask obsMask = SemiFunc.LayerMaskGetVisionObstruct();
            for (int directionIndex = 0; directionIndex < 8; directionIndex++)
            {
                float angleRad = directionIndex * 45f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(angleRad), 0f, Mathf.Sin(angleRad));
                Vector3 probeOrigin = playerPos + (dir * 2.6f) + Vector3.up * 0.8f;

                if (!Physics.Raycast(probeOrigin, Vector3.down, 4.5f, obsMask, QueryTriggerInteraction.Ignore))
                {
                    hazardDir = dir;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Knocks the victim over through their tumble component. The tumble force is the
        /// configured strength horizontally plus 2.4 upward, with a 1.35 second tumble override and
        /// a sideways torque. A direct impulse at 45 percent strength, plus 1.4 upward, follows on
        /// the avatar. A voice line plays afterwards when voice capture is on.
        /// </summary>
        private void ExecuteHazardShove(PlayerAvatar victim, Vector3 pushDir)
        {
            if (victim == null)
            {
                return;
            }

            // Only the flat part of the direction is used; the lift comes from the fixed upward
            // terms.
            Vector3 safeDir = new Vector3(pushDir.x, 0f, pushDir.z);
            if (safeDir.sqrMagnitude < 0.001f)
            {
                safeDir = transform.forward;
            }
            safeDir.Normalize();

            float forceScale = MimicConfig.HazardPushForce.Value;
            Vector3 forceVector = (safeDir * forceScale) + Vector3.up * 2.4f;

            // Without a tumble component only the weaker direct impulse is applied.
            PlayerTumble tumble = RepoReflection.GetPlayerTumble(victim);
            if (tumble != null)
            {
                tumble.TumbleRequest(true, false);
                tumble.TumbleOverrideTime(1.35f);
                tumble.TumbleForce(forceVector);
                tumble.TumbleTorque(Vector3.Cross(Vector3.up, safeDir) * 6.5f);
            }

            victim.ForceImpulse(safeDir * (forceScale * 0.45f) + Vector3.up * 1.4f);

            if (MimicConfig.EnableVoiceCapture.Value)
            {
                ForcePlayVoiceSnippet(distorted: false);
            }
        }

        /// <summary>
        /// A point counts as seen when a living player's head, 1.35 metres up, is within the
        /// configured distance of the point raised 0.85 metres, walls or not. It also counts when
        /// it is within 22 metres, in front of the player and not blocked by a vision blocker.
        /// </summary>
        private bool IsObservedByAnyLivingPlayer(Vector3 worldPoint)
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null)
            {
                return false;
            }

            float discoveryR = MimicConfig.UnobservedMinPlayerDistance.Value;
            float discoverySq = discoveryR * discoveryR;
            LayerMask visionMask = SemiFunc.LayerMaskGetVisionObstruct();
            Vector3 raisedPoint = worldPoint + Vector3.up * 0.85f;

            foreach (PlayerAvatar player in players)
            {
                if (!IsPlayerValidTarget(player))
                {
                    continue;
                }

                Vector3 playerHead = player.transform.position + Vector3.up * 1.35f;
                Vector3 dir = raisedPoint - playerHead;
                float distSq = dir.sqrMagnitude;

                // Players this close always count, even with a wall in between.
                if (distSq <= discoverySq)
                {
                    return true;
                }

                if (distSq > 22f * 22f)
                {
                    continue;
                }

                float dist = Mathf.Sqrt(distSq);
                dir /= dist;

                // In front means a dot above 0.18 between the body's facing and the direction to
                // the point, about 80 degrees either side.
                float dot = Vector3.Dot(player.transform.forward, dir);
                if (dot <= 0.18f)
                {
                    continue;
                }

                // The ray stops 0.35 metres short, so the target's own collider does not block its
                // own view.
                bool obstructed = Physics.Raycast(playerHead, dir, dist - 0.35f, visionMask, QueryTriggerInteraction.Ignore);
                if (!obstructed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether any player other than the victim can see the mimic's torso, 1 metre up.
        /// Anyone within 5 metres always counts. Farther up to 18 metres, a player counts when the
        /// mimic is in front, a dot above 0.25 or about 75 degrees, and the view is clear.
        /// </summary>
        private bool HasThirdPartyWitnessWatching(PlayerAvatar excludedVictim)
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null)
            {
                return false;
            }

            LayerMask visionMask = SemiFunc.LayerMaskGetVisionObstruct();
            Vector3 mimicTorso = transform.position + Vector3.up * 1.0f;

            foreach (PlayerAvatar player in players)
            {
                if (!IsPlayerValidTarget(player) || player == excludedVictim)
                {
                    continue;
                }

                Vector3 playerHead = player.transform.position + Vector3.up * 1.35f;
                Vector3 dir = mimicTorso - playerHead;
                float distSq = dir.sqrMagnitude;

                if (distSq <= 5f * 5f)
                {
                    return true;
                }

                if (distSq > 18f * 18f)
                {
                    continue;
                }

                float dist = Mathf.Sqrt(distSq);
                dir /= dist;

                float dot = Vector3.Dot(player.transform.forward, dir);
                if (dot <= 0.25f)
                {
                    continue;
                }

                bool obstructed = Physics.Raycast(playerHead, dir, dist - 0.35f, visionMask, QueryTriggerInteraction.Ignore);
                if (!obstructed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the scene for death pit forces, hurt colliders and traps once per spawn. Hazards
        /// that appear later are missed until OnEnemySpawn clears the flag.
        /// </summary>
        private void EnsureHazardsCached()
        {
            if (_hazardsScanned)
            {
                return;
            }

            _hazardsScanned = true;
            _deathPits = FindObjectsByType<DeathPitForce>(FindObjectsSortMode.None);
            _pitHurtColliders = FindObjectsByType<HurtCollider>(FindObjectsSortMode.None);
            _levelTraps = FindObjectsByType<Trap>(FindObjectsSortMode.None);
        }

        /// <summary>
        /// Single entry for state changes on the master. Asking for the current state does nothing,
        /// so timers and destinations survive. Otherwise it resets the state timer, destination
        /// flag and map pose, and mirrors the state onto the game's Enemy. It also starts the
        /// game's leave logic on Retreat and broadcasts at once.
        /// </summary>
        private void TransitionTo(MimicAiState next)
        {
            if (_state == next)
            {
                return;
            }

            _state = next;
            _stateTimer = 0f;
            _hasDestination = false;
            _isLookingAtMap = false;
            // The dive flag survives only when entering TumbleDive, which TryStartTumbleDive has
            // just set.
            if (next != MimicAiState.TumbleDive)
            {
                _isTumbleDiving = false;
            }

            switch (next)
            {
                case MimicAiState.BlendWithPlayers:
                    _enemy.CurrentState = EnemyState.Roaming;
                    break;
                case MimicAiState.WanderNearby:
                    _enemy.CurrentState = EnemyState.Roaming;
                    break;
                case MimicAiState.Investigate:
                    _enemy.CurrentState = EnemyState.Investigate;
                    break;
                case MimicAiState.SabotageValuable:
                    _enemy.CurrentState = EnemyState.Sneak;
                    break;
                case MimicAiState.HazardPush:
                    _enemy.CurrentState = EnemyState.Sneak;
                    break;
                case MimicAiState.Evade:
                    _enemy.CurrentState = EnemyState.Roaming;
                    break;
                case MimicAiState.Stunned:
                    _enemy.CurrentState = EnemyState.Stunned;
                    break;
                // Retreat already reports Despawn to the game, and SemiFunc.EnemyLeaveStart is
                // called once here on entry.
                case MimicAiState.Retreat:
                    _enemy.CurrentState = EnemyState.Despawn;
                    SemiFunc.EnemyLeaveStart(_enemy);
                    break;
                case MimicAiState.Despawn:
                    _enemy.CurrentState = EnemyState.Despawn;
                    break;
                case MimicAiState.OpenDoor:
                    _enemy.CurrentState = EnemyState.Roaming;
                    break;
                case MimicAiState.TumbleDive:
                    _enemy.CurrentState = EnemyState.Roaming;
                    break;
            }

            BroadcastNetworkState();
        }

        /// <summary>
        /// Runs on every peer. Velocity comes from the local agent and is zero when it is off the
        /// navmesh. Hands aim at the grab target only while fake grabbing with a non-zero target.
        /// </summary>
        private void UpdateVisualPresentation()
        {
            if (_visuals == null)
            {
                return;
            }

            float loudness = _voiceEmitter != null ? _voiceEmitter.CurrentLoudness : 0f;
            Vector3 velocity = _unityNavAgent != null && _unityNavAgent.enabled && _unityNavAgent.isOnNavMesh
                ? _unityNavAgent.velocity
                : Vector3.zero;
            Vector3 lookAt = (_isFakeGrabbing && _grabTarget != Vector3.zero) ? _grabTarget : _lookTarget;
            float tumbleProgress = 0f;
            if (_isTumbleDiving)
            {
                // Dive progress uses the master's elapsed time, or the local client timer
                // elsewhere, over a duration floored at 0.4 seconds. Clients keep the 1.3 second
                // default because the duration is not sent.
                tumbleProgress = Mathf.Clamp01((SemiFunc.IsMasterClientOrSingleplayer() ? _tumbleDiveElapsed : _clientTumbleDiveTimer) / Mathf.Max(0.4f, _tumbleDiveDuration));
            }

            _visuals.UpdateVisuals(
                _isSprinting,
                _isCrouching,
                _isFakeGrabbing,
                _state == MimicAiState.Stunned,
                _isLookingAtMap,
                _isTumbleDiving,
                tumbleProgress,
                _lookTarget,
                lookAt,
                loudness,
                GetPlayerWalkSpeed(),
                GetPlayerSprintSpeed(),
                GetPlayerCrouchSpeed(),
                velocity);
        }

        /// <summary>
        /// Crouch speed wins over sprint, and sprint over walk, matching the player's own speeds.
        /// </summary>
        private void MoveAtPlayerPace(Vector3 target)
        {
            float speed = _isCrouching ? GetPlayerCrouchSpeed() : (_isSprinting ? GetPlayerSprintSpeed() : GetPlayerWalkSpeed());
            MoveAgentWithSpeed(target, speed);
        }

        /// <summary>
        /// Every path request passes through here. Outside the door, stunned, despawn and dive
        /// states, a closed door ahead turns this call into the door detour, and no destination is
        /// set this frame.
        /// </summary>
        private void MoveAgentWithSpeed(Vector3 target, float speed)
        {
            if (_navWrapper == null)
            {
                return;
            }

            if (_state != MimicAiState.OpenDoor && _state != MimicAiState.Stunned &&
                _state != MimicAiState.Despawn && _state != MimicAiState.TumbleDive &&
                TryDetectBlockingDoorAhead(target))
            {
                return;
            }

            _navWrapper.OverrideAgent(speed, 20f, 0.25f);
            _navWrapper.SetDestination(target);
        }

        /// <summary>
        /// Looks for a closed or barely open hinge in the way. A 0.28 metre sphere at 0.85 metres
        /// height is swept 1.65 metres toward the next path corner, or toward the destination when
        /// there is no path. On a match it saves the current state and switches straight to
        /// OpenDoor, skipping TransitionTo, so RestoreStateFromOpenDoor can resume with nothing
        /// reset.
        /// </summary>
        private bool TryDetectBlockingDoorAhead(Vector3 destination)
        {
            if (_doorLayerMask == 0)
            {
                return false;
            }

            // The next path corner is used rather than the final destination, so the check faces
            // the way the mimic is about to walk.
            Vector3 targetDir = (_unityNavAgent != null && _unityNavAgent.enabled && _unityNavAgent.isOnNavMesh && _unityNavAgent.hasPath
                ? _unityNavAgent.steeringTarget
                : destination) - transform.position;
            targetDir.y = 0f;
            if (targetDir.sqrMagnitude < 0.04f)
            {
                return false;
            }

            targetDir.Normalize();

            if (!Physics.SphereCast(transform.position + Vector3.up * 0.85f, 0.28f,
                targetDir, out RaycastHit hit, 1.65f, _doorLayerMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // The hinge may be on the hit collider or on a parent.
            PhysGrabHinge hinge = hit.collider != null ? (hit.collider.GetComponent<PhysGrabHinge>() ?? hit.collider.GetComponentInParent<PhysGrabHinge>()) : null;
            if (hinge == null)
            {
                return false;
            }

            int id = hinge.GetInstanceID();
            if (_doorCooldowns.TryGetValue(id, out float cd) && Time.time < cd)
            {
                return false;
            }

            bool broken = RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, hinge, false) ||
                          RepoReflection.Get(RepoReflection.PhysGrabHingeDead, hinge, false);
            if (broken)
            {
                return false;
            }

            bool isClosed = RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, hinge, false);
            var joint = RepoReflection.Get<HingeJoint>(RepoReflection.PhysGrabHingeJoint, hinge, null);
            float currentAngle = joint != null ? joint.angle : 0f;

            // An open hinge is skipped when it has no joint or has swung 35 degrees or more; only
            // closed or nearly shut ones start the detour.
            if (!isClosed && (joint == null || Mathf.Abs(currentAngle) >= 35f))
            {
                return false;
            }

            // Stops the agent and records the door's angle and a push along the walking direction
            // for ApplyHingeOpenStep.
            StopAgent();
            _activeDoor = hinge;
            _doorStateBefore = _state;
            _doorInitialAngle = currentAngle;
            _doorPushDir = targetDir;
            _doorUnlatched = false;
            _doorFlippedDir = false;
            _isLookingAtMap = false;

            _state = MimicAiState.OpenDoor;
            _stateTimer = 0f;
            _enemy.CurrentState = EnemyState.Roaming;

            BroadcastNetworkState();
            return true;
        }

        /// <summary>
        /// Crouches when a low ceiling is overhead, or 0.65 metres ahead in the direction of travel
        /// once moving faster than about 0.35 metres per second. Crouch is held 0.4 seconds after
        /// the last low hit so it does not flicker under uneven ceilings. Crouching cancels sprint.
        /// </summary>
        private void UpdateClearanceCrouch(float dt)
        {
            if (_clearanceCrouchHoldTimer > 0f)
            {
                _clearanceCrouchHoldTimer -= dt;
            }

            if (HasLowOverheadAt(transform.position))
            {
                _clearanceCrouchHoldTimer = 0.4f;
            }
            else if (_unityNavAgent != null && _unityNavAgent.enabled)
            {
                Vector3 moveVel = _unityNavAgent.velocity;
                // The speed test uses full velocity including vertical motion; the probe direction
                // uses only the flat part.
                if (moveVel.sqrMagnitude > 0.12f)
                {
                    moveVel = new Vector3(_unityNavAgent.velocity.x, 0f, _unityNavAgent.velocity.z);
                    Vector3 moveDir = moveVel.normalized;
                    if (HasLowOverheadAt(transform.position + moveDir * 0.65f))
                    {
                        _clearanceCrouchHoldTimer = 0.4f;
                    }
                }
            }

            _isCrouching = _clearanceCrouchHoldTimer > 0f;
            if (_isCrouching)
            {
                _isSprinting = false;
            }
        }

        /// <summary>
        /// Sweeps a 0.22 metre sphere upward, its centre from 0.45 to 1.23 metres above the base,
        /// reaching surfaces up to about 1.45 metres. A hit at or above 0.55 metres means a low
        /// ceiling. Hits on the mimic itself and on any valuable are ignored.
        /// </summary>
        private bool HasLowOverheadAt(Vector3 basePos)
        {
            if (_overheadMask == 0)
            {
                return false;
            }

            int hitCount = Physics.SphereCastNonAlloc(
                basePos + Vector3.up * 0.45f,
                0.22f,
                Vector3.up,
                _overheadHits,
                0.78f,
                _overheadMask,
                QueryTriggerInteraction.Ignore);

            // Example: a beam at 1.0 metres above the base counts, while hits below 0.55 metres
            // are treated as floor-level clutter.
            float clearanceY = basePos.y + 0.55f;

            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = _overheadHits[index];
                if (hit.collider == null)
                {
                    continue;
                }

                if (_selfRoot != null && hit.collider.transform.IsChildOf(_selfRoot))
                {
                    continue;
                }

                if (hit.collider.GetComponentInParent<ValuableObject>() != null)
                {
                    continue;
                }

                if (hit.point.y >= clearanceY)
                {
                    return true;
                }
            }

            return false;
        }

        private void StopAgent()
        {
            if (_navWrapper != null)
            {
                _navWrapper.Stop(0.15f);
            }
        }

        /// <summary>
        /// Speeds copy the local player's controller when it reports a sensible value, above 0.5, 1
        /// or 0.3, so the mimic moves at player pace. Otherwise the configured fallback is used.
        /// </summary>
        private static float GetPlayerWalkSpeed()
        {
            if (PlayerController.instance != null && PlayerController.instance.MoveSpeed > 0.5f)
            {
                return PlayerController.instance.MoveSpeed;
            }

            return MimicConfig.WalkSpeed.Value;
        }

        private static float GetPlayerSprintSpeed()
        {
            if (PlayerController.instance != null && PlayerController.instance.SprintSpeed > 1f)
            {
                return PlayerController.instance.SprintSpeed;
            }

            return MimicConfig.SprintSpeed.Value;
        }

        private static float GetPlayerCrouchSpeed()
        {
            if (PlayerController.instance != null && PlayerController.instance.CrouchSpeed > 0.3f)
            {
                return PlayerController.instance.CrouchSpeed;
            }

            return MimicConfig.CrouchSpeed.Value;
        }

        /// <summary>
        /// Returns a navmesh point on a ring around anchorPos. Without a reason to stay clear of
        /// the copied player, the first sampled hit is returned. Otherwise the first hit at least
        /// 11 metres from that player wins, else the farthest one found. anchorPos itself comes
        /// back when all eight samples miss the navmesh.
        /// </summary>
        private Vector3 PickCasualBlendPointNear(Vector3 anchorPos, float minDist, float maxDist)
        {
            bool needsSeparationFromDisguise = HasOtherLivingPlayerBesidesDisguise() && IsPlayerValidTarget(_disguisePlayer);
            Vector3 avoidPos = needsSeparationFromDisguise ? _disguisePlayer.transform.position : Vector3.zero;
            Vector3 farthestSeparatePoint = anchorPos;
            float separateDist = -1f;

            for (int attempt = 0; attempt < 8; attempt++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                // The ring runs from minDist to the larger of minDist plus 0.5 and 75 percent of
                // maxDist. Example: 3.5 and 11 give 3.5 to 8.25 metres.
                float dist = Random.Range(minDist, Mathf.Max(minDist + 0.5f, maxDist * 0.75f));
                Vector3 candidate = anchorPos + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                {
                    if (!needsSeparationFromDisguise)
                    {
                        return hit.position;
                    }

                    float dFromDisguise = Vector3.Distance(hit.position, avoidPos);
                    if (dFromDisguise >= 11f)
                    {
                        return hit.position;
                    }

                    if (dFromDisguise > separateDist)
                    {
                        separateDist = dFromDisguise;
                        farthestSeparatePoint = hit.position;
                    }
                }
            }

            return farthestSeparatePoint;
        }

        /// <summary>
        /// Idle gaze while standing. A talking player is watched first. Otherwise every 1.4 to 3.2
        /// seconds there is a 55 percent chance to look at the anchor's head, and the rest of the
        /// time at a random point 5 metres away at 0.55 to 1.55 metres height.
        /// </summary>
        private void LookAtInterestingNearby(Vector3 anchorPos)
        {
            if (TryLookAtTalkingPlayer())
            {
                return;
            }

            if (Time.time >= _nextIdleGazeTime)
            {
                _nextIdleGazeTime = Time.time + Random.Range(1.4f, 3.2f);
                if (Random.value < 0.55f)
                {
                    _desiredLookTarget = anchorPos + Vector3.up * 1.35f;
                }
                else
                {
                    float angle = Random.Range(0f, Mathf.PI * 2f);
                    float height = Random.Range(0.55f, 1.55f);
                    _desiredLookTarget = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5f + Vector3.up * height;
                }
            }
        }

        /// <summary>
        /// Picks a gaze while moving. The forward direction comes from agent velocity above 0.3
        /// metres per second, else the next path corner, else the direction to the target, else the
        /// current facing. A talking player within 18 metres and within 60 degrees of that forward
        /// takes priority.
        /// </summary>
        private void SetTravelGaze(Vector3 travelTarget, bool scanning)
        {
            Vector3 travelForward = Vector3.zero;
            if (_unityNavAgent != null && _unityNavAgent.enabled && _unityNavAgent.isOnNavMesh)
            {
                Vector3 vel = _unityNavAgent.velocity;
                vel.y = 0f;
                if (vel.sqrMagnitude > 0.09f)
                {
                    travelForward = vel.normalized;
                }
                else if (_unityNavAgent.hasPath)
                {
                    Vector3 steerTo = _unityNavAgent.steeringTarget - transform.position;
                    steerTo.y = 0f;
                    if (steerTo.sqrMagnitude > 0.04f)
                    {
                        travelForward = steerTo.normalized;
                    }
                }
            }

            if (travelForward.sqrMagnitude < 0.01f)
            {
                travelForward = travelTarget - transform.position;
                travelForward.y = 0f;
                if (travelForward.sqrMagnitude < 0.04f)
                {
                    travelForward = transform.forward;
                }
                travelForward.Normalize();
            }

            if (TryLookAtTalkingPlayer(requireInFront: true, moveForward: travelForward))
            {
                return;
            }

            if (!scanning)
            {
                _desiredLookTarget = travelTarget;
                return;
            }

            // Scanning looks 6 metres ahead at head height, re-aimed every 0.95 to 1.85 seconds.
            // 45 percent of re-aims are wide, up to 18 degrees of yaw with a small pitch change;
            // the rest stay within 6 degrees and level.
            if (Time.time >= _nextGazeSweepTime)
            {
                _nextGazeSweepTime = Time.time + Random.Range(0.95f, 1.85f);
                if (Random.value < 0.45f)
                {
                    _gazeOffsetYaw = Random.Range(-18f, 18f);
                    _gazeOffsetHeight = Random.Range(-0.25f, 0.2f);
                }
                else
                {
                    _gazeOffsetYaw = Random.Range(-6f, 6f);
                    _gazeOffsetHeight = 0f;
                }
            }

            Quaternion yaw = Quaternion.Euler(0f, _gazeOffsetYaw, 0f);
            Vector3 dir = yaw * travelForward;
            _desiredLookTarget = transform.position + dir * 6f + Vector3.up * (1.35f + _gazeOffsetHeight);
        }

        /// <summary>
        /// Finds the nearest living player within 18 metres who is talking, with the talking state
        /// read through reflection, and points the gaze at their head, 1.4 metres up. With
        /// requireInFront and a usable forward, players more than 60 degrees off that forward are
        /// skipped.
        /// </summary>
        private bool TryLookAtTalkingPlayer(bool requireInFront = false, Vector3 moveForward = default)
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null)
            {
                return false;
            }

            float bestDistSq = 18f * 18f;
            PlayerAvatar best = null;

            foreach (PlayerAvatar candidate in players)
            {
                if (!IsPlayerValidTarget(candidate))
                {
                    continue;
                }

                PlayerVoiceChat voiceChat = RepoReflection.Get<PlayerVoiceChat>(RepoReflection.PlayerAvatarVoiceChat, candidate, null);
                if (voiceChat == null)
                {
                    continue;
                }

                if (!RepoReflection.Get(RepoReflection.PlayerVoiceChatIsTalking, voiceChat, false))
                {
                    continue;
                }

                Vector3 toPlayer = candidate.transform.position - transform.position;
                float distSq = toPlayer.sqrMagnitude;
                if (distSq >= bestDistSq)
                {
                    continue;
                }

                // A player straight above or below, with no flat offset, passes the facing test.
                if (requireInFront && moveForward.sqrMagnitude > 0.01f)
                {
                    Vector3 flatToPlayer = new Vector3(toPlayer.x, 0f, toPlayer.z);
                    if (flatToPlayer.sqrMagnitude > 0.01f)
                    {
                        float dot = Vector3.Dot(moveForward, flatToPlayer.normalized);
                        if (dot < 0.5f)
                        {
                            continue;
                        }
                    }
                }

                bestDistSq = distSq;
                best = candidate;
            }

            if (best != null)
            {
                _desiredLookTarget = best.transform.position + Vector3.up * 1.4f;
                return true;
            }

            return false;
        }

        /// <summary>
        /// From full stamina, a continuous sprint reaches 0.05 after about 3.4 seconds. That ends
        /// the burst and starts a 2.5 to 4.5 second cooldown. Refilling from empty takes about 4.2
        /// seconds.
        /// </summary>
        private void TickStaminaAndSprintBurst(float dt)
        {
            if (_sprintCooldownTimer > 0f)
            {
                _sprintCooldownTimer -= dt;
            }

            if (_isSprinting)
            {
                _stamina = Mathf.Max(0f, _stamina - (dt * 0.28f));
                if (_sprintBurstTimer > 0f)
                {
                    _sprintBurstTimer -= dt;
                }

                // While still flagged as sprinting at or below 0.05 stamina, this resets the
                // cooldown on every frame, so no new burst can start until the sprint ends.
                if (_stamina <= 0.05f)
                {
                    _sprintBurstTimer = 0f;
                    _sprintCooldownTimer = Random.Range(2.5f, 4.5f);
                }
            }
            else
            {
                _stamina = Mathf.Min(1f, _stamina + (dt * 0.24f));
            }
        }

        /// <summary>
        /// Starts a burst with the given probability, but only when no burst is running, the
        /// cooldown is over and stamina is at least 0.35.
        /// </summary>
        private void TryStartSprintBurst(float probability, float minDuration, float maxDuration)
        {
            if (_sprintBurstTimer > 0f || _sprintCooldownTimer > 0f || _stamina < 0.35f)
            {
                return;
            }

            if (Random.value > probability)
            {
                return;
            }

            _sprintBurstTimer = Random.Range(minDuration, maxDuration);
            // The cooldown covers the burst plus 2 to 5 seconds, so the next burst starts at least
            // 2 seconds after this one ends.
            _sprintCooldownTimer = _sprintBurstTimer + Random.Range(2f, 5f);
        }

        /// <summary>
        /// Finds a valuable worth more than 0.5 that nobody holds, within the radius. Score is
        /// radius minus distance plus a random 0 to 4, so nearer items usually win, but items
        /// within about 4 metres of each other in distance can swap places.
        /// </summary>
        private ValuableObject FindNearbyValuable(float radius)
        {
            var valuableList = ValuableDirector.instance != null ? ValuableDirector.instance.valuableList : null;
            IList<ValuableObject> candidates = (valuableList != null) ? valuableList : FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            float maxSq = radius * radius;
            ValuableObject best = null;
            float bestScore = float.MinValue;

            foreach (ValuableObject valuable in candidates)
            {
                if (valuable == null || !valuable.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float dollarVal = RepoReflection.GetValuableDollarValue(valuable);
                if (dollarVal <= 0.5f)
                {
                    continue;
                }

                var phys = RepoReflection.GetValuablePhysGrabObject(valuable);
                if (phys != null && phys.playerGrabbing != null && phys.playerGrabbing.Count > 0)
                {
                    continue;
                }

                float distSq = (valuable.transform.position - transform.position).sqrMagnitude;
                if (distSq > maxSq)
                {
                    continue;
                }

                float score = radius - Mathf.Sqrt(distSq) + Random.Range(0f, 4f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = valuable;
                }
            }

            return best;
        }

        /// <summary>
        /// Rescans the scene's carts at most every 6 seconds and returns the nearest active one
        /// within the radius.
        /// </summary>
        private PhysGrabCart FindNearbyCart(float radius)
        {
            if (_levelCarts == null || Time.time >= _nextCartScanTime)
            {
                _nextCartScanTime = Time.time + 6f;
                _levelCarts = FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            }

            if (_levelCarts == null || _levelCarts.Length == 0)
            {
                return null;
            }

            float maxSq = radius * radius;
            PhysGrabCart best = null;
            // Starting the best distance at the squared radius also acts as the range limit.
            float bestDistSq = maxSq;

            foreach (PhysGrabCart cart in _levelCarts)
            {
                if (cart == null || !cart.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float distSq = (cart.transform.position - transform.position).sqrMagnitude;
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    best = cart;
                }
            }

            return best;
        }

        /// <summary>
        /// Rescans every hinge in the scene at most every 8 seconds. Candidates must be off
        /// cooldown, not broken or dead, closed, and within the radius.
        /// </summary>
        private PhysGrabHinge FindNearbyClosedContainer(float radius)
        {
            if (_levelHinges == null || Time.time >= _nextHingeScanTime)
            {
                _nextHingeScanTime = Time.time + 8f;
                _levelHinges = FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None);
            }

            if (_levelHinges == null || _levelHinges.Length == 0)
            {
                return null;
            }

            float maxSq = radius * radius;
            PhysGrabHinge best = null;
            float bestScore = float.MinValue;

            foreach (PhysGrabHinge hinge in _levelHinges)
            {
                if (hinge == null || !hinge.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (_doorCooldowns.TryGetValue(hinge.GetInstanceID(), out float cd) && Time.time < cd)
                {
                    continue;
                }

                bool isBroken = RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, hinge, false) ||
                                RepoReflection.Get(RepoReflection.PhysGrabHingeDead, hinge, false);
                if (isBroken)
                {
                    continue;
                }

                bool isClosed = RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, hinge, false);
                if (!isClosed)
                {
                    continue;
                }

                float distSq = (hinge.transform.position - transform.position).sqrMagnitude;
                if (distSq > maxSq)
                {
                    continue;
                }

                var col = hinge.GetComponentInChildren<Collider>(true);
                float height = col != null ? col.bounds.size.y : 1.0f;
                // A collider under 1.55 metres tall adds 8, which favours low boxes. Example at
                // radius 14: a 1 metre box 10 metres away scores 8 + 4 plus 0 to 3, which is 12 to
                // 15. A 2 metre tall hinge 2 metres away scores 12 plus 0 to 3, the same range.
                float score = (height < 1.55f ? 8f : 0f) + (radius - Mathf.Sqrt(distSq)) + Random.Range(0f, 3f);

                if (score > bestScore)
                {
                    bestScore = score;
                    best = hinge;
                }
            }

            return best;
        }

        /// <summary>
        /// Counts down only while no line is playing. When due it rerolls the interval first, so
        /// with nobody in range the chance is spent and the next try waits a full interval.
        /// </summary>
        private void TickPeriodicVoice(float maxPlayerRange)
        {
            if (!MimicConfig.EnableVoiceCapture.Value)
            {
                return;
            }

            if (_voiceEmitter != null && _voiceEmitter.IsPlaying)
            {
                return;
            }

            _voiceCooldownTimer -= Time.deltaTime;
            if (_voiceCooldownTimer > 0f)
            {
                return;
            }

            // The minimum interval is at least 2 seconds and the maximum at least one more than
            // the minimum. Config values 1 and 2 become 2 to 3 seconds.
            float minInterval = Mathf.Max(2f, MimicConfig.MinVoiceIntervalSeconds.Value);
            float maxInterval = Mathf.Max(minInterval + 1f, MimicConfig.MaxVoiceIntervalSeconds.Value);
            _voiceCooldownTimer = Random.Range(minInterval, maxInterval);

            if (FindNearestLivingPlayer(transform.position, maxPlayerRange) == null)
            {
                return;
            }

            ForcePlayVoiceSnippet(distorted: false);
        }

        /// <summary>
        /// Returns a random living player other than the copied one. It falls back to any living
        /// player, the copied one included, and returns null when nobody is alive.
        /// </summary>
        private PlayerAvatar PickAnchorPlayer()
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null || players.Count == 0)
            {
                return null;
            }

            List<PlayerAvatar> candidates = new List<PlayerAvatar>();
            foreach (PlayerAvatar player in players)
            {
                if (IsPlayerValidTarget(player) && player != _disguisePlayer)
                {
                    candidates.Add(player);
                }
            }

            // The fallback lets a lone survivor who is also the copied player still be an anchor.
            if (candidates.Count == 0)
            {
                foreach (PlayerAvatar player in players)
                {
                    if (IsPlayerValidTarget(player))
                    {
                        candidates.Add(player);
                    }
                }
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            return candidates[Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// Chooses whom to copy, from the living players or, when none are alive, from any non-null
        /// player. Each scores 5 for having a recorded voice snippet, plus 0.25 per metre of
        /// distance capped at 15, plus a random 0 to 3. The pick favours distant players with a
        /// recorded voice.
        /// </summary>
        private void SelectAndApplyDisguise()
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null || players.Count == 0)
            {
                return;
            }

            List<PlayerAvatar> livingCandidates = new List<PlayerAvatar>();
            foreach (PlayerAvatar player in players)
            {
                if (IsPlayerValidTarget(player))
                {
                    livingCandidates.Add(player);
                }
            }

            if (livingCandidates.Count == 0)
            {
                foreach (PlayerAvatar player in players)
                {
                    if (player != null)
                    {
                        livingCandidates.Add(player);
                    }
                }
            }

            if (livingCandidates.Count == 0)
            {
                return;
            }

            PlayerAvatar selected = livingCandidates[Random.Range(0, livingCandidates.Count)];
            float bestScore = float.MinValue;
            foreach (PlayerAvatar candidate in livingCandidates)
            {
                string sid = RepoReflection.GetPlayerSteamId(candidate);
                bool hasKnownVoice = VoiceSnippetManager.Instance.HasSnippetsFor(sid);
                float distToCand = Vector3.Distance(transform.position, candidate.transform.position);
                // Example: a player with a recorded voice 20 metres away scores 10 to 13, and one
                // without 48 metres away scores 12 to 15, so either can win.
                float score = (hasKnownVoice ? 5f : 0f) + Mathf.Min(15f, distToCand * 0.25f) + Random.Range(0f, 3f);
                if (score > bestScore)
                {
                    bestScore = score;
                    selected = candidate;
                }
            }

            ApplyDisguisePlayer(selected);
        }

        /// <summary>
        /// Stores the identity for sync and applies the look and voice. Without a visual controller
        /// nothing is stored at all, including the id.
        /// </summary>
        private void ApplyDisguisePlayer(PlayerAvatar player)
        {
            if (player == null || _visuals == null)
            {
                return;
            }

            _disguisePlayer = player;
            _disguiseSteamId = RepoReflection.GetPlayerSteamId(player);
            _disguisePlayerViewId = player.photonView != null ? player.photonView.ViewID : 0;
            _visuals.ApplyDisguise(player);
            _voiceEmitter?.ConfigureFromPlayerVoice(player);
        }

        /// <summary>
        /// Tries the Photon view id first, since only positive ids are used, then the id string;
        /// returns null when both fail.
        /// </summary>
        private static PlayerAvatar FindPlayerForDisguise(string steamId, int viewId)
        {
            if (viewId > 0)
            {
                Photon.Pun.PhotonView view = Photon.Pun.PhotonView.Find(viewId);
                if (view != null)
                {
                    PlayerAvatar avatar = view.GetComponent<PlayerAvatar>();
                    if (avatar != null)
                    {
                        return avatar;
                    }
                }
            }

            if (string.IsNullOrEmpty(steamId))
            {
                return null;
            }

            return SemiFunc.PlayerAvatarGetFromSteamID(steamId);
        }

        /// <summary>
        /// Sends the current state when the mimic has a view id. The next periodic sync time moves
        /// forward even when nothing is sent.
        /// </summary>
        private void BroadcastNetworkState()
        {
            _nextNetworkSyncTime = Time.time + 0.16f;
            int viewId = _photonView != null ? _photonView.ViewID : 0;
            if (viewId <= 0)
            {
                return;
            }

            byte postureFlags = 0;
            if (_isCrouching) postureFlags |= 1;
            if (_isSprinting) postureFlags |= 2;
            if (_isFakeGrabbing) postureFlags |= 4;
            if (_isLookingAtMap) postureFlags |= 8;
            if (_isTumbleDiving) postureFlags |= 16;

            // Sends the grab target while fake grabbing, since clients use one target for both
            // gaze and hands.
            Vector3 syncLookTarget = _isFakeGrabbing && _grabTarget != Vector3.zero ? _grabTarget : _lookTarget;
            MimicNetworkSync.Instance.BroadcastState(
                viewId,
                (byte)_state,
                _disguiseSteamId,
                _disguisePlayerViewId,
                postureFlags,
                syncLookTarget);
        }

        /// <summary>
        /// Compares positions with height set to 0, so a destination slightly above or below still
        /// counts as reached.
        /// </summary>
        private bool ReachedDestination(float threshold)
        {
            Vector3 a = transform.position;
            Vector3 b = _destination;
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b) <= threshold;
        }

        /// <summary>
        /// Swaps reversed bounds before calling Random.Range.
        /// </summary>
        private static float RandomRange(float min, float max)
        {
            return Random.Range(Mathf.Min(min, max), Mathf.Max(min, max));
        }

        private static bool IsPlayerValidTarget(PlayerAvatar player)
        {
            return player != null && !RepoReflection.IsPlayerDeadOrDisabled(player);
        }

        /// <summary>
        /// Returns the living player strictly closer than maxRange to origin that is nearest, or
        /// null.
        /// </summary>
        private static PlayerAvatar FindNearestLivingPlayer(Vector3 origin, float maxRange)
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null)
            {
                return null;
            }

            PlayerAvatar best = null;
            float bestDistSq = maxRange * maxRange;

            foreach (PlayerAvatar playerAvatar in players)
            {
                if (!IsPlayerValidTarget(playerAvatar))
                {
                    continue;
                }

                float distSq = (playerAvatar.transform.position - origin).sqrMagnitude;
                if (distSq >= bestDistSq)
                {
                    continue;
                }

                bestDistSq = distSq;
                best = playerAvatar;
            }

            return best;
        }

        /// <summary>
        /// Resets per-life state when the game spawns this enemy. Level caches are cleared, so
        /// hazards, carts and hinges are scanned again, along with door cooldowns, posture,
        /// stamina, and dive and sabotage progress. Then health is respawned, a new disguise and
        /// anchor and the first activity are picked, and the mimic enters Spawn.
        /// </summary>
        private void OnEnemySpawn()
        {
            _hazardsScanned = false;
            _levelCarts = null;
            _levelHinges = null;
            _doorCooldowns.Clear();
            _activeDoor = null;
            _clearanceCrouchHoldTimer = 0f;
            _stamina = 1f;
            _sprintBurstTimer = 0f;
            _isLookingAtMap = false;
            _isTumbleDiving = false;
            _tumbleDiveElapsed = 0f;
            _tumbleDiveStopSoundPlayed = false;
            _clientTumbleDiveTimer = 0f;
            _disguiseAvoidHoldTimer = 0f;
            _tumbleDiveCooldownTimer = Random.Range(18f, 32f);
            _sabotageExecuted = false;
            _sabotageHitCount = 0;
            _sabotageLifted = false;

            _health?.OnSpawn();
            SelectAndApplyDisguise();
            _anchorPlayer = PickAnchorPlayer();
            ChooseNextBlendActivity(initial: true);
            // When the state is already Spawn, TransitionTo does nothing and the 0.35 second spawn
            // hold is not restarted.
            TransitionTo(MimicAiState.Spawn);
        }

        /// <summary>
        /// Stops any voice line and clears the music flags when the game despawns the enemy.
        /// </summary>
        private void OnEnemyDespawn()
        {
            _voiceEmitter?.StopVoice();
            if (_enemy != null)
            {
                _enemy.SightingStinger = false;
                _enemy.EnemyNearMusic = false;
            }
        }

        /// <summary>
        /// Master only. Seeing a living player sets the anchor when there is none, and pulls the
        /// mimic out of wandering or investigating into blending. The copied player is swapped for
        /// a random other player when one exists.
        /// </summary>
        private void OnVisionTriggered()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            PlayerAvatar seen = RepoReflection.Get<PlayerAvatar>(RepoReflection.EnemyVisionTriggeredPlayer, _vision, null);
            if (!IsPlayerValidTarget(seen))
            {
                return;
            }

            bool avoidDisguise = seen == _disguisePlayer && HasOtherLivingPlayerBesidesDisguise();

            if (_anchorPlayer == null)
            {
                _anchorPlayer = avoidDisguise ? PickAnchorPlayer() : seen;
            }

            if (_state == MimicAiState.WanderNearby || _state == MimicAiState.Investigate)
            {
                _anchorPlayer = avoidDisguise ? PickAnchorPlayer() : seen;
                TransitionTo(MimicAiState.BlendWithPlayers);
            }
        }

        /// <summary>
        /// Master only, and only from blending or wandering; other states ignore noises.
        /// </summary>
        private void OnInvestigateTriggered()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (_state != MimicAiState.BlendWithPlayers && _state != MimicAiState.WanderNearby)
            {
                return;
            }

            // The point is read through reflection, with the zero vector as the fallback.
            _destination = RepoReflection.Get(RepoReflection.EnemyInvestigateTriggeredPosition, _stateInvestigate, Vector3.zero);
            _hasDestination = true;
            TransitionTo(MimicAiState.Investigate);
        }

        /// <summary>
        /// Master only. Damage makes the mimic flee unless it is already leaving.
        /// </summary>
        private void OnHurt()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (_state != MimicAiState.Despawn && _state != MimicAiState.Retreat)
            {
                TransitionTo(MimicAiState.Evade);
            }
        }

        /// <summary>
        /// Reacts to an object a player holds hitting the mimic. Momentum is speed times the square
        /// root of mass, with mass at least 0.25. Big hits knock it down. Medium hits nudge the
        /// agent and body, pause it briefly and add to the bump total.
        /// </summary>
        private void OnTouchPlayerGrabbedObject()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _enemyRb == null)
            {
                return;
            }

            if (_bumpCooldownTimer > 0f || _state == MimicAiState.Despawn || _state == MimicAiState.Stunned)
            {
                return;
            }

            // Its own grab object is skipped, as is the door it is currently opening.
            PhysGrabObject otherObject = RepoReflection.Get<PhysGrabObject>(RepoReflection.EnemyRigidbodyOnTouchGrabbedPhysObject, _enemyRb, null);
            if (otherObject == null || otherObject == _physGrabObject)
            {
                return;
            }

            if (_state == MimicAiState.OpenDoor && _activeDoor != null && otherObject.transform.IsChildOf(_activeDoor.transform))
            {
                return;
            }

            Vector3 hitPoint = RepoReflection.Get(RepoReflection.EnemyRigidbodyOnTouchGrabbedPosition, _enemyRb, Vector3.zero);
            Vector3 objVelocity = otherObject.rb != null ? otherObject.rb.linearVelocity : Vector3.zero;
            float objSpeed = objVelocity.magnitude;
            float objMass = otherObject.rb != null ? Mathf.Max(0.25f, otherObject.rb.mass) : 1f;

            // Example: a 4 kilogram box at 1 metre per second gives momentum 2, a medium hit.
            float impactMomentum = objSpeed * Mathf.Sqrt(objMass);

            Vector3 horizVel = new Vector3(objVelocity.x, 0f, objVelocity.z);
            // A slow or mostly vertical object pushes the mimic away from the contact point
            // instead; a zero result falls back to backwards.
            if (objSpeed <= 0.6f || horizVel.sqrMagnitude < 0.04f)
            {
                horizVel = transform.position - hitPoint;
                horizVel.y = 0f;
            }
            if (horizVel.sqrMagnitude < 0.001f)
            {
                horizVel = -transform.forward;
            }
            horizVel.Normalize();

            // A big hit is speed 3 or more, momentum 3.5 or more, or a bump total plus this hit of
            // 4.2 or more. Stun is 1.5 to 2.8 seconds and force 5.5 to 15. Example: after two
            // 2-momentum bumps the total is 4, so a third within 1.6 seconds makes 6 and knocks it
            // down with stun 1.86 and force 7.7.
            if (objSpeed >= 3.0f || impactMomentum >= 3.5f || (_recentBumpAccum + impactMomentum) >= 4.2f)
            {
                _bumpCooldownTimer = 0.45f;
                _recentBumpAccum = 0f;
                _recentBumpDecayTimer = 0f;

                float stun = Mathf.Clamp(1.5f + (impactMomentum * 0.18f), 1.5f, 2.8f);
                float force = Mathf.Clamp(5.5f + (impactMomentum * 1.1f), 5.5f, 15.0f);
                ApplyKnockbackTumble(horizVel, stun, force);
                return;
            }
            else if (objSpeed >= 0.75f || impactMomentum >= 0.9f)
            {
                // A medium hit is speed 0.75 or more, or momentum 0.9 or more; each adds at least
                // 1 to the total and renews the 1.6 second window.
                _bumpCooldownTimer = 0.22f;
                _recentBumpAccum += Mathf.Max(1.0f, impactMomentum);
                _recentBumpDecayTimer = 1.6f;

                _isLookingAtMap = false;
                _isFakeGrabbing = false;

                // The agent nudge is 0.28 to 0.75 metres and the body impulse 3 to 8, both growing
                // with momentum.
                if (_unityNavAgent != null && _unityNavAgent.enabled && _unityNavAgent.isOnNavMesh)
                {
                    float bumpShoveScale = Mathf.Clamp(0.28f + (impactMomentum * 0.12f), 0.28f, 0.75f);
                    _unityNavAgent.Move(horizVel * bumpShoveScale);
                }

                Rigidbody rbSelf = RepoReflection.Get<Rigidbody>(RepoReflection.EnemyRigidbodyRb, _enemyRb, null);
                if (rbSelf != null)
                {
                    float slideForce = Mathf.Clamp(3.0f + (impactMomentum * 1.2f), 3.0f, 8.0f);
                    rbSelf.AddForce((horizVel * slideForce) + Vector3.up * 0.7f, ForceMode.Impulse);
                }

                _enemyRb.DisableFollowPosition(0.18f, 6f);
                _desiredLookTarget = hitPoint + Vector3.up * 0.4f;
                _blendPauseTimer = Mathf.Max(_blendPauseTimer, 0.35f);
            }
        }

        /// <summary>
        /// Master only, skipped while despawning. Any object damage knocks the mimic over with a
        /// fixed 2.2 second stun and force 9.5. The direction follows the object's flat velocity
        /// above 0.5 metres per second, else points away from the object, else backwards.
        /// </summary>
        private void OnObjectHurt()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _state == MimicAiState.Despawn)
            {
                return;
            }

            PhysGrabObject source = _health != null ? RepoReflection.Get<PhysGrabObject>(RepoReflection.EnemyHealthOnObjectHurtPhysObject, _health, null) : null;
            Vector3 impactDir = -transform.forward;
            if (source != null)
            {
                Vector3 vel = source.rb != null ? source.rb.linearVelocity : Vector3.zero;
                Vector3 flatVel = new Vector3(vel.x, 0f, vel.z);
                if (flatVel.sqrMagnitude > 0.25f)
                {
                    impactDir = flatVel.normalized;
                }
                else
                {
                    Vector3 awayFromProp = transform.position - source.transform.position;
                    awayFromProp.y = 0f;
                    if (awayFromProp.sqrMagnitude > 0.01f)
                    {
                        impactDir = awayFromProp.normalized;
                    }
                }
            }

            ApplyKnockbackTumble(impactDir, 2.2f, 9.5f);
        }

        /// <summary>
        /// Shared knockdown. It sets the game's stun and flags, impulses the body 2.2 upward with a
        /// spin, suspends position and rotation following for 0.35 seconds, plays the copied
        /// player's tumble start sound and enters Stunned. UpdateMasterAi keeps it there until the
        /// game stun ends.
        /// </summary>
        private void ApplyKnockbackTumble(Vector3 pushDir, float stunDuration, float knockForce)
        {
            Vector3 safeDir = new Vector3(pushDir.x, 0f, pushDir.z);
            if (safeDir.sqrMagnitude < 0.001f)
            {
                safeDir = -transform.forward;
            }
            safeDir.Normalize();

            _isLookingAtMap = false;
            _isFakeGrabbing = false;
            _isTumbleDiving = false;
            _isSprinting = false;

            // With no stun component, the state is set to Stunned anyway, but UpdateMasterAi's
            // stun check does not hold it there.
            _stateStunned?.Set(stunDuration);

            if (_enemyRb != null)
            {
                Rigidbody rb = RepoReflection.Get<Rigidbody>(RepoReflection.EnemyRigidbodyRb, _enemyRb, null);
                if (rb != null)
                {
                    rb.AddForce((safeDir * knockForce) + Vector3.up * 2.2f, ForceMode.Impulse);
                    rb.AddTorque(Vector3.Cross(Vector3.up, safeDir) * 5f, ForceMode.Impulse);
                }

                _enemyRb.DisableFollowPosition(0.35f, 4f);
                _enemyRb.DisableFollowRotation(0.35f, 4f);
            }

            TryPlayPlayerSound(_disguisePlayer?.tumbleStartSound, transform.position);
            TransitionTo(MimicAiState.Stunned);
        }

        /// <summary>
        /// Master only. Being grabbed makes the mimic flee unless it is already leaving.
        /// </summary>
        private void OnGrabbed()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (_state != MimicAiState.Despawn && _state != MimicAiState.Retreat)
            {
                TransitionTo(MimicAiState.Evade);
            }
        }

        /// <summary>
        /// Runs on every peer. It stops the voice and clears posture and music flags, then sets
        /// Despawn directly rather than through TransitionTo, so nothing is broadcast from here.
        /// Only the master asks the parent to despawn.
        /// </summary>
        private void OnDeath()
        {
            _voiceEmitter?.StopVoice();
            _isSprinting = false;
            _isFakeGrabbing = false;
            _isLookingAtMap = false;
            _isTumbleDiving = false;
            _isCrouching = false;
            if (_enemy != null)
            {
                _enemy.SightingStinger = false;
                _enemy.EnemyNearMusic = false;
            }

            TryPlayPlayerSound(_disguisePlayer?.tumbleStopSound, transform.position);
            StopAgent();
            _state = MimicAiState.Despawn;
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                _enemyParent?.Despawn();
            }
        }
    }
}
