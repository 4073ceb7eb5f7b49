/*
 * Flattens the director's current vendetta and downed-target state into plain fields that the host
 * joins into a 14-field separated string and clients parse back. Between updates Age counts the
 * timers down locally. ChangeKey is the same string with the leap timer reduced to on or off and
 * the revive timer left empty, so a ticking clock alone does not count as a change.
 */
using System;

namespace Vendetta
{
    // What the HUD needs, captured once.
    //
    // A plain copy of the director's state, which also lets the client show the same
    // thing without running a director. It is what the lobby markers are made of on the wire.
    public class VendettaView
    {
        public uint MonsterNetId;

        /// <summary>
        /// An empty string, not null, means no monster; HasMonster tests only this.
        /// </summary>
        public string MonsterName = "";
        public string TargetName = "";
        public string Perk = "";
        public string Status = "";
        public bool IsNemesis;
        public bool IsGreed;
        public bool HuntingKing;
        public int Hits;
        /// <summary>
        /// Defaults to 1, and From and Parse both keep it at 1 or more.
        /// </summary>
        public int MaxHits = 1;
        public float LeapsIn;

        public string DownedName = "";
        public bool ReviveSecured;
        public float ReviveRemaining;

        public bool HasMonster => MonsterName.Length > 0;

        public static VendettaView From(VendettaDirector d, VendettaSettings s, Func<IGameMonster, uint> netId)
        {
            var v = new VendettaView();

            // Filled in even without a current vendetta, so a revive countdown can travel on its
            // own.
            if (d.DownedTarget != null)
            {
                v.DownedName = d.DownedTarget.Name;
                v.ReviveSecured = d.ReviveSecured;
                v.ReviveRemaining = Math.Max(0f, d.ReviveRemaining);
            }

            var c = d.Current;
            // Without a current vendetta the names stay empty, so HasMonster is false.
            if (c == null) return v;

            v.MonsterNetId = netId(c.Monster);
            v.MonsterName = c.MonsterName;
            v.TargetName = c.Target.Name;
            v.IsNemesis = c.IsNemesis;
            v.IsGreed = c.IsGreedWave;
            v.HuntingKing = c.HuntingKing;
            v.Perk = c.IsNemesis && c.Perk != NemesisPerk.None ? NemesisRecord.PerkLabel(c.Perk) : "";
            // A fractional cap is rounded up, so MaxHits 6.5 shows as 7; Hits is truncated and
            // then clamped, so 5.5 shows as 5.
            v.MaxHits = Math.Max(1, (int)Math.Ceiling(s.MaxHits));
            v.Hits = Math.Min(v.MaxHits, (int)c.Stacks.Hits);

            // The leap telegraph outranks the mine states, and only one status is shown.
            v.Status = c.TelegraphRemaining > 0f ? "LEAPING!"
                     : c.WaitingAtMine ? (c.ArrivedAtMine ? "WAITING AT THE MINES" : "HEADING TO THE MINES")
                     : "";
            // The countdown is sent only when there is no status text and the monster is
            // sheltered.
            v.LeapsIn = v.Status.Length == 0 && c.Sheltered ? c.ShelterRemaining : 0f;
            return v;
        }

        // Runs on the client too, so it has to expire on its own between packets.
        public void Age(float dt)
        {
            // Floored at 0.01, so a running countdown never reaches zero locally and stays on
            // until a new view replaces it.
            if (LeapsIn > 0f) LeapsIn = Math.Max(0.01f, LeapsIn - dt);
            // A secured revive freezes its remaining time.
            if (!ReviveSecured) ReviveRemaining = Math.Max(0f, ReviveRemaining - dt);
        }

        // What changes between two views is the only thing worth sending.
        public string ChangeKey() =>
            Write(LeapsIn > 0f ? "1" : "0", "");

        /// <summary>
        /// A control character, which Clean strips from text fields so a name cannot shift the
        /// fields after it.
        /// </summary>
        private const char Separator = '\u001F';
        /// <summary>
        /// Parse rejects anything shorter and ignores extra fields.
        /// </summary>
        private const int FieldCount = 14;

        /// <summary>
        /// Timers go out with two decimals in the invariant culture, so 3.456 becomes 3.46 in every
        /// locale.
        /// </summary>
        public string Serialize() => Write(Num(LeapsIn), Num(ReviveRemaining));

        /// <summary>
        /// This order fixes the positions Parse reads from.
        /// </summary>
        private string Write(string leapsIn, string revive) => string.Join(Separator.ToString(), new[]
        {
            MonsterNetId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Clean(MonsterName), Clean(TargetName), Clean(Perk), Clean(Status),
            IsNemesis ? "1" : "0", IsGreed ? "1" : "0", HuntingKing ? "1" : "0",
            Hits.ToString(System.Globalization.CultureInfo.InvariantCulture),
            MaxHits.ToString(System.Globalization.CultureInfo.InvariantCulture),
            leapsIn, Clean(DownedName), ReviveSecured ? "1" : "0", revive
        });

        public static VendettaView Parse(string text)
        {
            var parts = text != null ? text.Split(Separator) : new string[0];
            // Null text or fewer than 14 fields yields null.
            if (parts.Length < FieldCount) return null;

            var v = new VendettaView
            {
                MonsterName = parts[1], TargetName = parts[2], Perk = parts[3], Status = parts[4],
                IsNemesis = parts[5] == "1", IsGreed = parts[6] == "1", HuntingKing = parts[7] == "1",
                DownedName = parts[11], ReviveSecured = parts[12] == "1",
            };

            // Any numeric field that fails to parse discards the whole view, even though its text
            // fields were already set.
            if (!uint.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out v.MonsterNetId)
                || !int.TryParse(parts[8], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out v.Hits)
                || !int.TryParse(parts[9], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out v.MaxHits)
                || !float.TryParse(parts[10], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v.LeapsIn)
                || !float.TryParse(parts[13], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v.ReviveRemaining))
                return null;

            // Clamped to 1..50 after parsing.
            v.MaxHits = Math.Min(50, Math.Max(1, v.MaxHits));
            return v;
        }

        private static string Num(float f) => f.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        private static string Clean(string s) => (s ?? "").Replace(Separator, ' ');
    }
}
