// Stand-in for the game's player rig parts (visuals, talk animation, eyes, arms, cosmetics), the eye spring, flashlight and map tool.
using System;
using UnityEngine;

/// <summary>The avatar's visual rig: the bones the game drives and its animator.</summary>
public class PlayerAvatarVisuals : MonoBehaviour
{
    public Animator animator;
    public PlayerAvatarTalkAnimation playerAvatarTalkAnimation;
    public PlayerEyes playerEyes;
    public Transform headUpTransform;
    public Transform bodyTopUpTransform;
    public Transform headSideTransform;
    public Transform bodyTopSideTransform;
    public Transform headLookAtTransform;
    public Transform leanTransform;
    public Transform tiltTransform;
    public Transform legTwistTransform;
}

/// <summary>Opens the jaw while the player talks.</summary>
public class PlayerAvatarTalkAnimation : MonoBehaviour
{
    public GameObject objectToRotate;
    public float rotationMaxAngle = 30f;
}

public class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft;
    public Transform eyeRight;
    public Transform pupilLeft;
    public Transform pupilRight;
    public SpringQuaternion springQuaternionLeft = new SpringQuaternion();
    public SpringQuaternion springQuaternionRight = new SpringQuaternion();
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
    public Vector3 basePose;
    public Vector3 grabberPose;
    public Vector3 mapPose;
    public Transform grabberOrb;
    public Light grabberLight;
    public Transform grabberClawParent;
    public Transform[] grabberClawChildren;
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose;
    public Vector3 flashlightPose;
}

public class PlayerAvatarEyelids : MonoBehaviour { }

public class PlayerExpression : MonoBehaviour { }

public class PlayerCosmetics : MonoBehaviour
{
    public int[] colorsEquipped = new int[0];
}

public class PlayerCrown : MonoBehaviour { }

public class PlayerMaterial : MonoBehaviour { }

public class PlayerSpringImpulse : MonoBehaviour { }

public class PlayerAvatarAudioLowpassLogic : MonoBehaviour { }

/// <summary>
/// Settings and state of a spring that eases a rotation toward a target (SemiFunc.SpringQuaternionGet
/// steps it). Serializable, so a cloned rig gets its own copy.
/// </summary>
[Serializable]
public class SpringQuaternion
{
    public float damping = 0.5f;
    public float speed = 10f;
    public bool clamp;
    public float maxAngle;
    public bool clampAdvanced;
    public bool clampX;
    public float minAngleX;
    public float maxAngleX;
    public bool clampY;
    public float minAngleY;
    public float maxAngleY;
    public bool clampZ;
    public float minAngleZ;
    public float maxAngleZ;
    public bool bounce;
    // The spring's eased rotation, kept between steps by SemiFunc.SpringQuaternionGet.
    internal bool started;
    internal Quaternion current;
}

/// <summary>The flashlight a player carries: its parts and the light's base intensity.</summary>
public class FlashlightController : MonoBehaviour
{
    public Transform FollowTransformClient;
    public MeshRenderer mesh;
    public MeshRenderer meshShadows;
    public Transform hideTransform;
    public Transform clickTransform;
    public Light spotlight;
    public Behaviour halo;
    public float baseIntensity;

    private void Start()
    {
        if (baseIntensity <= 0f && spotlight != null)
        {
            baseIntensity = spotlight.intensity;
        }
    }
}

/// <summary>The hand-held map a player looks at.</summary>
public class MapToolController : MonoBehaviour
{
    public Transform FollowTransformClient;
    public Transform VisualTransform;
    public Transform HideTransform;
    public GameObject LocalShadowsParent;
    public MeshRenderer DisplayMesh;
    public Material DisplayMaterialClient;
}
