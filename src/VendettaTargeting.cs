/*
 * Chooses which player the vendetta hunts from per-player damage and ore figures for the wave.
 * Greed waves rank by ore, and other waves follow BloodTarget: top damage, rotation by id, or
 * random. Pick appends each choice to a history that rotation and the consecutive-wave limit both
 * read and that only ResetForNewRun clears. PickNext reads that history through rotation but never
 * adds to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vendetta
{
    /// <summary>
    /// The figures the picker ranks on; PlayerId is compared for equality against the history and
    /// sorted ordinally in rotation.
    /// </summary>
    public class PlayerWaveStats
    {
        public string PlayerId;
        public string DisplayName;
        public float DamageDealt;
        public float OreMined;
    }

    // Picks the next Vendetta target.
    //
    // Greed waves run on ore. Everything else runs on damage, rotates, or is random.
    public class VendettaTargeting
    {
        private readonly Func<VendettaSettings> _settings;
        private readonly Random _rng;
        private readonly List<string> _history = new List<string>();

        public VendettaTargeting(Func<VendettaSettings> settings, Random rng = null)
        {
            _settings = settings;
            _rng = rng ?? new Random();
        }

        public bool IsGreedWave(int waveNumber)
        {
            var every = _settings().GreedEveryNWaves;
            // Example: a value of 3 makes waves 3, 6 and 9 greed waves; zero or less turns them
            // off, and wave 0 is never one.
            return every > 0 && waveNumber > 0 && waveNumber % every == 0;
        }

        public VendettaPick Pick(int waveNumber, IList<PlayerWaveStats> players)
        {
            if (players == null || players.Count == 0)
                return default;

            var s = _settings();
            var greed = IsGreedWave(waveNumber);

            List<PlayerWaveStats> order;
            // Each ranked branch breaks ties with a random ThenBy, so equal players are not always
            // chosen in list order.
            if (greed)                                       // head-hunting
                order = players.OrderByDescending(p => p.OreMined).ThenBy(_ => _rng.Next()).ToList();
            else if (s.BloodTarget == BloodTargetMode.TopDamage)
                order = players.OrderByDescending(p => p.DamageDealt).ThenBy(_ => _rng.Next()).ToList();
            else if (s.BloodTarget == BloodTargetMode.Rotating)
                order = RotationOrder(players);
            else
                order = players.OrderBy(_ => _rng.Next()).ToList();

            // Everyone at zero on the goal: pick at random
            if ((greed ? players.All(p => p.OreMined <= 0f) : players.All(p => p.DamageDealt <= 0f))
                && s.BloodTarget != BloodTargetMode.Rotating)
                order = players.OrderBy(_ => _rng.Next()).ToList();

            // Last resort: just use the top (or only) player, rather than having no target.
            var pick = order.FirstOrDefault(p => !HitConsecutiveLimit(p.PlayerId, s))
                       ?? order[0];

            // Recorded before returning, so the next rotation starts after this player and the
            // limit check counts this wave. When every player is at the limit, order[0] is still
            // picked and recorded.
            _history.Add(pick.PlayerId);
            return new VendettaPick { Target = pick, IsGreedWave = greed };
        }

        // Picks the next target from the players in the room right now, skipping anyone
        // already hunted this wave. Once everyone has been hunted it only avoids the last
        // target, and a lobby of one gets that player again.
        public PlayerWaveStats PickNext(
            bool greed,
            IList<PlayerWaveStats> players,
            ICollection<string> huntedThisWave,
            string lastTargetId)
        {
            if (players == null || players.Count == 0)
                return null;

            // A null huntedThisWave counts nobody as hunted.
            var unhunted = players.Where(p => huntedThisWave == null || !huntedThisWave.Contains(p.PlayerId)).ToList();
            if (unhunted.Count == 0)
                unhunted = players.Where(p => p.PlayerId != lastTargetId).ToList();   // everyone hunted once already
            // Reached only when every player has lastTargetId as their id, as in a lobby of one.
            if (unhunted.Count == 0)
                unhunted = players.ToList();                                           // a lobby of one

            var s = _settings();

            if (greed)
                return unhunted.OrderByDescending(p => p.OreMined).ThenBy(_ => _rng.Next()).First();
            if (s.BloodTarget == BloodTargetMode.TopDamage)
                return unhunted.OrderByDescending(p => p.DamageDealt).ThenBy(_ => _rng.Next()).First();
            if (s.BloodTarget == BloodTargetMode.Rotating)
                return RotationOrder(unhunted)[0];

            return unhunted.OrderBy(_ => _rng.Next()).First();
        }

        private bool HitConsecutiveLimit(string playerId, VendettaSettings s)
        {
            var limit = s.MaxConsecutiveTargetWaves;
            // The limit applies only once the history holds at least limit entries; zero or less
            // disables it.
            if (limit <= 0 || _history.Count < limit) return false;

            // True only when the last limit entries are all this player: with limit 2 and history
            // A, B, B, player B is blocked and A is not.
            for (int i = _history.Count - limit; i < _history.Count; i++)
                if (_history[i] != playerId) return false;
            return true;
        }

        private List<PlayerWaveStats> RotationOrder(IList<PlayerWaveStats> players)
        {
            // Sorted ordinally by id, so the cycle is the same whatever order the players arrive
            // in.
            var ordered = players.OrderBy(p => p.PlayerId, StringComparer.Ordinal).ToList();
            string last = _history.Count > 0 ? _history[_history.Count - 1] : null;
            int lastIndex = ordered.FindIndex(p => p.PlayerId == last);
            // Starts just after the last recorded target, or at the first id when the history is
            // empty or that player is absent. Example: ids A, B, C with last B give C, A, B.
            int startIndex = lastIndex < 0 ? 0 : lastIndex + 1;

            var rotated = new List<PlayerWaveStats>();
            for (int i = 0; i < ordered.Count; i++)
                rotated.Add(ordered[(startIndex + i) % ordered.Count]);
            return rotated;
        }

        public void ResetForNewRun() => _history.Clear();
    }

    /// <summary>One wave's choice: who is hunted, and whether it is a greed wave.</summary>
    public struct VendettaPick
    {
        public PlayerWaveStats Target;
        public bool IsGreedWave;
    }
}
