// Stand-in for the game's enemy chassis: EnemyParent, Enemy, its parts and states, the enemy director and its setups.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public enum EnemyState { None, Spawn, Roaming, Investigate, Sneak, Stunned, Despawn }

/// <summary>The root of an enemy: spawns (activates) and despawns (deactivates) its Enemy object.</summary>
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName = "Enemy";
    public string enemyNameLocalized;
    public Difficulty difficulty = Difficulty.Difficulty1;
    public float SpawnedTimeMin = 60f;
    public float SpawnedTimeMax = 120f;
    public float DespawnedTimeMin = 30f;
    public float DespawnedTimeMax = 60f;

    /// <summary>Set by the game (or the host) when enemies must leave the level; SemiFunc.EnemyForceLeave reads it.</summary>
    public bool forceLeave;
    /// <summary>Seconds the enemy stays spawned before it is told to leave.</summary>
    public float SpawnedTimer;

    internal Enemy Enemy;
    internal bool SetupDone;
    internal bool Spawned;

    private void FindEnemy()
    {
        if (Enemy == null)
            Enemy = GetComponentInChildren<Enemy>(true);
        if (Enemy != null)
            Enemy.EnemyParent = this;
    }

    private void Awake()
    {
        FindEnemy();
        if (Enemy != null)
        {
            // An enemy starts despawned; Spawn brings it in. An Enemy on the root itself stays on.
            if (!Spawned && Enemy.gameObject != gameObject)
                Enemy.gameObject.SetActive(false);
        }
        SetupDone = true;
    }

    private void Update()
    {
        if (!Spawned || forceLeave)
            return;
        SpawnedTimer -= Time.deltaTime;
        if (SpawnedTimer <= 0f)
            forceLeave = true;
    }

    /// <summary>In a room the master spawns the enemy through its view, so every peer's copy spawns; otherwise it spawns here.</summary>
    public void Spawn()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (!SemiFunc.IsMultiplayer() || view == null) SpawnRPC();
        else if (PhotonNetwork.IsMasterClient && !Spawned) view.RPC(nameof(SpawnRPC), RpcTarget.AllBuffered);
    }

    /// <summary>Activates the enemy and starts its spawn state (OnSpawn fires on its next frame).</summary>
    [PunRPC]
    private void SpawnRPC()
    {
        FindEnemy();
        if (Spawned || Enemy == null)
            return;
        Spawned = true;
        forceLeave = false;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        Enemy.gameObject.SetActive(true);
        Enemy.CurrentState = EnemyState.Spawn;
        if (Enemy.StateSpawn != null)
            Enemy.StateSpawn.Begin();
    }

    /// <summary>In a room the master despawns the enemy through its view, on every peer; otherwise here.</summary>
    public void Despawn()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (!SemiFunc.IsMultiplayer() || view == null) DespawnRPC();
        else if (PhotonNetwork.IsMasterClient && Spawned) view.RPC(nameof(DespawnRPC), RpcTarget.AllBuffered);
    }

    /// <summary>Fires OnDespawn and deactivates the enemy. Does nothing when not spawned.</summary>
    [PunRPC]
    private void DespawnRPC()
    {
        FindEnemy();
        if (!Spawned || Enemy == null)
            return;
        Spawned = false;
        forceLeave = false;
        Enemy.CurrentState = EnemyState.Despawn;
        if (Enemy.StateDespawn != null)
            Enemy.StateDespawn.OnDespawn?.Invoke();
        if (Enemy.gameObject != gameObject)
            Enemy.gameObject.SetActive(false);
    }
}

/// <summary>The enemy itself: holds its parts and its current state.</summary>
public class Enemy : MonoBehaviour
{
    public EnemyType Type = EnemyType.Medium;
    public bool SightingStinger = true;
    public bool EnemyNearMusic = true;
    public EnemyState CurrentState = EnemyState.None;

    internal EnemyParent EnemyParent;
    internal PhotonView PhotonView;
    internal bool MasterClient;
    internal EnemyNavMeshAgent NavMeshAgent;
    internal EnemyVision Vision;
    internal EnemyRigidbody Rigidbody;
    internal EnemyHealth Health;
    internal EnemyOnScreen OnScreen;
    internal EnemyPlayerDistance PlayerDistance;
    internal EnemyPlayerRoom PlayerRoom;
    internal EnemyGrounded Grounded;
    internal EnemyJump Jump;
    internal EnemyStateSpawn StateSpawn;
    internal EnemyStateInvestigate StateInvestigate;
    internal EnemyStateStunned StateStunned;
    internal EnemyStateDespawn StateDespawn;
    internal PlayerAvatar TargetPlayerAvatar;

    private T Part<T>() where T : Component
    {
        T found = GetComponent<T>();
        return found != null ? found : GetComponentInChildren<T>(true);
    }

    private void Awake()
    {
        if (EnemyParent == null)
            EnemyParent = GetComponentInParent<EnemyParent>(true);
        PhotonView = GetComponent<PhotonView>() ?? GetComponentInParent<PhotonView>(true);
        MasterClient = SemiFunc.IsMasterClientOrSingleplayer();
        NavMeshAgent = Part<EnemyNavMeshAgent>();
        Vision = Part<EnemyVision>();
        Rigidbody = Part<EnemyRigidbody>();
        Health = Part<EnemyHealth>();
        OnScreen = Part<EnemyOnScreen>();
        PlayerDistance = Part<EnemyPlayerDistance>();
        PlayerRoom = Part<EnemyPlayerRoom>();
        Grounded = Part<EnemyGrounded>();
        Jump = Part<EnemyJump>();
        StateSpawn = Part<EnemyStateSpawn>();
        StateInvestigate = Part<EnemyStateInvestigate>();
        StateStunned = Part<EnemyStateStunned>();
        StateDespawn = Part<EnemyStateDespawn>();
    }

    private void Update()
    {
        MasterClient = SemiFunc.IsMasterClientOrSingleplayer();
    }

    public bool IsStunned() => StateStunned != null && StateStunned.stunTimer > 0f;
}

/// <summary>Wraps the Unity NavMeshAgent: timed speed overrides and timed stops.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public bool updateRotation = true;

    internal NavMeshAgent Agent;

    private float _defaultSpeed;
    private float _defaultAcceleration;
    private float _overrideTimer;
    private float _stopTimer;

    private void Awake()
    {
        Agent = GetComponent<NavMeshAgent>() ?? GetComponentInChildren<NavMeshAgent>(true);
        if (Agent != null)
        {
            _defaultSpeed = Agent.speed;
            _defaultAcceleration = Agent.acceleration;
        }
    }

    private void Update()
    {
        if (_stopTimer > 0f)
            _stopTimer -= Time.deltaTime;
        if (_overrideTimer > 0f)
        {
            _overrideTimer -= Time.deltaTime;
            if (_overrideTimer <= 0f && Agent != null)
            {
                Agent.speed = _defaultSpeed;
                Agent.acceleration = _defaultAcceleration;
            }
        }
    }

    private bool Usable => Agent != null && Agent.enabled && Agent.isOnNavMesh;

    /// <summary>Ignored while a Stop is in effect.</summary>
    public void SetDestination(Vector3 target)
    {
        if (_stopTimer > 0f || !Usable)
            return;
        Agent.SetDestination(target);
    }

    /// <summary>Uses this speed and acceleration for the given seconds, then the agent's own again.</summary>
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        if (Agent == null)
            return;
        Agent.speed = speed;
        Agent.acceleration = acceleration;
        _overrideTimer = time;
    }

    /// <summary>Drops the path and refuses new destinations for the given seconds.</summary>
    public void Stop(float time)
    {
        _stopTimer = Mathf.Max(_stopTimer, time);
        ResetPath();
    }

    public void ResetPath()
    {
        if (Usable)
            Agent.ResetPath();
    }

    /// <summary>Moves the agent (and its object) to the position at once.</summary>
    public void Warp(Vector3 position, bool resetPath = false)
    {
        if (Agent == null)
        {
            transform.position = position;
            return;
        }
        Agent.Warp(position);
        if (resetPath)
            ResetPath();
    }

    /// <summary>True when there is navigable floor within range of the target.</summary>
    public bool CanReach(Vector3 target, float range)
    {
        return NavMesh.SamplePosition(target, out NavMeshHit _, range, NavMesh.AllAreas);
    }
}

/// <summary>Counts sightings of players in range and line of sight, and triggers on enough of them.</summary>
public class EnemyVision : MonoBehaviour
{
    public UnityEvent onVisionTriggered = new UnityEvent();
    public float VisionDistance = 15f;
    public float VisionDistanceClose = 5f;
    public float VisionDistanceCloseCrouch = 3f;
    public int VisionsToTrigger = 4;
    public int VisionsToTriggerCrouch = 6;
    public int VisionsToTriggerCrawl = 8;

    internal PlayerAvatar onVisionTriggeredPlayer;
    internal float onVisionTriggeredDistance;
    internal bool onVisionTriggeredCulled;

    private const float CheckInterval = 0.2f;
    private const float ViewAngle = 60f;
    private Dictionary<int, int> _visions;
    private Enemy _enemy;
    private float _checkTimer;

    private void Awake()
    {
        _visions = new Dictionary<int, int>();
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>(true);
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        _checkTimer -= Time.deltaTime;
        if (_checkTimer > 0f)
            return;
        _checkTimer = CheckInterval;
        if (_enemy != null && _enemy.IsStunned())
            return;

        Vector3 eye = transform.position + Vector3.up * 1.2f;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            if (player == null || SemiFunc.PlayerIsDisabled(player))
                continue;
            Vector3 head = player.transform.position + Vector3.up * 1.4f;
            Vector3 toHead = head - eye;
            float distance = toHead.magnitude;
            bool crouching = player.isCrouching;
            float close = crouching ? VisionDistanceCloseCrouch : VisionDistanceClose;
            bool seen = distance <= close ||
                        (distance <= VisionDistance && Vector3.Angle(transform.forward, toHead) <= ViewAngle);
            if (seen && distance > 0.01f &&
                Physics.Raycast(eye, toHead / distance, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                seen = false;

            int id = player.GetInstanceID();
            _visions.TryGetValue(id, out int count);
            count = seen ? count + 1 : 0;
            if (count >= (crouching ? VisionsToTriggerCrouch : VisionsToTrigger))
            {
                count = 0;
                onVisionTriggeredPlayer = player;
                onVisionTriggeredDistance = distance;
                onVisionTriggeredCulled = false;
                onVisionTriggered?.Invoke();
            }
            _visions[id] = count;
        }
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();

    private bool _pending;

    /// <summary>Called by EnemyParent.Spawn; OnSpawn fires on the enemy's next frame, after its Start.</summary>
    internal void Begin() => _pending = true;

    private void Update()
    {
        if (!_pending)
            return;
        _pending = false;
        OnSpawn?.Invoke();
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new UnityEvent();

    internal Vector3 onInvestigateTriggeredPosition;

    /// <summary>A noise at this point: the enemy is told to investigate it.</summary>
    public void Set(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered?.Invoke();
    }
}

/// <summary>Stuns the enemy for a time, counted down each frame.</summary>
public class EnemyStateStunned : MonoBehaviour
{
    public UnityEvent onStunnedStart = new UnityEvent();
    public UnityEvent onStunnedEnd = new UnityEvent();

    internal float stunTimer;
    private Enemy _enemy;

    private void Awake()
    {
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>(true);
    }

    public void Set(float time)
    {
        if (time <= 0f)
            return;
        bool was = stunTimer > 0f;
        stunTimer = Mathf.Max(stunTimer, time);
        if (_enemy != null)
            _enemy.CurrentState = EnemyState.Stunned;
        if (!was)
            onStunnedStart?.Invoke();
    }

    private void Update()
    {
        if (stunTimer <= 0f)
            return;
        stunTimer -= Time.deltaTime;
        if (stunTimer > 0f)
            return;
        stunTimer = 0f;
        if (_enemy != null && _enemy.CurrentState == EnemyState.Stunned)
            _enemy.CurrentState = EnemyState.Roaming;
        onStunnedEnd?.Invoke();
    }
}

public class EnemyStateDespawn : MonoBehaviour
{
    /// <summary>Fired by EnemyParent.Despawn just before the enemy is deactivated.</summary>
    public UnityEvent OnDespawn = new UnityEvent();
}

/// <summary>Health of an enemy: hurt, heal and death, with events.</summary>
public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public bool impactHurt = true;
    public bool objectHurt = true;
    public bool objectHurtStun = true;
    public float objectHurtMultiplier = 1f;
    public bool spawnValuable = true;
    public int spawnValuableMax = 3;
    public float deathFreezeTime = 0.1f;
    public Transform meshParent;

    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeathStart = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    public UnityEvent onObjectHurt = new UnityEvent();

    internal int healthCurrent;
    internal bool dead;
    internal List<Renderer> renderers = new List<Renderer>();
    internal List<Material> sharedMaterials = new List<Material>();
    internal List<Material> instancedMaterials = new List<Material>();
    internal int materialHurtColor;
    internal int materialHurtAmount;
    internal Color hurtColor = new Color(1f, 0f, 0f, 1f);
    internal PhysGrabObject onObjectHurtPhysObject;

    private void Awake()
    {
        healthCurrent = health;
        // The hurt tint's shader properties, by name.
        materialHurtColor = Shader.PropertyToID("_ColorOverlay");
        materialHurtAmount = Shader.PropertyToID("_ColorOverlayAmount");
    }

    /// <summary>Back to full health and alive.</summary>
    public void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
    }

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0)
            return;
        healthCurrent -= _damage;
        onHurt?.Invoke();
        if (healthCurrent <= 0)
            Death(_hurtDirection);
    }

    public void Heal(int healAmount)
    {
        if (dead || healAmount <= 0)
            return;
        healthCurrent = Mathf.Min(health, healthCurrent + healAmount);
    }

    /// <summary>A hit by an object hurts the enemy: the hurt, then onObjectHurt with the object (when objectHurt is on).</summary>
    public void HurtObject(int _damage, PhysGrabObject _physGrabObject)
    {
        if (!objectHurt || dead)
            return;
        Hurt(Mathf.RoundToInt(_damage * objectHurtMultiplier), _physGrabObject.rb != null ? _physGrabObject.rb.linearVelocity : Vector3.zero);
        onObjectHurtPhysObject = _physGrabObject;
        onObjectHurt?.Invoke();
    }

    public void Death(Vector3 _deathDirection)
    {
        if (dead)
            return;
        healthCurrent = 0;
        dead = true;
        onDeathStart?.Invoke();
        onDeath?.Invoke();
    }
}

/// <summary>The enemy's physics body: grab and touch events, and timed follow pauses.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public float positionSpeedIdle = 10f;
    public float positionSpeedChase = 10f;
    public float positionSpeedLerpIdle = 10f;
    public float positionSpeedLerpChase = 10f;
    public float rotationSpeedIdle = 10f;
    public float rotationSpeedChase = 10f;
    public float distanceWarpIdle = 3f;
    public float distanceWarpChase = 3f;

    public UnityEvent onGrabbed = new UnityEvent();
    public UnityEvent onTouchPlayer = new UnityEvent();
    public UnityEvent onTouchPlayerGrabbedObject = new UnityEvent();
    public UnityEvent onTouchPhysObject = new UnityEvent();
    public UnityEvent onImpactLight = new UnityEvent();
    public UnityEvent onImpactMedium = new UnityEvent();
    public UnityEvent onImpactHeavy = new UnityEvent();

    internal Rigidbody rb;
    internal bool grabbed;
    internal PlayerAvatar onGrabbedPlayerAvatar;
    internal PlayerAvatar onTouchPlayerAvatar;
    internal PhysGrabObject onTouchGrabbedPhysObject;
    internal Vector3 onTouchGrabbedPosition;

    /// <summary>Seconds left with position (rotation) following off.</summary>
    public float disableFollowPositionTimer;
    public float disableFollowRotationTimer;

    private PhysGrabObject _physGrabObject;
    private Enemy _enemy;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>(true);
        _physGrabObject = GetComponent<PhysGrabObject>() ?? GetComponentInChildren<PhysGrabObject>(true);
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>(true);
    }

    private void Update()
    {
        if (disableFollowPositionTimer > 0f)
            disableFollowPositionTimer -= Time.deltaTime;
        if (disableFollowRotationTimer > 0f)
            disableFollowRotationTimer -= Time.deltaTime;

        bool nowGrabbed = _physGrabObject != null && _physGrabObject.grabbed;
        if (nowGrabbed && !grabbed)
        {
            PhysGrabber first = _physGrabObject.playerGrabbing.Count > 0 ? _physGrabObject.playerGrabbing[0] : null;
            onGrabbedPlayerAvatar = first != null ? first.playerAvatar : null;
            grabbed = true;
            onGrabbed?.Invoke();
        }
        else if (!nowGrabbed)
        {
            grabbed = false;
        }
    }

    /// <summary>Unity's contact report: an object a player holds touching the enemy fires onTouchPlayerGrabbedObject.</summary>
    private void OnCollisionEnter(Collision other)
    {
        PhysGrabObject touched = other.gameObject.GetComponentInParent<PhysGrabObject>();
        if (touched == null || touched == _physGrabObject || touched.playerGrabbing.Count == 0)
            return;
        onTouchGrabbedPhysObject = touched;
        onTouchGrabbedPosition = other.point;
        onTouchPlayerGrabbedObject?.Invoke();
    }

    public void DisableFollowPosition(float time, float resetSpeed)
    {
        disableFollowPositionTimer = Mathf.Max(disableFollowPositionTimer, time);
    }

    public void DisableFollowRotation(float time, float resetSpeed)
    {
        disableFollowRotationTimer = Mathf.Max(disableFollowRotationTimer, time);
    }

    /// <summary>A player's over-charged grab beam throws the enemy off: it is released and stunned briefly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysGrabOverCharge()
    {
        if (_physGrabObject != null)
            _physGrabObject.ReleaseAll();
        grabbed = false;
        if (_enemy != null && _enemy.StateStunned != null)
            _enemy.StateStunned.Set(1f);
    }
}

public class EnemyOnScreen : MonoBehaviour { }
public class EnemyPlayerDistance : MonoBehaviour { }
public class EnemyPlayerRoom : MonoBehaviour { }
public class EnemyGrounded : MonoBehaviour { }
public class EnemyJump : MonoBehaviour { }

// Controllers of the game's own enemies; the mimic factory looks for them by name and strips them.
public class EnemyRunner : MonoBehaviour { }
public class EnemyHidden : MonoBehaviour { }
public class EnemySlowWalker : MonoBehaviour { }
public class EnemyValuableThrower : MonoBehaviour { }
public class EnemyHunter : MonoBehaviour { }

public class RarityPreset : ScriptableObject
{
    public float chance = 1f;
}

/// <summary>A prefab with the resource path the pools know it by.</summary>
public class PrefabRef
{
    private GameObject _prefab;
    private string _resourcePath;

    public GameObject Prefab => _prefab;

    public void SetPrefab(GameObject prefab, string resourcePath)
    {
        _prefab = prefab;
        _resourcePath = resourcePath;
    }
}

/// <summary>What the director can spawn: the prefabs, how rare, and from which level on.</summary>
public class EnemySetup : ScriptableObject
{
    public enum Status { Enabled, Disabled }

    public Status status = Status.Enabled;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax = 10;
}

/// <summary>Holds the enemy setups per difficulty tier and picks the level's enemies.</summary>
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();

    /// <summary>The setups chosen for this level by AmountSetup.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        enemyList.Clear();
    }

    /// <summary>Chooses this level's enemies: every enabled setup of the tier lists whose level condition holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        int levelsCompleted = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        foreach (List<EnemySetup> list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            foreach (EnemySetup setup in list)
            {
                if (setup == null || setup.status != EnemySetup.Status.Enabled || enemyList.Contains(setup))
                    continue;
                if (setup.levelsCompletedCondition &&
                    (levelsCompleted < setup.levelsCompletedMin || levelsCompleted > setup.levelsCompletedMax))
                    continue;
                enemyList.Add(setup);
            }
        }
    }

    /// <summary>A noise: every spawned enemy within the radius is told to investigate the point.</summary>
    public void SetInvestigate(Vector3 position, float radius)
    {
        foreach (EnemyStateInvestigate investigate in FindObjectsByType<EnemyStateInvestigate>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(investigate.transform.position, position) <= radius)
                investigate.Set(position);
        }
    }

    /// <summary>
    /// Instantiates the prefab through the run's pools (RunManager.InstantiatePrefab) at the position and
    /// spawns it. Returns its EnemyParent, or null when the pool has no such prefab (or on a client).
    /// </summary>
    public EnemyParent SpawnEnemy(string prefabId, Vector3 position)
    {
        if (RunManager.instance == null)
            return null;
        GameObject go = RunManager.instance.InstantiatePrefab(prefabId, position, Quaternion.identity);
        EnemyParent parent = go != null ? go.GetComponent<EnemyParent>() : null;
        if (parent == null)
            return null;
        parent.Spawn();
        return parent;
    }
}
