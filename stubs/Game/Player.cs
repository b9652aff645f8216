// Stand-in for the game's player: avatar, health, health-grab point, tumble, controller and voice chat.
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

/// <summary>One player. The host wires the parts (visuals, voice chat, health, grabber, tools).</summary>
public class PlayerAvatar : MonoBehaviour
{
    public string playerName = "";
    public string steamID = "";
    public bool isLocal;
    public bool deadSet;
    public bool isDisabled;
    public bool isCrouching;
    public bool isSprinting;
    public PlayerVoiceChat voiceChat;
    public PlayerTumble tumble;
    public Vector3 clientPosition;
    public Vector3 clientPositionCurrent;

    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public FlashlightController flashlightController;
    public MapToolController mapToolController;
    public PlayerHealth playerHealth;
    public PlayerHealthGrab healthGrab;

    public Sound standToCrouchSound;
    public Sound crouchToStandSound;
    public Sound crouchToCrawlSound;
    public Sound crawlToCrouchSound;
    public Sound tumbleStartSound;
    public Sound tumbleStopSound;

    /// <summary>Sum of the impulses ForceImpulse received.</summary>
    public Vector3 forceImpulseTotal;

    /// <summary>The slide a push gives the player along the floor (a body of mass 1, slowed as a Rigidbody is).</summary>
    private Vector3 _pushVelocity;

    private PhotonView _photonView;

    /// <summary>The PhotonView on this object, looked up once it exists.</summary>
    public PhotonView photonView
    {
        get
        {
            if (_photonView == null)
            {
                _photonView = GetComponent<PhotonView>();
            }
            return _photonView;
        }
    }

    private void Start()
    {
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this))
        {
            GameDirector.instance.PlayerList.Add(this);
        }
    }

    private void OnDestroy()
    {
        if (GameDirector.instance != null)
        {
            GameDirector.instance.PlayerList.Remove(this);
        }
    }

    private void Update()
    {
        transform.position += _pushVelocity * Time.deltaTime;
        _pushVelocity *= Mathf.Max(0f, 1f - Rigidbody.ContactDamping * Time.deltaTime);
    }

    /// <summary>Pushes the player, who slides along the floor; the impulses are summed for the host to read.</summary>
    public void ForceImpulse(Vector3 force)
    {
        forceImpulseTotal += force;
        _pushVelocity += new Vector3(force.x, 0f, force.z);
    }

    /// <summary>Notification that this player just gave health to someone else; nothing to do here.</summary>
    public void HealedOther()
    {
    }
}

/// <summary>The player's health points.</summary>
public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    /// <summary>Damage dealt by someone else (another player or an enemy); never below 0.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        Hurt(damage, savingGrace, enemyIndex);
    }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        health = Mathf.Max(0, health - Mathf.Max(0, damage));
    }
}

/// <summary>The point on a player that others grab to take health from them.</summary>
public class PlayerHealthGrab : MonoBehaviour
{
    public Transform followTransform;
}

/// <summary>The player's ragdoll tumble: a request starts it, an override time keeps it going.</summary>
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public float tumbleOverrideTimer;
    public Vector3 lastForce;
    public Vector3 lastTorque;

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
    }

    public void TumbleOverrideTime(float _time)
    {
        tumbleOverrideTimer = Mathf.Max(tumbleOverrideTimer, _time);
    }

    public void TumbleForce(Vector3 _force)
    {
        lastForce = _force;
    }

    public void TumbleTorque(Vector3 _torque)
    {
        lastTorque = _torque;
    }

    private void Update()
    {
        if (tumbleOverrideTimer > 0f)
        {
            tumbleOverrideTimer -= Time.deltaTime;
            if (tumbleOverrideTimer <= 0f)
            {
                tumbleOverrideTimer = 0f;
                isTumbling = false;
            }
        }
    }
}

/// <summary>The local player's movement settings.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public float MoveSpeed = 2.5f;
    public float SprintSpeed = 5f;
    public float CrouchSpeed = 1f;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>
/// A player's voice: the AudioSource their remote voice plays through and a TTS source. Loudness
/// and the talking flag follow the audio that passes through this object's own AudioSource.
/// </summary>
public class PlayerVoiceChat : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public AudioSource ttsAudioSource;
    public bool isTalking;
    public float clipLoudness;

    private float _heardLoudness;
    private float _heardAt = -10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    /// <summary>Called by whoever creates this player's Photon voice; the mod's postfix acts on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhotonVoiceCreated(PhotonVoiceCreatedParams _params)
    {
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (data == null || data.Length == 0)
        {
            return;
        }
        float sum = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            sum += data[i] * data[i];
        }
        _heardLoudness = Mathf.Sqrt(sum / data.Length);
        _heardAt = Time.time;
    }

    private void Update()
    {
        clipLoudness = Time.time - _heardAt < 0.25f ? _heardLoudness : 0f;
        isTalking = clipLoudness > 0.01f;
    }
}
