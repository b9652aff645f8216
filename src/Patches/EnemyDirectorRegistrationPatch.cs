/*
 * Builds and registers the mimic after the enemy director's Start runs, and again before its
 * AmountSetup runs, but only while the config enables the mod.
 */
using HarmonyLib;
using RepoMimicMod.Prefab;

namespace RepoMimicMod.Patches
{
    [HarmonyPatch(typeof(EnemyDirector))]
    public static class EnemyDirectorRegistrationPatch
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPostfix()
        {
            if (MimicConfig.Enabled.Value)
                MimicPrefabFactory.EnsureRegistered();
        }

        [HarmonyPatch("AmountSetup")]
        [HarmonyPrefix]
        private static void AmountSetupPrefix()
        {
            if (MimicConfig.Enabled.Value)
                MimicPrefabFactory.EnsureRegistered();
        }
    }
}
