namespace Vendetta.Game
{
    /// <summary>
    /// THE SINGLE CALIBRATION POINT for everything we bolt onto Stonewards.
    ///
    /// Every place this game build keeps a name is right here. Everything else in the mod
    /// refers to these constants and never spells a game name out, so correcting one for a
    /// different build changes this file and nothing else.
    /// </summary>
    public static class GameNames
    {
        // ------------------------------------------------------------
        //  Player. Name and identity are fields, not properties:
        //  playerName, playerID, isLocalPlayer.
        // ------------------------------------------------------------
        public static string PlayerClass = "FirstPersonController";   // the player's root script
        /// <summary>
        /// These are plain static fields, not const, so a value can be changed at run time; a hook
        /// target only counts if it is changed before the hooks are applied.
        /// </summary>
        public static string MonsterClass = "EnemyController";        // every monster's root script
        public static string PlayerName = "playerName";
        public static string PlayerSteamId = "playerID";
        /// <summary>
        /// A dotted value is a path that Reflect follows member by member: here from the player to
        /// its PlayerStats, then to the field.
        /// </summary>
        public static string PlayerHealth = "PlayerStats.syncCurrentHealth";   // PlayerStats, on the player's body
        public static string PlayerMaxHealth = "PlayerStats.syncMaxHealth";
        public static string PlayerIsDowned = "PlayerStats.isDead";
        public static string PlayerIsBlocking = "PlayerStats.syncIsDefending"; // shield state
        public static string PlayerIsLocal = "isLocalPlayer";

        // Monster: live values on the monster itself.
        public static string MonsterHealth = "NetworkcurrentHealth";
        public static string MonsterMaxHealth = "currentMaxHealth";
        public static string MonsterIsDead = "isDead";
        public static string MonsterIsBoss = "isBoss";

        // ------------------------------------------------------------
        //  The monster's own brain.
        // ------------------------------------------------------------
        public static string MonsterBehaviour = "currentEnemyBehaviour";   // the monster's current behaviour, or none
        public static string MonsterTypeId = "syncID";                     // the monster's type id
        public static string MonsterCanMove = "CanMove";
        public static string MonsterMoveTo = "MoveTo";                     // head for a spot
        public static string MonsterStop = "StopMovement";
        public static string MonsterFindPath = "TryGetValidPathPosition";  // nearest walkable point to here
        public static string BehaviourController = "controller";           // the behaviour's EnemyController
        /// <summary>
        /// A path from the behaviour, through its current target data, to that data's Player.
        /// </summary>
        public static string BehaviourTargetPlayer = "currentTarget.Player"; // who the game thinks its target is
        public static string BehaviourLastAttacker = "lastAttacker";       // who counts as having attacked it
        public static string BehaviourMakeTarget = "GetTargetPlayer";      // target data for a player
        public static string BehaviourMakeWallTarget = "GetTargetWallPart"; // target data for a part of the wall
        public static string BehaviourMakeKingTarget = "GetTargetKing";    // target data for the King
        public static string BehaviourPickTarget = "SelectTarget";         // the native pick
        public static string BehaviourIsBusy = "IsSpecialState";
        public static string BehaviourCanWalk = "CanMoveTowardsTarget";
        public static string BehaviourInRange = "IsTargetInRange";
        public static string BehaviourTarget = "currentTarget";            // the current target data
        /// <summary>
        /// Target data fields are read by name through Reflect, like every other member here.
        /// </summary>
        public static string TargetPosition = "WorldPosition";             // target data field: the spot the monster walks toward
        public static string TargetPlayer = "Player";                      // target data field: the target player, or null
        public static string TargetType = "Type";                          // target data field: the kind of target

        // Hooks on the code that already runs.
        public static string BehaviourSetTarget = "BaseEnemyBehaviour:SetTarget";       // where a new target is set
        /// <summary>
        /// "Class:Method" text, split at the last colon. The class is looked up by full name among
        /// the loaded assemblies, and the first method with that name on it or a base class is
        /// patched, so overloads aren't told apart.
        /// </summary>
        public static string BehaviourExecute = "BaseEnemyBehaviour:ExecuteBehaviour";  // every enemy's think
        public static string BehaviourExecuteExploder = "ExplodeEnemyBehavior:ExecuteBehaviour"; // the exploder's own think
        /// <summary>
        /// The method part must match the game's name exactly, suffix and all, or the hook doesn't
        /// attach.
        /// </summary>
        public static string MonsterKnockback = "EnemyNavMeshController:UserCode_CmdApplyKnockback__Vector3"; // a shove on the monster

        // The behaviour's attack stats, and the cooldown between attacks.
        public static string BehaviourAttackStats = "attackStats";
        public static string AttackStatsInterval = "attackCooldown";

        // ------------------------------------------------------------
        //  Run lifecycle. EnemyManager:ServerInit is taken as the run
        //  start, NetworkHelper:RPCEndGame as the run end, and
        //  LevelManager:OnDestroy as leaving the run.
        // ------------------------------------------------------------
        public static string RunStarted = "EnemyManager:ServerInit";
        public static string RunEnded = "NetworkHelper:RPCEndGame";
        public static string RunLeft = "LevelManager:OnDestroy";  // Prefix: put us back before the scene goes

        // ------------------------------------------------------------
        //  Waves. SpawnCurrentWave gets the wave's enemy list; each
        //  entry keeps its monster type at WaveEntryTypeId.
        // ------------------------------------------------------------
        public static string WaveStarted = "EnemyManager:SpawnCurrentWave";
        /// <summary>
        /// Argument indices count from 0 in the patched method's parameter list; a negative index
        /// means "not set" and reads as null.
        /// </summary>
        public static int WaveStarted_MonstersArg = 0;       // the batch to look inside
        public static string WaveEntryTypeId = "enemy.ID";    // ...whose every entry keeps its monster type here
        public static string WaveEnded = "NetworkHelper:ServerOnEndWave";
        public static string MonsterSpawned = "EnemyController:ServerInit";

        // ------------------------------------------------------------
        //  Damage. The server applies hits to players and monsters
        //  with these two; DamageAmount is the damage inside the hit.
        // ------------------------------------------------------------
        public static string PlayerTakeDamage = "PlayerStats:UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity";
        /// <summary>
        /// Empty would mean the damage argument is itself the number, read and written back whole.
        /// </summary>
        public static string DamageAmount = "Damage";
        /// <summary>
        /// Index 2 is the third argument.
        /// </summary>
        public static int PlayerTakeDamage_SourceArg = 2;    // the monster's NetworkIdentity
        public static string MonsterTakeDamage = "EnemyController:UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity";
        /// <summary>
        /// Resolved as a Component, so the value here has to be an object attached to the attacker.
        /// </summary>
        public static int MonsterTakeDamage_SourceArg = 2;   // the attacker's NetworkIdentity

        // ------------------------------------------------------------
        //  Outcomes: a monster's death, a player going down, a body
        //  placed on the revive spot, and a player revived.
        // ------------------------------------------------------------
        public static string MonsterDied = "EnemyController:DeathCo";
        public static string PlayerDowned = "PlayerCarryHandler:OnPlayerDeath";
        public static string RevivePlaced = "FirstPersonController:ServerPlaceOnReviveSpot";
        public static string PlayerRevived = "PlayerStats:ServerRevive";

        // The wall monsters strike: its hit boxes, and the ground it stands on.
        public static string WallHitBoxes = "Stats.wallHitBoxes";
        public static string WallWalkObject = "GroundColliders";

        // ------------------------------------------------------------
        //  Ores, revealed by digging.
        // ------------------------------------------------------------
        public static string OreMined = "DiggingManager:ServerTrySpawnResource";   // reveal, host-side
        /// <summary>
        /// A negative index here would make the patched instance itself the digger.
        /// </summary>
        public static int OreMined_PlayerArg = 0;            // digger's NetworkIdentity
        public static int OreMined_AmountArg = -1;           // -1: one node per reveal
        public static string OreItemId = "IRON";

        // ------------------------------------------------------------
        //  Item drops.
        // ------------------------------------------------------------
        public static string ItemManager = "ItemManager:Instance";
        public static string ItemById = "GetItemDataSoByID";
        public static string ItemDrop = "ServerInstantiatePickableItem";
        public static string PlayerInventory = "InventorySystem";
        public static string InventoryAdd = "ServerAddItem";

        // ------------------------------------------------------------
        //  Stonewards-specific.
        // ------------------------------------------------------------
        public static string LoseRun = "LevelManager:KillAllPlayers"; // the loss

        // ------------------------------------------------------------
        //  Lobby and network plumbing.
        // ------------------------------------------------------------
        public static string Lobby = "SteamLobby:Instance";
        public static string LobbyId = "currentLobbyID";
        public static string NetId = "netId";            // Mirror's synced id
        /// <summary>
        /// A class inside a namespace is named in full, since FindType matches full names only.
        /// </summary>
        public static string SpawnedObjects = "Mirror.NetworkClient:spawned";
        public static string HostCheck = "Mirror.NetworkServer:active";

        // Where the mine, the wall and the King are.
        public static string CaveEntrance = "DiggingManager:Instance.CaveLevelGenerator.StartingCavePosition";
        public static string Wall = "LevelManager:Instance.Wall";
        public static string King = "LevelManager:Instance.King";

        // Height limits for the mine and the wall.
        public static float MineBelowY = -5f;
        public static float WallAboveY = 5f;
    }
}
