/*
 * Copies players' voice audio into per-speaker capture buffers from two directions. For the local
 * player, a Harmony postfix on PlayerVoiceChat.PhotonVoiceCreated adds a pass-through
 * post-processor matching the framed voice's sample type (float or short), and each outgoing frame
 * is pushed into the buffer returned by VoiceSnippetManager.Instance.GetOrCreateBuffer. For remote
 * teammates and TTS, a postfix on Start attaches a MimicAudioTap component to the voice and TTS
 * AudioSource objects, and Unity's OnAudioFilterRead pushes the played-back samples into the same
 * kind of buffer, keyed by the owning avatar. Config flags are read again on every frame, so
 * capture can be switched on or off while running.
 */
using System;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;
using RepoMimicMod.Reflection;

namespace RepoMimicMod.Voice
{
    /// <summary>
    /// Outgoing Photon voice processor for the LOCAL player's voice (float encoder path).
    /// Added via PlayerVoiceChat.PhotonVoiceCreated postfix → LocalVoice.AddPostProcessor.
    /// </summary>
    public sealed class MimicFloatVoiceProcessor : IProcessor<float>
    {
        /// <summary>
        /// Identity and format are fixed at construction, but the buffer is looked up on every
        /// Process call, so GetOrCreateBuffer recreates it after a clear and reapplies the current
        /// snippet settings each frame.
        /// </summary>
        private readonly string _steamId;
        private readonly string _speakerName;
        private readonly int _channels;
        private readonly int _sampleRate;

        public MimicFloatVoiceProcessor(string steamId, string speakerName, int channels, int sampleRate)
        {
            _steamId = steamId;
            _speakerName = speakerName;
            // A channel count of 1 or more keeps the downmix divisor positive, and a reported rate
            // below 8000 (including 0) becomes 8000 instead of being dropped by the buffer's
            // sampleRate <= 0 check.
            _channels = Math.Max(1, channels);
            _sampleRate = Math.Max(8000, sampleRate);
        }

        public float[] Process(float[] buf)
        {
            // Null or empty frames are skipped; the buffer itself downmixes to mono and resamples
            // to 16 kHz.
            if (MimicConfig.EnableVoiceCapture.Value && MimicConfig.CaptureLocalVoice.Value && buf != null && buf.Length > 0)
            {
                var buffer = VoiceSnippetManager.Instance.GetOrCreateBuffer(_steamId, _speakerName);
                buffer.PushInterleavedFloat(buf, _channels, _sampleRate);
            }
            // The transmitted frame is returned untouched, so capture never changes what teammates
            // hear.
            return buf; // Pass-through
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Outgoing Photon voice processor for the LOCAL player's voice (short PCM path).
    /// </summary>
    public sealed class MimicShortVoiceProcessor : IProcessor<short>
    {
        private readonly string _steamId;
        private readonly string _speakerName;
        private readonly int _channels;
        private readonly int _sampleRate;

        /// <summary>
        /// Same clamping as the float processor: at least 1 channel and at least 8000 Hz.
        /// </summary>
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
                // PushInterleavedShort downmixes all channels, so a multi-channel buffer is fine here.
                buffer.PushInterleavedShort(buf, _channels, _sampleRate);
            }
            // The same array is returned, so the outgoing stream is unchanged.
            return buf;
        }

        public void Dispose()
        {
        }
    }

    // REMOTE TEAMMATE INCOMING AUDIO CAPTURE

    /// <summary>
    /// Audio tap installed on PlayerVoiceChat's incoming AudioSource and TTS AudioSource.
    /// Pulls remote teammate output from OnAudioFilterRead.
    /// </summary>
    public sealed class MimicAudioTap : MonoBehaviour
    {
        /// <summary>
        /// The voice chat is kept so the owning avatar can be resolved on each audio callback, not
        /// cached at attach time.
        /// </summary>
        private PlayerVoiceChat _voiceChat;
        private bool _isTts;
        private int _outputSampleRate;

        public void Initialize(PlayerVoiceChat voiceChat, bool isTts)
        {
            _voiceChat = voiceChat;
            _isTts = isTts;
            // OnAudioFilterRead delivers samples at the mixer's output rate, so that rate is read
            // once here; 48000 is used when the setting reports 0.
            _outputSampleRate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
        }

        /// <summary>
        /// Unity calls this on the audio thread with the interleaved samples this GameObject's
        /// AudioSource is producing; the method only reads them, so playback is unaffected.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!MimicConfig.EnableVoiceCapture.Value) return;
            // TTS and ordinary voice taps are gated by separate flags, chosen by the isTts value
            // passed to Initialize.
            if (_isTts && !MimicConfig.CaptureTtsVoice.Value) return;
            if (!_isTts && !MimicConfig.CaptureRemoteVoice.Value) return;

            if (data == null || data.Length == 0 || _voiceChat == null) return;

            // Get the owning player avatar
            PlayerAvatar player = RepoReflection.Get<PlayerAvatar>(RepoReflection.PlayerVoiceChatAvatar, _voiceChat);
            if (player == null) return;

            // If it's the local player with general Photon Audio (non-TTS), skip it.
            // We already capture local voice cleanly from the Photon IProcessor.
            if (!_isTts && RepoReflection.IsPlayerLocal(player))
            {
                return;
            }

            // The Steam id and name are fetched on every callback; an empty id makes the manager
            // key the buffer by name instead.
            string steamId = RepoReflection.GetPlayerSteamId(player);
            string speakerName = RepoReflection.GetPlayerName(player);
            int outRate = _outputSampleRate > 0 ? _outputSampleRate : 48000;

            var buffer = VoiceSnippetManager.Instance.GetOrCreateBuffer(steamId, speakerName);
            // Unity's channel count is clamped to at least 1 before the buffer divides by it.
            buffer.PushInterleavedFloat(data, Math.Max(1, channels), outRate);
        }
    }

    /// <summary>
    /// Both postfixes run after PlayerVoiceChat's own methods: one adds outgoing processors when a
    /// Photon voice is created, the other adds incoming taps once the component starts.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat))]
    public static class VoiceCaptureHooks
    {
        // Patch PhotonVoiceCreated to attach the outgoing local post-processor
        [HarmonyPatch("PhotonVoiceCreated")]
        [HarmonyPostfix]
        private static void PhotonVoiceCreatedPostfix(PlayerVoiceChat __instance, PhotonVoiceCreatedParams _params)
        {
            // The flags are checked only when the voice is created, so a voice created while
            // capture is off never gets a processor; later toggles are still honoured per frame
            // inside the processor.
            if (!MimicConfig.EnableVoiceCapture.Value || !MimicConfig.CaptureLocalVoice.Value) return;
            if (__instance == null || _params.Voice == null) return;

            // When the reflected avatar field is null, the local avatar is used, since this path
            // only handles the outgoing local voice.
            PlayerAvatar avatar = RepoReflection.Get<PlayerAvatar>(RepoReflection.PlayerVoiceChatAvatar, __instance) ?? SemiFunc.PlayerAvatarLocal();
            string steamId = RepoReflection.GetPlayerSteamId(avatar);
            string name = RepoReflection.GetPlayerName(avatar);

            // Without a Steam id, local capture goes to a fixed "local" key instead of falling
            // through to a name-based key.
            if (string.IsNullOrEmpty(steamId))
            {
                steamId = "local";
            }

            // The processors need the voice's own channel count and rate to split interleaved
            // frames and resample correctly.
            int channels = _params.Voice.Info.Channels;
            int sampleRate = _params.Voice.Info.SamplingRate;

            // Only framed float or short voices receive a processor; any other voice type is left
            // uncaptured.
            if (_params.Voice is LocalVoiceFramed<float> floatVoice)
            {
                floatVoice.AddPostProcessor(new MimicFloatVoiceProcessor(steamId, name, channels, sampleRate));
            }
            else if (_params.Voice is LocalVoiceFramed<short> shortVoice)
            {
                shortVoice.AddPostProcessor(new MimicShortVoiceProcessor(steamId, name, channels, sampleRate));
            }
        }

        // PlayerVoiceChat.audioSource is private, so a postfix on Start wires the audio source taps.
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartPostfix(PlayerVoiceChat __instance)
        {
            EnsureAudioTaps(__instance);
        }

        /// <summary>
        /// Calling this more than once adds nothing new, because AttachTapIfMissing stops when a
        /// tap is already present.
        /// </summary>
        public static void EnsureAudioTaps(PlayerVoiceChat voiceChat)
        {
            if (voiceChat == null) return;

            // 1. Incoming (remote users) audio source tap
            AudioSource audioSource = RepoReflection.Get<AudioSource>(RepoReflection.PlayerVoiceChatAudioSource, voiceChat);
            // The incoming source is read through reflection; if it is not yet assigned, only the
            // TTS tap can be added.
            if (audioSource != null)
            {
                AttachTapIfMissing(audioSource.gameObject, voiceChat, false);
            }

            // 2. TTS audio source tap
            if (voiceChat.ttsAudioSource != null)
            {
                AttachTapIfMissing(voiceChat.ttsAudioSource.gameObject, voiceChat, true);
            }
        }

        /// <summary>
        /// At most one tap per GameObject: if the voice and TTS sources shared an object, the first
        /// call (isTts false) would decide how it is gated.
        /// </summary>
        private static void AttachTapIfMissing(GameObject target, PlayerVoiceChat voiceChat, bool isTts)
        {
            if (target == null) return;

            var taps = target.GetComponents<MimicAudioTap>();
            foreach (var t in taps)
            {
                if (t != null)
                {
                    return; // Tap already exists
                }
            }

            // Initialize must follow AddComponent immediately; until it runs, _voiceChat is null
            // and OnAudioFilterRead returns early.
            var tap = target.AddComponent<MimicAudioTap>();
            tap.Initialize(voiceChat, isTts);
        }
    }
}
