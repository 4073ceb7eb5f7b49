using System;
using System.Collections.Generic;
using System.Linq;

namespace Vendetta
{
    /// <summary>Picks the vendetta monster's target wave by wave.</summary>
    /// <remarks>
    /// On a greed wave the target is whoever mined the most ore. Otherwise the blood
    /// mode decides: the top damage dealer, a rotation through the players, or a random
    /// pick. No player is targeted more than the configured number of waves in a row
    /// while someone else is available.
    /// </remarks>
    public class VendettaTargeting
    {
        private readonly Func<VendettaSettings> _settings;
        private readonly Random _rng;
        /// <summary>
        /// Every pick goes in here, in order. The consecutive limit and the rotation both read it,
        /// and only ResetForNewRun clears it.
        /// </summary>
        private readonly List<string> _history = new List<string>();

        public VendettaTargeting(Func<VendettaSettings> settings, Random rng = null)
        {
            _settings = settings;
            _rng = rng ?? new Random();
        }

        public bool IsGreedWave(int waveNumber)
        {
            int every = _settings().GreedEveryNWaves;
            // Zero or less turns greed waves off, and wave 0 is never one. With 3, waves 3, 6 and
            // 9 are greed waves.
            return every > 0 && waveNumber > 0 && waveNumber % every == 0;
        }

        public VendettaPick Pick(int waveNumber, IList<PlayerWaveStats> players)
        {
            // The default pick has no target, and nothing is added to the history.
            if (players == null || players.Count == 0) return default(VendettaPick);

            VendettaSettings s = _settings();
            bool greed = IsGreedWave(waveNumber);

            List<PlayerWaveStats> pool;
            // Ties are broken at random, so equal ore counts do not always favour the first listed
            // player.
            if (greed)
                pool = players.OrderByDescending(p => p.OreMined).ThenBy(_ => _rng.Next()).ToList();
            else switch (s.BloodTarget)
            {
                case BloodTargetMode.MostDamageDealt:
                    pool = players.OrderByDescending(p => p.DamageDealt).ThenBy(_ => _rng.Next()).ToList();
                    break;
                case BloodTargetMode.Rotating:
                    pool = RotationOrder(players);
                    break;
                default:
                    pool = players.OrderBy(_ => _rng.Next()).ToList();
                    break;
            }

            // Nobody has mined or dealt damage yet: fall back to a random pick.
            bool noDataAnywhere = greed
                ? players.All(p => p.OreMined <= 0f)
                : players.All(p => p.DamageDealt <= 0f);
            // Rotation keeps its order even with no data, so the turn sequence is not broken.
            if (noDataAnywhere && s.BloodTarget != BloodTargetMode.Rotating)
                pool = players.OrderBy(_ => _rng.Next()).ToList();

            // When every player in the pool is at the limit, the top of the pool is picked anyway,
            // so a lone player is still hunted.
            PlayerWaveStats target = pool.FirstOrDefault(p => !HitConsecutiveLimit(p.PlayerId, s)) ?? pool[0];

            _history.Add(target.PlayerId);
            return new VendettaPick {Target = target, IsGreedWave = greed};
        }

        private bool HitConsecutiveLimit(string playerId, VendettaSettings s)
        {
            int max = s.MaxConsecutiveTargetWaves;
            // Zero or less disables the limit. With 2 and a history ending A, A, player A is
            // skipped.
            if (max <= 0 || _history.Count < max) return false;
            for (int i = _history.Count - max; i < _history.Count; i++)
                if (_history[i] != playerId) return false;
            return true;
        }

        private List<PlayerWaveStats> RotationOrder(IList<PlayerWaveStats> players)
        {
            List<PlayerWaveStats> roster = players
                .OrderBy(p => p.PlayerId, StringComparer.Ordinal).ToList();

            // The rotation starts after the last target, or from the first player if that target
            // has left. With roster A, B, C and B last, the order is C, A, B.
            string last = _history.Count == 0 ? null : _history[_history.Count - 1];
            int lastIndex = roster.FindIndex(p => p.PlayerId == last);
            int start = lastIndex < 0 ? 0 : lastIndex + 1;

            var ordered = new List<PlayerWaveStats>();
            for (int i = 0; i < roster.Count; i++)
                ordered.Add(roster[(start + i) % roster.Count]);
            return ordered;
        }

        public void ResetForNewRun() => _history.Clear();
    }
}
