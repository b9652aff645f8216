// Stand-in for the game's screen-side state a player sees: world-space name tags, the spectate camera, the game director, the map and gameplay settings.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>Parent of the world-space UI; holds the name tag prefab.</summary>
public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;

    public GameObject playerNamePrefab;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>A world-space UI element placed at a world point plus an offset.</summary>
public class WorldSpaceUIChild : MonoBehaviour
{
    public Vector3 positionOffset;
}

/// <summary>A player's name tag.</summary>
public class WorldSpaceUIPlayerName : WorldSpaceUIChild
{
    public TextMeshProUGUI text;
}

/// <summary>The camera used while spectating after death; instance is null while alive.</summary>
public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The game's state and its list of players.</summary>
public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main,
    }

    public static GameDirector instance;

    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The level map; Active while a player has it open.</summary>
public class Map : MonoBehaviour
{
    public static Map Instance;

    public bool Active;

    private void Awake()
    {
        Instance = this;
    }
}

/// <summary>Gameplay settings; playerNames shows name tags above players.</summary>
public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;

    public bool playerNames = true;

    private void Awake()
    {
        instance = this;
    }
}
