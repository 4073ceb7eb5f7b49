/*
 * Runs a host-side vendetta layer on top of the game's own monster AI. Game hooks call the On
 * methods and the damage Modify methods, and Tick drives the timers each frame. OnWaveStarted
 * picks a target player: a returning nemesis first, otherwise the targeting picker. The next
 * fitting spawn then becomes Current through StartVendetta. While Current lives, Tick keeps it on
 * its target, empowers it once, heals it, and runs the mine-entrance wait and the wall-leap
 * countdowns through IGameBridge. A kill starts a timed pass-on to another monster; a downed
 * target starts a revive clock or loses the run; a monster that downed its target is saved to the
 * roster when the wave or run ends or the run is lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vendetta
{
    /// <summary>
    /// Plugin side. Event driven wave logic. The game keeps running its own monster AI the whole time.
    /// </summary>
    public class VendettaDirector
    {
        // Seconds before the monster may leap again.
        private const float LeapCooldownSeconds = 6f;
        // How often the vendetta monster is pushed back onto its target during a wave.
        private const float RetargetInterval = 0.5f;
        // Grace period before the vendetta passes on to another monster.
        private const float PassOnDelaySeconds = 3f;
        // Highest share of damage the armor can take off.
        private const float MaxArmor = 0.75f;
        // How long a diverted monster fights back before resuming its walk.
        private const float FightBackSeconds = 6f;
        // Longest walk to the mine entrance before it counts as stuck.
        private const float MineTravelSeconds = 60f;

        /// <summary>
        /// Every effect on the game goes through this bridge. Its IsHost flag gates the wave,
        /// spawn, downed and Tick entry points.
        /// </summary>
        private readonly IGameBridge _bridge;
        /// <summary>
        /// Invoked at each use rather than cached, so a changed setting takes effect on the next
        /// call.
        /// </summary>
        private readonly Func<VendettaSettings> _settings;
        /// <summary>
        /// One generator feeds both the targeting picker and the name generator, so a seeded Random
        /// makes picks and names repeat together.
        /// </summary>
        private readonly Random _rng;
        private readonly VendettaTargeting _targeting;

        /// <summary>
        /// True from OnWaveStarted until OnWaveEnded or OnRunEnded. Spawns are ignored and pass-ons
        /// are cancelled while it is false.
        /// </summary>
        private bool _waveActive;
        private int _wave;
        /// <summary>
        /// Set by LoseRun and cleared only by OnRunStarted. It stops pass-ons, downed handling and
        /// the King-hunt announcement.
        /// </summary>
        private bool _runLost;
        /// <summary>
        /// Allows one nemesis return per run. StartVendetta sets it whenever it uses a nemesis
        /// record.
        /// </summary>
        private bool _nemesisReturnedThisRun;

        /// <summary>The monster that triumphed over a downed player. Stays until the wave or run ends.</summary>
        private VendettaState _slainGrudge;

        /// <summary>The player chosen for the next spawn.</summary>
        private IGamePlayer _pendingTarget;
        /// <summary>
        /// These pending values describe the vendetta that waits for the next spawn. OnWaveStarted
        /// sets them, or a pass-on that found no monster; StartVendetta consumes and clears them.
        /// </summary>
        private bool _pendingGreed;
        private NemesisRecord _pendingNemesis;
        private float _pendingHits;
        private bool _pendingPassOn;

        /// <summary>Whether this wave is a greed wave.</summary>
        private bool _waveGreed;

        /// <summary>Vendetta monsters slain this wave.</summary>
        private int _vendettaKills;

        /// <summary>Damage dealt this wave, per player.</summary>
        private readonly Dictionary<string, PlayerWaveStats> _accumulating = new Dictionary<string, PlayerWaveStats>();

        /// <summary>Live player list. Referenced, not copied.</summary>
        private IList<IGamePlayer> _players = new List<IGamePlayer>();

        /// <summary>This wave's monster types. A nemesis waits for its own type when the wave has it.</summary>
        private IList<string> _waveTypes = new List<string>();

        /// <summary>Monsters that showed up this wave, in order. Candidates to take the vendetta forward when one falls.</summary>
        private readonly List<IGameMonster> _waveMonsters = new List<IGameMonster>();

        /// <summary>This wave's per player stats. Kept for picking the next target when the old one falls.</summary>
        private IList<PlayerWaveStats> _waveStats = new List<PlayerWaveStats>();

        /// <summary>People this wave's vendettas have already singled out.</summary>
        private readonly HashSet<string> _huntedThisWave = new HashSet<string>();

        /// <summary>Counts down from 3 while waiting on the next monster to spawn. Below zero means not waiting.</summary>
        private float _passOnTimer = -1f;

        /// <summary>Stacks carried into the next monster, scaled down per the settings.</summary>
        private float _passOnHits;

        /// <summary>Who the vendetta was last after. Last resort fallback aim.</summary>
        private string _lastTargetId;

        /// <summary>
        /// Nemesis records. CreateNemesis adds to it, a slain nemesis is removed from it, and a
        /// returning one has its TimesReturned raised.
        /// </summary>
        public NemesisRoster Roster { get; private set; }
        /// <summary>
        /// Set only by StartVendetta. Each hook compares monster and player Ids against this state
        /// to decide whether a call concerns the vendetta.
        /// </summary>
        public VendettaState Current { get; private set; }

        /// <summary>The player being revived against the clock. Null when nobody is down.</summary>
        public IGamePlayer DownedTarget { get; private set; }

        /// <summary>
        /// Set to the revive window when the target goes down. Tick drains it unless ReviveSecured
        /// is true, and at zero or below the run is lost.
        /// </summary>
        public float ReviveRemaining { get; private set; }
        public bool ReviveSecured { get; private set; }

        public event Action<string, string> Announce;          // message, onlyForPlayerId (null = all)
        public event Action<string> Log;
        public event Action RosterChanged;
        public event Action<string, string, bool> VendettaSlain;       // monster name, target name, killed by target

        /// <summary>
        /// A null roster is replaced by a new, empty one. A null rng is replaced by a new Random.
        /// </summary>
        public VendettaDirector(IGameBridge bridge, Func<VendettaSettings> settings, NemesisRoster roster, Random rng = null)
        {
            _bridge = bridge;
            _settings = settings;
            _rng = rng ?? new Random();
            _targeting = new VendettaTargeting(settings, _rng);
            Roster = roster ?? new NemesisRoster();
        }

        /// <summary>
        /// Clears all per-run and per-wave state, including the revive clock. It does not check
        /// IsHost.
        /// </summary>
        public void OnRunStarted()
        {
            _targeting.ResetForNewRun();
            _accumulating.Clear();
            _nemesisReturnedThisRun = false;
            _runLost = false;
            _waveActive = false;
            Current = null;
            _waveTypes = new List<string>();
            _slainGrudge = null;
            ResetWaveVendettas();
            ClearRevive();
        }

        /// <summary>
        /// Clears only the pass-on and per-wave bookkeeping. Current and _pendingTarget are reset
        /// by each caller itself.
        /// </summary>
        private void ResetWaveVendettas()
        {
            _waveMonsters.Clear();
            _huntedThisWave.Clear();
            _vendettaKills = 0;
            _passOnTimer = -1f;
            _passOnHits = 0f;
            _pendingHits = 0f;
            _pendingPassOn = false;
            _lastTargetId = null;
        }

        // ================= Wave lifecycle =================

        /// <summary>
        /// players: the session's players, any count.
        /// monsterTypes: the wave's monster types, for carry over nemeses.
        /// Only alive players are considered. Nobody living, no vendetta this wave.
        /// </summary>
        public void OnWaveStarted(int waveNumber, IList<IGamePlayer> players, IList<string> monsterTypes = null)
        {
            if (!_bridge.IsHost) return; // host only

            var settings = _settings();
            // A null list becomes an empty one, so the Where calls below never see null.
            _players = players ?? new List<IGamePlayer>();

            // Joining mid wave must not roll a second vendetta.
            bool midWave = _waveActive && (Current != null && Current.Monster.IsAlive || _passOnTimer >= 0f || _pendingPassOn);

            // midWave is true when a wave is active and any of three holds: Current is alive, a
            // pass-on countdown runs, or a pass-on waits for a spawn. In that case no new vendetta
            // is rolled. The slain grudge is still flushed into a nemesis, and the wave number and
            // types are refreshed before returning.
            FlushSlainGrudge();
            _waveActive = true;
            _wave = waveNumber;
            _waveTypes = monsterTypes ?? new List<string>();
            if (midWave) return;

            Current = null;
            ResetWaveVendettas();

            // Downed players are neither targets nor part of the stats.
            var alive = _players.Where(p => !p.IsDowned).ToList();

            var stats = alive.Select(p =>
            {
                // Damage and ore come from everything recorded since the last clear, which spans
                // the previous wave. A player with no entry gets zero.
                _accumulating.TryGetValue(p.Id, out var acc);
                return new PlayerWaveStats
                {
                    PlayerId = p.Id,
                    DisplayName = p.Name,
                    DamageDealt = acc != null ? acc.DamageDealt : 0f,
                    OreMined = acc != null ? acc.OreMined : 0f
                };
            }).ToList();
            // Counting restarts at zero for this wave. _waveStats keeps the snapshot for
            // PickNextTarget.
            _accumulating.Clear();
            _waveStats = stats;

            _pendingTarget = null;
            _pendingNemesis = null;
            _pendingGreed = _waveGreed = false;

            // With nobody alive, _pendingTarget stays null, so OnMonsterSpawned starts nothing
            // this wave.
            if (alive.Count == 0) return;

            // Nemesis: once per run, when one of its grudge holders is alive.
            if (settings.NemesisEnabled && !_nemesisReturnedThisRun && waveNumber >= settings.NemesisEarliestWave)
            {
                // The returned record's TargetPlayerId is looked up among the living players. The
                // early return skips the normal pick, so a nemesis wave is never a greed wave.
                var nem = Roster.FindForPlayers(alive.Select(p => p.Id), null);
                if (nem != null)
                {
                    _pendingNemesis = nem;
                    _pendingTarget = alive.First(p => p.Id == nem.TargetPlayerId);
                    return;
                }
            }

            // The greed flag is stored twice. The pending copy is consumed by the first spawn;
            // _waveGreed is kept for later pass-ons.
            var pick = _targeting.Pick(waveNumber, stats);
            _pendingTarget = alive.First(p => p.Id == pick.Target.PlayerId);
            _pendingGreed = pick.IsGreedWave;
            _waveGreed = pick.IsGreedWave;
        }

        /// <summary>
        /// Fires every time a monster spawns. The first fitting monster after a target is chosen becomes the vendetta monster.
        /// </summary>
        public void OnMonsterSpawned(IGameMonster monster)
        {
            if (!_bridge.IsHost || !_waveActive || monster == null) return;       // host only
            // Mine monsters are neither recorded as pass-on candidates nor chosen.
            if (monster.Zone == Zone.Mine) return;                                // mine monsters are never vendetta

            // Deduplicated by Id, so a repeated spawn event does not add a second candidate.
            if (!_waveMonsters.Any(m => m.Id == monster.Id)) _waveMonsters.Add(monster);

            // Spawns after the vendetta has begun are still recorded above as pass-on candidates.
            if (Current != null || _pendingTarget == null) return;                // one vendetta at a time

            // A nemesis only appears as its own monster type. Other hits wait for that type to show up.
            var nem = _pendingNemesis;
            // Suppose the nemesis is type A and the wave lists A and B. Spawns of B are skipped
            // until an A appears. If the wave lists only B, the first B takes the nemesis, so it
            // still returns.
            if (nem != null && _waveTypes.Contains(nem.MonsterType) && monster.TypeName != nem.MonsterType)
                return;

            // Carried hits and the pass-on flag travel with the pending target, so a deferred
            // pass-on keeps its stacks and its message.
            StartVendetta(monster, _pendingTarget, _pendingGreed, nem, _pendingHits, _pendingPassOn);
        }

        /// <summary>
        /// With a nemesis source, the name, the perk and the starting hits come from the record and
        /// carriedHits is ignored. Otherwise a fresh name is generated.
        /// </summary>
        private void StartVendetta(IGameMonster monster, IGamePlayer target, bool greed,
            NemesisRecord nemesisSource, float carriedHits, bool passedOn)
        {
            var st = new VendettaState
            {
                Monster = monster,
                Target = target,
                IsGreedWave = greed,
                IsNemesis = nemesisSource != null,
                SourceRecord = nemesisSource,
                Perk = nemesisSource != null ? nemesisSource.Perk : NemesisPerk.None,
                MonsterName = nemesisSource != null ? nemesisSource.MonsterName : MonsterNames.Generate(_rng),
                Stacks = new VendettaStacks(_settings, nemesisSource != null ? nemesisSource.CarriedHits : carriedHits),
                Regen = new VendettaRegen(_settings),
                PassedOn = passedOn
            };
            // Clearing the pending values stops the next spawn from starting a second vendetta.
            // The target is added to _huntedThisWave so PickNext can see who was already hunted.
            Current = st;
            _pendingTarget = null;
            _pendingNemesis = null;
            _pendingHits = 0f;
            _pendingPassOn = false;
            _huntedThisWave.Add(target.Id);

            if (nemesisSource != null)
            {
                // The record's TimesReturned is raised and RosterChanged is signalled, because the
                // record's state changed.
                nemesisSource.TimesReturned++;
                _nemesisReturnedThisRun = true;
                RaiseRosterChanged();
                // Each start sends two messages: one only to the target, and one to everyone,
                // since null means all players.
                Say($"{st.MonsterName} has returned for you. ({NemesisRecord.PerkLabel(nemesisSource.Perk)})", target.Id);
                Say($"Nemesis! {st.MonsterName} is back for {target.Name}.", null);
            }
            else if (passedOn)
            {
                Say($"{st.MonsterName} takes up the vendetta against you!", target.Id);
                Say($"{st.MonsterName} takes up the vendetta against {target.Name}!", null);
            }
            else
            {
                Say($"{st.MonsterName} has sworn a vendetta against you!", target.Id);
                Say($"{st.MonsterName} hunts {target.Name}{(st.IsGreedWave ? " (Greed)" : "")}.", null);
            }
            // Pushes the attack interval for the starting step, unless LastAppliedStep already
            // equals it.
            ApplyAttackInterval(st);

            // Setting the timer to 0 rather than a negative value means the first TickMines drives
            // it below zero. The walk to the entrance then begins without the follow delay.
            if (st.IsGreedWave && target.Zone == Zone.Mine)
            {
                // Already in the mine when it spawns, so the wait starts straight away.
                st.MineChaseTimer = 0f;
            }
        }

        /// <summary>
        /// The escape check runs before FlushSlainGrudge and before Current is cleared, because
        /// both need the ending wave's state.
        /// </summary>
        public void OnWaveEnded()
        {
            if (!_bridge.IsHost) return; // host only
            // A monster that downed its target and outlived the wave escapes as a nemesis.
            if (Current != null && Current.DownedItsTarget && Current.Monster.IsAlive)
                CreateNemesis(Current, verb: "escaped");
            FlushSlainGrudge();
            Current = null;
            _waveActive = false;
            _pendingTarget = null;
            ResetWaveVendettas();
        }

        /// <summary>
        /// Same teardown as the end of a wave, with the verb "triumphed", and it also clears the
        /// revive clock. It has no IsHost check.
        /// </summary>
        public void OnRunEnded()
        {
            if (Current != null && Current.DownedItsTarget && Current.Monster.IsAlive)
                CreateNemesis(Current, verb: "triumphed");
            FlushSlainGrudge();
            Current = null;
            _waveActive = false;
            _pendingTarget = null;
            ResetWaveVendettas();
            ClearRevive();
        }

        // ================= Damage tracking =================

        public void RecordDamageDealt(IGamePlayer player, float amount)
        {
            // Null players and zero or negative amounts are ignored, so only real damage enters
            // the target stats.
            if (player == null || amount <= 0f) return;
            Acc(player).DamageDealt += amount;
        }

        /// <summary>
        /// Ore goes into the same per-player entry as damage and is read when the next wave starts.
        /// </summary>
        public void RecordOreMined(IGamePlayer player, float amount)
        {
            if (player == null || amount <= 0f) return;
            Acc(player).OreMined += amount;
        }

        // ================= The vendetta itself (called from patches, host only) =================

        /// <summary>
        /// Stacked damage against the target, scaled to the target's max health.
        /// Blocked hits keep the base damage.
        /// </summary>
        public float ModifyHitDamage(IGameMonster monster, IGamePlayer player, bool blocked, float baseDamage)
        {
            // Only a hit by the Current monster on its own target is changed. Every other hit
            // returns baseDamage as is.
            var st = Current;
            if (st == null || monster == null || player == null
                || monster.Id != st.Monster.Id || player.Id != st.Target.Id)
                return baseDamage;

            // An unblocked hit's base damage is discarded and replaced by the stack damage, which
            // is computed from the target's max health.
            return blocked ? baseDamage : st.Stacks.DamageAgainst(player.MaxHealth, false);
        }

        /// <summary>
        /// Hits on the vendetta monster: hits by anyone but the target are reduced,
        /// and armor grows with each step.
        /// </summary>
        public float ModifyDamageToMonster(IGameMonster monster, IGamePlayer byPlayer, float amount)
        {
            // Only the Current monster's incoming damage is changed, and only for positive
            // amounts.
            var st = Current;
            if (st == null || monster == null || monster.Id != st.Monster.Id || amount <= 0f) return amount;

            var s = _settings();
            float m = 1f;
            // A null attacker counts as someone other than the target. With OthersDamagePercent
            // 50, their hits are halved.
            if (byPlayer == null || byPlayer.Id != st.Target.Id)
                m *= Clamp(s.OthersDamagePercent, 0f, 100f) / 100f;

            // Armor is the percent per step times the current step, capped at MaxArmor. With 10
            // per step at step 3, armor is 0.3; with 50 percent for others, 100 damage becomes 100
            // × 0.5 × 0.7 = 35. At step 10, armor is capped at 0.75, so 25 percent still gets
            // through.
            m *= 1f - Clamp(s.ArmorPerStepPercent / 100f * st.Stacks.Step, 0f, MaxArmor);
            return amount * m;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Only the Current monster landing a hit on its own target adds stacks. The blocked flag
        /// is passed on to the stacks.
        /// </summary>
        public void OnHitLanded(IGameMonster monster, IGamePlayer player, bool blocked)
        {
            var st = Current;
            if (st == null || monster == null || player == null
                || monster.Id != st.Monster.Id || player.Id != st.Target.Id)
                return;

            Grow(st, () => st.Stacks.RegisterHitOnTarget(blocked));
        }

        /// <summary>
        /// Applies a hit, faster attacks when a step is gained, one announcement when it hits max.
        /// </summary>
        private void Grow(VendettaState st, Action add)
        {
            // wasMax is read before the hit is added, so the fury message fires once, on the
            // crossing. With MaxHits 10, going from 9 to 10 announces and going from 10 to 11 does
            // not.
            bool wasMax = st.Stacks.Hits >= _settings().MaxHits;
            add();
            // Safe to call on every hit, because the bridge is only called when the step changes.
            ApplyAttackInterval(st);
            if (!wasMax && st.Stacks.Hits >= _settings().MaxHits)
                Say($"{st.MonsterName} is in a full fury!", null);
        }

        public void OnMonsterDamaged(IGameMonster monster, IGamePlayer byPlayer, float amount)
        {
            // Damage to any monster counts toward the player's stats, not just damage to the
            // vendetta monster.
            RecordDamageDealt(byPlayer, amount);

            var st = Current;
            if (st == null || monster == null || monster.Id != st.Monster.Id) return;

            // The regen is notified of each hit by a player on the vendetta monster.
            st.Regen.OnDamagedByPlayer();

            // A diverted monster fights back while it waits, but its chase on the target stays.
            if (st.WaitingAtMine && !st.ArrivedAtMine && byPlayer != null && byPlayer.Id != st.Target.Id)
            {
                // TickMines counts this down. When it runs out, RetargetTimer is zeroed, which
                // sends the monster back to its wait point or target.
                st.FightBackRemaining = FightBackSeconds;
                _bridge.ForceTarget(monster, byPlayer);
            }
        }

        /// <summary>
        /// Also called from Tick with a null killer when the monster dies without this event.
        /// Clearing Current below stops a second call from counting the same death twice.
        /// </summary>
        public void OnMonsterKilled(IGameMonster monster, IGamePlayer killer)
        {
            var st = Current;
            if (st == null || monster == null || monster.Id != st.Monster.Id) return; // vendetta only

            var s = _settings();

            bool targetKilledIt = killer != null && killer.Id == st.Target.Id;
            // The stacks at the moment of death decide whether the group bonus is paid.
            bool beforeMax = st.Stacks.Hits < s.MaxHits;

            // Bonuses are paid only for the first vendetta monster slain this wave.
            bool firstKill = _vendettaKills == 0;
            // Incremented before the bonuses are computed. Vendetta monsters that die later in the
            // wave, such as pass-on ones, get zero bonuses.
            _vendettaKills++;
            int killBonus = firstKill ? s.RewardOnWave(s.TargetKillBonusOre, _wave) : 0;
            int groupBonus = firstKill ? s.RewardOnWave(s.GroupKillBonusOre, _wave) : 0;

            if (targetKilledIt && killBonus > 0)
            {
                _bridge.GrantOre(st.Target, killBonus);
                Say($"{st.Target.Name} avenged themselves against {st.MonsterName}! (+{killBonus} ore)", null);
            }
            else if (targetKilledIt)
            {
                Say($"{st.Target.Name} avenged themselves against {st.MonsterName}!", null);
            }
            else
            {
                Say($"{st.MonsterName} has fallen.", null);
            }

            // The group bonus goes to every player in the session list, downed ones included.
            if (beforeMax && groupBonus > 0)
            {
                foreach (var p in _players)
                    _bridge.GrantOre(p, groupBonus);
                Say($"Slain before its full fury: +{groupBonus} ore each.", null);
            }

            // A slain nemesis that the roster held ends its grudge. Otherwise, a monster that had
            // downed its target is kept to be saved as a nemesis under a new name.
            if (st.IsNemesis && Roster.Remove(st.MonsterName))
            {
                Say($"{st.MonsterName}'s grudge is ended.", null);
                RaiseRosterChanged();
            }
            else if (st.DownedItsTarget)
            {
                _slainGrudge = st; // another monster takes up this grudge when the wave or run ends
            }

            // Raised while st still holds the names, just before Current is cleared.
            VendettaSlain?.Invoke(st.MonsterName, st.Target.Name, targetKilledIt);
            Current = null;

            // With 8 hits and PassOnStackPercent 50, 4 hits are carried and the countdown starts
            // at 3 seconds. The old target is remembered as a last-resort fallback.
            if (s.PassOnEnabled && _waveActive && !_runLost)
            {
                _passOnHits = st.Stacks.Hits * Clamp(s.PassOnStackPercent, 0f, 100f) / 100f;
                _passOnTimer = PassOnDelaySeconds;
                _lastTargetId = st.Target.Id;
            }
        }

        /// <summary>After the grace period, hand the vendetta to another monster of this wave.</summary>
        private void TickPassOn(float dt)
        {
            // A negative value is the idle sentinel.
            if (_passOnTimer < 0f) return;
            if (!_waveActive || _runLost) { _passOnTimer = -1f; return; }

            _passOnTimer -= dt;
            if (_passOnTimer > 0f) return;
            // One-shot: the timer goes back to idle before the handover, whatever the outcome.
            _passOnTimer = -1f;

            var alive = _players.Where(p => !p.IsDowned).ToList();
            // If nobody is alive, the pass-on is dropped outright and nothing is left pending.
            if (alive.Count == 0) return;

            var next = PickNextTarget(alive);

            // Dead monsters, including the one just slain, are pruned. Mine monsters are skipped.
            // Non-bosses sort first, then highest max health, then nearest to the new target: with
            // non-bosses of 300 and 500 HP and a 2000 HP boss, the 500 HP monster takes the
            // vendetta.
            _waveMonsters.RemoveAll(m => !m.IsAlive);
            var monster = _waveMonsters
                .Where(m => m.Zone != Zone.Mine)
                .OrderBy(m => m.IsBoss ? 1 : 0).ThenByDescending(m => m.MaxHealth).ThenBy(m => Vec3.Distance(m.Position, next.Position))
                .FirstOrDefault();

            // The pending values set here make OnMonsterSpawned start the vendetta with the
            // carried hits and the pass-on message. They also make OnWaveStarted treat a rejoin as
            // mid-wave.
            if (monster == null)
            {
                // Nobody left to take it now. Carried over to the next monster that spawns.
                _pendingTarget = next;
                _pendingGreed = _waveGreed;
                _pendingNemesis = null;
                _pendingHits = _passOnHits;
                _pendingPassOn = true;
                RaiseLog($"Vendetta passes on to the next monster to spawn -> {next.Name}, carried {_passOnHits:0.#} hits");
                return;
            }

            RaiseLog($"Vendetta passes on: {monster.TypeName} (max HP {monster.MaxHealth:0}) -> {next.Name}, carried {_passOnHits:0.#} hits");
            // No nemesis source, so a passed-on vendetta never counts as a nemesis return.
            StartVendetta(monster, next, _waveGreed, nemesisSource: null, carriedHits: _passOnHits, passedOn: true);
        }

        /// <summary>
        /// Who the vendetta passes on to, picked from this wave's stats.
        /// </summary>
        private IGamePlayer PickNextTarget(List<IGamePlayer> alive)
        {
            // Damage comes from this wave's live counters. Ore comes from the snapshot taken at
            // wave start, and a player missing from it gets zero ore.
            var stats = alive.Select(p =>
            {
                _accumulating.TryGetValue(p.Id, out var acc);
                var live = _waveStats.FirstOrDefault(w => w.PlayerId == p.Id);
                return new PlayerWaveStats
                {
                    PlayerId = p.Id,
                    DisplayName = p.Name,
                    DamageDealt = acc != null ? acc.DamageDealt : 0f,
                    OreMined = live != null ? live.OreMined : 0f
                };
            }).ToList();

            // The hunted set and the last target go to the picker, and the chosen Id is matched
            // back to a living player.
            var pick = _targeting.PickNext(_waveGreed, stats, _huntedThisWave, _lastTargetId);
            return alive.First(p => p.Id == pick.PlayerId);
        }

        private void RaiseLog(string text) => Log?.Invoke(text);

        /// <summary>Scales the vendetta monsters HP and size once.</summary>
        private void Empower(VendettaState st, VendettaSettings s)
        {
            // Marked first, so Tick calls this exactly once for each vendetta state.
            st.Empowered = true;
            bool boss = st.Monster.IsBoss;
            // Elite bosses already carry high HP. Skip the multiplier.
            float hp = boss ? 1f : Math.Max(1f, s.HealthMultiplier);
            float size = 1.15f;

            if (st.IsNemesis)
            {
                size = 1.30f;
                hp *= st.Perk == NemesisPerk.ThickHide ? 1.5f : 1.2f;
            }

            // MaxHealth is read before and again after the bridge call, so the log shows the
            // actual change.
            float before = st.Monster.MaxHealth;
            _bridge.Empower(st.Monster, size, hp);
            RaiseLog($"Vendetta monster {st.Monster.TypeName}{(boss ? " (elite boss: no HP bonus)" : "")}: max HP " + before.ToString("0")
                + " -> " + st.Monster.MaxHealth.ToString("0") + " (x" + hp.ToString("0.##") + "), size x" + size.ToString("0.##"));
        }

        // ================= Revive =================

        /// <summary>
        /// The vendetta's target going down starts the revive clock, or loses the run at once
        /// when the loss mode is instant.
        /// </summary>
        public void OnPlayerDowned(IGamePlayer player, IGameMonster byMonster)
        {
            // Only the Current target going down matters. Once the run is lost, further downs are
            // ignored.
            var st = Current;
            if (!_bridge.IsHost || st == null || player == null
                || player.Id != st.Target.Id || _runLost) return; // a different player or no vendetta: nothing to save or lose

            // Only a down by the vendetta monster itself marks it for nemesis status. The zone is
            // stored for the perk in CreateNemesis. A down by any other cause still runs the
            // revive or loss logic below.
            if (byMonster != null && byMonster.Id == st.Monster.Id)
            {
                st.DownedItsTarget = true;
                st.KillZone = player.Zone;
            }

            var s = _settings();
            if (s.Loss == LossMode.InstantLoss)
            {
                // The nemesis is saved before LoseRun, while Current is still set.
                if (st.DownedItsTarget) CreateNemesis(st, verb: "triumphed");
                LoseRun($"{player.Name} has fallen. The stronghold is lost.");
                return;
            }

            // The clock starts at the full window. Tick drains it and OnRevivePlaced freezes it.
            DownedTarget = player;
            ReviveSecured = false;
            ReviveRemaining = s.ReviveWindowSeconds;
            Say($"{player.Name} is down! Revive them within {(int)s.ReviveWindowSeconds}s or the stronghold falls!", null);
        }

        public void OnRevivePlaced(IGamePlayer player)
        {
            // The ReviveSecured check keeps a repeated placement from announcing twice.
            if (DownedTarget == null || player == null || player.Id != DownedTarget.Id || ReviveSecured) return; // only the downed target's revive stops the clock
            ReviveSecured = true;
            Say($"{player.Name} is being revived. The clock is stopped!", null);
        }

        public void OnPlayerRevived(IGamePlayer player)
        {
            // Clearing the revive state also ends any frozen clock.
            if (DownedTarget == null || player == null || player.Id != DownedTarget.Id) return; // only the downed player's revive counts
            Say($"{player.Name} is back on their feet!", null);
            ClearRevive();
        }

        // ================= Update loop (host only, unscaled time) =================

        public void Tick(float dt)
        {
            // Clients and zero or negative frame times do nothing.
            if (!_bridge.IsHost || dt <= 0f) return;

            var s = _settings();
            // The bridge is ticked before any vendetta logic reads its state.
            _bridge.Tick(dt);

            // The revive clock runs whether or not a vendetta monster is still alive.
            if (DownedTarget != null && !ReviveSecured && !_runLost)
            {
                ReviveRemaining -= dt;
                if (ReviveRemaining <= 0f)
                {
                    // The nemesis is created before LoseRun, and the return skips the rest of the
                    // frame.
                    if (Current != null && Current.DownedItsTarget) CreateNemesis(Current, verb: "triumphed");
                    LoseRun($"{DownedTarget.Name} was not saved. The stronghold is lost.");
                    return;
                }
            }

            var st = Current;
            // Pass-on countdowns only advance while no vendetta is active.
            if (st == null)
            {
                TickPassOn(dt);
                return;
            }

            // Catches a death that arrived without OnMonsterKilled, and credits no killer.
            if (!st.Monster.IsAlive)
            {
                OnMonsterKilled(st.Monster, null);
                return;
            }

            if (!st.Empowered) Empower(st, s);

            var target = st.Target;
            var monster = st.Monster;

            // Orders are throttled to every 0.5 seconds. Setting RetargetTimer to 0 elsewhere
            // forces a fresh order on the next tick.
            st.RetargetTimer -= dt;
            if (st.RetargetTimer <= 0f)
            {
                if (target.IsDowned)
                    _bridge.HuntKing(monster);
                else if (st.WaitingAtMine && st.HasWaitPoint)
                    _bridge.Guard(monster, st.WaitPoint, st.FightsAtMine);
                else
                    _bridge.ForceTarget(monster, target);

                // A downed target resets the attack speed to the base interval. Otherwise the
                // interval follows the stacks.
                _bridge.SetAttackInterval(monster, target.IsDowned ? s.BaseAttackInterval : st.Stacks.CurrentAttackInterval);
                st.RetargetTimer = RetargetInterval;
            }

            // The heal amount comes from the regen, given the frame time and the monster's max
            // health. Zero means no heal call.
            float heal = st.Regen.Tick(dt, monster.MaxHealth);
            if (heal > 0f) _bridge.Heal(monster, heal);

            // Reset each frame. Only ReadyAtWall sets it again, and the check at the end uses it
            // to drop a stale wall point.
            st.AtWallOnly = false;

            // Drop a held goal the moment the King falls or is revived. Only on the change, not every tick.
            if (target.IsDowned != st.HuntingKing) SwitchKingHunt(st, target.IsDowned);

            // While a leap is in flight, the mine and leap logic pause, so nothing interrupts the
            // jump.
            if (!_bridge.IsLeaping(monster))
            {
                // No mine wait while hunting the King.
                if (!st.HuntingKing) TickMines(st, s, dt);
                TickWallLeap(st, s, dt);
            }

            // Every part above sets this only when it means to. Clear it here so no path has to remember.
            if (!st.AtWallOnly) st.HasWallPoint = false;
        }

        /// <summary>
        /// The courtyard counts as up along with the wall. The outside and the mine do not.
        /// </summary>
        private static bool IsUp(Zone z) => z == Zone.Wall || z == Zone.Courtyard;

        /// <summary>
        /// Each switch clears the shelter flag, cancels any telegraphed leap and forces a retarget.
        /// Starting the King hunt also ends the mine wait and hands the monster back to the game.
        /// </summary>
        private void SwitchKingHunt(VendettaState st, bool start)
        {
            st.HuntingKing = start;
            st.Sheltered = false;
            st.RetargetTimer = 0f;
            CancelLeap(st);
            if (start)
            {
                StopWaiting(st, handBackToGame: true);
                if (!_runLost) Say($"{st.MonsterName} turns on the King!", null);
            }
            else
            {
                Say($"{st.MonsterName} hunts {st.Target.Name} again!", null);
            }
        }

        /// <summary>
        /// True once a monster outside the wall, unable to walk to the goal, has reached its wall point.
        /// </summary>
        private bool ReadyAtWall(VendettaState st, Vec3 goal)
        {
            // Returns false inside the wall or whenever the monster can walk to the goal. In those
            // cases no wall point is cached this frame.
            if (st.Monster.Zone != Zone.Outside || _bridge.CanWalkTo(st.Monster, goal))
                return false; // not outside, or it can simply walk there

            if (!st.HasWallPoint && !_bridge.TryFindWallPoint(st.Monster, out st.WallPoint))
                return _bridge.NeedsLeapTo(st.Monster, goal); // no wall point found, so fall back on the bridge's own check

            // A cached wall point survives only while this is called every tick. Otherwise Tick
            // clears HasWallPoint.
            st.HasWallPoint = true;
            st.AtWallOnly = true;
            st.WallGoal = goal;
            return _bridge.HasReached(st.Monster, st.WallPoint);
        }

        /// <summary>
        /// Outside the wall it waits until it has reached a wall point. Elsewhere the bridge
        /// decides whether a leap is needed.
        /// </summary>
        private bool WantsLeapTo(VendettaState st, Vec3 goal)
        {
            return st.Monster.Zone != Zone.Outside ? _bridge.NeedsLeapTo(st.Monster, goal) : ReadyAtWall(st, goal);
        }

        /// <summary>
        /// Whether the monster should leap at its target. Never into the mine. A monster outside the wall
        /// with its target in the courtyard leaps only when it cannot hit them and has reached the wall.
        /// Otherwise it leaps when either of them is up and the bridge says a leap is needed.
        /// </summary>
        private bool WantsLeap(VendettaState st, VendettaSettings s)
        {
            // Leaps are off when the setting disables them, and a target in the mine is never
            // leapt at.
            var t = st.Target.Zone;
            if (!s.WallJumpEnabled || t == Zone.Mine) return false;

            // A monster outside with its target in the courtyard leaps only when it cannot hit
            // them from where it stands.
            if (t == Zone.Courtyard && st.Monster.Zone == Zone.Outside)
                return !_bridge.CanHit(st.Monster, st.Target) && ReadyAtWall(st, st.Target.Position);

            return (IsUp(t) || IsUp(st.Monster.Zone)) && _bridge.NeedsLeap(st.Monster, st.Target);
        }

        private void TickWallLeap(VendettaState st, VendettaSettings s, float dt)
        {
            // The cooldown keeps falling during a telegraph, so it can run out before the next
            // leap is wanted.
            if (st.LeapCooldown > 0f) st.LeapCooldown -= dt;

            // Counting down to a jump. Nothing else happens until it lands or gets called off.
            if (st.TelegraphRemaining > 0f)
            {
                st.TelegraphRemaining -= dt;
                if (st.TelegraphRemaining <= 0f) Jump(st);
                return;
            }

            // While hunting the King, the leap aims at the King's position and no shelter grace
            // applies.
            if (st.HuntingKing)
            {
                if (s.WallJumpEnabled && _bridge.TryFindKing(out var throne)
                    && WantsLeapTo(st, throne) && st.LeapCooldown <= 0f)
                    StartLeap(st, s, LeapGoal.King, " is about to leap at the King!", null);
                return;
            }

            var t = st.Target.Zone;
            // WantsLeap runs before StillSheltered, which may cache a wall point and drain the
            // grace.
            bool wants = WantsLeap(st, s);

            // A leap stays off while the target is still safely inside the wall.
            if (StillSheltered(st, s, wants, dt) || !wants || st.LeapCooldown > 0f) return;

            // The warning depends on where each of them is.
            var from = st.Monster.Zone;
            // Target outside → "leap down after you". Monster on the wall or in the courtyard →
            // "leap at you". Target on the wall → "onto the wall". Otherwise the target is in the
            // courtyard → "over the wall".
            var msg = !IsUp(t) ? " is about to leap down after you!"
                : IsUp(from) ? " is about to leap at you!"
                : t == Zone.Wall ? " is about to leap onto the wall!"
                : " is about to leap over the wall!";
            StartLeap(st, s, LeapGoal.Dwarf, msg, st.Target.Id);
        }

        private void StartLeap(VendettaState st, VendettaSettings s, LeapGoal goal, string message, string onlyFor)
        {
            // With 2 seconds of telegraph, a WallBreaker gets 1 second. The 0.05 floor keeps
            // TelegraphRemaining positive, so TickWallLeap still runs the countdown.
            float window = s.WallJumpTelegraphSeconds * (st.Perk == NemesisPerk.WallBreaker ? 0.5f : 1f);
            st.TelegraphRemaining = Math.Max(0.05f, window);
            st.LeapGoal = goal;
            _bridge.PlayTelegraph(st.Monster, st.TelegraphRemaining);
            Say($"{st.MonsterName}{message}", onlyFor);
        }

        /// <summary>
        /// Attempts the jump once the countdown ends. A refused leap is retried shortly. With nowhere
        /// to land the telegraph is called off. Either way the cooldown then starts over.
        /// </summary>
        private void Jump(VendettaState st)
        {
            // Starts at the wait point, because a mine leap has no landing search. The King and
            // target cases overwrite it through TryFindLanding.
            var goal = st.WaitPoint;
            bool ok =
                st.LeapGoal == LeapGoal.Mine
                    ? st.WaitingAtMine && st.HasWaitPoint && !st.ArrivedAtMine
                : st.LeapGoal == LeapGoal.King
                    ? _bridge.TryFindKing(out var throne) && _bridge.TryFindLanding(st.Monster, throne, out goal)
                : (st.Target.Zone != Zone.Mine && (IsUp(st.Target.Zone) || IsUp(st.Monster.Zone))
                    && _bridge.TryFindLanding(st.Monster, st.Target.Position, out goal));

            // A possible leap that the bridge refused is retried in 0.1 seconds, with no cooldown
            // and the goal kept.
            if (ok && !_bridge.Leap(st.Monster, goal))
            {
                st.TelegraphRemaining = 0.1f;
                return;
            }
            // With no valid goal, the telegraph is called off. The goal resets to Dwarf and the 6
            // second cooldown starts, as it does after a real leap.
            if (!ok) _bridge.CancelTelegraph(st.Monster);
            st.LeapGoal = LeapGoal.Dwarf;

            st.LeapCooldown = LeapCooldownSeconds;
        }

        /// <summary>
        /// The bridge's telegraph is cancelled only if one is actually running.
        /// </summary>
        private void CancelLeap(VendettaState st)
        {
            if (st.TelegraphRemaining > 0f) _bridge.CancelTelegraph(st.Monster);
            st.TelegraphRemaining = 0f;
            st.LeapGoal = LeapGoal.Dwarf;
        }

        /// <summary>
        /// Keeps a target in the courtyard protected from a monster outside the wall for a grace period.
        /// The grace refills while the target is on the wall or outside, and drains while the monster
        /// outside wants to leap at the target in the courtyard.
        /// </summary>
        private bool StillSheltered(VendettaState st, VendettaSettings s, bool wants, float dt)
        {
            // Cleared each call. It is true only while the grace is draining this frame.
            st.Sheltered = false;
            // The grace depends on the wave, and a stored value above it or below zero is reset to
            // it.
            float grace = s.CourtyardSafeOnWave(_wave);

            // A new wave can change the grace period mid run.
            if (st.ShelterRemaining < 0f || st.ShelterRemaining > grace) st.ShelterRemaining = grace;

            var t = st.Target.Zone;

            if (t == Zone.Wall || t == Zone.Outside)
            {
                // On the wall or outside, the grace refills at real time up to the cap. Above 6
                // seconds the late warning re-arms; at full grace the first message re-arms.
                st.ShelterRemaining = Math.Min(grace, st.ShelterRemaining + dt);
                if (st.ShelterRemaining > 6f) st.ShelterWarned = false;
                if (st.ShelterRemaining >= grace) st.ShelterAnnounced = false;
            }

            // The grace drains only while the monster is outside, wants to leap, and the target is
            // in the courtyard. Once the grace is empty the leap goes ahead.
            if (!wants || t != Zone.Courtyard || st.Monster.Zone != Zone.Outside || st.ShelterRemaining <= 0f)
                return false;

            st.ShelterRemaining = Math.Max(0f, st.ShelterRemaining - dt);
            st.Sheltered = true;

            // With a grace of 10, the first draining frame sends the shelter message. The warning
            // comes once the grace has drained to 5 seconds or less. With a grace of 7 or less
            // there is no warning.
            if (!st.ShelterAnnounced)
            {
                st.ShelterAnnounced = true;
                Say($"The wall shelters you, but {st.MonsterName} won't wait for long...", st.Target.Id);
            }
            else if (!st.ShelterWarned && st.ShelterRemaining <= 5f && grace > 7f)
            {
                // Short grace periods are too brief to be worth the noise.
                st.ShelterWarned = true;
                Say($"{st.MonsterName} is looking for a way over the wall!", st.Target.Id);
            }
            return true;
        }

        /// <summary>
        /// The follow behavior. Once the target digs, the monster waits at the entrance. The wait accumulates stacks.
        /// A TunnelStalker nemesis follows and grows at twice the speed.
        /// </summary>
        private void TickMines(VendettaState st, VendettaSettings s, float dt)
        {
            // Once the target is out of the mine, or mine behavior is off, the wait ends. The "has
            // been waiting" taunt is sent only if it had already arrived. The monster is released
            // to the game only when mines are off; otherwise the next retarget puts it back on the
            // target.
            if (s.Mines == MineBehavior.Off || st.Target.Zone != Zone.Mine)
            {
                if (st.WaitingAtMine && st.ArrivedAtMine)
                    Say($"{st.MonsterName} has been waiting for you...", st.Target.Id);
                if (st.LeapGoal == LeapGoal.Mine) CancelLeap(st);
                StopWaiting(st, handBackToGame: s.Mines == MineBehavior.Off);
                return;
            }

            // TunnelStalker doubles the speed of the follow delay, the travel clock and the wait
            // growth.
            float follow = st.Perk == NemesisPerk.TunnelStalker ? 2f : 1f;

            if (!st.WaitingAtMine)
            {
                // A negative value means the delay has not started yet. A 10 second delay becomes
                // 5 seconds for a TunnelStalker.
                if (st.MineChaseTimer < 0f) st.MineChaseTimer = s.MineFollowDelaySeconds / follow;
                st.MineChaseTimer -= dt;
                if (st.MineChaseTimer > 0f) return;

                // The follow delay has run out, so head for the entrance.
                st.WaitingAtMine = true;
                st.MineWaitTimer = 0f;
                st.MineTravelTime = 0f;
                st.RetargetTimer = 0f;
                // Zeroing RetargetTimer makes the next Tick send the guard order to the wait
                // point.
                st.HasWaitPoint = _bridge.TryFindMineEntrance(out st.WaitPoint);

                // With no entrance found, it counts as arrived where it stands and grows from
                // there.
                if (!st.HasWaitPoint) { ArriveAtMine(st); return; } // nowhere better to wait than already where it is
                if (!IsThere(st)) Say($"{st.MonsterName} is coming to the mine entrance for you!", st.Target.Id);
                return;
            }

            if (!st.ArrivedAtMine)
            {
                // Arrival is within 3 units of the wait point. A fight-back in progress is
                // cancelled on arrival.
                if (IsThere(st))
                {
                    st.FightBackRemaining = 0f;
                    ArriveAtMine(st);
                    return;
                }

                // A diverted monster fights back for a while before resuming its walk.
                if (st.FightBackRemaining > 0f)
                {
                    st.FightBackRemaining -= dt;
                    if (st.FightBackRemaining <= 0f) st.RetargetTimer = 0f; // put it straight back on its target
                    return;
                }

                // Safety: a wall the game's map cannot reach must not hold the monster forever.
                st.MineTravelTime += dt * follow;
                // Travel time grows at the follow rate, so a TunnelStalker counts as stuck after
                // 30 real seconds instead of 60.
                bool stuck = st.MineTravelTime > MineTravelSeconds;

                // Without the wall jump it gives up and arrives where it is.
                // With it, it leaps to the entrance when walled off or stuck.
                if (!s.WallJumpEnabled)
                {
                    if (stuck) ArriveAtMine(st);
                }
                else
                {
                    // It leaps only when no telegraph is running and the cooldown is over. It
                    // leaps when walled off from the entrance or stuck.
                    if (st.TelegraphRemaining <= 0f && (WantsLeapTo(st, st.WaitPoint) || stuck)
                        && st.LeapCooldown <= 0f)
                        StartLeap(st, s, LeapGoal.Mine,
                            " is about to leap over the wall to the mine entrance!", st.Target.Id);
                }
                return;
            }

            // A zero or negative rate means the monster does not grow while waiting.
            if (s.MineWaitSecondsPerHit <= 0f) return; // fixed size. No growth.

            // A TunnelStalker nemesis gains stacks while waiting at twice the speed.
            st.MineWaitTimer += dt * follow;
            // The loop handles long frames. With 5 seconds per hit, a 12 second jump in time adds
            // two hits and leaves 2 seconds over.
            while (st.MineWaitTimer >= s.MineWaitSecondsPerHit)
            {
                st.MineWaitTimer -= s.MineWaitSecondsPerHit;
                Grow(st, () => st.Stacks.AddHits(1f));
            }
        }

        /// <summary>
        /// 3 world units counts as having reached the entrance.
        /// </summary>
        private static bool IsThere(VendettaState st) =>
            Vec3.Distance(st.Monster.Position, st.WaitPoint) < 3f;

        /// <summary>
        /// Sends two messages: one to the target and one to everyone.
        /// </summary>
        private void ArriveAtMine(VendettaState st)
        {
            st.ArrivedAtMine = true;
            Say($"{st.MonsterName} waits for you at the mine entrance, and its hatred grows...", st.Target.Id);
            Say($"{st.MonsterName} is waiting for {st.Target.Name} at the mine entrance.", null);
        }

        private void StopWaiting(VendettaState st, bool handBackToGame)
        {
            // Read before any field is cleared, so only a real wait at a wait point triggers the
            // retarget and the release.
            bool wasWaiting = st.WaitingAtMine && st.HasWaitPoint;
            st.MineChaseTimer = -1f; // chase timer back to idle
            st.WaitingAtMine = false;
            st.ArrivedAtMine = false;
            st.FightBackRemaining = 0f;
            st.HasWaitPoint = false;

            if (wasWaiting) st.RetargetTimer = 0f;           // next tick re-targets
            if (wasWaiting && handBackToGame) _bridge.ReleaseTarget(st.Monster);
        }

        /// <summary>Only touch the attack interval when a step is actually gained.</summary>
        private void ApplyAttackInterval(VendettaState st)
        {
            int step = st.Stacks.Step;
            if (step == st.LastAppliedStep) return;
            st.LastAppliedStep = step;
            _bridge.SetAttackInterval(st.Monster, st.Stacks.CurrentAttackInterval);
        }

        // ================= Nemesis life cycle =================

        private void FlushSlainGrudge()
        {
            // The field is cleared before the nemesis is created, so each slain grudge is saved
            // once.
            var st = _slainGrudge;
            _slainGrudge = null;
            if (st != null) CreateNemesis(st, verb: null);
        }

        /// <summary>
        /// A vendetta that should return next run. Carries its stacks and perk forward.
        /// Without a verb another monster takes up the slain one's grudge under a new name.
        /// </summary>
        private void CreateNemesis(VendettaState st, string verb)
        {
            var s = _settings();
            // Does nothing when nemeses are disabled or the state has no stacks.
            if (!s.NemesisEnabled || st.Stacks == null) return;

            var src = st.SourceRecord;
            // The type comes from the source record, else a random type from this wave's list,
            // else the monster's own type.
            var typeName = src != null ? src.MonsterType
                : _waveTypes.Count > 0 ? _waveTypes[_rng.Next(_waveTypes.Count)]
                : st.Monster.TypeName;

            // A taken up grudge gets a name the roster does not already hold.
            var name = st.MonsterName;
            if (verb == null)
            {
                // Tries at most ten new names, rerolling while the name still equals the old one
                // or is already in the roster.
                for (int tries = 0; tries < 10 && (name == st.MonsterName || Roster.Records.Any(r => r.MonsterName == name)); tries++)
                    name = MonsterNames.Generate(_rng);
            }

            var record = new NemesisRecord
            {
                MonsterName = name,
                MonsterType = typeName,
                TargetPlayerId = st.Target.Id,
                TargetPlayerName = st.Target.Name,
                CarriedHits = st.Stacks.NemesisCarryOverHits(),
                Perk = src != null ? src.Perk : NemesisRecord.PerkForKillZone(st.KillZone),
                TimesReturned = src != null ? src.TimesReturned : 0,
                CreatedUtcTicks = src != null ? src.CreatedUtcTicks : DateTime.UtcNow.Ticks
            };

            // The settings cap on active nemeses is passed along to the roster.
            Roster.Add(record, s.MaxActiveNemeses);
            // Cleared so a later wave-end or run-end check does not save the same monster again.
            st.DownedItsTarget = false;
            RaiseRosterChanged();

            // The verb form is for an escape or a triumph. Without a verb, the message names the
            // slain monster whose grudge is taken up.
            Say(verb != null
                ? $"{name} {verb} and will remember {st.Target.Name}..."
                : $"{name} takes up {st.MonsterName}'s grudge against {st.Target.Name}...", null);
        }

        private void LoseRun(string message)
        {
            // The flag is set before the bridge is told, so later hooks during the loss see the
            // run as lost.
            _runLost = true;
            ClearRevive();
            Say(message, null);
            _bridge.LoseRun();
        }

        private void ClearRevive()
        {
            DownedTarget = null;
            ReviveSecured = false;
            ReviveRemaining = 0f;
        }

        // ================= Helpers =================

        private PlayerWaveStats Acc(IGamePlayer p)
        {
            // Creates and stores an entry on a player's first record, keyed by Id, so damage and
            // ore share one entry.
            if (!_accumulating.TryGetValue(p.Id, out var acc))
            {
                acc = new PlayerWaveStats { PlayerId = p.Id, DisplayName = p.Name };
                _accumulating[p.Id] = acc;
            }
            return acc;
        }

        /// <summary>
        /// A null player Id sends the message to everyone.
        /// </summary>
        private void Say(string message, string onlyForPlayerId) => Announce?.Invoke(message, onlyForPlayerId);
        private void RaiseRosterChanged() => RosterChanged?.Invoke();
    }
}
