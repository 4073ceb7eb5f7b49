using System;
using System.Collections.Generic;
using System.Linq;

namespace Vendetta
{
    /// <summary>
    /// One vendetta at a time: a target is picked at wave start, the first fitting monster to spawn
    /// is taken, and Tick drives it. Current is null between waves and once the monster dies.
    /// </summary>
    public class VendettaDirector
    {
        const float LeapCooldownSeconds = 6f;
        const float RetargetInterval = 0.5f;
        const float MineTravelSeconds = 60f;

        readonly IGameBridge _bridge;
        readonly Func<VendettaSettings> _settings;
        readonly Random _rng;
        readonly VendettaTargeting _targeting;

        /// <summary>
        /// Keyed by player id and gathered since the last fresh pick; a new run or a fresh wave
        /// start clears it.
        /// </summary>
        readonly Dictionary<string, PlayerWaveStats> _accumulating = new Dictionary<string, PlayerWaveStats>();

        bool _waveActive;
        int _wave;
        IList<IGamePlayer> _players = new List<IGamePlayer>();
        IList<string> _waveTypes = new List<string>();
        bool _runLost;

        public NemesisRoster Roster { get; private set; }
        public VendettaState Current { get; private set; }

        public IGamePlayer DownedTarget { get; private set; }
        public float ReviveRemaining { get; private set; }
        public bool ReviveSecured { get; private set; }

        /// <summary>
        /// A Nemesis returns at most once per run.
        /// </summary>
        bool _nemesisReturnedThisRun;

        // A vendetta slain after it downed its target: its grudge becomes a new Nemesis once the wave is over.
        VendettaState _slainGrudge;

        public event Action<string, string> Announce;
        public event Action RosterChanged;
        public event Action<string, string, bool> VendettaSlain;

        public VendettaDirector(IGameBridge bridge, Func<VendettaSettings> settings, NemesisRoster roster, Random rng = null)
        {
            _bridge = bridge;
            _settings = settings;
            _rng = rng ?? new Random();
            _targeting = new VendettaTargeting(settings, _rng);
            Roster = roster ?? new NemesisRoster();
        }

        // --- lifecycle --------------------------------------------------------------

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
            ClearRevive();
        }

        public void OnWaveStarted(int waveNumber, IList<IGamePlayer> players, IList<string> monsterTypes = null)
        {
            if (!_bridge.IsHost) return;

            var settings = _settings();
            _players = players ?? new List<IGamePlayer>();

            // A continued wave keeps its living Vendetta and everything it has built.
            bool continuing = _waveActive && Current != null && Current.Monster.IsAlive;

            // The slain grudge is flushed before the new wave's types replace _waveTypes, so a new
            // Nemesis takes its type from the wave in which its forerunner fell.
            FlushSlainGrudge();

            _waveActive = true;
            _wave = waveNumber;
            _waveTypes = monsterTypes ?? new List<string>();

            // A continued wave keeps its pending target and its accumulated stats, and no new pick
            // is made.
            if (continuing) return;

            Current = null;

            var alive = _players.Where(p => !p.IsDowned).ToList();

            // What each standing player did since the last pick, for choosing the next target.
            var rollUp = alive.Select(p =>
            {
                _accumulating.TryGetValue(p.Id, out var w);
                return new PlayerWaveStats
                {
                    PlayerId = p.Id,
                    DisplayName = p.Name,
                    DamageDealt = w != null ? w.DamageDealt : 0f,
                    OreMined = w != null ? w.OreMined : 0f,
                };
            }).ToList();
            // Cleared after the roll-up, so damage and ore recorded from now on count toward the
            // next pick.
            _accumulating.Clear();

            _pendingTarget = null;
            _pendingNemesis = null;
            _pendingGreed = false;

            // With nobody standing there is no pending target, so no monster is taken this wave.
            if (alive.Count == 0) return;

            // A nemesis returns at most once per run, and not before `NemesisEarliestWave`.
            if (settings.NemesisEnabled && !_nemesisReturnedThisRun && waveNumber >= settings.NemesisEarliestWave)
            {
                var nemesis = Roster.FindForPlayers(alive.Select(p => p.Id), null);
                if (nemesis != null)
                {
                    _pendingNemesis = nemesis;
                    // This relies on the roster returning only a record whose target is among the
                    // ids passed in.
                    _pendingTarget = alive.First(p => p.Id == nemesis.TargetPlayerId);
                    return;
                }
            }

            var pick = _targeting.Pick(waveNumber, rollUp);
            _pendingTarget = alive.First(p => p.Id == pick.Target.PlayerId);
            _pendingGreed = pick.IsGreedWave;
        }

        IGamePlayer _pendingTarget;
        bool _pendingGreed;
        NemesisRecord _pendingNemesis;

        public void OnMonsterSpawned(IGameMonster monster)
        {
            if (!_bridge.IsHost) return;
            if (!_waveActive || Current != null || _pendingTarget == null || monster == null) return;

            // A monster spawning in the mine is not taken.
            if (monster.Zone == Zone.Mine) return;

            var settings = _settings();
            var target = _pendingTarget;
            var nemesis = _pendingNemesis;

            // A returning Nemesis waits for a monster of its own type, if the wave has one.
            if (nemesis != null && _waveTypes.Contains(nemesis.MonsterType) && monster.TypeName != nemesis.MonsterType) return;

            var state = new VendettaState
            {
                Monster = monster,
                Target = target,
                IsGreedWave = _pendingGreed,
                IsNemesis = nemesis != null,
                SourceRecord = nemesis,
                Perk = nemesis != null ? nemesis.Perk : NemesisPerk.None,
                MonsterName = nemesis != null ? nemesis.MonsterName : MonsterNames.Generate(_rng),
                Stacks = new VendettaStacks(_settings, nemesis != null ? nemesis.CarriedHits : 0f),
                Regen = new VendettaRegen(_settings),
            };

            Current = state;
            // Clearing the pending target, together with Current being set, means only one monster
            // is taken per wave.
            _pendingTarget = null;

            if (nemesis != null)
            {
                // A returning Nemesis comes back stronger; a thick hide makes it tougher still.
                _bridge.Empower(monster, 1.3f, nemesis.Perk == NemesisPerk.ThickHide ? 1.5f : 1.2f);

                nemesis.TimesReturned++;
                _nemesisReturnedThisRun = true;
                RaiseRosterChanged();

                Say($"{state.MonsterName} has returned for you. ({NemesisRecord.PerkLabel(nemesis.Perk)})", target.Id);
                Say($"Nemesis! {state.MonsterName} is back for {target.Name}.", null);
            }
            else
            {
                Say($"{state.MonsterName} has sworn a vendetta against you!", target.Id);
                Say($"{state.MonsterName} hunts {target.Name}{(state.IsGreedWave ? " (Greed)" : "")}.", null);
            }

            ApplyAttackInterval(state);  // it may carry hits over from its last appearance

            if (state.IsGreedWave && target.Zone == Zone.Mine)
            {
                state.MineChaseTimer = 0f; // on a Greed wave it follows into the mine at once
            }
        }

        public void OnWaveEnded()
        {
            if (!_bridge.IsHost) return;

            // Grudge carries only if the Vendetta downed its target and survived the wave.
            if (Current != null && Current.DownedItsTarget && Current.Monster.IsAlive)
                CreateNemesis(Current, "escaped");

            FlushSlainGrudge();

            Current = null;
            _waveActive = false;
            _pendingTarget = null;
        }

        public void OnRunEnded()
        {
            if (Current != null && Current.DownedItsTarget && Current.Monster.IsAlive)
                CreateNemesis(Current, "triumphed");

            FlushSlainGrudge();

            Current = null;
            _waveActive = false;
            ClearRevive();
        }

        // --- stacking, and how it is shown -------------------------------------------

        public void RecordDamageDealt(IGamePlayer player, float amount)
        {
            if (player == null || amount <= 0f) return;
            Acc(player).DamageDealt += amount;
        }

        public void RecordOreMined(IGamePlayer player, float amount)
        {
            if (player == null || amount <= 0f) return;
            Acc(player).OreMined += amount;
        }

        // Damage control for a blow from the vendetta monster. An unblocked blow deals what the stacks say, capped per
        // hit; a blocked blow keeps the game's own damage, which the game's block then handles.
        public float ModifyHitDamage(IGameMonster monster, IGamePlayer player, bool blocked, float baseDamage)
        {
            var c = Current;
            if (c == null || monster == null || player == null) return baseDamage;
            if (monster.Id != c.Monster.Id || player.Id != c.Target.Id) return baseDamage;

            // The result is the stacked damage capped twice. Base 10 growing ×1.5 over 2 steps
            // gives 22.5; against 100 max health at a 20% cap, the blow deals 20.
            return blocked ? baseDamage : c.Stacks.DamageAgainst(player.MaxHealth, false);
        }

        // The hit in full, once it has landed. Blocked hits land too, so they count all the same.
        public void OnHitLanded(IGameMonster monster, IGamePlayer player, bool blocked)
        {
            var c = Current;
            if (c == null || monster == null || player == null) return;
            if (monster.Id != c.Monster.Id || player.Id != c.Target.Id) return;

            Grow(c, () => c.Stacks.RegisterHitOnTarget(blocked));
        }

        void Grow(VendettaState c, Action add)
        {
            // Read before the hit is added, so the fury message fires only on the hit that reaches
            // MaxHits.
            var wasMaxed = c.Stacks.Hits >= _settings().MaxHits;
            add();
            ApplyAttackInterval(c);

            if (!wasMaxed && c.Stacks.Hits >= _settings().MaxHits)
                Say($"{c.MonsterName} is in a full fury!");
        }

        // --- attacks on the monster: damage and slow healing --------------------------

        public void OnMonsterDamaged(IGameMonster monster, IGamePlayer byPlayer, float amount)
        {
            // Damage against any monster counts toward the next target pick, not only damage
            // against the vendetta.
            RecordDamageDealt(byPlayer, amount);

            var c = Current;
            if (c != null && monster != null && monster.Id == c.Monster.Id)
                c.Regen.OnDamagedByPlayer();
        }

        // --- defeat, revival, loss ---------------------------------------------------

        public void OnMonsterKilled(IGameMonster monster, IGamePlayer killer)
        {
            var c = Current;
            if (c == null || monster == null || monster.Id != c.Monster.Id) return;

            var settings = _settings();
            bool killedByTarget = killer != null && killer.Id == c.Target.Id;
            // Judged on the hits held at the moment of death.
            bool beforeFullFury = c.Stacks.Hits < settings.MaxHits;

            int targetBonus = settings.RewardOnWave(settings.TargetKillBonusOre, _wave);
            int groupBonus = settings.RewardOnWave(settings.GroupKillBonusOre, _wave);

            if (killedByTarget && targetBonus > 0)
            {
                _bridge.GrantOre(c.Target, targetBonus);
                Say($"{c.Target.Name} avenged themselves against {c.MonsterName}! (+{targetBonus} ore)");
            }
            else
            {
                Say($"{c.MonsterName} has fallen.");
            }

            if (beforeFullFury && groupBonus > 0)
            {
                // Every player in the wave's list gets the bonus, downed or not.
                foreach (var player in _players)
                    _bridge.GrantOre(player, groupBonus);
                Say($"Slain before its full fury: +{groupBonus} ore each.");
            }

            // Remove succeeds only for a record still in the roster, and that ends the grudge for
            // good. A Nemesis whose record is gone and which downed its target falls through to a
            // new grudge.
            if (c.IsNemesis && Roster.Remove(c.MonsterName))
            {
                Say($"{c.MonsterName}'s grudge is ended.");
                RaiseRosterChanged();
            }
            else if (c.DownedItsTarget)
            {
                // It downed its target before falling: its grudge passes on to a new Nemesis when the wave is over.
                _slainGrudge = c;
            }

            var announce = VendettaSlain;
            if (announce != null) announce(c.MonsterName, c.Target.Name, killedByTarget);

            Current = null;
        }

        public void OnPlayerDowned(IGamePlayer player, IGameMonster byMonster)
        {
            var c = Current;
            if (!_bridge.IsHost || c == null || player == null) return;
            // Only the vendetta's target starts the revive clock. The monster is credited only
            // when it dealt the blow itself.
            if (player.Id != c.Target.Id || _runLost) return;

            if (byMonster != null && byMonster.Id == c.Monster.Id)
            {
                c.DownedItsTarget = true;
                // The zone of the kill decides the perk of a new Nemesis.
                c.KillZone = player.Zone;
            }

            var settings = _settings();
            if (settings.Loss == LossMode.InstantLoss)
            {
                // Under instant loss the grudge is recorded before the run is lost, since no
                // revive window follows.
                if (c.DownedItsTarget) CreateNemesis(c, "triumphed");
                LoseRun($"{player.Name} has fallen. The stronghold is lost.");
                return;
            }

            DownedTarget = player;
            ReviveSecured = false;
            ReviveRemaining = settings.ReviveWindowSeconds;

            // The cast truncates, so a window of 29.9s is shown as 29s.
            Say($"{player.Name} is down! Revive them within {(int)settings.ReviveWindowSeconds}s or the stronghold falls!");
        }

        public void OnRevivePlaced(IGamePlayer player)
        {
            // Only the first placing counts; once the revive is secured the clock stays stopped
            // until the revive or run end.
            if (DownedTarget == null || player == null || player.Id != DownedTarget.Id || ReviveSecured) return;
            ReviveSecured = true;
            Say($"{player.Name} is being revived. The clock is stopped!");
        }

        public void OnPlayerRevived(IGamePlayer player)
        {
            if (DownedTarget == null || player == null || player.Id != DownedTarget.Id) return;
            Say($"{player.Name} is back on their feet!");
            ClearRevive();
        }

        public void Tick(float dt)
        {
            // A tick of zero or less does nothing, so the revive clock and the timers only move
            // forward.
            if (!_bridge.IsHost || dt <= 0f) return;

            var settings = _settings();
            _bridge.Tick(dt);

            if (DownedTarget != null && !ReviveSecured && !_runLost)
            {
                ReviveRemaining -= dt;
                if (ReviveRemaining <= 0f)
                {
                    var c = Current;
                    // A target downed by another monster leaves DownedItsTarget false, so the run
                    // is lost without any new Nemesis.
                    if (c != null && c.DownedItsTarget) CreateNemesis(c, "triumphed");
                    LoseRun($"{DownedTarget.Name} was not saved. The stronghold is lost.");
                    return;
                }
            }

            var monsterState = Current;
            if (monsterState == null) return;

            if (!monsterState.Monster.IsAlive)
            {
                // A death seen here has no killer, so it is never counted as the target's revenge.
                OnMonsterKilled(monsterState.Monster, null);
                return;
            }

            var target = monsterState.Target;
            var monster = monsterState.Monster;

            // Targeting is pushed to the game only every RetargetInterval. Setting the timer to 0
            // forces it on the next tick.
            monsterState.RetargetTimer -= dt;
            if (monsterState.RetargetTimer <= 0f)
            {
                if (target.IsDowned)
                    _bridge.HuntKing(monster);
                else if (monsterState.WaitingAtMine && monsterState.HasWaitPoint)
                    _bridge.Guard(monster, monsterState.WaitPoint, monsterState.ArrivedAtMine);
                else
                    _bridge.ForceTarget(monster, target);

                // While the target is down it attacks at the base interval, not at its stacked
                // one.
                _bridge.SetAttackInterval(monster, target.IsDowned ? settings.BaseAttackInterval : monsterState.Stacks.CurrentAttackInterval);
                monsterState.RetargetTimer = RetargetInterval;
            }

            // Slow healing while it is left alone, restarted by any damage it takes.
            var healed = monsterState.Regen.Tick(dt, monster.MaxHealth);
            if (healed > 0f) _bridge.Heal(monster, healed);

            // Set again by ReadyAtWall while the monster is still making for its wall point.
            monsterState.AtWallOnly = false;

            if (target.IsDowned != monsterState.HuntingKing)
                SwitchKingHunt(monsterState, target.IsDowned);

            // Nothing new is decided while a leap is under way.
            if (!_bridge.IsLeaping(monster))
            {
                if (!monsterState.HuntingKing) TickMines(monsterState, settings, dt);
                TickWallLeap(monsterState, settings, dt);
            }

            // A wall point is kept only while ReadyAtWall used it on this tick; otherwise the next
            // approach looks for one afresh.
            if (!monsterState.AtWallOnly) monsterState.HasWallPoint = false;
        }

        static bool IsUp(Zone z) => z == Zone.Wall || z == Zone.Courtyard;

        void SwitchKingHunt(VendettaState c, bool start)
        {
            c.HuntingKing = start;
            c.Sheltered = false;
            c.RetargetTimer = 0f;
            CancelLeap(c);

            if (start)
            {
                // Its target is down: it leaves the mine entrance and goes for the King.
                StopWaiting(c, handBackToGame: true);
                if (!_runLost) Say($"{c.MonsterName} turns on the King!");
            }
            else
            {
                Say($"{c.MonsterName} hunts {c.Target.Name} again!");
            }
        }

        // A monster outside the wall that cannot walk to its goal makes for a wall point first, and is ready to leap
        // once it has reached it. Without a wall point the game decides whether a leap is needed.
        bool ReadyAtWall(VendettaState c, Vec3 goal)
        {
            if (c.Monster.Zone != Zone.Outside || _bridge.CanWalkTo(c.Monster, goal)) return false;
            // An out parameter always writes WallPoint, but HasWallPoint stays false if no point
            // was found.
            if (!c.HasWallPoint && !_bridge.TryFindWallPoint(c.Monster, out c.WallPoint))
                return _bridge.NeedsLeapTo(c.Monster, goal);

            c.HasWallPoint = true;
            c.AtWallOnly = true;
            c.WallGoal = goal;
            return _bridge.HasReached(c.Monster, c.WallPoint);
        }

        bool WantsLeapTo(VendettaState c, Vec3 goal) =>
            c.Monster.Zone != Zone.Outside ? _bridge.NeedsLeapTo(c.Monster, goal) : ReadyAtWall(c, goal);

        bool WantsLeap(VendettaState c, VendettaSettings s)
        {
            var target = c.Target.Zone;
            // A target in the mine is never leapt at; TickMines handles the way to the mine.
            if (!s.WallJumpEnabled || target == Zone.Mine) return false;

            // A target in the courtyard with the monster outside: over the wall only when it cannot hit them from
            // where it stands.
            if (target == Zone.Courtyard && c.Monster.Zone == Zone.Outside)
                return !_bridge.CanHit(c.Monster, c.Target) && ReadyAtWall(c, c.Target.Position);

            // Otherwise only when one of them is up and the game says a leap is needed to reach the target.
            return (IsUp(target) || IsUp(c.Monster.Zone)) && _bridge.NeedsLeap(c.Monster, c.Target);
        }

        // Counts down a telegraphed leap, and telegraphs a new one when the monster wants to leap at the King or at
        // its target.
        void TickWallLeap(VendettaState c, VendettaSettings s, float dt)
        {
            // The cooldown also runs down during a telegraph.
            if (c.LeapCooldown > 0f) c.LeapCooldown -= dt;

            if (c.TelegraphRemaining > 0f)
            {
                c.TelegraphRemaining -= dt;
                if (c.TelegraphRemaining <= 0f) Jump(c);
                return;
            }

            if (c.HuntingKing)
            {
                // The cooldown is tested last, so ReadyAtWall still runs during a cooldown and
                // keeps the wall point held for this tick.
                if (s.WallJumpEnabled && _bridge.TryFindKing(out var kingAt) && WantsLeapTo(c, kingAt) && c.LeapCooldown <= 0f)
                    StartLeap(c, s, LeapGoal.King, " is about to leap at the King!");
                return;
            }

            var wants = WantsLeap(c, s);

            // StillSheltered comes first in the condition, so the shelter drains or refills on
            // every tick, even when no leap is wanted or the cooldown is running.
            if (StillSheltered(c, s, wants, dt) || !wants || c.LeapCooldown > 0f) return;

            var tz = c.Target.Zone;
            var mz = c.Monster.Zone;

            // The message follows the zones: target outside, both up, target on the wall, and
            // otherwise target in the courtyard with the monster below.
            var message =
                !IsUp(tz) ? " is about to leap down after you!" :
                IsUp(mz) ? " is about to leap at you!" :
                tz == Zone.Wall ? " is about to leap onto the wall!" :
                /* courtyard */ " is about to leap over the wall!";

            StartLeap(c, s, LeapGoal.Dwarf, message, c.Target.Id);
        }

        // The warning before a leap; a wall breaker gives half as much of it.
        void StartLeap(VendettaState c, VendettaSettings s, LeapGoal goal, string message, string onlyFor = null)
        {
            var telegraph = s.WallJumpTelegraphSeconds * (c.Perk == NemesisPerk.WallBreaker ? 0.5f : 1f);
            // The floor keeps the countdown positive: TickWallLeap only counts down and calls Jump
            // while TelegraphRemaining is above zero, so a telegraph of 0 would otherwise never
            // leap. With 2s set, a WallBreaker warns for 1s.
            c.TelegraphRemaining = Math.Max(0.05f, telegraph);
            c.LeapGoal = goal;
            _bridge.PlayTelegraph(c.Monster, c.TelegraphRemaining);
            Say(c.MonsterName + message, onlyFor);
        }

        // The leap itself, once the warning has run out. A leap the game refuses now is tried again shortly; one with
        // nowhere left to land is called off.
        void Jump(VendettaState c)
        {
            // A mine leap lands on the entrance point, while the other goals overwrite this
            // through TryFindLanding.
            var landing = c.WaitPoint;
            bool canLeap;

            if (c.LeapGoal == LeapGoal.Mine)
            {
                canLeap = c.WaitingAtMine && c.HasWaitPoint && !c.ArrivedAtMine;
            }
            else if (c.LeapGoal == LeapGoal.King)
            {
                canLeap = _bridge.TryFindKing(out var king) && _bridge.TryFindLanding(c.Monster, king, out landing);
            }
            else
            {
                canLeap = c.Target.Zone != Zone.Mine
                          && (IsUp(c.Target.Zone) || IsUp(c.Monster.Zone))
                          && _bridge.TryFindLanding(c.Monster, c.Target.Position, out landing);
            }

            // A leap the game refuses is retried in 0.1s with the same goal, and no cooldown is
            // set.
            if (canLeap && !_bridge.Leap(c.Monster, landing))
            {
                c.TelegraphRemaining = 0.1f;
                return;
            }

            // Nothing to land on: the warning is withdrawn, but the cooldown below applies all the
            // same.
            if (!canLeap) _bridge.CancelTelegraph(c.Monster);

            c.LeapGoal = LeapGoal.Dwarf;
            c.LeapCooldown = LeapCooldownSeconds;
        }

        void CancelLeap(VendettaState c)
        {
            if (c.TelegraphRemaining > 0f) _bridge.CancelTelegraph(c.Monster);
            c.TelegraphRemaining = 0f;
            c.LeapGoal = LeapGoal.Dwarf;
        }

        // How long the wall keeps the monster off a target in the courtyard while it is outside, and whether to say so.
        // The shelter drains while it holds and refills while the target is on the wall or outside.
        bool StillSheltered(VendettaState c, VendettaSettings s, bool wants, float dt)
        {
            c.Sheltered = false;

            var safe = s.CourtyardSafeOnWave(_wave);

            // Kept within the current safe time, which changes with the setting and with the wave.
            if (c.ShelterRemaining < 0f || c.ShelterRemaining > safe) c.ShelterRemaining = safe;

            var dweller = c.Target.Zone;
            if (dweller == Zone.Wall || dweller == Zone.Outside)
            {
                c.ShelterRemaining = Math.Min(safe, c.ShelterRemaining + dt);

                // Once he has had a proper rest, the warning comes again for the next one.
                if (c.ShelterRemaining > 6f) c.ShelterWarned = false;

                // Only a full refill lets the shelter be announced again.
                if (c.ShelterRemaining >= safe) c.ShelterAnnounced = false;
            }

            // The shelter drains only while a leap is wanted, the target is in the courtyard and
            // the monster is outside. Returning true holds back any leap on this tick.
            if (!wants || dweller != Zone.Courtyard || c.Monster.Zone != Zone.Outside || c.ShelterRemaining <= 0f) return false;

            c.ShelterRemaining = Math.Max(0f, c.ShelterRemaining - dt);
            c.Sheltered = true;

            if (!c.ShelterAnnounced)
            {
                c.ShelterAnnounced = true;
                Say($"The wall shelters you, but {c.MonsterName} won't wait for long...", c.Target.Id);
            }
            else if (!c.ShelterWarned && c.ShelterRemaining <= 5f && safe > 7f)
            {
                // No warning for a shelter too short to be worth one.
                c.ShelterWarned = true;
                Say($"{c.MonsterName} is looking for a way over the wall!", c.Target.Id);
            }

            return true;
        }

        // While the target is in the mine the monster, after a delay, makes for the mine entrance and waits there, its
        // hatred growing the longer it waits.
        void TickMines(VendettaState c, VendettaSettings s, float dt)
        {
            if (s.Mines == MineBehavior.Off || c.Target.Zone != Zone.Mine)
            {
                // Let the target know the monster had been waiting for them.
                if (c.WaitingAtMine && c.ArrivedAtMine)
                    Say($"{c.MonsterName} has been waiting for you...", c.Target.Id);

                // A leap to the mine entrance is no longer wanted.
                if (c.LeapGoal == LeapGoal.Mine) CancelLeap(c);

                // Handed back to the game's own targeting only when mine following is off.
                StopWaiting(c, handBackToGame: s.Mines == MineBehavior.Off);
                return;
            }

            // A TunnelStalker halves the follow delay, so 20s becomes 10s. It also runs the travel
            // and wait clocks at double speed, so it counts as stuck after 30s and gains hits
            // twice as often.
            var hurry = c.Perk == NemesisPerk.TunnelStalker ? 2f : 1f;

            if (!c.WaitingAtMine)
            {
                // Timed from when they reach the mine.
                if (c.MineChaseTimer < 0f) c.MineChaseTimer = s.MineFollowDelaySeconds / hurry;
                c.MineChaseTimer -= dt;
                if (c.MineChaseTimer > 0f) return;

                c.WaitingAtMine = true;
                c.MineWaitTimer = 0f;
                c.MineTravelTime = 0f;
                c.RetargetTimer = 0f;

                c.HasWaitPoint = _bridge.TryFindMineEntrance(out c.WaitPoint);
                if (!c.HasWaitPoint)
                {
                    // With no entrance known it waits where it stands, and Tick keeps forcing the
                    // target on it, since Guard needs a wait point.
                    ArriveAtMine(c);
                    return;
                }

                if (!IsThere(c)) Say($"{c.MonsterName} is coming to the mine entrance for you!", c.Target.Id);
                return;
            }

            if (!c.ArrivedAtMine)
            {
                c.MineTravelTime += dt * hurry;
                // Counted in hurry-scaled seconds, so a trip counts as stuck past 60.
                var stuck = c.MineTravelTime > MineTravelSeconds;

                if (IsThere(c))
                {
                    ArriveAtMine(c);
                }
                else if (!s.WallJumpEnabled)
                {
                    // Without wall jumps, a trip that takes too long ends where the monster stands.
                    if (stuck) ArriveAtMine(c);
                }
                // Over the wall to the entrance when the way is blocked, or when the trip takes too long.
                else if (c.TelegraphRemaining <= 0f && (WantsLeapTo(c, c.WaitPoint) || stuck) && c.LeapCooldown <= 0f)
                {
                    StartLeap(c, s, LeapGoal.Mine, " is about to leap over the wall to the mine entrance!", c.Target.Id);
                }

                return;
            }

            // A wait of zero or less per hit turns mine growth off, and it also keeps the loop
            // below from never ending.
            if (s.MineWaitSecondsPerHit <= 0f) return;

            c.MineWaitTimer += dt * hurry;

            // One hit for each full wait period.
            while (c.MineWaitTimer >= s.MineWaitSecondsPerHit)
            {
                c.MineWaitTimer -= s.MineWaitSecondsPerHit;
                Grow(c, () => c.Stacks.AddHits(1f));
            }
        }

        static bool IsThere(VendettaState c) => Vec3.Distance(c.Monster.Position, c.WaitPoint) < 3f;

        void ArriveAtMine(VendettaState c)
        {
            c.ArrivedAtMine = true;
            Say($"{c.MonsterName} waits for you at the mine entrance, and its hatred grows...", c.Target.Id);
            Say($"{c.MonsterName} is waiting for {c.Target.Name} at the mine entrance.");
        }

        // handBackToGame releases the monster from guarding the entrance back to the game's own targeting.
        void StopWaiting(VendettaState c, bool handBackToGame)
        {
            // Read before the fields are cleared, so the retarget and the release only happen when
            // it really was guarding an entrance.
            var wasWaitingAt = c.WaitingAtMine && c.HasWaitPoint;

            c.MineChaseTimer = -1f;
            c.WaitingAtMine = false;
            c.ArrivedAtMine = false;
            c.HasWaitPoint = false;

            // Retarget on the next tick.
            if (wasWaitingAt) c.RetargetTimer = 0f;

            if (wasWaitingAt && handBackToGame) _bridge.ReleaseTarget(c.Monster);
        }

        void ApplyAttackInterval(VendettaState c)
        {
            var step = c.Stacks.Step;
            // The interval is pushed only when the step changes; Tick sets it anyway on every
            // retarget.
            if (step == c.LastAppliedStep) return;

            c.LastAppliedStep = step;
            _bridge.SetAttackInterval(c.Monster, c.Stacks.CurrentAttackInterval);
        }

        // The grudge of a vendetta slain after downing its target becomes a new Nemesis once the wave is over.
        void FlushSlainGrudge()
        {
            var grudge = _slainGrudge;
            // Cleared before use, so each grudge becomes a Nemesis only once.
            _slainGrudge = null;
            if (grudge != null) CreateNemesis(grudge, null);
        }

        void CreateNemesis(VendettaState c, string verb)
        {
            var settings = _settings();
            if (!settings.NemesisEnabled || c.Stacks == null) return;

            // A returning Nemesis keeps its type; a new one takes one of the wave's types.
            var previous = c.SourceRecord;
            var type = previous != null ? previous.MonsterType
                     : _waveTypes.Count > 0 ? _waveTypes[_rng.Next(_waveTypes.Count)]
                     : c.Monster.TypeName;

            // A grudge taken up from a slain vendetta gets a new name, one not already in the roster.
            var name = c.MonsterName;
            // Only a grudge from a slain vendetta passes a null verb. The name is redrawn up to
            // ten times until it differs from the slain name and from every record; after that the
            // last draw stands.
            if (verb == null)
                for (int t = 0; t < 10 && (name == c.MonsterName || Roster.Records.Any(r => r.MonsterName == name)); t++)
                    name = MonsterNames.Generate(_rng);

            var record = new NemesisRecord
            {
                MonsterName = name,
                MonsterType = type,
                TargetPlayerId = c.Target.Id,
                TargetPlayerName = c.Target.Name,
                CarriedHits = c.Stacks.NemesisCarryOverHits(),
                Perk = previous != null ? previous.Perk : NemesisRecord.PerkForKillZone(c.KillZone),
                TimesReturned = previous != null ? previous.TimesReturned : 0,
                CreatedUtcTicks = previous != null ? previous.CreatedUtcTicks : DateTime.UtcNow.Ticks,
            };

            Roster.Add(record, settings.MaxActiveNemeses);
            // Cleared so the timeout, OnWaveEnded and OnRunEnded cannot record the same grudge a
            // second time; an instant loss in OnPlayerDowned relies on this.
            c.DownedItsTarget = false;
            RaiseRosterChanged();

            Say(verb != null
                ? $"{name} {verb} and will remember {c.Target.Name}..."
                : $"{name} takes up {c.MonsterName}'s grudge against {c.Target.Name}...");
        }

        void LoseRun(string message)
        {
            // Set before the game is told, so any down or timeout that comes after the loss is
            // ignored.
            _runLost = true;
            ClearRevive();
            Say(message);
            _bridge.LoseRun();
        }

        void ClearRevive()
        {
            DownedTarget = null;
            ReviveSecured = false;
            ReviveRemaining = 0f;
        }

        // --- plumbing -----------------------------------------------------------------

        PlayerWaveStats Acc(IGamePlayer p)
        {
            if (!_accumulating.TryGetValue(p.Id, out var stats))
            {
                stats = new PlayerWaveStats { PlayerId = p.Id, DisplayName = p.Name };
                _accumulating[p.Id] = stats;
            }
            return stats;
        }

        void Say(string message, string onlyForPlayerId = null)
        {
            // Copied to a local, so a handler removed between the check and the call cannot leave
            // it null.
            var announce = Announce;
            if (announce != null) announce(message, onlyForPlayerId);
        }

        void RaiseRosterChanged()
        {
            var changed = RosterChanged;
            if (changed != null) changed();
        }
    }

    // The growing stack, pure so the maths can be tested without the game.
    public class VendettaStacks
    {
        readonly Func<VendettaSettings> _settings;

        public float Hits { get; private set; }

        public VendettaStacks(Func<VendettaSettings> settings, float startingHits = 0f)
        {
            _settings = settings;
            // Clamped to 0..MaxHits: 25 carried hits with a cap of 20 start at 20.
            Hits = Math.Min(Math.Max(0f, startingHits), settings().MaxHits);
        }

        /// <summary>
        /// A blocked hit adds BlockedHitValue instead of a full hit, never past MaxHits.
        /// </summary>
        public void RegisterHitOnTarget(bool blocked) =>
            Hits = Math.Min(Hits + (blocked ? _settings().BlockedHitValue : 1f), _settings().MaxHits);

        // Waiting at the mine grows it as well as hitting; one measure, one cap.
        public void AddHits(float hits) =>
            Hits = Math.Min(Hits + Math.Max(0f, hits), _settings().MaxHits);

        // Whole steps of hits gathered; the small nudge absorbs float error (3 × 0.1 must make step 0.3).
        public int Step
        {
            get
            {
                var s = _settings();
                // A HitsPerStep of zero or less keeps the step at 0. At 2 hits per step, 5 hits
                // make step 2.
                return s.HitsPerStep <= 0f ? 0 : (int)Math.Floor((Hits + 0.0001f) / s.HitsPerStep);
            }
        }

        public float CurrentDamage
        {
            get
            {
                var s = _settings();
                // Base 10 growing ×1.2 at step 3 gives 17.28, unless MaxDamage is lower.
                return Math.Min(s.BaseDamage * (float)Math.Pow(s.DamageGrowthPerStep, Step), s.MaxDamage);
            }
        }

        public float CurrentAttackInterval
        {
            get
            {
                var s = _settings();
                // Linear in the step: base 2.0 with 0.1 per step gives 2.3 at step 3.
                return s.BaseAttackInterval + s.IntervalPerStep * Step;
            }
        }

        // What one blow deals to this player, worked out in isolation: the shield, the block and every other process
        // the game runs on a blow afterwards are left out.
        public float DamageAgainst(float targetMaxHp, bool blocked)
        {
            if (blocked) return 0f;
            // 200 max health at 15% caps a blow at 30.
            var percentCap = targetMaxHp * _settings().MaxHitPercentOfTargetHp / 100f;
            return Math.Min(CurrentDamage, percentCap);
        }

        // The share of its hits a Nemesis carries into its return.
        public float NemesisCarryOverHits() => Hits * _settings().NemesisStackCarryOverPercent / 100f;
    }

    // Pure so the timing can be tested without the game.
    public class VendettaRegen
    {
        readonly Func<VendettaSettings> _settings;

        public float SecondsSinceDamaged { get; private set; }

        public VendettaRegen(Func<VendettaSettings> settings)
        {
            _settings = settings;
        }

        public void OnDamagedByPlayer() => SecondsSinceDamaged = 0f;

        // How much health this tick restores: only the time past the heal delay counts.
        public float Tick(float deltaTime, float monsterMaxHp)
        {
            var s = _settings();

            var before = SecondsSinceDamaged;
            SecondsSinceDamaged += deltaTime;

            // Only the part of this tick past the delay counts. With a 5s delay, going from 4s to
            // 6s heals for 1s; at 500 max health and 2% a second, that is 10.
            var regenSeconds = SecondsSinceDamaged - Math.Max(before, s.HealDelaySeconds);
            if (regenSeconds <= 0f) return 0f;

            return monsterMaxHp * s.HealPercentPerSecond / 100f * regenSeconds;
        }
    }

    // What one player did during a wave.
    public class PlayerWaveStats
    {
        public string PlayerId;
        public string DisplayName;
        public float DamageDealt;
        public float OreMined;
    }
}
