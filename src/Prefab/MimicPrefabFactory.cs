/*
 * Builds one hidden, persistent mimic template by cloning an existing enemy prefab, then registers
 * it wherever spawning looks for it. EnsureRegistered is the single entry point: it builds the
 * template once, retrying on later calls until a source enemy is available. On every call it then
 * writes the template into the run's single-player and multiplayer pools, optionally into
 * REPOLib's network prefabs, and into the enemy director's difficulty lists. The build runs as a
 * fixed pipeline on the clone: strip controllers, prune network observers, clear events, hide
 * visuals, then configure and add the mimic components. Static fields keep the template, its spawn
 * setup and the reflection lookups for the whole session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using RepoMimicMod.Mimic;
using RepoMimicMod.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace RepoMimicMod.Prefab
{
    public static class MimicPrefabFactory
    {
        /// <summary>
        /// Source enemies are tried in this order. Each name is matched against component type
        /// names on the prefab, and the first prefab with a match and the full chassis wins.
        /// </summary>
        private static readonly string[] PreferredSourceEnemyNames =
        {
            "EnemyRunner",
            "EnemyHidden",
            "EnemySlowWalker",
            "EnemyValuableThrower",
            "EnemyHunter"
        };

        /// <summary>
        /// These Enemy-prefixed component types stay on the clone; every other MonoBehaviour whose
        /// type name starts with "Enemy" is destroyed. Matching is exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> CoreEnemyComponentWhitelist = new HashSet<string>(StringComparer.Ordinal)
        {
            "EnemyParent",
            "Enemy",
            "EnemyNavMeshAgent",
            "EnemyRigidbody",
            "EnemyHealth",
            "EnemyVision",
            "EnemyOnScreen",
            "EnemyPlayerDistance",
            "EnemyPlayerRoom",
            "EnemyGrounded",
            "EnemyJump",
            "EnemyStateSpawn",
            "EnemyStateRoaming",
            "EnemyStateInvestigate",
            "EnemyStateChaseBegin",
            "EnemyStateChase",
            "EnemyStateChaseSlow",
            "EnemyStateChaseEnd",
            "EnemyStateLookUnder",
            "EnemyStateStunned",
            "EnemyStateDespawn",
            "EnemyAttackStuckPhysObject",
            "EnemyPitCheck"
        };

        /// <summary>
        /// This is the key under which the template is stored in both pools, the optional prefab
        /// registry and the setup's PrefabRef. The multiplayer pool patch also compares against it.
        /// </summary>
        public const string MimicResourcePath = "Enemies/Enemy - Mimic";

        /// <summary>
        /// This inactive, scene-persistent parent holds the template, so the clone never runs as a
        /// live enemy yet survives scene loads.
        /// </summary>
        private static GameObject _templateHolder;
        private static GameObject _mimicTemplate;
        private static EnemySetup _mimicSetup;

        /// <summary>
        /// The flag is set before the reflection lookup, so the assembly scan happens at most once
        /// per session, even when it finds nothing or throws.
        /// </summary>
        private static bool _repoLibLookupDone;
        private static MethodInfo _repoLibHasPrefab;
        private static MethodInfo _repoLibRegisterPrefab;

        public static GameObject MimicTemplate => _mimicTemplate;
        public static EnemySetup MimicSetup => _mimicSetup;

        /// <summary>
        /// Returns true only when the template exists. Building is attempted until it succeeds, but
        /// registration repeats on every call. Each step either overwrites a keyed entry or checks
        /// membership first, so repeated calls from several patches add no duplicates.
        /// </summary>
        public static bool EnsureRegistered()
        {
            if (!MimicConfig.Enabled.Value)
            {
                return false;
            }

            // A failed build leaves _mimicTemplate null, so the next call tries again. This
            // happens when no director or suitable prefab exists yet.
            if (_mimicTemplate == null && !BuildTemplate())
            {
                return false;
            }

            RegisterInPools();
            RegisterInEnemyDirector();
            return _mimicTemplate != null;
        }

        private static bool BuildTemplate()
        {
            GameObject sourcePrefab = FindBestSourcePrefab();
            if (sourcePrefab == null)
            {
                MimicPlugin.Log?.LogWarning("[MimicPrefabFactory] Could not find a suitable base enemy prefab yet.");
                return false;
            }

            if (_templateHolder == null)
            {
                _templateHolder = new GameObject("RepoMimicTemplateHolder");
                _templateHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateHolder);
            }

            GameObject clone = UnityEngine.Object.Instantiate(sourcePrefab, _templateHolder.transform);
            clone.name = "Enemy - Mimic";
            // The clone's own active flag is set so that copies made from it start active. Under
            // the inactive holder it stays inactive in the hierarchy, so its scripts don't start.
            clone.SetActive(true);

            // Order matters here. Stripping must come before pruning, which removes the
            // now-destroyed entries. ConfigureCoreComponents adds EnemyMimic last because its
            // Enemy-prefixed name would otherwise be stripped.
            StripSourceEnemyControllers(clone);
            PrunePhotonObservedComponents(clone);
            ResetCoreUnityEvents(clone);
            DisableTemplateVisuals(clone);
            ConfigureCoreComponents(clone);

            _mimicTemplate = clone;
            MimicPlugin.Log?.LogInfo($"[MimicPrefabFactory] Built Mimic template from '{sourcePrefab.name}'.");
            return true;
        }

        /// <summary>
        /// Returns null when no director exists yet. Lists are searched in the order difficulty 2,
        /// 1, 3, but the preferred name is the outer loop: a prefab with EnemyRunner in list 3
        /// beats one with EnemyHidden in list 2.
        /// </summary>
        private static GameObject FindBestSourcePrefab()
        {
            EnemyDirector director = EnemyDirector.instance;
            if (director == null)
            {
                return null;
            }

            List<EnemySetup>[] allSetups = new[]
            {
                director.enemiesDifficulty2,
                director.enemiesDifficulty1,
                director.enemiesDifficulty3
            };

            foreach (string preferred in PreferredSourceEnemyNames)
            {
                foreach (List<EnemySetup> list in allSetups)
                {
                    if (list == null)
                    {
                        continue;
                    }
                    foreach (EnemySetup setup in list)
                    {
                        GameObject prefab = ExtractPrefabFromSetup(setup);
                        // Skips the template itself, because its setup is added to these same
                        // lists once registered.
                        if (prefab == null || prefab == _mimicTemplate)
                        {
                            continue;
                        }
                        if (HasComponentNamed(prefab, preferred) && HasRequiredChassis(prefab))
                        {
                            return prefab;
                        }
                    }
                }
            }

            // This fallback runs when no preferred controller is found and takes the first prefab
            // in list order that has the full chassis.
            foreach (List<EnemySetup> list in allSetups)
            {
                if (list == null)
                {
                    continue;
                }
                foreach (EnemySetup setup in list)
                {
                    GameObject prefab = ExtractPrefabFromSetup(setup);
                    if (prefab != null && prefab != _mimicTemplate && HasRequiredChassis(prefab))
                    {
                        return prefab;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first spawn object whose root carries EnemyParent, or null if none does.
        /// </summary>
        private static GameObject ExtractPrefabFromSetup(EnemySetup setup)
        {
            if (setup == null || setup.spawnObjects == null)
            {
                return null;
            }
            foreach (PrefabRef prefabRef in setup.spawnObjects)
            {
                if (prefabRef == null)
                {
                    continue;
                }
                GameObject go = prefabRef.Prefab;
                if (go != null && go.GetComponent<EnemyParent>() != null)
                {
                    return go;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares only the short type name, so a type with this name in any namespace matches.
        /// Inactive children count.
        /// </summary>
        private static bool HasComponentNamed(GameObject root, string typeName)
        {
            MonoBehaviour[] comps = root.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour comp in comps)
            {
                if (comp != null && string.Equals(comp.GetType().Name, typeName, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// EnemyParent must sit on the root itself; the other components may be anywhere below it,
        /// active or not.
        /// </summary>
        private static bool HasRequiredChassis(GameObject root)
        {
            return root.GetComponent<EnemyParent>() != null &&
                   root.GetComponentInChildren<Enemy>(true) != null &&
                   root.GetComponentInChildren<EnemyNavMeshAgent>(true) != null &&
                   root.GetComponentInChildren<EnemyRigidbody>(true) != null &&
                   root.GetComponentInChildren<EnemyVision>(true) != null &&
                   root.GetComponentInChildren<EnemyHealth>(true) != null;
        }

        /// <summary>
        /// The component array is taken before any destruction, so removing components mid-loop is
        /// fine. DestroyImmediate removes them at once, so the pruning step right after already
        /// sees them as destroyed.
        /// </summary>
        private static void StripSourceEnemyControllers(GameObject root)
        {
            MonoBehaviour[] comps = root.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour comp in comps)
            {
                if (comp == null)
                {
                    continue;
                }
                string typeName = comp.GetType().Name;
                // For example, EnemyRunner is destroyed, EnemyHealth is kept, and a type whose
                // name doesn't start with Enemy is left alone.
                if (!typeName.StartsWith("Enemy", StringComparison.Ordinal))
                {
                    continue;
                }
                if (CoreEnemyComponentWhitelist.Contains(typeName))
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(comp);
            }

            // Every hurt collider is removed as well, whatever its type name.
            HurtCollider[] hurtColliders = root.GetComponentsInChildren<HurtCollider>(true);
            foreach (HurtCollider hurt in hurtColliders)
            {
                if (hurt != null)
                {
                    UnityEngine.Object.DestroyImmediate(hurt);
                }
            }
        }

        /// <summary>
        /// Destroyed components compare equal to null under Unity's equality, so this drops the
        /// observed slots left by the stripping step.
        /// </summary>
        private static void PrunePhotonObservedComponents(GameObject root)
        {
            PhotonView[] views = root.GetComponentsInChildren<PhotonView>(true);
            foreach (PhotonView view in views)
            {
                if (view == null || view.ObservedComponents == null)
                {
                    continue;
                }
                view.ObservedComponents.RemoveAll(c => c == null);
            }
        }

        /// <summary>
        /// Replaces each event with a fresh empty one, dropping every listener wired in the source
        /// prefab. The clone's spawn, stun, hurt, death and impact events therefore trigger none of
        /// the source enemy's reactions.
        /// </summary>
        private static void ResetCoreUnityEvents(GameObject root)
        {
            EnemyVision vision = root.GetComponentInChildren<EnemyVision>(true);
            if (vision != null)
            {
                vision.onVisionTriggered = new UnityEvent();
            }

            EnemyStateInvestigate investigate = root.GetComponentInChildren<EnemyStateInvestigate>(true);
            if (investigate != null)
            {
                investigate.onInvestigateTriggered = new UnityEvent();
            }

            EnemyStateSpawn spawn = root.GetComponentInChildren<EnemyStateSpawn>(true);
            if (spawn != null)
            {
                spawn.OnSpawn = new UnityEvent();
            }

            EnemyStateDespawn despawn = root.GetComponentInChildren<EnemyStateDespawn>(true);
            if (despawn != null)
            {
                despawn.OnDespawn = new UnityEvent();
            }

            EnemyStateStunned stunned = root.GetComponentInChildren<EnemyStateStunned>(true);
            if (stunned != null)
            {
                stunned.onStunnedStart = new UnityEvent();
                stunned.onStunnedEnd = new UnityEvent();
            }

            EnemyHealth health = root.GetComponentInChildren<EnemyHealth>(true);
            if (health != null)
            {
                health.onHurt = new UnityEvent();
                health.onDeathStart = new UnityEvent();
                health.onDeath = new UnityEvent();
                health.onObjectHurt = new UnityEvent();
            }

            EnemyRigidbody rb = root.GetComponentInChildren<EnemyRigidbody>(true);
            if (rb != null)
            {
                rb.onGrabbed = new UnityEvent();
                rb.onTouchPlayer = new UnityEvent();
                rb.onTouchPlayerGrabbedObject = new UnityEvent();
                rb.onTouchPhysObject = new UnityEvent();
                rb.onImpactLight = new UnityEvent();
                rb.onImpactMedium = new UnityEvent();
                rb.onImpactHeavy = new UnityEvent();
            }
        }

        /// <summary>
        /// Hides everything the source enemy drew: renderers are disabled, particles are stopped
        /// and cleared, and animators are switched off.
        /// </summary>
        private static void DisableTemplateVisuals(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }

            ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem particle in particles)
            {
                if (particle != null)
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    GameObject go = particle.gameObject;
                    // The root is excluded so that deactivating a particle host can never disable
                    // the whole template.
                    if (go != root)
                    {
                        go.SetActive(false);
                    }
                }
            }

            Animator[] animators = root.GetComponentsInChildren<Animator>(true);
            foreach (Animator animator in animators)
            {
                if (animator != null)
                {
                    animator.enabled = false;
                }
            }
        }

        /// <summary>
        /// Writes fixed tuning values plus the config-driven difficulty, walk speed and health.
        /// Each component is looked for on the Enemy object first, then below it, and a missing one
        /// is skipped. The mimic components and the grab target are added only when an Enemy
        /// exists.
        /// </summary>
        private static void ConfigureCoreComponents(GameObject root)
        {
            EnemyParent parent = root.GetComponent<EnemyParent>();
            if (parent != null)
            {
                parent.enemyName = string.Empty;
                parent.enemyNameLocalized = null;
                parent.difficulty = DifficultyFromTier(MimicConfig.DifficultyTier.Value);
                // Spawn and despawn time ranges are fixed here rather than read from config.
                parent.SpawnedTimeMin = 55f;
                parent.SpawnedTimeMax = 105f;
                parent.DespawnedTimeMin = 35f;
                parent.DespawnedTimeMax = 75f;
            }

            Enemy enemy = root.GetComponentInChildren<Enemy>(true);
            if (enemy != null)
            {
                enemy.Type = EnemyType.Medium;
                enemy.SightingStinger = false;
                enemy.EnemyNearMusic = false;

                UnityEngine.AI.NavMeshAgent navRaw = enemy.GetComponent<UnityEngine.AI.NavMeshAgent>() ?? enemy.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true);
                if (navRaw != null)
                {
                    navRaw.radius = 0.32f;
                    navRaw.height = 1.25f;
                    navRaw.baseOffset = 0f;
                    navRaw.speed = MimicConfig.WalkSpeed.Value;
                    navRaw.acceleration = 20f;
                    navRaw.stoppingDistance = 0.2f;
                    navRaw.autoBraking = true;
                    navRaw.updateRotation = false;
                }

                EnemyNavMeshAgent navWrapper = enemy.GetComponent<EnemyNavMeshAgent>() ?? enemy.GetComponentInChildren<EnemyNavMeshAgent>(true);
                if (navWrapper != null)
                {
                    navWrapper.updateRotation = false;
                }

                EnemyRigidbody rb = enemy.GetComponent<EnemyRigidbody>() ?? enemy.GetComponentInChildren<EnemyRigidbody>(true);
                if (rb != null)
                {
                    rb.positionSpeedIdle = 22f;
                    rb.positionSpeedChase = 28f;
                    rb.positionSpeedLerpIdle = 18f;
                    rb.positionSpeedLerpChase = 24f;
                    rb.rotationSpeedIdle = 14f;
                    rb.rotationSpeedChase = 18f;
                    rb.distanceWarpIdle = 3.5f;
                    rb.distanceWarpChase = 4f;
                }

                EnemyHealth health = enemy.GetComponent<EnemyHealth>() ?? enemy.GetComponentInChildren<EnemyHealth>(true);
                if (health != null)
                {
                    health.health = MimicConfig.MimicHealth.Value;
                    health.impactHurt = true;
                    health.objectHurt = true;
                    health.objectHurtStun = true;
                    health.objectHurtMultiplier = 1f;
                    health.spawnValuable = true;
                    health.spawnValuableMax = 1;
                    health.deathFreezeTime = 0.1f;
                    health.meshParent = enemy.transform;
                }

                EnemyVision vision = enemy.GetComponent<EnemyVision>() ?? enemy.GetComponentInChildren<EnemyVision>(true);
                if (vision != null)
                {
                    // The vision numbers are fixed, and the sightings needed to trigger rise from
                    // 4 to 6 to 8 for standing, crouching and crawling players.
                    vision.VisionDistance = 20f;
                    vision.VisionDistanceClose = 6f;
                    vision.VisionDistanceCloseCrouch = 3.5f;
                    vision.VisionsToTrigger = 4;
                    vision.VisionsToTriggerCrouch = 6;
                    vision.VisionsToTriggerCrawl = 8;
                }

                enemy.gameObject.AddComponent<MimicVisualController>();
                enemy.gameObject.AddComponent<MimicVoiceEmitter>();
                enemy.gameObject.AddComponent<EnemyMimic>();
                // The grab target goes on the template root, not on the Enemy object.
                AttachHealthGrabTarget(root);
            }
        }

        /// <summary>
        /// Adds the grab target child only once; a later call finds the existing MimicHealthGrab
        /// and returns. The child sits 0.85 above the root with a solid box collider, tagged and
        /// layered as a grabbable physics object, and carries a PhotonView with synchronization
        /// off.
        /// </summary>
        private static void AttachHealthGrabTarget(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            if (root.GetComponentInChildren<MimicHealthGrab>(true) != null)
            {
                return;
            }

            GameObject go = new GameObject("MimicHealthGrab");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.85f, 0f);
            go.transform.localRotation = Quaternion.identity;
            go.tag = "Phys Grab Object";
            // NameToLayer returns -1 for an unknown layer, in which case the object keeps its
            // default layer.
            int physLayer = LayerMask.NameToLayer("PhysGrabObject");
            if (physLayer >= 0)
            {
                go.layer = physLayer;
            }

            PhotonView view = go.AddComponent<PhotonView>();
            view.Synchronization = ViewSynchronization.Off;

            BoxCollider col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(0.42f, 0.5f, 0.32f);
            col.center = Vector3.zero;
            col.isTrigger = false;

            StaticGrabObject grabObject = go.AddComponent<StaticGrabObject>();
            grabObject.colliderTransform = go.transform;
            grabObject.hoverText = string.Empty;

            go.AddComponent<MimicHealthGrab>();
        }

        /// <summary>
        /// Any tier other than 1 or 3, such as 0 or 5, maps to Difficulty2.
        /// </summary>
        private static EnemyParent.Difficulty DifficultyFromTier(int tier)
        {
            switch (tier)
            {
                case 1:
                    return EnemyParent.Difficulty.Difficulty1;
                case 3:
                    return EnemyParent.Difficulty.Difficulty3;
                default:
                    return EnemyParent.Difficulty.Difficulty2;
            }
        }

        /// <summary>
        /// Does nothing until both the template and a RunManager exist. The pools are read from
        /// RunManager fields through reflection, and assigning by key replaces any earlier entry.
        /// </summary>
        private static void RegisterInPools()
        {
            if (_mimicTemplate == null || RunManager.instance == null)
            {
                return;
            }

            Dictionary<string, UnityEngine.Object> singlePool = RepoReflection.Get<Dictionary<string, UnityEngine.Object>>(
                RepoReflection.RunManagerSingleplayerPool,
                RunManager.instance);
            if (singlePool != null)
            {
                singlePool[MimicResourcePath] = _mimicTemplate;
            }

            MultiplayerPool multiPool = RepoReflection.Get<MultiplayerPool>(
                RepoReflection.RunManagerMultiplayerPool,
                RunManager.instance);
            if (multiPool != null && multiPool.ResourceCache != null)
            {
                multiPool.ResourceCache[MimicResourcePath] = _mimicTemplate;
            }

            TryRegisterWithRepoLib();
        }

        /// <summary>
        /// Uses REPOLib only if it is loaded, finding it by type name across all loaded assemblies
        /// and by exact method signatures. If either method is missing, nothing happens; the
        /// HasNetworkPrefab check prevents registering twice.
        /// </summary>
        private static void TryRegisterWithRepoLib()
        {
            if (_mimicTemplate == null)
            {
                return;
            }

            try
            {
                if (!_repoLibLookupDone)
                {
                    _repoLibLookupDone = true;
                    Type repoLibNetworkPrefabs = null;
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        repoLibNetworkPrefabs = asm.GetType("REPOLib.Modules.NetworkPrefabs", false);
                        if (repoLibNetworkPrefabs != null)
                        {
                            break;
                        }
                    }

                    if (repoLibNetworkPrefabs != null)
                    {
                        _repoLibHasPrefab = repoLibNetworkPrefabs.GetMethod(
                            "HasNetworkPrefab",
                            BindingFlags.Public | BindingFlags.Static,
                            null,
                            new Type[] { typeof(string) },
                            null);
                        _repoLibRegisterPrefab = repoLibNetworkPrefabs.GetMethod(
                            "RegisterNetworkPrefab",
                            BindingFlags.Public | BindingFlags.Static,
                            null,
                            new Type[] { typeof(string), typeof(UnityEngine.GameObject) },
                            null);
                    }
                }

                if (_repoLibHasPrefab == null || _repoLibRegisterPrefab == null)
                {
                    return;
                }

                bool already = (bool)_repoLibHasPrefab.Invoke(null, new object[] { MimicResourcePath });
                if (!already)
                {
                    _repoLibRegisterPrefab.Invoke(null, new object[] { MimicResourcePath, _mimicTemplate });
                    MimicPlugin.Log?.LogInfo($"[MimicPrefabFactory] Soft-registered '{MimicResourcePath}' with REPOLib.Modules.NetworkPrefabs.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the invoked methods, is logged at debug
                // level and swallowed, so registration through the pools still stands.
                MimicPlugin.Log?.LogDebug($"[MimicPrefabFactory] Optional REPOLib registration skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// The setup and its rarity preset are created once. After that, each call refreshes only
        /// the config-driven rarity chance, the level condition and list membership.
        /// </summary>
        private static void RegisterInEnemyDirector()
        {
            if (_mimicTemplate == null || EnemyDirector.instance == null)
            {
                return;
            }

            if (_mimicSetup == null)
            {
                _mimicSetup = ScriptableObject.CreateInstance<EnemySetup>();
                _mimicSetup.name = "Enemy - Mimic";
                _mimicSetup.status = EnemySetup.Status.Enabled;

                RarityPreset rarity = ScriptableObject.CreateInstance<RarityPreset>();
                rarity.name = "Rarity - Mimic";
                rarity.chance = MimicConfig.SpawnRarityChance.Value;
                _mimicSetup.rarityPreset = rarity;

                PrefabRef prefabRef = new PrefabRef();
                prefabRef.SetPrefab(_mimicTemplate, MimicResourcePath);
                _mimicSetup.spawnObjects = new List<PrefabRef> { prefabRef };
            }

            if (_mimicSetup.rarityPreset != null)
            {
                _mimicSetup.rarityPreset.chance = MimicConfig.SpawnRarityChance.Value;
            }

            // A minimum of 0 turns the level condition off, and the upper bound of 999 leaves it
            // effectively open-ended.
            _mimicSetup.levelsCompletedCondition = MimicConfig.MinLevelsCompleted.Value > 0;
            _mimicSetup.levelsCompletedMin = MimicConfig.MinLevelsCompleted.Value;
            _mimicSetup.levelsCompletedMax = 999;

            // For example, tier 2 with adjacent tiers on puts the setup in all three lists, tier 1
            // puts it in lists 1 and 2, and tier 3 in lists 2 and 3. With adjacent tiers off, only
            // the tier's own list is used. A tier outside 1 to 3 then matches no list, or only
            // list 2 when adjacent tiers are on.
            int tier = MimicConfig.DifficultyTier.Value;
            bool alsoAdjacentTiers = MimicConfig.AlsoSpawnInAdjacentTiers.Value;
            SyncSetupInList(EnemyDirector.instance.enemiesDifficulty1, tier == 1 || (alsoAdjacentTiers && tier == 2));
            SyncSetupInList(EnemyDirector.instance.enemiesDifficulty2, tier == 2 || alsoAdjacentTiers);
            SyncSetupInList(EnemyDirector.instance.enemiesDifficulty3, tier == 3 || (alsoAdjacentTiers && tier == 2));
        }

        /// <summary>
        /// Makes the list's membership match shouldInclude by adding or removing the single shared
        /// setup. The Contains check keeps it from being added twice.
        /// </summary>
        private static void SyncSetupInList(List<EnemySetup> list, bool shouldInclude)
        {
            if (list == null || _mimicSetup == null)
            {
                return;
            }

            bool contains = list.Contains(_mimicSetup);
            if (shouldInclude && !contains)
            {
                list.Add(_mimicSetup);
                return;
            }
            if (!shouldInclude && contains)
            {
                list.Remove(_mimicSetup);
            }
        }
    }
}
