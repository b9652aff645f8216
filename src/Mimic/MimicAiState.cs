/*
 * The mimic's AI states and the activities it runs while blending in. MimicAiState travels between
 * peers as a single byte (EnemyMimic.BroadcastNetworkState casts it, ApplyNetworkState casts it
 * back), so every peer must build from this one declaration and its order must not change.
 */
namespace RepoMimicMod.Mimic
{
    /// <summary>
    /// The state EnemyMimic's master-side machine is in. Backed by a byte because that is how it is
    /// sent; the numeric values follow declaration order, starting at Spawn = 0.
    /// </summary>
    public enum MimicAiState : byte
    {
        Spawn,
        BlendWithPlayers,
        WanderNearby,
        Investigate,
        SabotageValuable,
        HazardPush,
        Evade,
        OpenDoor,
        TumbleDive,
        Stunned,
        Retreat,
        Despawn
    }

    /// <summary>
    /// What the mimic pretends to do while in BlendWithPlayers. Only used on the master, never sent.
    /// </summary>
    public enum BlendActivity
    {
        SearchRoom,
        InspectValuable,
        CheckCart,
        HangWithTeammate,
        ScoutNearby,
        OpenContainer,
        CheckMap
    }
}
