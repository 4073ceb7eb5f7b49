using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Vendetta
{
    /// <summary>
    /// A monster stopped stalking its kill — it went back underground until someone
    /// summons it, carrying its scars from last time.
    /// </summary>
    public enum NemesisPerk
    {
        None,
        /// <summary>Killed on the wall.</summary>
        WallBreaker,
        /// <summary>Killed at the mine.</summary>
        TunnelStalker,
        /// <summary>Killed anywhere else.</summary>
        ThickHide,
    }

    [Serializable]
    public class NemesisRecord
    {
        public string MonsterName;       // the nemesis's identity
        public string MonsterType;       // the template it was derived from
        public string TargetPlayerId;    // id of the player it killed
        public string TargetPlayerName;
        public float CarriedHits;        // damage already taken — it returns damaged
        public NemesisPerk Perk;
        public int TimesReturned;

        /// <summary>The perk their last kill earned them, by where it happened.</summary>
        public static NemesisPerk PerkForKillZone(Zone zone)
        {
            switch (zone)
            {
                case Zone.Wall: return NemesisPerk.WallBreaker;
                case Zone.Mine: return NemesisPerk.TunnelStalker;
                // Every zone besides Wall and Mine, including ones added later, earns ThickHide.
                default: return NemesisPerk.ThickHide;
            }
        }

        public static string PerkLabel(NemesisPerk perk)
        {
            switch (perk)
            {
                case NemesisPerk.WallBreaker: return "Wall-Breaker";
                case NemesisPerk.TunnelStalker: return "Tunnel Stalker";
                case NemesisPerk.ThickHide: return "Thick Hide";
                // None has no label.
                default: return "";
            }
        }
        /// <summary>
        /// Decides both eviction order and which nemesis FindForPlayers returns first.
        /// </summary>
        public long CreatedUtcTicks;
    }

    /// <summary>The persistent list of nemeses, with its binary-less save format.</summary>
    public class NemesisRoster
    {
        private readonly List<NemesisRecord> _records = new List<NemesisRecord>();
        /// <summary>
        /// The list is read-only, but the records in it are the live, mutable objects.
        /// </summary>
        public IList<NemesisRecord> Records { get { return _records.AsReadOnly(); } }

        /// <summary>Add a nemesis (replacing one with the same monster name), evicting
        /// the oldest while the roster is over its cap.</summary>
        public void Add(NemesisRecord record, int maxActive)
        {
            // Any record with the same name is dropped first, so names stay unique in the roster
            // and a re-added nemesis replaces the stored one.
            _records.RemoveAll(r => r.MonsterName == record.MonsterName);
            _records.Add(record);
            // A cap of zero or less means no limit. The just-added record can itself be evicted if
            // its CreatedUtcTicks is the lowest.
            while (maxActive > 0 && _records.Count > maxActive)
            {
                // OrderBy is stable, so among equal ticks the record earliest in the list goes
                // first.
                NemesisRecord oldest = _records.OrderBy(r => r.CreatedUtcTicks).First();
                _records.Remove(oldest);
            }
        }

        public bool Remove(string monsterName)
        {
            return _records.RemoveAll(r => r.MonsterName == monsterName) > 0;
        }

        /// <summary>A nemesis whose target is among the given player ids, preferring the
        /// oldest that is not already pending (excludeNames).</summary>
        public NemesisRecord FindForPlayers(IEnumerable<string> playerIds, ICollection<string> excludeNames)
        {
            // A null excludeNames excludes nothing; duplicate ids in playerIds are harmless.
            var ids = new HashSet<string>(playerIds);
            return _records
                .Where(r => ids.Contains(r.TargetPlayerId)
                    && (excludeNames == null || !excludeNames.Contains(r.MonsterName)))
                .OrderBy(r => r.CreatedUtcTicks)
                .FirstOrDefault();
        }

        // ---- Save format: "name|type|targetId|targetName|carriedHits|perk|timesReturned|ticks"
        // Fields are escaped so player names may contain any characters.

        public string Save()
        {
            var sb = new StringBuilder();
            // The header starts with '#', so Load skips it.
            sb.AppendLine("# Vendetta nemeses: name|type|targetId|targetName|carriedHits|perk|timesReturned|createdTicks");
            foreach (var r in _records)
            {
                // Esc removes every raw '|' and newline from the text fields, so each line splits
                // back into exactly eight fields.
                sb.AppendLine(string.Join("|", new[]
                {
                    Esc(r.MonsterName), Esc(r.MonsterType), Esc(r.TargetPlayerId), Esc(r.TargetPlayerName),
                    r.CarriedHits.ToString(CultureInfo.InvariantCulture),
                    r.Perk.ToString(),
                    r.TimesReturned.ToString(CultureInfo.InvariantCulture),
                    r.CreatedUtcTicks.ToString(CultureInfo.InvariantCulture),
                }));
            }
            return sb.ToString();
        }

        public static NemesisRoster Load(string text)
        {
            var roster = new NemesisRoster();
            if (string.IsNullOrEmpty(text)) return roster;
            // AppendLine may end lines with CRLF; splitting on '\n' and trimming '\r' reads both
            // endings.
            foreach (string line in text.Split('\n'))
            {
                string l = line.TrimEnd('\r');
                if (l.Length == 0 || l[0] == '#') continue;
                string[] f = l.Split('|');
                // Short lines are skipped; extra trailing fields are ignored.
                if (f.Length < 8) continue;
                try
                {
                    roster._records.Add(new NemesisRecord
                    {
                        MonsterName = Unesc(f[0]),
                        MonsterType = Unesc(f[1]),
                        TargetPlayerId = Unesc(f[2]),
                        TargetPlayerName = Unesc(f[3]),
                        CarriedHits = float.Parse(f[4], CultureInfo.InvariantCulture),
                        Perk = (NemesisPerk)Enum.Parse(typeof(NemesisPerk), f[5]),
                        TimesReturned = int.Parse(f[6], CultureInfo.InvariantCulture),
                        CreatedUtcTicks = long.Parse(f[7], CultureInfo.InvariantCulture),
                    });
                }
                catch (Exception)
                {
                    // A malformed line is skipped; the rest of the roster still loads.
                }
            }
            return roster;
        }

        /// <summary>
        /// Backslash is escaped first so the backslashes added for '|' and newline are not doubled.
        /// '\r' is dropped, not escaped, and null saves as empty, so it loads back as "". For
        /// example, a|b\c becomes a\pb\\c.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\n", "\\n").Replace("\r", "");
        private static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A lone trailing backslash is kept as is; any other escaped character, including
                // a backslash, stands for itself.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'p' ? '|' : c == 'n' ? '\n' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    /// <summary>Names for vengeance monsters.</summary>
    public static class MonsterNames
    {
        private static readonly string[] First = {
            "Grubnak", "Skarr", "Mogg", "Vrask", "Thul", "Gorza", "Krell", "Uzgob",
            "Ratch", "Bolg", "Snikrat", "Durza", "Ghorm", "Yazgul", "Brakka", "Nurk" };
        private static readonly string[] Epithet = {
            "the Beard-Taker", "Dwarfbane", "the Grudgeholder", "Stonebiter",
            "the Patient", "Ironjaw", "the Unforgiving", "Axe-Eater", "the Long Memory",
            "Kingsbane" };

        /// <summary>
        /// Only 160 combinations exist, so repeats happen, and Add then replaces the older record
        /// with that name.
        /// </summary>
        public static string Generate(Random rng)
            => First[rng.Next(First.Length)] + " " + Epithet[rng.Next(Epithet.Length)];
    }
}
