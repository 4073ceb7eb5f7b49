/*
 * Holds every tunable of the vendetta as public fields with defaults, plus two values derived per
 * wave. ForPreset starts from these defaults and overwrites a set of fields for Casual or Brutal;
 * any other preset keeps the defaults. CourtyardSafeOnWave shrinks the courtyard safe time by wave
 * number, and RewardOnWave grows ore rewards by wave number.
 */
using System;

namespace Vendetta
{
    /// <summary>
    /// Plain data for the vendetta's tunables.
    /// No Unity or BepInEx references, so the math can be tested outside the game.
    /// </summary>
    [Serializable]
    public class VendettaSettings
    {
        public BloodTargetMode BloodTarget;
        public MineBehavior Mines;
        public LossMode Loss;

        /// <summary>
        /// In VendettaTargeting, a wave whose number is a multiple of this is a greed wave; zero or
        /// less turns greed waves off.
        /// </summary>
        public int GreedEveryNWaves = 3;
        /// <summary>
        /// Zero or less removes the limit on targeting the same player in consecutive waves.
        /// </summary>
        public int MaxConsecutiveTargetWaves = 2;

        public float HitsPerStep = 2f;
        /// <summary>
        /// VendettaView rounds this up, with a minimum of 1, to get the number of hit bars.
        /// </summary>
        public float MaxHits = 6f;

        public float BaseDamage = 10f;
        public float DamageGrowthPerStep = 1.65f;
        public float MaxDamage = 45f;

        public float BaseAttackInterval = 1f;
        public float IntervalPerStep = 0.75f;

        public float BlockedHitValue = 0.5f;

        public float MaxHitPercentOfTargetHp = 60f;

        public float HealDelaySeconds = 8f;
        public float HealPercentPerSecond = 5f;

        public bool WallJumpEnabled = true;
        public float WallJumpTelegraphSeconds = 1f;

        public float CourtyardSafeSeconds = 15f;
        public float CourtyardSafeLossPerWave = 1f;
        public float CourtyardSafeMinSeconds = 5f;

        public float MineFollowDelaySeconds = 4f;
        public float MineWaitSecondsPerHit = 10f;

        public float ReviveWindowSeconds = 25f;

        public bool NemesisEnabled = true;
        public float NemesisStackCarryOverPercent = 50f;
        public int MaxActiveNemeses = 3;
        public int NemesisEarliestWave = 3;

        public int TargetKillBonusOre = 8;
        public int GroupKillBonusOre = 4;

        public float RewardGrowthPercent = 50;
        public int RewardGrowthEveryNWaves = 2;

        public static VendettaSettings ForPreset(Preset preset)
        {
            var s = new VendettaSettings();
            switch (preset)
            {
                case Preset.Casual:
                    s.GreedEveryNWaves = 4;
                    s.DamageGrowthPerStep = 1.5f;
                    s.MaxDamage = 35f;
                    s.BlockedHitValue = 0f;
                    s.MaxHitPercentOfTargetHp = 45;
                    s.HealDelaySeconds = 12;
                    s.HealPercentPerSecond = 3;
                    s.WallJumpTelegraphSeconds = 1.5f;
                    s.CourtyardSafeSeconds = 25;
                    s.CourtyardSafeMinSeconds = 10;
                    s.ReviveWindowSeconds = 35;
                    s.NemesisStackCarryOverPercent = 25;
                    s.MineFollowDelaySeconds = 6;
                    s.NemesisEarliestWave = 4;
                    s.MineWaitSecondsPerHit = 15;
                    s.TargetKillBonusOre = 12;
                    s.GroupKillBonusOre = 6;
                    break;
                case Preset.Brutal:
                    s.GreedEveryNWaves = 2;
                    s.MaxConsecutiveTargetWaves = 3;
                    s.DamageGrowthPerStep = 1.8f;
                    s.MaxDamage = 60f;
                    s.BlockedHitValue = 1;
                    s.MaxHitPercentOfTargetHp = 75;
                    s.HealDelaySeconds = 5;
                    s.HealPercentPerSecond = 8;
                    s.WallJumpTelegraphSeconds = 0.7f;
                    s.CourtyardSafeSeconds = 8;
                    s.CourtyardSafeMinSeconds = 3;
                    s.ReviveWindowSeconds = 15;
                    s.NemesisStackCarryOverPercent = 75;
                    s.MaxActiveNemeses = 5;
                    s.MineFollowDelaySeconds = 2;
                    s.NemesisEarliestWave = 2;
                    s.MineWaitSecondsPerHit = 6;
                    s.TargetKillBonusOre = 6;
                    s.GroupKillBonusOre = 2;
                    break;
            }
            return s;
        }

        /// <summary>
        /// A shallow field copy made by MemberwiseClone, so assigning fields on the clone leaves
        /// this instance's fields unchanged.
        /// </summary>
        public VendettaSettings Clone() => (VendettaSettings)MemberwiseClone();

        /// <summary>The courtyard safe time on a given wave: shrinks per wave down to the minimum.</summary>
        public float CourtyardSafeOnWave(int wave)
        {
            // Waves at or below 1 lose nothing. With defaults, wave 8 gives 15 - 7 = 8 s, and wave
            // 12 gives 4 s, which the next line raises to 5 s.
            float raw = CourtyardSafeSeconds - CourtyardSafeLossPerWave * Math.Max(0, wave - 1);
            // The floor is capped at CourtyardSafeSeconds, so a minimum set above the base never
            // lengthens the safe time.
            return Math.Max(raw, Math.Min(CourtyardSafeSeconds, CourtyardSafeMinSeconds));
        }

        public int RewardOnWave(int baseAmount, int wave)
        {
            // Growth steps are counted from wave 1 by integer division, and a divisor of zero or
            // less means no growth. With defaults, wave 4 gives step 3/2 = 1 and wave 5 gives step
            // 2.
            int step = RewardGrowthEveryNWaves > 0 ? Math.Max(0, wave - 1) / RewardGrowthEveryNWaves : 0;
            // Each step adds RewardGrowthPercent of the base. Example: a base of 8 at step 2 with
            // 50% gives 8 * 2.0 = 16, while a base of 5 at step 1 gives 7.5, which rounds away
            // from zero to 8.
            return (int)Math.Round(baseAmount * (1.0 + (step * RewardGrowthPercent) / 100.0), MidpointRounding.AwayFromZero);
        }
    }
}
