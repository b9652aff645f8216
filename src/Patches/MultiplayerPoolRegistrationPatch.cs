/*
 * When the multiplayer pool is asked to instantiate the mimic's resource path, this first builds
 * and caches the template so that lookup finds it.
 */
using HarmonyLib;
using RepoMimicMod.Prefab;

namespace RepoMimicMod.Patches
{
    [HarmonyPatch(typeof(MultiplayerPool))]
    public static class MultiplayerPoolRegistrationPatch
    {
        [HarmonyPatch("InstantiateNew")]
        [HarmonyPrefix]
        private static void InstantiateNewPrefix(string prefabId)
        {
            if (prefabId == MimicPrefabFactory.MimicResourcePath)
                MimicPrefabFactory.EnsureRegistered();
        }
    }
}
