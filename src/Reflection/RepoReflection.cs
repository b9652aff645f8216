/*
 * Gives typed, null-tolerant access to private fields of the game's enemy, player, valuable,
 * voice-chat and hinge types by looking each one up by name once, through Harmony's AccessTools,
 * when the class is first used. Each lookup is kept as a static FieldInfo or MethodInfo, and any
 * that cannot be resolved stays null instead of throwing. ValidateAll walks a table of those
 * handles so a caller can count and log the ones that failed to resolve. All reads and writes go
 * through Get and Set, which turn a null handle, a null instance or a value of the wrong type into
 * a fallback or a no-op. The player, enemy and valuable helpers below them are thin wrappers over
 * Get with fixed fallbacks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoMimicMod.Reflection
{
    /// <summary>
    /// Holds only static state, set once by field initializers and never reassigned, so every
    /// caller shares the same handles.
    /// </summary>
    public static class RepoReflection
    {
        /// <summary>
        /// AccessTools.Field returns null when no field of that name exists on the type, so each of
        /// these handles may be null and must only be read through Get, Set or a null check.
        /// </summary>
        public static readonly FieldInfo RunManagerSingleplayerPool = AccessTools.Field(typeof(RunManager), "singleplayerPool");
        public static readonly FieldInfo RunManagerMultiplayerPool = AccessTools.Field(typeof(RunManager), "multiplayerPool");

        /// <summary>
        /// Handles into EnemyParent. Only the Enemy handle is validated by name below; SetupDone
        /// and Spawned sit in the validation table but have no wrapper method here.
        /// </summary>
        public static readonly FieldInfo EnemyParentEnemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
        public static readonly FieldInfo EnemyParentSetupDone = AccessTools.Field(typeof(EnemyParent), "SetupDone");
        public static readonly FieldInfo EnemyParentSpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");

        /// <summary>
        /// Handles into Enemy. Of these, only PhotonView, EnemyParent and MasterClient have wrapper
        /// methods in this class; the rest are reached through Get and Set by callers.
        /// </summary>
        public static readonly FieldInfo EnemyEnemyParent = AccessTools.Field(typeof(Enemy), "EnemyParent");
        public static readonly FieldInfo EnemyPhotonView = AccessTools.Field(typeof(Enemy), "PhotonView");
        public static readonly FieldInfo EnemyMasterClient = AccessTools.Field(typeof(Enemy), "MasterClient");
        public static readonly FieldInfo EnemyNavMeshAgentField = AccessTools.Field(typeof(Enemy), "NavMeshAgent");
        public static readonly FieldInfo EnemyVisionField = AccessTools.Field(typeof(Enemy), "Vision");
        public static readonly FieldInfo EnemyRigidbodyField = AccessTools.Field(typeof(Enemy), "Rigidbody");
        public static readonly FieldInfo EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
        public static readonly FieldInfo EnemyOnScreenField = AccessTools.Field(typeof(Enemy), "OnScreen");
        public static readonly FieldInfo EnemyPlayerDistanceField = AccessTools.Field(typeof(Enemy), "PlayerDistance");
        public static readonly FieldInfo EnemyPlayerRoomField = AccessTools.Field(typeof(Enemy), "PlayerRoom");
        public static readonly FieldInfo EnemyGroundedField = AccessTools.Field(typeof(Enemy), "Grounded");
        public static readonly FieldInfo EnemyJumpField = AccessTools.Field(typeof(Enemy), "Jump");
        public static readonly FieldInfo EnemyStateSpawnField = AccessTools.Field(typeof(Enemy), "StateSpawn");
        public static readonly FieldInfo EnemyStateInvestigateField = AccessTools.Field(typeof(Enemy), "StateInvestigate");
        public static readonly FieldInfo EnemyStateStunnedField = AccessTools.Field(typeof(Enemy), "StateStunned");
        public static readonly FieldInfo EnemyStateDespawnField = AccessTools.Field(typeof(Enemy), "StateDespawn");
        public static readonly FieldInfo EnemyTargetPlayerAvatar = AccessTools.Field(typeof(Enemy), "TargetPlayerAvatar");

        /// <summary>
        /// The EnemyVision and EnemyStateInvestigate handles are looked up by their exact private
        /// names, so each of them resolves to null unless the game declares a field with that
        /// precise spelling and casing.
        /// </summary>
        public static readonly FieldInfo EnemyVisionTriggeredPlayer = AccessTools.Field(typeof(EnemyVision), "onVisionTriggeredPlayer");
        public static readonly FieldInfo EnemyVisionTriggeredDistance = AccessTools.Field(typeof(EnemyVision), "onVisionTriggeredDistance");
        public static readonly FieldInfo EnemyVisionTriggeredCulled = AccessTools.Field(typeof(EnemyVision), "onVisionTriggeredCulled");

        public static readonly FieldInfo EnemyInvestigateTriggeredPosition = AccessTools.Field(typeof(EnemyStateInvestigate), "onInvestigateTriggeredPosition");

        /// <summary>
        /// Handles into EnemyHealth covering both current health and the hurt-flash material state.
        /// </summary>
        public static readonly FieldInfo EnemyHealthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        public static readonly FieldInfo EnemyHealthDead = AccessTools.Field(typeof(EnemyHealth), "dead");
        public static readonly FieldInfo EnemyHealthRenderers = AccessTools.Field(typeof(EnemyHealth), "renderers");
        public static readonly FieldInfo EnemyHealthSharedMaterials = AccessTools.Field(typeof(EnemyHealth), "sharedMaterials");
        public static readonly FieldInfo EnemyHealthInstancedMaterials = AccessTools.Field(typeof(EnemyHealth), "instancedMaterials");
        public static readonly FieldInfo EnemyHealthMaterialHurtColor = AccessTools.Field(typeof(EnemyHealth), "materialHurtColor");
        public static readonly FieldInfo EnemyHealthMaterialHurtAmount = AccessTools.Field(typeof(EnemyHealth), "materialHurtAmount");
        public static readonly FieldInfo EnemyHealthHurtColor = AccessTools.Field(typeof(EnemyHealth), "hurtColor");
        public static readonly FieldInfo EnemyHealthOnObjectHurtPhysObject = AccessTools.Field(typeof(EnemyHealth), "onObjectHurtPhysObject");

        /// <summary>
        /// Used by GetNavAgent to reach the NavMeshAgent that the EnemyNavMeshAgent wrapper holds.
        /// </summary>
        public static readonly FieldInfo EnemyNavMeshAgentComponent = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");

        /// <summary>
        /// Handles into EnemyRigidbody: the physics body, the grabbed flag and the touch and grab
        /// fields named after players, objects and positions.
        /// </summary>
        public static readonly FieldInfo EnemyRigidbodyRb = AccessTools.Field(typeof(EnemyRigidbody), "rb");
        public static readonly FieldInfo EnemyRigidbodyGrabbed = AccessTools.Field(typeof(EnemyRigidbody), "grabbed");
        public static readonly FieldInfo EnemyRigidbodyOnGrabbedPlayer = AccessTools.Field(typeof(EnemyRigidbody), "onGrabbedPlayerAvatar");
        public static readonly FieldInfo EnemyRigidbodyOnTouchPlayer = AccessTools.Field(typeof(EnemyRigidbody), "onTouchPlayerAvatar");
        public static readonly FieldInfo EnemyRigidbodyOnTouchGrabbedPhysObject = AccessTools.Field(typeof(EnemyRigidbody), "onTouchGrabbedPhysObject");
        public static readonly FieldInfo EnemyRigidbodyOnTouchGrabbedPosition = AccessTools.Field(typeof(EnemyRigidbody), "onTouchGrabbedPosition");

        /// <summary>
        /// Handles into PlayerAvatar. The name and steam ID handles are tried first by
        /// GetPlayerName and GetPlayerSteamId, which fall back to SemiFunc when they yield nothing.
        /// </summary>
        public static readonly FieldInfo PlayerAvatarName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        public static readonly FieldInfo PlayerAvatarSteamId = AccessTools.Field(typeof(PlayerAvatar), "steamID");
        public static readonly FieldInfo PlayerAvatarIsLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        public static readonly FieldInfo PlayerAvatarDeadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        public static readonly FieldInfo PlayerAvatarIsDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        public static readonly FieldInfo PlayerAvatarIsCrouching = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        public static readonly FieldInfo PlayerAvatarIsSprinting = AccessTools.Field(typeof(PlayerAvatar), "isSprinting");
        public static readonly FieldInfo PlayerAvatarVoiceChat = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        public static readonly FieldInfo PlayerAvatarTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        public static readonly FieldInfo PlayerAvatarClientPosition = AccessTools.Field(typeof(PlayerAvatar), "clientPosition");
        public static readonly FieldInfo PlayerAvatarClientPositionCurrent = AccessTools.Field(typeof(PlayerAvatar), "clientPositionCurrent");

        /// <summary>
        /// Handles into ValuableObject, each wrapped by a Get-based accessor at the bottom of this
        /// class.
        /// </summary>
        public static readonly FieldInfo ValuableObjectImpactDetector = AccessTools.Field(typeof(ValuableObject), "impactDetector");
        public static readonly FieldInfo ValuableObjectDollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        public static readonly FieldInfo ValuableObjectRb = AccessTools.Field(typeof(ValuableObject), "rb");
        public static readonly FieldInfo ValuableObjectPhysGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");
        public static readonly FieldInfo ValuableObjectCommittedToExtraction = AccessTools.Field(typeof(ValuableObject), "committedToExtraction");

        /// <summary>
        /// Handles into PlayerVoiceChat, reached only through Get and Set by callers.
        /// </summary>
        public static readonly FieldInfo PlayerVoiceChatAvatar = AccessTools.Field(typeof(PlayerVoiceChat), "playerAvatar");
        public static readonly FieldInfo PlayerVoiceChatAudioSource = AccessTools.Field(typeof(PlayerVoiceChat), "audioSource");
        public static readonly FieldInfo PlayerVoiceChatIsTalking = AccessTools.Field(typeof(PlayerVoiceChat), "isTalking");
        public static readonly FieldInfo PlayerVoiceChatClipLoudness = AccessTools.Field(typeof(PlayerVoiceChat), "clipLoudness");

        /// <summary>
        /// Handles into PlayerAvatarVisuals: its animator and its talk-animation field.
        /// </summary>
        public static readonly FieldInfo PlayerAvatarVisualsAnimator = AccessTools.Field(typeof(PlayerAvatarVisuals), "animator");
        public static readonly FieldInfo PlayerAvatarVisualsTalkAnim = AccessTools.Field(typeof(PlayerAvatarVisuals), "playerAvatarTalkAnimation");

        public static readonly FieldInfo PlayerCosmeticsColorsEquipped = AccessTools.Field(typeof(PlayerCosmetics), "colorsEquipped");

        public static readonly FieldInfo PlayerHealthHealth = AccessTools.Field(typeof(PlayerHealth), "health");

        /// <summary>
        /// Single-field handles for the flashlight, the gameplay manager and the player health and
        /// cosmetics types.
        /// </summary>
        public static readonly FieldInfo FlashlightControllerBaseIntensity = AccessTools.Field(typeof(FlashlightController), "baseIntensity");

        public static readonly FieldInfo GameplayManagerPlayerNames = AccessTools.Field(typeof(GameplayManager), "playerNames");

        /// <summary>
        /// Handles into PhysGrabber for the object the player is looking at and the object being
        /// held.
        /// </summary>
        public static readonly FieldInfo PhysGrabberCurrentlyLookingAtPhysGrabObject = AccessTools.Field(typeof(PhysGrabber), "currentlyLookingAtPhysGrabObject");
        public static readonly FieldInfo PhysGrabberGrabbedPhysGrabObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");

        /// <summary>
        /// Handles into PhysGrabHinge covering its closed, broken and dead flags, the close-disable
        /// timer, the joint and the attached PhysGrabObject.
        /// </summary>
        public static readonly FieldInfo PhysGrabHingeClosed = AccessTools.Field(typeof(PhysGrabHinge), "closed");
        public static readonly FieldInfo PhysGrabHingeCloseDisableTimer = AccessTools.Field(typeof(PhysGrabHinge), "closeDisableTimer");
        public static readonly FieldInfo PhysGrabHingeBroken = AccessTools.Field(typeof(PhysGrabHinge), "broken");
        public static readonly FieldInfo PhysGrabHingeDead = AccessTools.Field(typeof(PhysGrabHinge), "dead");
        public static readonly FieldInfo PhysGrabHingeJoint = AccessTools.Field(typeof(PhysGrabHinge), "joint");
        public static readonly FieldInfo PhysGrabHingePhysGrabObject = AccessTools.Field(typeof(PhysGrabHinge), "physGrabObject");

        /// <summary>
        /// The only method handle in the class; it is not in AllFields, so ValidateAll checks it
        /// separately.
        /// </summary>
        public static readonly MethodInfo PhysGrabHingeOpenImpulse = AccessTools.Method(typeof(PhysGrabHinge), "OpenImpulse");

        /// <summary>
        /// Static field initializers run in textual order, so this table must stay below every
        /// field it names; moved above them, it would capture nulls and ValidateAll would report
        /// every entry missing. Each name is only the label used in log messages, so a new handle
        /// must be added here by hand for ValidateAll to check it.
        /// </summary>
        private static readonly (string Name, FieldInfo Field)[] AllFields =
        {
            ("RunManager.singleplayerPool", RunManagerSingleplayerPool),
            ("RunManager.multiplayerPool", RunManagerMultiplayerPool),
            ("EnemyParent.Enemy", EnemyParentEnemy),
            ("EnemyParent.SetupDone", EnemyParentSetupDone),
            ("EnemyParent.Spawned", EnemyParentSpawned),
            ("Enemy.EnemyParent", EnemyEnemyParent),
            ("Enemy.PhotonView", EnemyPhotonView),
            ("Enemy.MasterClient", EnemyMasterClient),
            ("Enemy.NavMeshAgent", EnemyNavMeshAgentField),
            ("Enemy.Vision", EnemyVisionField),
            ("Enemy.Rigidbody", EnemyRigidbodyField),
            ("Enemy.Health", EnemyHealthField),
            ("Enemy.OnScreen", EnemyOnScreenField),
            ("Enemy.PlayerDistance", EnemyPlayerDistanceField),
            ("Enemy.PlayerRoom", EnemyPlayerRoomField),
            ("Enemy.Grounded", EnemyGroundedField),
            ("Enemy.Jump", EnemyJumpField),
            ("Enemy.StateSpawn", EnemyStateSpawnField),
            ("Enemy.StateInvestigate", EnemyStateInvestigateField),
            ("Enemy.StateStunned", EnemyStateStunnedField),
            ("Enemy.StateDespawn", EnemyStateDespawnField),
            ("Enemy.TargetPlayerAvatar", EnemyTargetPlayerAvatar),
            ("EnemyVision.onVisionTriggeredPlayer", EnemyVisionTriggeredPlayer),
            ("EnemyVision.onVisionTriggeredDistance", EnemyVisionTriggeredDistance),
            ("EnemyVision.onVisionTriggeredCulled", EnemyVisionTriggeredCulled),
            ("EnemyStateInvestigate.onInvestigateTriggeredPosition", EnemyInvestigateTriggeredPosition),
            ("EnemyHealth.healthCurrent", EnemyHealthCurrent),
            ("EnemyHealth.dead", EnemyHealthDead),
            ("EnemyHealth.renderers", EnemyHealthRenderers),
            ("EnemyHealth.sharedMaterials", EnemyHealthSharedMaterials),
            ("EnemyHealth.instancedMaterials", EnemyHealthInstancedMaterials),
            ("EnemyHealth.materialHurtColor", EnemyHealthMaterialHurtColor),
            ("EnemyHealth.materialHurtAmount", EnemyHealthMaterialHurtAmount),
            ("EnemyHealth.hurtColor", EnemyHealthHurtColor),
            ("EnemyHealth.onObjectHurtPhysObject", EnemyHealthOnObjectHurtPhysObject),
            ("EnemyNavMeshAgent.Agent", EnemyNavMeshAgentComponent),
            ("EnemyRigidbody.rb", EnemyRigidbodyRb),
            ("EnemyRigidbody.grabbed", EnemyRigidbodyGrabbed),
            ("EnemyRigidbody.onGrabbedPlayerAvatar", EnemyRigidbodyOnGrabbedPlayer),
            ("EnemyRigidbody.onTouchPlayerAvatar", EnemyRigidbodyOnTouchPlayer),
            ("EnemyRigidbody.onTouchGrabbedPhysObject", EnemyRigidbodyOnTouchGrabbedPhysObject),
            ("EnemyRigidbody.onTouchGrabbedPosition", EnemyRigidbodyOnTouchGrabbedPosition),
            ("PlayerAvatar.playerName", PlayerAvatarName),
            ("PlayerAvatar.steamID", PlayerAvatarSteamId),
            ("PlayerAvatar.isLocal", PlayerAvatarIsLocal),
            ("PlayerAvatar.deadSet", PlayerAvatarDeadSet),
            ("PlayerAvatar.isDisabled", PlayerAvatarIsDisabled),
            ("PlayerAvatar.isCrouching", PlayerAvatarIsCrouching),
            ("PlayerAvatar.isSprinting", PlayerAvatarIsSprinting),
            ("PlayerAvatar.voiceChat", PlayerAvatarVoiceChat),
            ("PlayerAvatar.tumble", PlayerAvatarTumble),
            ("PlayerAvatar.clientPosition", PlayerAvatarClientPosition),
            ("PlayerAvatar.clientPositionCurrent", PlayerAvatarClientPositionCurrent),
            ("ValuableObject.impactDetector", ValuableObjectImpactDetector),
            ("ValuableObject.dollarValueCurrent", ValuableObjectDollarValueCurrent),
            ("ValuableObject.rb", ValuableObjectRb),
            ("ValuableObject.physGrabObject", ValuableObjectPhysGrabObject),
            ("ValuableObject.committedToExtraction", ValuableObjectCommittedToExtraction),
            ("PlayerVoiceChat.playerAvatar", PlayerVoiceChatAvatar),
            ("PlayerVoiceChat.audioSource", PlayerVoiceChatAudioSource),
            ("PlayerVoiceChat.isTalking", PlayerVoiceChatIsTalking),
            ("PlayerVoiceChat.clipLoudness", PlayerVoiceChatClipLoudness),
            ("PlayerAvatarVisuals.animator", PlayerAvatarVisualsAnimator),
            ("PlayerAvatarVisuals.playerAvatarTalkAnimation", PlayerAvatarVisualsTalkAnim),
            ("PlayerCosmetics.colorsEquipped", PlayerCosmeticsColorsEquipped),
            ("PlayerHealth.health", PlayerHealthHealth),
            ("FlashlightController.baseIntensity", FlashlightControllerBaseIntensity),
            ("GameplayManager.playerNames", GameplayManagerPlayerNames),
            ("PhysGrabber.currentlyLookingAtPhysGrabObject", PhysGrabberCurrentlyLookingAtPhysGrabObject),
            ("PhysGrabber.grabbedPhysGrabObject", PhysGrabberGrabbedPhysGrabObject),
            ("PhysGrabHinge.closed", PhysGrabHingeClosed),
            ("PhysGrabHinge.closeDisableTimer", PhysGrabHingeCloseDisableTimer),
            ("PhysGrabHinge.broken", PhysGrabHingeBroken),
            ("PhysGrabHinge.dead", PhysGrabHingeDead),
            ("PhysGrabHinge.joint", PhysGrabHingeJoint),
            ("PhysGrabHinge.physGrabObject", PhysGrabHingePhysGrabObject),
        };

        /// <summary>
        /// Counts the expected fields and methods that could not be resolved, optionally logging each one.
        /// </summary>
        public static int ValidateAll(Action<string> logWarning = null)
        {
            // Starts at zero, so a return of 0 means every handle in AllFields and the OpenImpulse
            // method resolved.
            int missing = 0;

            // Deconstructs each tuple into its log label and its handle.
            foreach (var (name, field) in AllFields)
            {
                // A null handle is the only failure sign, because AccessTools.Field returns null
                // on a miss rather than throwing.
                if (field == null)
                {
                    missing++;
                    // The null-conditional call lets callers pass no logger and still get the
                    // count. With three unresolved fields, the logger is called three times and
                    // the method returns 3.
                    logWarning?.Invoke("[RepoReflection] Missing expected field: " + name);
                }
            }

            // Checked after the field loop, so the method warning is logged last and counted into
            // the same total as the field warnings.
            if (PhysGrabHingeOpenImpulse == null)
            {
                missing++;
                logWarning?.Invoke("[RepoReflection] Missing expected method: PhysGrabHinge.OpenImpulse");
            }

            // Callers can treat any non-zero result as a sign that the game's types no longer
            // match these names.
            return missing;
        }

        /// <summary>
        /// Returns fallback when the handle or instance is null, and also when the stored value is
        /// not a T. Because `value is T` is false for a null value, a field that holds null also
        /// yields fallback. For example, Get&lt;float&gt; on a field holding a boxed int returns
        /// fallback rather than converting, since a boxed int is not a float.
        /// </summary>
        public static T Get<T>(FieldInfo field, object instance, T fallback = default)
        {
            if (field == null || instance == null)
                return fallback;

            // The boxed value is read through reflection, so each call costs more than a direct
            // field read.
            object value = field.GetValue(instance);
            if (value is T typed)
                return typed;

            return fallback;
        }

        /// <summary>
        /// Does nothing, and reports nothing, when the handle or instance is null. The value is
        /// passed to SetValue unconverted, so its runtime type must be assignable to the field.
        /// </summary>
        public static void Set(FieldInfo field, object instance, object value)
        {
            if (field != null && instance != null)
                field.SetValue(instance, value);
        }

        /// <summary>
        /// Resolves a display name in three steps: "Unknown" for a null player, then the private
        /// name field if it holds a non-empty string, then SemiFunc.PlayerGetName.
        /// </summary>
        public static string GetPlayerName(PlayerAvatar player)
        {
            if (player == null)
                return "Unknown";

            string name = Get<string>(PlayerAvatarName, player, null);
            if (!string.IsNullOrEmpty(name))
                return name;

            // The ?? replaces only null, so an empty string from SemiFunc is returned as is;
            // "Teammate" appears only when SemiFunc returns null.
            return SemiFunc.PlayerGetName(player) ?? "Teammate";
        }

        /// <summary>
        /// Follows the same chain as GetPlayerName, but every fallback is string.Empty, so callers
        /// can test the result with string.IsNullOrEmpty and never meet null.
        /// </summary>
        public static string GetPlayerSteamId(PlayerAvatar player)
        {
            if (player == null)
                return string.Empty;

            string steamId = Get<string>(PlayerAvatarSteamId, player, null);
            if (!string.IsNullOrEmpty(steamId))
                return steamId;

            // An empty string from SemiFunc is returned unchanged, the same as when it returns
            // null.
            return SemiFunc.PlayerGetSteamID(player) ?? string.Empty;
        }

        /// <summary>
        /// A null player counts as dead or disabled, so callers that skip dead players also skip
        /// missing ones.
        /// </summary>
        public static bool IsPlayerDeadOrDisabled(PlayerAvatar player)
        {
            if (player == null)
                return true;

            // Either flag being true is enough. An unresolved handle reads as false, so if both
            // handles are missing, every non-null player reads as alive and enabled.
            return Get<bool>(PlayerAvatarDeadSet, player, false) || Get<bool>(PlayerAvatarIsDisabled, player, false);
        }

        /// <summary>
        /// The three flag readers return false for a null player, an unresolved handle, or a field
        /// that does not hold a bool.
        /// </summary>
        public static bool IsPlayerLocal(PlayerAvatar player)
        {
            return player != null && Get<bool>(PlayerAvatarIsLocal, player, false);
        }

        public static bool IsPlayerCrouching(PlayerAvatar player)
        {
            return player != null && Get<bool>(PlayerAvatarIsCrouching, player, false);
        }

        public static bool IsPlayerSprinting(PlayerAvatar player)
        {
            return player != null && Get<bool>(PlayerAvatarIsSprinting, player, false);
        }

        /// <summary>
        /// Returns null when the wrapper, its handle or its stored agent is missing, so callers
        /// must null-check before steering.
        /// </summary>
        public static NavMeshAgent GetNavAgent(EnemyNavMeshAgent wrapper)
        {
            return Get<NavMeshAgent>(EnemyNavMeshAgentComponent, wrapper, null);
        }

        /// <summary>
        /// A null result stands equally for a null enemy, an unresolved handle or an unset view.
        /// </summary>
        public static PhotonView GetPhotonView(Enemy enemy)
        {
            return Get<PhotonView>(EnemyPhotonView, enemy, null);
        }

        public static EnemyParent GetEnemyParent(Enemy enemy)
        {
            return Get<EnemyParent>(EnemyEnemyParent, enemy, null);
        }

        /// <summary>
        /// Has no null check of its own: Get returns false for a null enemy, so a missing enemy
        /// reads as not master client.
        /// </summary>
        public static bool IsMasterClient(Enemy enemy)
        {
            return Get<bool>(EnemyMasterClient, enemy, false);
        }

        /// <summary>
        /// Returns null for a null player or an unresolved tumble handle.
        /// </summary>
        public static PlayerTumble GetPlayerTumble(PlayerAvatar player)
        {
            return Get<PlayerTumble>(PlayerAvatarTumble, player, null);
        }

        /// <summary>
        /// The four valuable accessors share one pattern: a null ValuableObject or unresolved
        /// handle yields null, 0f or false.
        /// </summary>
        public static PhysGrabObjectImpactDetector GetValuableImpactDetector(ValuableObject vo)
        {
            return Get<PhysGrabObjectImpactDetector>(ValuableObjectImpactDetector, vo, null);
        }

        /// <summary>
        /// Returns 0f when the value cannot be read, so a valuable whose value field is missing
        /// looks worthless, not absent.
        /// </summary>
        public static float GetValuableDollarValue(ValuableObject vo)
        {
            return Get<float>(ValuableObjectDollarValueCurrent, vo, 0f);
        }

        public static Rigidbody GetValuableRigidbody(ValuableObject vo)
        {
            return Get<Rigidbody>(ValuableObjectRb, vo, null);
        }

        public static PhysGrabObject GetValuablePhysGrabObject(ValuableObject vo)
        {
            return Get<PhysGrabObject>(ValuableObjectPhysGrabObject, vo, null);
        }

        /// <summary>
        /// Reads false on any failure, so an unreadable valuable is treated as not committed to
        /// extraction.
        /// </summary>
        public static bool IsValuableCommittedToExtraction(ValuableObject vo)
        {
            return Get<bool>(ValuableObjectCommittedToExtraction, vo, false);
        }
    }
}
