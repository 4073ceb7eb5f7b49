/*
 * Attaches Harmony prefixes and postfixes to game methods found by name, then turns each call of
 * those methods into an event for the director, using the bridge to turn raw game objects into
 * player and monster handles. Apply must run first, because it stores the bridge, director and log
 * that the hook bodies read. Each damage hook pairs a prefix with its postfix through Harmony's
 * __state, and keeps the hit in progress in a static field so that the death and downed hooks can
 * find who caused them. The prefixes on targeting, thinking and knockback can rewrite the target
 * argument or skip the game's method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Vendetta.Game
{
    /// <summary>
    /// The game's events, caught with no game code of ours at all: Harmony patches (a patch is a
    /// prefix or a postfix aimed at a method we name as text — "Class:Method" — so one whose
    /// class this game build doesn't have simply doesn't attach).
    ///
    /// Every hook runs inside Safe(): if one of our own methods throws, the hook is skipped and
    /// logged once, and the real game method runs unchanged.
    /// </summary>
    public static class GameHooks
    {
        /// <summary>One hit in progress, from its prefix to its postfix. Outer is the hit that was
        /// in progress when this one started, put back once this one is done.</summary>
        private class Hit
        {
            public PlayerHandle Player;
            public MonsterHandle Monster;
            /// <summary>
            /// Health read in the prefix and compared with health in the postfix, to tell whether
            /// the hit did anything.
            /// </summary>
            public float HealthBefore;
            /// <summary>
            /// The shield state when the hit arrived; a blocked hit still counts as landed even if
            /// health didn't drop.
            /// </summary>
            public bool Blocked;
            /// <summary>
            /// Whether the monster was alive before this hit, so the postfix can tell that this hit
            /// killed it.
            /// </summary>
            public bool WasAlive;
            public Hit Outer;
            /// <summary>
            /// Used only in the kill log line; replaced by the player's name, or by the attacker
            /// object's name, when one is known.
            /// </summary>
            public string AttackerName = "nobody (no attacker given)";
        }

        /// <summary>
        /// Keyed by the name passed to Safe, which both halves of a damage hook share, so a prefix
        /// and its postfix log at most one error between them.
        /// </summary>
        private static readonly HashSet<string> _errored = new HashSet<string>();
        /// <summary>
        /// Set by Apply and shared by all hook bodies.
        /// </summary>
        private static StonewardsBridge _bridge;
        private static VendettaDirector _director;
        private static ManualLogSource _log;

        /// <summary>
        /// The innermost player hit and monster hit in progress. A nested damage call links the
        /// earlier hit through Hit.Outer, and its postfix restores it.
        /// </summary>
        private static Hit _playerHit;
        private static Hit _monsterHit;

        /// <summary>
        /// Reset to 0 at run start and raised by one at each wave start, so the first wave of a run
        /// is 1.
        /// </summary>
        public static int WaveNumber { get; private set; }

        public static bool Verbose;

        /// <summary>
        /// Stores the shared services, then tries each hook in a fixed order; the returned list has
        /// one entry for each of the 17 Hook calls, in that order, including hooks that failed or
        /// had no target.
        /// </summary>
        public static List<HookStatus> Apply(Harmony harmony, ManualLogSource log,
                                             StonewardsBridge bridge, VendettaDirector director)
        {
            _bridge = bridge;
            _director = director;
            _log = log;
            var status = new List<HookStatus>();

            Hook(harmony, status, "Run started", GameNames.RunStarted, null, "RunStarted_Post");
            Hook(harmony, status, "Run ended", GameNames.RunEnded, null, "RunEnded_Post");
            Hook(harmony, status, "Run left", GameNames.RunLeft, "RunLeft_Pre", null);
            Hook(harmony, status, "Wave started", GameNames.WaveStarted, null, "WaveStarted_Post");
            Hook(harmony, status, "Wave ended", GameNames.WaveEnded, null, "WaveEnded_Post");
            Hook(harmony, status, "Monster spawned", GameNames.MonsterSpawned, null, "MonsterSpawned_Post");
            Hook(harmony, status, "Player takes damage", GameNames.PlayerTakeDamage, "PlayerTakeDamage_Pre", "PlayerTakeDamage_Post");
            Hook(harmony, status, "Monster takes damage", GameNames.MonsterTakeDamage, "MonsterTakeDamage_Pre", "MonsterTakeDamage_Post");
            Hook(harmony, status, "Monster picks target", GameNames.BehaviourSetTarget, "SetTarget_Pre", null);
            Hook(harmony, status, "Monster thinks", GameNames.BehaviourExecute, "Execute_Pre", null);
            // The exploder's ExecuteBehaviour is its own target method, so it is patched
            // separately with the same prefix as the base think.
            Hook(harmony, status, "Exploder thinks", GameNames.BehaviourExecuteExploder, "Execute_Pre", null);
            Hook(harmony, status, "Monster knocked back", GameNames.MonsterKnockback, "Knockback_Pre", null);
            Hook(harmony, status, "Monster died", GameNames.MonsterDied, null, "MonsterDied_Post");
            Hook(harmony, status, "Player downed", GameNames.PlayerDowned, null, "PlayerDowned_Post");
            Hook(harmony, status, "Body on revive spot", GameNames.RevivePlaced, null, "RevivePlaced_Post");
            Hook(harmony, status, "Player revived", GameNames.PlayerRevived, null, "PlayerRevived_Post");
            Hook(harmony, status, "Ore mined", GameNames.OreMined, null, "OreMined_Post");

            return status;
        }

        private static void Hook(Harmony harmony, List<HookStatus> status, string label,
                                 string target, string prefix, string postfix)
        {
            // The status is added before any check, so an unset or unfound target still appears in
            // the report with Attached false.
            var info = new HookStatus { Name = label, Target = string.IsNullOrEmpty(target) ? "(not set)" : target };
            status.Add(info);
            if (string.IsNullOrEmpty(target)) return;

            // FindMethod searches the class and its base classes and takes the first method with
            // that name, whatever its parameters.
            MethodInfo method = Reflect.FindMethod(target);
            if (method == null)
            {
                _log.LogWarning("Vendetta hook '" + label + "': method not found: " + target);
                return;
            }
            try
            {
                // Prefix and postfix are looked up by name among this class's private static
                // methods; a null name patches nothing on that side.
                harmony.Patch(method,
                    prefix == null ? null : new HarmonyMethod(typeof(GameHooks).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)),
                    postfix == null ? null : new HarmonyMethod(typeof(GameHooks).GetMethod(postfix, BindingFlags.NonPublic | BindingFlags.Static)),
                    null, null);
                info.Attached = true;
                _log.LogInfo("Vendetta hook '" + label + "' attached to " + target);
            }
            catch (Exception e)
            {
                // A patch that throws leaves Attached false and the other hooks still go on.
                _log.LogError("Vendetta hook '" + label + "' failed to attach: " + e.Message);
            }
        }

        /// <summary>
        /// One row of Apply's report: the label, the Class:Method text or "(not set)", and whether
        /// the patch went on.
        /// </summary>
        public class HookStatus
        {
            public string Name;
            public string Target;
            public bool Attached;
        }

        // ==============================================================
        //  Hook bodies. Each one is wrapped in Safe(); __args are the
        //  patched method's parameters.
        // ==============================================================

        private static void RunStarted_Post()
        {
            Safe("RunStarted", () =>
            {
                WaveNumber = 0;
                // The bridge is pruned before the director hears of the new run.
                _bridge.Prune();
                _director.OnRunStarted();
            });
        }

        private static void RunEnded_Post()
        {
            Safe("RunEnded", () => _director.OnRunEnded());
        }

        private static void RunLeft_Pre()
        {
            // A prefix, so the director is told before the game's method runs; it reports the same
            // run end that RunEnded_Post does.
            Safe("RunLeft", () => _director.OnRunEnded());
        }

        private static void WaveStarted_Post(object[] __args)
        {
            Safe("WaveStarted", () =>
            {
                var ids = new List<string>();
                // The wave's entries come from the configured argument. Each entry's type id is
                // kept once, in the order first seen, and null or empty ids are dropped: entries
                // a, b, a give [a, b].
                var wave = Arg(__args, GameNames.WaveStarted_MonstersArg) as System.Collections.IEnumerable;
                if (wave != null)
                {
                    foreach (object entry in wave)
                    {
                        string id = Reflect.Get(entry, GameNames.WaveEntryTypeId) as string;
                        if (!string.IsNullOrEmpty(id) && !ids.Contains(id)) ids.Add(id);
                    }
                }

                // Wave N is the wave the enemy list on its way in belongs to.
                WaveNumber++;
                // The wave number is raised before the director is told, so the director sees the
                // number of the wave that is starting.
                _director.OnWaveStarted(WaveNumber, _bridge.GetPlayers(), ids);
            });
        }

        private static void WaveEnded_Post()
        {
            Safe("WaveEnded", () => _director.OnWaveEnded());
        }

        private static void MonsterSpawned_Post(object __instance)
        {
            Safe("MonsterSpawned", () => _director.OnMonsterSpawned(_bridge.ResolveMonster(__instance)));
        }

        private static void PlayerTakeDamage_Pre(object __instance, ref object __0, object[] __args, out object __state)
        {
            // The hit is linked and stored before Safe runs, so the postfix can still restore the
            // outer hit even when resolving throws; __state hands this exact hit to the matching
            // postfix.
            var hit = new Hit { Outer = _playerHit };
            __state = hit;
            _playerHit = hit;

            // A copy, because a ref parameter can't be captured by the lambda; it is written back
            // at the end, unchanged if the body threw or returned early.
            object damageArg = __0;
            Safe("PlayerTakeDamage", () =>
            {
                hit.Player = _bridge.ResolvePlayer(__instance);
                hit.Monster = _bridge.ResolveMonster(Arg(__args, GameNames.PlayerTakeDamage_SourceArg));
                // Only a hit between a known player and a known monster is tracked; otherwise the
                // handles stay null and the postfix does nothing with it.
                if (hit.Player == null || hit.Monster == null) return;

                hit.HealthBefore = hit.Player.Health;
                hit.Blocked = hit.Player.IsBlocking;

                float damage;
                if (!ReadDamage(damageArg, out damage)) return;
                float final = _director.ModifyHitDamage(hit.Monster, hit.Player, hit.Blocked, damage);
                // Only a change larger than 0.001 is written back: 10 becoming 10.0005 keeps the
                // original argument, while 10 becoming 7.5 replaces it.
                if (Math.Abs(final - damage) > 0.001f) damageArg = WithDamage(damageArg, final);
            });
            __0 = damageArg;
        }

        private static void PlayerTakeDamage_Post(object __state)
        {
            var hit = __state as Hit;
            if (hit == null) return;
            // Restored before any check, so the chain of hits stays balanced whatever happens
            // below.
            _playerHit = hit.Outer;
            Safe("PlayerTakeDamage", () =>
            {
                // A HealthBefore of 0 or less means the player had no health left when the hit
                // began, so nothing is reported.
                if (hit.Player == null || hit.Monster == null || hit.HealthBefore <= 0f) return;

                // Hurt means health dropped by more than 0.001: 50 before and 49.9995 after is not
                // hurt.
                bool hurt = hit.Player.Health < hit.HealthBefore - 0.001f;
                if (hit.Blocked || hurt) _director.OnHitLanded(hit.Monster, hit.Player, hit.Blocked);
                IGamePlayer downed = _director.DownedTarget;
                // Going down is reported here only when the director's DownedTarget is null or a
                // different player.
                if (hit.Player.IsDowned && (downed == null || downed.Id != hit.Player.Id))
                {
                    _director.OnPlayerDowned(hit.Player, hit.Monster);
                }
            });
        }

        private static void MonsterTakeDamage_Pre(object __instance, ref object __0, object[] __args, out object __state)
        {
            var hit = new Hit { Outer = _monsterHit };
            __state = hit;
            _monsterHit = hit;

            object damageArg = __0;
            Safe("MonsterTakeDamage", () =>
            {
                hit.Monster = _bridge.ResolveMonster(__instance);
                // When the attacker resolves to no player, the object's own name is kept for the
                // log; the bare test uses Unity's bool conversion, which is false for a destroyed
                // object.
                var attacker = Arg(__args, GameNames.MonsterTakeDamage_SourceArg) as Component;
                hit.Player = _bridge.ResolvePlayer(attacker);
                if (hit.Player != null) hit.AttackerName = hit.Player.Name;
                else if (attacker) hit.AttackerName = attacker.gameObject.name;

                // Unlike the player hit, a monster hit is tracked even with no attacking player,
                // so Player may stay null.
                if (hit.Monster == null) return;
                hit.HealthBefore = hit.Monster.Health;
                hit.WasAlive = hit.Monster.IsAlive;

                float damage;
                if (!ReadDamage(damageArg, out damage)) return;
                float final = _director.ModifyDamageToMonster(hit.Monster, hit.Player, damage);
                if (Math.Abs(final - damage) > 0.001f) damageArg = WithDamage(damageArg, final);
            });
            __0 = damageArg;
        }

        private static void MonsterTakeDamage_Post(object __state)
        {
            var hit = __state as Hit;
            if (hit == null) return;
            _monsterHit = hit.Outer;
            Safe("MonsterTakeDamage", () =>
            {
                if (hit.Monster == null) return;
                // Health before minus health after: 100 going to 70 reports 30, while no change or
                // healing reports nothing.
                float loss = hit.HealthBefore - hit.Monster.Health;
                if (loss > 0f) _director.OnMonsterDamaged(hit.Monster, hit.Player, loss);
                // Lethal hits don't always reach the death hook, so check here too.
                if (hit.WasAlive && !hit.Monster.IsAlive) MonsterKilled(hit.Monster, hit);
            });
        }

        /// <summary>
        /// Rewrites the new target only for the monster of the current state; every other monster's
        /// pick passes through as the game made it.
        /// </summary>
        private static void SetTarget_Pre(object __instance, ref object __0)
        {
            object target = __0;
            Safe("SetTarget", () =>
            {
                VendettaState state = _director.Current;
                if (state == null) return;
                MonsterHandle monster = _bridge.MonsterOf(__instance);
                var current = state.Target as PlayerHandle;
                if (monster == null || monster.Id != state.Monster.Id) return;

                if (state.Target.IsDowned)
                {
                    // While the target is down, the monster goes for the King instead.
                    target = _bridge.MakeKingTarget(__instance) ?? target;
                    return;
                }

                // When the state's player can be hunted, the monster is pointed at that player; a
                // null from the bridge keeps the game's own pick.
                if (_bridge.CanHunt(current))
                {
                    target = _bridge.MakeTarget(__instance, current) ?? target;
                    return;
                }
                // Waiting at the mine: the monster is sent to its wait point, and once there
                // it only keeps a target that is someone.
                if (state.WaitingAtMine && state.HasWaitPoint
                    && (!state.ArrivedAtMine || !_bridge.IsSomeone(target)))
                {
                    target = _bridge.MakeGuardTarget(__instance, state.WaitPoint) ?? target;
                }
            });
            // Written back even when unchanged, so an early return or an error inside Safe keeps
            // the game's argument.
            __0 = target;
        }

        /// <summary>
        /// Returning false skips the game's knockback; a monster the bridge can't resolve passes a
        /// null component to IsInAir through ?.C.
        /// </summary>
        private static bool Knockback_Pre(object __instance)
        {
            // No pushing a monster around mid-leap.
            return !_bridge.IsInAir(_bridge.ResolveMonster(__instance)?.C);
        }

        private static bool Execute_Pre(object __instance)
        {
            // While our monster is held at the wall or at the mine, its think is replaced by
            // a hold at that spot. False: the vanilla think doesn't run.
            // Checked before any vendetta state: when LeapHolds is true, the game's think is
            // skipped for any monster.
            if (_bridge.LeapHolds(__instance)) return false;
            // With no state, or when the monster is neither held at the wall nor waiting at the
            // mine with a wait point, the game's think runs.
            VendettaState state = _director.Current;
            if (state == null || (!state.AtWallOnly
                && (!state.WaitingAtMine || !state.HasWaitPoint))) return true;
            bool held = false;
            Safe("Hold", () =>
            {
                var m = state.Monster as MonsterHandle;
                // Only the state's monster is held, matched by comparing its current behaviour
                // object with the patched instance.
                if (m == null || !m.C || Reflect.Get(m.C, GameNames.MonsterBehaviour) != __instance) return;
                // At the wall the hold uses the wall point and goal with false; at the mine it
                // uses the wait point and whether the monster has arrived.
                held = state.AtWallOnly
                    ? _bridge.Hold(m, __instance, state.WallPoint, false, state.WallGoal)
                    : _bridge.Hold(m, __instance, state.WaitPoint, state.ArrivedAtMine, null);
            });
            // If the hold reports false or Safe caught an error, held stays false and the game's
            // think runs.
            return !held;
        }

        private static void MonsterDied_Post(object __instance)
        {
            Safe("MonsterDied", () =>
            {
                MonsterHandle monster = _bridge.ResolveMonster(__instance);
                // The monster hit in progress is used only when it is on this same monster;
                // otherwise the kill is reported with no attacking player.
                bool haveHit = _monsterHit != null && monster != null
                    && _monsterHit.Monster != null && _monsterHit.Monster.Id == monster.Id;
                MonsterKilled(monster, haveHit ? _monsterHit : null);
            });
        }

        /// <summary>
        /// Shared by the death hook and the lethal-hit check. It logs who killed the state's
        /// monster, then tells the director about any monster's death, passing the hit's player or
        /// null.
        /// </summary>
        private static void MonsterKilled(MonsterHandle monster, Hit hit)
        {
            VendettaState state = _director.Current;
            if (state != null && monster != null && monster.Id == state.Monster.Id)
            {
                _log.LogInfo("Vendetta monster (" + monster.TypeName + ") killed by: "
                    + (hit != null ? hit.AttackerName : "unknown, outside the damage hook"));
            }
            _director.OnMonsterKilled(monster, hit != null ? hit.Player : null);
        }

        private static void PlayerDowned_Post(object __instance)
        {
            Safe("PlayerDowned", () =>
            {
                PlayerHandle player = _bridge.ResolvePlayer(__instance);
                // The player hit in progress supplies the monster only when it is on this same
                // player; otherwise the director gets null as the cause.
                bool haveHit = _playerHit != null && player != null
                    && _playerHit.Player != null && _playerHit.Player.Id == player.Id;
                _director.OnPlayerDowned(player, haveHit ? _playerHit.Monster : null);
            });
        }

        private static void RevivePlaced_Post(object __instance)
        {
            Safe("RevivePlaced", () => _director.OnRevivePlaced(_bridge.ResolvePlayer(__instance)));
        }

        private static void PlayerRevived_Post(object __instance)
        {
            Safe("PlayerRevived", () => _director.OnPlayerRevived(_bridge.ResolvePlayer(__instance)));
        }

        private static void OreMined_Post(object __instance, object[] __args)
        {
            Safe("OreMined", () =>
            {
                // A negative player index means the patched instance itself is the digger;
                // otherwise the argument at that index is.
                object who = GameNames.OreMined_PlayerArg < 0 ? __instance : Arg(__args, GameNames.OreMined_PlayerArg);
                // An index of -1 makes Arg return null, which is not a number, so each call
                // records 1.
                object amount = Arg(__args, GameNames.OreMined_AmountArg);
                _director.RecordOreMined(_bridge.ResolvePlayer(who),
                    IsNumber(amount) ? Convert.ToSingle(amount) : 1f);
            });
        }

        // ==============================================================
        //  Helpers.
        // ==============================================================

        private static object Arg(object[] args, int index)
        {
            // A null array, a negative index or one past the end gives null instead of throwing.
            return args == null || index < 0 || index >= args.Length ? null : args[index];
        }

        /// <summary>The hit's damage, read from the argument itself or from its damage member.</summary>
        private static bool ReadDamage(object arg, out float damage)
        {
            // With no member name set, the argument itself is the number; otherwise that member of
            // it is read. Returns false with damage 0 when the value isn't one of the types
            // IsNumber accepts.
            object value = string.IsNullOrEmpty(GameNames.DamageAmount) ? arg : Reflect.Get(arg, GameNames.DamageAmount);
            damage = IsNumber(value) ? Convert.ToSingle(value) : 0f;
            return IsNumber(value);
        }

        private static object WithDamage(object arg, float damage)
        {
            // A bare number is converted back to the argument's own type, so an int argument given
            // 7.5 becomes 8; otherwise the member is set on the argument object and the same
            // object is returned.
            if (string.IsNullOrEmpty(GameNames.DamageAmount)) return Convert.ChangeType(damage, arg.GetType());
            Reflect.Set(arg, GameNames.DamageAmount, damage);
            return arg;
        }

        private static bool IsNumber(object o)
        {
            // Only these six boxed types count; decimal, byte or ulong values are treated as not a
            // number.
            return o is float || o is int || o is double || o is long || o is short || o is uint;
        }

        /// <summary>
        /// Our own bug stays our bug: a hook that throws is skipped, not fatal, and the game's
        /// method still runs. The first failure of each hook is logged so it can be fixed.
        /// </summary>
        private static void Safe(string hook, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                // Add returns false for a hook name already logged, so later errors from that hook
                // are silent.
                if (_errored.Add(hook)) _log.LogError("Vendetta hook " + hook + " error (shown once): " + e);
            }
        }
    }
}
