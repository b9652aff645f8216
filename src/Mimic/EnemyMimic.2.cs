/*
 * Drives an enemy that looks and moves like a player. On the master client (or in singleplayer),
 * Update runs a state machine: UpdateMasterAi dispatches to one Tick method per MimicAiState.
 * These ticks move the nav agent at player speeds, cycle idle blend activities, break unwatched
 * valuables, shove players toward hazards and push blocking hinged doors open. Shared fields carry
 * the timers, destination, gaze and posture between frames. The master sends state, disguise and
 * posture through MimicNetworkSync on each change and every 0.16 s, and the other clients apply
 * them in ApplyNetworkState. Game events wired in Start switch states from outside the tick loop.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Photon.Pun;
using RepoMimicMod.Network;
using RepoMimicMod.Reflection;
using RepoMimicMod.Voice;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace RepoMimicMod.Mimic;

/// <summary>
/// Sits beside the game's Enemy components. Awake gathers its sibling components once, and every
/// later method works from those cached references.
/// </summary>
public sealed class EnemyMimic : MonoBehaviour
{
    /// <summary>
    /// Sibling components cached in Awake. Update returns early when _enemy is missing, so the
    /// state methods use it without further checks.
    /// </summary>
    private Enemy _enemy;
    private EnemyParent _enemyParent;
    private EnemyNavMeshAgent _navWrapper;
    /// <summary>
    /// The NavMeshAgent is pulled out of the wrapper by RepoReflection. It is only read (velocity,
    /// path, steering target) for gaze, crouch probing and door detection. Move and stop orders go
    /// through _navWrapper.
    /// </summary>
    private NavMeshAgent _unityNavAgent;
    private EnemyVision _vision;
    private EnemyHealth _health;
    private EnemyRigidbody _enemyRb;
    private PhysGrabObject _physGrabObject;
    private EnemyOnScreen _onScreen;
    private EnemyStateInvestigate _stateInvestigate;
    private EnemyStateSpawn _stateSpawn;
    private EnemyStateDespawn _stateDespawn;
    private PhotonView _photonView;
    private MimicVisualController _visuals;
    private MimicVoiceEmitter _voiceEmitter;

    private MimicAiState _state;
    /// <summary>
    /// Seconds since the current state was entered. TransitionTo, RestoreStateFromOpenDoor and door
    /// detection reset it, TickWanderNearby also resets it, and the Tick methods compare it against
    /// their timeouts.
    /// </summary>
    private float _stateTimer;
    /// <summary>
    /// Start replaces these three starting cooldowns with random values of 3–7 s, 6–12 s and 8–14
    /// s.
    /// </summary>
    private float _voiceCooldownTimer = 4f;
    /// <summary>
    /// Time.time stamps that limit the opportunistic scans to one every 0.55 s (sabotage) and one
    /// every 0.35 s (hazard).
    /// </summary>
    private float _nextSabotageScanTime;
    private float _nextHazardScanTime;
    private float _sabotageCooldownTimer = 8f;
    private float _hazardPushCooldownTimer = 10f;
    /// <summary>
    /// The standing-still countdown, shared by all blend activities. ChooseNextBlendActivity zeroes
    /// it, so a new activity never inherits an old pause.
    /// </summary>
    private float _blendPauseTimer;
    private float _nextIdleGazeTime;
    private float _nextNetworkSyncTime;
    /// <summary>
    /// This timer keeps counting after the break (_sabotageExecuted), so it also measures the short
    /// hold before the mimic leaves.
    /// </summary>
    private float _sabotageWindupTimer;
    private bool _sabotageExecuted;
    private float _sprintBurstTimer;
    private float _sprintCooldownTimer;
    /// <summary>
    /// Stamina runs from 0 to 1. A sprint burst needs at least 0.35 to start, and sprinting drains
    /// stamina and ends the burst near zero. See TickStaminaAndSprintBurst.
    /// </summary>
    private float _stamina = 1f;
    private BlendActivity _blendActivity;
    /// <summary>
    /// Current idle activity and its clock. TickBlendWithPlayers re-rolls the activity when the
    /// timer reaches the duration, even in the middle of an action.
    /// </summary>
    private float _activityTimer;
    private float _activityDuration = 8f;
    /// <summary>
    /// Only SearchRoom uses this: the number of walk legs left. Random.Range(2, 4) excludes its
    /// upper bound, so it starts at 2 or 3.
    /// </summary>
    private int _activityStepsRemaining;
    private ValuableObject _inspectValuable;
    private PhysGrabCart _inspectCart;

    // Open closed containers (closets/crates) as a plausible human action.
    private PhysGrabHinge _inspectContainer;
    /// <summary>
    /// Per-container opening progress, passed by ref into ApplyHingeOpenStep.
    /// ChooseNextBlendActivity resets these when OpenContainer is picked, and a zero push direction
    /// means the direction is not set yet.
    /// </summary>
    private Vector3 _containerPushDir;
    private float _containerInitialAngle;
    private bool _containerUnlatched;
    private bool _containerFlippedDir;
    private bool _containerOpened;
    private float _containerOpenElapsed;

    // Crouching to pass under a low doorframe.
    private float _clearanceCrouchHoldTimer;
    /// <summary>
    /// Layers probed for low ceilings. A zero mask makes HasLowOverheadAt always report clear.
    /// </summary>
    private LayerMask _overheadMask;

    // Reactive door handling. When the agent is wedged against a closed PhysGrabHinge door,
    // the mimic switches to OpenDoor, pushes the leaf open, and only returns to its prior behaviour
    // once the door is gone (broken/dead) or open.
    private LayerMask _doorLayerMask;
    /// <summary>
    /// Reusable hit buffer for SphereCastNonAlloc. Any hits past the first 12 in one cast are
    /// dropped.
    /// </summary>
    private readonly RaycastHit[] _overheadHits = new RaycastHit[12];
    /// <summary>
    /// Maps a hinge's instance ID to the Time.time until which it is ignored. Doors and containers
    /// share this table, so a container just opened is skipped by both container picking and door
    /// detection. OnEnemySpawn clears it.
    /// </summary>
    private readonly Dictionary<int, float> _doorCooldowns = new Dictionary<int, float>();
    /// <summary>
    /// The blocking door being pushed. TryDetectBlockingDoorAhead sets it, and its progress fields
    /// go by ref into ApplyHingeOpenStep.
    /// </summary>
    private PhysGrabHinge _activeDoor;
    private Vector3 _doorPushDir;
    private float _doorInitialAngle;
    private bool _doorUnlatched;
    private bool _doorFlippedDir;
    /// <summary>
    /// The enemy's top transform, used to skip the mimic's own colliders in the overhead probe.
    /// </summary>
    private Transform _selfRoot;
    /// <summary>
    /// The state to go back to once the door push ends. TryDetectBlockingDoorAhead overwrites it
    /// before each push.
    /// </summary>
    private MimicAiState _doorStateBefore = MimicAiState.BlendWithPlayers;

    /// <summary>
    /// Where the AI wants to look. On the master, Update eases _lookTarget toward it, and
    /// _lookTarget is what gets displayed and synced.
    /// </summary>
    private Vector3 _desiredLookTarget;
    private float _nextGazeSweepTime;
    /// <summary>
    /// Random gaze offset that SetTravelGaze applies while scanning. It is re-rolled on the
    /// _nextGazeSweepTime schedule.
    /// </summary>
    private float _gazeOffsetYaw;
    private float _gazeOffsetHeight;

    /// <summary>
    /// Posture flags, sent as bits 1, 2 and 4 by BroadcastNetworkState and decoded in
    /// ApplyNetworkState. _grabTarget is the point a fake grab aims at.
    /// </summary>
    private bool _isCrouching;
    private bool _isSprinting;
    private bool _isFakeGrabbing;
    private Vector3 _grabTarget;

    /// <summary>
    /// When _hasDestination is false, the Tick methods pick a new _destination. TransitionTo clears
    /// the flag but leaves the point itself, and TickInvestigate relies on that.
    /// </summary>
    private bool _hasDestination;
    private Vector3 _destination;
    private Vector3 _lookTarget;
    /// <summary>
    /// Disguise identity. The steam ID and view ID are synced so remote clients can find the same
    /// PlayerAvatar.
    /// </summary>
    private string _disguiseSteamId = string.Empty;
    private PlayerAvatar _disguisePlayer;
    private int _disguisePlayerViewId;
    /// <summary>
    /// _anchorPlayer is the player the mimic blends around. The push victim, hazard direction and
    /// sabotage target are filled by TryEvaluateOpportunisticActions just before it enters the
    /// matching state.
    /// </summary>
    private PlayerAvatar _anchorPlayer;
    private PlayerAvatar _pushVictim;
    private Vector3 _pushHazardDirection;
    private ValuableObject _sabotageTarget;

    /// <summary>
    /// Hazard arrays are searched once per life (EnsureHazardsCached). Carts and hinges are
    /// searched again once their timestamps pass, every 6 s and 8 s.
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
    /// True only while the game reports the enemy stunned. Update uses it to decide whether
    /// grabbing stays disabled.
    /// </summary>
    public bool IsGrabbableLikePlayer => _enemy != null && _enemy.IsStunned();

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _enemyParent = GetComponentInParent<EnemyParent>();
        _navWrapper = GetComponent<EnemyNavMeshAgent>();
        _vision = GetComponent<EnemyVision>();
        _health = GetComponent<EnemyHealth>();
        _enemyRb = GetComponent<EnemyRigidbody>();
        // The PhysGrabObject is looked up on this object first, then in its children (inactive
        // ones included), then anywhere under the EnemyParent.
        _physGrabObject = GetComponent<PhysGrabObject>()
            ?? GetComponentInChildren<PhysGrabObject>(true)
            ?? (_enemyParent != null ? _enemyParent.GetComponentInChildren<PhysGrabObject>(true) : null);
        _onScreen = GetComponent<EnemyOnScreen>();
        _stateInvestigate = GetComponent<EnemyStateInvestigate>();
        _stateSpawn = GetComponent<EnemyStateSpawn>();
        _stateDespawn = GetComponent<EnemyStateDespawn>();
        // The PhotonView may sit on a parent object rather than on this one.
        _photonView = GetComponent<PhotonView>() ?? GetComponentInParent<PhotonView>();
        _visuals = GetComponent<MimicVisualController>();
        _voiceEmitter = GetComponent<MimicVoiceEmitter>();

        // Falls back to transform.root when there is no EnemyParent.
        _selfRoot = _enemyParent != null ? _enemyParent.transform : transform.root;
        _overheadMask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObject");
        _doorLayerMask = LayerMask.GetMask("PhysGrabObjectHinge");

        if (_navWrapper != null)
        {
            // Rotation updates are switched off on both the wrapper and the inner NavMeshAgent, so
            // the agent does not turn the transform itself.
            _navWrapper.updateRotation = false;
            _unityNavAgent = RepoReflection.GetNavAgent(_navWrapper);
            if (_unityNavAgent != null)
            {
                _unityNavAgent.updateRotation = false;
            }
        }
    }

    private void Start()
    {
        // Each listener is added only if its component exists. A missing component therefore
        // quietly removes that reaction.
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
        }

        if (_enemyRb != null)
        {
            _enemyRb.onGrabbed.AddListener(OnGrabbed);
        }

        if (_enemy != null)
        {
            // Start clears the sighting stinger and near-music flags once; Update clears them
            // again every frame.
            _enemy.SightingStinger = false;
            _enemy.EnemyNearMusic = false;
        }

        SelectAndApplyDisguise();
        _voiceCooldownTimer = Random.Range(3f, 7f);
        _sabotageCooldownTimer = Random.Range(6f, 12f);
        _hazardPushCooldownTimer = Random.Range(8f, 14f);
        // Seeds the gaze 4 m ahead at 1.35 m, the eye height used for players throughout.
        // ChooseNextBlendActivity(true) gives SearchRoom its higher starting weight.
        _desiredLookTarget = transform.position + transform.forward * 4f + Vector3.up * 1.35f;
        _lookTarget = _desiredLookTarget;
        ChooseNextBlendActivity(true);
    }

    private void Update()
    {
        // Runs on every client. Without an Enemy component nothing happens, not even visuals.
        if (_enemy == null)
        {
            return;
        }

        _enemy.SightingStinger = false;
        _enemy.EnemyNearMusic = false;

        // Keep the mimic ungrabbable unless it is stunned.
        if (_physGrabObject != null && !IsGrabbableLikePlayer)
        {
            // The grab disable lasts 0.3 s and is renewed every frame. Once the mimic is stunned,
            // renewals stop and grabbing becomes possible within 0.3 s.
            _physGrabObject.OverrideGrabDisable(0.3f);
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Only the master runs the AI and smooths the gaze. At 6.5 per second and 60 fps, each
            // frame closes about 11% of the remaining gap. Remote clients get _lookTarget directly
            // from ApplyNetworkState.
            UpdateMasterAi();
            _lookTarget = Vector3.Lerp(
                _lookTarget,
                _desiredLookTarget,
                Mathf.Clamp01(Time.deltaTime * 6.5f));
        }

        UpdateVisualPresentation();
    }

    /// <summary>
    /// Plays a captured voice clip of the disguised player with subtle or glitched
    /// pitch variation and broadcasts it to the other clients.
    /// </summary>
    public void ForcePlayVoiceSnippet(bool distorted)
    {
        if (_voiceEmitter == null)
        {
            return;
        }

        // The clip is chosen for the disguised player's steam ID, so the voice matches the worn
        // look. If no clip exists, nothing plays and nothing is broadcast.
        VoiceSnippet snippet = VoiceSnippetManager.Instance.SelectBestSnippet(_disguiseSteamId, true);
        if (snippet == null)
        {
            return;
        }

        // Glitches happen on request or with the configured chance. A glitched clip gets a wider
        // pitch band (0.91–1.07) than a normal one (0.97–1.03).
        bool glitch = distorted || Random.value < MimicConfig.SubtleVoiceGlitchChance.Value;
        float pitch = glitch ? Random.Range(0.91f, 1.07f) : Random.Range(0.97f, 1.03f);
        _voiceEmitter.PlaySnippet(snippet, pitch, glitch);

        // Without a PhotonView, view ID 0 is sent with the broadcast.
        int mimicId = _photonView != null ? _photonView.ViewID : 0;
        MimicNetworkSync.Instance.BroadcastVoicePlay(mimicId, snippet, pitch, glitch);
    }

    /// <summary>
    /// Receiving side of BroadcastNetworkState; the master ignores it because it owns the AI. The
    /// state byte is cast straight back to MimicAiState. The look target doubles as the grab target
    /// because the sender puts the grab point in that slot while fake grabbing.
    /// </summary>
    public void ApplyNetworkState(
        byte aiStateByte,
        string disguiseSteamId,
        int disguisePlayerViewId,
        byte postureFlags,
        Vector3 lookTarget)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        _state = (MimicAiState)aiStateByte;
        _isCrouching = (postureFlags & 1) != 0;
        _isSprinting = (postureFlags & 2) != 0;
        _isFakeGrabbing = (postureFlags & 4) != 0;
        _lookTarget = lookTarget;
        _grabTarget = lookTarget;

        // The disguise is re-applied only when the steam ID has changed and a matching player is
        // found. The player is looked up by view ID first.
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
    /// Per-frame master tick. The stun and forced-leave checks come first, so they take effect
    /// before the state's own logic this frame. Cooldowns count down only here, which means only on
    /// the master.
    /// </summary>
    private void UpdateMasterAi()
    {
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

        if (_sabotageCooldownTimer > 0f)
        {
            _sabotageCooldownTimer -= Time.deltaTime;
        }

        if (_hazardPushCooldownTimer > 0f)
        {
            _hazardPushCooldownTimer -= Time.deltaTime;
        }

        // Stunned and despawning mimics never crouch. Crouch is settled before the stamina and
        // state ticks, so those see this frame's posture when deciding whether to sprint.
        if (_state != MimicAiState.Stunned && _state != MimicAiState.Despawn)
        {
            UpdateClearanceCrouch(Time.deltaTime);
        }
        else
        {
            _isCrouching = false;
        }

        TickStaminaAndSprintBurst(Time.deltaTime);

        // The timer advances before dispatch. A state entered last frame therefore sees roughly
        // one frame's dt on its first tick.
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
            case MimicAiState.OpenDoor:
                TickOpenDoor();
                break;
            case MimicAiState.Despawn:
                TickDespawn();
                break;
        }

        // A periodic sync goes out once the 0.16 s set by the last BroadcastNetworkState has
        // passed. Broadcasts on state changes also push this back.
        if (Time.time >= _nextNetworkSyncTime)
        {
            BroadcastNetworkState();
        }
    }

    /// <summary>
    /// Stands still for 0.35 s after spawning. If the earlier disguise attempt found no players it
    /// tries again, then starts blending.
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
    /// Main idle state. Opportunistic sabotage or pushing take priority. Otherwise the mimic needs
    /// a living anchor (re-picked when the current one is dead or disabled), or it goes wandering.
    /// </summary>
    private void TickBlendWithPlayers()
    {
        if (TryEvaluateOpportunisticActions())
        {
            return;
        }

        if (!IsPlayerValidTarget(_anchorPlayer))
        {
            _anchorPlayer = PickAnchorPlayer();
        }

        // Because the anchor is checked here, the activity Tick methods below use _anchorPlayer
        // without null checks.
        if (_anchorPlayer == null)
        {
            TransitionTo(MimicAiState.WanderNearby);
            return;
        }

        float dt = Time.deltaTime;
        _activityTimer += dt;
        // When the duration runs out, a new activity is rolled, even in the middle of a walk or
        // pause.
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
                break;
            case BlendActivity.ScoutNearby:
                TickScoutNearby(dt);
                break;
            case BlendActivity.OpenContainer:
                TickOpenContainer(dt);
                break;
            default:
                TickSearchRoom(dt);
                break;
        }

        // Voice lines here only play when a living player is within 25 m.
        TickPeriodicVoice(25f);
    }

    /// <summary>
    /// Clears per-activity state, then picks the next idle activity. Every call drops the fake grab
    /// and current destination.
    /// </summary>
    private void ChooseNextBlendActivity(bool initial)
    {
        _activityTimer = 0f;
        _blendPauseTimer = 0f;
        _hasDestination = false;
        _isFakeGrabbing = false;
        _inspectValuable = null;
        _inspectCart = null;
        _inspectContainer = null;

        float anchorDist = _anchorPlayer != null
            ? Vector3.Distance(transform.position, _anchorPlayer.transform.position)
            : 0f;

        // An anchor more than 16 m away forces HangWithTeammate so the mimic closes the gap. No
        // roll is made in that case.
        if (_anchorPlayer != null && anchorDist > 16f)
        {
            _blendActivity = BlendActivity.HangWithTeammate;
            _activityDuration = Random.Range(6f, 10f);
            return;
        }

        // Three options are always offered. Inspecting, cart checking and container opening are
        // added only when a candidate object is near.
        ValuableObject nearbyValuable = FindNearbyValuable(15f);
        PhysGrabCart nearbyCart = FindNearbyCart(18f);
        PhysGrabHinge nearbyContainer = FindNearbyClosedContainer(14f);
        var options = new List<(BlendActivity Activity, float Weight)>
        {
            (BlendActivity.SearchRoom, initial ? 2.5f : 2.1f),
            (BlendActivity.ScoutNearby, 1.8f),
            (BlendActivity.HangWithTeammate, 1.4f),
        };
        if (nearbyValuable != null)
        {
            options.Add((BlendActivity.InspectValuable, 2.2f));
        }

        if (nearbyCart != null)
        {
            options.Add((BlendActivity.CheckCart, 1.5f));
        }

        if (nearbyContainer != null)
        {
            options.Add((BlendActivity.OpenContainer, 2.3f));
        }

        // The activity that just ended has its weight quartered to make repeats less likely.
        // Example: initial call, nothing nearby, previous activity SearchRoom gives weights 0.625,
        // 1.8 and 1.4, totalling 3.825. A roll of 2.0 passes 0.625 and stops at 2.425, so
        // ScoutNearby is chosen.
        float totalWeight = 0f;
        for (int i = 0; i < options.Count; i++)
        {
            float w = options[i].Activity == _blendActivity && options.Count > 1
                ? options[i].Weight * 0.25f
                : options[i].Weight;
            totalWeight += w;
            options[i] = (options[i].Activity, w);
        }

        float roll = Random.Range(0f, totalWeight);
        float acc = 0f;
        // SearchRoom is the result if no cumulative sum reaches the roll.
        BlendActivity chosen = BlendActivity.SearchRoom;
        foreach ((BlendActivity Activity, float Weight) opt in options)
        {
            acc += opt.Weight;
            if (roll <= acc)
            {
                chosen = opt.Activity;
                break;
            }
        }

        _blendActivity = chosen;
        // Each activity gets its own duration and may start a sprint burst with its own chance and
        // length. For example, ScoutNearby sprints with probability 0.75 for 1.4–2.6 s.
        switch (_blendActivity)
        {
            case BlendActivity.SearchRoom:
                _activityDuration = Random.Range(7f, 13f);
                _activityStepsRemaining = Random.Range(2, 4);
                break;
            case BlendActivity.InspectValuable:
                _inspectValuable = nearbyValuable;
                _activityDuration = Random.Range(4.5f, 7.5f);
                TryStartSprintBurst(0.45f, 1.2f, 2.2f);
                break;
            case BlendActivity.CheckCart:
                _inspectCart = nearbyCart;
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
                _inspectContainer = nearbyContainer;
                _containerPushDir = Vector3.zero;
                _containerInitialAngle = 0f;
                _containerUnlatched = false;
                _containerFlippedDir = false;
                _containerOpened = false;
                _containerOpenElapsed = 0f;
                _activityDuration = Random.Range(6.5f, 9.5f);
                TryStartSprintBurst(0.4f, 1f, 1.9f);
                break;
        }
    }

    /// <summary>
    /// Walks 2 or 3 legs to navmesh points around a spot 35% of the way from the mimic to the
    /// anchor, pausing 0.7–1.8 s between legs to look around. After the last leg a new activity is
    /// chosen instead of pausing.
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

        // A leg counts as finished within 1.1 m, measured horizontally.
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

            // Example: a mimic 10 m from the anchor gets a centre 3.5 m toward it. The leg then
            // ends 3.5–8.25 m from that centre (see PickCasualBlendPointNear).
            Vector3 tetherCenter = Vector3.Lerp(transform.position, _anchorPlayer.transform.position, 0.35f);
            _destination = PickCasualBlendPointNear(tetherCenter, 3.5f, 11f);
            _hasDestination = true;
            _isFakeGrabbing = false;
            if (!_isCrouching)
            {
                TryStartSprintBurst(0.4f, 1.1f, 2.1f);
            }
        }

        // Sprinting lasts only while the burst timer runs, and never while crouched.
        _isSprinting = !_isCrouching && _sprintBurstTimer > 0f;
        MoveAtPlayerPace(_destination);
        SetTravelGaze(_destination, scanning: true);
    }

    /// <summary>
    /// Walks to a valuable, stands within 1.85 m for a 1.5–3.1 s pause, and fake-grabs only in the
    /// middle of it. If the valuable disappears or is deactivated, the activity ends.
    /// </summary>
    private void TickInspectValuable(float dt)
    {
        if (_inspectValuable == null || !_inspectValuable.gameObject.activeInHierarchy)
        {
            ChooseNextBlendActivity(false);
            return;
        }

        Vector3 valuablePos = _inspectValuable.transform.position;
        float dist = Vector3.Distance(transform.position, valuablePos);
        // Once the pause has started, the approach branch is skipped even if the valuable moves,
        // so the mimic finishes the pause where it stands. Sprinting needs more than 4.5 m to go.
        if (dist > 1.85f && _blendPauseTimer <= 0f)
        {
            _isFakeGrabbing = false;
            _isSprinting = !_isCrouching && _sprintBurstTimer > 0f && dist > 4.5f;
            MoveAtPlayerPace(valuablePos);
            SetTravelGaze(valuablePos, scanning: false);
            return;
        }

        StopAgent();
        _isSprinting = false;
        if (_blendPauseTimer <= 0f)
        {
            _blendPauseTimer = Random.Range(1.5f, 3.1f);
        }

        _blendPauseTimer -= dt;
        // Example: a 3.0 s pause looks for 1.2 s, grips while the timer is between 1.8 and 0.35,
        // then lets go for the last 0.35 s before a new activity is rolled.
        bool gripping = _blendPauseTimer > 0.35f && _blendPauseTimer < 1.8f;
        _isFakeGrabbing = gripping;
        _desiredLookTarget = valuablePos;
        _grabTarget = valuablePos;

        if (_blendPauseTimer <= 0f)
        {
            _isFakeGrabbing = false;
            ChooseNextBlendActivity(false);
        }
    }

    /// <summary>
    /// Same pattern as inspecting a valuable, with a 2.2 m stop distance and a 1.4–2.8 s pause.
    /// </summary>
    private void TickCheckCart(float dt)
    {
        if (_inspectCart == null || !_inspectCart.gameObject.activeInHierarchy)
        {
            ChooseNextBlendActivity(false);
            return;
        }

        Vector3 cartPos = _inspectCart.transform.position;
        float dist = Vector3.Distance(transform.position, cartPos);
        if (dist > 2.2f && _blendPauseTimer <= 0f)
        {
            _isFakeGrabbing = false;
            _isSprinting = !_isCrouching && _sprintBurstTimer > 0f && dist > 5f;
            MoveAtPlayerPace(cartPos);
            SetTravelGaze(cartPos, scanning: false);
            return;
        }

        StopAgent();
        _isSprinting = false;
        if (_blendPauseTimer <= 0f)
        {
            _blendPauseTimer = Random.Range(1.4f, 2.8f);
            // The grab is decided once per pause: 45% of pauses fake-grab for their full length,
            // aimed 0.45 m above the cart's origin.
            _isFakeGrabbing = Random.value < 0.45f;
        }

        _blendPauseTimer -= dt;
        _desiredLookTarget = cartPos + Vector3.up * 0.45f;
        _grabTarget = cartPos + Vector3.up * 0.45f;

        if (_blendPauseTimer <= 0f)
        {
            _isFakeGrabbing = false;
            ChooseNextBlendActivity(false);
        }
    }

    /// <summary>
    /// Keeps within the configured follow distances of the anchor. Beyond the maximum it closes in;
    /// within range it alternates between pauses and short walks around the anchor.
    /// </summary>
    private void TickHangWithTeammate(float dt)
    {
        Vector3 anchorPos = _anchorPlayer.transform.position;
        float distToAnchor = Vector3.Distance(transform.position, anchorPos);
        float followMin = MimicConfig.FollowDistanceMin.Value;
        // followMax is at least followMin + 1.5, whatever the config says.
        float followMax = Mathf.Max(followMin + 1.5f, MimicConfig.FollowDistanceMax.Value);

        if (distToAnchor > followMax)
        {
            _blendPauseTimer = 0f;
            _isFakeGrabbing = false;
            // A burst is tried when the mimic is more than 2.5 m past followMax. Past followMax +
            // 6 it sprints even without a burst.
            if (!_isCrouching && distToAnchor > followMax + 2.5f)
            {
                TryStartSprintBurst(0.85f, 1.4f, 2.6f);
            }

            _isSprinting = !_isCrouching && (_sprintBurstTimer > 0f
                || distToAnchor > followMax + 6f);
            // The follow point lies on the line from the anchor toward the mimic, so the mimic
            // approaches from its own side. Under about 0.32 m from the anchor, it uses the spot
            // behind the anchor's facing instead.
            Vector3 behindAnchor = transform.position - anchorPos;
            behindAnchor.y = 0f;
            Vector3 followDir = behindAnchor.sqrMagnitude > 0.1f
                ? behindAnchor.normalized
                : -_anchorPlayer.transform.forward;
            // A new random distance is drawn every frame, so the target jitters along that line
            // while the mimic follows.
            Vector3 followPoint = anchorPos + followDir * RandomRange(followMin, followMin + 1.6f);
            MoveAtPlayerPace(followPoint);
            SetTravelGaze(anchorPos + Vector3.up * 1.35f, scanning: true);
            return;
        }

        if (_blendPauseTimer > 0f)
        {
            _blendPauseTimer -= dt;
            _isSprinting = false;
            StopAgent();
            // While paused, a talking player takes the gaze. Otherwise about 2% of frames glance 6
            // m ahead of where the anchor faces, and the rest use LookAtInterestingNearby, which
            // only re-rolls every 1.4–3.2 s.
            if (!TryLookAtTalkingPlayer())
            {
                if (Random.value < 0.02f)
                {
                    _desiredLookTarget = _anchorPlayer.transform.position
                        + _anchorPlayer.transform.forward * 6f + Vector3.up * 1.1f;
                }
                else
                {
                    LookAtInterestingNearby(anchorPos);
                }
            }

            return;
        }

        // At each arrival, or when there is no destination, a coin flip chooses between a 1.2–2.8
        // s pause and a new point between the follow distances.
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

            _destination = PickCasualBlendPointNear(anchorPos, followMin, followMax);
            _hasDestination = true;
            _isFakeGrabbing = false;
            // A sprint burst is only tried when the anchor is sprinting, so the mimic matches the
            // player's pace.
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
    /// Walks to a roam point from SemiFunc.EnemyRoamPoint, pauses 1–2.2 s, then picks a new
    /// activity. If no roam point is available, the activity is re-rolled at once.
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

        // The pause counts down in place. When it ends, a new activity is chosen rather than
        // another roam point.
        if (_blendPauseTimer > 0f)
        {
            _blendPauseTimer -= dt;
            _isSprinting = false;
            StopAgent();
            LookAtInterestingNearby(_anchorPlayer.transform.position);
            if (_blendPauseTimer <= 0f)
            {
                ChooseNextBlendActivity(false);
            }

            return;
        }

        _isSprinting = !_isCrouching && _sprintBurstTimer > 0f;
        MoveAtPlayerPace(_destination);
        SetTravelGaze(_destination, scanning: true);

        float distToAnchor = Vector3.Distance(transform.position, _anchorPlayer.transform.position);
        // The pause starts on arrival within 1.3 m, or once the mimic drifts more than 21 m from
        // the anchor.
        if (ReachedDestination(1.3f) || distToAnchor > 21f)
        {
            _blendPauseTimer = Random.Range(1f, 2.2f);
        }
    }

    /// <summary>
    /// Works in three phases tracked by _containerUnlatched and _containerOpened: walk up to 1.95
    /// m, a timed open through ApplyHingeOpenStep, then a short look inside. A missing, broken or
    /// dead hinge ends the activity at any point.
    /// </summary>
    private void TickOpenContainer(float dt)
    {
        if (_inspectContainer == null
            || RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, _inspectContainer, false)
            || RepoReflection.Get(RepoReflection.PhysGrabHingeDead, _inspectContainer, false))
        {
            _isFakeGrabbing = false;
            ChooseNextBlendActivity(false);
            return;
        }

        // Distances use the leaf's rigidbody centre of mass when a rigidbody is found, otherwise
        // the hinge's position.
        PhysGrabObject hingePhysGrabObject = RepoReflection.Get<PhysGrabObject>(
            RepoReflection.PhysGrabHingePhysGrabObject, _inspectContainer);
        Rigidbody hingeRb = hingePhysGrabObject != null
            ? hingePhysGrabObject.rb
            : _inspectContainer.GetComponent<Rigidbody>();
        Vector3 containerPos = hingeRb != null
            ? hingeRb.worldCenterOfMass
            : _inspectContainer.transform.position;
        float distToContainer = Vector3.Distance(transform.position, containerPos);

        if (!_containerOpened)
        {
            // Phase 1 -- walk up to the container like a player inspecting it.
            if (distToContainer > 1.95f && !_containerUnlatched)
            {
                // The approach is skipped once unlatching has begun, so a leaf swinging away does
                // not send the mimic walking again.
                _isFakeGrabbing = false;
                _isSprinting = !_isCrouching && _sprintBurstTimer > 0f && distToContainer > 4.5f;
                MoveAtPlayerPace(containerPos);
                SetTravelGaze(containerPos, scanning: false);
                return;
            }

            // Phase 2 -- brief "grip" pause, then unlatch the hinge and pull like a player opening it.
            StopAgent();
            _isSprinting = false;
            // A zero push direction marks the first frame at the container. The joint's starting
            // angle is recorded, and the push starts out horizontal from the mimic toward the
            // container. ApplyHingeOpenStep then snaps it to the swing tangent.
            if (_containerPushDir == Vector3.zero)
            {
                HingeJoint joint0 = RepoReflection.Get<HingeJoint>(RepoReflection.PhysGrabHingeJoint, _inspectContainer);
                _containerInitialAngle = joint0 != null ? joint0.angle : 0f;
                Vector3 toSelf = containerPos - transform.position;
                toSelf.y = 0f;
                if (toSelf.sqrMagnitude < 0.01f)
                {
                    toSelf = transform.forward;
                }

                _containerPushDir = toSelf.normalized;
            }

            _containerOpenElapsed += dt;
            _isFakeGrabbing = true;
            // Timeline from the first stop: 0.16 s of grip with no force, then force of magnitude
            // 14 until 0.9 s.
            bool applyForce = _containerOpenElapsed >= 0.16f;
            float containerAngle = ApplyHingeOpenStep(
                _inspectContainer, _containerOpenElapsed, 14f, applyForce && _containerOpenElapsed < 0.9f,
                ref _containerUnlatched, ref _containerFlippedDir, ref _containerPushDir, _containerInitialAngle,
                out Vector3 handlePoint);
            _desiredLookTarget = handlePoint;
            _grabTarget = handlePoint;

            bool containerClosed = RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, _inspectContainer, false);
            // The open counts as done once the leaf is not flagged closed and has swung at least
            // 38°, or at 1.05 s whatever the angle.
            bool containerSwung = !containerClosed && Mathf.Abs(containerAngle) >= 38f;
            if (containerSwung || _containerOpenElapsed >= 1.05f)
            {
                _containerOpened = true;
                _isFakeGrabbing = false;
                _blendPauseTimer = Random.Range(0.75f, 1.45f);
                // The container goes into _doorCooldowns for 25 s, so container picking and door
                // detection both skip it.
                _doorCooldowns[_inspectContainer.GetInstanceID()] = Time.time + 25f;
            }

            return;
        }

        // Phase 3 -- casually look inside, hold the open pose briefly, then get back to blending.
        StopAgent();
        // Third phase: the mimic stands looking at the container's centre until the 0.75–1.45 s
        // pause set above runs out.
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
    /// Used when there is no anchor player. Moves between roam points. If no roam point can be had,
    /// it returns to blending, which sends it back here on the next frame while there is still no
    /// anchor.
    /// </summary>
    private void TickWanderNearby()
    {
        if (TryEvaluateOpportunisticActions())
        {
            return;
        }

        if (!_hasDestination)
        {
            if (SemiFunc.EnemyRoamPoint(_enemy, out Vector3 point))
            {
                _destination = point;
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
        TickPeriodicVoice(25f);

        // Any living player within 60 m becomes the anchor and ends wandering.
        PlayerAvatar nearby = FindNearestLivingPlayer(transform.position, 60f);
        if (nearby != null)
        {
            _anchorPlayer = nearby;
            TransitionTo(MimicAiState.BlendWithPlayers);
            return;
        }

        // After arriving or 8.5 s since the last pick a new roam point is picked.
        if (ReachedDestination(1.3f) || _stateTimer > 8.5f)
        {
            _hasDestination = false;
            _stateTimer = 0f;
        }
    }

    /// <summary>
    /// Walks to the _destination set by OnInvestigateTriggered. TransitionTo cleared
    /// _hasDestination but left the point, which is why this tick moves without checking the flag.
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
        TickPeriodicVoice(24f);

        // Investigation ends within 1.5 m of the point or after 8 s.
        if (ReachedDestination(1.5f) || _stateTimer > 8f)
        {
            TransitionTo(MimicAiState.BlendWithPlayers);
        }
    }

    /// <summary>
    /// Walks up to an unwatched valuable and breaks it. Backs off if the valuable is worthless,
    /// committed to extraction, grabbed by a player, or if anyone can see the mimic or the target.
    /// </summary>
    private void TickSabotageValuable()
    {
        // A target that is missing, worth 0.5 or less, or committed to extraction is dropped
        // without setting a cooldown.
        if (_sabotageTarget == null || RepoReflection.GetValuableDollarValue(_sabotageTarget) <= 0.5f
            || RepoReflection.IsValuableCommittedToExtraction(_sabotageTarget))
        {
            TransitionTo(MimicAiState.BlendWithPlayers);
            return;
        }

        PhysGrabObject pgo = RepoReflection.GetValuablePhysGrabObject(_sabotageTarget);
        if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0)
        {
            // A short cooldown when a player grabs the target first keeps the next scan from
            // reselecting it at once; after the break the configured cooldown stays.
            _sabotageCooldownTimer = Mathf.Max(_sabotageCooldownTimer, 4.0f);
            TransitionTo(MimicAiState.BlendWithPlayers);
            return;
        }

        Vector3 targetPos = _sabotageTarget.transform.position;
        // If either the mimic or the target can be seen, the attempt is abandoned, and the gaze
        // goes to the nearest player within 24 m.
        if (IsObservedByAnyLivingPlayer(transform.position) || IsObservedByAnyLivingPlayer(targetPos))
        {
            _isFakeGrabbing = false;
            // After the break the configured cooldown stays.
            _sabotageCooldownTimer = Mathf.Max(_sabotageCooldownTimer, 4.5f);
            PlayerAvatar victim = FindNearestLivingPlayer(transform.position, 24f);
            if (victim != null)
            {
                _desiredLookTarget = victim.transform.position + Vector3.up * 1.35f;
            }

            TransitionTo(MimicAiState.BlendWithPlayers);
            return;
        }

        float dist = Vector3.Distance(transform.position, targetPos);
        _desiredLookTarget = targetPos;

        // The approach is a walk, never a sprint. Taking more than 7 s in this state ends it with
        // a 5 s cooldown.
        if (dist > 1.75f && !_sabotageExecuted)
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

        // Once within 1.75 m: a 0.4 s wind-up with a fake grab, the break, then a hold until the
        // same timer reaches 0.85 s. At 60 fps that is about 24 frames of wind-up and 27 of hold.
        // After the break the distance check no longer applies, so a valuable knocked away does
        // not restart the approach.
        if (!_sabotageExecuted)
        {
            _sabotageWindupTimer += Time.deltaTime;
            if (_sabotageWindupTimer >= 0.4f)
            {
                ExecuteValuableSabotage(_sabotageTarget);
                _sabotageExecuted = true;
                _sabotageCooldownTimer = MimicConfig.ValuableSabotageCooldownSeconds.Value;
            }
        }
        else
        {
            if (_sabotageWindupTimer >= 0.85f)
            {
                _isFakeGrabbing = false;
                TransitionTo(MimicAiState.BlendWithPlayers);
                return;
            }

            _sabotageWindupTimer += Time.deltaTime;
        }
    }

    /// <summary>
    /// Approaches a victim standing near a hazard and shoves them toward it, aborting if the victim
    /// moves away, turns around, or a third player is watching.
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

        // Timeout + distance guard
        if (dist > 11f || _stateTimer > 5.5f || HasThirdPartyWitnessWatching(_pushVictim))
        {
            // Any abort here sets a 5 s cooldown. The limits are 11 m from the victim, 5.5 s in
            // the state, or a third player watching the mimic.
            _hazardPushCooldownTimer = 5f;
            TransitionTo(MimicAiState.BlendWithPlayers);
            return;
        }

        // Require the victim to have their back turned
        if (MimicConfig.RequireBackTurnedForPush.Value && dist > 2.2f)
        {
            Vector3 myDirToVictim = (transform.position - victimPos);
            myDirToVictim.y = 0f;
            if (myDirToVictim.sqrMagnitude > 0.01f)
            {
                // faceDot measures how directly the victim faces the mimic. Above 0.40 (within
                // about 66°) the push is called off. Within 2.2 m the check is skipped, so a
                // victim turning at the last moment is still shoved.
                float faceDot = Vector3.Dot(_pushVictim.transform.forward, myDirToVictim.normalized);
                if (faceDot > 0.40f)
                {
                    _hazardPushCooldownTimer = 5f;
                    TransitionTo(MimicAiState.BlendWithPlayers);
                    return;
                }
            }
        }

        // The approach point is 1.1 m on the far side of the victim from the hazard. Example:
        // hazard direction +x and victim at (5,0,0) give (3.9,0,0). The mimic moves there at 1.18
        // times walk speed without a sprint pose.
        Vector3 shoveApproach = victimPos - _pushHazardDirection * 1.1f;
        _desiredLookTarget = victimPos + Vector3.up * 1.25f;

        if (dist > 1.85f)
        {
            _isSprinting = false;
            _isFakeGrabbing = false;
            MoveAgentWithSpeed(shoveApproach, GetPlayerWalkSpeed() * 1.18f);
            return;
        }

        // The shove fires on the first frame within 1.85 m. The configured cooldown then starts
        // and the mimic goes straight back to blending.
        StopAgent();
        _isFakeGrabbing = true;
        _grabTarget = victimPos + Vector3.up * 1.15f;
        ExecuteHazardShove(_pushVictim, _pushHazardDirection);
        _hazardPushCooldownTimer = MimicConfig.HazardPushCooldownSeconds.Value;
        _isFakeGrabbing = false;
        TransitionTo(MimicAiState.BlendWithPlayers);
    }

    /// <summary>
    /// Sprints, unless crouched, away from the nearest player within 20 m. With no such player it
    /// moves opposite its own facing.
    /// </summary>
    private void TickEvade()
    {
        _isSprinting = !_isCrouching;
        _isFakeGrabbing = false;
        if (!_hasDestination)
        {
            PlayerAvatar threat = FindNearestLivingPlayer(transform.position, 20f);
            Vector3 awayFromThreat = threat != null
                ? transform.position - threat.transform.position
                : -transform.forward;
            awayFromThreat.y = 0f;
            if (awayFromThreat.sqrMagnitude < 0.01f)
            {
                awayFromThreat = transform.forward;
            }

            awayFromThreat.Normalize();
            // Aims 10 m away and snaps to the navmesh within 5 m. If that fails it uses a roam
            // point, and if that fails it stays in place.
            if (NavMesh.SamplePosition(transform.position + awayFromThreat * 10f, out NavMeshHit hit, 5f, NavMesh.AllAreas))
            {
                _destination = hit.position;
            }
            else if (SemiFunc.EnemyRoamPoint(_enemy, out Vector3 roamPoint))
            {
                _destination = roamPoint;
            }
            else
            {
                _destination = transform.position;
            }

            _hasDestination = true;
        }

        MoveAtPlayerPace(_destination);
        _desiredLookTarget = _destination + Vector3.up * 1.35f;
        // Evading ends on arrival within 1.5 m or after 4.5 s.
        if (ReachedDestination(1.5f) || _stateTimer > 4.5f)
        {
            _isSprinting = false;
            TransitionTo(MimicAiState.BlendWithPlayers);
        }
    }

    /// <summary>
    /// Stands still while the game reports a stun, then switches to evading.
    /// </summary>
    private void TickStunned()
    {
        StopAgent();
        _isFakeGrabbing = false;
        if (!_enemy.IsStunned())
        {
            TransitionTo(MimicAiState.Evade);
        }
    }

    private void TickRetreat()
    {
        _isSprinting = !_isCrouching;
        _isFakeGrabbing = false;
        // Asks for a leave point every frame until it gets one, then sprints there.
        if (!_hasDestination && SemiFunc.EnemyLeavePoint(_enemy, out Vector3 leavePoint))
        {
            _destination = leavePoint;
            _hasDestination = true;
        }

        if (_hasDestination)
        {
            MoveAtPlayerPace(_destination);
            _desiredLookTarget = _destination + Vector3.up * 1.3f;
            // The mimic despawns on arrival within 1.75 m or after 12 s. Without a leave point it
            // despawns after 4 s.
            if (ReachedDestination(1.75f) || _stateTimer > 12f)
            {
                TransitionTo(MimicAiState.Despawn);
            }
        }
        else if (_stateTimer > 4f)
        {
            TransitionTo(MimicAiState.Despawn);
        }
    }

    private void TickDespawn()
    {
        StopAgent();
        // After 0.3 s standing still, EnemyParent.Despawn is called on every frame this state
        // remains active.
        if (_enemyParent != null && _stateTimer > 0.3f)
        {
            _enemyParent.Despawn();
        }
    }

    /// <summary>
    /// Used while the mimic is physically pushing open a closed PhysGrabHinge door that is blocking
    /// its path. It "grips" the leaf briefly, unlatches it and pushes it with
    /// Rigidbody.AddForceAtPosition(), then restores the AI state that was active before the
    /// obstruction was hit, or reroutes if the door would not open.
    /// </summary>
    private void TickOpenDoor()
    {
        StopAgent();
        _isSprinting = false;

        if (_activeDoor == null
            || RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, _activeDoor, false)
            || RepoReflection.Get(RepoReflection.PhysGrabHingeDead, _activeDoor, false))
        {
            _isFakeGrabbing = false;
            RestoreStateFromOpenDoor(reroute: false);
            return;
        }

        _isFakeGrabbing = true;
        // The force window runs from 0.2 to 0.85 s at magnitude 22. ApplyHingeOpenStep does
        // nothing before 0.16 s, so the start is a pure grip pose.
        bool applyForce = _stateTimer >= 0.2f && _stateTimer < 0.85f;
        float angle = ApplyHingeOpenStep(
            _activeDoor, _stateTimer, 22f, applyForce,
            ref _doorUnlatched, ref _doorFlippedDir, ref _doorPushDir, _doorInitialAngle, out Vector3 handlePoint);
        _desiredLookTarget = handlePoint;
        _grabTarget = handlePoint;

        bool doorClosed = RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, _activeDoor, false);
        // The door counts as open at 44° or more, or at 30° once the push window has ended.
        // Example: 33° at 0.9 s counts, while at 0.5 s it needs 44°.
        bool doorSwung = !doorClosed
            && (Mathf.Abs(angle) >= 44f || (_stateTimer >= 0.85f && Mathf.Abs(angle) >= 30f));
        if (doorSwung)
        {
            // On success the door is ignored for 4.5 s, so it is not detected again as the mimic
            // walks through it.
            _doorCooldowns[_activeDoor.GetInstanceID()] = Time.time + 4.5f;
            _isFakeGrabbing = false;
            _activeDoor = null;
            RestoreStateFromOpenDoor(reroute: false);
            return;
        }

        // Each attempt has 1.25 s. After that the door is skipped for 8 s and the mimic reroutes.
        if (_stateTimer >= 1.25f)
        {
            // Gave up on this particular door for a while (locked from that side, still closed, etc.)
            _doorCooldowns[_activeDoor.GetInstanceID()] = Time.time + 8f;
            _isFakeGrabbing = false;
            _activeDoor = null;
            RestoreStateFromOpenDoor(reroute: true);
        }
    }

    /// <summary>
    /// Mimics a player opening a closed hinge: after a brief unlatch delay it mirrors the
    /// PhysGrabHinge.OpenImpulse transition (re-enabling the rigidbody) and pushes the leaf
    /// along its swing tangent. Returns the current hinge angle.
    /// </summary>
    private float ApplyHingeOpenStep(
        PhysGrabHinge hinge,
        float elapsed,
        float forceMagnitude,
        bool applyForce,
        ref bool unlatched,
        ref bool flippedDir,
        ref Vector3 pushDir,
        float initialAngle,
        out Vector3 handlePoint)
    {
        HingeJoint joint = RepoReflection.Get<HingeJoint>(RepoReflection.PhysGrabHingeJoint, hinge);
        PhysGrabObject pgo = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabHingePhysGrabObject, hinge);
        Rigidbody body = pgo != null ? pgo.rb : hinge.GetComponent<Rigidbody>();
        Vector3 anchor = body != null ? body.worldCenterOfMass : hinge.transform.position;
        // The handle point sits on the line from the hinge pin through the leaf's centre of mass,
        // extended by 25% and at least 0.35 m from the pin. Example: a centre 0.4 m out gives 0.5
        // m, and 0.2 m out gives 0.35 m. Without a hingePoint the centre of mass is used as is.
        handlePoint = anchor;
        if (hinge.hingePoint != null)
        {
            Vector3 r = anchor - hinge.hingePoint.position;
            if (r.sqrMagnitude > 0.005f)
            {
                handlePoint = hinge.hingePoint.position + r.normalized * Mathf.Max(0.35f, r.magnitude * 1.25f);
            }
        }

        float angle = joint != null ? joint.angle : 0f;
        // Before 0.16 s only the handle point and angle are produced; unlatching and force wait
        // until then.
        if (elapsed < 0.16f)
        {
            return angle;
        }

        bool closed = RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, hinge, false);
        // Unlatching runs once per attempt, because the flag is passed by ref and kept by the
        // caller.
        if (!unlatched)
        {
            unlatched = true;
            // Mirror PhysGrabHinge.OpenImpulse: re-open a fresh close cooldown and kick the leaf outward.
            if (closed)
            {
                // Only a hinge flagged closed is forced open. The closed flag is cleared, a 1.8 s
                // close-disable timer is set, the body is made non-kinematic so forces can act,
                // and OpenImpulse is invoked if RepoReflection resolved it.
                RepoReflection.Set(RepoReflection.PhysGrabHingeClosed, hinge, false);
                RepoReflection.Set(RepoReflection.PhysGrabHingeCloseDisableTimer, hinge, 1.8f);
                if (body != null)
                {
                    body.isKinematic = false;
                }

                RepoReflection.PhysGrabHingeOpenImpulse?.Invoke(hinge, null);
            }

            if (joint != null && body != null && hinge.hingePoint != null)
            {
                // The swing tangent is the cross product of the joint axis in world space and the
                // pin-to-handle vector: the way the handle moves as the leaf turns. Its sign
                // follows the current push direction when the two clearly line up (|dot| > 0.15).
                // When they are nearly perpendicular, it follows a bias of up plus a little toward
                // the mimic.
                Vector3 axisWorld = body.transform.TransformDirection(joint.axis).normalized;
                Vector3 tangential = handlePoint - hinge.hingePoint.position;
                Vector3 tangent = Vector3.Cross(axisWorld, tangential);
                if (tangent.sqrMagnitude > 0.0001f)
                {
                    tangent.Normalize();
                    float dot = Vector3.Dot(tangent, pushDir);
                    if (Mathf.Abs(dot) > 0.15f)
                    {
                        pushDir = dot >= 0f ? tangent : -tangent;
                    }
                    else
                    {
                        Vector3 bias = Vector3.up + (transform.position - anchor).normalized * 0.25f;
                        pushDir = Vector3.Dot(tangent, bias) >= 0f ? tangent : -tangent;
                    }
                }
            }
        }

        // If after 0.36 s the leaf has moved less than 7° from its start angle, the push is
        // reversed, once per attempt.
        if (elapsed >= 0.36f && !flippedDir && Mathf.Abs(angle - initialAngle) < 7f)
        {
            flippedDir = true;
            pushDir = -pushDir;
        }

        // Force is applied at the handle point, so it also turns the leaf about the pin. It only
        // acts on a non-kinematic body and only inside the caller's force window.
        if (applyForce && body != null && !body.isKinematic)
        {
            body.AddForceAtPosition(pushDir * forceMagnitude, handlePoint, ForceMode.Force);
        }

        return angle;
    }

    /// <summary>
    /// With reroute, it picks a new anchor and activity and re-enters BlendWithPlayers through
    /// TransitionTo; this works because _state is still OpenDoor. Without reroute, it writes the
    /// saved state back directly, bypassing TransitionTo, so _hasDestination and the activity
    /// fields survive.
    /// </summary>
    private void RestoreStateFromOpenDoor(bool reroute)
    {
        if (reroute)
        {
            // The door stayed shut (locked/fixed from the other side) - pick a different anchor so
            // we do not immediately try to leave and instead mix back into another room.
            _hasDestination = false;
            _anchorPlayer = PickAnchorPlayer();
            ChooseNextBlendActivity(false);
            TransitionTo(MimicAiState.BlendWithPlayers);
            return;
        }

        // Resetting the state timer restarts the restored state's timeouts. For example,
        // Investigate gets a fresh 8 s.
        _state = _doorStateBefore;
        _stateTimer = 0f;
        // The EnemyState mapping repeats the one in TransitionTo for Investigate, Retreat, Despawn,
        // SabotageValuable and HazardPush.
        _enemy.CurrentState = _state == MimicAiState.Investigate
            ? EnemyState.Investigate
            : (_state == MimicAiState.Retreat || _state == MimicAiState.Despawn
                ? EnemyState.Despawn
                : (_state == MimicAiState.SabotageValuable || _state == MimicAiState.HazardPush
                    ? EnemyState.Sleeping
                    : EnemyState.Roaming));
        BroadcastNetworkState();
    }

    /// <summary>
    /// Hazard pushes are checked before sabotage, so the push wins when both are ready. Each scan's
    /// timestamp is advanced before scanning, so failed scans retry every 0.35 or 0.55 s rather
    /// than every frame. Returns true when it changed state, and the caller then stops its own
    /// tick.
    /// </summary>
    private bool TryEvaluateOpportunisticActions()
    {
        if (MimicConfig.EnableHazardPush.Value
            && _hazardPushCooldownTimer <= 0f
            && Time.time >= _nextHazardScanTime)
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

        if (MimicConfig.EnableValuableSabotage.Value
            && _sabotageCooldownTimer <= 0f
            && Time.time >= _nextSabotageScanTime)
        {
            _nextSabotageScanTime = Time.time + 0.55f;
            if (TryFindSabotageValuable(out ValuableObject target))
            {
                _sabotageTarget = target;
                _sabotageWindupTimer = 0f;
                _sabotageExecuted = false;
                TransitionTo(MimicAiState.SabotageValuable);
                return true;
            }
        }

        return false;
    }

    private bool TryFindSabotageValuable(out ValuableObject bestValuable)
    {
        bestValuable = null;
        // No valuable is considered while the mimic itself can be seen.
        if (IsObservedByAnyLivingPlayer(transform.position))
        {
            return false;
        }

        // Candidates come from the ValuableDirector list when it exists, otherwise from a scene
        // search.
        IList<ValuableObject> valuables = ValuableDirector.instance != null
            && ValuableDirector.instance.valuableList != null
            ? ValuableDirector.instance.valuableList
            : FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        if (valuables == null || valuables.Count == 0)
        {
            return false;
        }

        float range = MimicConfig.ValuableSearchRadius.Value;
        float rangeSq = range * range;
        float bestScore = float.MinValue;
        foreach (ValuableObject valuable in valuables)
        {
            if (valuable == null || !valuable.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (RepoReflection.GetValuableDollarValue(valuable) <= 0.5f)
            {
                continue; // skip worthless items
            }

            if (RepoReflection.IsValuableCommittedToExtraction(valuable))
            {
                continue; // SAFETY: never sabotage something a player already committed to bringing out
            }

            PhysGrabObject pgo = RepoReflection.GetValuablePhysGrabObject(valuable);
            if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0)
            {
                continue;
            }

            Vector3 pos = valuable.transform.position;
            float distSq = (pos - transform.position).sqrMagnitude;
            if (distSq > rangeSq)
            {
                continue;
            }

            if (IsObservedByAnyLivingPlayer(pos))
            {
                continue; // core rule: never sabotage if any player can literally see it
            }

            // The valuable must also be reachable by the nav wrapper within 2.2 m.
            if (_navWrapper != null && !_navWrapper.CanReach(pos, 2.2f))
            {
                continue;
            }

            float value = RepoReflection.GetValuableDollarValue(valuable);
            // Score is value × 0.002 (capped at 10) plus 6 − 0.35 × distance. Example: a
            // 2000-value item 10 m away scores 4 + 2.5 = 6.5 and beats a 500-value item 2 m away
            // at 1 + 5.3 = 6.3. Above 5000, value adds nothing more.
            float safetyBonus = Mathf.Min(10f, value * 0.002f);
            float score = safetyBonus + (6f - Mathf.Sqrt(distSq) * 0.35f);
            if (score > bestScore)
            {
                bestScore = score;
                bestValuable = valuable;
            }
        }

        return bestValuable != null;
    }

    private void ExecuteValuableSabotage(ValuableObject valuable)
    {
        if (valuable == null)
        {
            return;
        }

        PhysGrabObjectImpactDetector detector = RepoReflection.GetValuableImpactDetector(valuable);
        Vector3 hitPoint = valuable.transform.position;
        if (detector != null)
        {
            // The break happens at the valuable's own position. Strength 1 is a light break, 3
            // heavy, and any other value medium.
            switch (MimicConfig.ValuableSabotageStrength.Value)
            {
                case 1:
                    detector.BreakLight(hitPoint, true);
                    break;
                case 3:
                    detector.BreakHeavy(hitPoint, true, 0f);
                    break;
                default:
                    detector.BreakMedium(hitPoint, true);
                    break;
            }
        }

        Rigidbody rb = RepoReflection.GetValuableRigidbody(valuable);
        // A non-kinematic body is then kicked away from the mimic: 4.5 horizontally plus 2.2 up.
        // If the mimic stands on top of the item, the kick goes along the mimic's forward.
        if (rb != null && !rb.isKinematic)
        {
            Vector3 impulse = hitPoint - transform.position;
            impulse.y = 0f;
            if (impulse.sqrMagnitude < 0.01f)
            {
                impulse = transform.forward;
            }

            impulse = impulse.normalized * 4.5f + Vector3.up * 2.2f;
            rb.AddForce(impulse, ForceMode.Impulse);
        }
    }

    /// <summary>
    /// Picks the closest living player within 11 m who has a hazard nearby and no other player
    /// watching the mimic.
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

        // The limit starts at 121 (11 m squared) and shrinks with each accepted player, so later
        // candidates must be at least as close.
        float bestDistSq = 11f * 11f;
        foreach (PlayerAvatar player in players)
        {
            if (!IsPlayerValidTarget(player))
            {
                continue;
            }

            float distSq = (player.transform.position - transform.position).sqrMagnitude;
            if (distSq > bestDistSq)
            {
                continue;
            }

            // With the config on, a player whose facing dot toward the mimic is above 0.35 (within
            // about 69°) is skipped.
            if (MimicConfig.RequireBackTurnedForPush.Value)
            {
                Vector3 myDirToVictim = (transform.position - player.transform.position);
                myDirToVictim.y = 0f;
                if (myDirToVictim.sqrMagnitude > 0.01f)
                {
                    float victimFaceDot = Vector3.Dot(player.transform.forward, myDirToVictim.normalized);
                    if (victimFaceDot > 0.35f)
                    {
                        continue;
                    }
                }
            }

            if (!HasThirdPartyWitnessWatching(player)
                && TryGetNearestHazardDirection(player.transform.position, out Vector3 hazardDir))
            {
                bestDistSq = distSq;
                bestVictim = player;
                pushDirection = hazardDir;
            }
        }

        return bestVictim != null;
    }

    /// <summary>
    /// Returns the horizontal unit direction to the nearest active death pit force, death-pit hurt
    /// collider or trap within 4.4 m. All three kinds share one best distance, so the nearest of
    /// any kind wins.
    /// </summary>
    private bool TryGetNearestHazardDirection(Vector3 playerPos, out Vector3 hazardDir)
    {
        hazardDir = Vector3.zero;
        float bestDistSq = 4.4f * 4.4f;
        bool found = false;
        int layerMask;

        if (_deathPits != null)
        {
            foreach (DeathPitForce pit in _deathPits)
            {
                if (pit == null || !pit.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 delta = pit.transform.position - playerPos;
                delta.y = 0f;
                float dSq = delta.sqrMagnitude;
                // Objects closer than about 0.22 m (squared distance 0.05) are skipped; no usable
                // direction can be taken from them.
                if (dSq > 0.05f && dSq < bestDistSq)
                {
                    bestDistSq = dSq;
                    hazardDir = delta.normalized;
                    found = true;
                }
            }
        }

        if (_pitHurtColliders != null)
        {
            foreach (HurtCollider hc in _pitHurtColliders)
            {
                if (hc == null || !hc.gameObject.activeInHierarchy || !hc.deathPit)
                {
                    continue;
                }

                Vector3 delta = hc.transform.position - playerPos;
                delta.y = 0f;
                float dSq = delta.sqrMagnitude;
                if (dSq > 0.05f && dSq < bestDistSq)
                {
                    bestDistSq = dSq;
                    hazardDir = delta.normalized;
                    found = true;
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

                Vector3 delta = trap.transform.position - playerPos;
                delta.y = 0f;
                float dSq = delta.sqrMagnitude;
                if (dSq > 0.05f && dSq < bestDistSq)
                {
                    bestDistSq = dSq;
                    hazardDir = delta.normalized;
                    found = true;
                }
            }
        }

        if (found)
        {
            return true;
        }

        // Ledge / unsupported edge heuristic: an adjacent direction with no ground below.
        layerMask = SemiFunc.LayerMaskGetVisionObstruct();
        for (int i = 0; i < 8; i++)
        {
            float angle = i * 45f * Mathf.Deg2Rad;
            var beyondEdge = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var rayOrigin = playerPos + beyondEdge * 2.6f + Vector3.up * 0.8f;
            if (!Physics.Raycast(rayOrigin, Vector3.down, 4.5f, layerMask, QueryTriggerInteraction.Ignore))
            {
                hazardDir = beyondEdge;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hazard shove: a mostly horizontal push toward the hazard with a small upward component,
    /// applied through a tumble and a direct impulse.
    /// </summary>
    private void ExecuteHazardShove(PlayerAvatar victim, Vector3 pushDir)
    {
        if (victim == null)
        {
            return;
        }

        // Mostly horizontal push toward the hazard
        Vector3 horizontalDir = new Vector3(pushDir.x, 0f, pushDir.z);
        if (horizontalDir.sqrMagnitude < 0.001f)
        {
            horizontalDir = transform.forward;
        }

        horizontalDir.Normalize();

        float shoveForce = MimicConfig.HazardPushForce.Value;
        // Example with HazardPushForce 10: the tumble gets force 10 along the push plus 2.4 up,
        // and 6.5 torque about the horizontal axis across the push. The direct impulse adds 4.5
        // along the push plus 1.4 up.
        Vector3 shovePower = horizontalDir * shoveForce + Vector3.up * 2.4f;

        PlayerTumble tumble = RepoReflection.GetPlayerTumble(victim);
        if (tumble != null)
        {
            tumble.TumbleRequest(true, false);
            tumble.TumbleOverrideTime(1.35f);
            tumble.TumbleForce(shovePower);
            tumble.TumbleTorque(Vector3.Cross(Vector3.up, horizontalDir) * 6.5f);
        }

        // Second push via ForceImpulse toward the hazard
        victim.ForceImpulse(horizontalDir * (shoveForce * 0.45f) + Vector3.up * 1.4f);

        // A voice line plays after the shove when voice capture is enabled.
        if (MimicConfig.EnableVoiceCapture.Value)
        {
            ForcePlayVoiceSnippet(false);
        }
    }

    /// <summary>
    /// A point counts as observed when any living player meets one of three tests. The tests are
    /// checked in order, and the first match returns true.
    /// </summary>
    private bool IsObservedByAnyLivingPlayer(Vector3 worldPoint)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        if (players == null)
        {
            return false;
        }

        float minPlayerDist = MimicConfig.UnobservedMinPlayerDistance.Value;
        float minPlayerDistSq = minPlayerDist * minPlayerDist;
        int obstructionMask = SemiFunc.LayerMaskGetVisionObstruct();
        Vector3 targetAimPoint = worldPoint + Vector3.up * 0.85f;

        foreach (PlayerAvatar player in players)
        {
            if (!IsPlayerValidTarget(player))
            {
                continue;
            }

            // First test: the player has the mimic on screen (per EnemyOnScreen) while within 22 m
            // of the point. It is about the mimic, not the point, so a visible mimic also marks
            // nearby points as seen.
            if (_onScreen != null && _onScreen.GetOnScreen(player))
            {
                if ((player.transform.position - worldPoint).sqrMagnitude < (22f * 22f))
                {
                    return true;
                }
            }

            Vector3 eye = player.transform.position + Vector3.up * 1.35f;
            Vector3 toTarget = targetAimPoint - eye;
            float distSq = toTarget.sqrMagnitude;
            // Second test: the player's eyes (1.35 m up) are within the configured minimum
            // distance of the aim spot 0.85 m above the point. This counts whatever the player's
            // facing.
            if (distSq <= minPlayerDistSq)
            {
                return true;
            }

            if (distSq > (22f * 22f))
            {
                continue;
            }

            float dist = Mathf.Sqrt(distSq);
            Vector3 dir = toTarget / dist;
            float facingDot = Vector3.Dot(player.transform.forward, dir);
            // Third test, within 22 m: the player faces the aim spot with a dot above 0.18 (within
            // about 80°) and has a clear line of sight.
            if (facingDot <= 0.18f)
            {
                continue;
            }

            // The ray stops 0.35 m short of the aim spot, so colliders right at the target do not
            // count as blockers.
            if (!Physics.Raycast(eye, dir, dist - 0.35f, obstructionMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works like IsObservedByAnyLivingPlayer, but aims at the mimic's chest (1 m up) and skips the
    /// victim.
    /// </summary>
    private bool HasThirdPartyWitnessWatching(PlayerAvatar excludedVictim)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        if (players == null)
        {
            return false;
        }

        int obstructionMask = SemiFunc.LayerMaskGetVisionObstruct();
        Vector3 mimicPos = transform.position + Vector3.up * 1.0f;

        foreach (PlayerAvatar player in players)
        {
            if (!IsPlayerValidTarget(player) || player == excludedVictim)
            {
                continue;
            }

            Vector3 eye = player.transform.position + Vector3.up * 1.35f;
            Vector3 toMimic = mimicPos - eye;
            float distSq = toMimic.sqrMagnitude;
            // Any other living player within 5 m counts as a witness whatever their facing. Beyond
            // 18 m, none do.
            if (distSq <= (5f * 5f))
            {
                return true;
            }

            if (distSq > (18f * 18f))
            {
                continue;
            }

            float dist = Mathf.Sqrt(distSq);
            Vector3 dir = toMimic / dist;
            float facingDot = Vector3.Dot(player.transform.forward, dir);
            // In between, a witness must face the mimic within about 75° (dot > 0.25) with a clear
            // ray that stops 0.35 m short.
            if (facingDot <= 0.25f)
            {
                continue;
            }

            if (!Physics.Raycast(eye, dir, dist - 0.35f, obstructionMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hazards are searched for once and then reused until OnEnemySpawn clears the flag. Objects
    /// created later are not seen; destroyed ones are skipped by the null checks.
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
    /// The normal route for state changes. A call with the current state does nothing. Otherwise
    /// the timer and destination flag are reset, the game's EnemyState is set to match, and the
    /// change is broadcast at once.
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
                _enemy.CurrentState = EnemyState.Sleeping;
                break;
            case MimicAiState.HazardPush:
                _enemy.CurrentState = EnemyState.Sleeping;
                break;
            case MimicAiState.Evade:
                _enemy.CurrentState = EnemyState.Roaming;
                break;
            case MimicAiState.Stunned:
                _enemy.CurrentState = EnemyState.Stunned;
                break;
            case MimicAiState.Retreat:
                _enemy.CurrentState = EnemyState.Despawn;
                // Entering Retreat also starts the game's enemy leave sequence.
                SemiFunc.EnemyLeaveStart(_enemy);
                break;
            case MimicAiState.Despawn:
                _enemy.CurrentState = EnemyState.Despawn;
                break;
            case MimicAiState.OpenDoor:
                _enemy.CurrentState = EnemyState.Roaming;
                break;
        }

        BroadcastNetworkState();
    }

    /// <summary>
    /// Runs on every client. Velocity is zero when the nav agent is missing, disabled or off the
    /// navmesh.
    /// </summary>
    private void UpdateVisualPresentation()
    {
        if (_visuals == null)
        {
            return;
        }

        float loudness = _voiceEmitter != null ? _voiceEmitter.CurrentLoudness : 0f;
        Vector3 navVelocity = _unityNavAgent != null && _unityNavAgent.enabled && _unityNavAgent.isOnNavMesh
            ? _unityNavAgent.velocity
            : Vector3.zero;
        // While fake grabbing, a non-zero grab target replaces the look target for display.
        // Vector3.zero stands for 'no grab target'.
        Vector3 displayLookTarget = _isFakeGrabbing && _grabTarget != Vector3.zero ? _grabTarget : _lookTarget;

        _visuals.UpdateVisuals(
            _isSprinting,
            _isCrouching,
            _isFakeGrabbing,
            _state == MimicAiState.Stunned,
            _lookTarget,
            displayLookTarget,
            loudness,
            GetPlayerWalkSpeed(),
            GetPlayerSprintSpeed(),
            GetPlayerCrouchSpeed(),
            navVelocity);
    }

    /// <summary>
    /// Speed follows posture: crouching beats sprinting, and sprinting beats walking.
    /// </summary>
    private void MoveAtPlayerPace(Vector3 target)
    {
        float speed = _isCrouching
            ? GetPlayerCrouchSpeed()
            : (_isSprinting ? GetPlayerSprintSpeed() : GetPlayerWalkSpeed());
        MoveAgentWithSpeed(target, speed);
    }

    /// <summary>
    /// Outside OpenDoor, Stunned and Despawn, every move order first probes for a closed door
    /// ahead. If one is found, the state has just switched to OpenDoor and no move is issued this
    /// frame.
    /// </summary>
    private void MoveAgentWithSpeed(Vector3 target, float speed)
    {
        if (_navWrapper == null)
        {
            return;
        }

        if (_state != MimicAiState.OpenDoor && _state != MimicAiState.Stunned
            && _state != MimicAiState.Despawn && TryDetectBlockingDoorAhead(target))
        {
            return;
        }

        // Renews the wrapper's override with the given speed (the other two arguments are fixed at
        // 32 and 0.25), then sets the destination.
        _navWrapper.OverrideAgent(speed, 32f, 0.25f);
        _navWrapper.SetDestination(target);
    }

    /// <summary>
    /// Casts a 0.28 m sphere 1.65 m ahead at 0.85 m height on the hinge layer. It points toward the
    /// agent's next path corner when there is a path, else straight at the destination. Nothing is
    /// reported when there is almost no travel distance, and a zero mask disables the check.
    /// </summary>
    private bool TryDetectBlockingDoorAhead(Vector3 destination)
    {
        if (_doorLayerMask == 0)
        {
            return false;
        }

        Vector3 travel;
        if (_unityNavAgent != null && _unityNavAgent.enabled && _unityNavAgent.isOnNavMesh && _unityNavAgent.hasPath)
        {
            travel = _unityNavAgent.steeringTarget - transform.position;
        }
        else
        {
            travel = destination - transform.position;
        }

        travel.y = 0f;
        if (travel.sqrMagnitude < 0.04f)
        {
            return false;
        }

        travel.Normalize();
        Vector3 origin = transform.position + Vector3.up * 0.85f;
        if (!Physics.SphereCast(origin, 0.28f, travel, out RaycastHit hit, 1.65f, _doorLayerMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // The hit collider or one of its parents must carry a PhysGrabHinge.
        PhysGrabHinge hinge = hit.collider != null
            ? hit.collider.GetComponent<PhysGrabHinge>() ?? hit.collider.GetComponentInParent<PhysGrabHinge>()
            : null;
        if (hinge == null)
        {
            return false;
        }

        int id = hinge.GetInstanceID();
        // Hinges on cooldown, broken or dead are passed over.
        if (_doorCooldowns.TryGetValue(id, out float cooldownUntil) && Time.time < cooldownUntil)
        {
            return false;
        }

        if (RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, hinge, false)
            || RepoReflection.Get(RepoReflection.PhysGrabHingeDead, hinge, false))
        {
            return false;
        }

        bool closed = RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, hinge, false);
        HingeJoint joint = RepoReflection.Get<HingeJoint>(RepoReflection.PhysGrabHingeJoint, hinge);
        float angle = joint != null ? joint.angle : 0f;
        // A hinge blocks if it is flagged closed, or if it has a joint swung less than 35°.
        if (!closed && !(joint != null && Mathf.Abs(angle) < 35f))
        {
            return false; // already open (or not a swinging door we can meaningfully shove)
        }

        // The state is switched directly instead of through TransitionTo, so the current
        // destination and activity stay for RestoreStateFromOpenDoor. The travel direction seeds
        // the push, and the start angle feeds the 7° check in ApplyHingeOpenStep.
        StopAgent();
        _activeDoor = hinge;
        _doorStateBefore = _state;
        _doorInitialAngle = angle;
        _doorPushDir = travel;
        _doorUnlatched = false;
        _doorFlippedDir = false;
        _state = MimicAiState.OpenDoor;
        _stateTimer = 0f;
        _enemy.CurrentState = EnemyState.Roaming;
        BroadcastNetworkState();
        return true;
    }

    private void UpdateClearanceCrouch(float dt)
    {
        // Very short hold so the mimic goes back up quickly once clear of the obstruction.
        if (_clearanceCrouchHoldTimer > 0f)
        {
            _clearanceCrouchHoldTimer -= dt;
        }

        // Checks for low clearance at the mimic's spot, then 0.65 m ahead along its horizontal
        // velocity when moving faster than about 0.35 m/s. Each hit restarts the 0.4 s hold, so
        // crouching lasts 0.4 s past the last hit and cancels sprinting.
        if (HasLowOverheadAt(transform.position))
        {
            _clearanceCrouchHoldTimer = 0.4f;
        }
        else if (_unityNavAgent != null && _unityNavAgent.enabled)
        {
            Vector3 velocity = _unityNavAgent.velocity;
            if (velocity.sqrMagnitude > 0.12f)
            {
                velocity = new Vector3(_unityNavAgent.velocity.x, 0f, _unityNavAgent.velocity.z);
                Vector3 aheadDir = velocity.normalized;
                if (HasLowOverheadAt(transform.position + aheadDir * 0.65f))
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
    /// Sweeps a 0.22 m sphere 0.78 m upward, starting 0.45 m above the base. A hit counts only at
    /// 0.55 m above the base or higher, so an underside at 1.1 m counts.
    /// </summary>
    private bool HasLowOverheadAt(Vector3 basePos)
    {
        if (_overheadMask == 0)
        {
            return false;
        }

        int hits = Physics.SphereCastNonAlloc(
            basePos + Vector3.up * 0.45f,
            0.22f,
            Vector3.up,
            _overheadHits,
            0.78f,
            _overheadMask,
            QueryTriggerInteraction.Ignore);
        float roofY = basePos.y + 0.55f;
        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = _overheadHits[i];
            if (hit.collider == null)
            {
                continue;
            }

            // The mimic's own colliders and any valuable are ignored as ceilings.
            if (_selfRoot != null && hit.collider.transform.IsChildOf(_selfRoot))
            {
                continue;
            }

            if (hit.collider.GetComponentInParent<ValuableObject>() != null)
            {
                continue;
            }

            if (hit.point.y >= roofY)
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
    /// Each speed getter uses the local PlayerController's value when the controller exists and the
    /// value is above a floor (0.5 walk, 1 sprint, 0.3 crouch), otherwise the config value. Being
    /// static, they read the local controller on every client.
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
    /// Makes up to five tries at a random point on a ring around the anchor, each snapped to the
    /// navmesh within 2.5 m. If all fail, the anchor position itself is returned.
    /// </summary>
    private Vector3 PickCasualBlendPointNear(Vector3 anchorPos, float minDist, float maxDist)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            // The outer radius is 75% of maxDist, but at least minDist + 0.5. Example: min 3.5 and
            // max 11 draw 3.5–8.25 m.
            float dist = Random.Range(minDist, Mathf.Max(minDist + 0.5f, maxDist * 0.75f));
            Vector3 candidate = anchorPos + new Vector3(
                Mathf.Cos(angle) * dist,
                0f,
                Mathf.Sin(angle) * dist);
            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
            {
                return hit.position;
            }
        }

        return anchorPos;
    }

    /// <summary>
    /// A talking player takes priority. Otherwise the gaze is re-rolled every 1.4–3.2 s and kept
    /// between rolls.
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
            // 55% of rolls look at the anchor's head height. The rest pick a random spot 5 m
            // around the mimic at 0.55–1.55 m height.
            if (Random.value < 0.55f)
            {
                _desiredLookTarget = anchorPos + Vector3.up * 1.35f;
            }
            else
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                float lookHeight = Random.Range(0.55f, 1.55f);
                _desiredLookTarget = transform.position + new Vector3(
                    Mathf.Cos(angle),
                    0f,
                    Mathf.Sin(angle)) * 5f + Vector3.up * lookHeight;
            }
        }
    }

    /// <summary>
    /// Works out a horizontal forward: agent velocity above 0.3 m/s, else toward the path's next
    /// corner, else toward the target, else the mimic's own facing.
    /// </summary>
    private void SetTravelGaze(Vector3 travelTarget, bool scanning)
    {
        Vector3 forward = Vector3.zero;
        if (_unityNavAgent != null && _unityNavAgent.enabled && _unityNavAgent.isOnNavMesh)
        {
            Vector3 velocity = _unityNavAgent.velocity;
            velocity.y = 0f;
            if (velocity.sqrMagnitude > 0.09f)
            {
                forward = velocity.normalized;
            }
            else if (_unityNavAgent.hasPath)
            {
                Vector3 towardCorner = _unityNavAgent.steeringTarget - transform.position;
                towardCorner.y = 0f;
                if (towardCorner.sqrMagnitude > 0.04f)
                {
                    forward = towardCorner.normalized;
                }
            }
        }

        if (forward.sqrMagnitude < 0.01f)
        {
            forward = travelTarget - transform.position;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.04f)
            {
                forward = transform.forward;
            }

            forward.Normalize();
        }

        // A talking player within 60° of that forward takes the gaze. Without scanning, the gaze
        // goes to the target itself.
        if (TryLookAtTalkingPlayer(requireInFront: true, moveForward: forward))
        {
            return;
        }

        if (!scanning)
        {
            _desiredLookTarget = travelTarget;
            return;
        }

        if (Time.time >= _nextGazeSweepTime)
        {
            // Re-rolled every 0.95–1.85 s. 45% of the time it makes a wide glance of ±18° and
            // −0.25 to +0.20 m; otherwise it drifts ±6° at level height.
            _nextGazeSweepTime = Time.time + Random.Range(0.95f, 1.85f);
            float sweepChance = Random.value;
            if (sweepChance < 0.45f)
            {
                _gazeOffsetYaw = Random.Range(-18f, 18f);
                _gazeOffsetHeight = Random.Range(-0.25f, 0.20f);
            }
            else
            {
                _gazeOffsetYaw = Random.Range(-6f, 6f);
                _gazeOffsetHeight = 0f;
            }
        }

        Vector3 gazeForward = Quaternion.Euler(0f, _gazeOffsetYaw, 0f) * forward;
        // The gaze point is 6 m ahead along the offset forward, at 1.35 m plus the height offset.
        _desiredLookTarget = transform.position + gazeForward * 6f + Vector3.up * (1.35f + _gazeOffsetHeight);
    }

    /// <summary>
    /// Finds the nearest living player within 18 m whose voice chat reports talking; both the chat
    /// and its talking flag are read through RepoReflection. The gaze goes 1.40 m above that
    /// player's feet.
    /// </summary>
    private bool TryLookAtTalkingPlayer(bool requireInFront = false, Vector3 moveForward = default)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        if (players == null)
        {
            return false;
        }

        float bestDistSq = 18f * 18f;
        PlayerAvatar talking = null;
        foreach (PlayerAvatar player in players)
        {
            if (!IsPlayerValidTarget(player))
            {
                continue;
            }

            PlayerVoiceChat voiceChat = RepoReflection.Get<PlayerVoiceChat>(RepoReflection.PlayerAvatarVoiceChat, player);
            if (voiceChat == null || !RepoReflection.Get(RepoReflection.PlayerVoiceChatIsTalking, voiceChat, false))
            {
                continue;
            }

            Vector3 toPlayer = player.transform.position - transform.position;
            float distSq = toPlayer.sqrMagnitude;
            if (distSq >= bestDistSq)
            {
                continue;
            }

            // With requireInFront and a usable forward, players more than 60° off it (dot < 0.5)
            // are skipped. A player almost exactly at the mimic's position passes.
            if (requireInFront && moveForward.sqrMagnitude > 0.01f)
            {
                var toPlayerFlat = new Vector3(toPlayer.x, 0f, toPlayer.z);
                if (toPlayerFlat.sqrMagnitude > 0.01f
                    && Vector3.Dot(moveForward, toPlayerFlat.normalized) < 0.5f)
                {
                    continue;
                }
            }

            bestDistSq = distSq;
            talking = player;
        }

        if (talking != null)
        {
            _desiredLookTarget = talking.transform.position + Vector3.up * 1.40f;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs every master frame before the state tick, using the sprint flag left from the previous
    /// frame.
    /// </summary>
    private void TickStaminaAndSprintBurst(float dt)
    {
        if (_sprintCooldownTimer > 0f)
        {
            _sprintCooldownTimer -= dt;
        }

        if (_isSprinting)
        {
            // Sprinting drains stamina at 0.28 per second, so full stamina lasts about 3.4 s. The
            // burst timer only counts down while sprinting, so an unused burst waits for the next
            // sprint.
            _stamina = Mathf.Max(0f, _stamina - dt * 0.28f);
            if (_sprintBurstTimer > 0f)
            {
                _sprintBurstTimer -= dt;
            }

            // Reaching 0.05 ends the burst and starts a 2.5–4.5 s cooldown.
            if (_stamina <= 0.05f)
            {
                _sprintBurstTimer = 0f;
                _sprintCooldownTimer = Random.Range(2.5f, 4.5f);
            }
        }
        else
        {
            // Stamina refills at 0.24 per second. Example: 0.05 back up to the 0.35 needed for a
            // burst takes 1.25 s.
            _stamina = Mathf.Min(1f, _stamina + dt * 0.24f);
        }
    }

    /// <summary>
    /// Starts a burst only when none is running, the cooldown is over and stamina is at least 0.35,
    /// and then only with the given probability.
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
        // The cooldown counts from now and includes the burst. A 2 s burst with a 5 s cooldown
        // leaves 3 s before the next one can start.
        _sprintCooldownTimer = _sprintBurstTimer + Random.Range(2f, 5f);
    }

    /// <summary>
    /// Considers active valuables worth more than 0.5, not held by a player, within the radius.
    /// Visibility and extraction are not checked here, unlike in sabotage.
    /// </summary>
    private ValuableObject FindNearbyValuable(float radius)
    {
        IList<ValuableObject> valuables = ValuableDirector.instance != null
            && ValuableDirector.instance.valuableList != null
            ? ValuableDirector.instance.valuableList
            : FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        if (valuables == null || valuables.Count == 0)
        {
            return null;
        }

        float radiusSq = radius * radius;
        ValuableObject best = null;
        float bestScore = float.MinValue;
        foreach (ValuableObject valuable in valuables)
        {
            if (valuable == null || !valuable.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (RepoReflection.GetValuableDollarValue(valuable) <= 0.5f)
            {
                continue;
            }

            PhysGrabObject pgo = RepoReflection.GetValuablePhysGrabObject(valuable);
            if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0)
            {
                continue;
            }

            Vector3 pos = valuable.transform.position;
            float distSq = (pos - transform.position).sqrMagnitude;
            if (distSq > radiusSq)
            {
                continue;
            }

            // Score is radius minus distance plus 0–4 random, so nearer items usually win, but one
            // up to 4 m farther can.
            float score = radius - Mathf.Sqrt(distSq) + Random.Range(0f, 4f);
            if (score > bestScore)
            {
                bestScore = score;
                best = valuable;
            }
        }

        return best;
    }

    private PhysGrabCart FindNearbyCart(float radius)
    {
        // The cart list is refreshed at most every 6 s. The nearest active cart strictly inside
        // the radius is returned.
        if (_levelCarts == null || Time.time >= _nextCartScanTime)
        {
            _nextCartScanTime = Time.time + 6f;
            _levelCarts = FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
        }

        if (_levelCarts == null || _levelCarts.Length == 0)
        {
            return null;
        }

        float radiusSq = radius * radius;
        PhysGrabCart best = null;
        float bestDistSq = radiusSq;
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

    private PhysGrabHinge FindNearbyClosedContainer(float radius)
    {
        // The hinge list is refreshed at most every 8 s. Only hinges that are active, off
        // cooldown, not broken or dead, flagged closed and within the radius are scored.
        if (_levelHinges == null || Time.time >= _nextHingeScanTime)
        {
            _nextHingeScanTime = Time.time + 8f;
            _levelHinges = FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None);
        }

        if (_levelHinges == null || _levelHinges.Length == 0)
        {
            return null;
        }

        float radiusSq = radius * radius;
        PhysGrabHinge best = null;
        float bestScore = float.MinValue;
        foreach (PhysGrabHinge hinge in _levelHinges)
        {
            if (hinge == null || !hinge.gameObject.activeInHierarchy)
            {
                continue;
            }

            int id = hinge.GetInstanceID();
            if (_doorCooldowns.TryGetValue(id, out float cooldownUntil) && Time.time < cooldownUntil)
            {
                continue; // just closed/opened recently; give it a while before becoming interested again
            }

            if (RepoReflection.Get(RepoReflection.PhysGrabHingeBroken, hinge, false)
                || RepoReflection.Get(RepoReflection.PhysGrabHingeDead, hinge, false))
            {
                continue;
            }

            if (!RepoReflection.Get(RepoReflection.PhysGrabHingeClosed, hinge, false))
            {
                continue; // already open, nothing to do
            }

            var toChest = hinge.transform.position - transform.position;
            float distSq = toChest.sqrMagnitude;
            if (distSq > radiusSq)
            {
                continue;
            }

            // Favor short containers such as crates and chests.
            Collider col = hinge.GetComponentInChildren<Collider>(true);
            float bonus = (col != null ? col.bounds.size.y : 1f) < 1.55f ? 8f : 0f;
            float score = bonus + (radius - Mathf.Sqrt(distSq)) + Random.Range(0f, 3f);
            if (score > bestScore)
            {
                bestScore = score;
                best = hinge;
            }
        }

        return best;
    }

    /// <summary>
    /// The countdown only runs while voice capture is enabled and no clip is playing.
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

        // When the countdown ends, the next interval is drawn from the config, at least 2 s long
        // and at least 1 s wide; config values 1 and 2 give 2–3 s. The interval restarts even when
        // nobody is in range and nothing plays.
        float minInterval = Mathf.Max(2f, MimicConfig.MinVoiceIntervalSeconds.Value);
        float maxInterval = Mathf.Max(minInterval + 1f, MimicConfig.MaxVoiceIntervalSeconds.Value);
        _voiceCooldownTimer = Random.Range(minInterval, maxInterval);

        PlayerAvatar nearby = FindNearestLivingPlayer(transform.position, maxPlayerRange);
        if (nearby == null)
        {
            return;
        }

        ForcePlayVoiceSnippet(false);
    }

    /// <summary>
    /// Returns a random living player, preferring anyone but the one being impersonated. If that
    /// player is the only one alive, they are used. Returns null when nobody is alive.
    /// </summary>
    private PlayerAvatar PickAnchorPlayer()
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        if (players == null || players.Count == 0)
        {
            return null;
        }

        var candidates = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in players)
        {
            if (IsPlayerValidTarget(player) && player != _disguisePlayer)
            {
                candidates.Add(player);
            }
        }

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
    /// Picks from living players, or from any non-null player if none are living.
    /// </summary>
    private void SelectAndApplyDisguise()
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
        if (players == null || players.Count == 0)
        {
            return;
        }

        var candidates = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in players)
        {
            if (IsPlayerValidTarget(player))
            {
                candidates.Add(player);
            }
        }

        if (candidates.Count == 0)
        {
            foreach (PlayerAvatar player in players)
            {
                if (player != null)
                {
                    candidates.Add(player);
                }
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        PlayerAvatar chosen = candidates[Random.Range(0, candidates.Count)];
        float bestScore = float.MinValue;
        foreach (PlayerAvatar player in candidates)
        {
            string steamId = RepoReflection.GetPlayerSteamId(player);
            bool hasVoice = VoiceSnippetManager.Instance.SelectBestSnippet(steamId, false) != null;
            float proximity = Vector3.Distance(transform.position, player.transform.position);
            // Score: +5 if a voice snippet exists for the player, plus 0.25 per metre of distance
            // capped at 15, plus 0–3 random. Farther players score higher. Example: a player 20 m
            // away with voice and one 40 m away without both get 10 plus the random part.
            float score = (hasVoice ? 5f : 0f) + Mathf.Min(15f, proximity * 0.25f) + Random.Range(0f, 3f);
            if (score > bestScore)
            {
                bestScore = score;
                chosen = player;
            }
        }

        ApplyDisguisePlayer(chosen);
    }

    /// <summary>
    /// Records who is worn and their IDs for syncing; the view ID is 0 for a player without a
    /// PhotonView. Without a visual controller nothing is recorded, so the synced steam ID stays
    /// empty.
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
    }

    /// <summary>
    /// Looks the player up by PhotonView ID first, then by steam ID through the game's lookup.
    /// Returns null if neither matches.
    /// </summary>
    private static PlayerAvatar FindPlayerForDisguise(string steamId, int viewId)
    {
        if (viewId > 0)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view != null)
            {
                PlayerAvatar byView = view.GetComponent<PlayerAvatar>();
                if (byView != null)
                {
                    return byView;
                }
            }
        }

        if (string.IsNullOrEmpty(steamId))
        {
            return null;
        }

        return SemiFunc.PlayerAvatarGetFromSteamID(steamId);
    }

    private void BroadcastNetworkState()
    {
        // Re-arms the 0.16 s periodic sync on every call, even when nothing is sent because there
        // is no positive view ID.
        _nextNetworkSyncTime = Time.time + 0.16f;

        int viewId = _photonView != null ? _photonView.ViewID : 0;
        if (viewId <= 0)
        {
            return;
        }

        byte flags = 0;
        if (_isCrouching)
        {
            flags |= 1;
        }

        if (_isSprinting)
        {
            flags |= 2;
        }

        if (_isFakeGrabbing)
        {
            flags |= 4;
        }

        // While fake grabbing, the grab target is sent in place of the look target, matching what
        // the local visuals show.
        Vector3 syncLook = _isFakeGrabbing && _grabTarget != Vector3.zero ? _grabTarget : _lookTarget;
        MimicNetworkSync.Instance.BroadcastState(
            viewId,
            (byte)_state,
            _disguiseSteamId,
            _disguisePlayerViewId,
            flags,
            syncLook);
    }

    /// <summary>
    /// Compares horizontal distance only; height differences are ignored.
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
    /// Random.Range with its bounds put in order.
    /// </summary>
    private static float RandomRange(float min, float max)
    {
        return Random.Range(Mathf.Min(min, max), Mathf.Max(min, max));
    }

    /// <summary>
    /// A valid target is any non-null player that RepoReflection does not report as dead or
    /// disabled.
    /// </summary>
    private static bool IsPlayerValidTarget(PlayerAvatar player)
    {
        return player != null && !RepoReflection.IsPlayerDeadOrDisabled(player);
    }

    /// <summary>
    /// Returns the nearest living player strictly within maxRange of origin, or null.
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
        foreach (PlayerAvatar player in players)
        {
            if (!IsPlayerValidTarget(player))
            {
                continue;
            }

            float distSq = (player.transform.position - origin).sqrMagnitude;
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                best = player;
            }
        }

        return best;
    }

    /// <summary>
    /// Clears per-life caches and timers: hazards, carts, hinges, door cooldowns, crouch hold,
    /// stamina and burst. Then picks a new disguise and anchor, rolls a starting activity and
    /// enters Spawn.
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
        SelectAndApplyDisguise();
        _anchorPlayer = PickAnchorPlayer();
        ChooseNextBlendActivity(true);
        TransitionTo(MimicAiState.Spawn);
    }

    /// <summary>
    /// Stops any playing voice and clears the stinger and near-music flags again.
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
    /// Master only. The seen player becomes the anchor if there is none. While wandering or
    /// investigating, the seen player always becomes the anchor and the mimic returns to blending.
    /// </summary>
    private void OnVisionTriggered()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        PlayerAvatar seenPlayer = RepoReflection.Get<PlayerAvatar>(
            RepoReflection.EnemyVisionTriggeredPlayer,
            _vision);
        if (!IsPlayerValidTarget(seenPlayer))
        {
            return;
        }

        if (_anchorPlayer == null)
        {
            _anchorPlayer = seenPlayer;
        }

        if (_state == MimicAiState.WanderNearby || _state == MimicAiState.Investigate)
        {
            _anchorPlayer = seenPlayer;
            TransitionTo(MimicAiState.BlendWithPlayers);
        }
    }

    /// <summary>
    /// Master only, and only from BlendWithPlayers or WanderNearby. It reads the investigate
    /// position through RepoReflection and walks there. Other states ignore the trigger.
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

        Vector3 investigatePoint = RepoReflection.Get<Vector3>(
            RepoReflection.EnemyInvestigateTriggeredPosition,
            _stateInvestigate);
        _destination = investigatePoint;
        _hasDestination = true;
        TransitionTo(MimicAiState.Investigate);
    }

    /// <summary>
    /// Being hurt sends the mimic into Evade unless it is already retreating or despawning.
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
    /// A grab through EnemyRigidbody.onGrabbed gets the same reaction, under the same conditions.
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
    /// Stops the voice and writes Despawn straight into _state, without TransitionTo, so no timer
    /// reset, EnemyState change or broadcast happens here. Because the timer keeps its old value,
    /// TickDespawn on the master can act on the next frame if more than 0.3 s had already passed.
    /// </summary>
    private void OnDeath()
    {
        _voiceEmitter?.StopVoice();
        if (_enemy != null)
        {
            _enemy.SightingStinger = false;
            _enemy.EnemyNearMusic = false;
        }

        _state = MimicAiState.Despawn;
    }
}
