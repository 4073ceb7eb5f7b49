/*
 * Connects mod logic to the running game purely through reflection. It finds the player and
 * monster component types by configured names, wraps live components in cached handles keyed by
 * Unity instance id, and steers monster AI by building target objects on the monster's behaviour
 * and passing them to the behaviour's set-target method. Geography comes from the wall's hitboxes,
 * measured lazily into a static WallLayout that ZoneOf uses to sort points into mine, outside,
 * wall and courtyard. At most one leap motion exists at a time; Tick advances it each frame, and
 * Prune drops handles and stuck timers for destroyed objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace Vendetta.Game
{
    /// <summary>
    /// Talks to Save the Stonewards.
    /// </summary>
    public partial class StonewardsBridge : IGameBridge
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Handle caches keyed by GetInstanceID, so resolving the same component twice returns the
        /// same handle object. Entries stay until Prune sees the component destroyed.
        /// </summary>
        private readonly Dictionary<int, PlayerHandle> _players = new Dictionary<int, PlayerHandle>();
        private readonly Dictionary<int, MonsterHandle> _monsters = new Dictionary<int, MonsterHandle>();
        /// <summary>
        /// Per-monster record of where it was last seen standing and since when, keyed by monster
        /// id. StoppedFor resets it after a move of more than 0.5 units, and Place clears it after
        /// a teleport.
        /// </summary>
        private readonly Dictionary<int, StuckInfo> _stuck = new Dictionary<int, StuckInfo>();
        /// <summary>
        /// Keys already warned about, so WarnOnce logs each key at most once per bridge.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();
        private readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Earliest Time.time at which Hold may next ask a behaviour for a nearby target. It is one
        /// value shared by all monsters, so across every monster the check runs about once per
        /// second.
        /// </summary>
        private float _nextLookAround;
        /// <summary>
        /// Object.MemberwiseClone, used to give a behaviour its own shallow copy of its
        /// attack-stats object.
        /// </summary>
        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Marks stats objects this bridge created by cloning. The weak keys let them be collected
        /// with their owner, and a stats object found here is edited in place rather than cloned
        /// again.
        /// </summary>
        private readonly ConditionalWeakTable<object, object> _ownStats = new ConditionalWeakTable<object, object>();

        public StonewardsBridge(ManualLogSource log)
        {
            _log = log;
            // Handing the log to a static field lets the static GetWall log its measurements.
            _wallLog = log;
            // Either type may come back null. IsReady is then false and GetPlayers returns an
            // empty list.
            PlayerType = Reflect.FindType(GameNames.PlayerClass);
            MonsterType = Reflect.FindType(GameNames.MonsterClass);

            if (PlayerType == null) _log.LogWarning("GameNames.PlayerClass not found: '" + GameNames.PlayerClass + "'");
            if (MonsterType == null) _log.LogWarning("GameNames.MonsterClass not found: '" + GameNames.MonsterClass + "'");
        }

        public bool IsReady => PlayerType != null && MonsterType != null;

        // ------------------------------------------------------------------ players

        public Type PlayerType { get; private set; }
        public Type MonsterType { get; private set; }

        /// <summary>Yields controller components, the player avatars, without any ownership filtering.</summary>
        public IList<IGamePlayer> GetPlayers()
        {
            var list = new List<IGamePlayer>();
            if (PlayerType == null) return list;

            // Finds every live instance of the player type, local or remote, in no particular
            // order.
            UnityEngine.Object[] found = UnityEngine.Object.FindObjectsByType(PlayerType, FindObjectsSortMode.None);
            foreach (UnityEngine.Object o in found)
            {
                // The as-cast gives null for a non-Component, and WrapPlayer returns null for
                // that, so such entries are skipped.
                PlayerHandle h = WrapPlayer(o as Component);
                if (h != null) list.Add(h);
            }
            return list;
        }

        public PlayerHandle LocalPlayer
        {
            get
            {
                // Scans every player on each call and returns the first whose local flag reads
                // true, or null if none does or the flag member is missing.
                foreach (PlayerHandle p in GetPlayers())
                {
                    if (p.IsLocal) return p;
                }
                return null;
            }
        }

        // ------------------------------------------------------------------ resolution

        public PlayerHandle ResolvePlayer(object o)
        {
            // Accepts the component itself, its GameObject, or any component on an object at or
            // below the one that carries it.
            Component c = FindComponent(o, PlayerType);
            return WrapPlayer(c);
        }

        public MonsterHandle ResolveMonster(object o)
        {
            Component c = FindComponent(o, MonsterType);
            return WrapMonster(c);
        }

        private PlayerHandle WrapPlayer(Component c)
        {
            if (!c) return null;
            int id = c.GetInstanceID();
            // Reuses the cached handle, so callers comparing handles see one object per component.
            if (!_players.TryGetValue(id, out PlayerHandle h))
            {
                h = new PlayerHandle(c);
                _players[id] = h;
            }
            return h;
        }

        private MonsterHandle WrapMonster(Component c)
        {
            if (!c) return null;
            int id = c.GetInstanceID();
            if (!_monsters.TryGetValue(id, out MonsterHandle h))
            {
                h = new MonsterHandle(c);
                _monsters[id] = h;
            }
            return h;
        }

        private static Component FindComponent(object o, Type type)
        {
            if (o == null || type == null) return null;
            if (type.IsInstanceOfType(o)) return (Component)o;
            // GetComponentInParent also checks the object itself, so a hit on a child collider
            // resolves to the owning controller. Destroyed inputs and a null type give null.
            if (o is GameObject go && go) return go.GetComponentInParent(type);
            if (o is Component c && c) return c.GetComponentInParent(type);
            return null;
        }

        /// <summary>Drops handles for objects Unity has destroyed.</summary>
        public void Prune()
        {
            // Keys are gathered first, because removing from a Dictionary while enumerating it
            // throws.
            var deadPlayers = new List<int>();
            foreach (KeyValuePair<int, PlayerHandle> kv in _players)
            {
                if (!kv.Value.C) deadPlayers.Add(kv.Key);
            }
            foreach (int k in deadPlayers) _players.Remove(k);

            var deadMonsters = new List<int>();
            foreach (KeyValuePair<int, MonsterHandle> kv in _monsters)
            {
                if (!kv.Value.C) deadMonsters.Add(kv.Key);
            }
            foreach (int k in deadMonsters)
            {
                _monsters.Remove(k);
                // Stuck timers share the monster's id, so they are removed along with the handle.
                _stuck.Remove(k);
            }
        }

        // ------------------------------------------------------------------ session

        /// <summary>True if this instance is hosting, or if the host flag isn't known.</summary>
        public bool IsHost
        {
            get
            {
                if (string.IsNullOrEmpty(GameNames.HostCheck)) return true;
                object v = ReadStaticOrSingleton(GameNames.HostCheck);
                // Only an explicit false reads as not hosting; null or any non-bool value counts
                // as hosting.
                return !(v is bool b) || b;
            }
        }

        /// <summary>The lobby id, or 0 if it can't be read.</summary>
        public ulong LobbyId
        {
            get
            {
                object lobby = ReadStaticOrSingleton(GameNames.Lobby);
                // A destroyed lobby object fails Unity's bool test and is not read.
                object id = lobby is UnityEngine.Object o && o ? Reflect.Get(o, GameNames.LobbyId) : null;
                // Only a boxed ulong is accepted; any other id type gives 0.
                return id is ulong u ? u : 0UL;
            }
        }

        /// <summary>Returns 0 if it can't be read</summary>
        public uint NetIdOf(IGameMonster monster)
        {
            MonsterHandle m = M(monster);
            object id = m == null ? null : Reflect.Get(m.C, GameNames.NetId);
            // The value must be a boxed uint; other numeric types give 0 rather than being
            // converted.
            return id is uint u ? u : 0U;
        }

        /// <summary>Looks a networked object up by netId or returns null</summary>
        public Component FindByNetId(uint netId)
        {
            // netId 0 is taken as no id and skips the lookup.
            var table = netId != 0 ? ReadStaticOrSingleton(GameNames.SpawnedObjects) as IDictionary : null;
            // The spawned table is read through the non-generic IDictionary using the boxed uint
            // as key. The final bool test turns a destroyed component into a real null.
            var c = table != null && table.Contains(netId) ? table[netId] as Component : null;
            return c ? c : null;
        }

        public void ForceTarget(IGameMonster monster, IGamePlayer player)
        {
            MonsterHandle m = M(monster);
            PlayerHandle p = P(player);
            // Players that can't be hunted (gone, downed or in the mine) are never forced on a
            // monster as targets.
            if (m == null || p == null || !CanHunt(p)) return;

            object behaviour = Reflect.Get(m.C, GameNames.MonsterBehaviour);
            if (behaviour == null)
            {
                WarnOnce("ForceTarget", "GameNames.MonsterBehaviour");
                return;
            }

            // Who it blames for an attack.
            Reflect.Set(behaviour, GameNames.BehaviourLastAttacker, p.C);

            // The last attacker has already been set even when the target matches, so blame stays
            // on this player; only the target switch is skipped.
            object current = Reflect.Get(behaviour, GameNames.BehaviourTargetPlayer);
            if (current == p.C) return; // already aimed at this player

            object target = MakeTarget(behaviour, p);
            MethodInfo setTarget = Reflect.FindMethod(GameNames.BehaviourSetTarget);
            // If either the target object or the set method can't be found, it warns once and
            // leaves the current target unchanged.
            if (target == null || setTarget == null)
            {
                WarnOnce("ForceTarget", "GameNames.BehaviourMakeTarget or BehaviourSetTarget");
                return;
            }
            setTarget.Invoke(behaviour, new object[] { target });
        }

        public bool CanHunt(PlayerHandle p)
        {
            // A player in the mine zone can't be hunted, nor can a downed or destroyed one.
            return p != null && p.C && !p.IsDowned && p.Zone != Zone.Mine;
        }

        // ------------------------------------------------------------------ behaviour

        public MonsterHandle MonsterOf(object behaviour)
        {
            // The behaviour's controller member leads back to the monster component, which is then
            // resolved to its cached handle.
            return ResolveMonster(Reflect.Get(behaviour, GameNames.BehaviourController));
        }

        public object MakeTarget(object behaviour, PlayerHandle p)
        {
            // The game builds the target object itself from the player's component. The result is
            // an opaque game object that only gets passed on to the set-target method.
            return Reflect.Call(behaviour, GameNames.BehaviourMakeTarget, new object[] { p.C });
        }

        public bool IsSomeone(object enemyTarget)
        {
            object type = Reflect.Get(enemyTarget, GameNames.TargetType);
            string name = (type == null ? "" : type.ToString());
            // The target type is compared in its string form, so an enum works as well as a
            // string. Only PLAYER and COMPANION count as someone; a missing type gives an empty
            // name and false.
            return name == "PLAYER" || name == "COMPANION";
        }

        public object MakeGuardTarget(object behaviour, Vec3 point)
        {
            // Uses the game's wall-target factory as a template and moves the resulting target's
            // position to the guard point. Returns null if either step fails.
            object target = Reflect.Call(behaviour, GameNames.BehaviourMakeWallTarget, Array.Empty<object>());
            if (target == null) return null;
            // A failed set drops the half-built target.
            if (!Reflect.Set(target, GameNames.TargetPosition, ToVector(point))) return null;
            return target;
        }

        public void Guard(IGameMonster monster, Vec3 point, bool fight)
        {
            MonsterHandle m = M(monster);
            object behaviour = m == null ? null : Reflect.Get(m.C, GameNames.MonsterBehaviour);
            MethodInfo setTarget = Reflect.FindMethod(GameNames.BehaviourSetTarget);
            if (behaviour == null || setTarget == null) return;

            object current = Reflect.Get(behaviour, GameNames.BehaviourTarget);

            // It's fighting something, so leave it alone.
            if (fight && IsFightable(current)) return;

            // Already aimed at its post, so there's nothing to do this tick.
            object at = Reflect.Get(current, GameNames.TargetPosition);
            // A target that is not someone and already sits within 0.5 units of the post is left
            // alone, so the target isn't rebuilt every tick.
            if (!IsSomeone(current) && at is Vector3 v && Vec3.Distance(ToVec(v), point) < 0.5f) return;

            // With fight off, even a fight in progress is replaced by the post target.
            object target = MakeGuardTarget(behaviour, point);
            if (target == null)
            {
                WarnOnce("Guard", "GameNames.BehaviourMakeWallTarget or TargetPosition");
                return;
            }
            setTarget.Invoke(behaviour, new object[] { target });
        }

        public object MakeKingTarget(object behaviour)
        {
            // Without a live king, the game's king target isn't built at all and null is returned.
            return TryFindKing(out _)
                ? Reflect.Call(behaviour, GameNames.BehaviourMakeKingTarget, Array.Empty<object>())
                : null;
        }

        public bool TryFindKing(out Vec3 position)
        {
            object king = ReadStaticOrSingleton(GameNames.King);
            // A destroyed king fails the bool test, so position stays default and the result is
            // false.
            position = king is Component c && c ? ToVec(c.transform.position) : default;
            return king is Component kc && kc;
        }

        public void HuntKing(IGameMonster monster)
        {
            MonsterHandle m = M(monster);
            object behaviour = m == null ? null : Reflect.Get(m.C, GameNames.MonsterBehaviour);
            MethodInfo setTarget = Reflect.FindMethod(GameNames.BehaviourSetTarget);
            object current = Reflect.Get(Reflect.Get(behaviour, GameNames.BehaviourTarget), GameNames.TargetType);
            // A missing behaviour or target leaves current null, which ends the call, as does a
            // target that is already the king.
            if (setTarget == null || current == null || current.ToString() == "KING") return;

            object target = MakeKingTarget(behaviour);
            if (target != null) setTarget.Invoke(behaviour, new object[] { target });
        }

        public void ReleaseTarget(IGameMonster monster)
        {
            MonsterHandle m = M(monster);
            object behaviour = m == null ? null : Reflect.Get(m.C, GameNames.MonsterBehaviour);
            MethodInfo setTarget = Reflect.FindMethod(GameNames.BehaviourSetTarget);
            if (behaviour == null || setTarget == null) return;

            // PickTarget drops the player it had locked.
            object target = Reflect.Call(behaviour, GameNames.BehaviourPickTarget, Array.Empty<object>());
            // If the game picks nothing, the old target stays.
            if (target != null) setTarget.Invoke(behaviour, new object[] { target });
        }

        public bool TryFindMineEntrance(out Vec3 point)
        {
            point = default;
            object entrance = ReadStaticOrSingleton(GameNames.CaveEntrance);
            if (!(entrance is Vector3)) return false;
            var from = (Vector3)entrance;

            // Probes five distances out along +X from the entrance, each with five sideways
            // offsets along Z, in order of growing distance. For d 4 the probes are entrance + (4,
            // 0, 0), then (4, 0, 4), (4, 0, -4), (4, 0, 8) and (4, 0, -8).
            float[] dists = { 4f, 7f, 10f, 14f, 18f };
            float[] pulls = { 0f, 4f, -4f, 8f, -8f };

            foreach (float d in dists)
            {
                foreach (float pull in pulls)
                {
                    // Each probe is snapped to the navmesh within 4 units. A snapped spot in the
                    // mine, or more than 4 units above or below the entrance, is rejected.
                    if (!SampleNavMesh(from + new Vector3(d, 0f, pull), 4f, out Vector3 s)) continue;
                    if (ZoneOf(ToVec(s)) == Zone.Mine) continue;
                    // On the same level, so it ends up on the top, not somewhere below.
                    if (Math.Abs(s.y - from.y) > 4f) continue;
                    point = ToVec(s);
                    _log.LogInfo("Mine wait: mine entrance " + Show(ToVec(from)) + ", waiting at " + Show(point));
                    return true;
                }
            }

            _log.LogInfo("Mine wait: no walkable spot near the mine entrance " + Show(ToVec(from)) + ", so the monster stays where it is");
            return false;
        }

        public bool Hold(MonsterHandle m, object behaviour, Vec3 point, bool fight, Vec3? lookAt)
        {
            // Returns false when it leaves the monster to the game this tick: the monster is busy,
            // is already fighting a huntable target, or has just been handed a nearby fightable
            // one. Returns true when it steered the monster at its post.
            if (IsTrue(Reflect.Call(behaviour, GameNames.BehaviourIsBusy, Array.Empty<object>()))) return false;
            if (fight && IsFightable(Reflect.Get(behaviour, GameNames.BehaviourTarget))) return false;

            if (fight && Time.time >= _nextLookAround)
            {
                // The timer moves forward before the pick, so a failed pick also waits a second.
                // Because the timer is shared, one monster's look-around delays every other
                // monster's.
                _nextLookAround = Time.time + 1f;
                object near = Reflect.Call(behaviour, GameNames.BehaviourPickTarget, Array.Empty<object>());
                MethodInfo setNear = Reflect.FindMethod(GameNames.BehaviourSetTarget);
                // A picked target is set only if it is fightable, so a downed player or one in the
                // mine doesn't pull the monster off its post.
                if (setNear != null && IsFightable(near))
                {
                    setNear.Invoke(behaviour, new object[] { near });
                    return false;
                }
            }

            Vector3 from = m.C.transform.position;
            Vector3 to = ToVector(point);
            // Distance is measured flat, ignoring height. Standing at (0, 5, 0) with the post at
            // (1, 0, 1) gives about 1.41, inside 1.5, so it stops.
            if (new Vector3(to.x - from.x, 0, to.z - from.z).magnitude < 1.5f)
            {
                // It wants to stand where it already is, so stop.
                Reflect.Call(m.C, GameNames.MonsterStop, Array.Empty<object>());
            }
            else if (IsTrue(Reflect.Call(behaviour, GameNames.BehaviourCanWalk, Array.Empty<object>())))
            {
                // A move is ordered only when the behaviour says it can walk; otherwise the
                // monster just keeps facing.
                Reflect.Call(m.C, GameNames.MonsterMoveTo, new object[] { to });
            }

            // Facing runs on every held tick, whether the monster moved, stopped or couldn't walk.
            Face(m, lookAt);
            return true;
        }

        private static void Face(MonsterHandle m, Vec3? lookAt)
        {
            // Without a navmesh agent, the monster isn't turned at all.
            Component agent = NavMeshAgentType != null ? m.C.GetComponent(NavMeshAgentType) : null;
            if (!agent) return;

            object velocity = Reflect.Get(agent, "velocity");
            Vector3 heading = velocity is Vector3 v ? v : Vector3.zero;
            // Flattening the heading makes it turn only about the vertical axis.
            heading.y = 0;

            // Not moving, so face what it's holding the spot for.
            if (heading.magnitude < 0.2f)
            {
                if (!lookAt.HasValue) return;
                heading = ToVector(lookAt.Value) - m.C.transform.position;
                heading.y = 0;
                // A look point less than 0.1 units away on the flat gives no usable direction, so
                // no turn is made.
                if (heading.magnitude < 0.1f) return;
            }

            // Slerp by deltaTime times 10, capped at 1, covers part of the remaining angle each
            // frame. At 60 fps that is about 0.17 per frame; at 10 fps or slower it turns fully at
            // once.
            m.C.transform.rotation = Quaternion.Slerp(m.C.transform.rotation,
                Quaternion.LookRotation(heading), Math.Min(1f, Time.deltaTime * 10f));
        }

        private bool IsFightable(object enemyTarget)
        {
            if (!IsSomeone(enemyTarget)) return false;
            var p = Reflect.Get(enemyTarget, GameNames.TargetPlayer) as Component;
            // A someone target without a readable player component counts as fightable. One with a
            // player component is fightable only if that player can be hunted.
            return !p || CanHunt(WrapPlayer(p));
        }

        /// <summary>
        /// Only a boxed true counts; null, false and non-bool results are false.
        /// </summary>
        private static bool IsTrue(object o) => o is bool b && b;

        public void SetAttackInterval(IGameMonster monster, float seconds)
        {
            MonsterHandle m = M(monster);
            if (m == null) return;
            object behaviour = Reflect.Get(m.C, GameNames.MonsterBehaviour);
            object stats = Reflect.Get(behaviour, GameNames.BehaviourAttackStats);
            if (stats == null)
            {
                WarnOnce("SetAttackInterval", "GameNames.BehaviourAttackStats");
                return;
            }

            // A stats object not yet marked in _ownStats is first replaced on this behaviour by a
            // MemberwiseClone. The interval change then lands on a copy only this behaviour holds,
            // not on the object it replaced.
            if (!_ownStats.TryGetValue(stats, out _))
            {
                stats = CloneMethod.Invoke(stats, null);
                if (!Reflect.Set(behaviour, GameNames.BehaviourAttackStats, stats))
                {
                    WarnOnce("SetAttackInterval", "GameNames.BehaviourAttackStats");
                    return;
                }
                // The clone is marked only after the set succeeds, so a clone that couldn't be
                // installed is never marked.
                _ownStats.Add(stats, stats);
            }

            if (!Reflect.Set(stats, GameNames.AttackStatsInterval, seconds))
                WarnOnce("SetAttackInterval", "GameNames.AttackStatsInterval");
        }

        public void Heal(IGameMonster monster, float amount)
        {
            MonsterHandle m = M(monster);
            if (m == null) return;
            // The default of -1 lets an unreadable health member be told apart; any read below
            // zero stops the heal.
            float hp = Reflect.GetFloat(m.C, GameNames.MonsterHealth, -1f);
            if (hp < 0)
            {
                WarnOnce("Heal", "GameNames.MonsterHealth");
                return;
            }
            // Clamped to MaxHealth, which defaults to 100: at 90 of 100, healing 25 gives 100, not
            // 115.
            Reflect.Set(m.C, GameNames.MonsterHealth, Math.Min(m.MaxHealth, hp + amount));
        }

        public void Empower(IGameMonster monster, float sizeMultiplier, float healthMultiplier)
        {
            MonsterHandle m = M(monster);
            if (m == null) return;

            // Scale multiplies the current size, so repeated calls compound: two calls with 1.5
            // make it 2.25 times as large.
            m.C.transform.localScale = m.C.transform.localScale * sizeMultiplier;

            float max = Reflect.GetFloat(m.C, GameNames.MonsterMaxHealth, -1f);
            float hp = Reflect.GetFloat(m.C, GameNames.MonsterHealth, -1f);
            // Max and current health are scaled separately, and only when readable and positive;
            // zero or unreadable health is left as it is.
            if (max > 0) Reflect.Set(m.C, GameNames.MonsterMaxHealth, max * healthMultiplier);
            if (hp > 0) Reflect.Set(m.C, GameNames.MonsterHealth, hp * healthMultiplier);
        }

        /// <summary>
        /// Whether the monster should leap to reach a dwarf it can't get to by walking. Judged from
        /// where it stands.
        /// </summary>
        public bool NeedsLeap(IGameMonster monster, IGamePlayer target)
        {
            MonsterHandle m = M(monster);
            PlayerHandle p = P(target);
            if (m == null || p == null) return false;

            Vector3 from = m.C.transform.position;
            Vector3 to = p.C.transform.position;
            bool stopped = HasStopped(m);
            float distance = new Vector3(to.x - from.x, 0, to.z - from.z).magnitude;
            string reason;
            // The checks below run in order and the first match sets the reason. Only "stopped
            // below its dwarf" and "can't walk there" return true.
            bool go = false;

            // Example: the dwarf is 6 m away on the flat and 3 m higher, and the monster has stood
            // still over 1.5 s on the wall. It leaps before any attack, reach or path check is
            // made.
            if (!Reflect.GetBool(m.C, GameNames.MonsterCanMove, true))
                reason = "can't move now";
            else if (IsKnockedBack(m))
                reason = "being knocked back";
            else if (distance < 10f && to.y - from.y > 2.5f && stopped && ZoneOf(ToVec(from)) == Zone.Wall)
            {
                // Stopped on the wall below its dwarf.
                go = true;
                reason = "stopped below its dwarf";
            }
            else if (CanHit(m, p))
                reason = "can attack from where it is";
            else if (distance > StuckLeapReach)
                reason = "too far away";
            else if (distance > LeapReach && !stopped && !IsAtWall(from))
                reason = "getting closer";
            else if (CanWalkTo(m, to))
                reason = "can walk there";
            else if (stopped || HasAgent(m))
            {
                go = true;
                reason = "can't walk there";
            }
            else
                reason = "climbing";

            // The reason is noted on every call, but NoteLeap limits how often it is logged.
            NoteLeap(m, reason, distance, to.y - from.y, stopped);
            return go;
        }

        /// <summary>Whether it's targeting this player and has it in range.</summary>
        public bool CanHit(IGameMonster monster, IGamePlayer player)
        {
            MonsterHandle m = M(monster);
            PlayerHandle p = P(player);
            if (m == null || p == null) return false;

            object behaviour = Reflect.Get(m.C, GameNames.MonsterBehaviour);
            // This is a reference comparison: the behaviour's targeted player must be this very
            // component.
            if (Reflect.Get(behaviour, GameNames.BehaviourTargetPlayer) != p.C) return false;
            return IsTrue(Reflect.Call(behaviour, GameNames.BehaviourInRange, Array.Empty<object>()));
        }

        /// <summary>
        /// Whether it has a walkable path to a point. Cached briefly so it isn't re-run on every frame.
        /// </summary>
        private bool CanWalkTo(MonsterHandle m, Vector3 point)
        {
            // A single-entry cache shared by all monsters. The same monster asking within 0.5 s
            // about a point within 3 units of the last one reuses the answer; any other query
            // overwrites it.
            if (_pathMonster == m.Id && Time.time < _pathUntil && (point - _pathPoint).magnitude < 3f)
                return _pathFound;

            // Only a boxed true result counts as a path.
            object result = Reflect.Call(m.C, GameNames.MonsterFindPath, new object[] { point, null });
            _pathFound = IsTrue(result);
            _pathMonster = m.Id;
            _pathPoint = point;
            _pathUntil = Time.time + 0.5f;
            return _pathFound;
        }

        /// <summary>Whether it has a walkable path to a point.</summary>
        public bool CanWalkTo(IGameMonster monster, Vec3 point)
        {
            MonsterHandle m = M(monster);
            return m != null && CanWalkTo(m, ToVector(point));
        }

        public bool TryFindWallPoint(IGameMonster monster, out Vec3 point)
        {
            point = default;
            MonsterHandle m = M(monster);
            object target = Reflect.Call(
                m == null ? null : Reflect.Get(m.C, GameNames.MonsterBehaviour),
                GameNames.BehaviourMakeWallTarget, Array.Empty<object>());
            object raw = Reflect.Get(target, GameNames.TargetPosition);
            // A point is accepted only if it snaps to the navmesh within 5 units and the snapped
            // spot lies in the wall zone.
            if (!(raw is Vector3) || !SampleNavMesh((Vector3)raw, 5f, out Vector3 to) ||
                ZoneOf(ToVec(to)) != Zone.Wall)
            {
                return false;
            }
            point = ToVec(to);
            _log.LogInfo("Going to the wall at " + Show(point) + " from " + Show(m.Position));
            return true;
        }

        /// <summary>
        /// Whether it has gone as close as it gets to a point.
        /// </summary>
        public bool HasReached(IGameMonster monster, Vec3 point)
        {
            MonsterHandle m = M(monster);
            if (m == null) return false;
            // While it can't move or is knocked back, standing still doesn't count as arriving.
            if (!Reflect.GetBool(m.C, GameNames.MonsterCanMove, true) || IsKnockedBack(m)) return false;

            float stopped = StoppedFor(m);
            Vector3 at = m.C.transform.position;
            Vector3 to = ToVector(point);
            float distance = new Vector3(to.x - at.x, 0, to.z - at.z).magnitude;
            // Reached within 4 units on the flat, within LeapReach 12 after standing still over
            // 1.5 s, or anywhere after standing still over 6 s. Example: 8 units off and still for
            // 2 s counts as reached.
            return distance < 4f || (distance < LeapReach && stopped > 1.5f) || stopped > 6f;
        }

        /// <summary>
        /// Whether it has a navmesh agent of its own.
        /// </summary>
        private static bool HasAgent(MonsterHandle m)
        {
            return NavMeshAgentType != null && m.C.GetComponent(NavMeshAgentType);
        }

        /// <summary>Says why the leap check turned out as it did, once when that changes, so a
        /// monster that won't do something can be found in the log.</summary>
        private void NoteLeap(MonsterHandle m, string why, float away, float above, bool stopped)
        {
            // Logs only when the reason differs from the last one logged and at least 3 s have
            // passed since that log. The note is shared by all monsters.
            if (why == _leapNote || Time.time < _nextLeapNote) return;
            _leapNote = why;
            _nextLeapNote = Time.time + 3f;
            _log.LogInfo("Leap check (" + m.TypeName + "): " + why + ". " +
                "Dwarf " + away.ToString("0.0") + " m away, " + above.ToString("0.0") + " m higher" +
                (stopped ? ", monster standing still" : ""));
        }

        /// <summary>Whether it has not moved for a while.</summary>
        private bool HasStopped(MonsterHandle m)
        {
            return StoppedFor(m) > 1.5f;
        }

        /// <summary>How long it has been in one place.</summary>
        private float StoppedFor(MonsterHandle m)
        {
            Vector3 at = m.C.transform.position;
            // A move of more than 0.5 units from the recorded spot restarts the clock at the
            // current spot, so small jitter keeps counting. The first call for a monster returns
            // 0.
            if (!_stuck.TryGetValue(m.Id, out StuckInfo info) || (at - info.Pos).magnitude > 0.5f)
            {
                info = new StuckInfo { Pos = at, Since = Time.time };
                _stuck[m.Id] = info;
            }
            return Time.time - info.Since;
        }

        /// <summary>Whether it's at or near the wall.</summary>
        private static bool IsAtWall(Vector3 p)
        {
            WallLayout w = GetWall();
            // Without a measured wall, nothing is near it. Otherwise any X below the outer edge
            // plus NearWall counts, including the whole courtyard side.
            return w != null && p.x < w.OuterX + NearWall;
        }

        /// <summary>Whether its navmesh agent is switched off, as while it's knocked back.</summary>
        private static bool IsKnockedBack(MonsterHandle m)
        {
            Component agent = NavMeshAgentType != null ? m.C.GetComponent(NavMeshAgentType) : null;
            // A monster without an agent isn't knocked back, and an agent whose enabled flag can't
            // be read counts as enabled.
            return agent && !Reflect.GetBool(agent, "enabled", true);
        }

        public bool NeedsLeapTo(IGameMonster monster, Vec3 point)
        {
            MonsterHandle m = M(monster);
            if (m == null) return false;
            if (!Reflect.GetBool(m.C, GameNames.MonsterCanMove, true) || IsKnockedBack(m)) return false;
            // It leaps to a point only after standing still over 1.5 s with no path found to that
            // point.
            return HasStopped(m) && !CanWalkTo(m, ToVector(point));
        }

        // ------------------------------------------------------------------ running

        private struct GateSpan
        {
            /// <summary>
            /// Centre X of one wall hitbox. FromZ and ToZ are the hitbox's Z extent, widened by 1
            /// unit on each side.
            /// </summary>
            public float X;
            public float FromZ;
            public float ToZ;
        }

        private struct StuckInfo
        {
            public Vector3 Pos;
            public float Since;
        }

        private class WallLayout
        {
            public Component Wall;
            /// <summary>
            /// Both start at the opposite extreme, so the first Min or Max in GetWall replaces
            /// them.
            /// </summary>
            public float WalkX = float.MaxValue;
            public float OuterX = float.MinValue;
            public readonly List<GateSpan> Gates = new List<GateSpan>();
        }

        /// <summary>Ticks any leap in progress.</summary>
        public void Tick(float dt)
        {
            // Only the one current leap advances, and it is dropped once it reports Done.
            if (_leap == null) return;
            _leap.Tick(dt);
            if (_leap.Done) _leap = null;
        }

        /// <summary>
        /// Static, so every bridge and the static ZoneOf share one measured wall.
        /// </summary>
        private static WallLayout _wall;
        private static float _nextWallSearch;
        /// <summary>
        /// Single-entry path cache used by CanWalkTo; a landing clears it by zeroing _pathUntil.
        /// </summary>
        private int _pathMonster;
        private Vector3 _pathPoint;
        private float _pathUntil;
        private bool _pathFound;
        /// <summary>
        /// The last leap reason logged and the earliest time of the next log; see NoteLeap.
        /// </summary>
        private string _leapNote;
        private float _nextLeapNote;
        private static ManualLogSource _wallLog;

        /// <summary>How close to its target it has to be to leap while still moving.</summary>
        private const float LeapReach = 12f;
        /// <summary>The farthest from its target it will leap at all.</summary>
        private const float StuckLeapReach = 45f;
        /// <summary>
        /// How far past the wall's outer edge still counts as being at the wall.
        /// </summary>
        private const float NearWall = 8f;

        /// <summary>
        /// Only one leap exists at a time, across all monsters; starting a new one cancels the
        /// previous one.
        /// </summary>
        private LeapMotion _leap;
        /// <summary>
        /// Minimum flat distance between a landing spot and the target, on rings of at least this
        /// radius.
        /// </summary>
        private const float LandingRoom = 3f;

        private LeapMotion NewLeap(MonsterHandle m, float crouchSeconds)
        {
            if (_leap != null) _leap.Cancel();
            return new LeapMotion(m.C, crouchSeconds,
                () => m.IsAlive,
                at =>
                {
                    // After Place, Position can differ from the point the motion landed at; a gap
                    // of more than 1.5 units is logged.
                    var landed = ToVec(at);
                    Place(m, at);
                    _pathUntil = 0; // no path from the old spot to the new one
                    // Clearing the note makes the next leap check log its reason even if the
                    // reason is unchanged.
                    _leapNote = null;
                    _log.LogInfo("Leap: landed at " + Show(m.Position) +
                        (Vec3.Distance(m.Position, landed) > 1.5f ? ", but should be at " + Show(landed) : ""));
                });
        }

        /// <summary>Crouches where it's standing.</summary>
        public void PlayTelegraph(IGameMonster monster, float seconds)
        {
            MonsterHandle m = M(monster);
            // Starts a fresh motion with this crouch time. Any leap in progress, on any monster,
            // is cancelled.
            if (m != null) _leap = NewLeap(m, seconds);
        }

        /// <summary>Stops a crouch in progress, for a leap that decided not to go ahead.</summary>
        public void CancelTelegraph(IGameMonster monster)
        {
            MonsterHandle m = M(monster);
            // It cancels only when the current leap belongs to this monster.
            if (m == null || _leap == null || _leap.C != m.C) return;
            _leap.Cancel();
            // If the motion isn't Done straight after Cancel, Tick drops it later.
            if (_leap.Done) _leap = null;
        }

        /// <summary>
        /// Leaps it to a point. Returns false while it's still crouching.
        /// </summary>
        public bool Leap(IGameMonster monster, Vec3 destination)
        {
            MonsterHandle m = M(monster);
            // A missing or dead monster reports true, so callers don't wait on a leap that won't
            // happen.
            if (m == null || !m.IsAlive) return true;

            // Without a motion already running for this monster, one with no crouch time is made.
            if (_leap == null || _leap.C != m.C) _leap = NewLeap(m, 0);

            // Still crouching off the last one.
            if (!_leap.CanJump) return false;

            // The monster's own movement is stopped before the motion takes over.
            Reflect.Call(m.C, GameNames.MonsterStop, Array.Empty<object>());
            _log.LogInfo("Leap: " + Show(m.Position) + " (" + m.Zone + ") -> " + Show(destination) +
                " (" + ZoneOf(destination) + ")");
            _leap.Jump(ToVector(destination));
            return true;
        }

        public bool IsLeaping(IGameMonster monster)
        {
            MonsterHandle m = M(monster);
            return m != null && _leap != null && _leap.C == m.C && _leap.Moving;
        }

        public bool IsInAir(object controller)
        {
            // Compares by reference against the raw controller object.
            return _leap != null && _leap.InAir && (object)_leap.C == controller;
        }

        public bool LeapHolds(object behaviour)
        {
            if (_leap == null || !_leap.C || Reflect.Get(_leap.C, GameNames.MonsterBehaviour) != behaviour) return false;
            // While the motion is moving, the behaviour is held. After that, the monster is kept
            // stopped and held until the behaviour reports itself busy.
            if (_leap.Moving) return true;

            if (IsTrue(Reflect.Call(behaviour, GameNames.BehaviourIsBusy, Array.Empty<object>()))) return false;
            Reflect.Call(_leap.C, GameNames.MonsterStop, Array.Empty<object>());
            return true;
        }

        /// <summary>Puts it at a point, through its navmesh agent when it has one.</summary>
        private void Place(MonsterHandle m, Vector3 at)
        {
            Component agent = NavMeshAgentType != null ? m.C.GetComponent(NavMeshAgentType) : null;
            MethodInfo warp = agent && NavMeshAgentType != null
                ? NavMeshAgentType.GetMethod("Warp", new[] { typeof(Vector3) })
                : null;
            // Warp is used when an agent exists, since the agent drives the object's position;
            // without one, the transform is set directly.
            if (warp != null) warp.Invoke(agent, new object[] { at });
            else m.C.transform.position = at;

            // It's been carried somewhere rather than walking, so its stuck timer would only count
            // that it stopped moving.
            _stuck.Remove(m.Id);
        }

        /// <summary>
        /// Finds a place to come down for a climb that can't walk the rest of the way: up on the
        /// wall or courtyard when the target is up there, or on the ground when it's below.
        /// Searched at growing distances.
        /// </summary>
        public bool TryFindLanding(IGameMonster monster, Vec3 near, out Vec3 point)
        {
            point = default;
            MonsterHandle m = M(monster);
            if (m == null) return false;

            Vector3 target = ToVector(near);
            Vector3 from = m.C.transform.position;
            // Up means wall or courtyard. Candidates must be on the same side of that split as the
            // target.
            bool wantUp = IsUp(ZoneOf(ToVec(target)));
            bool found = false;

            // Rings are tried in this order, with 2 last as a close fallback. Each ring has 16
            // probes, 22.5 degrees apart.
            float[] radii = { 4f, 5.5f, 7.5f, 11f, 16f, 2f };
            foreach (float radius in radii)
            {
                bool ringHasPath = false;
                float nearest = 0;
                for (int i = 0; i < 16; i++)
                {
                    double angle = i * Math.PI / 8;
                    var probe = target + new Vector3((float)Math.Cos(angle) * radius, 0, (float)Math.Sin(angle) * radius);
                    if (!SampleNavMesh(probe, 2.5f, out Vector3 s)) continue;

                    Zone zone = ZoneOf(ToVec(s));
                    if (zone == Zone.Mine) continue;
                    // On the same level as the target.
                    if (IsUp(zone) != wantUp) continue;

                    // Not right on top of the target, and preferably with a way there.
                    float away = new Vector3(s.x - target.x, 0, s.z - target.z).magnitude;
                    // On rings of radius 3 or more, a spot must be at least 3 units from the
                    // target on the flat; on the 2 ring only 1, so that ring can still yield a
                    // spot.
                    if (away < (radius < LandingRoom ? 1f : LandingRoom)) continue;
                    bool path = HasPath(s, target);
                    // Once any spot is found, later spots without a path are skipped. A spot with
                    // a path replaces a pathless one whatever its distance, and within a ring a
                    // pathed spot nearer the monster replaces a farther one.
                    if (found && !path) continue;

                    float toMonster = (s - from).magnitude;
                    if (ringHasPath && toMonster >= nearest) continue;

                    found = true;
                    ringHasPath = path;
                    nearest = toMonster;
                    point = ToVec(s);
                }
                // The first ring holding a spot with a path ends the search. If no ring has one,
                // the first pathless spot found is returned with true.
                if (ringHasPath) return true;
            }

            if (!found) _log.LogInfo("Leap failed: no walkable spot near " + Show(ToVec(target)) + " (" + ZoneOf(ToVec(target)) + ")");
            return found;
        }

        /// <summary>Below MineBelowY is the mine, past the wall's outer edge is outside, and inside
        /// it the walkway above WallAboveY is the wall and the rest the courtyard.</summary>
        public static Zone ZoneOf(Vec3 p)
        {
            if (p.Y < GameNames.MineBelowY) return Zone.Mine;
            WallLayout w = GetWall();
            // Before the wall is measured, height alone decides: above WallAboveY is the wall,
            // everything else is outside, and nothing is courtyard.
            if (w == null) return p.Y > GameNames.WallAboveY ? Zone.Wall : Zone.Outside;
            if (p.X > w.OuterX) return Zone.Outside;
            // Inside the outer edge, a point must be both high and at or beyond WalkX to be on the
            // wall. With WalkX 10 and OuterX 30, a high point at X 5 is courtyard and one at X 35
            // is outside.
            return p.Y > GameNames.WallAboveY && p.X >= w.WalkX ? Zone.Wall : Zone.Courtyard;
        }

        /// <summary>Up on the wall or in the courtyard rather than on the ground below.</summary>
        private static bool IsUp(Zone z)
        {
            return z == Zone.Wall || z == Zone.Courtyard;
        }

        private static string Show(Vec3 v)
        {
            return "(" + v.X.ToString("0.0") + ", " + v.Y.ToString("0.0") + ", " + v.Z.ToString("0.0") + ")";
        }

        /// <summary>Adds ore to an inventory and drops the overflow at their feet.</summary>
        public void GrantOre(IGamePlayer player, int amount)
        {
            PlayerHandle p = P(player);
            if (p == null || amount <= 0) return;

            try
            {
                object itemManager = ReadStaticOrSingleton(GameNames.ItemManager);
                object item = Reflect.Call(itemManager, GameNames.ItemById, new object[] { GameNames.OreItemId });
                object inventory = Reflect.Get(p.C, GameNames.PlayerInventory);
                if (item == null || inventory == null)
                {
                    WarnOnce("GrantOre", "GameNames.OreItemId or PlayerInventory");
                    return;
                }

                object added = Reflect.Call(inventory, GameNames.InventoryAdd, new object[] { item, amount });
                // Add's int result is taken as the amount that didn't fit; a non-int result counts
                // as everything added.
                int left = added is int n ? n : 0;
                if (left > 0)
                    Reflect.Call(itemManager, GameNames.ItemDrop,
                        new object[] { GameNames.OreItemId, left, p.C.transform.position + Vector3.up, true, false });
            }
            catch (Exception e)
            {
                // The exception message is part of the key, so each different failure is logged
                // once.
                WarnOnce("GrantOre (" + e.GetBaseException().Message + ")", "the ore item");
            }
        }

        /// <summary>Ends the run if it's still going.</summary>
        public void LoseRun()
        {
            MethodInfo losing = Reflect.FindMethod(GameNames.LoseRun);
            if (losing == null)
            {
                WarnOnce("LoseRun", "GameNames.LoseRun");
                return;
            }

            // An instance method runs on the first live object of its declaring type.
            object host = losing.IsStatic ? null : FindSingleton(losing.DeclaringType);
            ParameterInfo[] ps = losing.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            losing.Invoke(host, args);
        }

        public static Vec3 ToVec(Vector3 v) => new Vec3(v.x, v.y, v.z);
        public static Vector3 ToVector(Vec3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>The wall's hitbox and walk-way positions, measured on the wall itself.</summary>
        private static WallLayout GetWall()
        {
            // The cached layout is reused while its wall object lives.
            if (_wall != null && _wall.Wall) return _wall;
            // Searches at most once per second; between searches a missing wall gives null.
            if (Time.time < _nextWallSearch) return null;
            _nextWallSearch = Time.time + 1f;
            // Clearing first means a destroyed wall drops the layout even when the new search
            // fails.
            _wall = null;

            var walls = ReadStaticOrSingleton(GameNames.Wall) as Component;
            var hitBoxes = walls ? Reflect.Get(walls, GameNames.WallHitBoxes) as IEnumerable : null;
            if (hitBoxes == null) return null;

            var w = new WallLayout { Wall = walls };
            foreach (object hb in hitBoxes)
            {
                object b = Reflect.Get(hb, "bounds");
                // Hitboxes without a bounds member, or with zero depth along Z, are skipped.
                if (!(b is Bounds bounds) || bounds.size.z <= 0) continue;
                w.Gates.Add(new GateSpan
                {
                    X = bounds.center.x,
                    FromZ = bounds.min.z - 1f,
                    ToZ = bounds.max.z + 1f,
                });
                // The outer edge sits 4 units past the largest hitbox max X, and the walkway
                // starts 3 units before the smallest min X. A hitbox spanning X 20 to 22 gives
                // OuterX 26 and WalkX 17.
                w.OuterX = Math.Max(w.OuterX, bounds.max.x + 4f);
                w.WalkX = Math.Min(w.WalkX, bounds.min.x - 3f);
            }

            // The walkway's children widen how far along the top it runs.
            Transform walkway = walls.transform.Find(GameNames.WallWalkObject);
            for (int i = 0; walkway && i < walkway.childCount; i++)
            {
                float x = walkway.GetChild(i).position.x;
                // Each walkway child at X x pulls WalkX down to at most x - 2.5 and pushes OuterX
                // up to at least x + 6.
                w.WalkX = Math.Min(w.WalkX, x - 2.5f);
                w.OuterX = Math.Max(w.OuterX, x + 6f);
            }

            // Without any gate the layout isn't cached, so a later search can retry after the
            // one-second wait.
            if (w.Gates.Count == 0) return null;

            _wall = w;
            if (_wallLog != null)
                _wallLog.LogInfo("Wall found: top from X " + w.WalkX.ToString("0.0") + " to " + w.OuterX.ToString("0.0") +
                    ", " + w.Gates.Count + " gate(s)" + (walkway ? "" : ", no walkway object"));
            return w;
        }

        // ------------------------------------------------------------------ plumbing

        private static PlayerHandle P(IGamePlayer p)
        {
            // Only live handles of this bridge's own types are accepted; anything else is treated
            // as absent.
            return p is PlayerHandle h && h.C ? h : null;
        }

        private static MonsterHandle M(IGameMonster m)
        {
            return m is MonsterHandle h && h.C ? h : null;
        }

        private static object FindSingleton(Type type)
        {
            UnityEngine.Object[] all = UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None);
            // The first instance found stands in as the singleton; FindObjectsSortMode.None gives
            // no order when there are several.
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>
        /// "Type:Member" where Member can be "PROP.Sub.Sub". Used on the game's static singleton objects.
        /// </summary>
        private static object ReadStaticOrSingleton(string classColonMember)
        {
            // The last colon splits the type from the member, so a type name containing colons
            // stays whole. No colon, or a colon at index 0, returns null.
            int colon = classColonMember.LastIndexOf(':');
            if (colon <= 0) return null;

            Type type = Reflect.FindType(classColonMember.Substring(0, colon));
            if (type == null) return null;

            string member = classColonMember.Substring(colon + 1);
            int dot = member.IndexOf('.');
            if (dot > 0)
            {
                // A dotted member resolves its first segment through this same method and reads
                // the rest with Reflect.Get: "T:A.B.C" reads A from T, then B.C from that value.
                object first = ReadStaticOrSingleton(classColonMember.Substring(0, colon + 1) + member.Substring(0, dot));
                // A destroyed Unity object at the first step ends the chain with null.
                if (first is UnityEngine.Object o && !o) return null;
                return Reflect.Get(first, member.Substring(dot + 1));
            }

            // A parameterless method of that name is preferred over a field, and a field over a
            // property.
            MethodInfo staticMethod = type.GetMethod(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
            object host = null;
            // Staticness comes from whichever member matches first. When nothing matches, isStatic
            // is false and a live instance is still looked for.
            bool isStatic = staticMethod != null
                ? staticMethod.IsStatic
                : type.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)?.IsStatic == true ||
                  type.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)?.GetGetMethod(true).IsStatic == true;

            if (!isStatic)
            {
                // Instance members are read from the first live object of the type; with none
                // alive the result is null.
                host = FindSingleton(type);
                if (host == null) return null;
            }

            if (staticMethod != null) return staticMethod.Invoke(host, null);

            FieldInfo field = type.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            if (field != null) return field.GetValue(host);

            PropertyInfo prop = type.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            return prop?.GetValue(host, null);
        }

        private static Type _navAgentType;
        private static Type _navMeshType;

        private static Type NavMeshAgentType
        {
            // Looked up by name and cached once found; while the lookup gives null, it is repeated
            // on every access.
            get { return _navAgentType ?? (_navAgentType = Reflect.FindType("UnityEngine.AI.NavMeshAgent")); }
        }

        private static bool SampleNavMesh(Vector3 source, float maxDistance, out Vector3 result)
        {
            result = source;
            if (_navMeshType == null) _navMeshType = Reflect.FindType("UnityEngine.AI.NavMesh");
            Type hitType = Reflect.FindType("UnityEngine.AI.NavMeshHit");
            if (_navMeshType == null || hitType == null) return true; // can't check, don't block

            MethodInfo m = _navMeshType.GetMethod("SamplePosition", new[]
            {
                typeof(Vector3), hitType.MakeByRefType(), typeof(float), typeof(int)
            });
            if (m == null) return true;

            // The hit struct goes in the argument array, and Invoke writes the out value back into
            // args[1], where the position is read from. -1 is the all-areas mask.
            object[] args = { source, Activator.CreateInstance(hitType), maxDistance, -1 };
            if (!(bool)m.Invoke(null, args)) return false;

            result = (Vector3)hitType.GetProperty("position").GetValue(args[1], null);
            return true;
        }

        private static bool HasPath(Vector3 from, Vector3 to)
        {
            Type pathType = Reflect.FindType("UnityEngine.AI.NavMeshPath");
            // Without the navmesh types, path checks pass, just as sampling does.
            if (_navMeshType == null || pathType == null) return true;

            MethodInfo m = _navMeshType.GetMethod("CalculatePath", new[]
            {
                typeof(Vector3), typeof(Vector3), typeof(int), pathType
            });
            if (m == null) return true;

            // The path has to end on the navmesh.
            if (!SampleNavMesh(to, 3f, out Vector3 end)) return false;

            object path = Activator.CreateInstance(pathType);
            if (!(bool)m.Invoke(null, new object[] { from, end, -1, path })) return false;

            object status = Reflect.Get(path, "status");
            // Only a complete path counts, so a partial path that stops short gives false.
            return status != null && status.ToString() == "PathComplete";
        }

        private void WarnOnce(string key, string what)
        {
            // HashSet.Add returns false for a key already present, which limits each key to one
            // warning.
            if (!_warned.Add(key)) return;
            _log.LogWarning("Vendetta: " + key + " skipped, " + what + " isn't set or wasn't found.");
        }
    }
}
