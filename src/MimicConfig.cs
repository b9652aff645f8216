/*
 * Holds every tunable setting of the mod as static BepInEx config entries that the rest of the
 * code reads through their Value property. MimicPlugin.Awake calls Bind once, before it applies
 * the Harmony patches or registers the network callback, so patched code and network handlers
 * always find bound entries. Until Bind runs, every field is null, and reading Value would throw a
 * NullReferenceException. Each entry is identified by its section and key strings, which also
 * become the [Section] headers and key lines of the .cfg file.
 */
using BepInEx.Configuration;

namespace RepoMimicMod
{
    /// <summary>
    /// Every setting of the mod, bound once by the plug-in into its .cfg file. Values changed in
    /// the file are read back on the next start.
    /// </summary>
    public static class MimicConfig
    {
        /// <summary>
        /// The setting type of each entry comes from the default literal passed to Bind. For
        /// example, 2 makes DifficultyTier an int entry while 0.5f makes SpawnRarityChance a float,
        /// so changing a default between 2 and 2f changes the type these fields must declare.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> DifficultyTier;
        public static ConfigEntry<bool> AlsoSpawnInAdjacentTiers;
        public static ConfigEntry<float> SpawnRarityChance;
        public static ConfigEntry<int> MinLevelsCompleted;
        public static ConfigEntry<int> MimicHealth;

        public static ConfigEntry<bool> EnableVoiceCapture;
        public static ConfigEntry<bool> CaptureLocalVoice;
        public static ConfigEntry<bool> CaptureRemoteVoice;
        public static ConfigEntry<bool> CaptureTtsVoice;
        public static ConfigEntry<bool> SyncVoiceOverNetwork;
        /// <summary>
        /// This is an int entry, so a value such as 24.5 written in the file cannot convert, and
        /// the default of 24 stays in effect.
        /// </summary>
        public static ConfigEntry<int> MaxSnippetsPerPlayer;
        public static ConfigEntry<float> MinSnippetSeconds;
        public static ConfigEntry<float> MaxSnippetSeconds;
        public static ConfigEntry<float> SpeechThresholdRms;
        public static ConfigEntry<float> MinVoiceIntervalSeconds;
        public static ConfigEntry<float> MaxVoiceIntervalSeconds;
        public static ConfigEntry<float> SubtleVoiceGlitchChance;

        public static ConfigEntry<float> WalkSpeed;
        public static ConfigEntry<float> SprintSpeed;
        public static ConfigEntry<float> CrouchSpeed;
        public static ConfigEntry<float> FollowDistanceMin;
        public static ConfigEntry<float> FollowDistanceMax;
        public static ConfigEntry<float> UnobservedMinPlayerDistance;

        public static ConfigEntry<bool> ShowFakeNameplate;
        public static ConfigEntry<float> UncannyGlitchIntensity;

        /// <summary>
        /// The two Enable switches sit in the same [Sabotage] section as the radius, strength,
        /// force and cooldowns they go with, so the .cfg shows each switch next to its numbers.
        /// </summary>
        public static ConfigEntry<bool> EnableValuableSabotage;
        public static ConfigEntry<float> ValuableSearchRadius;
        public static ConfigEntry<int> ValuableSabotageStrength;
        public static ConfigEntry<float> ValuableSabotageCooldownSeconds;
        public static ConfigEntry<bool> EnableHazardPush;
        public static ConfigEntry<float> HazardPushForce;
        public static ConfigEntry<float> HazardPushCooldownSeconds;
        public static ConfigEntry<bool> RequireBackTurnedForPush;

        /// <summary>
        /// Each call looks up its section and key in the loaded .cfg file, and a value stored there
        /// wins over the default given here. Changing a default therefore only affects files that
        /// lack that key. Renaming a section or key leaves the old stored value unused, and the
        /// entry starts again from its default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Register the Mimic as a spawnable enemy.");
            DifficultyTier = config.Bind("Spawning", "DifficultyTier", 2, "Enemy director tier list (1 to 3) the Mimic joins.");
            AlsoSpawnInAdjacentTiers = config.Bind("Spawning", "AlsoSpawnInAdjacentTiers", true, "Also join the tier lists next to DifficultyTier.");
            SpawnRarityChance = config.Bind("Spawning", "SpawnRarityChance", 0.5f, "Rarity chance of the Mimic's enemy setup.");
            MinLevelsCompleted = config.Bind("Spawning", "MinLevelsCompleted", 0, "Levels a run must have completed before the Mimic can spawn (0 = any level).");
            MimicHealth = config.Bind("Spawning", "MimicHealth", 100, "Health of the Mimic.");

            EnableVoiceCapture = config.Bind("Voice", "EnableVoiceCapture", true, "Record what players say so the Mimic can play it back.");
            CaptureLocalVoice = config.Bind("Voice", "CaptureLocalVoice", true, "Record the local player's microphone.");
            CaptureRemoteVoice = config.Bind("Voice", "CaptureRemoteVoice", true, "Record other players' voices.");
            CaptureTtsVoice = config.Bind("Voice", "CaptureTtsVoice", true, "Record players' text-to-speech voices.");
            SyncVoiceOverNetwork = config.Bind("Voice", "SyncVoiceOverNetwork", true, "Send the Mimic's voice lines to the other players.");
            MaxSnippetsPerPlayer = config.Bind("Voice", "MaxSnippetsPerPlayer", 24, "Clips kept for each player.");
            MinSnippetSeconds = config.Bind("Voice", "MinSnippetSeconds", 0.45f, "Shortest utterance kept as a clip, in seconds.");
            // For scale, a 3.8 s clip at the 16 kHz that captured audio is resampled to holds
            // 60,800 samples. ImaAdpcmCodec.Encode stores that in 11 + 60,800 / 2 = 30,411 bytes.
            MaxSnippetSeconds = config.Bind("Voice", "MaxSnippetSeconds", 3.8f, "Longest clip, in seconds.");
            // This threshold is on the same -1..1 float scale that ImaAdpcmCodec.ToPcm16 maps to
            // 16-bit PCM, where 0.008 corresponds to about 262 (0.008 × 32767).
            SpeechThresholdRms = config.Bind("Voice", "SpeechThresholdRms", 0.008f, "RMS level above which audio counts as speech.");
            MinVoiceIntervalSeconds = config.Bind("Voice", "MinVoiceIntervalSeconds", 8f, "Shortest pause between the Mimic's voice lines, in seconds.");
            MaxVoiceIntervalSeconds = config.Bind("Voice", "MaxVoiceIntervalSeconds", 20f, "Longest pause between the Mimic's voice lines, in seconds.");
            SubtleVoiceGlitchChance = config.Bind("Voice", "SubtleVoiceGlitchChance", 0.15f, "Chance that a voice line gets a subtle glitch.");

            WalkSpeed = config.Bind("Movement", "WalkSpeed", 2.5f, "Walking speed.");
            SprintSpeed = config.Bind("Movement", "SprintSpeed", 5f, "Sprinting speed.");
            CrouchSpeed = config.Bind("Movement", "CrouchSpeed", 1.2f, "Crouching speed.");
            FollowDistanceMin = config.Bind("Movement", "FollowDistanceMin", 3f, "Closest distance the Mimic keeps to the players it blends with.");
            FollowDistanceMax = config.Bind("Movement", "FollowDistanceMax", 7f, "Farthest distance the Mimic keeps to the players it blends with.");
            UnobservedMinPlayerDistance = config.Bind("Movement", "UnobservedMinPlayerDistance", 8f, "Distance within which a player can see the Mimic act.");

            ShowFakeNameplate = config.Bind("Visuals", "ShowFakeNameplate", true, "Show the copied player's name above the Mimic.");
            UncannyGlitchIntensity = config.Bind("Visuals", "UncannyGlitchIntensity", 0.3f, "Strength of the small unnatural twitches of the disguise.");

            EnableValuableSabotage = config.Bind("Sabotage", "EnableValuableSabotage", true, "Let the Mimic damage valuables when nobody watches.");
            ValuableSearchRadius = config.Bind("Sabotage", "ValuableSearchRadius", 12f, "Radius in which the Mimic looks for valuables.");
            ValuableSabotageStrength = config.Bind("Sabotage", "ValuableSabotageStrength", 1, "Sabotage strength: 1 is one light break, 2 two medium breaks, 3 two heavy breaks.");
            ValuableSabotageCooldownSeconds = config.Bind("Sabotage", "ValuableSabotageCooldownSeconds", 45f, "Seconds between sabotages.");
            EnableHazardPush = config.Bind("Sabotage", "EnableHazardPush", true, "Let the Mimic push players into hazards.");
            HazardPushForce = config.Bind("Sabotage", "HazardPushForce", 9f, "Strength of the push.");
            HazardPushCooldownSeconds = config.Bind("Sabotage", "HazardPushCooldownSeconds", 60f, "Seconds between pushes.");
            RequireBackTurnedForPush = config.Bind("Sabotage", "RequireBackTurnedForPush", true, "Push only players who turn their back to the Mimic.");
        }
    }
}
