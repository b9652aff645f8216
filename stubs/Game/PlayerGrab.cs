// Stand-in for the game's grab beam side of a player: the grabber, its beam, the crosshair (Aim) and the item info text.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A player's grabber. The host says what the player's ray hits by setting rayTarget and calling
/// RayCheck; a grab goes through StartGrabbingPhysObject.
/// </summary>
public class PhysGrabber : MonoBehaviour
{
    /// <summary>The local player's grabber.</summary>
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;
    public PhysGrabObject grabbedPhysGrabObject;
    public bool grabbed;

    /// <summary>What the player's look ray hits this frame (set by the host).</summary>
    public PhysGrabObject rayTarget;

    /// <summary>Seconds the beam stays tinted green; OverrideColorToGreen renews it.</summary>
    public float colorGreenTimer;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }

    private void Start()
    {
        if (playerAvatar != null && playerAvatar.isLocal)
        {
            instance = this;
        }
    }

    private void Update()
    {
        if (colorGreenTimer > 0f)
        {
            colorGreenTimer = Mathf.Max(0f, colorGreenTimer - Time.deltaTime);
        }
    }

    /// <summary>Starts holding the object, unless the object refuses the grab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGrabbingPhysObject(PhysGrabObject _physGrabObject)
    {
        _physGrabObject?.GrabStarted(this);
        grabbed = _physGrabObject != null && _physGrabObject.playerGrabbing.Contains(this);
        grabbedPhysGrabObject = grabbed ? _physGrabObject : null;
    }

    /// <summary>Lets go of the held object.</summary>
    public void ReleaseObject()
    {
        grabbedPhysGrabObject?.GrabEnded(this);
        grabbedPhysGrabObject = null;
        grabbed = false;
    }

    /// <summary>
    /// Records what the look ray hits (rayTarget) and, for the local grabber, shows the grabbable
    /// crosshair when something is hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool _grab)
    {
        currentlyLookingAtPhysGrabObject = rayTarget;
        if (rayTarget != null && instance == this && Aim.instance != null)
        {
            Aim.instance.SetState(Aim.State.Grabable);
        }
    }

    public void OverrideColorToGreen(float time)
    {
        colorGreenTimer = Mathf.Max(colorGreenTimer, time);
    }
}

/// <summary>The visible beam of a grabber.</summary>
public class PhysGrabBeam : MonoBehaviour
{
    public LineRenderer lineRenderer;
    public Vector2 scrollSpeed;
    public Vector2 originalScrollSpeed;
}

/// <summary>The crosshair.</summary>
public class Aim : MonoBehaviour
{
    public enum State
    {
        Default,
        Grabable,
    }

    public static Aim instance;

    public State currentState = State.Default;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(State _state)
    {
        currentState = _state;
    }
}

/// <summary>The info text shown about the item or enemy a player looks at.</summary>
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;

    public string shownMessage = "";

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(string message, bool enemy = false)
    {
        shownMessage = message;
    }
}
