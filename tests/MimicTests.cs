/*
 * Drives the mimic enemy through a simulated game world and checks its disguise, state changes,
 * voice playback, sabotage, hazard push and animation-event sounds. Most tests begin with
 * SpawnAfterSpeech, which records speech from two players, builds the level and spawns the mimic.
 * They then advance simulated time with Engine.Step or Engine.Run and poll conditions through
 * RunUntil. Non-public fields and methods of the mimic and its parts are read, written and invoked
 * by reflection through Private, SetField and Call, so renaming those members breaks these tests
 * at run time rather than at compile time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RepoMimicMod.Mimic;
using RepoMimicMod.Voice;
using UnityEngine;
using Xunit;
using static RepoMimicMod.Tests.TestWorld;

namespace RepoMimicMod.Tests
{
    /// <summary>The mimic in the level: disguise, behaviour, voice, animation events.</summary>
    public class MimicTests
    {
        /// <summary>
        /// Every synthesized test voice is built at the game's own voice rate, so seconds passed to
        /// Voiced and Silence convert to sample counts that the recorder and emitter read without
        /// resampling.
        /// </summary>
        private const int Rate = GameWorld.VoiceSampleRate;

        /// <summary>Two players have spoken (Ann through her microphone, Bob remotely), then the level starts and the mimic spawns.</summary>
        private static EnemyMimic SpawnAfterSpeech()
        {
            Start();
            GameWorld.AddPlayer("Ann");
            GameWorld.AddPlayer("Bob");
            // Ann speaks 1.4 s of voiced sound and Bob 1.2 s, each followed by 1 s of silence; the
            // first test relies on this giving exactly two stored snippets.
            GameWorld.Speak("Ann", Concat(Voiced(1.4f, Rate, 220f), Silence(1f, Rate)), Rate, false);
            GameWorld.Speak("Bob", Concat(Voiced(1.2f, Rate, 150f), Silence(1f, Rate)), Rate, false);
            // Three seconds covers both utterances with their silences (2.4 s and 2.2 s) before
            // the level is built and the mimic chooses a disguise.
            Engine.Run(3f);
            GameWorld.BuildLevel();
            GameWorld.SpawnMimic();
            // The component is looked up by its type name and cast, so the cast fails if the mimic
            // object carries no EnemyMimic.
            return (EnemyMimic)GameWorld.MimicComponent("EnemyMimic");
        }

        /// <summary>
        /// Checks done before each 1/60 s step until the time budget is spent, then checks once
        /// more after the loop, so a condition first met on the very last step still counts; a
        /// one-second budget gives about 60 checks plus that last one.
        /// </summary>
        private static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                if (done()) return true;
                Engine.Step(1f / 60f);
            }
            return done();
        }

        /// <summary>
        /// GetMethod returns null for a missing or renamed method, so the following Invoke throws
        /// and the test fails rather than silently skipping the call.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>
        /// Same lookup as Call but for a field; a missing name makes SetValue throw.
        /// </summary>
        private static void SetField(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// The voice source is whatever AudioSource sits on the same GameObject as the
        /// MimicVoiceEmitter.
        /// </summary>
        private static AudioSource VoiceSource(EnemyMimic mimic) => mimic.GetComponent<MimicVoiceEmitter>().GetComponent<AudioSource>();

        private static VoiceSnippet Snippet(int id, float[] samples) => new VoiceSnippet(id, "1", "Ann", Rate, samples, 1f, 0f);

        [Fact]
        public void MimicPlaysTheCopiedPlayersWordsAtItsIntervalsAndStopsOnDespawn()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            Assert.Equal(2, VoiceSnippetManager.Instance.TotalSnippetCount);
            var emitter = mimic.GetComponent<MimicVoiceEmitter>();
            AudioSource source = VoiceSource(mimic);
            PlayerAvatar disguise = GameWorld.Private<PlayerAvatar>(mimic, "_disguisePlayer");

            // A voice line has to start within ten seconds of spawning, which bounds the emitter's
            // first interval.
            Assert.True(RunUntil(() => emitter.IsPlaying, 10f), "no voice line within the first interval");
            // The clip name ends in an underscore and the snippet id (for example "x_12" gives
            // 12), which is parsed back to look the snippet up and compare its speaker with the
            // disguised player.
            int clipId = int.Parse(source.clip.name.Substring(source.clip.name.LastIndexOf('_') + 1));
            VoiceSnippet played = VoiceSnippetManager.Instance.GetSnippetById(clipId);
            Assert.Equal(disguise.steamID, played.SpeakerSteamId);
            // The played pitch has to fall between 0.91 and 1.07.
            Assert.InRange(source.pitch, 0.91f, 1.07f);
            Engine.Run(0.5f);
            Assert.True(emitter.CurrentLoudness > 0.05f);
            // The source played the line's sound, not silence.
            int n = Math.Min(source.Played.Count, 4000);
            // At most the first 4000 played samples are inspected; at least 1000 must have been
            // played and their peak must pass 0.05.
            Assert.True(n > 1000);
            Assert.True(source.Played.Take(n).Select(Math.Abs).Max() > 0.05f);

            // Despawning has to stop the emitter, its AudioSource and the loudness reading at
            // once, with no frame stepped in between.
            GameWorld.Mimic.Despawn();
            Assert.False(emitter.IsPlaying);
            Assert.False(source.isPlaying);
            Assert.Equal(0f, emitter.CurrentLoudness);
        }

        [Fact]
        public void MimicWearsAClonedRigAndTheCopiedPlayersNameTagWhichShowsWhileWatchedAndHidesOnDeath()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            PlayerAvatar disguise = GameWorld.Private<PlayerAvatar>(mimic, "_disguisePlayer");
            Assert.NotNull(disguise);
            Component visuals = GameWorld.MimicComponent("MimicVisualController");
            Transform rig = visuals.transform.Find("MimicPlayerRig");
            Assert.NotNull(rig);
            // The rig must be a separate object, not the disguised player's own visuals moved
            // under the mimic.
            Assert.NotSame(disguise.playerAvatarVisuals.gameObject, rig.gameObject);
            Assert.NotNull(rig.GetComponent<Animator>());
            Assert.True(rig.GetComponentsInChildren<Renderer>(true).Length > 0);
            // The clone runs none of the player's own scripts.
            Assert.Null(rig.GetComponentInChildren<PlayerAvatarVisuals>(true));
            var tag = GameWorld.Private<TMPro.TextMeshProUGUI>(visuals, "_nameplateText");
            Assert.Equal(disguise.playerName, tag.text);
            // The flashlight, map and grab-beam props are looked for by name anywhere under the
            // mimic, including inactive children.
            Assert.Contains(mimic.GetComponentsInChildren<Transform>(true), t => t.name == "MimicFlashlight");
            Assert.Contains(mimic.GetComponentsInChildren<Transform>(true), t => t.name == "MimicMapWrapper");
            Assert.Contains(mimic.GetComponentsInChildren<Transform>(true), t => t.name == "MimicGrabBeam");

            // The tag shows only while the local player looks at the mimic, and goes when it dies.
            Assert.False(tag.isActiveAndEnabled);
            // LookAtMimic makes the local player watch the mimic; the tag may take a few frames to
            // appear, hence the polling.
            GameWorld.LookAtMimic(5f);
            Assert.True(RunUntil(() => tag.isActiveAndEnabled, 5f), "the tag never showed to the watching player");
            Assert.Equal(disguise.playerName, tag.text);
            // A 1000-point hit is lethal, and death deactivates the mimic and its tag within the
            // same call.
            GameWorld.HurtMimic(1000);
            Assert.False(mimic.gameObject.activeInHierarchy);
            Assert.False(tag.isActiveAndEnabled);

            // A respawn takes a new disguise and frees the last one's hurt-tint copies.
            var tints = GameWorld.Private<List<Material>>(mimic.GetComponent<EnemyHealth>(), "instancedMaterials").ToList();
            Assert.NotEmpty(tints);
            GameWorld.Mimic.Spawn();
            // One frame is stepped before checking; a destroyed Unity object converts to false, so
            // every old hurt-tint copy must be gone.
            Engine.Step(1f / 60f);
            Assert.All(tints, m => Assert.False(m));
        }

        [Fact]
        public void HurtStunLeaveAndDeathLeadThroughTheirStates()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            // The mimic must settle into blending within one second of spawning.
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.BlendWithPlayers, 1f));

            // A small non-lethal hit sends it to Evade on the next frame, and it must return to
            // blending within five seconds.
            GameWorld.HurtMimic(10);
            Engine.Step(1f / 60f);
            Assert.Equal(MimicAiState.Evade, mimic.CurrentState);
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.BlendWithPlayers, 5f));

            // A one-second stun keeps it Stunned past 0.8 s (one frame plus 0.8 s is about 0.82
            // s), and it must switch to Evade, not to blending, within the next half second.
            GameWorld.StunMimic(1f);
            Engine.Step(1f / 60f);
            Assert.Equal(MimicAiState.Stunned, mimic.CurrentState);
            Engine.Run(0.8f);
            Assert.Equal(MimicAiState.Stunned, mimic.CurrentState);
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.Evade, 0.5f));

            // A forced leave goes through Retreat and reaches Despawn within 13 seconds; the
            // object is then deactivated within one more second.
            GameWorld.ForceLeave();
            Engine.Step(1f / 60f);
            Assert.Equal(MimicAiState.Retreat, mimic.CurrentState);
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.Despawn, 13f));
            Assert.True(RunUntil(() => !mimic.gameObject.activeInHierarchy, 1f));

            GameWorld.Mimic.Spawn();
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.BlendWithPlayers, 1f));
            // After a respawn, a lethal hit jumps straight to Despawn and deactivates the object
            // in the same frame.
            GameWorld.HurtMimic(1000);
            Engine.Step(1f / 60f);
            Assert.Equal(MimicAiState.Despawn, mimic.CurrentState);
            Assert.False(mimic.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ANoiseNearTheBlendingMimicIsInvestigatedThenItBlendsAgain()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.BlendWithPlayers, 1f));
            // A noise 3 m to the side of the mimic switches it to Investigate immediately, with no
            // frame stepped.
            GameWorld.Noise(mimic.transform.position.x + 3f, mimic.transform.position.z);
            Assert.Equal(MimicAiState.Investigate, mimic.CurrentState);
            // Investigating has to finish and return to blending within 8.5 seconds.
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.BlendWithPlayers, 8.5f));
        }

        [Fact]
        public void UnwatchedValuablesAreBrokenAndALonePlayerWithTheBackTurnedIsPushedTowardTheHazard()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            EnemyNavMeshAgent agent = GameWorld.Mimic.GetComponentInChildren<EnemyNavMeshAgent>();
            Engine.Run(14f); // both cooldowns from the spawn are over
            // Both players are moved about 20 m away and turned to 225 degrees, so nobody watches
            // the valuables near the mimic.
            GameWorld.Move("Ann", -20f, -20f, 225f);
            GameWorld.Move("Bob", -22f, -20f, 225f);
            // The mimic is warped next to the valuables so that a sabotage target is in reach.
            agent.Warp(new Vector3(6f, 0f, 2f), true);
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.SabotageValuable, 10f));
            // The break is detected by the sum of every valuable's current dollar value falling
            // below 6000.
            Assert.True(RunUntil(() => ValuableDirector.instance.valuableList.Sum(v => GameWorld.Private<float>(v, "dollarValueCurrent")) < 6000f, 8f));
            // Bob grabs the valuable right after the break: the attempt ends, the configured cooldown stays.
            PhysGrabber bob = GameWorld.FindPlayer("Bob").physGrabber;
            bob.StartGrabbingPhysObject(GameWorld.Private<ValuableObject>(mimic, "_sabotageTarget").GetComponent<PhysGrabObject>());
            Engine.Step(1f / 60f);
            bob.ReleaseObject();
            Assert.Equal(MimicAiState.BlendWithPlayers, mimic.CurrentState);
            // Ending the attempt by a grab must leave the full cooldown set, more than 40 seconds
            // remaining.
            Assert.True(GameWorld.Private<float>(mimic, "_sabotageCooldownTimer") > 40f);

            // Ann stands 2 metres from the pit (x = 10), facing it with her back to the mimic; Bob is far away.
            GameWorld.Move("Ann", 8f, 0f, 90f);
            // Warping the mimic to x = 3 puts it behind Ann, who stands at x = 8 facing +x toward
            // the pit.
            agent.Warp(new Vector3(3f, 0f, 0f), true);
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.HazardPush, 10f));
            Assert.True(RunUntil(() => mimic.CurrentState != MimicAiState.HazardPush, 6f));
            Engine.Run(1f);
            // After the push ends and one more second passes, Ann must have moved past x = 8.5, at
            // least half a metre toward the pit.
            Assert.True(GameWorld.FindPlayer("Ann").transform.position.x > 8.5f);
        }

        [Fact]
        public void AHeldValuableNudgesTheMimicSlowlyAndKnocksItDownFast()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.BlendWithPlayers, 1f));
            EnemyHealth health = mimic.GetComponent<EnemyHealth>();
            Vector3 before = mimic.transform.position;
            // A light hit of strength 1 must move the mimic more than 0.3 m without changing its
            // state or its health of 100.
            GameWorld.Hit("Ann", 1f);
            Assert.Equal(MimicAiState.BlendWithPlayers, mimic.CurrentState);
            Assert.True(Vector3.Distance(before, mimic.transform.position) > 0.3f);
            Assert.Equal(100, GameWorld.Private<int>(health, "healthCurrent"));

            // The half-second gap separates the two hits before a strength-5 hit is applied, which
            // must stun the mimic and take health.
            Engine.Run(0.5f);
            GameWorld.Hit("Ann", 5f);
            Assert.Equal(MimicAiState.Stunned, mimic.CurrentState);
            Assert.True(GameWorld.Private<int>(health, "healthCurrent") < 100);
        }

        [Fact]
        public void AnimationEventsByNameOnTheRigPlayFootstepsAndPostureSounds()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            GameObject rig = GameWorld.MimicComponent("MimicVisualController").transform.Find("MimicPlayerRig").gameObject;
            Materials materials = Materials.Instance;
            int before = materials.impulseCount;

            // SendMessage calls the rig's handlers by method name, as Unity animation events do,
            // so each name has to match a handler.
            rig.SendMessage("FootstepMedium");
            Assert.Equal(before + 1, materials.impulseCount);
            Assert.Equal(Materials.SoundType.Medium, materials.lastSoundType);
            Assert.Equal(Materials.HostType.Player, materials.lastHostType);
            rig.SendMessage("FootstepHeavy"); // within 0.14 s of the last step: skipped
            Assert.Equal(before + 1, materials.impulseCount);
            // Waiting 0.2 s clears the 0.14 s footstep window, so the next step counts again.
            Engine.Run(0.2f);
            rig.SendMessage("FootstepLight");
            Assert.Equal(before + 2, materials.impulseCount);

            foreach (string posture in new[] { "StandToCrouch", "CrouchToStand", "CrouchToCrawl", "CrawlToCrouch" })
            {
                // Counts playing sources in the scene whose clip is named "blank"; each posture
                // event must start exactly one more.
                int Playing() => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Count(s => s.isPlaying && s.clip?.name == "blank");
                int before2 = Playing();
                rig.SendMessage(posture);
                Assert.Equal(before2 + 1, Playing());
            }
        }

        [Fact]
        public void EmitterPlaysAtPitchCachesCleanClipsGlitchesCopiesAndStops()
        {
            Start();
            // A bare emitter on a new GameObject; the AudioSource read below is the one that sits
            // beside it.
            var go = new GameObject("Emitter");
            var emitter = go.AddComponent<MimicVoiceEmitter>();
            AudioSource source = go.GetComponent<AudioSource>();
            float[] words = Voiced(1f, Rate);
            VoiceSnippet clean = Snippet(7, words);

            // A null snippet and one with no samples must both be ignored, leaving the emitter
            // silent with zero loudness.
            emitter.PlaySnippet(null, 1f, false);
            emitter.PlaySnippet(Snippet(8, new float[0]), 1f, false);
            Assert.False(emitter.IsPlaying);
            Assert.Equal(0f, emitter.CurrentLoudness);

            emitter.PlaySnippet(clean, 1.05f, false);
            AudioClip first = source.clip;
            Assert.True(emitter.IsPlaying);
            // The requested pitch is set on the source unchanged.
            Assert.Equal(1.05f, source.pitch);
            Engine.Run(0.3f);
            Assert.InRange(emitter.CurrentLoudness, 0.05f, 1f);
            // Replaying the same clean snippet must reuse the cached clip object rather than build
            // a new one.
            emitter.PlaySnippet(clean, 1f, false);
            Assert.Same(first, source.clip);

            // A glitched line is a changed copy of the same length; the cached clean clip is untouched.
            emitter.PlaySnippet(clean, 1f, true);
            Assert.NotSame(first, source.clip);
            var glitched = new float[source.clip.samples];
            source.clip.GetData(glitched, 0);
            Assert.Equal(words.Length, glitched.Length);
            // More than one in a hundred of a second's worth of samples must differ from the input
            // by over 1e-4, so the glitch changed more than a few samples.
            Assert.True(glitched.Where((s, i) => Math.Abs(s - words[i]) > 1e-4f).Count() > Rate / 100);
            var cached = new float[first.samples];
            first.GetData(cached, 0);
            // The cached clean clip must still hold the input samples exactly after a glitched
            // copy was made from it.
            Assert.Equal(words, cached);

            emitter.StopVoice();
            Assert.False(emitter.IsPlaying);
            Assert.Equal(0f, emitter.CurrentLoudness);

            // A line ends by itself once its samples are out.
            emitter.PlaySnippet(clean, 2f, false);
            // One second of samples at pitch 2 lasts 0.5 s, so after 0.6 s the line must have
            // ended on its own.
            Engine.Run(0.6f);
            Assert.False(emitter.IsPlaying);
        }

        [Fact]
        public void ChoosingADisguiseMarksNoClipAsPlayed()
        {
            SpawnAfterSpeech();
            // Every stored snippet must still have a negative last-played time after a disguise is
            // chosen, meaning no clip was counted as played.
            Assert.All(Private<IEnumerable<VoiceSnippet>>(VoiceSnippetManager.Instance, "_allSnippets"),
                s => Assert.True(s.LastPlayedRealtime < 0f));
        }

        /// <summary>
        /// Shorthand for GameWorld.Private, kept local so the reflection reads below stay short.
        /// </summary>
        private static T Private<T>(object target, string field) => GameWorld.Private<T>(target, field);

        [Fact]
        public void FirstBlendActivityKeepsSearchRoomsBoostAndLaterPicksCutTheLastOne()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            // With no anchor player set, each pick depends only on the activity weights.
            SetField(mimic, "_anchorPlayer", null);
            int Count(bool initial)
            {
                int searches = 0;
                for (int i = 0; i < 600; i++)
                {
                    // The current activity is reset to SearchRoom before every pick, so each
                    // non-initial pick counts as a repeat.
                    SetField(mimic, "_blendActivity", BlendActivity.SearchRoom);
                    Call(mimic, "ChooseNextBlendActivity", initial);
                    if (Private<BlendActivity>(mimic, "_blendActivity") == BlendActivity.SearchRoom) searches++;
                }
                return searches;
            }
            // 2.5 of about 12.2 on the first pick (about 120 of 600); a repeat later is 0.525 of about 10.2 (about 30).
            Assert.InRange(Count(true), 85, 170);
            Assert.InRange(Count(false), 10, 60);
        }

        [Fact]
        public void WanderingPicksOneNewRoamPointEvery8_5SecondsNotEveryFrame()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            // Sabotage and hazard push are switched off and every player disabled, so nothing
            // draws the mimic out of WanderNearby during the run.
            MimicConfig.EnableValuableSabotage.Value = false;
            MimicConfig.EnableHazardPush.Value = false;
            foreach (PlayerAvatar p in GameWorld.Players) p.isDisabled = true;
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.WanderNearby, 2f));
            int changes = 0;
            Vector3 last = Private<Vector3>(mimic, "_destination");
            // Over 12 seconds of frames, one new roam point every 8.5 s gives one or two changes;
            // the upper bound of 12 rules out a change on each of the 720 frames.
            for (int i = 0; i < 60 * 12; i++)
            {
                Engine.Step(1f / 60f);
                Assert.Equal(MimicAiState.WanderNearby, mimic.CurrentState);
                Vector3 now = Private<Vector3>(mimic, "_destination");
                if (now != last) changes++;
                last = now;
            }
            Assert.InRange(changes, 1, 12);
        }

        [Fact]
        public void ADoorOpenedOnTheWayOutLeavesTheGameToldTheEnemyIsLeaving()
        {
            EnemyMimic mimic = SpawnAfterSpeech();
            Assert.True(RunUntil(() => mimic.CurrentState == MimicAiState.BlendWithPlayers, 1f));
            // The leave point lies away from the players, through the door at z = 10.
            GameWorld.Mimic.GetComponentInChildren<EnemyNavMeshAgent>().Warp(new Vector3(0.8f, 0f, 8.2f), true);
            GameWorld.ForceLeave();
            var seen = new List<MimicAiState>();
            RunUntil(() =>
            {
                // Records the state only when it differs from the last one recorded, giving the
                // sequence of distinct states.
                if (seen.Count == 0 || seen[^1] != mimic.CurrentState) seen.Add(mimic.CurrentState);
                // Stops once OpenDoor has been seen and then left.
                return seen.Contains(MimicAiState.OpenDoor) && seen[^1] != MimicAiState.OpenDoor;
            }, 4f);
            // Retreat meets the door in its first frame, opens it and goes on retreating.
            Assert.Equal(new[] { MimicAiState.BlendWithPlayers, MimicAiState.OpenDoor, MimicAiState.Retreat }, seen);
            // While the mimic retreats, the base Enemy state has to read Despawn.
            Assert.Equal(EnemyState.Despawn, mimic.GetComponent<Enemy>().CurrentState);
            Assert.True(RunUntil(() => !mimic.gameObject.activeInHierarchy, 13f));
        }
    }
}
