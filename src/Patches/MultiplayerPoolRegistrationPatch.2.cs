/*
 * Just before the multiplayer pool instantiates the mimic's resource path, the mimic prefab is
 * made available so the pool can resolve it. Other prefab ids pass through untouched.
 */
using HarmonyLib;
using RepoMimicMod.Prefab;

namespace RepoMimicMod.Patches;

[HarmonyPatch(typeof(MultiplayerPool))]
public static class MultiplayerPoolRegistrationPatch
{
    [HarmonyPatch("InstantiateNew")]
    [HarmonyPrefix]
    private static void InstantiateNewPrefix(string prefabId)
    {
        if (prefabId != MimicPrefabFactory.MimicResourcePath)
        {
            return;
        }

        MimicPrefabFactory.EnsureRegistered();
    }
}
