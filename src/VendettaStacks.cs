/*
 * Tracks a float count of hits on the current target and turns it into escalation: Step counts the
 * whole blocks of HitsPerStep reached, and both damage and attack interval are derived from Step.
 * Settings are read through the delegate on every call, so a preset change reaches an existing
 * instance at once. The constructor clamps Hits to 0..MaxHits, and the adders only cap it at
 * MaxHits.
 */
using System;

namespace Vendetta
{
    // Stacks and what they buy: more damage per hit, and a changed attack interval,
    // both growing by whole steps.
    public class VendettaStacks
    {
        private readonly Func<VendettaSettings> _settings;

        public float Hits { get; private set; }

        public VendettaStacks(Func<VendettaSettings> settings, float startingHits = 0f)
        {
            _settings = settings;
            Hits = Math.Min(Math.Max(0f, startingHits), settings().MaxHits);
        }

        // Called whenever the target is hit. A blocked hit counts for BlockedHitValue.
        public void RegisterHitOnTarget(bool blocked)
        {
            var s = _settings();
            // With the defaults two blocked hits add 1 in total, while a BlockedHitValue of 0
            // makes a blocked hit add nothing.
            Hits = Math.Min(Hits + (blocked ? s.BlockedHitValue : 1f), s.MaxHits);
        }

        public void AddHits(float hits)
        {
            Hits = Math.Min(Hits + Math.Max(0f, hits), _settings().MaxHits);
        }

        // Whole steps of escalation, 0 for every one of the first HitsPerStep hits.
        public int Step
        {
            get
            {
                var s = _settings();
                // The 0.0001 nudge stops float sums that should land exactly on a boundary, such
                // as 0.5 + 0.5 + 1, from flooring one step short. With HitsPerStep 2, Hits 5 gives
                // Step 2, and a HitsPerStep of zero or less turns escalation off.
                return s.HitsPerStep <= 0f ? 0 : (int)Math.Floor((Hits + 0.0001f) / s.HitsPerStep);
            }
        }

        // Damage per hit, capped at MaxDamage.
        public float CurrentDamage
        {
            get
            {
                var s = _settings();
                // With defaults, Step 2 gives 10 * 1.65^2 = 27.2, and Step 3 (Hits 6) gives 44.9,
                // just under MaxDamage 45.
                return Math.Min(s.BaseDamage * (float)Math.Pow(s.DamageGrowthPerStep, Step), s.MaxDamage);
            }
        }

        // Between one hit and the next.
        public float CurrentAttackInterval
        {
            get
            {
                var s = _settings();
                // Grows linearly per step: the defaults give 1 + 0.75 * Step, so 2.5 seconds at
                // Step 2.
                return s.BaseAttackInterval + s.IntervalPerStep * Step;
            }
        }

        // What one hit takes off the target.
        //
        // Capped at a percentage of the target's max health, not only at the raw damage.
        public float DamageAgainst(float targetMaxHp, bool blocked)
        {
            if (blocked) return 0f;   // the guard did what it should have
            // Example: a target with 100 max HP and the default 60 percent caps at 60, so 44.9
            // damage passes unchanged, while a 50 HP target caps at 30.
            var cap = targetMaxHp * _settings().MaxHitPercentOfTargetHp / 100f;
            return Math.Min(CurrentDamage, cap);
        }

        // What survives onto the nemesis if they survive.
        public float NemesisCarryOverHits()
        {
            // With the default 50 percent, 6 hits carry over as 3, which is Step 1 under
            // HitsPerStep 2.
            return Hits * _settings().NemesisStackCarryOverPercent / 100f;
        }
    }
}
