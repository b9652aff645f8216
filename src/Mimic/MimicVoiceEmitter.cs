/*
 * Plays the mimic's stolen voice lines. MimicPrefabFactory adds it beside EnemyMimic; EnemyMimic
 * plays lines on the master and MimicNetworkSync plays the same lines on clients. It owns one
 * AudioSource, turns each clip's samples into an AudioClip kept per clip ID, copies the disguised
 * player's voice spatial settings so the line sounds like it comes from that player, and reports
 * how loud the line is right now so MimicVisualController can move the jaw.
 */
using System.Collections.Generic;
using RepoMimicMod.Reflection;
using RepoMimicMod.Voice;
using UnityEngine;

namespace RepoMimicMod.Mimic
{
    /// <summary>
    /// Everything is set up in Awake, so a copy made by Instantiate builds its own source lookup
    /// and clip cache instead of sharing the template's.
    /// </summary>
    public sealed class MimicVoiceEmitter : MonoBehaviour
    {
        /// <summary>
        /// Scales the RMS around the playback position into CurrentLoudness. Clips are normalised
        /// to about 0.26 RMS by the capture buffer, so normal speech reads about 0.2 to 0.45.
        /// </summary>
        private const float LoudnessScale = 1.2f;
        /// <summary>
        /// The loudness window is 50 ms of the playing clip, centred on the playback position.
        /// </summary>
        private const float LoudnessWindowSeconds = 0.05f;

        private AudioSource _audioSource;
        private Dictionary<int, AudioClip> _clips;
        /// <summary>
        /// A glitched line gets its own clip, made fresh for each play and destroyed when the next
        /// glitched line replaces it, so the clean clip in the cache is never altered.
        /// </summary>
        private AudioClip _glitchClip;
        /// <summary>
        /// The samples behind the clip now playing, read by CurrentLoudness.
        /// </summary>
        private float[] _playingSamples;
        private int _playingSampleRate;

        /// <summary>
        /// True while the AudioSource plays a line; false once it ends or StopVoice is called.
        /// </summary>
        public bool IsPlaying => _audioSource != null && _playingSamples != null && _audioSource.isPlaying;

        /// <summary>
        /// RMS of the playing samples around the current playback position, times 1.2 and capped at
        /// 1; 0 when nothing plays.
        /// </summary>
        public float CurrentLoudness
        {
            get
            {
                if (!IsPlaying)
                {
                    return 0f;
                }

                int length = _playingSamples.Length;
                int window = Mathf.Max(16, Mathf.RoundToInt(_playingSampleRate * LoudnessWindowSeconds));
                int position = Mathf.Clamp(_audioSource.timeSamples, 0, length);
                int start = Mathf.Max(0, position - window / 2);
                int end = Mathf.Min(length, start + window);
                if (end <= start)
                {
                    return 0f;
                }

                float sumSq = 0f;
                for (int i = start; i < end; i++)
                {
                    float s = _playingSamples[i];
                    sumSq += s * s;
                }

                float rms = Mathf.Sqrt(sumSq / (end - start));
                return Mathf.Clamp01(rms * LoudnessScale);
            }
        }

        private void Awake()
        {
            _clips = new Dictionary<int, AudioClip>();
            _glitchClip = null;
            _playingSamples = null;
            EnsureAudioSource();
        }

        private void OnDestroy()
        {
            StopVoice();
            if (_clips != null)
            {
                foreach (AudioClip clip in _clips.Values)
                {
                    if (clip != null)
                    {
                        Destroy(clip);
                    }
                }
                _clips.Clear();
            }

            if (_glitchClip != null)
            {
                Destroy(_glitchClip);
                _glitchClip = null;
            }
        }

        /// <summary>
        /// Starts the line at once, cutting off any line still playing. A clean line reuses the
        /// clip cached under the snippet's ID; a distorted line plays a copy of the samples with a
        /// few short stutters and drop-outs written into it. Snippets without samples or rate are
        /// ignored.
        /// </summary>
        public void PlaySnippet(VoiceSnippet snippet, float pitch, bool distorted)
        {
            if (snippet == null || snippet.Samples == null || snippet.Samples.Length == 0 || snippet.SampleRate <= 0)
            {
                return;
            }

            EnsureAudioSource();
            if (_clips == null)
            {
                _clips = new Dictionary<int, AudioClip>();
            }

            _audioSource.Stop();

            float[] samples;
            AudioClip clip;
            if (distorted)
            {
                samples = ApplySubtleGlitch(snippet.Samples, snippet.SampleRate);
                if (_glitchClip != null)
                {
                    Destroy(_glitchClip);
                }
                _glitchClip = CreateClip("MimicVoiceGlitch_" + snippet.ClipId, samples, snippet.SampleRate);
                clip = _glitchClip;
            }
            else
            {
                samples = snippet.Samples;
                if (!_clips.TryGetValue(snippet.ClipId, out clip) || clip == null)
                {
                    clip = CreateClip("MimicVoice_" + snippet.ClipId, samples, snippet.SampleRate);
                    _clips[snippet.ClipId] = clip;
                }
            }

            _playingSamples = samples;
            _playingSampleRate = snippet.SampleRate;
            _audioSource.clip = clip;
            _audioSource.pitch = pitch;
            _audioSource.Play();
        }

        /// <summary>
        /// Copies the spatial settings of the player's voice AudioSource, reached through the
        /// reflected voiceChat and audioSource fields. When either is missing, the current settings
        /// stay.
        /// </summary>
        public void ConfigureFromPlayerVoice(PlayerAvatar player)
        {
            if (player == null)
            {
                return;
            }

            EnsureAudioSource();
            PlayerVoiceChat voiceChat = RepoReflection.Get<PlayerVoiceChat>(RepoReflection.PlayerAvatarVoiceChat, player, null);
            AudioSource source = voiceChat != null ? RepoReflection.Get<AudioSource>(RepoReflection.PlayerVoiceChatAudioSource, voiceChat, null) : null;
            if (source == null)
            {
                return;
            }

            _audioSource.spatialBlend = source.spatialBlend;
            _audioSource.minDistance = source.minDistance;
            _audioSource.maxDistance = source.maxDistance;
            _audioSource.rolloffMode = source.rolloffMode;
            _audioSource.dopplerLevel = source.dopplerLevel;
            _audioSource.volume = source.volume;
        }

        /// <summary>
        /// Stops the line at once; IsPlaying is false and CurrentLoudness 0 afterwards.
        /// </summary>
        public void StopVoice()
        {
            if (_audioSource != null)
            {
                _audioSource.Stop();
            }
            _playingSamples = null;
        }

        /// <summary>
        /// Uses an AudioSource already on the object, or adds one set up for fully 3D, one-shot
        /// playback.
        /// </summary>
        private void EnsureAudioSource()
        {
            if (_audioSource != null)
            {
                return;
            }

            _audioSource = GetComponent<AudioSource>();
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
                _audioSource.spatialBlend = 1f;
            }

            _audioSource.playOnAwake = false;
            _audioSource.loop = false;
        }

        private static AudioClip CreateClip(string name, float[] samples, int sampleRate)
        {
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Returns a copy of the samples with two or three glitches, each 30 to 60 ms long and
        /// placed between 10% and 90% of the line: either a stutter, which repeats the segment just
        /// before it, or a drop-out to silence. Each glitch fades in and out over 4 ms so it does
        /// not click. Lines too short to hold a glitch come back unchanged.
        /// </summary>
        private static float[] ApplySubtleGlitch(float[] source, int sampleRate)
        {
            float[] output = (float[])source.Clone();
            int length = source.Length;
            int fade = Mathf.Max(1, sampleRate / 250);
            int glitches = Random.Range(2, 4);
            for (int g = 0; g < glitches; g++)
            {
                int segment = Mathf.RoundToInt(sampleRate * Random.Range(0.03f, 0.06f));
                int first = Mathf.Max(segment, Mathf.RoundToInt(length * 0.1f));
                int last = Mathf.RoundToInt(length * 0.9f) - segment;
                if (segment <= 2 * fade || last <= first)
                {
                    break;
                }

                int position = Random.Range(first, last);
                bool stutter = Random.value < 0.5f;
                for (int i = 0; i < segment; i++)
                {
                    float weight = Mathf.Min(1f, Mathf.Min(i, segment - 1 - i) / (float)fade);
                    float replacement = stutter ? source[position - segment + i] : 0f;
                    output[position + i] = Mathf.Lerp(output[position + i], replacement, weight);
                }
            }

            return output;
        }
    }
}
