/*
 * Feeds every player's voice audio into per-speaker capture buffers held by VoiceSnippetManager.
 * Outgoing local microphone audio is tapped by a post-processor added to the Photon local voice
 * when PlayerVoiceChat creates it. Remote voices and text-to-speech are tapped by a MimicAudioTap
 * component added to the playback AudioSource objects on Start. Every path ends in a push to a
 * buffer keyed by Steam ID and returns or leaves the audio unchanged, so capture never alters what
 * players hear or send. Config flags are read on every call, so toggling them takes effect without
 * hooking again.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using System;
using RepoMimicMod.Reflection;
using UnityEngine;

namespace RepoMimicMod.Voice
{
    /// <summary>
    /// Post-processor for float-sample local voice; Process hands back the same array it received,
    /// so the outgoing stream is untouched.
    /// </summary>
    public sealed class MimicFloatVoiceProcessor : IProcessor<float>
    {
        private readonly string _steamId;
        private readonly string _speakerName;
        private readonly int _channels;
        private readonly int _sampleRate;

        public MimicFloatVoiceProcessor(string steamId, string speakerName, int channels, int sampleRate)
        {
            _steamId = steamId;
            _speakerName = speakerName;
            // Clamped so a zero or negative channel count cannot reach the buffer's downmix
            // division, and any rate below 8000 Hz is treated as 8000.
            _channels = Math.Max(1, channels);
            _sampleRate = Math.Max(8000, sampleRate);
        }

        public float[] Process(float[] buf)
        {
            if (MimicConfig.EnableVoiceCapture.Value && MimicConfig.CaptureLocalVoice.Value && buf != null && buf.Length > 0)
            {
                // Looked up on every call rather than cached, so a buffer recreated after ClearAll
                // is used and GetOrCreateBuffer re-applies the current snippet settings.
                var buffer = VoiceSnippetManager.Instance.GetOrCreateBuffer(_steamId, _speakerName);
                buffer.PushInterleavedFloat(buf, _channels, _sampleRate);
            }
            return buf;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Same as the float processor for 16-bit frames; PushInterleavedShort scales samples to the -1..1
    /// float range and averages the channels.
    /// </summary>
    public sealed class MimicShortVoiceProcessor : IProcessor<short>
    {
        private readonly string _steamId;
        private readonly string _speakerName;
        private readonly int _channels;
        private readonly int _sampleRate;

        public MimicShortVoiceProcessor(string steamId, string speakerName, int channels, int sampleRate)
        {
            _steamId = steamId;
            _speakerName = speakerName;
            _channels = Math.Max(1, channels);
            _sampleRate = Math.Max(8000, sampleRate);
        }

        public short[] Process(short[] buf)
        {
            if (MimicConfig.EnableVoiceCapture.Value && MimicConfig.CaptureLocalVoice.Value && buf != null && buf.Length > 0)
            {
                var buffer = VoiceSnippetManager.Instance.GetOrCreateBuffer(_steamId, _speakerName);
                buffer.PushInterleavedShort(buf, _channels, _sampleRate);
            }
            return buf;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Unity calls OnAudioFilterRead on its audio thread with the interleaved samples this
    /// GameObject's audio is playing; they are forwarded to the speaker's buffer without
    /// modification.
    /// </summary>
    public sealed class MimicAudioTap : MonoBehaviour
    {
        private PlayerVoiceChat _voiceChat;
        private bool _isTts;
        private int _outputSampleRate;

        public void Initialize(PlayerVoiceChat voiceChat, bool isTts)
        {
            _voiceChat = voiceChat;
            _isTts = isTts;
            // Read once in Initialize instead of inside the audio callback; 48000 is used if Unity
            // reports zero.
            _outputSampleRate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!MimicConfig.EnableVoiceCapture.Value) return;
            if (_isTts && !MimicConfig.CaptureTtsVoice.Value) return;
            if (!_isTts && !MimicConfig.CaptureRemoteVoice.Value) return;
            if (data == null || data.Length == 0 || _voiceChat == null) return;

            var avatar = RepoReflection.Get<PlayerAvatar?>(RepoReflection.PlayerVoiceChatAvatar, _voiceChat);
            if (avatar == null) return;
            // Voice taps skip the local player, whose microphone is already captured by the Photon
            // post-processor; TTS taps capture every player, including the local one.
            if (!_isTts && RepoReflection.IsPlayerLocal(avatar)) return;

            string steamId = RepoReflection.GetPlayerSteamId(avatar);
            string name = RepoReflection.GetPlayerName(avatar);
            int sampleRate = _outputSampleRate > 0 ? _outputSampleRate : 48000;

            var buffer = VoiceSnippetManager.Instance.GetOrCreateBuffer(steamId, name, _isTts);
            buffer.PushInterleavedFloat(data, Math.Max(1, channels), sampleRate);
        }
    }

    [HarmonyPatch(typeof(PlayerVoiceChat))]
    public static class VoiceCaptureHooks
    {
        [HarmonyPatch("PhotonVoiceCreated")]
        [HarmonyPostfix]
        private static void PhotonVoiceCreatedPostfix(PlayerVoiceChat __instance, PhotonVoiceCreatedParams _params)
        {
            if (!MimicConfig.EnableVoiceCapture.Value || !MimicConfig.CaptureLocalVoice.Value) return;
            if (__instance == null || _params.Voice == null) return;

            // Falls back to the local avatar when the voice chat has no avatar linked yet.
            PlayerAvatar? avatar = RepoReflection.Get<PlayerAvatar?>(RepoReflection.PlayerVoiceChatAvatar, __instance) ?? SemiFunc.PlayerAvatarLocal();
            string steamId = RepoReflection.GetPlayerSteamId(avatar);
            string speakerName = RepoReflection.GetPlayerName(avatar);
            if (string.IsNullOrEmpty(steamId))
            {
                // A missing Steam ID becomes "local" so this buffer does not fall back to the
                // name-based key GetOrCreateBuffer uses for empty IDs.
                steamId = "local";
            }

            var info = _params.Voice.Info;
            int channels = info.Channels;
            int sampleRate = info.SamplingRate;

            // Only float and short framed voices get a processor; voices of any other sample type
            // are not captured.
            if (_params.Voice is LocalVoiceFramed<float> framedFloat)
            {
                framedFloat.AddPostProcessor(new MimicFloatVoiceProcessor(steamId, speakerName, channels, sampleRate));
            }
            else if (_params.Voice is LocalVoiceFramed<short> framedShort)
            {
                framedShort.AddPostProcessor(new MimicShortVoiceProcessor(steamId, speakerName, channels, sampleRate));
            }
        }

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPostfix(PlayerVoiceChat __instance)
        {
            EnsureAudioTaps(__instance);
        }

        /// <summary>
        /// Idempotent, because AttachTapIfMissing adds at most one tap per GameObject.
        /// </summary>
        public static void EnsureAudioTaps(PlayerVoiceChat voiceChat)
        {
            if (voiceChat == null) return;

            AudioSource? primarySource = RepoReflection.Get<AudioSource?>(RepoReflection.PlayerVoiceChatAudioSource, voiceChat);
            if (primarySource != null)
            {
                AttachTapIfMissing(primarySource.gameObject, voiceChat, false);
            }

            if (voiceChat.ttsAudioSource != null)
            {
                AttachTapIfMissing(voiceChat.ttsAudioSource.gameObject, voiceChat, true);
            }
        }

        private static void AttachTapIfMissing(GameObject target, PlayerVoiceChat voiceChat, bool isTts)
        {
            if (target == null) return;

            // Skip if a tap is already attached to this object
            foreach (var existing in target.GetComponents<MimicAudioTap>())
            {
                if (existing != null)
                {
                    return;
                }
            }

            // If the voice and TTS sources share one GameObject, only the first tap, the non-TTS
            // one, is attached.
            var tap = target.AddComponent<MimicAudioTap>();
            tap.Initialize(voiceChat, isTts);
        }
    }
}
