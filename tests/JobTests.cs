using System;
using System.IO;
using System.Linq;
using BepInEx;
using Mirror;
using Steamworks;
using UnityEngine;
using Vendetta;
using Vendetta.Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plug-in loaded once, as BepInEx would, over the stand-in game; each test loads the level
/// again with players of its own, so nemeses from one test never meet another's players.
/// </summary>
static class Game
{
    /// <summary>
    /// The roster line written at start-up names this id as its target, and Start gives it to any
    /// player named "Old", so only ASavedNemesisReturnsForItsTarget meets that saved nemesis.
    /// </summary>
    public const ulong SavedNemesisTarget = 76561199000000999UL;
    /// <summary>
    /// This is incremented before use, so the first generated player is ...000001; it only grows,
    /// so no two tests' players share an id.
    /// </summary>
    static ulong _nextId = 76561191000000000UL;
    /// <summary>
    /// A fresh Guid per test run keeps each run's config and roster apart from earlier runs in the
    /// same temp folder.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "vendetta-tests-" + Guid.NewGuid().ToString("N"));
    public static string RosterPath => Path.Combine(Dir, Plugin.PluginGuid + ".nemeses.txt");

    static Game()
    {
        Directory.CreateDirectory(Dir);
        // Greed waves are off here (WaveTargetingHuntsTheTopMinerOnAGreedWave turns them on and
        // back), a nemesis may return from wave 1 so one can appear on a test's first wave, and
        // the overlay is on for OverlayMarksTheMonsterAndListsTheHooks.
        File.WriteAllLines(Path.Combine(Dir, Plugin.PluginGuid + ".cfg"), new[]
        {
            "1. Preset.Preset = Custom",
            "2. Targeting.Greed vendetta every N waves = 0",
            "7. Nemesis.Earliest return wave = 1",
            "9. Debug.Show debug overlay = true",
        });
        // One pipe-separated record; ASavedNemesisReturnsForItsTarget reads back its monster name
        // Grak and perk WallBreaker for target id SavedNemesisTarget.
        File.WriteAllText(RosterPath, "Grak|GRUNT|" + SavedNemesisTarget + "|Old|4|WallBreaker|0|1\n");
        Paths.ConfigPath = Dir;
        StandInScene.Load();
        new GameObject("BepInEx").AddComponent(typeof(Plugin));
    }

    /// <summary>Loads the level with these players (the first is this process's, and the lobby's
    /// host) standing in the courtyard, and starts a run.</summary>
    public static FirstPersonController[] Start(params string[] names)
    {
        // Unloading first drops the previous test's players and monsters before the level is built
        // again.
        StandInScene.Unload();
        StandInScene.Load();
        // This process acts as the server; LobbySyncShowsTheHostsVendettaOnAClient turns it off
        // and restores it.
        NetworkServer.active = true;
        // Index 0 is passed as the host; players stand 3 m apart along z at x = 5, so Ana, Bo and
        // Cy start at (5,0,0), (5,0,3) and (5,0,6).
        var players = names.Select((n, i) => StandInScene.AddPlayer(n, n == "Old" ? SavedNemesisTarget : ++_nextId, i == 0,
            new Vector3(5f, 0f, i * 3f))).ToArray();
        // Lobby chat sent from here is then recorded as sent by the host player.
        SteamUser.Current = new CSteamID(players[0].playerID);
        SteamLobby.Instance.currentLobbyID = 109775240000000001UL;
        // The key is spelled as the game reads it; its value is the host's id in decimal.
        SteamMatchmaking.SetLobbyData(new CSteamID(SteamLobby.Instance.currentLobbyID), "HostAdress", SteamUser.Current.ToString());
        EnemyManager.Instance.ServerInit();
        return players;
    }

    /// <summary>Sends a wave of monsters of 100 health, and plays until its vendetta starts.</summary>
    public static VendettaState Wave(int monsters = 1)
    {
        EnemyManager.Instance.SpawnCurrentWave(new System.Collections.Generic.List<WaveEntry>
            { new WaveEntry { enemy = new EnemyData { ID = "GRUNT" }, count = monsters } });
        // The time allowed grows with the wave: one monster gives 1.5 s (15 frames), two give 2 s;
        // Current can still be null if no vendetta began in time.
        Run(monsters * 0.5f + 1f, () => Plugin.Director.Current != null);
        return Plugin.Director.Current;
    }

    /// <summary>
    /// The condition is checked before each 0.1 s frame, so a condition already true returns at
    /// once without stepping; 10 s allows about 100 frames, and Steam callbacks are pumped after
    /// every frame so lobby messages reach their handlers.
    /// </summary>
    public static bool Run(float seconds, Func<bool> until = null)
    {
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            if (until != null && until()) return true;
            Engine.Frame(0.1f);
            SteamAPI.RunCallbacks();
        }
        return until == null || until();
    }

    /// <summary>
    /// Both cast through the handle's C field back to the game's own component.
    /// </summary>
    public static FirstPersonController Body(IGamePlayer p) => (FirstPersonController)((PlayerHandle)p).C;
    public static EnemyController Monster(VendettaState s) => (EnemyController)((MonsterHandle)s.Monster).C;

    /// <summary>
    /// This calls the server-side damage body directly as a melee hit from the given player,
    /// skipping the network command path.
    /// </summary>
    public static void Hit(EnemyController m, FirstPersonController by, float damage) =>
        m.UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(new DamageResult { Damage = damage }, WeaponType.Melee,
            (NetworkIdentity)by.GetComponent(typeof(NetworkIdentity)));
}

public class JobTests
{
    [Fact]
    public void WaveTargetingHuntsTheTopMinerOnAGreedWave()
    {
        var players = Game.Start("Ana", "Bo", "Cy");
        // Bo mines one resource so he is the top miner when the wave starts.
        DiggingManager.Instance.ServerTrySpawnResource((NetworkIdentity)players[1].GetComponent(typeof(NetworkIdentity)));
        // The shared setting is restored in finally so later tests keep greed waves off.
        Plugin.Active.GreedEveryNWaves = 1;
        try
        {
            VendettaState st = Game.Wave();
            Assert.True(st.IsGreedWave);
            Assert.Equal("Bo", st.Target.Name);
        }
        finally { Plugin.Active.GreedEveryNWaves = 0; }
    }

    [Fact]
    public void StacksGrowWithEachHitOnTheTarget()
    {
        var ana = Game.Start("Ana")[0];
        VendettaState st = Game.Wave();
        // Several tests move the target to this spot before waiting for the monster's hits.
        ana.transform.position = new Vector3(30f, 0f, -6f);
        Assert.True(Game.Run(10f, () => st.Stacks.Hits >= 2f));
        // 10 a hit at step 0, so two hits leave 80; the third comes at step 1.
        Assert.Equal(80f, ana.PlayerStats.syncCurrentHealth, 3);
        Assert.Equal(1, st.Stacks.Step);
    }

    [Fact]
    public void HitsOnTheMonsterAreCutForOthersAndByItsArmor()
    {
        var players = Game.Start("Ana", "Bo");
        VendettaState st = Game.Wave();
        EnemyController m = Game.Monster(st);
        FirstPersonController target = Game.Body(st.Target), other = players.First(p => p != target);
        // With 4 stacks, the target's 20 damage takes 16 off the monster and the other player's 20
        // takes only 8 more, 24 in total.
        st.Stacks.AddHits(4f);
        float before = m.NetworkcurrentHealth;
        Game.Hit(m, target, 20f);
        Assert.Equal(16f, before - m.NetworkcurrentHealth, 3);
        Game.Hit(m, other, 20f);
        Assert.Equal(24f, before - m.NetworkcurrentHealth, 3);
    }

    [Fact]
    public void RegenHealsTheMonsterOnlyAfterTheDelay()
    {
        var ana = Game.Start("Ana")[0];
        VendettaState st = Game.Wave();
        EnemyController m = Game.Monster(st);
        // After a 100-damage hit, health is unchanged 7 s later but has risen by 10 s, which puts
        // the regen delay between the two.
        Game.Run(1f);
        Game.Hit(m, ana, 100f);
        float hurt = m.NetworkcurrentHealth;
        Game.Run(7f);
        Assert.Equal(hurt, m.NetworkcurrentHealth, 3);
        Game.Run(3f);
        Assert.True(m.NetworkcurrentHealth > hurt);
    }

    [Fact]
    public void RetargetKeepsTheMonsterOnItsTargetOverANearerPlayer()
    {
        var players = Game.Start("Ana", "Bo");
        VendettaState st = Game.Wave();
        EnemyController m = Game.Monster(st);
        FirstPersonController target = Game.Body(st.Target), other = players.First(p => p != target);
        target.transform.position = m.transform.position + new Vector3(-10f, 0f, 0f);
        other.transform.position = m.transform.position + new Vector3(0f, 0f, 2f);
        // Bo stands 2 m away and the target 10 m, so SelectTarget alone would pick Bo, yet the
        // current target stays on the vendetta's target.
        Game.Run(0.3f);
        Assert.Same(other, m.currentEnemyBehaviour.SelectTarget().Player);
        Assert.Same(target, m.currentEnemyBehaviour.currentTarget.Player);
    }

    [Fact]
    public void WallLeapTakesTheMonsterOverTheWallAndNoShoveMovesItMidAir()
    {
        Game.Start("Ana");
        VendettaState st = Game.Wave();
        EnemyController m = Game.Monster(st);
        Assert.True(Game.Run(40f, () => Plugin.Bridge.IsInAir(m)));
        Vector3 at = m.transform.position;
        ((EnemyNavMeshController)m.GetComponent(typeof(EnemyNavMeshController))).UserCode_CmdApplyKnockback__Vector3(new Vector3(0f, 0f, 1f));
        Assert.Equal(at.z, m.transform.position.z);
        Assert.True(Game.Run(5f, () => !Plugin.Bridge.IsLeaping(st.Monster)));
        Assert.Equal(LevelManager.Inside, LevelManager.Region(m.transform.position));
    }

    [Fact]
    public void TheCourtyardSafeTimeHoldsTheLeapOffUntilItRunsOut()
    {
        Game.Start("Ana");
        VendettaState st = Game.Wave();
        // The monster must first be sheltered; it then stays sheltered with no telegraph for 14.5
        // s more and leaps within the next 2 s.
        Assert.True(Game.Run(20f, () => st.Sheltered));
        Game.Run(14.5f);
        Assert.True(st.Sheltered);
        Assert.Equal(0f, st.TelegraphRemaining);
        Assert.True(Game.Run(2f, () => Plugin.Bridge.IsLeaping(st.Monster)));
    }

    [Fact]
    public void MineWaitHoldsTheMonsterAtTheEntranceWhereItGrows()
    {
        var ana = Game.Start("Ana")[0];
        // Ana stands off the courtyard; the monster must wait within 3 m of (-6,0,10) and have
        // gained exactly one stack after 10.5 s there.
        ana.transform.position = new Vector3(-10f, -10f, 10f);
        VendettaState st = Game.Wave();
        Assert.True(Game.Run(40f, () => st.ArrivedAtMine));
        Game.Run(10.5f);
        Assert.Equal(1f, st.Stacks.Hits);
        Assert.True((Game.Monster(st).transform.position - new Vector3(-6f, 0f, 10f)).magnitude < 3f);
    }

    [Fact]
    public void ADownedTargetSendsTheMonsterForTheKingUntilRevived()
    {
        var ana = Game.Start("Ana")[0];
        VendettaState st = Game.Wave();
        EnemyController m = Game.Monster(st);
        ana.transform.position = new Vector3(30f, 0f, -6f);
        Assert.True(Game.Run(30f, () => ana.PlayerStats.isDead));
        // 0.6 s after the target goes down, the monster turns to the KING; once she is on the
        // revive spot for 30 s the revive counts as secured and the run goes on.
        Game.Run(0.6f);
        Assert.Equal(EnemyTarget.TargetType.KING, m.currentEnemyBehaviour.currentTarget.Type);
        ana.ServerPlaceOnReviveSpot();
        Game.Run(30f);
        Assert.True(Plugin.Director.ReviveSecured);
        Assert.False(NetworkHelper.Instance.gameOver);
        // After revival and another 0.6 s, the downed target is cleared and the monster hunts Ana
        // again.
        ana.PlayerStats.ServerRevive();
        Game.Run(0.6f);
        Assert.Null(Plugin.Director.DownedTarget);
        Assert.Same(ana, m.currentEnemyBehaviour.currentTarget.Player);
    }

    [Fact]
    public void AnUnsavedTargetLosesTheRunAndItsMonsterIsSavedAsANemesis()
    {
        var ana = Game.Start("Ana")[0];
        VendettaState st = Game.Wave();
        ana.transform.position = new Vector3(30f, 0f, -6f);
        Assert.True(Game.Run(60f, () => NetworkHelper.Instance.gameOver));
        // The roster file is read back from disk, so the saved record must match both Ana's name
        // and the target id.
        NemesisRecord saved = NemesisRoster.Load(File.ReadAllText(Game.RosterPath)).Records.Single(r => r.TargetPlayerName == "Ana" && r.TargetPlayerId == st.Target.Id);
        Assert.Equal(st.MonsterName, saved.MonsterName);
    }

    [Fact]
    public void InstantLossEndsTheRunOnTheTargetsFirstDown()
    {
        var ana = Game.Start("Ana")[0];
        // The shared loss mode is put back in finally for the tests that follow.
        Plugin.Active.Loss = LossMode.InstantLoss;
        try
        {
            Game.Wave();
            ana.transform.position = new Vector3(30f, 0f, -6f);
            Assert.True(Game.Run(30f, () => ana.PlayerStats.isDead));
            Assert.True(NetworkHelper.Instance.gameOver);
        }
        finally { Plugin.Active.Loss = LossMode.ReviveOrLose; }
    }

    [Fact]
    public void ABlockedHitCountsHalfAStep()
    {
        var ana = Game.Start("Ana")[0];
        VendettaState st = Game.Wave();
        ana.transform.position = new Vector3(30f, 0f, -6f);
        // While defending, the first hit adds half a stack and takes no health.
        ana.PlayerStats.syncIsDefending = true;
        Assert.True(Game.Run(10f, () => st.Stacks.Hits > 0f));
        Assert.Equal(0.5f, st.Stacks.Hits);
        Assert.Equal(100f, ana.PlayerStats.syncCurrentHealth);
    }

    [Fact]
    public void ASavedNemesisReturnsForItsTarget()
    {
        // "Old" gets SavedNemesisTarget as id, the target of the roster record written at
        // start-up.
        Game.Start("Old");
        VendettaState st = Game.Wave();
        Assert.True(st.IsNemesis);
        Assert.Equal("Grak", st.MonsterName);
        Assert.Equal(NemesisPerk.WallBreaker, st.Perk);
    }

    [Fact]
    public void TheTargetsKillPaysOreToThemAndTheGroup()
    {
        var players = Game.Start("Ana", "Bo");
        VendettaState st = Game.Wave();
        FirstPersonController target = Game.Body(st.Target), other = players.First(p => p != target);
        Game.Hit(Game.Monster(st), target, 1000f);
        // 8 for the kill and 4 for the group; what doesn't fit in a bag of 10 is dropped.
        Assert.Equal(10, target.InventorySystem.items["IRON"]);
        // The two IRON that don't fit the target's bag lie as one pickup.
        Assert.Contains(UnityEngine.Object.FindObjectsByType(typeof(Transform), FindObjectsSortMode.None), t => t.name == "Pickable IRON x2");
        Assert.Equal(4, other.InventorySystem.items["IRON"]);
    }

    [Fact]
    public void PassOnHandsTheVendettaToAnotherMonsterAndPlayer()
    {
        var players = Game.Start("Ana", "Bo");
        // Two monsters, so one is left to take the vendetta once the first dies.
        VendettaState st = Game.Wave(2);
        Game.Run(1f);
        st.Stacks.AddHits(4f);
        Game.Hit(Game.Monster(st), players[0], 1000f);
        Assert.True(Game.Run(3.5f, () => Plugin.Director.Current != null));
        VendettaState next = Plugin.Director.Current;
        Assert.True(next.PassedOn);
        Assert.NotEqual(st.Monster.Id, next.Monster.Id);
        Assert.NotEqual(st.Target.Id, next.Target.Id);
        // 4 stacks on the killed monster leave the next vendetta with 2.
        Assert.Equal(2f, next.Stacks.Hits);
    }

    [Fact]
    public void LobbySyncShowsTheHostsVendettaOnAClient()
    {
        var players = Game.Start("Ana", "Bo");
        VendettaState st = Game.Wave();
        // Engine.Frame is called without SteamAPI.RunCallbacks, so the host's lobby messages stay
        // queued until this process turns client below.
        for (int i = 0; i < 25; i++) Engine.Frame(0.1f);
        NetworkServer.active = false;
        SteamUser.Current = new CSteamID(players[1].playerID);
        try
        {
            // This now delivers the queued host messages to the client's handlers.
            SteamAPI.RunCallbacks();
            Engine.Frame(0.1f);
            Assert.Contains("VENDETTA: " + st.Target.Name, Engine.Gui());
        }
        finally { NetworkServer.active = true; }
    }

    [Fact]
    public void OverlayMarksTheMonsterAndListsTheHooks()
    {
        Game.Start("Ana");
        VendettaState st = Game.Wave();
        // Two of six stacks, shown as two filled and four empty marks.
        st.Stacks.AddHits(2f);
        Engine.Frame(0.1f);
        var labels = Engine.Gui();
        Assert.Contains("VENDETTA: Ana", labels);
        Assert.Contains("●●○○○○", labels);
        Assert.Contains(labels, l => l.Contains("[OK] Monster takes damage"));
    }
}
