// The host's printout of what the mimic does as it happens: state and activity changes and voice lines.
using System;
using RepoMimicMod.Voice;
using UnityEngine;

namespace MimicHost
{
    public sealed class MimicObserver
    {
        private string _lastState;
        private string _lastActivity;
        private bool _wasPlaying;

        public void Poll()
        {
            Component mimic = GameWorld.MimicComponent("EnemyMimic");
            if (mimic == null) return;
            string state = GameWorld.Private<object>(mimic, "_state")?.ToString();
            if (state != _lastState)
            {
                Console.WriteLine($"[{Time.time,7:0.00}] mimic state: {_lastState ?? "-"} -> {state}");
                _lastState = state;
            }
            string activity = GameWorld.Private<object>(mimic, "_blendActivity")?.ToString();
            if (state == "BlendWithPlayers" && activity != _lastActivity)
            {
                Console.WriteLine($"[{Time.time,7:0.00}] mimic activity: {activity}");
                _lastActivity = activity;
            }
            Component emitter = GameWorld.MimicComponent("MimicVoiceEmitter");
            AudioSource source = emitter != null ? emitter.GetComponent<AudioSource>() : null;
            bool playing = source != null && source.isPlaying;
            if (playing && !_wasPlaying)
            {
                // The emitter names its clips MimicVoice_ID, or MimicVoiceGlitch_ID for a glitched line.
                string name = source.clip?.name ?? "";
                bool glitch = name.Contains("Glitch");
                // A clip name without a numeric suffix leaves clipId at 0, and the speaker is then
                // looked up under id 0.
                int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out int clipId);
                string speaker = VoiceSnippetManager.Instance.GetSnippetById(clipId)?.SpeakerName ?? "?";
                Console.WriteLine($"[{Time.time,7:0.00}] mimic voice line: {speaker}'s clip {clipId}, {source.clip?.length:0.00} s, pitch {source.pitch:0.00}{(glitch ? ", glitch" : "")}");
            }
            _wasPlaying = playing;
        }
    }
}
