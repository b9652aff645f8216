/*
 * Builds a mimic enemy prefab at runtime by cloning an existing enemy from the EnemyDirector's
 * difficulty lists, then registers it in the run's spawn pools and as an EnemySetup in the
 * director. EnsureRegistered is the entry point. It builds the template only once and keeps it in
 * static fields. It repeats pool and director registration on every call, so rarity, level gating
 * and tier changes take effect. The clone loses the source enemy's own scripts, hurt colliders,
 * event listeners and visuals, and has its core components retuned before the mimic components are
 * added. Building needs EnemyDirector.instance and pool registration needs RunManager.instance;
 * when either is missing, that step does nothing and a later call retries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using RepoMimicMod.Mimic;
using RepoMimicMod.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace RepoMimicMod.Prefab;

public static class MimicPrefabFactory
{
    /// <summary>
    /// The key under which the template is stored in both pools and in its PrefabRef.
    /// MultiplayerPoolRegistrationPatch compares incoming prefab ids against it.
    /// </summary>
    public const string MimicResourcePath = "Enemies/Enemy - Mimic";

    /// <summary>
    /// These are tried in order. Each name is matched against component type names anywhere in a
    /// candidate prefab, and the first candidate that also has the required chassis is chosen.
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
    /// Any MonoBehaviour whose type name starts with "Enemy" and is not in this set is destroyed on
    /// the clone. The comparison is ordinal, so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> CoreEnemyComponentWhitelist = new(StringComparer.Ordinal)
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
    /// This holder is inactive, so a clone parented under it stays inactive in the hierarchy and
    /// its scripts do not run while it serves as a template. DontDestroyOnLoad keeps it across
    /// scene loads.
    /// </summary>
    private static GameObject _templateHolder;
    /// <summary>
    /// Null until BuildTemplate succeeds; once set, it is never rebuilt.
    /// </summary>
    private static GameObject _mimicTemplate;
    /// <summary>
    /// Created lazily and then reused, so SyncSetupInList's Contains and Remove match the very same
    /// instance.
    /// </summary>
    private static EnemySetup _mimicSetup;

    public static GameObject MimicTemplate => _mimicTemplate;
    public static EnemySetup MimicSetup => _mimicSetup;

    /// <summary>
    /// Returns false when the mimic is disabled or the template cannot be built yet. When disabled
    /// it returns early, leaving any earlier registration in place. Both registration steps are
    /// repeatable: pool entries are overwritten, and list membership is checked before each add or
    /// remove.
    /// </summary>
    public static bool EnsureRegistered()
    {
        if (!MimicConfig.Enabled.Value)
        {
            return false;
        }

        // The template is built only when none exists, so config values read during the build
        // (tier difficulty, walk speed, health) apply from the first successful build only.
        if (_mimicTemplate == null && !BuildTemplate())
        {
            return false;
        }

        RegisterInPools();
        RegisterInEnemyDirector();
        return _mimicTemplate != null;
    }

    /// <summary>
    /// The order matters. Controllers are stripped first, so the Photon pruning can remove the
    /// references left by destroyed scripts. Events are then reset and visuals disabled. Core
    /// components are configured last, just before the mimic components are added.
    /// </summary>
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

        // The clone keeps its own activeSelf but is inactive in the hierarchy because of its
        // parent.
        GameObject clone = UnityEngine.Object.Instantiate(sourcePrefab, _templateHolder.transform);
        clone.name = "Enemy - Mimic";
        // Setting activeSelf here means copies instantiated from this template outside the
        // inactive holder start active.
        clone.SetActive(true);

        StripSourceEnemyControllers(clone);
        // After DestroyImmediate, the removed scripts remain in ObservedComponents as destroyed
        // objects that compare equal to null under Unity's operator. RemoveAll drops them.
        PrunePhotonObservedComponents(clone);
        ResetCoreUnityEvents(clone);
        DisableTemplateVisuals(clone);
        ConfigureCoreComponents(clone);

        _mimicTemplate = clone;
        MimicPlugin.Log?.LogInfo($"[MimicPrefabFactory] Built Mimic template from '{sourcePrefab.name}'.");
        return true;
    }

    /// <summary>
    /// Makes two passes over the lists, in the order difficulty 2, 1, 3. The first pass looks for
    /// each preferred name in turn; the second accepts any prefab with the chassis. For example,
    /// with no EnemyRunner anywhere but an EnemyHidden prefab in difficulty 1, that prefab wins
    /// before any difficulty-2 enemy is checked by the fallback.
    /// </summary>
    private static GameObject FindBestSourcePrefab()
    {
        EnemyDirector director = EnemyDirector.instance;
        if (director == null)
        {
            return null;
        }

        List<EnemySetup>[] allSetups =
        {
            director.enemiesDifficulty2,
            director.enemiesDifficulty1,
            director.enemiesDifficulty3
        };

        foreach (string preferredName in PreferredSourceEnemyNames)
        {
            foreach (List<EnemySetup> setups in allSetups)
            {
                if (setups == null)
                {
                    continue;
                }

                foreach (EnemySetup setup in setups)
                {
                    GameObject candidate = ExtractPrefabFromSetup(setup);
                    if (candidate == null || candidate == _mimicTemplate)
                    {
                        continue;
                    }

                    if (!HasComponentNamed(candidate, preferredName))
                    {
                        continue;
                    }

                    if (HasRequiredChassis(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }

        foreach (List<EnemySetup> setups in allSetups)
        {
            if (setups == null)
            {
                continue;
            }

            foreach (EnemySetup setup in setups)
            {
                GameObject candidate = ExtractPrefabFromSetup(setup);
                if (candidate == null || candidate == _mimicTemplate)
                {
                    continue;
                }

                if (HasRequiredChassis(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first spawn object whose prefab root carries an EnemyParent, skipping null
    /// references and helper prefabs without one.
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

            GameObject prefab = prefabRef.Prefab;
            if (prefab == null)
            {
                continue;
            }

            if (prefab.GetComponent<EnemyParent>() == null)
            {
                continue;
            }

            return prefab;
        }

        return null;
    }

    /// <summary>
    /// Matches on the simple type name only, without namespace, across the root and all children,
    /// inactive ones included.
    /// </summary>
    private static bool HasComponentNamed(GameObject root, string typeName)
    {
        MonoBehaviour[] comps = root.GetComponentsInChildren<MonoBehaviour>(true);
        foreach (MonoBehaviour comp in comps)
        {
            if (comp == null)
            {
                continue;
            }

            if (string.Equals(comp.GetType().Name, typeName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// EnemyParent must sit on the root itself; the other parts may be anywhere below it, inactive
    /// ones included.
    /// </summary>
    private static bool HasRequiredChassis(GameObject root)
    {
        return root.GetComponent<EnemyParent>() != null
            && root.GetComponentInChildren<Enemy>(true) != null
            && root.GetComponentInChildren<EnemyNavMeshAgent>(true) != null
            && root.GetComponentInChildren<EnemyRigidbody>(true) != null
            && root.GetComponentInChildren<EnemyVision>(true) != null
            && root.GetComponentInChildren<EnemyHealth>(true) != null;
    }

    private static void StripSourceEnemyControllers(GameObject root)
    {
        // The array is collected before the loop, so destroying entries while iterating does not
        // change what is visited.
        MonoBehaviour[] comps = root.GetComponentsInChildren<MonoBehaviour>(true);
        foreach (MonoBehaviour comp in comps)
        {
            if (comp == null)
            {
                continue;
            }

            string typeName = comp.GetType().Name;
            // Only "Enemy"-prefixed types are candidates. For example, EnemyRunner is destroyed,
            // EnemyHealth is kept, and PhysGrabObject is never considered.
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

        // Every HurtCollider is removed, with no whitelist.
        HurtCollider[] hurtColliders = root.GetComponentsInChildren<HurtCollider>(true);
        foreach (HurtCollider hurtCollider in hurtColliders)
        {
            if (hurtCollider == null)
            {
                continue;
            }

            UnityEngine.Object.DestroyImmediate(hurtCollider);
        }
    }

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
    /// Each listed event is replaced with an empty UnityEvent. This drops listeners the source
    /// prefab wired in the inspector, some of which point at scripts just destroyed. Components
    /// that are absent are skipped.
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

        EnemyRigidbody body = root.GetComponentInChildren<EnemyRigidbody>(true);
        if (body != null)
        {
            body.onGrabbed = new UnityEvent();
            body.onTouchPlayer = new UnityEvent();
            body.onTouchPlayerGrabbedObject = new UnityEvent();
            body.onTouchPhysObject = new UnityEvent();
            body.onImpactLight = new UnityEvent();
            body.onImpactMedium = new UnityEvent();
            body.onImpactHeavy = new UnityEvent();
        }
    }

    /// <summary>
    /// Turns off all renderers and animators, and stops and clears every particle system.
    /// </summary>
    private static void DisableTemplateVisuals(GameObject root)
    {
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            renderer.enabled = false;
        }

        ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem particle in particles)
        {
            if (particle == null)
            {
                continue;
            }

            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            GameObject go = particle.gameObject;
            // The root is never deactivated here, since that would switch off the whole clone; a
            // particle system on the root is only stopped.
            if (go == root)
            {
                continue;
            }

            go.SetActive(false);
        }

        Animator[] animators = root.GetComponentsInChildren<Animator>(true);
        foreach (Animator animator in animators)
        {
            if (animator == null)
            {
                continue;
            }

            animator.enabled = false;
        }
    }

    /// <summary>
    /// Retunes the root's EnemyParent and the components found on or under the Enemy object, then
    /// adds the three mimic components to the Enemy's own GameObject. If no Enemy exists, nothing
    /// past the EnemyParent step is changed.
    /// </summary>
    private static void ConfigureCoreComponents(GameObject root)
    {
        EnemyParent parent = root.GetComponent<EnemyParent>();
        if (parent != null)
        {
            parent.enemyName = string.Empty;
            parent.enemyNameLocalized = null;
            // Spawn and despawn windows are fixed in seconds; only the difficulty comes from
            // config.
            parent.difficulty = DifficultyFromTier(MimicConfig.DifficultyTier.Value);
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

            // Each lookup checks the Enemy's own object first, then its children, inactive ones
            // included.
            UnityEngine.AI.NavMeshAgent agent = enemy.GetComponent<UnityEngine.AI.NavMeshAgent>() ?? enemy.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true);
            if (agent != null)
            {
                agent.radius = 0.32f;
                agent.height = 1.25f;
                agent.baseOffset = 0f;
                // Walk speed is read from config once, at build time.
                agent.speed = MimicConfig.WalkSpeed.Value;
                agent.acceleration = 32f;
                agent.stoppingDistance = 0.2f;
                agent.autoBraking = true;
                agent.updateRotation = false;
            }

            EnemyNavMeshAgent nav = enemy.GetComponent<EnemyNavMeshAgent>() ?? enemy.GetComponentInChildren<EnemyNavMeshAgent>(true);
            if (nav != null)
            {
                nav.updateRotation = false;
            }

            EnemyRigidbody body = enemy.GetComponent<EnemyRigidbody>() ?? enemy.GetComponentInChildren<EnemyRigidbody>(true);
            if (body != null)
            {
                body.positionSpeedIdle = 12f;
                body.positionSpeedChase = 16f;
                body.rotationSpeedIdle = 12f;
                body.rotationSpeedChase = 16f;
            }

            EnemyHealth health = enemy.GetComponent<EnemyHealth>() ?? enemy.GetComponentInChildren<EnemyHealth>(true);
            if (health != null)
            {
                // Health is copied from config at build time, so later config changes do not reach
                // an already built template.
                health.health = MimicConfig.MimicHealth.Value;
                health.spawnValuable = true;
                health.spawnValuableMax = 1;
                health.meshParent = enemy.transform;
            }

            EnemyVision vision = enemy.GetComponent<EnemyVision>() ?? enemy.GetComponentInChildren<EnemyVision>(true);
            if (vision != null)
            {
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
        }
    }

    /// <summary>
    /// Tiers 1 and 3 map directly. Any other value, such as 0 or 4, gives Difficulty2.
    /// </summary>
    private static EnemyParent.Difficulty DifficultyFromTier(int tier)
    {
        return tier switch
        {
            1 => EnemyParent.Difficulty.Difficulty1,
            3 => EnemyParent.Difficulty.Difficulty3,
            _ => EnemyParent.Difficulty.Difficulty2
        };
    }

    /// <summary>
    /// Both pools are fetched from RunManager through RepoReflection. The template is written under
    /// MimicResourcePath, overwriting any earlier entry, and a missing pool is skipped.
    /// </summary>
    private static void RegisterInPools()
    {
        if (_mimicTemplate == null || RunManager.instance == null)
        {
            return;
        }

        Dictionary<string, UnityEngine.Object> singleplayerPool = RepoReflection.Get<Dictionary<string, UnityEngine.Object>>(RepoReflection.RunManagerSingleplayerPool, RunManager.instance);
        if (singleplayerPool != null)
        {
            singleplayerPool[MimicResourcePath] = _mimicTemplate;
        }

        MultiplayerPool multiplayerPool = RepoReflection.Get<MultiplayerPool>(RepoReflection.RunManagerMultiplayerPool, RunManager.instance);
        if (multiplayerPool != null && multiplayerPool.ResourceCache != null)
        {
            multiplayerPool.ResourceCache[MimicResourcePath] = _mimicTemplate;
        }
    }

    /// <summary>
    /// The setup and its rarity preset are created once. Rarity chance, the level gate and list
    /// membership are refreshed on every call.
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
            _mimicSetup.name = "EnemySetup - Mimic";
            _mimicSetup.status = EnemySetup.Status.Common;

            RarityPreset preset = ScriptableObject.CreateInstance<RarityPreset>();
            preset.name = "Rarity - Mimic";
            preset.chance = MimicConfig.SpawnRarityChance.Value;

            _mimicSetup.rarityPreset = preset;

            PrefabRef prefabRef = new();
            prefabRef.SetPrefab(_mimicTemplate, MimicResourcePath);
            _mimicSetup.spawnObjects = new List<PrefabRef> { prefabRef };
        }

        if (_mimicSetup.rarityPreset != null)
        {
            _mimicSetup.rarityPreset.chance = MimicConfig.SpawnRarityChance.Value;
        }

        // The gate is active only for a positive minimum. For example, 3 gives levels 3 to 999,
        // while 0 turns the condition off.
        _mimicSetup.levelsCompletedCondition = MimicConfig.MinLevelsCompleted.Value > 0;
        _mimicSetup.levelsCompletedMin = MimicConfig.MinLevelsCompleted.Value;
        _mimicSetup.levelsCompletedMax = 999;

        int selectedTier = MimicConfig.DifficultyTier.Value;
        bool allowAdjacent = MimicConfig.AlsoSpawnInAdjacentTiers.Value;

        // Tier 1 places the setup in list 1, and adjacent spawning adds list 2. Tier 2 places it
        // in list 2, and adjacent spawning adds lists 1 and 3. Tier 3 places it in list 3, and
        // adjacent spawning adds list 2. A tier such as 4 lands in no list, or only in list 2 when
        // adjacent spawning is on.
        SyncSetupInList(EnemyDirector.instance.enemiesDifficulty1, selectedTier == 1 || (allowAdjacent && selectedTier == 2));
        SyncSetupInList(EnemyDirector.instance.enemiesDifficulty2, selectedTier == 2 || allowAdjacent);
        SyncSetupInList(EnemyDirector.instance.enemiesDifficulty3, selectedTier == 3 || (allowAdjacent && selectedTier == 2));
    }

    /// <summary>
    /// Keeps the setup at most once per list. It adds the setup only when missing and removes it
    /// only when present, so repeated calls change nothing.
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
