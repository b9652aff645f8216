using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RepoMimicMod.Network;
using RepoMimicMod.Reflection;
using RepoMimicMod.Voice;

namespace RepoMimicMod
{
    /// <summary>
    /// The start: binds the config, applies the Harmony patches, reports missing game fields,
    /// registers the network callback and turns captured voice into clips every frame.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class MimicPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "repomimicmod.mimic";
        public const string PluginName = "Mimic";
        public const string PluginVersion = "1.0.0";

        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            MimicConfig.Bind(Config);
            new Harmony(PluginGuid).PatchAll(typeof(MimicPlugin).Assembly);
            RepoReflection.ValidateAll(Log.LogWarning);
            MimicNetworkSync.Instance.Register();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void Update()
        {
            VoiceSnippetManager.Instance.TickMainThread();
        }
    }
}
