// The host's printout of what the mimic does as it happens: state changes and voice lines.
using System;
using UnityEngine;

namespace MimicHost
{
    public sealed class MimicObserver
    {
        private string _lastState;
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
            Component emitter = GameWorld.MimicComponent("MimicVoiceEmitter");
            AudioSource source = emitter != null ? emitter.GetComponent<AudioSource>() : null;
            bool playing = source != null && source.isPlaying;
            if (playing && !_wasPlaying)
            {
                Console.WriteLine($"[{Time.time,7:0.00}] mimic voice line: {source.clip?.name} {source.clip?.length:0.00} s, pitch {source.pitch:0.00}");
            }
            _wasPlaying = playing;
        }
    }
}
