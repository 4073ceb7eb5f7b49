using System;
using System.Globalization;

namespace Vendetta
{
    /// <summary>
    /// Everything a client needs to render the vendetta without owning any of it.
    /// Unity-free, so it can be serialised and parsed without the game.
    /// </summary>
    public class VendettaView
    {
        public uint MonsterNetId;                // 0 when there is nothing to point at
        public string MonsterName = "";
        public string TargetName = "";
        public string Perk = "";
        public string Status = "";
        public bool IsNemesis, IsGreed, HuntingKing;
        /// <summary>
        /// From and Parse both keep MaxHits at 1 or more.
        /// </summary>
        public int Hits, MaxHits = 1;
        public float LeapsIn;
        public string DownedName = "";
        public bool ReviveSecured;
        public float ReviveRemaining;

        public bool HasMonster => MonsterName.Length > 0;

        /// <summary>Reads the director's state. Needs the game's object to find its id.</summary>
        public static VendettaView From(VendettaDirector d, VendettaSettings s, Func<IGameMonster, uint> netId)
        {
            var v = new VendettaView();
            // This is filled before the monster check, so a downed player's revive countdown still
            // shows when no monster is active.
            if (d.DownedTarget != null)
            {
                v.DownedName = d.DownedTarget.Name;
                v.ReviveSecured = d.ReviveSecured;
                v.ReviveRemaining = Math.Max(0, d.ReviveRemaining);
            }

            VendettaState c = d.Current;
            if (c == null) return v;

            v.MonsterNetId = netId(c.Monster);
            v.MonsterName = c.MonsterName;
            v.TargetName = c.Target.Name;
            v.IsNemesis = c.IsNemesis;
            v.IsGreed = c.IsGreedWave;
            v.HuntingKing = c.HuntingKing;
            v.Perk = c.IsNemesis && c.Perk != NemesisPerk.None ? NemesisRecord.PerkLabel(c.Perk) : "";
            // A fractional cap rounds up, so 5.5 gives 6 bars. Hits is clipped so it never exceeds
            // the bar count.
            v.MaxHits = Math.Max(1, (int)Math.Ceiling(s.MaxHits));
            v.Hits = Math.Min(v.MaxHits, (int)c.Stacks.Hits);
            // A leap telegraph outranks the mine status.
            v.Status = c.TelegraphRemaining > 0 ? "LEAPING!"
                     : c.WaitingAtMine ? (c.ArrivedAtMine ? "WAITING AT THE MINES" : "HEADING TO THE MINES")
                     : "";
            // The leap countdown shows only when there is no other status and the target is
            // sheltered.
            v.LeapsIn = v.Status.Length == 0 && c.Sheltered ? c.ShelterRemaining : 0;
            return v;
        }

        /// <summary>
        /// Ticks local countdowns between syncs and lets the next sync correct the drift.
        /// A running leap countdown stops just above zero, so it still reads as running.
        /// </summary>
        public void Age(float dt)
        {
            if (LeapsIn > 0) LeapsIn = Math.Max(0.01f, LeapsIn - dt);
            // A secured revive's countdown stays where the last sync left it.
            if (!ReviveSecured) ReviveRemaining = Math.Max(0, ReviveRemaining - dt);
        }

        /// <summary>Like the serialised form, but a ticking countdown alone does not change it.</summary>
        public string ChangeKey() => Write(LeapsIn > 0 ? "1" : "0", "");

        public string Serialize() => Write(Num(LeapsIn), Num(ReviveRemaining));

        /// <summary>
        /// Parse reads fields by index in this order. There are exactly FieldCount fields, so
        /// adding or moving one means changing Parse and FieldCount together.
        /// </summary>
        private string Write(string leapsIn, string revive) => string.Join(Separator.ToString(),
            MonsterNetId.ToString(CultureInfo.InvariantCulture), Clean(MonsterName), Clean(TargetName), Clean(Perk), Clean(Status),
            IsNemesis ? "1" : "0", IsGreed ? "1" : "0", HuntingKing ? "1" : "0",
            Hits.ToString(CultureInfo.InvariantCulture), MaxHits.ToString(CultureInfo.InvariantCulture),
            leapsIn, Clean(DownedName), ReviveSecured ? "1" : "0", revive);

        public static VendettaView Parse(string text)
        {
            // Fields beyond FieldCount are ignored, and too few fields reject the frame.
            string[] f = text != null ? text.Split(Separator) : new string[0];
            if (f.Length < FieldCount) return null;
            var v = new VendettaView
            {
                MonsterName = f[1], TargetName = f[2], Perk = f[3], Status = f[4],
                IsNemesis = f[5] == "1", IsGreed = f[6] == "1", HuntingKing = f[7] == "1",
                DownedName = f[11], ReviveSecured = f[12] == "1",
            };
            // One unreadable number rejects the whole frame rather than showing partial data.
            if (!uint.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out v.MonsterNetId)
                || !int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out v.Hits)
                || !int.TryParse(f[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out v.MaxHits)
                || !float.TryParse(f[10], NumberStyles.Float, CultureInfo.InvariantCulture, out v.LeapsIn)
                || !float.TryParse(f[13], NumberStyles.Float, CultureInfo.InvariantCulture, out v.ReviveRemaining))
                return null;
            // Clamp, so a stale or forged count cannot draw an absurd number of bars.
            v.MaxHits = Math.Min(50, Math.Max(1, v.MaxHits));
            return v;
        }

        // Unit separator; Clean strips it from the text fields so they cannot split a frame.
        private const char Separator = (char)0x1F;
        private const int FieldCount = 14;

        /// <summary>
        /// Two decimals, always with a '.' point whatever the locale, to match Parse. For example,
        /// 3.456 becomes "3.46".
        /// </summary>
        private static string Num(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);
        private static string Clean(string s) => (s ?? "").Replace(Separator, ' ');
    }
}
