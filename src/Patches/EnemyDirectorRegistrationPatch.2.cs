/*
 * Before the enemy director's AmountSetup runs, the mimic prefab is built and registered, unless
 * the mimic is disabled in configuration.
 */
using HarmonyLib;
using RepoMimicMod.Prefab;
using RepoMimicMod.Reflection;

namespace RepoMimicMod.Patches;

[HarmonyPatch(typeof(EnemyDirector))]
public static class EnemyDirectorRegistrationPatch
{
    [HarmonyPatch("AmountSetup")]
    [HarmonyPrefix]
    private static void AmountSetupPrefix()
    {
        if (!MimicConfig.Enabled.Value)
        {
            return;
        }

        MimicPrefabFactory.EnsureRegistered();
    }
}
