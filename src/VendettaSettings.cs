/*
 * Holds every tuning value as a public field with a default, plus two per-wave derived values and
 * preset construction. ForPreset starts from the defaults and overrides some of them for Casual
 * and Brutal. Clone makes a shallow copy, and every field is a value type. For courtyard safe time
 * the defaults (15, minus 1 per wave, minimum 5) give 15 on wave 1, 11 on wave 5 and 5 from wave
 * 11 on, and a minimum above the starting value is lowered to it.
 */
using System;

namespace Vendetta
{
    [Serializable]
    public class VendettaSettings
    {
        public BloodTargetMode BloodTarget;

        public int GreedEveryNWaves = 3;
        /// <summary>
        /// Checked against Pick's history; 0 or less turns the limit off.
        /// </summary>
        public int MaxConsecutiveTargetWaves = 2;

        public MineBehavior Mines;
        public LossMode Loss;

        public bool PassOnEnabled = true;
        public float PassOnStackPercent = 50f;

        // One stack is HitsPerStep of these.
        public float HitsPerStep = 2f;
        /// <summary>
        /// A float because blocked hits add fractions; with HitsPerStep 2 the default cap of 6
        /// allows steps 0 to 3.
        /// </summary>
        public float MaxHits = 6f;

        public float BaseDamage = 10f;
        /// <summary>
        /// Applied as a power of Step, so it compounds per step.
        /// </summary>
        public float DamageGrowthPerStep = 1.65f;
        public float MaxDamage = 45f;
        // Escalation speed.
        public float BaseAttackInterval = 1f;
        /// <summary>
        /// Added once per Step to BaseAttackInterval.
        /// </summary>
        public float IntervalPerStep = 0.75f;

        // A hit on the shield counts for half a hit.
        public float BlockedHitValue = 0.5f;

        /// <summary>
        /// Percent of the target's max health that one hit may take at most.
        /// </summary>
        public float MaxHitPercentOfTargetHp = 60f;
        public float HealthMultiplier = 3.0f;
        public float OthersDamagePercent = 50f;
        public float ArmorPerStepPercent = 10f;

        /// <summary>
        /// Seconds without player damage before healing starts, then HealPercentPerSecond of max HP
        /// per second.
        /// </summary>
        public float HealDelaySeconds = 8f;
        public float HealPercentPerSecond = 5f;

        // The leap telegraphs for a second.
        public bool WallJumpEnabled = true;
        public float WallJumpTelegraphSeconds = 1f;

        public float CourtyardSafeSeconds = 15f;
        public float CourtyardSafeLossPerWave = 1f;
        public float CourtyardSafeMinSeconds = 5f;

        public float MineFollowDelaySeconds = 4f;
        public float MineWaitSecondsPerHit = 10f;
        public int NemesisEarliestWave = 3;

        // The revive window.
        public float ReviveWindowSeconds = 25f;

        public int TargetKillBonusOre = 8;
        public int GroupKillBonusOre = 4;

        public bool NemesisEnabled = true;
        /// <summary>
        /// Percent of a surviving vendetta's hits given back through NemesisCarryOverHits.
        /// </summary>
        public float NemesisStackCarryOverPercent = 50f;
        public int MaxActiveNemeses = 3;

        // Wave rewards: worth more as the run goes on.
        public float RewardGrowthPercent = 50f;   // +50% per step
        /// <summary>
        /// Waves per reward step; zero or less turns growth off.
        /// </summary>
        public int RewardGrowthEveryNWaves = 2;

        // Safe time in the courtyard shrinks each wave, down to the minimum.
        public float CourtyardSafeOnWave(int wave) =>
            Math.Max(
                CourtyardSafeSeconds - CourtyardSafeLossPerWave * Math.Max(0, wave - 1),
                Math.Min(CourtyardSafeSeconds, CourtyardSafeMinSeconds));

        // Apply the wave scaling to a reward amount.
        public int RewardOnWave(int baseAmount, int wave)
        {
            // Steps are whole groups of waves after the first: with 2, waves 1 and 2 have 0 steps
            // and waves 3 and 4 have 1.
            var steps = RewardGrowthEveryNWaves > 0
                ? Math.Max(0, wave - 1) / RewardGrowthEveryNWaves
                : 0;
            // Example: base 8 on wave 5 is 2 steps at 50 percent, so 8 * 2.0 = 16; base 5 on wave
            // 3 gives 7.5, rounded away from zero to 8.
            return (int)Math.Round(baseAmount * (1.0 + steps * RewardGrowthPercent / 100.0), MidpointRounding.AwayFromZero);
        }

        public static VendettaSettings ForPreset(Preset preset)
        {
            var s = new VendettaSettings();
            // A preset without a case keeps every field default.
            switch (preset)
            {
                case Preset.Casual:
                    s.GreedEveryNWaves = 4;
                    s.DamageGrowthPerStep = 1.5f; s.MaxDamage = 35f;
                    s.BlockedHitValue = 0f; s.MaxHitPercentOfTargetHp = 45f;
                    s.HealDelaySeconds = 12f; s.HealPercentPerSecond = 3f;
                    s.WallJumpTelegraphSeconds = 1.5f;
                    s.CourtyardSafeSeconds = 25f; s.CourtyardSafeMinSeconds = 10f;
                    s.ReviveWindowSeconds = 35f;
                    s.NemesisStackCarryOverPercent = 25f;
                    s.MineFollowDelaySeconds = 6f; s.NemesisEarliestWave = 4; s.MineWaitSecondsPerHit = 15f;
                    s.TargetKillBonusOre = 12; s.GroupKillBonusOre = 6;
                    s.PassOnStackPercent = 25f;
                    s.HealthMultiplier = 2f; s.OthersDamagePercent = 75f;
                    s.ArmorPerStepPercent = 5f;
                    break;

                case Preset.Brutal:
                    s.GreedEveryNWaves = 2;
                    s.MaxConsecutiveTargetWaves = 3;
                    s.DamageGrowthPerStep = 1.8f; s.MaxDamage = 60f;
                    s.BlockedHitValue = 1f;
                    s.MaxHitPercentOfTargetHp = 75f;
                    s.HealDelaySeconds = 5f; s.HealPercentPerSecond = 8f;
                    s.WallJumpTelegraphSeconds = 0.7f;
                    s.CourtyardSafeSeconds = 8f; s.CourtyardSafeMinSeconds = 3f;
                    s.ReviveWindowSeconds = 15f;
                    s.NemesisStackCarryOverPercent = 75f; s.MaxActiveNemeses = 5;
                    s.MineFollowDelaySeconds = 2f; s.NemesisEarliestWave = 2; s.MineWaitSecondsPerHit = 6f;
                    s.TargetKillBonusOre = 6; s.GroupKillBonusOre = 2;
                    s.PassOnStackPercent = 75f;
                    s.HealthMultiplier = 4f; s.OthersDamagePercent = 35f;
                    s.ArmorPerStepPercent = 15f;
                    break;
            }
            return s;
        }

        public VendettaSettings Clone() => (VendettaSettings)MemberwiseClone();
    }

    public enum Preset { Casual, Standard, Brutal, Custom }
    public enum BloodTargetMode { TopDamage, Rotating, Random }
    public enum MineBehavior { WaitAtEntrance, Off }
    public enum LossMode { ReviveOrLose, InstantLoss }
}
