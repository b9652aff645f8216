using System;
using System.Collections.Generic;
using System.Linq;
using RepoMimicMod.Voice;
using UnityEngine;
using Xunit;
using static RepoMimicMod.Tests.TestWorld;

namespace RepoMimicMod.Tests
{
    public class VoiceTests
    {
        private const int Rate = PlayerVoiceCaptureBuffer.TargetSampleRate;
        private static VoiceSnippetManager Manager => VoiceSnippetManager.Instance;

        private static List<VoiceSnippet> ClipsOf(PlayerAvatar p) =>
            typeof(VoiceSnippetManager).GetField("_allSnippets", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(Manager) is List<VoiceSnippet> all ? all.Where(s => s.SpeakerSteamId == p.steamID).ToList() : null;

        /// <summary>Pushes audio at 16 kHz in 10 ms callbacks and returns the finished clips.</summary>
        private static List<CompletedSnippetData> Cut(float[] audio, PlayerVoiceCaptureBuffer buffer = null)
        {
            buffer ??= new PlayerVoiceCaptureBuffer("1", "Ann");
            for (int i = 0; i < audio.Length; i += 160)
                buffer.PushMonoFloat(audio[i..Math.Min(i + 160, audio.Length)], Rate);
            return buffer.DrainCompleted() ?? new List<CompletedSnippetData>();
        }

        private static float Seconds(CompletedSnippetData c) => c.Samples.Length / (float)c.SampleRate;

        private static float[] Repeat(int times, params float[][] parts) =>
            Concat(Enumerable.Range(0, times).SelectMany(_ => parts).ToArray());

        [Fact]
        public void LocalMicrophoneRemoteVoiceAndTtsEachBecomeClipsUnderTheSpeakersSteamId()
        {
            Start();
            PlayerAvatar ann = GameWorld.AddPlayer("Ann"), bob = GameWorld.AddPlayer("Bob");
            Engine.Step(1f / 60f);
            float[] sentence = Concat(Voiced(1.2f, 48000), Silence(1f, 48000));
            GameWorld.Speak("Ann", sentence, 48000, false);   // through the Photon voice post-processor
            GameWorld.Speak("Bob", sentence, 48000, false);   // through Bob's voice AudioSource tap
            Engine.Run(2.5f);
            // Bob's TTS plays while his voice stream keeps running: the two must not mix in one clip.
            GameWorld.Speak("Bob", Voiced(0.8f, 22050, 220f), 22050, true);
            Engine.Run(2f);

            List<VoiceSnippet> annClips = ClipsOf(ann), bobClips = ClipsOf(bob);
            Assert.Single(annClips);
            Assert.Equal(2, bobClips.Count);
            Assert.InRange(annClips[0].DurationSeconds, 1.2f, 1.55f);
            Assert.InRange(bobClips[0].DurationSeconds, 1.2f, 1.55f);
            Assert.InRange(bobClips[1].DurationSeconds, 0.75f, 1.15f);
            Assert.Equal("Bob", bobClips[1].SpeakerName);
        }

        [Theory]
        [InlineData("EnableVoiceCapture", 0, 0, 0)]
        [InlineData("CaptureLocalVoice", 0, 1, 1)]
        [InlineData("CaptureRemoteVoice", 1, 0, 1)]
        [InlineData("CaptureTtsVoice", 1, 1, 0)]
        public void EachCaptureSwitchOffInTheConfigStopsCaptureFromItsSource(string key, int local, int remote, int tts)
        {
            string dir = Start();
            SetConfig(dir, key, "false");
            Start(dir);
            PlayerAvatar ann = GameWorld.AddPlayer("Ann"), bob = GameWorld.AddPlayer("Bob"), cid = GameWorld.AddPlayer("Cid");
            Engine.Step(1f / 60f);
            float[] sentence = Concat(Voiced(1f, 48000), Silence(0.6f, 48000));
            GameWorld.Speak("Ann", sentence, 48000, false);
            GameWorld.Speak("Bob", sentence, 48000, false);
            GameWorld.Speak("Cid", sentence, 48000, true);
            Engine.Run(2f);
            Assert.Equal(new[] { local, remote, tts }, new[] { ClipsOf(ann).Count, ClipsOf(bob).Count, ClipsOf(cid).Count });
        }

        [Fact]
        public void OnsetNeedsSustainedVoiceAndHangoverJoinsShortPausesButEndsAtLongOnes()
        {
            // 40 ms blips never confirm an onset (800 Hz, dense enough to make a clip if they did).
            Assert.Empty(Cut(Concat(Repeat(15, Voiced(0.04f, Rate, 800f), Silence(0.1f, Rate)), Silence(0.6f, Rate))));

            // A clip holds the 250 ms pre-roll (silence before the onset included), the speech and 60 ms after it.
            var one = Cut(Concat(Silence(0.5f, Rate), Voiced(1f, Rate), Silence(0.6f, Rate)));
            Assert.InRange(Seconds(Assert.Single(one)), 1.22f, 1.28f);

            // Still open 0.3 s after the speech; closed once 0.4 s of quiet has passed.
            var buffer = new PlayerVoiceCaptureBuffer("1", "Ann");
            Assert.Empty(Cut(Concat(Voiced(1f, Rate), Silence(0.3f, Rate)), buffer));
            Assert.Single(Cut(Silence(0.15f, Rate), buffer));

            // A 0.3 s pause stays inside one utterance, a 0.5 s pause splits it in two.
            Assert.Single(Cut(Concat(Voiced(0.8f, Rate), Silence(0.3f, Rate), Voiced(0.8f, Rate), Silence(0.5f, Rate))));
            Assert.Equal(2, Cut(Concat(Voiced(0.8f, Rate), Silence(0.5f, Rate), Voiced(0.8f, Rate), Silence(0.5f, Rate))).Count);

            // Continuous speech is cut at the maximum length.
            var longTalk = Cut(Concat(Voiced(5f, Rate), Silence(0.5f, Rate)));
            Assert.Equal(2, longTalk.Count);
            Assert.InRange(Seconds(longTalk[0]), 3.7f, 3.81f);
        }

        [Theory]
        [InlineData(0.10f, 0.60f, 0)]   // too short: 0.25 s pre-roll + 0.1 s + 60 ms < 0.45 s
        [InlineData(0.06f, 0.34f, 0)]   // too sparse: 3 active frames in 20 is below 22 %
        [InlineData(0.10f, 0.20f, 1)]   // same pattern denser: 5 in 15 is kept
        [InlineData(0f, 0f, 0)]         // silence
        [InlineData(-1f, 0f, 0)]        // loud white noise opens utterances but is rejected
        public void ShortSparseSilentAndNoisyAudioGivesNoClip(float voiced, float gap, int clips)
        {
            // 800 Hz keeps the zero-crossing rate of the sparse clips above the 0.008 floor, so only the ratio decides.
            float[] audio = voiced > 0f ? Concat(Silence(0.5f, Rate), Repeat(gap > 0.5f ? 1 : 8, Voiced(voiced, Rate, 800f), Silence(gap, Rate)))
                : voiced < 0f ? Noise(3f, Rate, 0.3f) : Silence(3f, Rate);
            Assert.Equal(clips, Cut(Concat(audio, Silence(0.6f, Rate))).Count);
        }

        [Theory]
        [InlineData(0.05f)]
        [InlineData(0.95f)]
        public void ClipsAreNormalisedWithinPlusMinus095AndScored(float amplitude)
        {
            // A pulse-like voice (strong harmonics) has peaks far above its RMS, so the gain drives it past the knee.
            float[] voice = Voiced(1.5f, Rate, 120f, amplitude).Select((s, i) => s + amplitude * 0.6f * MathF.Pow(MathF.Sin(MathF.PI * 120f * i / Rate), 31)).ToArray();
            var clip = Assert.Single(Cut(Concat(voice, Silence(0.6f, Rate))));
            float peak = clip.Samples.Max(Math.Abs);
            float rms = MathF.Sqrt(clip.Samples.Average(s => s * s));
            Assert.InRange(peak, 0.6f, 0.95f);
            Assert.InRange(rms, 0.15f, 0.3f);
            Assert.InRange(clip.QualityScore, 0.1f, 1f);
        }

        [Fact]
        public void EvictionTakesPlayedClipsFirstThenTheOldest()
        {
            Start();
            MimicConfig.MaxSnippetsPerPlayer.Value = 3;
            for (int id = 1; id <= 3; id++)
            {
                Manager.RegisterRemoteSnippet(id, "ann", "Ann", Rate, Voiced(1f, Rate));
                Engine.Step(1f);
            }
            Manager.GetSnippetById(2).LastPlayedRealtime = Time.realtimeSinceStartup;
            Manager.RegisterRemoteSnippet(4, "ann", "Ann", Rate, Voiced(1f, Rate));
            Assert.Null(Manager.GetSnippetById(2));
            Manager.RegisterRemoteSnippet(5, "ann", "Ann", Rate, Voiced(1f, Rate));
            Assert.Null(Manager.GetSnippetById(1));
            Manager.RegisterRemoteSnippet(6, "bob", "Bob", Rate, Voiced(1f, Rate));   // another speaker's cap is separate
            Assert.Equal(new[] { 3, 4, 5, 6 }, new[] { 3, 4, 5, 6 }.Where(id => Manager.GetSnippetById(id) != null));
            Assert.Equal(4, Manager.TotalSnippetCount);
        }

        [Fact]
        public void PreferredSpeakersClipsAreChosenAndOthersOnlyWithFallback()
        {
            Start();
            for (int id = 1; id <= 3; id++) Manager.RegisterRemoteSnippet(id, "ann", "Ann", Rate, Voiced(1f, Rate));
            for (int id = 4; id <= 6; id++) Manager.RegisterRemoteSnippet(id, "bob", "Bob", Rate, Voiced(1f, Rate));
            Engine.Step(0.5f);

            for (int i = 0; i < 30; i++) Assert.Equal("ann", Manager.SelectBestSnippet("ann", allowFallback: false).SpeakerSteamId);
            Assert.Null(Manager.SelectBestSnippet("cid", allowFallback: false));
            var drawn = Enumerable.Range(0, 60).Select(_ => Manager.SelectBestSnippet("cid", allowFallback: true).SpeakerSteamId).ToList();
            Assert.Contains("ann", drawn);
            Assert.Contains("bob", drawn);
            Assert.Equal(Time.realtimeSinceStartup, Manager.SelectBestSnippet("bob", false).LastPlayedRealtime);
        }

        [Theory]
        [InlineData(44100, 16000)]
        public void ResamplingKeepsDurationAndPitch(int from, int to)
        {
            float[] tone = Enumerable.Range(0, from * 2).Select(i => MathF.Sin(2f * MathF.PI * 440f * i / from)).ToArray();
            float[] output = ImaAdpcmCodec.ResampleMono(tone, from, to);
            Assert.Equal(2f, output.Length / (float)to, 2);
            int Crossings(float[] s) => Enumerable.Range(1, s.Length - 1).Count(i => (s[i - 1] < 0f) != (s[i] < 0f));
            Assert.InRange(Crossings(output[..to]), Crossings(tone[..from]) - 3, Crossings(tone[..from]) + 3);   // the first second
        }
    }
}
