/*
 * Harmony patches that stop the local player from grabbing, targeting or reading enemy info on a
 * mimic. Each patch resolves the touched object to an EnemyMimic through
 * MimicInteractionHelper.IsMimicObject. Grab start, the looked-at target and the Grabbable aim
 * state are blocked only while the mimic's IsGrabbableLikePlayer is false. Overcharge and enemy
 * info text are blocked for any mimic. A prefix that returns false makes Harmony skip the game's
 * original method.
 */
using HarmonyLib;
using RepoMimicMod.Mimic;
using RepoMimicMod.Reflection;
using UnityEngine;

namespace RepoMimicMod.Patches;

public static class MimicInteractionHelper
{
    /// <summary>
    /// Tries the component's own object and its parents first. It then tries every child, inactive
    /// ones included, of the nearest EnemyParent above it, so a collider on another branch of the
    /// same enemy still finds its mimic. A null component, or one with no mimic in reach, returns
    /// false with mimic left null.
    /// </summary>
    public static bool IsMimicObject(Component comp, out EnemyMimic mimic)
    {
        mimic = null;
        if (comp == null)
        {
            return false;
        }

        mimic = comp.GetComponent<EnemyMimic>() ?? comp.GetComponentInParent<EnemyMimic>();
        if (mimic != null)
        {
            return true;
        }

        EnemyParent parent = comp.GetComponentInParent<EnemyParent>();
        if (parent != null)
        {
            mimic = parent.GetComponentInChildren<EnemyMimic>(true);
        }

        return mimic != null;
    }
}

[HarmonyPatch(typeof(PhysGrabber))]
public static class PhysGrabberMimicPatches
{
    /// <summary>
    /// Skipping StartGrabbingPhysObject means no grab begins on a mimic that is not grabbable. A
    /// null or non-mimic object makes the helper return false, so the grab proceeds normally.
    /// </summary>
    [HarmonyPatch("StartGrabbingPhysObject")]
    [HarmonyPrefix]
    private static bool StartGrabbingPhysObjectPrefix(PhysGrabObject _physGrabObject)
    {
        if (MimicInteractionHelper.IsMimicObject(_physGrabObject, out EnemyMimic mimic))
        {
            if (!mimic.IsGrabbableLikePlayer)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Runs after RayCheck has chosen its target. When that target is a non-grabbable mimic, it
    /// clears the looked-at field, so the hovered object reads as nothing until the next ray check.
    /// </summary>
    [HarmonyPatch("RayCheck")]
    [HarmonyPostfix]
    private static void RayCheckPostfix(PhysGrabber __instance)
    {
        if (__instance == null) return;

        // The looked-at field is read and written through RepoReflection rather than accessed
        // directly.
        PhysGrabObject target = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, __instance);
        
        if (MimicInteractionHelper.IsMimicObject(target, out EnemyMimic mimic))
        {
            if (!mimic.IsGrabbableLikePlayer)
            {
                RepoReflection.Set(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, __instance, null);
            }
        }
    }
}

[HarmonyPatch(typeof(Aim))]
public static class AimMimicPatch
{
    /// <summary>
    /// Only the switch into Grabbable is intercepted; every other state passes. SetState carries no
    /// target, so the target is read from the local PhysGrabber.instance. Skipping the call leaves
    /// the aim in whatever state it was already in.
    /// </summary>
    [HarmonyPatch("SetState")]
    [HarmonyPrefix]
    private static bool SetStatePrefix(Aim.State _state)
    {
        if (_state == Aim.State.Grabbable && PhysGrabber.instance != null)
        {
            PhysGrabObject target = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, PhysGrabber.instance);
            if (MimicInteractionHelper.IsMimicObject(target, out EnemyMimic mimic))
            {
                if (!mimic.IsGrabbableLikePlayer)
                {
                    return false;
                }
            }
        }
        return true;
    }
}

[HarmonyPatch(typeof(EnemyRigidbody))]
public static class EnemyRigidbodyMimicPatch
{
    /// <summary>
    /// Blocks overcharge for any mimic, whether or not IsGrabbableLikePlayer is set.
    /// </summary>
    [HarmonyPatch("PhysGrabOverCharge")]
    [HarmonyPrefix]
    private static bool PhysGrabOverChargePrefix(EnemyRigidbody __instance)
    {
        if (MimicInteractionHelper.IsMimicObject(__instance, out EnemyMimic mimic))
        {
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(ItemInfoUI))]
public static class ItemInfoUiMimicPatch
{
    [HarmonyPatch("ItemInfoText")]
    [HarmonyPrefix]
    private static bool ItemInfoTextPrefix(string message, bool enemy)
    {
        if (!enemy)
        {
            return true;
        }

        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        if (PhysGrabber.instance != null)
        {
            PhysGrabObject grabbed = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabberGrabbedPhysGrabObject, PhysGrabber.instance);
            if (MimicInteractionHelper.IsMimicObject(grabbed, out _))
            {
                return false;
            }

            PhysGrabObject lookingAt = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, PhysGrabber.instance);
            if (MimicInteractionHelper.IsMimicObject(lookingAt, out _))
            {
                return false;
            }
        }

        return true;
    }
}
