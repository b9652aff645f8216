using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using RepoMimicMod;
using RepoMimicMod.Network;
using RepoMimicMod.Prefab;
using RepoMimicMod.Voice;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoMimicMod.Tests
{
    /// <summary>
    /// Starts the game and the plug-in as a fresh process would: the mod's statics, Harmony, the
    /// scene, the room and the content are reset first, then the chainloader starts the plug-in.
    /// </summary>
    public static class TestWorld
    {
        public static readonly List<string> Log = new List<string>();

        /// <summary>Every test starts from the same random state, whatever ran before it.</summary>
        public const int Seed = 12345;

        public static string NewGameDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mimic-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string ConfigPath(string dir) => Path.Combine(dir, "BepInEx", "config", MimicPlugin.PluginGuid + ".cfg");

        /// <summary>Writes one setting into the cfg file as a user would, before the next start.</summary>
        public static void SetConfig(string dir, string key, string value)
        {
            string path = ConfigPath(dir);
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " =")) lines[i] = $"{key} = {value}";
            File.WriteAllLines(path, lines);
        }

        public static void Reset()
        {
            new Harmony(MimicPlugin.PluginGuid).UnpatchAll(MimicPlugin.PluginGuid);
            MimicNetworkSync.Instance.Unregister();
            MimicNetworkSync.Instance.ClearSessionCaches();
            VoiceSnippetManager.Instance.ClearAll();
            foreach (FieldInfo f in typeof(MimicPrefabFactory).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            Engine.Reset();
            UnityEngine.Random.InitState(Seed);
            Chainloader.Reset();
            PhotonNetwork.Reset();
            GameWorld.Reset();
            Log.Clear();
            ManualLogSource.Sink = Log.Add;
            UnityEngine.Debug.Sink = Log.Add;
        }

        /// <summary>Resets, then starts the game and the plug-in in the given game folder (a new one by default).</summary>
        public static string Start(string dir = null, bool repoLib = false, Action<string> beforeStart = null)
        {
            Reset();
            dir ??= NewGameDir();
            beforeStart?.Invoke(dir);
            GameWorld.StartGame(dir, repoLib);
            Engine.Step(1f / 60f);
            return dir;
        }

        /// <summary>A tone with a slow vibrato and syllable-like amplitude, as voiced speech.</summary>
        public static float[] Voiced(float seconds, int rate, float freq = 180f, float amp = 0.3f)
        {
            var s = new float[(int)(seconds * rate)];
            for (int i = 0; i < s.Length; i++)
            {
                float t = (float)i / rate;
                float env = 0.6f + 0.4f * MathF.Sin(2f * MathF.PI * 4f * t);
                float f = freq * (1f + 0.03f * MathF.Sin(2f * MathF.PI * 5f * t));
                s[i] = amp * env * (MathF.Sin(2f * MathF.PI * f * t) + 0.5f * MathF.Sin(4f * MathF.PI * f * t) + 0.25f * MathF.Sin(6f * MathF.PI * f * t)) / 1.75f;
            }
            return s;
        }

        public static float[] Silence(float seconds, int rate) => new float[(int)(seconds * rate)];

        public static float[] Noise(float seconds, int rate, float amp, int seed = 7)
        {
            var rng = new System.Random(seed);
            var s = new float[(int)(seconds * rate)];
            for (int i = 0; i < s.Length; i++) s[i] = amp * (float)(rng.NextDouble() * 2 - 1);
            return s;
        }

        public static float[] Concat(params float[][] parts)
        {
            var all = new List<float>();
            foreach (var p in parts) all.AddRange(p);
            return all.ToArray();
        }
    }
}
