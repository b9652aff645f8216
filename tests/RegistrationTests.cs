/*
 * Checks how the mimic enemy template is chosen, built and registered with the game's pools and
 * enemy director. The tests drive the game through TestWorld.Start and GameWorld.BuildLevel, then
 * read private pools and the director's tier lists through reflection. TestWorld.Start resets the
 * factory's statics, so a template or setup from one test does not carry into the next. Several
 * tests build their own enemy prefabs with Setup on a bare director from NewDirector, which
 * controls which source prefab the factory can find. The assertions cover source selection, tier
 * placement, repeated registration, the disabled case, REPOLib registration and the components the
 * template keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using RepoMimicMod.Prefab;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RepoMimicMod.Tests
{
    public class RegistrationTests
    {
        private const string MimicPath = MimicPrefabFactory.MimicResourcePath;

        /// <summary>
        /// Reads a non-public bool by name from the MonoBehaviour type itself, so it works for any
        /// derived component; the tests pass "awoken" and "started" to see whether a component's
        /// lifecycle ran.
        /// </summary>
        private static bool Ran(MonoBehaviour mb, string flag) =>
            (bool)typeof(MonoBehaviour).GetField(flag, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mb);

        /// <summary>
        /// Both pools are read through reflection on each access, so they follow whatever
        /// RunManager.instance the latest start created.
        /// </summary>
        private static Dictionary<string, Object> SinglePool => GameWorld.Private<Dictionary<string, Object>>(RunManager.instance, "singleplayerPool");
        private static MultiplayerPool MultiPool => GameWorld.Private<MultiplayerPool>(RunManager.instance, "multiplayerPool");
        /// <summary>
        /// A new array is built on each access, with index 0 for tier 1, but the lists inside are
        /// the director's own, so adding to Tiers[i] changes the director.
        /// </summary>
        private static List<EnemySetup>[] Tiers => new[] { EnemyDirector.instance.enemiesDifficulty1, EnemyDirector.instance.enemiesDifficulty2, EnemyDirector.instance.enemiesDifficulty3 };
        /// <summary>
        /// Counts template-build log lines, so a test can show that repeated registration builds
        /// the template only once.
        /// </summary>
        private static int Built => TestWorld.Log.Count(l => l.Contains("Built Mimic template"));

        /// <summary>An enemy prefab (inactive, as an asset) with a controller by type name and, if asked, the full chassis.</summary>
        private static EnemySetup Setup(string name, string controller, bool chassis)
        {
            // The holder is deactivated before the root is parented under it, so the prefab sits
            // inactive in the hierarchy, as a loaded asset would.
            var holder = new GameObject("Assets");
            holder.SetActive(false);
            var root = new GameObject(name);
            root.transform.SetParent(holder.transform, false);
            root.AddComponent<EnemyParent>();
            var e = new GameObject("Enemy");
            e.transform.SetParent(root.transform, false);
            e.AddComponent<Enemy>();
            // Only chassis prefabs get the navmesh agent, rigidbody, vision and health; the
            // source-selection data marks prefabs without them with a trailing '-'.
            if (chassis)
            {
                e.AddComponent<EnemyNavMeshAgent>();
                e.AddComponent<EnemyRigidbody>();
                e.AddComponent<EnemyVision>();
                e.AddComponent<EnemyHealth>();
            }
            // The controller type is resolved by name in the Stubs assembly, and Type.GetType
            // throws if it is absent; "Plain" adds no controller, so only the chassis fallback can
            // pick such a prefab.
            if (controller != "Plain") e.AddComponent(Type.GetType(controller + ", Stubs", true));
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            var prefabRef = new PrefabRef();
            // The prefab's name is what the build log quotes, for example 'L3-EnemyRunner', and
            // its path is 'Enemies/' plus that name.
            prefabRef.SetPrefab(root, "Enemies/" + name);
            setup.spawnObjects.Add(prefabRef);
            return setup;
        }

        /// <summary>
        /// A bare director with empty tier lists, so the test alone decides which enemy setups
        /// exist.
        /// </summary>
        private static EnemyDirector NewDirector() => new GameObject("Enemy Director").AddComponent<EnemyDirector>();

        [Fact]
        public void LevelRegistersTheTemplateAndSpawnStartsALiveDisguisedMimic()
        {
            TestWorld.Start();
            GameWorld.AddPlayer("Ann");
            Assert.False(MimicPrefabFactory.EnsureRegistered()); // no director yet
            Assert.Null(MimicPrefabFactory.MimicTemplate);

            // Building a level creates a director with the default content; registration then
            // builds the template from 'Enemy - Runner' and puts that same object into both the
            // single-player pool and the multiplayer cache under MimicPath.
            GameWorld.BuildLevel();
            GameObject template = MimicPrefabFactory.MimicTemplate;
            Assert.Contains(TestWorld.Log, l => l.Contains("Built Mimic template from 'Enemy - Runner'"));
            Assert.Same(template, SinglePool[MimicPath]);
            Assert.Same(template, MultiPool.ResourceCache[MimicPath]);
            EnemySetup setup = MimicPrefabFactory.MimicSetup;
            Assert.All(Tiers, list => Assert.Single(list, setup)); // tier 2 with adjacent tiers by default
            Assert.Contains(setup, EnemyDirector.instance.enemyList);
            Assert.Same(template, setup.spawnObjects[0].Prefab);
            Assert.Equal(0.5f, setup.rarityPreset.chance);

            // The spawn report can carry a parenthesised suffix, so only the text before " (" is
            // compared.
            Assert.Equal("spawned Enemy - Mimic", GameWorld.SpawnMimic().Split(" (")[0]);
            Engine.Run(0.5f);
            Assert.NotSame(template, GameWorld.Mimic.gameObject);
            Assert.True(GameWorld.Mimic.GetComponentInChildren<Enemy>().gameObject.activeInHierarchy);
            // Each mimic behaviour must have run Awake and Start on the live instance but not on
            // the copy held in the template, which shows the template itself stays dormant.
            foreach (string name in new[] { "EnemyMimic", "MimicVisualController", "MimicVoiceEmitter" })
            {
                var live = (MonoBehaviour)GameWorld.MimicComponent(name);
                Assert.True(Ran(live, "awoken") && Ran(live, "started"), name);
                var held = template.GetComponentsInChildren<MonoBehaviour>(true).Single(c => c.GetType().Name == name);
                Assert.False(Ran(held, "awoken") || Ran(held, "started"), name + " ran on the template");
            }
            Assert.False(template.activeInHierarchy);
            // The status lines name the only player added, Ann, as the disguise.
            Assert.Contains(GameWorld.Status(), l => l.Contains("disguise Ann"));
        }

        [Theory]
        [InlineData("2:EnemyHidden 3:EnemyRunner", "L3-EnemyRunner")]                 // the name order beats the list order
        [InlineData("2:EnemyRunner- 3:EnemyHunter 1:EnemyHidden 2:EnemyHidden", "L2-EnemyHidden")] // no chassis: skipped; list 2 before 1
        [InlineData("3:Plain 2:Plain- 1:Plain", "L1-Plain")]                         // fallback: first chassis in list order 2, 1, 3
        [InlineData("2:EnemyRunner- 1:Plain-", null)]                                 // none with the chassis
        public void SourceIsTheFirstPreferredNameWithChassisThenAnyChassis(string lists, string expected)
        {
            TestWorld.Start();
            EnemyDirector director = NewDirector();
            foreach (string item in lists.Split(' '))
            {
                // The first character is the tier digit: '2:EnemyRunner-' gives tier 2, controller
                // EnemyRunner, no chassis, and the prefab name 'L2-EnemyRunner'.
                int tier = item[0] - '0';
                string controller = item.Substring(2).TrimEnd('-');
                Tiers[tier - 1].Add(Setup($"L{tier}-{controller}", controller, !item.EndsWith("-")));
            }

            // Registration reports success exactly when a source is expected.
            Assert.Equal(expected != null, MimicPrefabFactory.EnsureRegistered());
            if (expected != null)
            {
                Assert.Contains(TestWorld.Log, l => l.Contains($"Built Mimic template from '{expected}'"));
                return;
            }
            Assert.Null(MimicPrefabFactory.MimicTemplate);
            Assert.Contains(TestWorld.Log, l => l.Contains("Could not find a suitable base enemy prefab"));
            // A failed call does not block later ones: once a chassis prefab appears, the next
            // call builds from it, even under a name like 'Later'.
            director.enemiesDifficulty3.Add(Setup("Later", "EnemyHunter", true)); // a later call builds it
            Assert.True(MimicPrefabFactory.EnsureRegistered());
            Assert.Contains(TestWorld.Log, l => l.Contains("Built Mimic template from 'Later'"));
        }

        /// <summary>
        /// Columns are tier, the adjacent-tier switch, then whether the setup belongs in lists 1, 2
        /// and 3; adjacent tiers add only neighbours that exist, so tier 1 adds 2 and tier 3 adds
        /// 2.
        /// </summary>
        [Theory]
        [InlineData(1, true, true, true, false)]
        [InlineData(2, true, true, true, true)]
        [InlineData(3, true, false, true, true)]
        [InlineData(1, false, true, false, false)]
        [InlineData(2, false, false, true, false)]
        [InlineData(3, false, false, false, true)]
        public void TierAndAdjacentTiersChooseTheLists(int tier, bool adjacent, bool in1, bool in2, bool in3)
        {
            TestWorld.Start();
            MimicConfig.DifficultyTier.Value = tier;
            MimicConfig.AlsoSpawnInAdjacentTiers.Value = adjacent;
            GameWorld.BuildLevel();

            Assert.Equal(new[] { in1, in2, in3 }, Tiers.Select(l => l.Contains(MimicPrefabFactory.MimicSetup)));
            // The template's difficulty is the zero-based tier, so tier 3 gives enum value 2.
            Assert.Equal((EnemyParent.Difficulty)(tier - 1), MimicPrefabFactory.MimicTemplate.GetComponent<EnemyParent>().difficulty);
        }

        [Fact]
        public void DisabledRegistersNothingAndSpawnsNothing()
        {
            TestWorld.Start();
            // The switch is turned off after start but before the level is built, so the level
            // build finds it off.
            MimicConfig.Enabled.Value = false;
            GameWorld.BuildLevel();

            Assert.False(MimicPrefabFactory.EnsureRegistered());
            Assert.Null(MimicPrefabFactory.MimicTemplate);
            Assert.All(Tiers, list => Assert.DoesNotContain(list, s => s.name.Contains("Mimic")));
            Assert.False(SinglePool.ContainsKey(MimicPath));
            // The multiplayer pool also returns nothing for the mimic path, unlike the on-demand
            // build in the pool prefix test.
            Assert.Null(MultiPool.InstantiateNew(MimicPath));
            Assert.Equal("spawned nothing", GameWorld.SpawnMimic());
        }

        [Fact]
        public void RepeatedCallsAddNothingTwiceAndRefreshRarityLevelConditionAndLists()
        {
            TestWorld.Start();
            GameWorld.BuildLevel();
            GameObject template = MimicPrefabFactory.MimicTemplate;
            EnemySetup setup = MimicPrefabFactory.MimicSetup;

            // Config changes made after the first registration are applied to the same setup
            // object on later calls, with no second template and no duplicate list entries.
            MimicConfig.SpawnRarityChance.Value = 0.2f;
            MimicConfig.MinLevelsCompleted.Value = 3;
            Assert.True(MimicPrefabFactory.EnsureRegistered());
            Assert.True(MimicPrefabFactory.EnsureRegistered());
            Assert.All(Tiers, list => Assert.Single(list, setup));
            Assert.Same(template, MimicPrefabFactory.MimicTemplate);
            Assert.Same(setup, MimicPrefabFactory.MimicSetup);
            Assert.Equal(1, Built);
            Assert.Equal(0.2f, setup.rarityPreset.chance);
            Assert.True(setup.levelsCompletedCondition);
            Assert.Equal(3, setup.levelsCompletedMin);

            // A minimum of zero turns the levels-completed condition off, and tier 3 without
            // adjacent tiers removes the setup from lists 1 and 2.
            MimicConfig.MinLevelsCompleted.Value = 0;
            MimicConfig.DifficultyTier.Value = 3;
            MimicConfig.AlsoSpawnInAdjacentTiers.Value = false;
            MimicPrefabFactory.EnsureRegistered();
            Assert.False(setup.levelsCompletedCondition);
            Assert.Equal(new[] { 0, 0, 1 }, Tiers.Select(l => l.Count(s => s == setup)));

            GameWorld.BuildLevel(); // a new level's director gets the same setup, the template is kept
            Assert.Equal(1, Built);
            Assert.Single(EnemyDirector.instance.enemiesDifficulty3, setup);
        }

        [Fact]
        public void RepoLibRegistrationIsSkippedWhenNotLoadedAndDoneOnceWhenLoaded()
        {
            // Only this test loads REPOLib, which stays loaded in the process once it is.
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "REPOLib");
            TestWorld.Start();
            GameWorld.BuildLevel();
            Assert.NotNull(MimicPrefabFactory.MimicTemplate);
            Assert.DoesNotContain(TestWorld.Log, l => l.Contains("REPOLib"));
            RepoLibLoaded();
        }

        /// <summary>
        /// Kept in a separate non-inlined method, so the REPOLib types it uses are resolved only
        /// when it is first called, after the check that REPOLib is not yet loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RepoLibLoaded()
        {
            TestWorld.Start(repoLib: true);
            // The REPOLib table is emptied first; two level builds plus an extra call must then
            // leave one entry and a single soft-registration log line.
            REPOLib.Modules.NetworkPrefabs.Prefabs.Clear();
            GameWorld.BuildLevel();
            MimicPrefabFactory.EnsureRegistered();
            GameWorld.BuildLevel();
            Assert.Same(MimicPrefabFactory.MimicTemplate, REPOLib.Modules.NetworkPrefabs.Prefabs[MimicPath]);
            Assert.Single(TestWorld.Log, l => l.Contains("Soft-registered"));
        }

        [Fact]
        public void TemplateKeepsTheChassisAndStripsTheSourceControllerHurtCollidersAndVisuals()
        {
            TestWorld.Start();
            GameWorld.BuildLevel();
            GameObject template = MimicPrefabFactory.MimicTemplate;
            var names = template.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType().Name).ToList();

            // The template keeps the enemy chassis, spawn and stun states, the grab object and the
            // mimic's own components, while the source's EnemyRunner and every HurtCollider are
            // removed.
            foreach (string kept in new[] { "EnemyParent", "Enemy", "EnemyNavMeshAgent", "EnemyRigidbody", "EnemyHealth", "EnemyVision",
                         "EnemyOnScreen", "EnemyStateSpawn", "EnemyStateStunned", "PhysGrabObject", "EnemyMimic", "MimicHealthGrab" })
                Assert.Contains(kept, names);
            Assert.DoesNotContain("EnemyRunner", names);
            Assert.Empty(template.GetComponentsInChildren<HurtCollider>(true));
            Assert.NotNull(GameWorld.SourceEnemyPrefab.GetComponentInChildren<EnemyRunner>(true)); // the source is untouched
            PhotonView view = template.GetComponent<PhotonView>();
            // The PhotonView observes only the EnemyRigidbody, and every renderer and animator on
            // the template is disabled.
            Assert.Equal(new Component[] { template.GetComponentInChildren<EnemyRigidbody>(true) }, view.ObservedComponents);
            Assert.All(template.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.All(template.GetComponentsInChildren<Animator>(true), a => Assert.False(a.enabled));
        }

        [Fact]
        public void PoolPrefixBuildsTheTemplateForTheMimicPathOnly()
        {
            TestWorld.Start();
            // No level is built, only a director holding one runner prefab, so no template exists
            // until the pool is asked for the mimic path.
            NewDirector().enemiesDifficulty2.Add(Setup("Enemy - Runner", "EnemyRunner", true));

            // Another enemy path neither builds the template nor returns an object.
            Assert.Null(MultiPool.InstantiateNew("Enemies/Enemy - Other"));
            Assert.Null(MimicPrefabFactory.MimicTemplate);
            GameObject live = MultiPool.InstantiateNew(MimicPath);
            Assert.NotNull(MimicPrefabFactory.MimicTemplate);
            // The pool returns a new instance named after the mimic, not the template itself.
            Assert.Equal("Enemy - Mimic", live.name);
            Assert.NotSame(MimicPrefabFactory.MimicTemplate, live);
        }
    }
}
