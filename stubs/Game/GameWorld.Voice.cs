// Stand-in for players speaking in the game: microphone frames, remote voices and TTS.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Voice;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class GameWorld
{
    /// <summary>
    /// A player speaks: the local player's microphone through its Photon voice in 20 ms frames,
    /// another player's voice through their voice AudioSource, TTS through the TTS AudioSource.
    /// </summary>
    public static void Speak(string name, float[] samples, int sampleRate, bool tts)
    {
        PlayerAvatar player = FindPlayer(name);
        if (!tts && LocalVoices.TryGetValue(player, out LocalVoiceFramed<float> voice))
        {
            float[] mic = Resample(samples, sampleRate, voice.Info.SamplingRate);
            int frame = voice.Info.SamplingRate / 50;
            for (int i = 0; i < mic.Length; i += frame)
            {
                var chunk = new float[frame];
                Array.Copy(mic, i, chunk, 0, Math.Min(frame, mic.Length - i));
                voice.PushData(chunk);
            }
            return;
        }
        AudioSource source = tts ? player.voiceChat.ttsAudioSource : player.voiceChat.audioSource;
        source.Feed(samples, sampleRate);
    }

    private static float[] Resample(float[] samples, int from, int to)
    {
        if (from == to) return samples;
        var output = new float[(int)((long)samples.Length * to / from)];
        for (int i = 0; i < output.Length; i++)
        {
            double src = (double)i * from / to;
            int a = (int)src;
            int b = Math.Min(a + 1, samples.Length - 1);
            output[i] = (float)(samples[a] + (samples[b] - samples[a]) * (src - a));
        }
        return output;
    }
}
