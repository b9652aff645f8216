/*
 * Turns one speaker's incoming audio into finished, scored utterance clips using a simple
 * voice-activity detector. Push methods downmix to mono, convert to 16 kHz, and feed fixed 20 ms
 * frames to Process20MsFrame. While no one is speaking, frames fill a 250 ms pre-roll ring and
 * update an adaptive noise floor; sustained activity opens an utterance that begins with that
 * pre-roll. An utterance closes after 0.4 s of silence or at the maximum length, then is trimmed,
 * filtered, scored and normalised, and queued for DrainCompleted. All state is guarded by _sync,
 * because pushes arrive from audio callbacks while draining happens from the main thread.
 */
using System;
using System.Collections.Generic;

namespace RepoMimicMod.Voice
{
    public sealed class PlayerVoiceCaptureBuffer
    {
        public const int TargetSampleRate = 16000;
        private const int FrameSize = 320; // 20 ms @ 16k
        private const int PreRollSamplesCount = 4000; // 250 ms
        private const float HangoverSeconds = 0.40f;
        /// <summary>
        /// Roughly three consecutive 20 ms active frames open an utterance.
        /// </summary>
        private const float OnsetConfirmSeconds = 0.06f;

        private readonly object _sync = new object();
        public string SpeakerSteamId { get; }
        public string SpeakerName { get; private set; }

        private readonly float[] _preRoll = new float[PreRollSamplesCount];
        private int _preRollWriteIndex;
        private int _preRollCount;

        private readonly float[] _frameAccum = new float[FrameSize];
        private int _frameAccumCount;

        private bool _inUtterance;
        private float _onsetAccumSeconds;
        private float _silenceAccumSeconds;
        /// <summary>
        /// The initial capacity of 64000 samples holds 4 s at 16 kHz.
        /// </summary>
        private readonly List<float> _activeSamples = new List<float>(64_000);
        private int _activeFrameCount;
        private int _totalFrameCount;
        private int _framesAtLastActive;
        private float _lastActiveTimeOffset;

        private readonly Queue<CompletedSnippetData> _completed = new Queue<CompletedSnippetData>();

        /// <summary>
        /// Starting noise-floor estimate, adapted while idle in Process20MsFrame.
        /// </summary>
        private float _noiseFloorRms = 0.0018f;
        private float _minSnippetSeconds = 0.45f;
        private float _maxSnippetSeconds = 3.8f;
        private float _speechThresholdRms = 0.008f;

        public PlayerVoiceCaptureBuffer(string steamId, string speakerName)
        {
            SpeakerSteamId = steamId ?? string.Empty;
            SpeakerName = string.IsNullOrEmpty(speakerName) ? "Teammate" : speakerName;
        }

        public void UpdateSpeakerName(string speakerName)
        {
            if (!string.IsNullOrEmpty(speakerName))
            {
                lock (_sync)
                {
                    SpeakerName = speakerName;
                }
            }
        }

        public void Configure(float minSnippetSeconds, float maxSnippetSeconds, float speechThresholdRms)
        {
            lock (_sync)
            {
                // The minimum is at least 0.25 s, the maximum at least 0.3 s above the minimum,
                // and the threshold at least 0.002; for example, a min of 0.45 and a max of 0.5
                // become 0.45 and 0.75.
                _minSnippetSeconds = Math.Max(0.25f, minSnippetSeconds);
                _maxSnippetSeconds = Math.Max(_minSnippetSeconds + 0.3f, maxSnippetSeconds);
                _speechThresholdRms = Math.Max(0.002f, speechThresholdRms);
            }
        }

        public void PushInterleavedFloat(float[] interleaved, int channels, int sampleRate)
        {
            if (interleaved == null || interleaved.Length == 0 || channels <= 0 || sampleRate <= 0) return;

            // Counts whole sample groups only; a trailing partial group is dropped.
            int frames = interleaved.Length / channels;
            if (frames <= 0) return;

            var mono = new float[frames];
            if (channels == 1)
            {
                Array.Copy(interleaved, mono, frames);
            }
            else
            {
                float inv = 1.0f / channels;
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0f;
                    int baseIndex = i * channels;
                    for (int ch = 0; ch < channels; ch++)
                    {
                        sum += interleaved[baseIndex + ch];
                    }
                    mono[i] = sum * inv;
                }
            }

            PushMonoFloat(mono, sampleRate);
        }

        public void PushInterleavedShort(short[] samples, int channels, int sampleRate)
        {
            if (samples == null || samples.Length == 0 || channels <= 0 || sampleRate <= 0) return;

            int frames = samples.Length / channels;
            if (frames <= 0) return;

            var mono = new float[frames];
            // Scaling to float and averaging are done in one multiply; for example, a stereo pair
            // of 16384 and 16384 gives 32768 / 65536 = 0.5.
            float inv = 1.0f / (32768.0f * channels);
            for (int i = 0; i < frames; i++)
            {
                float sum = 0f;
                int baseIndex = i * channels;
                for (int ch = 0; ch < channels; ch++)
                {
                    sum += samples[baseIndex + ch];
                }

                mono[i] = sum * inv;
            }

            PushMonoFloat(mono, sampleRate);
        }

        public void PushMonoFloat(float[] monoSamples, int sampleRate)
        {
            if (monoSamples == null || monoSamples.Length == 0 || sampleRate <= 0) return;

            // Audio already at 16 kHz is used as-is; any other rate goes through
            // ImaAdpcmCodec.ResampleMono to 16000.
            float[] prepared = sampleRate == TargetSampleRate
                ? monoSamples
                : ImaAdpcmCodec.ResampleMono(monoSamples, sampleRate, TargetSampleRate);

            lock (_sync)
            {
                int srcPos = 0;
                // Leftover samples stay in _frameAccum for the next push, so frame boundaries do
                // not depend on callback sizes.
                while (srcPos < prepared.Length)
                {
                    int copyCount = Math.Min(FrameSize - _frameAccumCount, prepared.Length - srcPos);
                    Array.Copy(prepared, srcPos, _frameAccum, _frameAccumCount, copyCount);
                    _frameAccumCount += copyCount;
                    srcPos += copyCount;

                    if (_frameAccumCount == FrameSize)
                    {
                        Process20MsFrame(_frameAccum);
                        _frameAccumCount = 0;
                    }
                }
            }
        }

        public List<CompletedSnippetData>? DrainCompleted()
        {
            lock (_sync)
            {
                // Returns null rather than an empty list, and the manager skips the buffer on
                // null.
                if (_completed.Count == 0) return null;
                var list = new List<CompletedSnippetData>(_completed.Count);
                while (_completed.Count > 0)
                {
                    list.Add(_completed.Dequeue());
                }

                return list;
            }
        }

        private void Process20MsFrame(float[] frame)
        {
            double sumSq = 0.0;
            for (int i = 0; i < FrameSize; i++)
            {
                float s = frame[i];
                sumSq += s * s;
            }

            float rms = (float)Math.Sqrt(sumSq / FrameSize);
            // The threshold is the larger of the configured value and 2.1× the noise floor. With
            // the defaults, 0.008 rules until the floor exceeds about 0.0038.
            float activeThreshold = Math.Max(_speechThresholdRms, _noiseFloorRms * 2.1f);
            bool isActive = rms >= activeThreshold;

            if (!isActive && !_inUtterance)
            {
                // Exponential average at 4% per frame, fed only by quiet frames outside an
                // utterance; each frame's RMS is capped at the speech threshold, so the floor
                // cannot climb past it.
                _noiseFloorRms = (_noiseFloorRms * 0.96f) + (Math.Min(rms, _speechThresholdRms) * 0.04f);
            }

            if (!_inUtterance)
            {
                // The onset frames are written here before BeginUtterance runs, so they end up at
                // the start of the clip.
                WritePreRoll(frame);

                if (isActive)
                {
                    _onsetAccumSeconds += FrameSize / (float)TargetSampleRate;
                    if (_onsetAccumSeconds >= OnsetConfirmSeconds)
                    {
                        BeginUtterance();
                    }
                }
                else
                {
                    // A quiet frame removes only 0.01 s, half a frame, so a brief dip does not
                    // reset the onset count.
                    _onsetAccumSeconds = Math.Max(0f, _onsetAccumSeconds - 0.01f);
                }

                return;
            }

            _activeSamples.AddRange(frame);
            _totalFrameCount++;
            if (isActive)
            {
                _activeFrameCount++;
                _framesAtLastActive = _totalFrameCount;
                _silenceAccumSeconds = 0f;
                // Marks the end of the latest active frame inside the clip, which
                // FinalizeUtterance uses to trim trailing silence.
                _lastActiveTimeOffset = _activeSamples.Count / (float)TargetSampleRate;
            }
            else
            {
                _silenceAccumSeconds += FrameSize / (float)TargetSampleRate;
            }

            float utteranceSeconds = _activeSamples.Count / (float)TargetSampleRate;
            // Pre-roll counts toward the maximum length.
            if (_silenceAccumSeconds >= HangoverSeconds || utteranceSeconds >= _maxSnippetSeconds)
            {
                FinalizeUtterance();
            }
        }

        private void WritePreRoll(float[] frame)
        {
            for (int i = 0; i < frame.Length; i++)
            {
                _preRoll[_preRollWriteIndex] = frame[i];
                // The ring index wraps at 4000, and the count saturates there.
                _preRollWriteIndex = (_preRollWriteIndex + 1) % PreRollSamplesCount;
                if (_preRollCount < PreRollSamplesCount)
                {
                    _preRollCount++;
                }
            }
        }

        private void BeginUtterance()
        {
            _inUtterance = true;
            _activeSamples.Clear();
            _silenceAccumSeconds = 0f;
            _activeFrameCount = 1;
            _totalFrameCount = 1;
            _framesAtLastActive = 1;

            int preRollCount = _preRollCount;
            // Index of the oldest stored sample; for example, a write index of 100 with 640
            // samples stored gives (100 − 640 + 4000) % 4000 = 3460.
            int readStart = (_preRollWriteIndex - preRollCount + PreRollSamplesCount) % PreRollSamplesCount;
            for (int i = 0; i < preRollCount; i++)
            {
                _activeSamples.Add(_preRoll[(readStart + i) % PreRollSamplesCount]);
            }

            _lastActiveTimeOffset = _activeSamples.Count / (float)TargetSampleRate;

            // Emptying the pre-roll means the next utterance does not reuse audio from this one.
            _preRollCount = 0;
            _preRollWriteIndex = 0;
        }

        private void FinalizeUtterance()
        {
            _inUtterance = false;
            _onsetAccumSeconds = 0f;

            // Keeps audio up to the last active frame plus 60 ms and drops the silent hangover;
            // for example, if the last activity ends at 2.0 s, round(2.06 × 16000) = 32960 samples
            // are kept.
            int keepCount = Math.Min(
                _activeSamples.Count,
                (int)Math.Round((_lastActiveTimeOffset + OnsetConfirmSeconds) * TargetSampleRate));
            if (keepCount > 0)
            {
                float candidateSeconds = keepCount / (float)TargetSampleRate;
                // The ratio counts frames only up to the last active one, so hangover silence does
                // not lower it; for example, 30 active frames out of 100 gives 0.30, which passes
                // the 0.22 limit.
                int denominatorFrames = _framesAtLastActive > 0 ? _framesAtLastActive : _totalFrameCount;
                float activeRatio = denominatorFrames > 0
                    ? _activeFrameCount / (float)denominatorFrames
                    : 0f;

                if (candidateSeconds >= _minSnippetSeconds && activeRatio >= 0.22f)
                {
                    float[] extracted = new float[keepCount];
                    _activeSamples.CopyTo(0, extracted, 0, keepCount);

                    if (TryEvaluateAndNormalize(extracted, out float qualityScore))
                    {
                        // At most 8 clips wait in the queue; the oldest is dropped if the manager
                        // has not drained them.
                        if (_completed.Count >= 8)
                        {
                            _completed.Dequeue();
                        }

                        _completed.Enqueue(new CompletedSnippetData(extracted, TargetSampleRate, qualityScore));
                    }
                }
            }

            _activeSamples.Clear();
            _silenceAccumSeconds = 0f;
            _activeFrameCount = 0;
            _totalFrameCount = 0;
            _framesAtLastActive = 0;
        }

        /// <summary>
        /// Removes DC offset in place, then rejects clips shorter than 160 samples (10 ms), with a
        /// peak below 0.012 or an RMS below 0.003, or with a zero-crossing rate outside 0.008–0.38
        /// per sample. Clips that pass are scored and normalised in place.
        /// </summary>
        private static bool TryEvaluateAndNormalize(float[] samples, out float qualityScore)
        {
            qualityScore = 0f;
            int len = samples.Length;
            if (len < 160) return false;

            double sum = 0.0;
            for (int i = 0; i < len; i++) sum += samples[i];
            float mean = (float)(sum / len);

            double sq = 0.0;
            float peak = 0f;
            int zeroCross = 0;
            int clipCount = 0;
            float prev = samples[0] - mean;
            for (int i = 0; i < len; i++)
            {
                float x = samples[i] - mean;
                samples[i] = x;

                float abs = Math.Abs(x);
                if (abs > peak) peak = abs;
                if (abs >= 0.97f) clipCount++;

                sq += x * x;
                if ((x >= 0f && prev < 0f) || (x < 0f && prev >= 0f))
                {
                    zeroCross++;
                }

                prev = x;
            }

            if (peak < 0.012f) return false;
            float rms = (float)Math.Sqrt(sq / len);
            if (rms < 0.003f) return false;

            float zeroRate = (float)zeroCross / len;
            if (zeroRate > 0.38f || zeroRate < 0.008f) return false;

            float seconds = len / (float)TargetSampleRate;
            // The length score is full for 1–3.2 s and otherwise 1 − 0.25 × |s − 2| with a floor
            // of 0.35; for example, 0.6 s scores 0.65.
            float lengthScore = seconds >= 1.0f && seconds <= 3.2f ? 1.0f : Math.Max(0.35f, 1f - Math.Abs(seconds - 2f) * 0.25f);
            // Equals min(1, 0.6 + rms/0.02 × 0.4); for example, an RMS of 0.01 scores 0.8.
            float levelScore = Math.Min(1f, 0.6f + rms / 0.02f * 0.4f);
            // Crest factors up to 5.5 score crest/3, clamped to 0.45–1; from 5.5 to 8.5 the score
            // falls linearly from 1 to 0.7, so 7 scores 0.85; above 8.5 it scores 0.7.
            float crestFactor = peak / Math.Max(0.001f, rms);
            float crestScore;
            if (crestFactor <= 5.5f)
            {
                crestScore = Math.Min(1f, Math.Max(0.45f, crestFactor / 3f));
            }
            else if (crestFactor <= 8.5f)
            {
                crestScore = 1f - ((crestFactor - 5.5f) / 3f) * 0.3f;
            }
            else
            {
                crestScore = 0.7f;
            }
            // Each 1% of samples at or above 0.97 costs 0.2, with a floor of 0.3.
            float clipScore = Math.Max(0.3f, 1f - (float)clipCount / len * 20f);
            qualityScore = lengthScore * levelScore * crestScore * clipScore;

            float targetRms = 0.26f;
            // The gain brings RMS to 0.26, capped at 36×; for example, an RMS of 0.01 gets 26×.
            float gain = Math.Min(36f, targetRms / rms);
            // The fade covers a quarter of the clip, up to 400 samples (25 ms).
            int fadeSamples = Math.Min(len / 4, 400);
            for (int i = 0; i < len; i++)
            {
                float x = samples[i] * gain;
                float abs = Math.Abs(x);
                // Soft knee: the excess over 0.72 passes through tanh scaled to 0.23, so the
                // magnitude approaches 0.95 without exceeding it.
                if (abs > 0.72f)
                {
                    float over = abs - 0.72f;
                    float normalized = over / 0.23f;
                    float squashed = (float)Math.Tanh(normalized);
                    x = Math.Sign(x) * (0.72f + 0.23f * squashed);
                }

                if (i < fadeSamples)
                {
                    // A raised-cosine fade-in starts at 0 on the first sample, and the fade-out
                    // mirrors it to 0 on the last sample.
                    float fade = 0.5f * (1.0f - (float)Math.Cos(Math.PI * i / fadeSamples));
                    x *= fade;
                }
                else if (i >= len - fadeSamples)
                {
                    int tail = len - 1 - i;
                    float fade = 0.5f * (1.0f - (float)Math.Cos(Math.PI * tail / fadeSamples));
                    x *= fade;
                }

                // A final hard clamp to ±0.95.
                samples[i] = Math.Max(-0.95f, Math.Min(0.95f, x));
            }

            return true;
        }
    }
}
