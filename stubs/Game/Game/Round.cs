// Stand-in for the game's round: StartOfRound, RoundManager, moons, enemies and vents, the
// unlockables and item lists, doors and the clock. The methods the mod patches are real methods.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int numberSpawned, MaxCount = 1;
    public float PowerLevel = 1;
    public bool spawningDisabled;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity() { }
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName, riskLevel;
    public int levelID, maxEnemyPowerCount = 4, maxScrap = 20, minScrap = 10;
    public bool spawnEnemiesAndScrap = true;
    public float factorySizeMultiplier = 1;
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new(), DaytimeEnemies = new();
    public List<SpawnableItemWithRarity> spawnableScrap = new();
}

public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
    public int unlockableType;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer;
}

public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new(); }
public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }
public class EndOfGameStats { public int daysSpent; }

public class EnemyVent : MonoBehaviour
{
    public bool occupied;
    public EnemyType enemyType;
    public int enemyTypeIndex;
    public float spawnTime;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead, isOutside, removedPowerLevel, inSpecialAnimation;
    public float stunNormalizedTimer;
    public NavMeshAgent agent;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public MeshRenderer[] meshRenderers = new MeshRenderer[0];

    /// <summary>Every player's game lists the enemy once it is there.</summary>
    public virtual void Start()
    {
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    public virtual void SetEnemyOutside(bool outside = false) => isOutside = outside;

    /// <summary>
    /// overrideDestroy is ignored here, and the enemy is only flagged dead on this game; in the
    /// game the kill goes over the network, and overrideDestroy destroys the enemy instead of
    /// leaving a body.
    /// </summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        if (removedPowerLevel || RoundManager.Instance == null) return;
        removedPowerLevel = true;
        RoundManager.Instance.currentEnemyPower = Mathf.Max(0, RoundManager.Instance.currentEnemyPower - enemyType.PowerLevel);
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer, inKillAnimation, enemyEnabled = true;
    public SkinnedMeshRenderer rendererLOD0, rendererLOD1, rendererLOD2;

    /// <summary>A mimic copies a player, in their suit, unless it may come without one.</summary>
    public override void Start()
    {
        base.Start();
        if (mimickingPlayer == null && !allowSpawningWithoutPlayer)
        {
            mimickingPlayer = StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && !p.isPlayerDead);
            if (mimickingPlayer != null) SetSuit(mimickingPlayer.currentSuitID);
        }
        SetVisibilityOfMaskedEnemy();
    }

    public void SetSuit(int suitId)
    {
        var suits = StartOfRound.Instance.unlockablesList.unlockables;
        if (suitId < 0 || suitId >= suits.Count || suits[suitId].suitMaterial == null) return;
        foreach (var r in new[] { rendererLOD0, rendererLOD1, rendererLOD2 }) if (r != null) r.sharedMaterial = suits[suitId].suitMaterial;
    }

    public void SetVisibilityOfMaskedEnemy()
    {
        bool show = enemyEnabled;
        foreach (var r in new[] { rendererLOD0, rendererLOD1, rendererLOD2 }) if (r != null) r.enabled = show;
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class MineshaftElevatorController : NetworkBehaviour { }

/// <summary>
/// normalizedTimeOfDay and currentDayTime never advance in this stub, unlike the game's clock,
/// which moves them through the day.
/// </summary>
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float normalizedTimeOfDay, currentDayTime;
    private void Awake() => Instance = this;
}

namespace DunGen
{
    public class Tile : MonoBehaviour { }
    public class Dungeon { public List<Tile> AllTiles = new(); }
    public class DungeonGenerator { public Dungeon CurrentDungeon; }

    /// <summary>
    /// Stand-in for the dungeon generator: 10 m rooms on a grid at y = -200, grown from the first one
    /// by the seed, each with a floor, two navmesh triangles and an AI node; the main entrance in
    /// the first room, fire exits in the two farthest, vents in every sixth.
    /// </summary>
    public class RuntimeDungeon : MonoBehaviour
    {
        public const float Size = 10, Depth = -200;
        public static readonly Vector3 Origin = new(0, Depth, 60);
        public DungeonGenerator Generator = new();
        public GameObject Root;

        /// <summary>
        /// Generate here takes the seed and the level and builds everything within the call;
        /// DunGen's RuntimeDungeon.Generate takes no arguments and works from its Generator's own
        /// settings.
        /// </summary>
        public void Generate(int seed, SelectableLevel level)
        {
            var rng = new System.Random(seed);
            int count = Mathf.Max(2, (int)System.Math.Round(level.factorySizeMultiplier * 27 * (0.95 + 0.1 * rng.NextDouble())));
            var cells = new List<(int x, int z)> { (0, 0) };
            var taken = new HashSet<(int, int)> { (0, 0) };
            (int, int)[] steps = { (1, 0), (-1, 0), (0, 1), (0, -1) };
            while (cells.Count < count)
            {
                var (x, z) = cells[rng.Next(cells.Count)];
                var (dx, dz) = steps[rng.Next(4)];
                if (z + dz < 0 || !taken.Add((x + dx, z + dz))) continue;
                cells.Add((x + dx, z + dz));
            }
            Root = new GameObject("Dungeon");
            var tiles = new List<Tile>();
            var nodes = new List<GameObject>();
            for (int i = 0; i < cells.Count; i++)
            {
                var at = Origin + new Vector3(cells[i].x * Size, 0, cells[i].z * Size);
                var room = new GameObject("Tile " + i);
                room.transform.SetParent(Root.transform, false);
                room.transform.position = at;
                tiles.Add(room.AddComponent<Tile>());
                var floor = new GameObject("Floor") { layer = 8 };
                floor.transform.SetParent(room.transform, false);
                var box = floor.AddComponent<BoxCollider>();
                box.center = new Vector3(0, -0.5f, 0);
                box.size = new Vector3(Size, 1, Size);
                float h = Size / 2;
                NavMesh.AddTriangle(at + new Vector3(-h, 0, -h), at + new Vector3(h, 0, -h), at + new Vector3(h, 0, h));
                NavMesh.AddTriangle(at + new Vector3(-h, 0, -h), at + new Vector3(h, 0, h), at + new Vector3(-h, 0, h));
                var node = new GameObject("AINode") { tag = "AINode" };
                node.transform.SetParent(room.transform, false);
                nodes.Add(node);
                if (i % 6 == 5)
                {
                    var vent = new GameObject("EnemyVent");
                    vent.transform.SetParent(room.transform, false);
                    vent.transform.localPosition = new Vector3(3, 0, 3);
                    vent.AddComponent<EnemyVent>();
                }
            }
            Door(tiles[0].transform, 0);
            var far = Enumerable.Range(1, tiles.Count - 1).OrderByDescending(i => (tiles[i].transform.position - Origin).sqrMagnitude).Take(2).ToList();
            for (int k = 0; k < far.Count; k++) Door(tiles[far[k]].transform, k + 1);
            Generator.CurrentDungeon = new Dungeon { AllTiles = tiles };
            RoundManager.Instance.insideAINodes = nodes.ToArray();
        }

        static void Door(Transform room, int id)
        {
            var door = new GameObject(id == 0 ? "EntranceTeleportA" : "EntranceTeleportB");
            door.transform.SetParent(room, false);
            door.transform.localPosition = new Vector3(0, 0, -Size / 2 + 0.5f);
            var e = door.AddComponent<EntranceTeleport>();
            e.entranceId = id;
            e.entrancePoint = door.transform;
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public GameObject[] insideAINodes = new GameObject[0];
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 0.4f, currentEnemyPower;
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public List<EnemyAI> SpawnedEnemies = new();
    public bool firstTimeSpawningEnemies, isSpawningEnemies, cannotSpawnMoreInsideEnemies, dungeonCompletedGenerating;
    public int enemyRushIndex = -1, valueOfFoundScrapItems, scrapCollectedInLevel, currentDungeonType;
    public float totalScrapValueInLevel;
    public TimeOfDay timeScript;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public bool GotNavMeshPositionResult;
    public System.Random EnemySpawnRandom = new();

    private void Awake()
    {
        Instance = this;
        var nm = NetworkManager.Singleton;
        nm.Rpcs["scrapValues"] = a => SyncScrapValuesClientRpc(a[0].ToObject<ulong[]>().Select(id => nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) ? (NetworkObjectReference)o : default).ToArray(), a[1].ToObject<int[]>());
        nm.Rpcs["battery"] = a => nm.SpawnManager.Find<GrabbableObject>((ulong)a[0])?.SyncBatteryServerRpc((int)a[1]);
        // One who joins on a moon gets the values and charges of what is there.
        nm.OnClientConnectedCallback += id =>
        {
            var items = FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned).ToList();
            var scrap = items.Where(g => g.itemProperties.isScrap).ToList();
            if (dungeonCompletedGenerating) nm.ClientRpc("scrapValues", id, scrap.Select(g => g.NetworkObjectId).ToArray(), scrap.Select(g => g.scrapValue).ToArray());
            foreach (var g in items.Where(g => g.insertedBattery != null)) nm.ClientRpc("battery", id, g.NetworkObjectId, Mathf.RoundToInt(g.insertedBattery.charge * 100));
        };
    }

    /// <summary>The interior from the seed, its post-processing, then on the server the moon's scrap; enemies may come from then on.</summary>
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        dungeonCompletedGenerating = false;
        valueOfFoundScrapItems = scrapCollectedInLevel = 0;
        totalScrapValueInLevel = 0;
        currentEnemyPower = 0;
        enemyRushIndex = -1;
        cannotSpawnMoreInsideEnemies = false;
        foreach (var e in newLevel.Enemies) e.enemyType.numberSpawned = 0;
        if (!newLevel.spawnEnemiesAndScrap) return;
        // Generation finishes within this call here, so the vents and the post-processing follow
        // at once; in the game DunGen generates over several frames, and these steps wait until it
        // completes.
        dungeonGenerator.Generate(randomSeed, newLevel);
        allEnemyVents = FindObjectsOfType<EnemyVent>();
        dungeonCompletedGenerating = true;
        GeneratedFloorPostProcessing();
        if (IsServer) SpawnScrapInLevel(randomSeed);
        isSpawningEnemies = firstTimeSpawningEnemies = true;
    }

    // The moon's own scrap, as spawned this landing.
    readonly List<GrabbableObject> moonScrap = new();

    void SpawnScrapInLevel(int seed)
    {
        moonScrap.Clear();
        var rng = new System.Random(seed + 2);
        var list = currentLevel.spawnableScrap;
        if (list.Count == 0 || insideAINodes.Length == 0) return;
        int count = rng.Next(currentLevel.minScrap, currentLevel.maxScrap + 1);
        for (int i = 0; i < count; i++)
        {
            var item = list[GetRandomWeightedIndex(list.Select(s => s.rarity).ToArray(), rng)].spawnableItem;
            var node = insideAINodes[rng.Next(insideAINodes.Length)].transform.position;
            var at = node + new Vector3((float)rng.NextDouble() * 6 - 3, 0.5f, (float)rng.NextDouble() * 6 - 3);
            var go = Instantiate(item.spawnPrefab, at, Quaternion.identity, spawnedScrapContainer);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 0;
            go.GetComponent<NetworkObject>().Spawn();
            g.SetScrapValue((int)(rng.Next(item.minValue, item.maxValue + 1) * scrapValueMultiplier));
            moonScrap.Add(g);
        }
    }

    /// <summary>The values of the moon's scrap, to every player.</summary>
    public void SyncScrapValues()
    {
        var scrap = moonScrap.Where(g => g != null && g.IsSpawned).ToArray();
        NetworkManager.Singleton.ClientRpc("scrapValues", null, scrap.Select(g => g.NetworkObjectId).ToArray(), scrap.Select(g => g.scrapValue).ToArray());
        SyncScrapValuesClientRpc(scrap.Select(g => (NetworkObjectReference)g.NetworkObject).ToArray(), scrap.Select(g => g.scrapValue).ToArray());
    }

    /// <summary>The interior and everything outside the ship goes.</summary>
    public void UnloadLevel()
    {
        foreach (var e in SpawnedEnemies.Where(e => e != null && e.IsSpawned).ToList()) e.NetworkObject.Despawn();
        SpawnedEnemies.Clear();
        if (IsServer)
            foreach (var g in FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && !g.isInShipRoom && !g.isHeld).ToList()) g.NetworkObject.Despawn();
        if (dungeonGenerator.Root != null) Destroy(dungeonGenerator.Root);
        insideAINodes = new GameObject[0];
        allEnemyVents = new EnemyVent[0];
        dungeonCompletedGenerating = isSpawningEnemies = firstTimeSpawningEnemies = false;
        NavMesh.RemoveAllNavMeshData();
        StartOfRound.Instance.ShipNavMesh();
    }

    /// <summary>Runs once the interior has been built; the mod places its bodies after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratedFloorPostProcessing() { }

    public bool InsideEnemyCannotBeSpawned(int enemyIndex, float currentMaxPower)
    {
        var e = currentLevel.Enemies[enemyIndex].enemyType;
        return e.spawningDisabled || e.PowerLevel > currentLevel.maxEnemyPowerCount - currentMaxPower || e.numberSpawned >= e.MaxCount;
    }

    /// <summary>Weighs the inside roster by rarity, picks one and puts it in the vent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AssignRandomEnemyToVent(EnemyVent vent, float spawnTime)
    {
        var roster = currentLevel.Enemies;
        var weights = roster.Select((e, i) => InsideEnemyCannotBeSpawned(i, currentEnemyPower) || enemyRushIndex != -1 && enemyRushIndex != i ? 0 : e.rarity).ToArray();
        if (weights.Sum() <= 0) { cannotSpawnMoreInsideEnemies = true; return false; }
        int index = GetRandomWeightedIndex(weights, EnemySpawnRandom);
        var type = roster[index].enemyType;
        currentEnemyPower += type.PowerLevel;
        type.numberSpawned++;
        vent.enemyType = type;
        vent.enemyTypeIndex = index;
        vent.occupied = true;
        vent.spawnTime = spawnTime;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        var rng = randomSeed ?? new System.Random();
        int total = weights.Sum();
        if (total <= 0) return rng.Next(weights.Length);
        int roll = rng.Next(total);
        for (int i = 0; i < weights.Length; i++) if ((roll -= weights[i]) < 0) return i;
        return weights.Length - 1;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    /// <summary>The enemy's prefab made, spawned and listed.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var type = enemyType ?? currentLevel.Enemies[enemyNumber].enemyType;
        var go = Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0, yRot, 0));
        var net = go.GetComponent<NetworkObject>();
        net.Spawn(true);
        var ai = go.GetComponent<EnemyAI>();
        ai.enemyType = type;
        SpawnedEnemies.Add(ai);
        return net;
    }

    /// <summary>The level's scrap values, on every player's game; the total is their sum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        // This runs only on the game that calls it, as a plain method; other players get the
        // values through NetworkManager.ClientRpc under the name "scrapValues". A Netcode
        // ClientRpc sent by the server runs on every client.
        totalScrapValueInLevel = 0;
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out var o) && o.GetComponent<GrabbableObject>() is { } g) g.SetScrapValue(allScrapValue[i]);
            totalScrapValueInLevel += allScrapValue[i];
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID, randomMapSeed;
    public List<GameObject> playerRagdolls = new();
    public GameObject ragdollGrabbableObjectPrefab;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, allowLocalPlayerDeath = true;
    public EndOfGameStats gameStats = new();
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform elevatorTransform;
    public int collidersAndRoomMaskAndDefault = 2305;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;

    private void Awake()
    {
        Instance = this;
        var nm = NetworkManager.Singleton;
        nm.Rpcs["land"] = a => { ChangeLevelServerRpc((int)a[0], 0); StartCoroutine(Land((int)a[1])); };
        nm.Rpcs["leave"] = a => EndGameServerRpc(0);
        PlayerControllerB.CarryActions(nm);
        nm.OnClientConnectedCallback += id => { if (!inShipPhase) nm.ClientRpc("land", id, currentLevelID, randomMapSeed); };
    }

    /// <summary>The round begins in the ship; the host loads the items saved in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ShipNavMesh();
        if (currentLevel == null) ChangeLevelServerRpc(currentLevelID, 0);
        if (IsServer) GameNetworkManager.Instance?.LoadShip();
    }

    internal void ShipNavMesh()
    {
        NavMesh.AddTriangle(new Vector3(-6, 0, -4), new Vector3(6, 0, -4), new Vector3(6, 0, 4));
        NavMesh.AddTriangle(new Vector3(-6, 0, -4), new Vector3(6, 0, 4), new Vector3(-6, 0, 4));
    }

    /// <summary>
    /// newGroupCreditsAmount is ignored here; the game sets the group's credits from it.
    /// </summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
    }

    /// <summary>Lands on the routed moon with this day's seed.</summary>
    public void StartGameServerRpc()
    {
        if (!inShipPhase) return;
        randomMapSeed = overrideRandomSeed ? overrideSeedNumber : UnityEngine.Random.Range(1, 100000000);
        NetworkManager.Singleton.ClientRpc("land", null, currentLevelID, randomMapSeed);
        StartCoroutine(Land(randomMapSeed));
    }

    /// <summary>The landing on this player's game: the same moon and seed on every player's.</summary>
    public System.Collections.IEnumerator Land(int seed)
    {
        randomMapSeed = seed;
        inShipPhase = false;
        RoundManager.Instance.LoadNewLevel(seed, currentLevel);
        yield return new WaitForSeconds(3);
        if (IsServer && currentLevel.spawnEnemiesAndScrap) RoundManager.Instance.SyncScrapValues();
        shipHasLanded = true;
    }

    /// <summary>The ship leaves: the day ends and the game is saved.</summary>
    public void EndGameServerRpc(int playerClientId)
    {
        // playerClientId is unused here, and the ship leaves at once within this call; in the game
        // the departure plays out over time before the level unloads.
        if (inShipPhase || shipIsLeaving) return;
        if (IsServer) NetworkManager.Singleton.ClientRpc("leave", null);
        shipIsLeaving = true;
        foreach (var p in allPlayerScripts) p.TeleportPlayer(elevatorTransform.position);
        RoundManager.Instance.UnloadLevel();
        gameStats.daysSpent++;
        shipHasLanded = shipIsLeaving = false;
        inShipPhase = true;
        if (IsServer) GameNetworkManager.Instance?.SaveGame();
    }
}
