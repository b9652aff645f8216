/*
 * Checks the mimic's multiplayer path: state events, voice clips sent as ADPCM-encoded chunks, and
 * play events, as raised by the room master and consumed by MimicNetworkSync.OnEvent. Capture
 * patches PhotonNetwork.RaiseEvent with a Harmony prefix that records each code and payload into
 * the static Sent list, and Dispose removes that patch after each test. Mimic builds the shared
 * fixture of two players, one remote clip, a level and a spawned mimic, optionally in a hosted
 * room. One test replays raw framed bytes from a loopback TCP link into a second, joining world.
 * Others feed recorded or hand-made events straight to OnEvent to probe ordering, duplicates,
 * early plays and malformed payloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using RepoMimicMod.Mimic;
using RepoMimicMod.Network;
using RepoMimicMod.Voice;
using UnityEngine;
using Xunit;
using static RepoMimicMod.Tests.TestWorld;

namespace RepoMimicMod.Tests
{
    /// <summary>Multiplayer: the master's mimic state, voice clips and play events reach a client's copy.</summary>
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// One Harmony id is shared by Capture and Dispose so that UnpatchAll removes only this
        /// test patch.
        /// </summary>
        private const string CaptureId = "tests.network.capture";
        /// <summary>
        /// Static because the Harmony prefix is static; Capture clears it before each recording.
        /// </summary>
        private static readonly List<EventData> Sent = new List<EventData>();
        private static MimicNetworkSync Sync => MimicNetworkSync.Instance;
        /// <summary>
        /// The port returned by HostRoom, which the first test uses to open a tap connection to the
        /// room.
        /// </summary>
        private static int _port;

        public void Dispose() => new Harmony(CaptureId).UnpatchAll(CaptureId);

        /// <summary>Records every event the mod raises, as the receiving side would get it.</summary>
        private static void Capture()
        {
            Sent.Clear();
            // The prefix returns void, so Harmony still runs the real RaiseEvent after recording.
            new Harmony(CaptureId).Patch(AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.RaiseEvent)),
                prefix: new HarmonyMethod(typeof(NetworkTests), nameof(Record)));
        }

        /// <summary>
        /// Harmony binds prefix parameters by name, so these must match RaiseEvent's parameter
        /// names; Sender is fixed at 1 to look like an event from another player.
        /// </summary>
        private static void Record(byte eventCode, object eventContent) =>
            Sent.Add(new EventData { Code = eventCode, CustomData = eventContent, Sender = 1 });

        /// <summary>Ann and Bob, clip 777 of the one heard, a level and a spawned mimic; in a room this process is its master.</summary>
        private static EnemyMimic Mimic(bool room = true, string heard = "Ann")
        {
            Start();
            if (room) _port = PhotonNetwork.HostRoom(0);
            GameWorld.AddPlayer("Ann");
            GameWorld.AddPlayer("Bob");
            Clip(777, heard);
            GameWorld.BuildLevel();
            GameWorld.SpawnMimic();
            return (EnemyMimic)GameWorld.MimicComponent("EnemyMimic");
        }

        private static void Clip(int id, string speaker)
        {
            PlayerAvatar p = GameWorld.FindPlayer(speaker);
            // Registers 2.5 s at 16000 Hz, i.e. 40000 samples, as a clip already heard from that
            // player.
            VoiceSnippetManager.Instance.RegisterRemoteSnippet(id, p.steamID, speaker, 16000, Voiced(2.5f, 16000));
        }

        private static AudioSource Voice(EnemyMimic mimic) => mimic.GetComponent<AudioSource>();

        /// <summary>Frames at about real pace until done, as the relay delivers from another thread.</summary>
        private static bool Until(Func<bool> done, int ms = 5000)
        {
            // A wall-clock budget with a 1 ms sleep per frame gives the relay thread time to
            // deliver between steps.
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms)
            {
                Engine.Step(1f / 60f);
                Thread.Sleep(1);
            }
            return done();
        }

        /// <summary>
        /// Reads one frame whose first four bytes hold the body length in the machine's byte order,
        /// and returns it with that prefix so it can be written back verbatim; a prefix of 10
        /// yields 14 bytes.
        /// </summary>
        private static byte[] ReadFrame(Stream s)
        {
            var frame = new byte[4];
            s.ReadExactly(frame);
            Array.Resize(ref frame, 4 + BitConverter.ToInt32(frame));
            s.ReadExactly(frame, 4, frame.Length - 4);
            return frame;
        }

        [Fact]
        public void ClientCopyOfTheMastersMimicTakesItsStateDisguiseAndVoice()
        {
            // The master: only Bob has been heard, so its mimic takes Bob's look and plays his clip.
            EnemyMimic master = Mimic(heard: "Bob");
            using var tap = new TcpClient();
            tap.Connect(IPAddress.Loopback, _port);
            // The room's cache, sent as the link opens: the mimic's instantiation and its buffered spawn.
            byte[] spawn = ReadFrame(tap.GetStream()).Concat(ReadFrame(tap.GetStream())).ToArray();
            var wire = new MemoryStream();
            // Everything the room sends after the cached frames is copied in the background into
            // wire until the link closes.
            var copying = tap.GetStream().CopyToAsync(wire);
            Assert.True(Until(() => Voice(master).isPlaying));
            GameWorld.StunMimic(5f);
            Engine.Run(0.5f);
            Assert.Equal(MimicAiState.Stunned, GameWorld.Private<MimicAiState>(master, "_state"));
            Assert.Equal("Bob", GameWorld.Private<PlayerAvatar>(master, "_disguisePlayer").playerName);
            // Leaving the room closes the link, which lets the background copy finish; the test
            // waits up to five seconds for it.
            PhotonNetwork.LeaveRoom();
            copying.Wait(5000);

            // The client: only Ann has been heard here, so its copy, spawned by the master's spawn alone, first dresses as Ann.
            Start();
            GameWorld.AddPlayer("Ann");
            GameWorld.AddPlayer("Bob");
            Clip(5, "Ann");
            GameWorld.BuildLevel();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The client joins a listener the test owns, so the test plays the room by writing the
            // recorded bytes.
            PhotonNetwork.JoinRoom(((IPEndPoint)listener.LocalEndpoint).Port);
            using TcpClient room = listener.AcceptTcpClient();
            listener.Stop();
            // Only the two cached frames are sent first, so the copy can choose a disguise before
            // any state arrives.
            room.GetStream().Write(spawn);
            Assert.True(Until(() => GameWorld.Private<PlayerAvatar>(GameWorld.MimicComponent("EnemyMimic"), "_disguisePlayer") != null));
            var client = (EnemyMimic)GameWorld.MimicComponent("EnemyMimic");
            Assert.Equal("Ann", GameWorld.Private<PlayerAvatar>(client, "_disguisePlayer").playerName);

            // Replaying the recorded traffic delivers the stun state, Bob's disguise and his clip.
            room.GetStream().Write(wire.ToArray());
            Assert.True(Until(() => GameWorld.Private<MimicAiState>(client, "_state") == MimicAiState.Stunned));
            Engine.Run(0.5f);
            Assert.Equal("Bob", GameWorld.Private<PlayerAvatar>(client, "_disguisePlayer").playerName);
            VoiceSnippet clip = VoiceSnippetManager.Instance.GetSnippetById(777);
            // 2.5 s at 16000 Hz resampled to 12000 Hz gives 30000 samples.
            Assert.Equal((12000, 30000), (clip.SampleRate, clip.Samples.Length)); // 15011 bytes: three chunks
            AudioSource voice = Voice(client);
            Assert.EndsWith("_777", voice.clip.name);
            Assert.True(voice.Played.Count > 0);
        }

        [Theory]
        [InlineData(48000, 12000, 1.0f, false)]
        [InlineData(12000, 12000, 0.50008f, false)] // an odd count: the last byte holds one code
        [InlineData(44100, 12000, 1.0f, true)]
        public void AdpcmRoundTripKeepsRateAndLengthAndStaysCloseToTheInput(int rate, int target, float seconds, bool noise)
        {
            float[] input = noise ? Noise(seconds, rate, 0.3f) : Voiced(seconds, rate);
            // The reference is the input resampled to the target rate, so only the encoding loss
            // is measured.
            float[] expected = ImaAdpcmCodec.ResampleMono(input, rate, target);
            float[] output = ImaAdpcmCodec.Decode(ImaAdpcmCodec.Encode(input, rate, target), out int outRate);
            Assert.Equal(target, outRate);
            Assert.Equal(expected.Length, output.Length);
            double err = 0, sig = 0;
            for (int i = 0; i < output.Length; i++)
            {
                err += (output[i] - expected[i]) * (output[i] - expected[i]);
                sig += expected[i] * expected[i];
            }
            // The squared error must stay under 0.5% of the signal energy for a voiced input and
            // 6% for noise.
            Assert.True(err < sig * (noise ? 0.06 : 0.005), $"error {err / sig:0.0000} of the signal");
        }

        [Fact]
        public void ChunksInAnyOrderOrRepeatedRebuildTheClipAndUpToFourEarlyPlaysRunWhenItCompletes()
        {
            EnemyMimic mimic = Mimic();
            Capture();
            // Playing on the master raises the chunk and play events that are replayed below.
            mimic.ForcePlayVoiceSnippet(false);
            EventData[] chunks = Sent.Where(e => e.Code == MimicNetworkSync.EventVoiceChunk).ToArray();
            EventData play = Sent.Single(e => e.Code == MimicNetworkSync.EventVoicePlay);
            Assert.Equal(3, chunks.Length);
            // Stopping the voice and clearing all clips leaves this process like a client that
            // lacks clip 777.
            mimic.GetComponent<MimicVoiceEmitter>().StopVoice();
            VoiceSnippetManager.Instance.ClearAll();

            // Six plays before the clip: the first four are held, the rest dropped.
            for (int i = 1; i <= 6; i++)
            {
                var data = (object[])((object[])play.CustomData).Clone();
                // Index 3 of the play payload holds the pitch, set to 1.01 through 1.06 so each
                // play can be told apart.
                data[3] = 1f + i / 100f;
                Sync.OnEvent(new EventData { Code = play.Code, CustomData = data });
            }
            // Chunks arrive out of order and one twice; with chunk 1 still missing, no clip exists
            // and nothing plays.
            foreach (int i in new[] { 2, 0, 2 }) Sync.OnEvent(chunks[i]);
            Assert.Null(VoiceSnippetManager.Instance.GetSnippetById(777));
            Assert.False(Voice(mimic).isPlaying);

            Sync.OnEvent(chunks[1]);
            VoiceSnippet clip = VoiceSnippetManager.Instance.GetSnippetById(777);
            // Index 5 of each chunk payload holds its bytes; joined in send order, they decode to
            // the stored samples.
            byte[] whole = chunks.SelectMany(c => (byte[])((object[])c.CustomData)[5]).ToArray();
            Assert.Equal(ImaAdpcmCodec.Decode(whole, out _), clip.Samples);
            Assert.True(Voice(mimic).isPlaying);
            Assert.EndsWith("_777", Voice(mimic).clip.name);
            // Pitch 1.04 belongs to the fourth held play, so the held plays run in order and the
            // fifth and sixth were dropped.
            Assert.Equal(1.04f, Voice(mimic).pitch, 3);
        }

        [Fact]
        public void MalformedEventsAreIgnoredWithoutThrowing()
        {
            EnemyMimic mimic = Mimic();
            int view = GameWorld.Mimic.GetComponentInChildren<PhotonView>(true).ViewID;
            EventData Ev(byte code, params object[] data) => new EventData { Code = code, CustomData = data };
            // A null event, a non-array payload, payloads too short or with bad types, bad chunk
            // indices or counts, a zero rate, a sample count past the data, a wrong pitch type, an
            // unknown view id and an unknown code.
            var events = new[]
            {
                null,
                new EventData { Code = 175, CustomData = "not an array" },
                Ev(174, view, 2),
                Ev(174, view, 300, "x", 0, 0, 0f, 0f, 0f),
                Ev(175, 5, 0, 0, "", "Ann", new byte[30]),
                Ev(175, 5, 2, 2, "", "Ann", new byte[30]),
                Ev(175, 5, 1, -1, "", "Ann", new byte[30]),
                Ev(175, 5, 1, 0, "", "Ann", null),
                Ev(175, "five", 1, 0, "", "Ann", new byte[30]),
                Ev(175, 6, 1, 0, "", "Ann", new byte[30]), // rate 0
                Ev(175, 7, 1, 0, "", "Ann", new byte[] { 0x80, 0x3E, 0, 0, 0xFF, 0xFF, 0xFF, 0x7F, 0, 0, 0, 1, 2 }), // count past the data
                Ev(176, view, 5, "", "high", false),
                Ev(176, view, 5, ""),
                Ev(176, 424242, 5, "", 1f, false),
                Ev(99, 1),
            };
            foreach (EventData e in events) Sync.OnEvent(e);
            Engine.Run(0.2f);
            // After every malformed event, only clip 777 may exist and no voice may play.
            Assert.Equal(1, VoiceSnippetManager.Instance.TotalSnippetCount); // clip 777 only
            Assert.False(Voice(mimic).isPlaying);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void VoiceIsSentOnlyInARoomWithSyncOnAndStateOnlyInARoom(bool room, bool sync)
        {
            EnemyMimic mimic = Mimic(room);
            // Without a room, view ids are assigned by hand so the mimic's PhotonViews still carry
            // ids.
            if (!room) foreach (PhotonView v in GameWorld.Mimic.GetComponentsInChildren<PhotonView>(true)) v.ViewID = 500 + v.GetInstanceID() % 400;
            MimicConfig.SyncVoiceOverNetwork.Value = sync;
            Capture();
            mimic.ForcePlayVoiceSnippet(false);
            Engine.Run(1f);
            Assert.True(Voice(mimic).isPlaying);
            // Chunk and play events are raised only in a room with voice sync on, while state
            // events are raised in any room.
            Assert.Equal(room && sync, Sent.Any(e => e.Code == MimicNetworkSync.EventVoiceChunk));
            Assert.Equal(room && sync, Sent.Any(e => e.Code == MimicNetworkSync.EventVoicePlay));
            Assert.Equal(room, Sent.Any(e => e.Code == MimicNetworkSync.EventMimicState));
        }

        [Fact]
        public void LeavingTheRoomClearsClipsAndSessionCaches()
        {
            EnemyMimic mimic = Mimic();
            Capture();
            mimic.ForcePlayVoiceSnippet(false);
            EventData[] chunks = Sent.Where(e => e.Code == MimicNetworkSync.EventVoiceChunk).ToArray();
            // Copies of the chunks under clip id 900, so they cannot merge with the registered
            // clip 777.
            var renamed = chunks.Select(c => { var d = (object[])((object[])c.CustomData).Clone(); d[0] = 900; return new EventData { Code = c.Code, CustomData = d }; }).ToArray();
            Sync.OnEvent(renamed[0]); // an incoming clip half received

            Assert.True(PhotonNetwork.LeaveRoom());
            // Leaving the room must drop every stored clip, including clip 777.
            Assert.Equal(0, VoiceSnippetManager.Instance.TotalSnippetCount);

            // The next room: the rest of the old clip rebuilds nothing, and the same clip id is sent again.
            PhotonNetwork.HostRoom(0);
            Sync.OnEvent(renamed[1]);
            Sync.OnEvent(renamed[2]);
            Assert.Null(VoiceSnippetManager.Instance.GetSnippetById(900));
            Clip(777, "Ann");
            Sent.Clear();
            mimic.ForcePlayVoiceSnippet(false);
            // All three chunks of clip 777 are sent again, showing the record of clips already
            // sent was cleared with the room.
            Assert.Equal(3, Sent.Count(e => e.Code == MimicNetworkSync.EventVoiceChunk));
        }
    }
}
