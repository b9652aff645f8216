// Stand-in for Unity's audio: AudioClip with real samples, AudioSource whose playback advances with the frame loop and runs OnAudioFilterRead, AudioSettings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        /// <summary>Rate of the mixer output (and of the data OnAudioFilterRead receives).</summary>
        public static int outputSampleRate { get; set; } = 48000;
    }

    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        /// <summary>Frames per channel.</summary>
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Copies interleaved samples starting at frame offsetSamples into data (wrapping at the end, like Unity).</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = (offsetSamples * channels) % _data.Length;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        /// <summary>Writes interleaved samples starting at frame offsetSamples (wrapping at the end, like Unity).</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = (offsetSamples * channels) % _data.Length;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Mono value of frame i (channels averaged).</summary>
        internal float MonoAt(int frame)
        {
            float sum = 0f;
            int b = frame * channels;
            for (int c = 0; c < channels; c++) sum += _data[b + c];
            return sum / channels;
        }
    }

    /// <summary>
    /// Plays its clip (or samples fed to it) as the frame loop advances: every frame it makes
    /// deltaTime * AudioSettings.outputSampleRate mono output frames, hands them to
    /// OnAudioFilterRead(float[] data, int channels) of every enabled MonoBehaviour on its
    /// GameObject, then applies volume and records the result in Played.
    /// </summary>
    public sealed class AudioSource : Behaviour, ICloneAware
    {
        private bool _playing, _paused, _streaming;
        private double _position;      // in clip frames
        private double _frameCarry;    // fractional output frames carried between frames
        private Queue<float> _fed = new Queue<float>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        /// <summary>Everything this source played (mono, after the filters and volume, at AudioSettings.outputSampleRate). Gaps where nothing played are left out.</summary>
        public List<float> Played { get; private set; } = new List<float>();

        /// <summary>Playing its clip, or streaming samples given with Feed.</summary>
        public bool isPlaying => _playing && !_paused;

        public int timeSamples { get => (int)_position; set => _position = Math.Max(0, value); }

        /// <summary>A copy made by Instantiate starts silent, with nothing played.</summary>
        void ICloneAware.OnCloned()
        {
            _playing = _paused = _streaming = false;
            _position = _frameCarry = 0.0;
            _fed = new Queue<float>();
            Played = new List<float>();
        }

        public void Play()
        {
            _position = 0.0;
            _paused = false;
            _playing = clip != null || _streaming;
        }

        public void Stop()
        {
            _playing = _paused = _streaming = false;
            _position = 0.0;
            _fed.Clear();
        }


        /// <summary>
        /// Host/game hook: streams samples into this source as a voice stream would (mono, any rate).
        /// They are resampled to the output rate and play out over the following frames; the source
        /// keeps streaming (silence when the queue is empty) until Stop().
        /// </summary>
        public void Feed(float[] samples, int sampleRate)
        {
            if (samples == null || samples.Length == 0 || sampleRate <= 0) return;
            foreach (float s in Resample(samples, sampleRate, AudioSettings.outputSampleRate)) _fed.Enqueue(s);
            _streaming = true;
            _playing = true;
            _paused = false;
        }

        /// <summary>Linear resampling of mono samples (the host and the game stand-ins share it).</summary>
        internal static float[] Resample(float[] src, int from, int to)
        {
            if (from == to) return (float[])src.Clone();
            int n = (int)Math.Max(1, Math.Round((double)src.Length * to / from));
            var dst = new float[n];
            double step = (double)from / to;
            for (int i = 0; i < n; i++)
            {
                double p = i * step;
                int a = Math.Min((int)p, src.Length - 1), b = Math.Min(a + 1, src.Length - 1);
                float f = (float)(p - Math.Floor(p));
                dst[i] = src[a] + (src[b] - src[a]) * f;
            }
            return dst;
        }

        /// <summary>One frame of audio for every source in the scene (called by Engine.Step).</summary>
        internal static void MixAll(float dt)
        {
            var sources = Engine.AllGameObjects.Where(g => g).SelectMany(g => g.components.OfType<AudioSource>()).ToList();
            foreach (var s in sources) if (s) s.Mix(dt);
        }

        private void Mix(float dt)
        {
            if (!_playing) return;
            if (!isActiveAndEnabled) { Stop(); return; }   // Unity stops a source that is disabled or deactivated
            if (_paused) return;

            double want = dt * (double)AudioSettings.outputSampleRate + _frameCarry;
            int n = (int)Math.Floor(want);
            _frameCarry = want - n;
            if (n <= 0) return;

            var data = new float[n];
            bool sounded = false;
            for (int i = 0; i < n; i++)
            {
                float v = 0f;
                if (_fed.Count > 0) { v += _fed.Dequeue(); sounded = true; }
                if (clip != null && clip.samples > 0 && _position >= 0 && (_position < clip.samples || loop))
                {
                    if (_position >= clip.samples) _position %= clip.samples;
                    int a = (int)_position;
                    int b = a + 1 < clip.samples ? a + 1 : (loop ? 0 : a);
                    float f = (float)(_position - a);
                    v += clip.MonoAt(a) + (clip.MonoAt(b) - clip.MonoAt(a)) * f;
                    _position += Math.Max(0f, pitch) * clip.frequency / AudioSettings.outputSampleRate;
                    sounded = true;
                }
                data[i] = v;
            }

            RunFilters(data);
            float gain = volume;
            for (int i = 0; i < n; i++) data[i] *= gain;
            if (sounded) Played.AddRange(data);

            bool clipDone = clip == null || (!loop && _position >= clip.samples);
            if (clipDone && !_streaming) { _playing = false; _position = 0.0; }
        }

        private void RunFilters(float[] data)
        {
            foreach (var mb in gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                if (!mb || !mb.isActiveAndEnabled) continue;
                Engine.Message(mb, "OnAudioFilterRead", data, 1);
            }
        }
    }
}
