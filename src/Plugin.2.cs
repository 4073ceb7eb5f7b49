using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Vendetta.Game;

namespace Vendetta
{
    // The preset. Everything below it in the F1 menu is the same preset with
    // every value written out; changing one value there reads back as 'Custom'. Choosing a
    // preset rewrites every one of those values, so every preset lands on its own numbers
    // rather than a blend of it and whatever was set before.
    public class VendettaConfig
    {
        private bool _applyingPreset;

        public ConfigEntry<Preset> PresetEntry { get; private set; }
        public VendettaSettings Local { get; private set; }

        // Each setting's entry, so choosing a preset can move every one of them at once.
        private readonly List<Action<VendettaSettings>> _readEntriesInto = new();
        private readonly List<Action<VendettaSettings>> _writeEntriesFrom = new();
        private int _order = 1000;  // count down so the menu keeps declaration order

        public VendettaConfig(ConfigFile cfg)
        {
            PresetEntry = cfg.Bind("1. Preset", "Preset", Preset.Standard,
                new ConfigDescription("Casual / Standard / Brutal overwrite every value below. Changing any single value switches to Custom."));

            Bind(cfg, "2. Targeting", "Blood vendetta target", "Who is hunted on normal waves.",
                null, s => s.BloodTarget, (s, v) => s.BloodTarget = v);
            Bind(cfg, "2. Targeting", "Greed vendetta every N waves", "Targets the top ore miner, and goes straight to the mine entrance if they're underground. 0 = off.",
                new AcceptableValueRange<int>(0, 10), s => s.GreedEveryNWaves, (s, v) => s.GreedEveryNWaves = v);
            Bind(cfg, "2. Targeting", "Max waves in a row for one target", "Same dwarf can't be hunted more than this many waves running. 0 = no limit.",
                new AcceptableValueRange<int>(0, 5), s => s.MaxConsecutiveTargetWaves, (s, v) => s.MaxConsecutiveTargetWaves = v);

            Bind(cfg, "3. Scaling", "Hits per stack step", "Hits on the target needed for each damage/speed step.",
                new AcceptableValueRange<float>(1f, 5f), s => s.HitsPerStep, (s, v) => s.HitsPerStep = v);
            Bind(cfg, "3. Scaling", "Max hits", "Hits stop counting past this.",
                new AcceptableValueRange<float>(1f, 20f), s => s.MaxHits, (s, v) => s.MaxHits = v);
            Bind(cfg, "3. Scaling", "Base damage", "Damage per hit at 0 stacks.",
                new AcceptableValueRange<float>(1f, 100f), s => s.BaseDamage, (s, v) => s.BaseDamage = v);
            Bind(cfg, "3. Scaling", "Damage growth per step", "Damage is multiplied by this each step.",
                new AcceptableValueRange<float>(1f, 3f), s => s.DamageGrowthPerStep, (s, v) => s.DamageGrowthPerStep = v);
            Bind(cfg, "3. Scaling", "Max damage", "Damage per hit never goes above this.",
                new AcceptableValueRange<float>(1f, 200f), s => s.MaxDamage, (s, v) => s.MaxDamage = v);
            Bind(cfg, "3. Scaling", "Base attack interval (s)", "Seconds between attacks at 0 stacks.",
                new AcceptableValueRange<float>(0.3f, 5f), s => s.BaseAttackInterval, (s, v) => s.BaseAttackInterval = v);
            Bind(cfg, "3. Scaling", "Attack interval added per step (s)", "Each step slows its attacks by this much.",
                new AcceptableValueRange<float>(0f, 2f), s => s.IntervalPerStep, (s, v) => s.IntervalPerStep = v);
            Bind(cfg, "3. Scaling", "Blocked hit value", "How much a blocked hit counts toward stacks. 0 = blocking stops growth, 1 = counts fully.",
                new AcceptableValueRange<float>(0f, 1f), s => s.BlockedHitValue, (s, v) => s.BlockedHitValue = v);
            Bind(cfg, "3. Scaling", "Max single hit (% of target HP)", "No hit can do more than this share of the target's max HP.",
                new AcceptableValueRange<float>(10f, 100f), s => s.MaxHitPercentOfTargetHp, (s, v) => s.MaxHitPercentOfTargetHp = v);

            Bind(cfg, "4. Healing", "Heal delay (s)", "Seconds without being damaged before the monster starts healing.",
                new AcceptableValueRange<float>(1f, 30f), s => s.HealDelaySeconds, (s, v) => s.HealDelaySeconds = v);
            Bind(cfg, "4. Healing", "Heal rate (% max HP per second)", "0 = no healing.",
                new AcceptableValueRange<float>(0f, 20f), s => s.HealPercentPerSecond, (s, v) => s.HealPercentPerSecond = v);

            Bind(cfg, "5. Movement", "Wall jump", "Monster can leap onto the walls after its target, and back down when they jump off.",
                null, s => s.WallJumpEnabled, (s, v) => s.WallJumpEnabled = v);
            Bind(cfg, "5. Movement", "Wall jump telegraph (s)", "Crouch-and-roar warning before it leaps.",
                new AcceptableValueRange<float>(0.2f, 3f), s => s.WallJumpTelegraphSeconds, (s, v) => s.WallJumpTelegraphSeconds = v);
            Bind(cfg, "5. Movement", "Courtyard safe time (s)", "Wave 1: how long its target is safe in the courtyard or on the stairs once the monster is at the wall, before it leaps over. The time comes back while they're outside or on the wall. 0 = never safe.",
                new AcceptableValueRange<float>(0f, 60f), s => s.CourtyardSafeSeconds, (s, v) => s.CourtyardSafeSeconds = v);
            Bind(cfg, "5. Movement", "Courtyard safe time lost per wave (s)", "The safe time gets this much shorter every wave. 0 = stays the same.",
                new AcceptableValueRange<float>(0f, 10f), s => s.CourtyardSafeLossPerWave, (s, v) => s.CourtyardSafeLossPerWave = v);
            Bind(cfg, "5. Movement", "Courtyard safe time minimum (s)", "The safe time never gets shorter than this.",
                new AcceptableValueRange<float>(0f, 60f), s => s.CourtyardSafeMinSeconds, (s, v) => s.CourtyardSafeMinSeconds = v);
            Bind(cfg, "5. Movement", "Mine behavior", "WaitAtEntrance: while its target is in the mines, it waits at the entrance and gets stronger. Off: it ignores them until they come out.",
                null, s => s.Mines, (s, v) => s.Mines = v);
            Bind(cfg, "5. Movement", "Mine follow delay (s)", "How long after its target enters the mines before it sets off for the entrance.",
                new AcceptableValueRange<float>(0f, 15f), s => s.MineFollowDelaySeconds, (s, v) => s.MineFollowDelaySeconds = v);
            Bind(cfg, "5. Movement", "Mine wait growth (s per hit)", "While it waits at the mines, it gains one hit toward stacks every this many seconds. 0 = no growth.",
                new AcceptableValueRange<float>(0f, 60f), s => s.MineWaitSecondsPerHit, (s, v) => s.MineWaitSecondsPerHit = v);

            Bind(cfg, "6. Losing", "Loss mode", "ReviveOrLose: the target goes down and can be revived. InstantLoss: the target's death ends the run.",
                null, s => s.Loss, (s, v) => s.Loss = v);
            Bind(cfg, "6. Losing", "Revive window (s)", "Time the group has to revive the downed target. The clock stops once the body is on a revive spot.",
                new AcceptableValueRange<float>(3f, 60f), s => s.ReviveWindowSeconds, (s, v) => s.ReviveWindowSeconds = v);

            Bind(cfg, "7. Nemesis", "Nemesis enabled", "When a vendetta monster downs its target, a random monster type from that wave returns as a Nemesis in a later run.",
                null, s => s.NemesisEnabled, (s, v) => s.NemesisEnabled = v);
            Bind(cfg, "7. Nemesis", "Stack carry-over (%)", "Share of its stacks a Nemesis keeps when it returns.",
                new AcceptableValueRange<float>(0f, 100f), s => s.NemesisStackCarryOverPercent, (s, v) => s.NemesisStackCarryOverPercent = v);
            Bind(cfg, "7. Nemesis", "Max active nemeses", "Oldest is dropped when a new one would go over this.",
                new AcceptableValueRange<int>(1, 10), s => s.MaxActiveNemeses, (s, v) => s.MaxActiveNemeses = v);
            Bind(cfg, "7. Nemesis", "Earliest return wave", "A returning Nemesis appears on this wave or later (once per run).",
                new AcceptableValueRange<int>(1, 15), s => s.NemesisEarliestWave, (s, v) => s.NemesisEarliestWave = v);

            Bind(cfg, "8. Rewards", "Target kill bonus (ore)", "Iron on wave 1 for the hunted dwarf when they land the killing blow. 8 = one stack.",
                new AcceptableValueRange<int>(0, 500), s => s.TargetKillBonusOre, (s, v) => s.TargetKillBonusOre = v);
            Bind(cfg, "8. Rewards", "Early kill bonus (ore each)", "Iron on wave 1 for every player if it dies before reaching max stacks.",
                new AcceptableValueRange<int>(0, 500), s => s.GroupKillBonusOre, (s, v) => s.GroupKillBonusOre = v);
            Bind(cfg, "8. Rewards", "Reward growth (%)", "Both rewards grow by this share of their wave 1 size each time they step up.",
                new AcceptableValueRange<float>(0f, 200f), s => s.RewardGrowthPercent, (s, v) => s.RewardGrowthPercent = v);
            Bind(cfg, "8. Rewards", "Reward growth every N waves", "How often the rewards step up. 2 = every other wave, 1 = every wave, 0 = never.",
                new AcceptableValueRange<int>(0, 10), s => s.RewardGrowthEveryNWaves, (s, v) => s.RewardGrowthEveryNWaves = v);

            // Assigned last: applying it reads the values bound above, so the rest must exist first.
            PresetEntry.SettingChanged += (_, __) => ApplyPreset(PresetEntry.Value);
            // Runs once at startup, before which Local is null. Under any preset but Custom, the
            // values read from the file are replaced by that preset's numbers, so only Custom
            // keeps hand-edited values across a restart.
            ApplyPreset(PresetEntry.Value);
        }

        // One place that does all three jobs for a setting, so adding one can't miss a step:
        // bind it, remember how to read it into the settings, and remember how to fill its box in.
        private void Bind<TValue>(ConfigFile cfg, string section, string key, string description,
            AcceptableValueBase range, Func<VendettaSettings, TValue> get, Action<VendettaSettings, TValue> set)
        {
            // Defaults come from Standard, the preset's own default, so a fresh file reads as
            // Standard rather than Custom.
            TValue fallback = get(VendettaSettings.ForPreset(Preset.Standard));
            var attributes = new ConfigurationManagerAttributes { Order = _order-- };
            var entry = cfg.Bind(section, key, fallback, new ConfigDescription(description, range, attributes));

            // Each closure holds its own entry, so the lists stay in step with the order settings
            // were bound in.
            _readEntriesInto.Add(s => set(s, entry.Value));
            _writeEntriesFrom.Add(s => entry.Value = get(s));

            // A single edited value switches the preset to Custom. Raising the flag first makes
            // the preset's own SettingChanged reach ApplyPreset and return at once, so the edited
            // value isn't overwritten by the old preset's numbers. While a preset is being
            // written, this handler does nothing and ApplyPreset rebuilds once at the end.
            entry.SettingChanged += (_, __) =>
            {
                if (!_applyingPreset && PresetEntry.Value != Preset.Custom)
                {
                    _applyingPreset = true;
                    PresetEntry.Value = Preset.Custom;
                    _applyingPreset = false;
                }
                // By here the flag is down again after any switch to Custom, so an edit by hand
                // always rebuilds.
                if (!_applyingPreset) Rebuild();
            };
        }

        private void ApplyPreset(Preset preset)
        {
            // Reached while an entry handler is switching to Custom. That handler rebuilds after
            // lowering the flag, so rebuilding here too would be redundant.
            if (_applyingPreset) return;

            // Custom leaves every entry as it stands and only refreshes Local.
            if (preset != Preset.Custom)
            {
                _applyingPreset = true;
                VendettaSettings values = VendettaSettings.ForPreset(preset);
                foreach (var write in _writeEntriesFrom) write(values);
                _applyingPreset = false;
            }
            Rebuild();
        }

        /// <summary>
        /// Builds a new object and swaps it in whole, so anything that took Local earlier keeps a
        /// complete set instead of one half-updated. It starts from the chosen preset, so the
        /// values with no entry of their own take that preset's numbers too.
        /// </summary>
        private void Rebuild()
        {
            var s = VendettaSettings.ForPreset(PresetEntry.Value);
            foreach (var read in _readEntriesInto) read(s);
            Local = s;
        }
    }

    // Keeps the scene side of the mod going: the director's clock, the host's announcements,
    // and the markers, stack pips and revive prompt drawn over the scene.
    public class VendettaRunner : MonoBehaviour
    {
        private const float MessageSeconds = 5f;
        private const int MaxMessages = 4;

        private struct Message { public string Text; public float Until; }
        private readonly List<Message> _messages = new();

        // World height to lift the marker above, so it sits over the head.
        private const float MarkerHeight = 2.6f;

        private GUIStyle _name, _target, _pips, _banner, _revive, _debug;
        private LobbySync _sync;
        private VendettaView _view;

        private void Start()
        {
            Plugin.Director.Announce += OnHostAnnounce;
            // If sync can't start, _sync stays null. Host messages still show locally, since
            // OnHostAnnounce stops at the null check before sending.
            try { StartSync(); } catch (Exception ex) { Plugin.LogOnce("Multiplayer sync", ex); }
        }

        private void StartSync()
        {
            _sync = new LobbySync(Plugin.Log, Plugin.Bridge);
            _sync.MessageReceived += (text, onlyFor) =>
            {
                Plugin.Log.LogInfo("[Vendetta, from host] " + text);
                OnAnnounce(text, onlyFor);
            };
        }

        private void OnDestroy()
        {
            // Director may already be gone when this object is destroyed.
            if (Plugin.Director != null) Plugin.Director.Announce -= OnHostAnnounce;
        }

        // The host shows its own messages directly, and sends them on. A private one
        // (a nemesis note) goes only to the dwarf it is about.
        private void OnHostAnnounce(string text, string onlyForPlayerId)
        {
            // The host sees private notes only when they are about its own player, through the
            // same filter clients use.
            OnAnnounce(text, onlyForPlayerId);

            if (_sync == null) return;
            try { _sync.SendMessage(text, onlyForPlayerId); }
            catch (Exception ex) { Plugin.LogOnce("Multiplayer sync", ex); }
        }

        // Adds a message to the on-screen list if it is for this player, or for everyone.
        private void OnAnnounce(string text, string onlyForPlayerId)
        {
            if (onlyForPlayerId != null)
            {
                PlayerHandle local = Plugin.Bridge.LocalPlayer;
                // If the local player isn't known yet, a private message is shown rather than
                // dropped.
                if (local != null && local.Id != onlyForPlayerId) return;
            }
            _messages.Add(new Message { Text = text, Until = Time.time + MessageSeconds });
            while (_messages.Count > MaxMessages) _messages.RemoveAt(0);
        }

        /// <summary>
        /// Tick and view are guarded apart, so a failure in one still lets the other run this
        /// frame.
        /// </summary>
        private void Update()
        {
            // One bad frame must not stop the ticks the rest of the game runs on.
            try { Plugin.Director.Tick(Time.deltaTime); }
            catch (Exception ex) { Plugin.LogOnce("Tick", ex); }

            try { UpdateView(); }
            catch (Exception ex) { Plugin.LogOnce("View", ex); }
        }

        // What the screen is drawn from this frame: built from the director on the host,
        // and the copy received from the host on the clients.
        private void UpdateView()
        {
            bool host = Plugin.Bridge.IsHost;
            _view = host
                ? VendettaView.From(Plugin.Director, Plugin.Active, Plugin.Bridge.NetIdOf)
                : null;

            if (_sync == null) return;
            // Unscaled time keeps the sync clock running while the game's time scale is slowed or
            // paused.
            try { _sync.Tick(Time.unscaledDeltaTime, _view); }
            catch (Exception ex) { Plugin.LogOnce("Multiplayer sync", ex); }

            // Clients draw only what the host sent. If sync failed to start, _view stays null on a
            // client and nothing is drawn.
            if (!host) _view = _sync.Received;
        }

        // Where the marker is drawn from: the director's copy where there is one, or the
        // network identity for the monster where there is only the clients' copy.
        private Transform MonsterTransform()
        {
            VendettaState state = Plugin.Director.Current;
            Component found = Plugin.Bridge.IsHost
                ? (state != null && state.Monster is MonsterHandle m ? m.C : null)
                : Plugin.Bridge.FindByNetId(_view.MonsterNetId);
            // Unity's bool check on a Component also treats a destroyed object as missing, not
            // only null.
            return found ? found.transform : null;
        }

        /// <summary>
        /// OnGUI runs several times a frame, so one failing part is caught and logged without
        /// ending the rest of the overlay's life.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                EnsureStyles();
                DrawMarker();
                DrawRevive();
                DrawMessages();
                if (Plugin.DebugOverlay.Value) DrawDebug();
            }
            catch (Exception ex) { Plugin.LogOnce("OnGUI", ex); }
        }

        private void DrawMarker()
        {
            // Copied once so every check and draw below uses the same view.
            VendettaView view = _view;
            Camera cam = Camera.main;
            if (view == null || !view.HasMonster || cam == null) return;

            Transform t = MonsterTransform();
            if (!t) return;

            // The lift scales with the monster's height: at scale 1.5 the marker sits 3.9 units
            // up.
            Vector3 screen = cam.WorldToScreenPoint(t.position + Vector3.up * MarkerHeight * t.localScale.y);
            // A point behind the camera still projects to a mirrored x and y, so it is skipped
            // rather than drawn in the wrong place.
            if (screen.z <= 0f) return;

            float x = screen.x;
            // GUI y runs down from the top and screen y up from the bottom: on a 1080-high screen,
            // screen.y 300 becomes 780.
            float y = Screen.height - screen.y;

            string title = view.IsNemesis ? "NEMESIS  " + view.MonsterName : view.MonsterName;
            if (view.Perk.Length > 0) title += "  [" + view.Perk + "]";

            // Each label is 320 wide and centred on the monster by starting 160 to its left.
            Shadowed(new Rect(x - 160f, y - 62f, 320f, 24f), title, _name);
            Shadowed(new Rect(x - 160f, y - 40f, 320f, 22f),
                (view.IsGreed ? "GREED VENDETTA: " : "VENDETTA: ") + (view.HuntingKing ? "THE KING" : view.TargetName),
                _target);

            // Filled pips are hits already taken. The leap is only a countdown while it's on;
            // the caption says plainly what's going on the rest of the time.
            var line = new System.Text.StringBuilder();
            for (int i = 0; i < view.MaxHits; i++)
                line.Append(i < view.Hits ? "●" : "○");

            // Rounded up so the last fraction of a second reads 1s, never 0s, while the countdown
            // is on.
            string caption = view.LeapsIn > 0f
                ? "LEAPS IN " + (int)Math.Ceiling(view.LeapsIn) + "s"
                : view.Status;
            // An empty caption adds no trailing gap.
            if (caption.Length > 0) line.Append("   ").Append(caption);

            Shadowed(new Rect(x - 160f, y - 20f, 320f, 22f), line.ToString(), _pips);
        }

        private void DrawRevive()
        {
            VendettaView view = _view;
            // An empty name means nobody is downed.
            if (view == null || view.DownedName.Length == 0) return;

            string name = view.DownedName.ToUpperInvariant();
            // Once the body is secured the countdown is hidden, since the clock has stopped.
            string text = view.ReviveSecured ? name + " IS BEING REVIVED" : "REVIVE " + name + "  " + view.ReviveRemaining.ToString("0.0") + "s";
            Shadowed(new Rect(0f, Screen.height * 0.22f, Screen.width, 40f), text, _revive);
        }

        // Messages stack down the screen, one line each.
        private void DrawMessages()
        {
            // Expired lines are dropped at draw time, so a message lasts about MessageSeconds from
            // when it arrived.
            _messages.RemoveAll(m => m.Until < Time.time);
            for (int i = 0; i < _messages.Count; i++)
            {
                // Lines start 70 pixels down and sit 30 apart; with at most four, the last one
                // starts at 160.
                Shadowed(new Rect(0f, 70f + i * 30f, Screen.width, 28f), _messages[i].Text, _banner);
            }
        }

        // Everything the mod tried to use: the game classes it looked up by their configured
        // names, each hook and whether it attached, the players and the current vendetta.
        private void DrawDebug()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("VENDETTA DEBUG   (turn off: F1 > 9. Debug)");
            sb.AppendLine("Player class: " + Name(Plugin.Bridge.PlayerType, GameNames.PlayerClass) + "   Monster class: " + Name(Plugin.Bridge.MonsterType, GameNames.MonsterClass));
            sb.AppendLine("Host: " + Plugin.Bridge.IsHost + "   Wave: " + GameHooks.WaveNumber);

            foreach (var h in Plugin.Hooks)
                sb.AppendLine((h.Attached ? "[OK] " : "[--] ") + h.Name + "  " + h.Target);

            IList<IGamePlayer> players = Plugin.Bridge.GetPlayers();
            sb.AppendLine("Players: " + players.Count);
            foreach (PlayerHandle p in players)
            {
                Vec3 pos = p.Position;
                // The health read falls back to -1, so "hp=-1" means the configured health field
                // wasn't found.
                sb.AppendLine("  " + p.Name + (p.IsLocal ? " (you)" : "") + "  Y=" + pos.Y.ToString("0.0") + "  zone=" + p.Zone + "  hp=" + Reflect.GetFloat(p.C, GameNames.PlayerHealth, -1f).ToString("0") + "/" + p.MaxHealth.ToString("0") + (p.IsBlocking ? "  BLOCKING" : "") + (p.IsDowned ? "  DOWNED" : ""));
            }

            VendettaState state = Plugin.Director.Current;
            if (state != null)
            {
                sb.AppendLine("Vendetta: " + state.MonsterName + " -> " + state.Target.Name + "  hits " + state.Stacks.Hits.ToString("0.0") + "  dmg " + state.Stacks.CurrentDamage.ToString("0.0") + "  every " + state.Stacks.CurrentAttackInterval.ToString("0.00") + "s  monster zone=" + state.Monster.Zone);
            }

            sb.AppendLine("Nemeses saved: " + Plugin.Director.Roster.Records.Count);

            GUI.Label(new Rect(12f, 12f, 900f, 600f), sb.ToString(), _debug);
        }

        private static string Name(Type found, string configured)
        {
            // Tells "no name configured" apart from "a name was configured but no such class was
            // found".
            if (string.IsNullOrEmpty(configured)) return "(not set)";
            return found != null ? found.Name : "NOT FOUND '" + configured + "'";
        }


        private void EnsureStyles()
        {
            // Built lazily because GUI.skin can only be read inside OnGUI. _name stands for all
            // six being made.
            if (_name != null) return;
            _name = Style(18, FontStyle.Bold, new Color(1f, 0.84f, 0.35f));
            _target = Style(16, FontStyle.Bold, new Color(1f, 0.3f, 0.25f));
            _pips = Style(16, FontStyle.Normal, new Color(1f, 0.55f, 0.3f));
            _banner = Style(20, FontStyle.Bold, new Color(1f, 0.9f, 0.75f));
            _revive = Style(30, FontStyle.Bold, new Color(1f, 0.25f, 0.2f));
            _debug = Style(13, FontStyle.Normal, Color.white);
            // The debug block reads as a left-aligned list; every other style stays centred.
            _debug.alignment = TextAnchor.UpperLeft;
        }

        private static GUIStyle Style(int size, FontStyle fontStyle, Color color)
        {
            return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fontStyle, alignment = TextAnchor.MiddleCenter, normal = { textColor = color } };
        }

        // Outline by hand, since this font has no shadow effect of its own.
        private static void Shadowed(Rect r, string text, GUIStyle style)
        {
            // The styles are shared, so the colour is borrowed for the black copy and put back
            // before the real text is drawn on top, 2 pixels up and left.
            Color c = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
        }
    }
}
