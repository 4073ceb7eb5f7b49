using Vendetta;
using Xunit;

public class RulesTests
{
    [Fact]
    public void NemesisRosterSurvivesSaveAndLoad()
    {
        var roster = new NemesisRoster();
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
        for (int i = 0; i < 4; i++) stacks.RegisterHitOnTarget(false);
        Assert.Equal(2, stacks.Step);
        Assert.Equal(10f * 1.65f * 1.65f, stacks.CurrentDamage, 3);
        Assert.Equal(24f, stacks.DamageAgainst(40f, false), 3);
    }
}
