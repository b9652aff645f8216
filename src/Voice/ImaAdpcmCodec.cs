/*
 * Compresses voice clips for the network with IMA ADPCM (4 bits a sample) and converts mono audio
 * between sample rates by linear interpolation. MimicNetworkSync encodes a clip once before cutting
 * it into chunks and decodes the reassembled bytes on the receiving peer; PlayerVoiceCaptureBuffer
 * uses ResampleMono to bring captured audio to 16 kHz.
 *
 * Encoded layout (all integers little-endian):
 *   bytes 0-3   int32  sample rate of the encoded audio (the target rate)
 *   bytes 4-7   int32  sample count
 *   bytes 8-9   int16  initial predictor (the first sample as 16-bit PCM)
 *   byte  10    uint8  initial step index (0-88)
 *   bytes 11-   ceil(count / 2) bytes of 4-bit codes, two samples a byte, low nibble first
 */
using System;

namespace RepoMimicMod.Voice
{
    public static class ImaAdpcmCodec
    {
        private const int HeaderSize = 11;

        private static readonly int[] StepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
            19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
            130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
            876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
            5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        private static readonly int[] IndexTable =
        {
            -1, -1, -1, -1, 2, 4, 6, 8,
            -1, -1, -1, -1, 2, 4, 6, 8
        };

        /// <summary>
        /// Linear interpolation between neighbouring samples, with no low-pass filter. The output
        /// has round(length × toRate / fromRate) samples; for example, 480 samples at 48000 Hz
        /// become 160 at 16000 Hz. Equal rates return the input array itself, not a copy, and a
        /// null input gives an empty array.
        /// </summary>
        public static float[] ResampleMono(float[] samples, int fromRate, int toRate)
        {
            if (samples == null || samples.Length == 0) return new float[0];
            if (fromRate <= 0) throw new ArgumentOutOfRangeException(nameof(fromRate));
            if (toRate <= 0) throw new ArgumentOutOfRangeException(nameof(toRate));
            if (fromRate == toRate) return samples;

            int outLength = (int)Math.Round((double)samples.Length * toRate / fromRate);
            var output = new float[outLength];
            double step = (double)fromRate / toRate;
            int last = samples.Length - 1;
            for (int i = 0; i < outLength; i++)
            {
                double srcPos = i * step;
                int i0 = Math.Min((int)srcPos, last);
                int i1 = Math.Min(i0 + 1, last);
                float frac = (float)(srcPos - i0);
                output[i] = samples[i0] + (samples[i1] - samples[i0]) * frac;
            }

            return output;
        }

        /// <summary>
        /// Resamples to targetSampleRate, then encodes in the layout described at the top of this
        /// file. Null or empty samples, or a rate of 0 or below, give an empty array, which
        /// MimicNetworkSync takes as nothing to send.
        /// </summary>
        public static byte[] Encode(float[] samples, int sampleRate, int targetSampleRate)
        {
            if (samples == null || samples.Length == 0 || sampleRate <= 0 || targetSampleRate <= 0) return new byte[0];

            float[] resampled = ResampleMono(samples, sampleRate, targetSampleRate);
            int count = resampled.Length;
            var output = new byte[HeaderSize + (count + 1) / 2];

            int predictor = ToPcm16(resampled[0]);
            int index = 0;
            WriteInt32(output, 0, targetSampleRate);
            WriteInt32(output, 4, count);
            output[8] = (byte)(predictor & 0xFF);
            output[9] = (byte)((predictor >> 8) & 0xFF);
            output[10] = (byte)index;

            for (int i = 0; i < count; i++)
            {
                int step = StepTable[index];
                int diff = ToPcm16(resampled[i]) - predictor;
                int code = 0;
                if (diff < 0)
                {
                    code = 8;
                    diff = -diff;
                }

                // Quantises the difference to three magnitude bits, building the same delta the
                // decoder will rebuild from them, so both sides track one predictor.
                int delta = step >> 3;
                if (diff >= step)
                {
                    code |= 4;
                    diff -= step;
                    delta += step;
                }
                step >>= 1;
                if (diff >= step)
                {
                    code |= 2;
                    diff -= step;
                    delta += step;
                }
                step >>= 1;
                if (diff >= step)
                {
                    code |= 1;
                    delta += step;
                }

                predictor = Clamp((code & 8) != 0 ? predictor - delta : predictor + delta, short.MinValue, short.MaxValue);
                index = Clamp(index + IndexTable[code], 0, StepTable.Length - 1);

                int byteIndex = HeaderSize + (i >> 1);
                if ((i & 1) == 0)
                {
                    output[byteIndex] = (byte)code;
                }
                else
                {
                    output[byteIndex] |= (byte)(code << 4);
                }
            }

            return output;
        }

        /// <summary>
        /// The inverse of Encode; samples come back in -1..1 at the rate stored in the header.
        /// Malformed input (null, shorter than the header, a rate of 0 or below, a negative count,
        /// a step index above 88, or fewer code bytes than the count needs) gives null with
        /// sampleRate 0; VoiceSnippetManager.RegisterRemoteSnippet ignores a null clip. Bytes past
        /// the last needed code are ignored.
        /// </summary>
        public static float[] Decode(byte[] data, out int sampleRate)
        {
            sampleRate = 0;
            if (data == null || data.Length < HeaderSize) return null;

            int rate = ReadInt32(data, 0);
            int count = ReadInt32(data, 4);
            int predictor = (short)(data[8] | (data[9] << 8));
            int index = data[10];
            if (rate <= 0 || count < 0 || index >= StepTable.Length) return null;
            if (data.Length - HeaderSize < ((long)count + 1) / 2) return null;

            var output = new float[count];
            for (int i = 0; i < count; i++)
            {
                int packed = data[HeaderSize + (i >> 1)];
                int code = (i & 1) == 0 ? packed & 0x0F : packed >> 4;

                int step = StepTable[index];
                int delta = step >> 3;
                if ((code & 4) != 0) delta += step;
                if ((code & 2) != 0) delta += step >> 1;
                if ((code & 1) != 0) delta += step >> 2;

                predictor = Clamp((code & 8) != 0 ? predictor - delta : predictor + delta, short.MinValue, short.MaxValue);
                index = Clamp(index + IndexTable[code], 0, StepTable.Length - 1);
                output[i] = predictor / 32768f;
            }

            sampleRate = rate;
            return output;
        }

        private static int ToPcm16(float sample)
        {
            float clamped = sample < -1f ? -1f : (sample > 1f ? 1f : sample);
            return (int)Math.Round(clamped * 32767f);
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private static int ReadInt32(byte[] buffer, int offset)
        {
            return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
        }
    }
}
