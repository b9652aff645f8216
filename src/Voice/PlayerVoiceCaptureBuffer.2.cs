/*
 * Turns one player's stream of audio into short, cleaned-up speech clips. The push methods downmix
 * any channel layout to mono, resample to 16 kHz and cut the stream into 320-sample frames; each
 * full frame passes through an energy-based voice detector with an adaptive noise floor, an onset
 * delay, a pre-roll ring and a silence hangover. When an utterance ends it is trimmed, checked for
 * length, voiced ratio and signal shape, then DC-corrected, gain-normalised and faded before it is
 * queued. A consumer takes the queue through DrainCompleted; one lock guards all mutable state, so
 * pushes and drains may come from different threads.
 */
using System;
using System.Collections.Generic;

namespace RepoMimicMod.Voice
{
    /// <summary>
    /// Holds the rolling voice capture state for one player.
    /// Runs VAD on 20ms @ 16kHz frames; completed utterances become <see cref="CompletedSnippetData"/>.
    /// </summary>
    public sealed class PlayerVoiceCaptureBuffer
    {
        /// <summary>
        /// Guards the frame accumulator, detector state, thresholds, pre-roll ring and completed
        /// queue.
        /// </summary>
        private readonly object _sync = new object();

        public string SpeakerSteamId { get; }
        public string SpeakerName { get; private set; }

        public const int TargetSampleRate = 16000;
        /// <summary>
        /// 320 samples at 16 kHz is 20 ms, matching the fixed 0.02 s steps added per frame in
        /// Process20MsFrame.
        /// </summary>
        private const int FrameSize = 320;
        /// <summary>
        /// 4000 samples is 0.25 s kept from before speech is confirmed, so the start of a word is
        /// not cut off.
        /// </summary>
        private const int PreRollSamplesCount = 4000;
        /// <summary>
        /// About 23 unvoiced frames in a row (23 × 0.02 = 0.46 s) end an utterance; any voiced
        /// frame resets the count.
        /// </summary>
        private const float HangoverSeconds = 0.45f;
        /// <summary>
        /// Four consecutive voiced frames (4 × 0.02 s) confirm speech; unvoiced frames in between
        /// take 0.01 s back off.
        /// </summary>
        private const float OnsetConfirmSeconds = 0.08f;

        private readonly float[] _preRoll = new float[PreRollSamplesCount];
        private int _preRollWriteIndex;
        private int _preRollCount;

        private readonly float[] _frameAccum = new float[FrameSize];
        private int _frameAccumCount;

        /// <summary>
        /// Pre-sized for 4 seconds at 16 kHz; the list grows if a longer maximum is configured.
        /// </summary>
        private readonly List<float> _activeSamples = new List<float>(TargetSampleRate * 4);
        private bool _inUtterance;
        private float _onsetAccumSeconds;
        private float _silenceAccumSeconds;
        private int _activeFrameCount;
        private int _totalFrameCount;
        private float _lastActiveTimeOffset;

        /// <summary>
        /// Initial estimate; it adapts only on unvoiced frames outside an utterance.
        /// </summary>
        private float _noiseFloorRms = 0.004f;

        /// <summary>
        /// Defaults used until Configure is called, which GetOrCreateBuffer does on every lookup.
        /// </summary>
        private float _minSnippetSeconds = 0.65f;
        private float _maxSnippetSeconds = 3.8f;
        private float _speechThresholdRms = 0.018f;

        /// <summary>
        /// Finished snippets wait here until DrainCompleted; at most 8 are kept and the oldest are
        /// dropped.
        /// </summary>
        private readonly Queue<CompletedSnippetData> _completed = new Queue<CompletedSnippetData>();

        public PlayerVoiceCaptureBuffer(string steamId, string speakerName)
        {
            SpeakerSteamId = steamId ?? string.Empty;
            SpeakerName = string.IsNullOrEmpty(speakerName) ? "Teammate" : speakerName;
        }

        /// <summary>
        /// Empty names are ignored so a failed name lookup cannot overwrite a known one.
        /// </summary>
        public void UpdateSpeakerName(string speakerName)
        {
            if (!string.IsNullOrEmpty(speakerName))
            {
                lock (_sync) { SpeakerName = speakerName; }
            }
        }

        public void Configure(float minSnippetSeconds, float maxSnippetSeconds, float speechThresholdRms)
        {
            lock (_sync)
            {
                // Example: Configure(0.1, 0.2, 0) gives minimum 0.25 s, maximum 0.55 s and
                // threshold 0.002, so the maximum always exceeds the minimum by at least 0.3 s.
                _minSnippetSeconds = Math.Max(0.25f, minSnippetSeconds);
                _maxSnippetSeconds = Math.Max(_minSnippetSeconds + 0.3f, maxSnippetSeconds);
                _speechThresholdRms = Math.Max(0.002f, speechThresholdRms);
            }
        }

        public void PushInterleavedFloat(float[] interleaved, int channels, int sampleRate)
        {
            if (interleaved == null || interleaved.Length == 0 || channels <= 0 || sampleRate <= 0)
            {
                return;
            }

            // A trailing partial channel group is dropped; e.g. 7 samples in stereo give 3 mono
            // samples.
            int frames = interleaved.Length / channels;
            if (frames <= 0) return;

            float[] mono = new float[frames];
            if (channels == 1)
            {
                Array.Copy(interleaved, mono, frames);
            }
            else
            {
                // Channels are averaged, e.g. stereo (0.4, 0.2) becomes 0.3.
                float inv = 1f / channels;
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0f;
                    int baseIdx = i * channels;
                    for (int c = 0; c < channels; c++)
                    {
                        sum += interleaved[baseIdx + c];
                    }
                    mono[i] = sum * inv;
                }
            }

            PushMonoFloat(mono, sampleRate);
        }

        public void PushInterleavedShort(short[] samples, int channels, int sampleRate)
        {
            if (samples == null || samples.Length == 0 || channels <= 0 || sampleRate <= 0)
            {
                return;
            }

            int frames = samples.Length / channels;
            if (frames <= 0) return;

            float[] mono = new float[frames];
            // One multiply both converts 16-bit PCM to ±1.0 floats and averages the channels:
            // stereo (16384, 16384) gives 32768 / 65536 = 0.5.
            float invDen = 1f / (32768f * channels);
            for (int i = 0; i < frames; i++)
            {
                float sum = 0f;
                int baseIdx = i * channels;
                for (int c = 0; c < channels; c++)
                {
                    sum += samples[baseIdx + c];
                }
                mono[i] = sum * invDen;
            }

            PushMonoFloat(mono, sampleRate);
        }

        public void PushMonoFloat(float[] monoSamples, int sampleRate)
        {
            if (monoSamples == null || monoSamples.Length == 0 || sampleRate <= 0)
            {
                return;
            }

            // Resampling is skipped at 16 kHz and otherwise done before the lock is taken.
            float[] resampled = sampleRate == TargetSampleRate
                ? monoSamples
                : ImaAdpcmCodec.ResampleMono(monoSamples, sampleRate, TargetSampleRate);

            lock (_sync)
            {
                // Leftover samples wait in _frameAccum for the next push: 500 samples with none
                // pending process one frame and keep 180; a following push of 200 completes a
                // frame with 140 and keeps 60.
                int offset = 0;
                while (offset < resampled.Length)
                {
                    int need = FrameSize - _frameAccumCount;
                    int take = Math.Min(need, resampled.Length - offset);
                    System.Array.Copy(resampled, offset, _frameAccum, _frameAccumCount, take);
                    _frameAccumCount += take;
                    offset += take;

                    if (_frameAccumCount == FrameSize)
                    {
                        // _frameAccum is reused, so Process20MsFrame copies whatever it keeps
                        // before the next fill overwrites it.
                        Process20MsFrame(_frameAccum);
                        _frameAccumCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when nothing is queued, so callers must check for
        /// null.
        /// </summary>
        public List<CompletedSnippetData> DrainCompleted()
        {
            lock (_sync)
            {
                if (_completed.Count == 0) return null;
                var list = new List<CompletedSnippetData>(_completed.Count);
                while (_completed.Count > 0) list.Add(_completed.Dequeue());
                return list;
            }
        }

        private void Process20MsFrame(float[] frame)
        {
            double sumSq = 0;
            for (int i = 0; i < FrameSize; i++)
            {
                float v = frame[i];
                sumSq += v * v;
            }

            float rms = (float)Math.Sqrt(sumSq / FrameSize);
            // The threshold is the larger of the configured value and 2.5 × noise floor: a floor
            // of 0.004 gives 0.01, so 0.018 stands, while a floor of 0.01 raises it to 0.025.
            float threshold = Math.Max(_speechThresholdRms, _noiseFloorRms * 2.5f);
            bool voiced = rms >= threshold;

            if (!voiced && !_inUtterance)
            {
                // Slow moving average with weight 0.04, input capped at the configured threshold:
                // floor 0.004 and rms 0.01 give 0.00384 + 0.0004 = 0.00424.
                _noiseFloorRms = (_noiseFloorRms * 0.96f) + (Math.Min(rms, _speechThresholdRms) * 0.04f);
            }

            if (!_inUtterance)
            {
                // Every idle frame, including the onset frames, goes into the pre-roll, so the
                // confirming frame is already in the ring when BeginUtterance copies it out.
                WritePreRoll(frame);
                if (voiced)
                {
                    _onsetAccumSeconds += 0.02f;
                    if (_onsetAccumSeconds >= OnsetConfirmSeconds)
                    {
                        BeginUtterance();
                    }
                }
                else
                {
                    // Decaying by half a voiced step lets short dropouts during an onset delay
                    // confirmation without cancelling it.
                    _onsetAccumSeconds = Math.Max(0f, _onsetAccumSeconds - 0.01f);
                }
                return;
            }

            // Inside an utterance every frame is kept, voiced or not; trailing silence is trimmed
            // in FinalizeUtterance.
            _activeSamples.AddRange(frame);
            _totalFrameCount++;
            if (voiced)
            {
                _activeFrameCount++;
                _silenceAccumSeconds = 0f;
                // End time, in seconds, of the latest voiced frame within the clip; it sets where
                // the trim cuts.
                _lastActiveTimeOffset = _activeSamples.Count / (float)TargetSampleRate;
            }
            else
            {
                _silenceAccumSeconds += 0.02f;
            }

            float duration = _activeSamples.Count / (float)TargetSampleRate;
            // The duration includes the copied pre-roll, so up to 0.25 s of the maximum is taken
            // up by audio from before the onset.
            if (_silenceAccumSeconds >= HangoverSeconds || duration >= _maxSnippetSeconds)
            {
                FinalizeUtterance();
            }
        }

        /// <summary>
        /// Circular write: once 4000 samples are stored, the oldest are overwritten and the count
        /// stays at 4000.
        /// </summary>
        private void WritePreRoll(float[] frame)
        {
            for (int i = 0; i < frame.Length; i++)
            {
                _preRoll[_preRollWriteIndex] = frame[i];
                _preRollWriteIndex = (_preRollWriteIndex + 1) % PreRollSamplesCount;
                if (_preRollCount < PreRollSamplesCount) _preRollCount++;
            }
        }

        private void BeginUtterance()
        {
            _inUtterance = true;
            _activeSamples.Clear();
            _silenceAccumSeconds = 0f;
            // Counts start at 1 for the confirming frame, which is already in the pre-roll and so
            // is not appended again.
            _activeFrameCount = 1;
            _totalFrameCount = 1;

            int preCount = _preRollCount;
            // Index of the oldest stored sample: with a full ring it equals the write index, and
            // with 1280 samples written from a reset ring it is 0.
            int startIdx = (_preRollWriteIndex - preCount + PreRollSamplesCount) % PreRollSamplesCount;
            for (int i = 0; i < preCount; i++)
            {
                _activeSamples.Add(_preRoll[(startIdx + i) % PreRollSamplesCount]);
            }

            _lastActiveTimeOffset = _activeSamples.Count / (float)TargetSampleRate;
            // The ring restarts empty, so the next utterance's pre-roll holds only audio captured
            // after this one ends.
            _preRollCount = 0;
            _preRollWriteIndex = 0;
        }

        private void FinalizeUtterance()
        {
            _inUtterance = false;
            _onsetAccumSeconds = 0f;

            // Keeps audio up to 60 ms past the last voiced frame: a last voiced time of 1.5 s
            // keeps round(1.56 × 16000) = 24960 samples and drops the rest of the hangover
            // silence.
            int validCount = Math.Min(
                _activeSamples.Count,
                (int)Math.Round((_lastActiveTimeOffset + 0.06f) * TargetSampleRate));

            if (validCount > 0)
            {
                float trimmedDuration = validCount / (float)TargetSampleRate;
                // Pre-roll frames count in neither number, so the ratio covers the confirming
                // frame and the frames after it; at least 30% must be voiced.
                float activeRatio = _totalFrameCount > 0 ? (float)_activeFrameCount / _totalFrameCount : 0f;

                if (trimmedDuration >= _minSnippetSeconds && activeRatio >= 0.30f)
                {
                    float[] samplesCopy = new float[validCount];
                    _activeSamples.CopyTo(0, samplesCopy, 0, validCount);

                    if (TryEvaluateAndNormalize(samplesCopy, out float score))
                    {
                        // Dropping the oldest entry caps the queue at 8 when it is not drained.
                        if (_completed.Count >= 8) _completed.Dequeue();
                        _completed.Enqueue(new CompletedSnippetData(samplesCopy, TargetSampleRate, score));
                    }
                }
            }

            _activeSamples.Clear();
            _silenceAccumSeconds = 0f;
            _activeFrameCount = 0;
            _totalFrameCount = 0;
        }

        /// <summary>
        /// Works on the array in place: it removes DC, scores the clip and normalises it, and
        /// returns false for clips that fail a check, leaving qualityScore at 0.
        /// </summary>
        private static bool TryEvaluateAndNormalize(float[] samples, out float qualityScore)
        {
            qualityScore = 0f;
            int len = samples.Length;
            // 160 samples is 10 ms at 16 kHz.
            if (len < 160) return false;

            double dcSum = 0;
            for (int i = 0; i < len; i++) dcSum += samples[i];
            float dc = (float)(dcSum / len);

            double rmsSum = 0;
            float peak = 0f;
            int zeroCrossings = 0;
            int clippedSamples = 0;
            // Starting prev at the first centred sample means index 0 never counts as a crossing.
            float prev = samples[0] - dc;

            for (int i = 0; i < len; i++)
            {
                float s = samples[i] - dc;
                samples[i] = s;

                float abs = Math.Abs(s);
                if (abs > peak) peak = abs;
                if (abs >= 0.97f) clippedSamples++;

                rmsSum += s * s;
                if ((s >= 0 && prev < 0) || (s < 0 && prev >= 0)) zeroCrossings++;
                prev = s;
            }

            if (peak < 0.02f) return false;

            float rms = (float)Math.Sqrt(rmsSum / len);
            if (rms < 0.005f) return false;

            float zcrRatio = (float)zeroCrossings / len;
            // Clips whose sign changes per sample fall outside 0.008–0.38 are rejected.
            if (zcrRatio > 0.38f || zcrRatio < 0.008f) return false;

            float durationSec = len / (float)TargetSampleRate;
            // 1.0 between 1.0 and 3.2 s, otherwise 0.25 less per second away from 2 s, never below
            // 0.35: 0.7 s scores 0.675 and 5 s scores 0.35.
            float durationScore = (durationSec >= 1.0f && durationSec <= 3.2f)
                ? 1.0f
                : Math.Max(0.35f, 1.0f - Math.Abs(durationSec - 2.0f) * 0.25f);

            float rmsScore = Math.Min(1.25f, rms / 0.06f);
            float peakRatio = peak / Math.Max(0.001f, rms);
            float peakScore = Math.Min(1.2f, Math.Max(0.4f, peakRatio / 5.5f));
            // 20× the fraction of clipped samples is subtracted, never below 0.3: 2% clipped gives
            // 0.6.
            float clippingPenalty = Math.Max(0.3f, 1.0f - (float)clippedSamples / len * 20f);

            qualityScore = durationScore * rmsScore * peakScore * clippingPenalty;

            // Aims for RMS 0.18 with at most 8× gain, then lowers the gain so the peak stays at
            // 0.92: RMS 0.03 and peak 0.3 give gain 6, which would reach a 1.8 peak, so the gain
            // becomes about 3.07.
            float gain = Math.Min(8.0f, 0.18f / rms);
            if (peak * gain > 0.92f) gain = 0.92f / peak;

            // Fades cover a quarter of the clip up to 400 samples (25 ms) on each end.
            int fadeSamples = Math.Min(len / 4, 400);
            for (int i = 0; i < len; i++)
            {
                float s = samples[i] * gain;

                if (i < fadeSamples)
                {
                    float win = 0.5f * (1f - (float)Math.Cos(Math.PI * i / fadeSamples));
                    s *= win;
                }
                else if (i >= len - fadeSamples)
                {
                    // The fade-out mirrors the fade-in by distance from the end, so the last
                    // sample is scaled to 0.
                    int dist = (len - 1) - i;
                    float win = 0.5f * (1f - (float)Math.Cos(Math.PI * dist / fadeSamples));
                    s *= win;
                }

                // Clamped to ±0.95 after gain and fades.
                samples[i] = Math.Max(-0.95f, Math.Min(0.95f, s));
            }

            return true;
        }
    }
}
