/*
 * Tests of grabbing the mimic in a simulated world. Each test calls SpawnMimic to start the
 * plug-in with two players and a level. It then drives grabbers, stuns, damage and time steps
 * through GameWorld and Engine, and checks the results. The tests cover the grab being refused
 * until the mimic is stunned, and the beam's look, crosshair and grab steps together with the item
 * info text. They also cover over-charge leaving the mimic's grabbers in place while it stuns
 * another enemy, and the health grab point moving health from its holder to the mimic. Time moves
 * only through Engine.Run, so each asserted value depends on the seconds run before it.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using RepoMimicMod.Mimic;
using UnityEngine;
using Xunit;

namespace RepoMimicMod.Tests
{
    public class GrabTests
    {
        /// <summary>The plug-in started, two players, a level and the mimic spawned long enough to wear a disguise.</summary>
        private static PhysGrabObject SpawnMimic()
        {
            TestWorld.Start();
            GameWorld.AddPlayer("Ann");
            GameWorld.AddPlayer("Bob");
            GameWorld.BuildLevel();
            GameWorld.SpawnMimic();
            Engine.Run(1f);
            return GameWorld.Mimic.GetComponentInChildren<PhysGrabObject>(true);
        }

        /// <summary>
        /// Gives a non-mimic enemy's grab object, activated at once, for the cases where the
        /// mimic's rules must not apply.
        /// </summary>
        private static PhysGrabObject OtherEnemy()
        {
            PhysGrabObject enemy = Object.Instantiate(GameWorld.SourceEnemyPrefab).GetComponentInChildren<PhysGrabObject>(true);
            enemy.gameObject.SetActive(true); // its Enemy object waits inactive for a spawn
            return enemy;
        }

        private static PhysGrabber Grabber(string name) => GameWorld.FindPlayer(name).physGrabber;

        private static int MimicHealth() => GameWorld.Private<int>(GameWorld.Mimic.GetComponentInChildren<EnemyHealth>(true), "healthCurrent");

        [Fact]
        public void GrabOnTheSpawnedMimicIsRefusedUntilItIsStunned()
        {
            SpawnMimic();
            Assert.Equal(new[] { "looking at: nothing", "crosshair: Default", "grab: refused", "info text: ''", "grabbed event: none" }, GameWorld.Grab("Ann"));

            // The mimic's own listener runs first: the grab makes it flee, then the stun holds it.
            var mimic = (EnemyMimic)GameWorld.MimicComponent("EnemyMimic");
            var states = new List<MimicAiState>();
            GameWorld.Mimic.GetComponentInChildren<EnemyRigidbody>().onGrabbed.AddListener(() => states.Add(mimic.CurrentState));
            GameWorld.StunMimic(5f);
            Engine.Run(0.5f); // its grab stays disabled for 0.3 s after the stun
            Assert.Equal(new[] { "looking at: Enemy", "crosshair: Grabable", "grab: started", "info text: ''", "grabbed event: fired" }, GameWorld.Grab("Ann"));
            Assert.Equal(new[] { MimicAiState.Evade }, states);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void BeamLooksAtTargetsAndGrabsAMimicOnlyWhileStunnedAndNeverShowsItsEnemyText(bool otherEnemy, bool stunned)
        {
            PhysGrabObject target = SpawnMimic();
            if (otherEnemy) target = OtherEnemy();
            if (stunned)
            {
                GameWorld.StunMimic(5f);
                Engine.Run(0.5f);
            }
            // Only the unstunned mimic is blocked; the two other cases, a stunned mimic and
            // another enemy, expect every step to succeed.
            bool blocked = !otherEnemy && !stunned;
            PhysGrabber grabber = Grabber("Ann");
            PhysGrabber.instance = grabber;

            grabber.rayTarget = target;
            grabber.RayCheck(false);
            Assert.Equal(blocked ? null : target, grabber.currentlyLookingAtPhysGrabObject);

            grabber.currentlyLookingAtPhysGrabObject = target;
            // Reset to Default first, so the assert shows whether SetState(Grabable) was applied
            // or refused.
            Aim.instance.currentState = Aim.State.Default;
            Aim.instance.SetState(Aim.State.Grabable);
            Assert.Equal(blocked ? Aim.State.Default : Aim.State.Grabable, Aim.instance.currentState);

            grabber.StartGrabbingPhysObject(target);
            Assert.Equal(blocked ? null : target, grabber.grabbedPhysGrabObject);

            // Enemy text is hidden while a mimic is held or looked at, stunned or not; other text passes.
            ItemInfoUI ui = ItemInfoUI.instance;
            foreach (bool held in new[] { true, false })
            {
                grabber.grabbedPhysGrabObject = held ? target : null;
                grabber.currentlyLookingAtPhysGrabObject = held ? null : target;
                // Cleared on each pass, so a message left from the previous pass cannot satisfy
                // the assert.
                ui.shownMessage = "";
                ui.ItemInfoText("Runner", true);
                Assert.Equal(otherEnemy ? "Runner" : "", ui.shownMessage);
            }
            ui.ItemInfoText("Gold", false);
            Assert.Equal("Gold", ui.shownMessage);
            // An empty message with the flag set leaves the shown text as it was.
            ui.ItemInfoText("", true);
            Assert.Equal("Gold", ui.shownMessage);
        }

        [Fact]
        public void OverChargeIsSkippedForTheMimicEvenWhileStunnedButNotForAnotherEnemy()
        {
            PhysGrabObject mimic = SpawnMimic();
            PhysGrabber grabber = Grabber("Ann");
            foreach (bool stunned in new[] { false, true })
            {
                if (stunned) GameWorld.StunMimic(5f);
                mimic.playerGrabbing.Add(grabber); // the mimic keeps its grab disabled, so no GrabStarted
                // On the first pass the mimic is not stunned, so the IsStunned check also shows
                // that over-charge does not stun it; on the second pass the stun comes from
                // StunMimic.
                mimic.GetComponentInParent<EnemyRigidbody>().PhysGrabOverCharge();
                Assert.Contains(grabber, mimic.playerGrabbing);
                Assert.Equal(stunned, mimic.GetComponentInParent<Enemy>().IsStunned());
            }

            PhysGrabObject other = OtherEnemy();
            // Unlike the mimic, another enemy takes the grab normally, and over-charge then drops
            // every grabber and stuns it.
            other.GrabStarted(grabber);
            other.GetComponentInParent<EnemyRigidbody>().PhysGrabOverCharge();
            Assert.Empty(other.playerGrabbing);
            Assert.True(other.GetComponentInParent<Enemy>().IsStunned());
        }

        [Fact]
        public void HoldingTheHealthGrabPointMovesUpToTenHealthEachSecondKeepingThePlayerAtTenAndTheMimicAtItsMax()
        {
            SpawnMimic();
            // Leaves the mimic at 60; the later asserts show that its maximum is 100.
            GameWorld.HurtMimic(40);
            var point = GameWorld.Mimic.GetComponentInChildren<StaticGrabObject>(true);
            PlayerHealth ann = GameWorld.FindPlayer("Ann").playerHealth, bob = GameWorld.FindPlayer("Bob").playerHealth;

            point.GrabStarted(Grabber("Ann"));
            // Health moves once per second of holding: nothing after 0.9 s, then 10 from Ann to
            // the mimic by 1.1 s.
            Engine.Run(0.9f);
            Assert.Equal((100, 60), (ann.health, MimicHealth()));
            Engine.Run(0.2f);
            Assert.Equal((90, 70), (ann.health, MimicHealth()));
            Assert.True(Grabber("Ann").colorGreenTimer > 0f);

            // From 15 only 5 can move before Ann reaches the floor of 10, so the mimic goes from
            // 70 to 75 and then stays there.
            ann.health = 15;
            Engine.Run(1f);
            Assert.Equal((10, 75), (ann.health, MimicHealth()));
            Engine.Run(1.1f);
            Assert.Equal((10, 75), (ann.health, MimicHealth()));

            point.GrabEnded(Grabber("Ann"));
            point.GrabStarted(Grabber("Bob"));
            // Three ticks for Bob: the mimic goes 75, 85, 95, then only 5 more to its maximum of
            // 100, so Bob loses 25 and falls to 75; after that nothing moves.
            Engine.Run(3.1f);
            Assert.Equal((75, 100), (bob.health, MimicHealth()));
            Engine.Run(1.1f);
            Assert.Equal((75, 100), (bob.health, MimicHealth()));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NoDrainOnAClientOrWithoutADisguise(bool client)
        {
            SpawnMimic();
            GameWorld.HurtMimic(40);
            var point = GameWorld.Mimic.GetComponentInChildren<StaticGrabObject>(true);
            if (client)
            {
                // Switches PhotonNetwork's private static _role field to its Client value by
                // reflection, so the test runs as a client.
                FieldInfo role = typeof(PhotonNetwork).GetField("_role", BindingFlags.Static | BindingFlags.NonPublic);
                role.SetValue(null, System.Enum.Parse(role.FieldType, "Client"));
            }
            else
                GameWorld.Mimic.GetComponentInChildren<MimicVisualController>(true).ClearDisguise();

            // Ann is added directly to the point's grabbers, so GrabStarted never runs.
            point.playerGrabbing.Add(Grabber("Ann"));
            Engine.Run(2.1f);
            // Neither case moves any health in 2.1 s; the point is marked dead only in the case
            // without a disguise.
            Assert.Equal((100, 60), (GameWorld.FindPlayer("Ann").playerHealth.health, MimicHealth()));
            Assert.Equal(!client, point.dead);
        }
    }
}
