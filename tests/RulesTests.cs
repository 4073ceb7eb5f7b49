/*
 * Unit tests for the Vendetta rules, each building a roster, settings, targeting, sync or config
 * object directly and checking its output against hand-worked values. No test depends on another's
 * state except through the shared objects it creates itself.
 */
using System.IO;
using BepInEx.Configuration;
using Vendetta;
using Xunit;

public class RulesTests
{
    [Fact]
    public void NemesisRosterSurvivesSaveAndLoad()
    {
        var roster = new NemesisRoster();
        // The name holds a pipe and the player name a newline, so the check below shows Save and
        // Load carry both characters through unchanged.
        roster.Add(new NemesisRecord { MonsterName = "Mogg a|b", MonsterType = "orc", TargetPlayerId = "7",
            TargetPlayerName = "Dur\nin", CarriedHits = 2.5f, Perk = NemesisPerk.WallBreaker, CreatedUtcTicks = 5 }, 3);
        var back = NemesisRoster.Load(roster.Save()).Records[0];
        Assert.Equal("Mogg a|b", back.MonsterName);
        Assert.Equal("Dur\nin", back.TargetPlayerName);
        Assert.Equal(2.5f, back.CarriedHits);
        Assert.Equal(NemesisPerk.WallBreaker, back.Perk);
    }

    [Fact]
    public void StacksGrowDamageByStepAndCapAtTargetShare()
    {
        var s = new VendettaSettings();
        var stacks = new VendettaStacks(() => s);
        // Four hits on the target leave Step at 2, so two steps are applied: 10 × 1.65 × 1.65 ≈
        // 27.225.
        for (int i = 0; i < 4; i++) stacks.RegisterHitOnTarget(false);
        Assert.Equal(2, stacks.Step);
        Assert.Equal(10f * 1.65f * 1.65f, stacks.CurrentDamage, 3);
        // Against 40, the uncapped 27.225 would apply; the expected 24 is lower, so the cap sets
        // this result.
        Assert.Equal(24f, stacks.DamageAgainst(40f, false), 3);
    }

    [Fact]
    public void RosterDropsTheOldestOverItsCapAndFindsTheOldestForThePlayers()
    {
        var roster = new NemesisRoster();
        for (int i = 1; i <= 3; i++)
            roster.Add(new NemesisRecord { MonsterName = "N" + i, TargetPlayerId = i == 1 ? "a" : "b", CreatedUtcTicks = i }, 2);
        Assert.Equal(new[] { "N2", "N3" }, System.Linq.Enumerable.Select(roster.Records, r => r.MonsterName));
        Assert.Equal("N2", roster.FindForPlayers(new[] { "a", "b" }, null).MonsterName);
        // N2 is passed in the second argument and is skipped, so the next oldest record for "b" is
        // returned.
        Assert.Equal("N3", roster.FindForPlayers(new[] { "b" }, new[] { "N2" }).MonsterName);
        Assert.Null(roster.FindForPlayers(new[] { "a" }, null));
    }

    [Fact]
    public void TargetingKeepsToTheLimitInARowAndRotatesById()
    {
        var s = new VendettaSettings { BloodTarget = BloodTargetMode.TopDamage, MaxConsecutiveTargetWaves = 2, GreedEveryNWaves = 0 };
        var targeting = new VendettaTargeting(() => s);
        var players = new[]
        {
            new PlayerWaveStats { PlayerId = "b", DamageDealt = 50f },
            new PlayerWaveStats { PlayerId = "a", DamageDealt = 10f },
        };
        Assert.Equal("b", targeting.Pick(1, players).Target.PlayerId);
        Assert.Equal("b", targeting.Pick(2, players).Target.PlayerId);
        // "b" leads on damage but has already been picked twice in a row, which is the limit of 2,
        // so wave 3 goes to "a".
        Assert.Equal("a", targeting.Pick(3, players).Target.PlayerId);

        s.BloodTarget = BloodTargetMode.Rotating;
        // The reset is needed so the earlier TopDamage picks don't carry into the Rotating checks.
        targeting.ResetForNewRun();
        Assert.Equal("a", targeting.Pick(1, players).Target.PlayerId);
        Assert.Equal("b", targeting.Pick(2, players).Target.PlayerId);
        // With "a" listed in the third argument and passed as the fourth, "b" is expected.
        Assert.Equal("b", targeting.PickNext(false, players, new[] { "a" }, "a").PlayerId);
    }

    [Fact]
    public void RewardsGrowAndShelterShrinksByWave()
    {
        var s = new VendettaSettings();
        Assert.Equal(8, s.RewardOnWave(8, 2));
        Assert.Equal(16, s.RewardOnWave(8, 5));
        // All five expectations use the default settings, so changing those defaults changes these
        // numbers.
        Assert.Equal(8, s.RewardOnWave(5, 3));
        Assert.Equal(13f, s.CourtyardSafeOnWave(3));
        Assert.Equal(5f, s.CourtyardSafeOnWave(40));
    }

    [Fact]
    public void SyncTextCarriesNotesAndStatesAndRefusesOthers()
    {
        Assert.True(SyncText.TryRead(SyncText.Message("a\nb", "7"), out _, out string text, out string onlyFor));
        Assert.Equal("a\nb", text);
        Assert.Equal("7", onlyFor);
        Assert.True(SyncText.TryRead(SyncText.Message("hi", null), out _, out _, out onlyFor));
        Assert.Null(onlyFor);

        var view = new VendettaView { MonsterName = "Grak", TargetName = "Bo", Hits = 3, MaxHits = 6, DownedName = "Bo", ReviveRemaining = 4.5f };
        Assert.True(SyncText.TryRead(SyncText.State(view), out VendettaView back, out _, out _));
        Assert.Equal("Grak", back.MonsterName);
        Assert.Equal(3, back.Hits);
        Assert.Equal(4.5f, back.ReviveRemaining, 3);

        Assert.False(SyncText.TryRead("hello there", out _, out _, out _));
        // A text that doesn't read as either a message or a state is refused.
        Assert.False(SyncText.TryRead("VNDT1X...", out _, out _, out _));
    }

    [Fact]
    public void ChoosingAPresetAppliesItsValues()
    {
        // A unique temp file keeps each run from loading values saved by an earlier one.
        string path = Path.Combine(Path.GetTempPath(), "vendetta-preset-" + System.Guid.NewGuid().ToString("N") + ".cfg");
        var config = new VendettaConfig(new ConfigFile(path));
        Assert.Equal(8f, config.Local.HealDelaySeconds);
        // Only setting the entry's value is needed; the preset's values show in Local with no
        // further call.
        config.PresetEntry.Value = Preset.Brutal;
        Assert.Equal(5f, config.Local.HealDelaySeconds);
        Assert.Equal(15f, config.Local.ReviveWindowSeconds);
        Assert.Equal(4f, config.Local.HealthMultiplier);
    }
}
