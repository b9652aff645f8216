// Stand-in for the game's level objects (grab objects, valuables, cart, doors, hazards) and the run's prefab pools.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Something players can hold with the grab beam; they are listed in playerGrabbing.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public Rigidbody rb;

    /// <summary>Seconds left during which the object cannot be held.</summary>
    public float grabDisableTimer;

    private void Awake()
    {
        if (rb == null)
            rb = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        playerGrabbing.RemoveAll(p => p == null);
        if (grabDisableTimer > 0f)
        {
            grabDisableTimer -= Time.deltaTime;
            ReleaseAll();
        }
        grabbed = playerGrabbing.Count > 0;
    }

    /// <summary>Nobody can hold the object for the given seconds; current holders are dropped.</summary>
    public void OverrideGrabDisable(float time)
    {
        grabDisableTimer = Mathf.Max(grabDisableTimer, time);
    }

    /// <summary>Called by a grabber that starts holding this object. Refused while grabbing is disabled.</summary>
    public void GrabStarted(PhysGrabber player)
    {
        if (player == null || grabDisableTimer > 0f || playerGrabbing.Contains(player))
            return;
        playerGrabbing.Add(player);
        grabbed = true;
    }

    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }

    public void ReleaseAll()
    {
        playerGrabbing.Clear();
        grabbed = false;
    }
}

/// <summary>A fixed grab point (not a physics body). A dead one cannot be held.</summary>
public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool dead;
    public Transform colliderTransform;
    public string hoverText = string.Empty;

    private void Update()
    {
        playerGrabbing.RemoveAll(p => p == null);
        if (dead)
            playerGrabbing.Clear();
    }

    public void GrabStarted(PhysGrabber player)
    {
        if (player == null || dead || playerGrabbing.Contains(player))
            return;
        playerGrabbing.Add(player);
    }

    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
    }
}

/// <summary>Breaks the valuable it sits on: each break takes a share of its original value.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private ValuableObject _valuable;
    private PhysGrabObject _physGrabObject;

    private void Awake()
    {
        _valuable = GetComponent<ValuableObject>();
        _physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>Unity's contact report: an impact of 3 or more (speed times mass) hurts an enemy by twice the impact.</summary>
    private void OnCollisionEnter(Collision other)
    {
        EnemyHealth enemy = other.gameObject.GetComponentInParent<EnemyHealth>();
        float impact = other.relativeVelocity.magnitude * (_physGrabObject.rb != null ? _physGrabObject.rb.mass : 1f);
        if (enemy != null && impact >= 3f)
            enemy.HurtObject(Mathf.RoundToInt(impact * 2f), _physGrabObject);
    }

    public void BreakLight(Vector3 contactPoint, bool enemyBreak = false) => Break(0.1f, contactPoint, enemyBreak);
    public void BreakMedium(Vector3 contactPoint, bool enemyBreak = false) => Break(0.3f, contactPoint, enemyBreak);
    public void BreakHeavy(Vector3 contactPoint, bool enemyBreak = false) => Break(0.5f, contactPoint, enemyBreak);

    /// <summary>Lowers the value by this share of the original; a valuable left with nothing is destroyed.</summary>
    private void Break(float share, Vector3 contactPoint, bool enemyBreak)
    {
        ValuableObject valuable = _valuable != null ? _valuable : GetComponent<ValuableObject>();
        if (valuable == null)
            return;
        valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valuable.dollarValueOriginal * share);
        if (valuable.dollarValueCurrent <= 0f)
            Object.Destroy(valuable.gameObject);
    }
}

/// <summary>A valuable: worth dollarValueCurrent, listed by the ValuableDirector while it exists.</summary>
public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal = 100f;

    internal PhysGrabObjectImpactDetector impactDetector;
    internal float dollarValueCurrent;
    internal Rigidbody rb;
    internal PhysGrabObject physGrabObject;
    internal bool committedToExtraction;

    private void Awake()
    {
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>The value is set up once the level has placed the valuable: its original worth.</summary>
    private void Start()
    {
        dollarValueCurrent = dollarValueOriginal;
        if (ValuableDirector.instance != null && !ValuableDirector.instance.valuableList.Contains(this))
            ValuableDirector.instance.valuableList.Add(this);
    }

    private void OnDestroy()
    {
        if (ValuableDirector.instance != null)
            ValuableDirector.instance.valuableList.Remove(this);
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The players' cart.</summary>
public class PhysGrabCart : MonoBehaviour { }

/// <summary>A hinged door or lid: closed until opened, and it can break.</summary>
public class PhysGrabHinge : MonoBehaviour
{
    public Transform hingePoint;

    internal bool closed = true;
    internal float closeDisableTimer;
    internal bool broken;
    internal bool dead;
    internal HingeJoint joint;
    internal PhysGrabObject physGrabObject;

    private void Awake()
    {
        joint = GetComponent<HingeJoint>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (hingePoint == null)
            hingePoint = transform;
    }

    private void Update()
    {
        if (closeDisableTimer > 0f)
            closeDisableTimer -= Time.deltaTime;
    }

    /// <summary>Pops the hinge open; it does not count as closed for a moment.</summary>
    public void OpenImpulse()
    {
        if (broken || dead)
            return;
        closed = false;
        closeDisableTimer = Mathf.Max(closeDisableTimer, 1f);
    }
}

/// <summary>Base of the level's traps.</summary>
public class Trap : MonoBehaviour { }

/// <summary>The pull at the edge of a death pit.</summary>
public class DeathPitForce : MonoBehaviour { }

/// <summary>A volume that hurts what enters it; deathPit marks the bottom of a pit.</summary>
public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
}

/// <summary>The Photon prefab pool: instantiates cached prefabs by resource path.</summary>
public class MultiplayerPool : IPunPrefabPool
{
    public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject InstantiateNew(string prefabId)
    {
        if (prefabId == null || !ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
        {
            Debug.LogError("MultiplayerPool: no prefab cached for '" + prefabId + "'");
            return null;
        }
        GameObject go = Object.Instantiate(prefab);
        go.name = prefab.name;
        return go;
    }

    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        GameObject go = InstantiateNew(prefabId);
        if (go != null)
            go.transform.SetPositionAndRotation(position, rotation);
        return go;
    }
}

/// <summary>The run: levels completed, what kind of level this is, and the prefab pools.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public int levelsCompleted;
    public bool levelIsShop;
    public bool levelIsArena;

    internal Dictionary<string, Object> singleplayerPool = new Dictionary<string, Object>();
    internal MultiplayerPool multiplayerPool = new MultiplayerPool();

    private void Awake()
    {
        instance = this;
        PhotonNetwork.PrefabPool = multiplayerPool;
    }

    /// <summary>
    /// How the game instantiates a pooled prefab: in a room only the master does, through Photon
    /// (which asks the multiplayer pool on every peer); otherwise from the singleplayer pool.
    /// </summary>
    public GameObject InstantiatePrefab(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (SemiFunc.IsMultiplayer())
        {
            if (!PhotonNetwork.IsMasterClient)
                return null;
            return PhotonNetwork.InstantiateRoomObject(prefabId, position, rotation);
        }
        if (prefabId == null || !singleplayerPool.TryGetValue(prefabId, out Object prefab) || !(prefab is GameObject prefabObject))
        {
            Debug.LogError("RunManager: no prefab in the singleplayer pool for '" + prefabId + "'");
            return null;
        }
        GameObject go = Object.Instantiate(prefabObject, position, rotation);
        go.name = prefabObject.name;
        return go;
    }
}
