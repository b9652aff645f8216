// Stand-in for players speaking in the game: microphone frames, remote voices and TTS.
using System.Collections.Generic;
using System.Linq;
using Photon.Voice;
using UnityEngine;

public static partial class GameWorld
{
    /// <summary>What each local microphone has still to deliver, and the time not yet turned into frames.</summary>
    private static readonly Dictionary<LocalVoiceFramed<float>, Queue<float>> MicQueues = new Dictionary<LocalVoiceFramed<float>, Queue<float>>();
    private static readonly Dictionary<LocalVoiceFramed<float>, double> MicCarry = new Dictionary<LocalVoiceFramed<float>, double>();

    /// <summary>
    /// A player speaks: the local player's microphone through its Photon voice in 20 ms frames as
    /// game time passes (silent frames once the words are out, as a transmitting recorder sends),
    /// another player's voice through their voice AudioSource, TTS through the TTS AudioSource.
    /// </summary>
    public static void Speak(string name, float[] samples, int sampleRate, bool tts)
    {
        PlayerAvatar player = FindPlayer(name);
        if (!tts && LocalVoices.TryGetValue(player, out LocalVoiceFramed<float> voice))
        {
            if (!MicQueues.TryGetValue(voice, out Queue<float> queue)) MicQueues[voice] = queue = new Queue<float>();
            foreach (float s in AudioSource.Resample(samples, sampleRate, voice.Info.SamplingRate)) queue.Enqueue(s);
            Engine.BeforeUpdate -= PumpMicrophones;
            Engine.BeforeUpdate += PumpMicrophones;
            return;
        }
        AudioSource source = tts ? player.voiceChat.ttsAudioSource : player.voiceChat.audioSource;
        source.Feed(samples, sampleRate);
    }

    /// <summary>Each frame, every local microphone pushes the 20 ms frames that fit in the time that passed.</summary>
    private static void PumpMicrophones()
    {
        foreach (LocalVoiceFramed<float> stale in MicQueues.Keys.Where(v => !LocalVoices.ContainsValue(v)).ToList())
        {
            MicQueues.Remove(stale);
            MicCarry.Remove(stale);
        }
        foreach (var (voice, queue) in MicQueues)
        {
            int frame = voice.Info.SamplingRate / 50;
            MicCarry.TryGetValue(voice, out double carry);
            carry += Time.deltaTime * voice.Info.SamplingRate;
            for (; carry >= frame; carry -= frame)
            {
                var chunk = new float[frame];
                for (int i = 0; i < frame && queue.Count > 0; i++) chunk[i] = queue.Dequeue();
                voice.PushData(chunk);
            }
            MicCarry[voice] = carry;
        }
    }
}
