// Stand-in for what the game does to the mimic in a level (hurt, stun, leave, a noise), players moving, and what the host reads back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Voice;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class GameWorld
{
    public static T Private<T>(object target, string field) =>
        target == null ? default : (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(target);

    public static Component MimicComponent(string typeName) =>
        Mimic == null ? null : Mimic.GetComponentsInChildren<MonoBehaviour>(true).FirstOrDefault(c => c.GetType().Name == typeName);

    public static void HurtMimic(int damage) => Mimic?.GetComponentInChildren<EnemyHealth>(true)?.Hurt(damage, Vector3.forward);

    public static void StunMimic(float seconds) => Mimic?.GetComponentInChildren<EnemyStateStunned>(true)?.Set(seconds);

    /// <summary>A loud noise at the point, heard by the enemies within 15 metres, as the game's noises reach them.</summary>
    public static void Noise(float x, float z) => EnemyDirector.instance?.SetInvestigate(new Vector3(x, 0f, z), 15f);

    /// <summary>A player walks to the point and turns to face the angle (degrees from +z, clockwise).</summary>
    public static void Move(string name, float x, float z, float angle) =>
        FindPlayer(name).transform.SetPositionAndRotation(new Vector3(x, 0f, z), Quaternion.Euler(0f, angle, 0f));

    /// <summary>The game tells the enemies to leave the level.</summary>
    public static void ForceLeave()
    {
        if (Mimic != null) Mimic.forceLeave = true;
    }

    /// <summary>What the mimic's own AudioSource played, at the output rate.</summary>
    public static float[] MimicPlayedAudio(out int sampleRate)
    {
        sampleRate = AudioSettings.outputSampleRate;
        Component emitter = MimicComponent("MimicVoiceEmitter");
        AudioSource source = emitter != null ? emitter.GetComponent<AudioSource>() : null;
        return source != null ? source.Played.ToArray() : new float[0];
    }

    /// <summary>The clips per speaker, players and valuables, then the mimic's state, activity, disguise and name tag.</summary>
    public static List<string> Status()
    {
        var lines = new List<string>();
        Type managerType = Type.GetType("RepoMimicMod.Voice.VoiceSnippetManager, RepoMimicMod");
        object manager = managerType?.GetProperty("Instance")?.GetValue(null);
        var snippets = Private<System.Collections.IEnumerable>(manager, "_allSnippets")?.Cast<object>().ToList() ?? new List<object>();
        foreach (PlayerAvatar p in Players)
        {
            var own = snippets.Where(s => (string)s.GetType().GetProperty("SpeakerSteamId").GetValue(s) == p.steamID).ToList();
            var seconds = own.Select(s => (float)s.GetType().GetProperty("DurationSeconds").GetValue(s)).ToList();
            var quality = own.Select(s => (float)s.GetType().GetProperty("QualityScore").GetValue(s)).ToList();
            lines.Add($"clips {p.playerName}: {own.Count}" + (own.Count > 0
                ? $" ({string.Join(", ", seconds.Select(x => x.ToString("0.00")))} s; quality {string.Join(", ", quality.Select(x => x.ToString("0.00")))})"
                : ""));
        }
        lines.Add("players: " + string.Join(", ", Players.Select(p => $"{p.playerName} at {p.transform.position} facing {p.transform.rotation.eulerAngles.y:0}")));
        if (ValuableDirector.instance != null)
            lines.Add("valuables: " + string.Join(", ", ValuableDirector.instance.valuableList.Select(v => $"{v.name} {v.dollarValueCurrent:0}")));
        Component mimic = MimicComponent("EnemyMimic");
        if (mimic == null)
        {
            lines.Add("mimic: none");
            return lines;
        }
        PlayerAvatar disguise = Private<PlayerAvatar>(mimic, "_disguisePlayer");
        Component visuals = MimicComponent("MimicVisualController");
        var nameText = Private<TMPro.TextMeshProUGUI>(visuals, "_nameplateText");
        bool rig = visuals != null && visuals.transform.Find("MimicPlayerRig") != null;
        lines.Add($"mimic: {(mimic.gameObject.activeInHierarchy ? "spawned" : "despawned")}, state {Private<object>(mimic, "_state")}, activity {Private<object>(mimic, "_blendActivity")}, " +
                  $"disguise {(disguise != null ? disguise.playerName : "none")}, rig {(rig ? "cloned" : "none")}, at {mimic.transform.position}");
        bool tagShown = nameText != null && nameText.isActiveAndEnabled && nameText.color.a > 0f;
        lines.Add($"mimic name tag: {(tagShown ? "shown" : "hidden")}, '{nameText?.text ?? ""}', alpha {nameText?.color.a ?? 0f:0.00}");
        var health = mimic.GetComponent<EnemyHealth>();
        if (health != null) lines.Add($"mimic health: {health.healthCurrent}");
        return lines;
    }
}
