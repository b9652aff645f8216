// Stand-in for the game's content and its own start-up: the scene singletons, players with their
// rig, voice chat, health, grabber, flashlight and map tool, a level with a source enemy in the
// director's lists, valuables, a cart, a door and a hazard. Built in one place for the host
// example and the tests; every call does what the game does at that moment.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

public static partial class GameWorld
{
    public const string SourceEnemyPath = "Enemies/Enemy - Runner";
    public const string MimicPath = "Enemies/Enemy - Mimic";
    public const int VoiceSampleRate = 48000;

    public static readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
    public static readonly Dictionary<PlayerAvatar, LocalVoiceFramed<float>> LocalVoices = new Dictionary<PlayerAvatar, LocalVoiceFramed<float>>();
    public static GameObject SourceEnemyPrefab { get; private set; }
    private static EnemyParent _mimic;

    /// <summary>The mimic this process spawned or, on a client, the master's one once its copy has arrived through the room.</summary>
    public static EnemyParent Mimic => _mimic != null || PhotonNetwork.IsMasterClient ? _mimic : (_mimic = ArrivedMimic());
    public static GameObject Level { get; private set; }

    /// <summary>
    /// Starts the game as a fresh process would: the scene singletons, the room when asked for,
    /// REPOLib when asked for, then BepInEx's chainloader on the mod's assembly.
    /// </summary>
    public static List<BaseUnityPlugin> StartGame(string gameDir, bool loadRepoLib = false, int masterPort = 0, int clientPort = 0)
    {
        Paths.GameRootPath = gameDir;
        // Rooms are reached here by a local port number. PUN itself has no HostRoom, and its
        // JoinRoom takes a room name and goes through Photon's servers, not a port.
        if (masterPort > 0) PhotonNetwork.HostRoom(masterPort);
        // A joining client holds the room's messages until its level is loaded, as the game does.
        if (clientPort > 0) PhotonNetwork.JoinRoom(clientPort);
        PhotonNetwork.IsMessageQueueRunning = clientPort == 0;

        var scene = new GameObject("Game");
        scene.AddComponent<GameDirector>();
        scene.AddComponent<RunManager>();
        scene.AddComponent<ValuableDirector>();
        scene.AddComponent<GameplayManager>();
        scene.AddComponent<Map>();
        scene.AddComponent<Aim>();
        scene.AddComponent<ItemInfoUI>();
        scene.AddComponent<Materials>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        var ui = new GameObject("World Space UI").AddComponent<WorldSpaceUIParent>();
        // A UI object's transform is its RectTransform, as in Unity.
        var namePrefab = new GameObject("Player Name", typeof(RectTransform));
        namePrefab.transform.SetParent(Prefabs(), false);
        var nameUi = namePrefab.AddComponent<WorldSpaceUIPlayerName>();
        nameUi.positionOffset = new Vector3(0f, 0.4f, 0f);
        nameUi.text = namePrefab.AddComponent<TMPro.TextMeshProUGUI>();
        ui.playerNamePrefab = namePrefab;

        if (loadRepoLib) Assembly.Load("REPOLib");
        // BepInEx's own Chainloader.Start takes no assembly and finds plugins by scanning the
        // plugins folder. This call is handed the mod's assembly directly and returns the plugins
        // it started.
        return Chainloader.Start(Assembly.Load("RepoMimicMod"));
    }

    /// <summary>Forgets the content, as a new process of the game would (for tests).</summary>
    public static void Reset()
    {
        Players.Clear();
        LocalVoices.Clear();
        SourceEnemyPrefab = null;
        _mimic = null;
        Level = null;
        _prefabs = null;
    }

    /// <summary>Leaves the room, if any, as the game does when it quits.</summary>
    public static void StopGame()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }

    private static Transform _prefabs;

    /// <summary>An inactive holder for prefabs: they exist but run no scripts, as assets.</summary>
    private static Transform Prefabs()
    {
        if (_prefabs == null)
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            _prefabs = holder.transform;
        }
        return _prefabs;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go.transform;
    }

    private static T Box<T>(Transform at, Vector3 size) where T : Component
    {
        at.gameObject.AddComponent<BoxCollider>().size = size;
        return at.gameObject.AddComponent<T>();
    }

    private static Sound BlankSound()
    {
        AudioClip clip = AudioClip.Create("blank", 4800, 1, VoiceSampleRate, false);
        return new Sound { Sounds = new[] { clip } };
    }

    /// <summary>A player joins: the first is the local one, whose Photon voice is created as the game does.</summary>
    public static PlayerAvatar AddPlayer(string name)
    {
        int index = Players.Count;
        var root = new GameObject("Player " + name);
        root.transform.position = new Vector3(index * 2.5f, 0f, 0f);
        root.layer = LayerMask.NameToLayer("Player");
        // Each player's view gets a fixed ID from the join order: 101 for the first player, 102
        // for the second, and so on. PUN normally allocates view IDs itself when it instantiates
        // networked objects.
        root.AddComponent<PhotonView>().ViewID = 101 + index;
        var player = root.AddComponent<PlayerAvatar>();
        player.playerName = name;
        // The Steam ID is built from the join index, so each player gets a distinct 17-digit
        // string; the first player is 76561190000000001. The game takes the ID from the player's
        // Steam account instead.
        player.steamID = (76561190000000000L + index + 1).ToString();
        player.isLocal = index == 0;
        player.standToCrouchSound = BlankSound();
        player.crouchToStandSound = BlankSound();
        player.crouchToCrawlSound = BlankSound();
        player.crawlToCrouchSound = BlankSound();
        player.tumbleStartSound = BlankSound();
        player.tumbleStopSound = BlankSound();
        player.playerHealth = root.AddComponent<PlayerHealth>();
        player.tumble = root.AddComponent<PlayerTumble>();
        if (player.isLocal) root.AddComponent<PlayerController>();

        Transform visualsRoot = Child(root.transform, "Visuals", Vector3.zero);
        var visuals = visualsRoot.gameObject.AddComponent<PlayerAvatarVisuals>();
        visuals.animator = visualsRoot.gameObject.AddComponent<Animator>();
        visualsRoot.gameObject.AddComponent<PlayerCosmetics>().colorsEquipped = new[] { index };
        Transform body = Child(visualsRoot, "Body", new Vector3(0f, 0.6f, 0f));
        body.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Player Avatar"));
        visuals.leanTransform = body;
        visuals.tiltTransform = Child(body, "Tilt", Vector3.zero);
        visuals.legTwistTransform = Child(body, "Legs", new Vector3(0f, -0.3f, 0f));
        visuals.bodyTopUpTransform = Child(visuals.tiltTransform, "Body Top Up", new Vector3(0f, 0.3f, 0f));
        visuals.bodyTopSideTransform = Child(visuals.bodyTopUpTransform, "Body Top Side", Vector3.zero);
        visuals.headUpTransform = Child(visuals.bodyTopSideTransform, "Head Up", new Vector3(0f, 0.35f, 0f));
        visuals.headSideTransform = Child(visuals.headUpTransform, "Head Side", Vector3.zero);
        visuals.headLookAtTransform = Child(visuals.headSideTransform, "Head Look At", new Vector3(0f, 0f, 1f));
        visuals.headSideTransform.gameObject.AddComponent<MeshRenderer>();
        Transform jaw = Child(visuals.headSideTransform, "Jaw", new Vector3(0f, -0.1f, 0.1f));
        var talk = jaw.gameObject.AddComponent<PlayerAvatarTalkAnimation>();
        talk.objectToRotate = jaw.gameObject;
        visuals.playerAvatarTalkAnimation = talk;
        var eyes = visuals.headSideTransform.gameObject.AddComponent<PlayerEyes>();
        eyes.eyeLeft = Child(visuals.headSideTransform, "Eye Left", new Vector3(-0.05f, 0.05f, 0.12f));
        eyes.eyeRight = Child(visuals.headSideTransform, "Eye Right", new Vector3(0.05f, 0.05f, 0.12f));
        eyes.pupilLeft = Child(eyes.eyeLeft, "Pupil", Vector3.zero);
        eyes.pupilRight = Child(eyes.eyeRight, "Pupil", Vector3.zero);
        visuals.playerEyes = eyes;
        Transform rightArmT = Child(visuals.bodyTopSideTransform, "Arm Right", new Vector3(0.25f, 0.1f, 0f));
        var rightArm = rightArmT.gameObject.AddComponent<PlayerAvatarRightArm>();
        rightArm.rightArmTransform = rightArmT;
        rightArm.grabberPose = new Vector3(-80f, 0f, 0f);
        rightArm.mapPose = new Vector3(-60f, 20f, 0f);
        rightArm.grabberClawParent = Child(rightArmT, "Claw", new Vector3(0f, -0.4f, 0f));
        rightArm.grabberClawChildren = new[] { Child(rightArm.grabberClawParent, "Claw 1", Vector3.zero), Child(rightArm.grabberClawParent, "Claw 2", Vector3.zero) };
        rightArm.grabberOrb = Child(rightArm.grabberClawParent, "Orb", Vector3.zero);
        rightArm.grabberLight = rightArm.grabberOrb.gameObject.AddComponent<Light>();
        Transform leftArmT = Child(visuals.bodyTopSideTransform, "Arm Left", new Vector3(-0.25f, 0.1f, 0f));
        var leftArm = leftArmT.gameObject.AddComponent<PlayerAvatarLeftArm>();
        leftArm.leftArmTransform = leftArmT;
        leftArm.flashlightPose = new Vector3(-70f, 0f, 0f);
        player.playerAvatarVisuals = visuals;

        Transform voiceT = Child(root.transform, "Voice", new Vector3(0f, 1.5f, 0f));
        var voice = voiceT.gameObject.AddComponent<PlayerVoiceChat>();
        voice.playerAvatar = player;
        voice.audioSource = voiceT.gameObject.AddComponent<AudioSource>();
        voice.audioSource.spatialBlend = 1f;
        voice.audioSource.maxDistance = 25f;
        Transform tts = Child(voiceT, "TTS", Vector3.zero);
        voice.ttsAudioSource = tts.gameObject.AddComponent<AudioSource>();
        player.voiceChat = voice;

        Transform grabberT = Child(root.transform, "Grabber", new Vector3(0f, 1.5f, 0f));
        var grabber = grabberT.gameObject.AddComponent<PhysGrabber>();
        grabber.playerAvatar = player;
        var beam = Child(grabberT, "Beam", Vector3.zero).gameObject.AddComponent<PhysGrabBeam>();
        beam.lineRenderer = beam.gameObject.AddComponent<LineRenderer>();
        player.physGrabber = grabber;

        Transform flashT = Child(root.transform, "Flashlight", new Vector3(-0.3f, 1.2f, 0.3f));
        var flashlight = flashT.gameObject.AddComponent<FlashlightController>();
        flashlight.mesh = flashT.gameObject.AddComponent<MeshRenderer>();
        flashlight.spotlight = Child(flashT, "Spotlight", Vector3.zero).gameObject.AddComponent<Light>();
        flashlight.spotlight.intensity = 2f;
        flashlight.FollowTransformClient = leftArmT;
        player.flashlightController = flashlight;

        Transform mapT = Child(root.transform, "Map Tool", new Vector3(0.3f, 1.2f, 0.3f));
        var map = mapT.gameObject.AddComponent<MapToolController>();
        map.VisualTransform = Child(mapT, "Visual", Vector3.zero);
        map.DisplayMesh = map.VisualTransform.gameObject.AddComponent<MeshRenderer>();
        map.FollowTransformClient = rightArmT;
        player.mapToolController = map;

        Transform healthGrabT = Child(root.transform, "Health Grab", new Vector3(0f, 1.2f, 0f));
        player.healthGrab = healthGrabT.gameObject.AddComponent<PlayerHealthGrab>();
        player.healthGrab.followTransform = visuals.bodyTopUpTransform;

        Players.Add(player);
        if (player.isLocal)
        {
            // Only the first player gets a LocalVoiceFramed, made directly at 48000 Hz mono and
            // handed to the voice chat. In Photon Voice, a Recorder creates the local voice and
            // raises PhotonVoiceCreated itself.
            var local = new LocalVoiceFramed<float>(new VoiceInfo { SamplingRate = VoiceSampleRate, Channels = 1 });
            LocalVoices[player] = local;
            voice.PhotonVoiceCreated(new PhotonVoiceCreatedParams { Voice = local });
        }
        return player;
    }

    public static PlayerAvatar FindPlayer(string name) =>
        Players.FirstOrDefault(p => p && p.playerName == name) ?? throw new InvalidOperationException($"no player named {name}");

    /// <summary>
    /// A level starts: the run's pools hold the source enemy, the level has its valuables, cart,
    /// door and hazard, then the enemy director starts and sets up the level's enemies.
    /// Returns what the host prints: the template and the tier lists.
    /// </summary>
    public static List<string> BuildLevel()
    {
        if (SourceEnemyPrefab == null)
        {
            SourceEnemyPrefab = BuildSourceEnemy();
            RunManager.instance.singleplayerPool[SourceEnemyPath] = SourceEnemyPrefab;
            RunManager.instance.multiplayerPool.ResourceCache[SourceEnemyPath] = SourceEnemyPrefab;
        }

        if (Level != null) Object.Destroy(Level);
        Level = new GameObject("Level");
        Box<BoxCollider>(Child(Level.transform, "Floor", new Vector3(0f, -0.5f, 0f)), new Vector3(60f, 1f, 60f));
        for (int i = 0; i < 3; i++)
        {
            Transform t = Child(Level.transform, "Valuable " + (i + 1), new Vector3(4f + i * 2f, 0.2f, 5f));
            t.gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
            t.gameObject.AddComponent<Rigidbody>();
            t.gameObject.AddComponent<PhysGrabObject>();
            t.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
            Box<ValuableObject>(t, new Vector3(0.4f, 0.4f, 0.4f)).dollarValueOriginal = 1000f * (i + 1);
        }
        Box<PhysGrabCart>(Child(Level.transform, "Cart", new Vector3(-5f, 0.5f, 4f)), new Vector3(1f, 1f, 1.5f));
        Transform door = Child(Level.transform, "Door", new Vector3(0f, 1f, 10f));
        door.gameObject.layer = LayerMask.NameToLayer("PhysGrabObjectHinge");
        door.gameObject.AddComponent<Rigidbody>().mass = 0.25f;
        var doorJoint = door.gameObject.AddComponent<HingeJoint>();
        doorJoint.axis = Vector3.up;
        doorJoint.anchor = new Vector3(-0.6f, 0f, 0f);
        door.gameObject.AddComponent<PhysGrabObject>();
        Box<PhysGrabHinge>(door, new Vector3(1.2f, 2f, 0.1f)).hingePoint = Child(door, "Hinge", new Vector3(-0.6f, 0f, 0f));
        Transform hazard = Child(Level.transform, "Pit", new Vector3(10f, -1f, 0f));
        hazard.gameObject.AddComponent<DeathPitForce>();
        Box<HurtCollider>(hazard, new Vector3(3f, 1f, 3f)).deathPit = true;
        Box<Trap>(Child(Level.transform, "Trap", new Vector3(-8f, 0.2f, -3f)), new Vector3(1f, 0.5f, 1f));

        var directorObject = new GameObject("Enemy Director");
        directorObject.transform.SetParent(Level.transform, false);
        var director = directorObject.AddComponent<EnemyDirector>();
        var sourceSetup = ScriptableObject.CreateInstance<EnemySetup>();
        sourceSetup.name = "Enemy - Runner";
        var prefabRef = new PrefabRef();
        prefabRef.SetPrefab(SourceEnemyPrefab, SourceEnemyPath);
        sourceSetup.spawnObjects.Add(prefabRef);
        director.enemiesDifficulty2.Add(sourceSetup);

        PhotonNetwork.IsMessageQueueRunning = true;
        Engine.Step(Time.deltaTime);
        director.AmountSetup();

        var lines = new List<string>();
        GameObject template = RunManager.instance.singleplayerPool.TryGetValue(MimicPath, out Object t2) ? t2 as GameObject : null;
        lines.Add(template != null ? $"template: {template.name} (from {SourceEnemyPrefab.name})" : "template: none");
        lines.Add("tier 1: " + Names(director.enemiesDifficulty1));
        lines.Add("tier 2: " + Names(director.enemiesDifficulty2));
        lines.Add("tier 3: " + Names(director.enemiesDifficulty3));
        lines.Add("this level: " + Names(director.enemyList));
        return lines;
    }

    /// <summary>The live copy of the mimic that Photon instantiated here for the room (prefabs are inactive).</summary>
    private static EnemyParent ArrivedMimic() =>
        Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).FirstOrDefault(p => p.name == MimicPath.Substring(MimicPath.LastIndexOf('/') + 1));

    private static string Names(List<EnemySetup> setups) =>
        string.Join(", ", setups.Select(s => s == null ? "?" : s.name + (s.rarityPreset != null ? $" (rarity {s.rarityPreset.chance:0.##})" : "")));

    /// <summary>The source enemy prefab: a runner with the full chassis.</summary>
    private static GameObject BuildSourceEnemy()
    {
        var root = new GameObject("Enemy - Runner");
        root.transform.SetParent(Prefabs(), false);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Runner";
        root.AddComponent<PhotonView>();
        Transform enemyT = Child(root.transform, "Enemy", Vector3.zero);
        GameObject e = enemyT.gameObject;
        e.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);
        e.AddComponent<PhotonView>();
        e.AddComponent<NavMeshAgent>();
        e.AddComponent<Rigidbody>();
        var view = root.GetComponent<PhotonView>();
        e.AddComponent<Enemy>();
        e.AddComponent<EnemyNavMeshAgent>();
        e.AddComponent<EnemyVision>();
        e.AddComponent<EnemyHealth>();
        e.AddComponent<EnemyRigidbody>();
        e.AddComponent<PhysGrabObject>();
        e.AddComponent<EnemyOnScreen>();
        e.AddComponent<EnemyStateSpawn>();
        e.AddComponent<EnemyStateInvestigate>();
        e.AddComponent<EnemyStateStunned>();
        e.AddComponent<EnemyStateDespawn>();
        e.AddComponent<EnemyRunner>();
        view.ObservedComponents.Add(e.GetComponent<EnemyRunner>());
        view.ObservedComponents.Add(e.GetComponent<EnemyRigidbody>());
        Transform visual = Child(enemyT, "Runner Mesh", new Vector3(0f, 0.9f, 0f));
        visual.gameObject.AddComponent<MeshRenderer>();
        visual.gameObject.AddComponent<Animator>();
        Box<HurtCollider>(Child(enemyT, "Hurt Collider", new Vector3(0f, 0.9f, 0.5f)), Vector3.one);
        return root;
    }

    /// <summary>
    /// The game spawns the mimic's enemy setup, through the singleplayer pool, or through
    /// Photon and the multiplayer pool in a room (on the master; a client's director spawns
    /// nothing, the master's spawn reaches it through the room).
    /// </summary>
    public static string SpawnMimic()
    {
        if (EnemyDirector.instance == null) return "no level";
        EnemyParent parent = EnemyDirector.instance.SpawnEnemy(MimicPath, new Vector3(-3f, 0f, 3f));
        if (parent == null) return "spawned nothing";
        _mimic = parent;
        Engine.Step(Time.deltaTime);
        var view = parent.GetComponentInChildren<PhotonView>(true);
        return $"spawned {parent.name} (view {view?.ViewID ?? 0}) at {parent.transform.position}";
    }
}
