// 16-bit PCM WAV reading and writing for the host's say, tts and save commands.
using System;
using System.IO;
using System.Text;

namespace MimicHost
{
    public static class Wav
    {
        /// <summary>Reads a 16-bit PCM file of any rate, mono or stereo, as mono samples.</summary>
        public static float[] Read(string path, out int sampleRate)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidOperationException($"{path} is not a WAV file");
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidOperationException($"{path} is not a WAV file");
            int channels = 1, bits = 16;
            sampleRate = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    short format = r.ReadInt16();
                    channels = r.ReadInt16();
                    sampleRate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadInt16();
                    bits = r.ReadInt16();
                    r.ReadBytes(size - 16);
                    // Only uncompressed PCM (format 1) at 16 bits is read. Other WAV encodings
                    // throw here.
                    if (format != 1 || bits != 16) throw new InvalidOperationException($"{path}: only 16-bit PCM is read");
                }
                else if (id == "data")
                {
                    // Channels are averaged into one mono sample per frame. A data chunk placed
                    // before fmt is read with the mono defaults.
                    int frames = size / (2 * channels);
                    var samples = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++) sum += r.ReadInt16() / 32768f;
                        samples[i] = sum / channels;
                    }
                    return samples;
                }
                else r.ReadBytes(size + (size & 1));
            }
            throw new InvalidOperationException($"{path} has no data");
        }

        /// <summary>
        /// This always writes a mono 16-bit PCM file, with samples clamped to -1..1 and scaled by
        /// 32767.
        /// </summary>
        public static void Write(string path, float[] samples, int sampleRate)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + samples.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(sampleRate);
            w.Write(sampleRate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length * 2);
            foreach (float s in samples) w.Write((short)Math.Round(Math.Clamp(s, -1f, 1f) * 32767f));
        }
    }
}
