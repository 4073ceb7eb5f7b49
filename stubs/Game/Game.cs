// Stand-in for the game itself (its Assembly-CSharp and the Mirror networking it runs on): a plain
// stronghold with a wall, a King, a mine and monsters that walk, pick targets, attack and die, so
// the plug-in's hooks and reflection have the classes and members GameNames names to work on.
// Only what the plug-in reaches is here. Walls can't be walked through: outside, inside and the
// mine are separate regions, and only a leap crosses from one to another.
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace Mirror
{
    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId;
        private void OnDestroy() => NetworkClient.spawned.Remove(netId);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public uint netId => ((NetworkIdentity)GetComponent(typeof(NetworkIdentity))).netId;
    }

    public static class NetworkServer
    {
        /// <summary>
        /// This is a plain field that the host sets. In Mirror it can't be set from outside and
        /// changes only as the server starts and stops.
        /// </summary>
        public static bool active;
        private static uint _nextId = 1;

        /// <summary>
        /// Mirror's Spawn refuses to spawn while the server is inactive and rejects an object
        /// without a NetworkIdentity. This stub never checks active, adds the identity itself, and
        /// records the object only in NetworkClient.spawned.
        /// </summary>
        public static void Spawn(GameObject go)
        {
            var id = (NetworkIdentity)(go.GetComponent(typeof(NetworkIdentity)) ?? go.AddComponent(typeof(NetworkIdentity)));
            id.netId = _nextId++;
            NetworkClient.spawned[id.netId] = id;
        }
    }

    public static class NetworkClient
    {
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
    }
}

public enum WeaponType { Melee, Explosion }

public class DamageResult
{
    public float Damage;
}

public class ItemDataSO
{
    public string ID;
}

public class FirstPersonController : NetworkBehaviour
{
    public string playerName;
    public ulong playerID;
    public bool isLocalPlayer;
    public PlayerStats PlayerStats;
    public InventorySystem InventorySystem;

    /// <summary>The downed body is carried to the revive spot beside the King.</summary>
    public void ServerPlaceOnReviveSpot() => transform.position = LevelManager.Instance.reviveSpot;
}

public class PlayerStats : NetworkBehaviour
{
    public float syncCurrentHealth = 100f;
    public float syncMaxHealth = 100f;
    public bool isDead;
    public bool syncIsDefending;

    /// <summary>A raised shield takes the whole hit; at zero health the player goes down.</summary>
    public void UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(DamageResult result, WeaponType weapon, NetworkIdentity source)
    {
        if (isDead || syncIsDefending) return;
        syncCurrentHealth = Math.Max(0f, syncCurrentHealth - result.Damage);
        if (syncCurrentHealth > 0f) return;
        isDead = true;
        ((PlayerCarryHandler)GetComponent(typeof(PlayerCarryHandler))).OnPlayerDeath();
    }

    public void ServerRevive()
    {
        isDead = false;
        syncCurrentHealth = syncMaxHealth;
    }
}

public class PlayerCarryHandler : MonoBehaviour
{
    public string carrying;

    /// <summary>A player who goes down drops what they carry.</summary>
    public void OnPlayerDeath() => carrying = null;
}

public class InventorySystem : MonoBehaviour
{
    public int capacity = 10;
    public readonly Dictionary<string, int> items = new Dictionary<string, int>();

    /// <summary>Adds what fits and returns how many didn't.</summary>
    public int ServerAddItem(ItemDataSO item, int amount)
    {
        int added = Math.Min(amount, capacity - items.Values.Sum());
        items.TryGetValue(item.ID, out int had);
        items[item.ID] = had + added;
        return amount - added;
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    public readonly List<string> itemIds = new List<string> { "IRON", "STONE", "WOOD" };

    private void Awake() => Instance = this;

    public ItemDataSO GetItemDataSoByID(string id) => itemIds.Contains(id) ? new ItemDataSO { ID = id } : null;

    /// <summary>Leaves a pile on the ground, named for what it holds.</summary>
    public void ServerInstantiatePickableItem(string id, int count, Vector3 position, bool scatter, bool fromChest)
    {
        new GameObject("Pickable " + id + " x" + count).transform.position = position;
    }
}

public class EnemyTarget
{
    public enum TargetType { PLAYER, COMPANION, KING, WALL }
    public TargetType Type;
    public Vector3 WorldPosition;
    public FirstPersonController Player;
}

public class AttackStats
{
    public float attackCooldown = 1.5f;
    public float damage = 10f;
    public float range = 2.5f;
}

/// <summary>A monster's brain: picks a target, walks to it and attacks it once in range.</summary>
public class BaseEnemyBehaviour
{
    public const float AggroRange = 15f;
    public EnemyController controller;
    public EnemyTarget currentTarget;
    public FirstPersonController lastAttacker;
    public AttackStats attackStats = new AttackStats();
    protected float cooldown;

    public EnemyTarget GetTargetPlayer(FirstPersonController player) =>
        new EnemyTarget { Type = EnemyTarget.TargetType.PLAYER, Player = player, WorldPosition = player.transform.position };

    /// <summary>The top of the wall, straight across from the monster.</summary>
    public EnemyTarget GetTargetWallPart()
    {
        float z = Math.Max(-20f, Math.Min(20f, controller.transform.position.z));
        return new EnemyTarget { Type = EnemyTarget.TargetType.WALL, WorldPosition = new Vector3(14f, 8f, z) };
    }

    public EnemyTarget GetTargetKing() =>
        new EnemyTarget { Type = EnemyTarget.TargetType.KING, WorldPosition = LevelManager.Instance.King.transform.position };

    /// <summary>The nearest standing player it can reach, else the wall from outside or the King inside.</summary>
    public EnemyTarget SelectTarget()
    {
        Vector3 at = controller.transform.position;
        FirstPersonController best = null;
        float bestDistance = AggroRange;
        foreach (FirstPersonController p in UnityEngine.Object.FindObjectsByType(typeof(FirstPersonController), FindObjectsSortMode.None))
        {
            float d = (p.transform.position - at).magnitude;
            if (p.PlayerStats.isDead || LevelManager.Region(p.transform.position) != LevelManager.Region(at) || d >= bestDistance) continue;
            best = p;
            bestDistance = d;
        }
        if (best) return GetTargetPlayer(best);
        return LevelManager.Region(at) == LevelManager.Outside ? GetTargetWallPart() : GetTargetKing();
    }

    public void SetTarget(EnemyTarget target) => currentTarget = target;

    public bool IsSpecialState() => !controller.CanMove;

    public bool CanMoveTowardsTarget() => controller.CanMove && currentTarget != null;

    public bool IsTargetInRange()
    {
        if (currentTarget == null) return false;
        Vector3 d = Goal() - controller.transform.position;
        return new Vector3(d.x, 0f, d.z).magnitude < attackStats.range && Math.Abs(d.y) < 2.5f;
    }

    protected Vector3 Goal() => currentTarget.Player ? currentTarget.Player.transform.position : currentTarget.WorldPosition;

    public virtual void ExecuteBehaviour()
    {
        if (currentTarget == null || currentTarget.Player && currentTarget.Player.PlayerStats.isDead) SetTarget(SelectTarget());
        cooldown -= Time.deltaTime;
        if (!IsTargetInRange())
        {
            if (CanMoveTowardsTarget()) controller.MoveTo(Goal());
            return;
        }
        controller.StopMovement();
        if (cooldown > 0f) return;
        cooldown = attackStats.attackCooldown;
        Strike(attackStats.damage, WeaponType.Melee);
    }

    protected void Strike(float damage, WeaponType weapon)
    {
        var self = (NetworkIdentity)controller.GetComponent(typeof(NetworkIdentity));
        if (currentTarget.Player)
            currentTarget.Player.PlayerStats.UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(new DamageResult { Damage = damage }, weapon, self);
        else if (currentTarget.Type == EnemyTarget.TargetType.KING)
            LevelManager.Instance.King.health -= damage;
    }
}

/// <summary>Walks up to its target and blows itself up.</summary>
public class ExplodeEnemyBehavior : BaseEnemyBehaviour
{
    public override void ExecuteBehaviour()
    {
        if (currentTarget == null) SetTarget(SelectTarget());
        if (!IsTargetInRange())
        {
            if (CanMoveTowardsTarget()) controller.MoveTo(Goal());
            return;
        }
        Strike(attackStats.damage * 3f, WeaponType.Explosion);
        controller.DeathCo();
    }
}

public class EnemyController : NetworkBehaviour
{
    public string syncID;
    public float NetworkcurrentHealth;
    public float currentMaxHealth = 100f;
    public bool isDead;
    public bool isBoss;
    public bool CanMove = true;
    public float speed = 4f;
    public BaseEnemyBehaviour currentEnemyBehaviour;
    private Vector3? _destination;
    private float _corpseSeconds = 2f;

    public void ServerInit()
    {
        NetworkcurrentHealth = currentMaxHealth;
        currentEnemyBehaviour.SetTarget(currentEnemyBehaviour.SelectTarget());
    }

    public void MoveTo(Vector3 point) => _destination = point;

    public void StopMovement() => _destination = null;

    /// <summary>True when the point can be walked to from here: the same region.</summary>
    public bool TryGetValidPathPosition(Vector3 point, out Vector3 valid)
    {
        valid = point;
        return LevelManager.Region(point) == LevelManager.Region(transform.position);
    }

    public void UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(DamageResult result, WeaponType weapon, NetworkIdentity source)
    {
        if (isDead) return;
        NetworkcurrentHealth = Math.Max(0f, NetworkcurrentHealth - result.Damage);
        if (source) currentEnemyBehaviour.lastAttacker = (FirstPersonController)source.GetComponent(typeof(FirstPersonController));
        if (NetworkcurrentHealth <= 0f) DeathCo();
    }

    /// <summary>Dies now; the body is removed a little later.</summary>
    public void DeathCo()
    {
        isDead = true;
        _destination = null;
    }

    private void Update()
    {
        if (isDead)
        {
            _corpseSeconds -= Time.deltaTime;
            if (_corpseSeconds <= 0f) Destroy(gameObject);
            return;
        }
        currentEnemyBehaviour.ExecuteBehaviour();
        if (!CanMove || _destination == null) return;

        Vector3 at = transform.position;
        Vector3 to = _destination.Value - at;
        float step = speed * Time.deltaTime;
        Vector3 next = to.magnitude <= step ? _destination.Value : at + to * (step / to.magnitude);
        // The wall stops it: it can't walk out of its own region.
        if (LevelManager.Region(next) != LevelManager.Region(at)) { _destination = null; return; }
        transform.position = next;
    }
}

public class EnemyNavMeshController : MonoBehaviour
{
    /// <summary>A shove: moved by the force where that stays in its region.</summary>
    public void UserCode_CmdApplyKnockback__Vector3(Vector3 force)
    {
        Vector3 at = transform.position;
        if (LevelManager.Region(at + force) == LevelManager.Region(at)) transform.position = at + force;
    }
}

public class EnemyData
{
    public string ID;
    public float maxHealth = 100f;
    public bool isBoss;
    public bool explodes;
}

public class WaveEntry
{
    public EnemyData enemy;
    public int count = 1;
}

/// <summary>Spawns a wave's monsters one at a time, and ends the wave when all are dead.</summary>
public class EnemyManager : MonoBehaviour
{
    public static EnemyManager Instance;
    public float spawnInterval = 0.5f;
    private readonly Queue<EnemyData> _queue = new Queue<EnemyData>();
    private readonly List<EnemyController> _wave = new List<EnemyController>();
    private bool _waveRunning;
    private float _nextSpawn;

    private void Awake() => Instance = this;

    public void ServerInit()
    {
        _queue.Clear();
        _wave.Clear();
        _waveRunning = false;
    }

    public void SpawnCurrentWave(List<WaveEntry> entries)
    {
        foreach (WaveEntry e in entries)
            for (int i = 0; i < e.count; i++) _queue.Enqueue(e.enemy);
        _waveRunning = true;
        _nextSpawn = 0f;
    }

    private void Update()
    {
        if (!_waveRunning) return;
        if (_queue.Count > 0)
        {
            _nextSpawn -= Time.deltaTime;
            if (_nextSpawn > 0f) return;
            _nextSpawn = spawnInterval;
            _wave.Add(Spawn(_queue.Dequeue()));
            return;
        }
        if (!_wave.All(e => !e || e.isDead)) return;
        _waveRunning = false;
        _wave.Clear();
        NetworkHelper.Instance.ServerOnEndWave();
    }

    private EnemyController Spawn(EnemyData data)
    {
        var go = new GameObject(data.ID);
        go.transform.position = LevelManager.Instance.spawnPoint + new Vector3(0f, 0f, (_wave.Count % 5 - 2) * 3f);
        var c = (EnemyController)go.AddComponent(typeof(EnemyController));
        go.AddComponent(typeof(EnemyNavMeshController));
        c.syncID = data.ID;
        c.currentMaxHealth = data.maxHealth;
        c.isBoss = data.isBoss;
        c.currentEnemyBehaviour = data.explodes ? new ExplodeEnemyBehavior() : new BaseEnemyBehaviour();
        c.currentEnemyBehaviour.controller = c;
        NetworkServer.Spawn(go);
        c.ServerInit();
        return c;
    }
}

public class NetworkHelper : MonoBehaviour
{
    public static NetworkHelper Instance;
    public int wavesEnded;
    public bool gameOver;

    private void Awake() => Instance = this;

    public void ServerOnEndWave() => wavesEnded++;

    public void RPCEndGame()
    {
        gameOver = true;
        EnemyManager.Instance.ServerInit();
    }
}

public class WallHitBox
{
    public Bounds bounds;
}

public class WallStats
{
    public List<WallHitBox> wallHitBoxes = new List<WallHitBox>();
}

public class Wall : MonoBehaviour
{
    public WallStats Stats = new WallStats();
}

public class King : MonoBehaviour
{
    public float health = 500f;
}

/// <summary>
/// The level: the wall runs along x = 14..16 with its walk-way on top at y = 8 and its footing out
/// to x = 20, the courtyard and the King lie inside it (x below 14), the monsters come from outside
/// (x above 20, where the wall's measured outer edge ends), and the mine is below y = -5.
/// </summary>
public class LevelManager : MonoBehaviour
{
    public const int Outside = 0, Inside = 1, Mine = 2;
    public static LevelManager Instance;
    public Wall Wall;
    public King King;
    public Vector3 spawnPoint = new Vector3(40f, 0f, 0f);
    public Vector3 reviveSpot = new Vector3(2f, 0f, 0f);

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static int Region(Vector3 p) => p.y < -5f ? Mine : p.x > 20f ? Outside : Inside;

    public void KillAllPlayers()
    {
        foreach (FirstPersonController p in FindObjectsByType(typeof(FirstPersonController), FindObjectsSortMode.None))
        {
            p.PlayerStats.syncCurrentHealth = 0f;
            p.PlayerStats.isDead = true;
        }
        NetworkHelper.Instance.RPCEndGame();
    }
}

public class CaveLevelGenerator
{
    public Vector3 StartingCavePosition = new Vector3(-10f, 0f, 10f);
}

public class DiggingManager : MonoBehaviour
{
    public static DiggingManager Instance;
    public CaveLevelGenerator CaveLevelGenerator = new CaveLevelGenerator();

    private void Awake() => Instance = this;

    /// <summary>A dig reveals one iron node at the digger's feet.</summary>
    public void ServerTrySpawnResource(NetworkIdentity digger)
    {
        ItemManager.Instance.ServerInstantiatePickableItem("IRON", 1, digger.transform.position, true, false);
    }
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public ulong currentLobbyID;

    private void Awake() => Instance = this;
}

/// <summary>Loads the level and its players, as the game's scene would, and tears it down again.</summary>
public static class StandInScene
{
    private static readonly List<GameObject> Loaded = new List<GameObject>();

    public static void Load()
    {
        foreach (Type t in new[] { typeof(EnemyManager), typeof(NetworkHelper), typeof(ItemManager), typeof(DiggingManager), typeof(SteamLobby) })
            Keep(new GameObject(t.Name)).AddComponent(t);

        var wall = (Wall)Keep(new GameObject("Wall")).AddComponent(typeof(Wall));
        wall.Stats.wallHitBoxes.Add(new WallHitBox { bounds = new Bounds(new Vector3(15f, 4f, 0f), new Vector3(2f, 8f, 40f)) });
        var ground = Keep(new GameObject("GroundColliders"));
        ground.transform.parent = wall.transform;
        var walk = Keep(new GameObject("Walkway"));
        walk.transform.parent = ground.transform;
        walk.transform.position = new Vector3(13f, 8f, 0f);

        var level = (LevelManager)Keep(new GameObject("LevelManager")).AddComponent(typeof(LevelManager));
        level.Wall = wall;
        level.King = (King)Keep(new GameObject("King")).AddComponent(typeof(King));

        var camera = Keep(new GameObject("Main Camera"));
        camera.AddComponent(typeof(Camera));
        camera.transform.position = new Vector3(10f, 6f, -30f);
    }

    public static FirstPersonController AddPlayer(string name, ulong steamId, bool local, Vector3 at)
    {
        GameObject go = Keep(new GameObject(name));
        go.transform.position = at;
        var p = (FirstPersonController)go.AddComponent(typeof(FirstPersonController));
        p.playerName = name;
        p.playerID = steamId;
        p.isLocalPlayer = local;
        p.PlayerStats = (PlayerStats)go.AddComponent(typeof(PlayerStats));
        p.InventorySystem = (InventorySystem)go.AddComponent(typeof(InventorySystem));
        go.AddComponent(typeof(PlayerCarryHandler));
        NetworkServer.Spawn(go);
        return p;
    }

    /// <summary>Leaves the level: every object it loaded and every monster goes.</summary>
    public static void Unload()
    {
        foreach (NetworkIdentity id in NetworkClient.spawned.Values.ToList()) UnityEngine.Object.Destroy(id.gameObject);
        foreach (GameObject go in Loaded) UnityEngine.Object.Destroy(go);
        Loaded.Clear();
    }

    private static GameObject Keep(GameObject go)
    {
        Loaded.Add(go);
        return go;
    }
}
