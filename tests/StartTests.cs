/*
 * Starts the plug-in in a fresh game folder and checks its start-up effects: the load message, no
 * missing reflected fields, a cfg entry for each public static MimicConfig field, and every
 * Harmony patch method applied. It then checks that the network callback is registered with Photon
 * and that captured voice becomes a clip on the next frame. A second start in the same folder
 * reads back values edited in the cfg file.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using RepoMimicMod.Network;
using RepoMimicMod.Voice;
using Xunit;

namespace RepoMimicMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsBindsEveryKeyAppliesPatchesAndReadsChangedValuesBack()
        {
            string dir = TestWorld.Start();

            Assert.Contains(TestWorld.Log, l => l.Contains("Mimic 1.0.0 loaded."));
            // Every reflected game field resolves, so the start reports none missing.
            Assert.DoesNotContain(TestWorld.Log, l => l.Contains("[RepoReflection] Missing"));
            string cfg = File.ReadAllText(TestWorld.ConfigPath(dir));
            // Each key is matched at the start of a line as "Name = ", so the cfg entry must carry
            // the field's exact name.
            foreach (FieldInfo entry in typeof(MimicConfig).GetFields(BindingFlags.Public | BindingFlags.Static))
                Assert.Contains($"\n{entry.Name} = ", cfg);

            // Every patch method of every patch class in the mod's assembly is applied to its target.
            int targets = 0;
            foreach (var type in typeof(MimicPlugin).Assembly.GetTypes())
            {
                // The class attribute gives the target type and the method attribute the target
                // method name; methods without one are not counted.
                var onClass = type.GetCustomAttributes<HarmonyPatch>().FirstOrDefault();
                if (onClass == null) continue;
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var onMethod = method.GetCustomAttributes<HarmonyPatch>().FirstOrDefault();
                    if (onMethod == null) continue;
                    var target = AccessTools.Method(onClass.info.declaringType, onMethod.info.methodName);
                    // GetPatchInfo returns null for an unpatched method, which becomes an empty
                    // owner list, so the assertion fails instead of throwing.
                    Assert.Contains(MimicPlugin.PluginGuid, Harmony.GetPatchInfo(target)?.Owners.ToArray() ?? new string[0]);
                    targets++;
                }
            }
            // Ten patch methods are expected in total, so adding or removing one changes this
            // number.
            Assert.Equal(10, targets);

            // The network callback is registered with Photon.
            var callbacks = (List<object>)typeof(PhotonNetwork).GetField("Targets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Contains(MimicNetworkSync.Instance, callbacks);

            // Captured voice becomes a clip on the next frame.
            VoiceSnippetManager.Instance.GetOrCreateBuffer("7656", "Ann").PushMonoFloat(
                TestWorld.Concat(TestWorld.Voiced(1.2f, 48000), TestWorld.Silence(1f, 48000)), 48000);
            // Pushing 1.2 s of voice and then 1 s of silence at 48 kHz ends an utterance, but no
            // clip exists until one frame is stepped.
            Assert.Equal(0, VoiceSnippetManager.Instance.TotalSnippetCount);
            UnityEngine.Engine.Step(UnityEngine.Engine.FrameTime);
            Assert.Equal(1, VoiceSnippetManager.Instance.TotalSnippetCount);

            TestWorld.SetConfig(dir, "Enabled", "false");
            TestWorld.SetConfig(dir, "MaxSnippetsPerPlayer", "5");
            // Starting again in the same folder reads the edited file instead of writing defaults.
            TestWorld.Start(dir);
            Assert.False(MimicConfig.Enabled.Value);
            Assert.Equal(5, MimicConfig.MaxSnippetsPerPlayer.Value);
        }
    }
}
