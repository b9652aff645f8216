/*
 * Keeps the bank of finished voice clips and the per-speaker capture buffers that feed it. Capture
 * code gets a buffer through the singleton Instance; TickMainThread applies the current config to
 * every buffer, drains their completed clips, wraps each in a VoiceSnippet with a new id and
 * stores it, while RegisterRemoteSnippet adds clips that arrive with an id. Storage keeps three
 * views (by speaker, by id and one flat list) that StoreSnippet and ClearAll update together, and
 * each speaker's list is capped by evicting its weakest clip. SelectBestSnippet makes a random
 * choice weighted by quality and by time since last play. Only the buffer dictionary is under a
 * lock.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoMimicMod.Voice
{
    /// <summary>
    /// High-quality canned voice clip sample for local playback or network sharing.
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
        /// <summary>
        /// Set by PickWeightedSnippet each time the clip is chosen.
        /// </summary>
        public float LastPlayedRealtime { get; set; }

        public VoiceSnippet(int clipId, string speakerSteamId, string speakerName, int sampleRate, float[] samples, float qualityScore, float capturedRealtime)
        {
            ClipId = clipId;
            SpeakerSteamId = speakerSteamId ?? string.Empty;
            SpeakerName = string.IsNullOrEmpty(speakerName) ? "Teammate" : speakerName;
            SampleRate = sampleRate;
            Samples = samples;
            // E.g. 32000 samples at 16000 Hz give 2 seconds.
            DurationSeconds = (samples != null && sampleRate > 0) ? (float)samples.Length / sampleRate : 0f;
            QualityScore = qualityScore;
            CapturedRealtime = capturedRealtime;
            // -9999 makes a new clip count as long unplayed, so it gets the full 1.5 repeat
            // factor.
            LastPlayedRealtime = -9999f;
        }
    }

    /// <summary>
    /// Registry tracking rolling player buffers and finalized snippet bank.
    /// </summary>
    public sealed class VoiceSnippetManager
    {
        /// <summary>
        /// Created eagerly; the constructor is private, so this is the only instance.
        /// </summary>
        public static VoiceSnippetManager Instance { get; } = new VoiceSnippetManager();

        private readonly object _buffersLock = new object();
        /// <summary>
        /// Keyed the same way as GetOrCreateBuffer; only this dictionary is accessed under
        /// _buffersLock.
        /// </summary>
        private readonly Dictionary<string, PlayerVoiceCaptureBuffer> _captureBuffers = new Dictionary<string, PlayerVoiceCaptureBuffer>();

        /// <summary>
        /// The three snippet collections hold the same objects and must change together.
        /// </summary>
        private readonly Dictionary<string, List<VoiceSnippet>> _snippetsBySteamId = new Dictionary<string, List<VoiceSnippet>>();
        private readonly Dictionary<int, VoiceSnippet> _snippetsById = new Dictionary<int, VoiceSnippet>();
        private readonly List<VoiceSnippet> _allSnippets = new List<VoiceSnippet>();

        /// <summary>
        /// Low 22 bits of every locally generated clip id; it keeps rising across ClearAll.
        /// </summary>
        private int _nextClipId = 1;
        private readonly System.Random _rng = new System.Random();

        private VoiceSnippetManager() { }

        public PlayerVoiceCaptureBuffer GetOrCreateBuffer(string steamId, string speakerName)
        {
            // Without a Steam id the key becomes "name:" plus the name, and that key also becomes
            // the buffer's SpeakerSteamId, so its snippets are grouped under it.
            string key = string.IsNullOrEmpty(steamId) ? "name:" + speakerName : steamId;
            lock (_buffersLock)
            {
                if (!_captureBuffers.TryGetValue(key, out var buffer))
                {
                    buffer = new PlayerVoiceCaptureBuffer(key, speakerName);
                    _captureBuffers[key] = buffer;
                }
                else
                {
                    buffer.UpdateSpeakerName(speakerName);
                }

                // Reapplied on every lookup, so config changes take effect with the next pushed
                // frame.
                buffer.Configure(
                    MimicConfig.MinSnippetSeconds.Value,
                    MimicConfig.MaxSnippetSeconds.Value,
                    MimicConfig.SpeechThresholdRms.Value);

                return buffer;
            }
        }

        public void TickMainThread()
        {
            List<PlayerVoiceCaptureBuffer> buffers;
            lock (_buffersLock)
            {
                if (_captureBuffers.Count == 0) return;
                // The snapshot lets draining proceed without holding _buffersLock while capture
                // threads keep pushing.
                buffers = new List<PlayerVoiceCaptureBuffer>(_captureBuffers.Values);
            }

            float now = Time.realtimeSinceStartup;
            // A cap of at least 1 guarantees StoreSnippet always keeps the new clip.
            int maxCap = Math.Max(1, MimicConfig.MaxSnippetsPerPlayer.Value);

            foreach (var buffer in buffers)
            {
                buffer.Configure(
                    MimicConfig.MinSnippetSeconds.Value,
                    MimicConfig.MaxSnippetSeconds.Value,
                    MimicConfig.SpeechThresholdRms.Value);

                var completed = buffer.DrainCompleted();
                if (completed == null) continue;

                foreach (var data in completed)
                {
                    var snippet = new VoiceSnippet(
                        GenerateUniqueClipId(),
                        buffer.SpeakerSteamId,
                        buffer.SpeakerName,
                        data.SampleRate,
                        data.Samples,
                        data.QualityScore,
                        now);

                    StoreSnippet(snippet, maxCap);
                }
            }
        }

        public void RegisterRemoteSnippet(int clipId, string speakerSteamId, string speakerName, int sampleRate, float[] samples)
        {
            if (samples == null || samples.Length == 0 || sampleRate <= 0) return;

            // A repeated id is ignored, so the same clip delivered twice is stored once.
            if (_snippetsById.ContainsKey(clipId)) return;

            var snippet = new VoiceSnippet(
                clipId,
                speakerSteamId,
                speakerName,
                sampleRate,
                samples,
                1.0f,
                Time.realtimeSinceStartup);

            StoreSnippet(snippet, Math.Max(1, MimicConfig.MaxSnippetsPerPlayer.Value));
        }

        public VoiceSnippet GetSnippetById(int clipId)
        {
            _snippetsById.TryGetValue(clipId, out var snippet);
            return snippet;
        }

        public VoiceSnippet SelectBestSnippet(string preferredSteamId, bool allowFallback = true)
        {
            float now = Time.realtimeSinceStartup;

            // The preferred speaker's pool wins if it has clips; otherwise, when allowed, the
            // whole bank is used.
            if (!string.IsNullOrEmpty(preferredSteamId) && _snippetsBySteamId.TryGetValue(preferredSteamId, out var playerPool) && playerPool.Count > 0)
            {
                return PickWeightedSnippet(playerPool, now);
            }

            if (allowFallback && _allSnippets.Count > 0)
            {
                return PickWeightedSnippet(_allSnippets, now);
            }

            return null;
        }

        public int TotalSnippetCount => _allSnippets.Count;

        public string BuildStatsSummary()
        {
            return $"Speakers={_snippetsBySteamId.Count}, TotalSnippets={_allSnippets.Count}";
        }

        /// <summary>
        /// Dropping the buffers discards unfinished utterances and any completed clips not yet
        /// drained; the next lookup creates fresh buffers.
        /// </summary>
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

            // Effective score is quality minus an age bonus of 0.001 per second, capped at 0.4
            // after 400 s, so older clips are evicted more readily: quality 0.9 captured 200 s ago
            // counts as 0.7. The new clip is never a candidate, and ties keep the earliest index.
            if (list.Count >= maxPerPlayer)
            {
                int weakestIdx = 0;
                float weakestScore = float.MaxValue;
                for (int i = 0; i < list.Count; i++)
                {
                    float ageBonus = Math.Min(0.4f, (Time.realtimeSinceStartup - list[i].CapturedRealtime) * 0.001f);
                    float effective = list[i].QualityScore - ageBonus;
                    if (effective < weakestScore)
                    {
                        weakestScore = effective;
                        weakestIdx = i;
                    }
                }

                var removed = list[weakestIdx];
                list.RemoveAt(weakestIdx);
                _snippetsById.Remove(removed.ClipId);
                // Removed by reference, so the flat list stays in step with the other two views.
                _allSnippets.Remove(removed);
            }

            list.Add(snippet);
            _snippetsById[snippet.ClipId] = snippet;
            _allSnippets.Add(snippet);
        }

        private VoiceSnippet PickWeightedSnippet(List<VoiceSnippet> candidates, float now)
        {
            if (candidates.Count == 0) return null;
            // A single candidate is returned directly and still marked as played.
            if (candidates.Count == 1)
            {
                candidates[0].LastPlayedRealtime = now;
                return candidates[0];
            }

            float totalWeight = 0f;
            float[] weights = new float[candidates.Count];

            for (int i = 0; i < candidates.Count; i++)
            {
                var s = candidates[i];
                float secondsSincePlay = now - s.LastPlayedRealtime;
                // Played within 12 s gives 0.12; otherwise the factor grows as seconds/30, capped
                // at 1.5 from 45 s. Quality 0.8 played 20 s ago weighs 0.533; played 5 s ago it
                // weighs 0.096.
                float repeatPenalty = (secondsSincePlay < 12f) ? 0.12f : Math.Min(1.5f, secondsSincePlay / 30f);
                // The 0.05 floor keeps every clip selectable, even one with quality 0.
                float diversityWeight = Math.Max(0.05f, s.QualityScore * repeatPenalty);
                weights[i] = diversityWeight;
                totalWeight += diversityWeight;
            }

            // Roulette selection: a uniform point in [0, total) lands in the clip whose cumulative
            // weight first reaches it.
            double pick = _rng.NextDouble() * totalWeight;
            float accum = 0f;

            for (int i = 0; i < candidates.Count; i++)
            {
                accum += weights[i];
                if (pick <= accum)
                {
                    candidates[i].LastPlayedRealtime = now;
                    return candidates[i];
                }
            }

            // Covers a pick left above the last float sum by rounding.
            var fallback = candidates[candidates.Count - 1];
            fallback.LastPlayedRealtime = now;
            return fallback;
        }

        private int GenerateUniqueClipId()
        {
            int actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            // Low 8 bits of the actor number go in bits 22–29 and the counter in the low 22 bits:
            // actor 3, counter 5 gives (3 << 22) | 5 = 12582917.
            int clipId = ((actor & 0xFF) << 22) | ((_nextClipId++) & 0x3FFFFF);
            // Zero arises only when the actor's low byte and the counter's low 22 bits are both 0;
            // the raw counter is then used.
            if (clipId == 0) clipId = (_nextClipId++);
            return clipId;
        }
    }
}
