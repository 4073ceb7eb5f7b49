/*
 * Holds the mutable fields of one vendetta in a class with no behaviour: the monster, its target
 * player and name, greed-wave and nemesis flags with a perk, then timers and flags for leaping,
 * wall hunting, sheltering and the mine.
 */
namespace Vendetta
{
    /// <summary>
    /// Plain in-memory state for one active vendetta.
    /// </summary>
    public class VendettaState
    {
        public IGameMonster Monster;
        public IGamePlayer Target;
        public string MonsterName;
        public bool IsGreedWave;
        public bool IsNemesis;
        public NemesisPerk Perk;
        public VendettaStacks Stacks;
        public VendettaRegen Regen;

        public float TelegraphRemaining;
        public float LeapCooldown;
        public LeapGoal LeapGoal;
        public int LastAppliedStep = -1;

        public bool HuntingKing;
        public bool AtWallOnly;
        public bool HasWallPoint;
        public Vec3 WallPoint;
        public Vec3 WallGoal;
        public bool Sheltered;
        public bool ShelterAnnounced;
        public bool ShelterWarned;

        public bool WaitingAtMine;
        public bool ArrivedAtMine;
        public float MineTravelTime;
        public bool HasWaitPoint;
        public Vec3 WaitPoint;
        public float MineWaitTimer;
        public float FightBackRemaining;
        /// <summary>
        /// Computed from ArrivedAtMine rather than stored, so the two can never disagree.
        /// </summary>
        public bool FightsAtMine => ArrivedAtMine;
        public bool Empowered;
        public bool PassedOn;

        public float RetargetTimer;
        public bool DownedItsTarget;
        public Zone KillZone;
        public NemesisRecord SourceRecord;
        /// <summary>
        /// These two timers start at -1 rather than the float default of 0 that the other timers
        /// keep.
        /// </summary>
        public float MineChaseTimer = -1f;
        public float ShelterRemaining = -1f;
    }
}
