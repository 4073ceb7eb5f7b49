/*
 * Turns the plug-in's BepInEx config into a VendettaSettings object held in Local. The constructor
 * binds a Preset entry and one entry per setting, and each Bind also stores a reader that copies
 * the entry's value into a settings object and a writer that copies a settings value into the
 * entry. Picking a named preset runs every writer with that preset's values, and changing any
 * single entry flips the preset to Custom; both end in Rebuild. The _applyingPreset flag keeps
 * these handlers from setting each other off while entries are being written.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Vendetta
{
    // The preset. Everything below it in the F1 menu is the same preset with
    // every value written out; changing one value there reads back as 'Custom'. Choosing a
    // preset rewrites every one of those values, so every preset lands on its own numbers
    // rather than a blend of it and whatever was set before.
    public class VendettaConfig
    {
        /// <summary>
        /// This is true only while this class is writing entries itself. Entry handlers then
        /// neither flip the preset nor rebuild, and ApplyPreset returns at once.
        /// </summary>
        private bool _applyingPreset;

        public ConfigEntry<Preset> PresetEntry { get; private set; }
        /// <summary>
        /// Null until the constructor's final ApplyPreset; after that only Rebuild replaces it,
        /// each time with a new object.
        /// </summary>
        public VendettaSettings Local { get; private set; }

        // Each setting's entry, so choosing a preset can move every one of them at once.
        private readonly List<Action<VendettaSettings>> _readEntriesInto = new();
        private readonly List<Action<VendettaSettings>> _writeEntriesFrom = new();
        private int _order = 1000;  // count down so the menu keeps declaration order

        public VendettaConfig(ConfigFile cfg)
        {
            // Bound before any setting. Its value from the file decides, at the end of the
            // constructor, whether the file's other values are kept.
            PresetEntry = cfg.Bind("1. Preset", "Preset", Preset.Standard,
                new ConfigDescription("Casual / Standard / Brutal overwrite every value below. Changing any single value switches to Custom."));

            // A null range means no clamping; it is passed for the bool and enum settings.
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
            // Runs with whatever preset the file holds. Under any preset but Custom, every value
            // read from the file is overwritten: a file with Preset = Standard and Max hits = 12
            // ends with Standard's Max hits. Only Custom keeps the file's values. This call also
            // builds Local for the first time.
            ApplyPreset(PresetEntry.Value);
        }

        // One place that does all three jobs for a setting, so adding one can't miss a step:
        // bind it, remember how to read it into the settings, and remember how to fill its box in.
        private void Bind<TValue>(ConfigFile cfg, string section, string key, string description,
            AcceptableValueBase range, Func<VendettaSettings, TValue> get, Action<VendettaSettings, TValue> set)
        {
            // The default is Standard's value for this setting, so a key missing from the file
            // starts at Standard's number; a fresh Standard object is built for each setting to
            // read it.
            TValue fallback = get(VendettaSettings.ForPreset(Preset.Standard));
            // Postfix decrement: the first setting gets 1000, the next 999, and so on.
            var attributes = new ConfigurationManagerAttributes { Order = _order-- };
            var entry = cfg.Bind(section, key, fallback, new ConfigDescription(description, range, attributes));

            // Captures the entry itself, not its value, so each Rebuild reads the entry's current
            // value.
            _readEntriesInto.Add(s => set(s, entry.Value));
            // Setting entry.Value fires this entry's SettingChanged handler, which is why writers
            // run only while _applyingPreset is set.
            _writeEntriesFrom.Add(s => entry.Value = get(s));

            // A single edit, say Max hits while the preset is Standard, sets the flag and switches
            // the preset to Custom. The preset's handler calls ApplyPreset(Custom), which returns
            // at once under the flag. The flag is then cleared and Rebuild runs once. If the
            // preset is already Custom, only Rebuild runs, and during a preset write both steps
            // are skipped.
            entry.SettingChanged += (_, __) =>
            {
                if (!_applyingPreset && PresetEntry.Value != Preset.Custom)
                {
                    _applyingPreset = true;
                    PresetEntry.Value = Preset.Custom;
                    _applyingPreset = false;
                }
                if (!_applyingPreset) Rebuild();
            };
        }

        private void ApplyPreset(Preset preset)
        {
            // Reached when an entry handler sets the preset to Custom. The entries already hold
            // what the user chose, so nothing is written here and that handler does the rebuild.
            if (_applyingPreset) return;

            // Custom writes nothing and only rebuilds from the entries as they stand. For a named
            // preset every writer runs under the flag, so the entries' handlers stay quiet and one
            // Rebuild follows instead of one per setting.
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
            // The base comes from the current preset, which after any single edit is Custom.
            var s = VendettaSettings.ForPreset(PresetEntry.Value);
            foreach (var read in _readEntriesInto) read(s);
            // Assigned only after every reader has run, so Local never holds a part-filled object.
            Local = s;
        }
    }
}
