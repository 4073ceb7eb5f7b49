/*
 * Counts seconds since a player last damaged the monster and, each tick, returns the healing owed
 * for only the part of the frame that lies past HealDelaySeconds. OnDamagedByPlayer resets the
 * count, so healing stops until the delay has passed again.
 */
using System;

namespace Vendetta
{
    // Vendetta monsters heal once they have gone undamaged for the delay.
    //
    // Returns the heal for the elapsed frame instead of applying it, because applying it
    // is the game's side.
    public class VendettaRegen
    {
        private readonly Func<VendettaSettings> _settings;

        public float SecondsSinceDamaged { get; private set; }

        public VendettaRegen(Func<VendettaSettings> settings)
        {
            _settings = settings;
        }

        // Any damage from a player restarts the delay.
        public void OnDamagedByPlayer()
        {
            SecondsSinceDamaged = 0f;
        }

        // Called once per frame for the current vendetta monster.
        public float Tick(float deltaTime, float monsterMaxHp)
        {
            var s = _settings();
            var before = SecondsSinceDamaged;

            SecondsSinceDamaged += deltaTime;

            // Only time beyond the delay counts, so a frame that crosses it heals a fraction:
            // before 7.9, delta 0.2 and delay 8 give 0.1 seconds, and 200 max HP at 5 percent per
            // second then returns 1.
            float healingTime = SecondsSinceDamaged - Math.Max(before, s.HealDelaySeconds);
            if (healingTime <= 0f) return 0f; // still inside the delay

            return monsterMaxHp * s.HealPercentPerSecond / 100f * healingTime;
        }
    }
}
