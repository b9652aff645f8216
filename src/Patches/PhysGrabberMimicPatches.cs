/*
 * Keeps players from grabbing, targeting or reading info on the mimic. A shared helper decides
 * whether a component belongs to a mimic. Harmony patches then cancel a grab start, clear the
 * looked-at object after each ray check, block the grabbable crosshair, skip the enemy's
 * over-charge handling and hide enemy info text. The grab, ray and crosshair checks give way when
 * the mimic reports IsGrabbableLikePlayer.
 */
using HarmonyLib;
using RepoMimicMod.Mimic;
using RepoMimicMod.Reflection;
using UnityEngine;

namespace RepoMimicMod.Patches
{
    public static class MimicInteractionHelper
    {
        /// <summary>
        /// Searches the component's own object, then its ancestors, then every child (inactive ones
        /// too) under the nearest EnemyParent. Unity's null check also treats destroyed components
        /// as null, so these yield false.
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

            // This step catches parts such as the health grab child, which sits beside the object
            // carrying EnemyMimic rather than under it.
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
        [HarmonyPatch("StartGrabbingPhysObject")]
        [HarmonyPrefix]
        private static bool StartGrabbingPhysObjectPrefix(PhysGrabObject _physGrabObject)
        {
            // Returning false skips the original method, so a grab on a mimic never starts unless
            // the mimic reports IsGrabbableLikePlayer.
            if (MimicInteractionHelper.IsMimicObject(_physGrabObject, out EnemyMimic mimic) && !mimic.IsGrabbableLikePlayer)
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch("RayCheck")]
        [HarmonyPostfix]
        private static void RayCheckPostfix(PhysGrabber __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // This runs after the look ray has set its target, so clearing the field here means
            // any later read of it finds no target.
            PhysGrabObject current = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, __instance);
            if (MimicInteractionHelper.IsMimicObject(current, out EnemyMimic mimic) && !mimic.IsGrabbableLikePlayer)
            {
                RepoReflection.Set(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, __instance, null);
            }
        }
    }

    [HarmonyPatch(typeof(Aim))]
    public static class AimMimicPatch
    {
        [HarmonyPatch("SetState")]
        [HarmonyPrefix]
        private static bool SetStatePrefix(Aim.State _state)
        {
            // Only a switch to Grabable is inspected. Cancelling it keeps the crosshair in
            // whatever state it already had, so a mimic never shows as grabbable.
            if (_state == Aim.State.Grabable && PhysGrabber.instance != null)
            {
                PhysGrabObject current = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, PhysGrabber.instance);
                if (MimicInteractionHelper.IsMimicObject(current, out EnemyMimic mimic) && !mimic.IsGrabbableLikePlayer)
                {
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyRigidbody))]
    public static class EnemyRigidbodyMimicPatch
    {
        [HarmonyPatch("PhysGrabOverCharge")]
        [HarmonyPrefix]
        private static bool PhysGrabOverChargePrefix(EnemyRigidbody __instance)
        {
            // Unlike the other patches, this ignores IsGrabbableLikePlayer: over-charge handling
            // is skipped for every mimic.
            if (MimicInteractionHelper.IsMimicObject(__instance, out _))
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
            // Non-enemy info always passes through. An enemy message that is null or empty is
            // dropped outright, and any other is dropped while the local grabber holds or looks at
            // a mimic.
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
                PhysGrabObject looking = RepoReflection.Get<PhysGrabObject>(RepoReflection.PhysGrabberCurrentlyLookingAtPhysGrabObject, PhysGrabber.instance);
                if (MimicInteractionHelper.IsMimicObject(looking, out _))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
