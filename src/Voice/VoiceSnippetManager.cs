/*
 * Keeps the per-speaker capture buffers and the library of finished voice clips, and chooses clips
 * for playback. Capture callbacks reach buffers through GetOrCreateBuffer under a lock, while
 * TickMainThread drains each buffer's finished utterances into VoiceSnippet objects. Clips are
 * indexed three ways: per speaker, by clip ID, and in one flat list. StoreSnippet and ClearAll
 * keep these indexes in step, and StoreSnippet evicts one clip whenever a speaker reaches the
 * configured cap. SelectBestSnippet picks a clip by a weighted random draw that favours quality
 * and clips not played recently, and stamps the chosen clip's play time.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoMimicMod.Voice
{
    /// <summary>
    /// Fixed clip data plus a settable LastPlayedRealtime that drives both selection weighting and
    /// eviction.
    /// </summary>
    public sealed class VoiceSnippet
    {
        public int ClipId { get; }
        public string SpeakerSteamId { get; }
        public string SpeakerName { get; }
        public int SampleRate { get; }
        public float[] Samples { get; }
        public float DurationSeconds { get; }
        public float QualityScore { get; }
        public float CapturedRealtime { get; }
        public float LastPlayedRealtime { get; set; }

        public VoiceSnippet(int clipId, string speakerSteamId, string speakerName, int sampleRate, float[] samples, float qualityScore, float capturedRealtime)
        {
            ClipId = clipId;
            SpeakerSteamId = speakerSteamId ?? string.Empty;
            SpeakerName = string.IsNullOrEmpty(speakerName) ? "Teammate" : speakerName;
            SampleRate = sampleRate;
            Samples = samples;
            // For example, 32000 samples at 16000 Hz gives 2.0 seconds.
            DurationSeconds = samples != null && sampleRate > 0 ? (float)samples.Length / sampleRate : 0f;
            QualityScore = qualityScore;
            CapturedRealtime = capturedRealtime;
            // Starts far in the past so a new clip counts as never played: selection gives it the
            // full recency factor, and eviction adds no played penalty, because that penalty
            // requires a value above 0.
            LastPlayedRealtime = -9999f;
        }
    }

    public sealed class VoiceSnippetManager
    {
        /// <summary>
        /// The only instance, since the constructor is private.
        /// </summary>
        public static VoiceSnippetManager Instance { get; } = new VoiceSnippetManager();

        private readonly object _buffersLock = new object();
        private readonly Dictionary<string, PlayerVoiceCaptureBuffer> _captureBuffers = new Dictionary<string, PlayerVoiceCaptureBuffer>();

        private readonly Dictionary<string, List<VoiceSnippet>> _snippetsBySteamId = new Dictionary<string, List<VoiceSnippet>>();
        private readonly Dictionary<int, VoiceSnippet> _snippetsById = new Dictionary<int, VoiceSnippet>();
        private readonly List<VoiceSnippet> _allSnippets = new List<VoiceSnippet>();
        private int _nextClipId = 1;
        private readonly System.Random _rng = new System.Random();

        private VoiceSnippetManager()
        {
        }

        public PlayerVoiceCaptureBuffer GetOrCreateBuffer(string steamId, string speakerName, bool tts = false)
        {
            // Players without a Steam ID share a buffer keyed by display name; the "name:" prefix
            // keeps these keys apart from Steam IDs. A speaker's TTS gets its own buffer (its clips
            // are still stored under the speaker's key), since it plays while the voice stream runs
            // and the two streams must not interleave in one utterance.
            string key = string.IsNullOrEmpty(steamId) ? "name:" + speakerName : steamId;
            string bufferKey = tts ? key + "#tts" : key;
            lock (_buffersLock)
            {
                if (!_captureBuffers.TryGetValue(bufferKey, out var buffer))
                {
                    buffer = new PlayerVoiceCaptureBuffer(key, speakerName);
                    _captureBuffers[bufferKey] = buffer;
                }
                else
                {
                    buffer.UpdateSpeakerName(speakerName);
                }

                // Settings are re-applied on every lookup, which happens on every audio callback,
                // so config changes reach buffers before the next tick.
                buffer.Configure(
                    MimicConfig.MinSnippetSeconds.Value,
                    MimicConfig.MaxSnippetSeconds.Value,
                    MimicConfig.SpeechThresholdRms.Value
                );
                return buffer;
            }
        }

        public void TickMainThread()
        {
            // The buffers are copied under the lock and processed outside it, so the dictionary
            // lock is held only for the copy while audio callbacks keep adding buffers.
            List<PlayerVoiceCaptureBuffer> buffers;
            lock (_buffersLock)
            {
                if (_captureBuffers.Count == 0) return;
                buffers = new List<PlayerVoiceCaptureBuffer>(_captureBuffers.Values);
            }

            float now = Time.realtimeSinceStartup;
            int maxPerPlayer = Math.Max(1, MimicConfig.MaxSnippetsPerPlayer.Value);
            for (int i = 0; i < buffers.Count; i++)
            {
                var buffer = buffers[i];
                buffer.Configure(
                    MimicConfig.MinSnippetSeconds.Value,
                    MimicConfig.MaxSnippetSeconds.Value,
                    MimicConfig.SpeechThresholdRms.Value
                );

                List<CompletedSnippetData>? completed = buffer.DrainCompleted();
                if (completed == null) continue;

                for (int j = 0; j < completed.Count; j++)
                {
                    var item = completed[j];
                    // All clips drained in one tick share the same capture time, now.
                    var snippet = new VoiceSnippet(
                        GenerateUniqueClipId(),
                        buffer.SpeakerSteamId,
                        buffer.SpeakerName,
                        item.SampleRate,
                        item.Samples,
                        item.QualityScore,
                        now);

                    StoreSnippet(snippet, maxPerPlayer);
                }
            }
        }

        /// <summary>
        /// Stores a clip under its given ID with quality fixed at 1.0; an ID already stored is
        /// ignored, so a repeated delivery does not duplicate it.
        /// </summary>
        public void RegisterRemoteSnippet(int clipId, string speakerSteamId, string speakerName, int sampleRate, float[] samples)
        {
            if (samples == null || samples.Length == 0 || sampleRate <= 0) return;
            if (_snippetsById.ContainsKey(clipId)) return;

            var snippet = new VoiceSnippet(clipId, speakerSteamId, speakerName, sampleRate, samples, 1.0f, Time.realtimeSinceStartup);
            StoreSnippet(snippet, Math.Max(1, MimicConfig.MaxSnippetsPerPlayer.Value));
        }

        public VoiceSnippet? GetSnippetById(int clipId)
        {
            _snippetsById.TryGetValue(clipId, out var snippet);
            return snippet;
        }

        public VoiceSnippet? SelectBestSnippet(string? preferredSteamId, bool allowFallback = true)
        {
            float now = Time.realtimeSinceStartup;
            // The preferred speaker's clips are used whenever any exist; the pool of all speakers
            // is used only when that speaker has none and fallback is allowed.
            if (!string.IsNullOrEmpty(preferredSteamId) &&
                _snippetsBySteamId.TryGetValue(preferredSteamId!, out var forSpeaker) &&
                forSpeaker.Count > 0)
            {
                return PickWeightedSnippet(forSpeaker, now);
            }

            if (allowFallback && _allSnippets.Count > 0)
            {
                return PickWeightedSnippet(_allSnippets, now);
            }

            return null;
        }

        public int TotalSnippetCount => _allSnippets.Count;

        /// <summary>Whether this speaker has clips, without marking any as played.</summary>
        public bool HasSnippetsFor(string? steamId) =>
            !string.IsNullOrEmpty(steamId) && _snippetsBySteamId.TryGetValue(steamId!, out var list) && list.Count > 0;

        public string BuildStatsSummary()
        {
            return $"Speakers={_snippetsBySteamId.Count}, TotalSnippets={_allSnippets.Count}";
        }

        public void ClearAll()
        {
            lock (_buffersLock)
            {
                _captureBuffers.Clear();
            }

            _snippetsBySteamId.Clear();
            _snippetsById.Clear();
            _allSnippets.Clear();
        }

        private void StoreSnippet(VoiceSnippet snippet, int maxPerPlayer)
        {
            if (!_snippetsBySteamId.TryGetValue(snippet.SpeakerSteamId, out var list))
            {
                list = new List<VoiceSnippet>();
                _snippetsBySteamId[snippet.SpeakerSteamId] = list;
            }

            // At the cap, the clip with the highest score is removed, where score is its age in
            // seconds plus 10000 if it was ever played. Any played clip therefore goes before any
            // unplayed one, and the oldest goes first within each group. For example, an unplayed
            // clip 300 s old scores 300, while a played clip 5 s old scores 10005 and is evicted.
            if (list.Count >= maxPerPlayer)
            {
                int replaceIndex = 0;
                float worstScore = float.MinValue;
                float now = Time.realtimeSinceStartup;
                for (int i = 0; i < list.Count; i++)
                {
                    float age = Math.Max(0f, now - list[i].CapturedRealtime);
                    float penalty = list[i].LastPlayedRealtime > 0f ? 10000f : 0f;
                    float replaceScore = penalty + age;
                    if (replaceScore > worstScore)
                    {
                        worstScore = replaceScore;
                        replaceIndex = i;
                    }
                }

                var removed = list[replaceIndex];
                list.RemoveAt(replaceIndex);
                _snippetsById.Remove(removed.ClipId);
                _allSnippets.Remove(removed);
            }

            list.Add(snippet);
            _snippetsById[snippet.ClipId] = snippet;
            _allSnippets.Add(snippet);
        }

        private VoiceSnippet? PickWeightedSnippet(List<VoiceSnippet> candidates, float now)
        {
            if (candidates.Count == 0) return null;
            // With a single candidate no draw is needed, but its play time is still stamped.
            if (candidates.Count == 1)
            {
                candidates[0].LastPlayedRealtime = now;
                return candidates[0];
            }

            float totalWeight = 0f;
            var weights = new float[candidates.Count];
            for (int i = 0; i < candidates.Count; i++)
            {
                var snippet = candidates[i];
                float sinceLastPlayed = now - snippet.LastPlayedRealtime;
                // The weight is q = 0.65 + 0.35 × QualityScore, times a recency factor: 0.12 if
                // the clip was played within 12 s, otherwise sinceLastPlayed/30 capped at 1.5, with a
                // floor of 0.15 on the product. For example, a never-played clip of quality 1
                // weighs 1.5, and the same clip played 5 s ago weighs max(0.15, 0.12) = 0.15, ten
                // times less likely.
                float repeatPenalty = sinceLastPlayed < 12f ? 0.12f : Math.Min(1.5f, sinceLastPlayed / 30f);
                float q = 0.65f + 0.35f * snippet.QualityScore;
                float w = Math.Max(0.15f, q * repeatPenalty);
                weights[i] = w;
                totalWeight += w;
            }

            // The roll lies between 0 and the total, so walking the running sum picks index i with
            // probability weights[i]/totalWeight.
            double roll = _rng.NextDouble() * totalWeight;
            float accum = 0f;
            for (int i = 0; i < candidates.Count; i++)
            {
                accum += weights[i];
                if (roll <= accum)
                {
                    candidates[i].LastPlayedRealtime = now;
                    return candidates[i];
                }
            }

            // Reached only if float rounding leaves the roll above the final running sum; the last
            // clip is used then.
            var fallback = candidates[candidates.Count - 1];
            fallback.LastPlayedRealtime = now;
            return fallback;
        }

        /// <summary>
        /// The ID packs the low 8 bits of the Photon actor number into bits 22–29 above a 22-bit
        /// local counter, so different actors produce distinct IDs until a counter wraps. For
        /// example, actor 3 with counter 5 gives (3 &lt;&lt; 22) | 5 = 12582917.
        /// </summary>
        private int GenerateUniqueClipId()
        {
            int liveClipId = (((PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0) & 0xFF) << 22) |
                   (_nextClipId++ & 0x3FFFFF);
            // A zero result, possible only for actor 0 with counter bits of 0, is replaced by the
            // next raw counter value so that 0 is not handed out.
            return liveClipId == 0 ? _nextClipId++ : liveClipId;
        }
    }
}
