// Example host: does BepInEx's part for the plug-in (sets the config folder, creates the Plugin
// component, whose Awake binds the config, loads the roster and attaches the hooks) and then plays
// two short runs through the stand-in game, so every hook fires and every job of the plug-in shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Mirror;
using Steamworks;
using UnityEngine;
using Vendetta;
using Vendetta.Game;

// Runs the plug-in through scripted steps against the game classes. It writes a config file,
// clears the saved roster, points Paths.ConfigPath at that folder, loads the scene and adds the
// Plugin component. Each step then moves players or hits monsters, plays frames through Run until
// the plug-in's state shows the expected change or a time limit passes, and prints what
// Plugin.Director.Current and the game report. The locals st, target and monster are shared by all
// steps and are reassigned whenever the director starts a new vendetta, so later steps act on the
// newest one.
string dir = Path.Combine(Path.GetTempPath(), "vendetta-host");
Directory.CreateDirectory(dir);
// The stub ConfigFile reads each "section.key = value" line, splitting at the first " = ", so "1.
// Preset.Preset" is key Preset in section "1. Preset". The preset has to be Custom: VendettaConfig
// applies the loaded preset at start, and any other preset would write its own numbers over the
// greed and return-wave values given here.
File.WriteAllLines(Path.Combine(dir, Plugin.PluginGuid + ".cfg"), new[]
{
    "1. Preset.Preset = Custom",
    "2. Targeting.Greed vendetta every N waves = 1",
    "7. Nemesis.Earliest return wave = 1",
    "9. Debug.Show debug overlay = true",
});
string rosterPath = Path.Combine(dir, Plugin.PluginGuid + ".nemeses.txt");
// Removes a roster left by an earlier host run, so run 1 starts with no nemeses; File.Delete does
// nothing when the file is absent.
File.Delete(rosterPath);
// This has to come before the Plugin component is added, because the BaseUnityPlugin constructor
// opens its ConfigFile under Paths.ConfigPath; set later, it would read the default folder.
Paths.ConfigPath = dir;

StandInScene.Load();
new GameObject("BepInEx").AddComponent(typeof(Plugin));

var grunt = new EnemyData { ID = "GRUNT", maxHealth = 100f };
var brute = new EnemyData { ID = "BRUTE", maxHealth = 150f };
// Queued in order, this is two GRUNTs then one BRUTE, which EnemyManager spawns 0.5 s apart
// outside the wall.
var wave = new List<WaveEntry> { new WaveEntry { enemy = grunt, count = 2 }, new WaveEntry { enemy = brute } };
List<FirstPersonController> players = LoadLevel();

Step("Ore mined, then run 1 and wave 1, a greed wave: the top miner is picked and a monster swears the vendetta");
EnemyManager.Instance.ServerInit();
// Cy (players[2]) digs three times before the wave starts, and each dig leaves one iron pile at
// Cy's feet.
for (int i = 0; i < 3; i++) DiggingManager.Instance.ServerTrySpawnResource((NetworkIdentity)players[2].GetComponent(typeof(NetworkIdentity)));
EnemyManager.Instance.SpawnCurrentWave(wave);
// Two seconds is 20 frames, enough for the spawns at 0, 0.5 and 1 s; the check stops as soon as
// the director holds a vendetta.
Run(2f, () => Plugin.Director.Current != null);
VendettaState st = Plugin.Director.Current;
Console.WriteLine("Greed wave: " + st.IsGreedWave + ", target " + st.Target.Name + ", hunted by " + st.MonsterName + " (" + st.Monster.TypeName + ")");
FirstPersonController target = Body(st.Target);
EnemyController monster = Monster(st);
FirstPersonController[] others = players.Where(p => p != target).ToArray();

Step("Stacks and hit damage: the target steps outside, where the monsters are");
// x = 30 is past x = 20, in the Outside region where the monsters stand. Monsters only pick and
// walk to players in their own region, so the target can't be hit while inside the wall.
target.transform.position = new Vector3(30f, 0f, 0f);
// Stops at two counted hits or when the target goes down, else after 20 s.
Run(20f, () => st.Stacks.Hits >= 2f || target.PlayerStats.isDead);
Console.WriteLine("Hits taken: " + st.Stacks.Hits + ", health left " + target.PlayerStats.syncCurrentHealth
    + ", its next hit does " + st.Stacks.CurrentDamage.ToString("0.0"));
// The target goes back inside at x = 5 and is given full health, so the steps below start from an
// unhurt target.
target.transform.position = new Vector3(5f, 0f, 0f);
target.PlayerStats.syncCurrentHealth = target.PlayerStats.syncMaxHealth;

Step("Hits on the vendetta monster: armor, and less from the others than from its target");
// The bystander and the target each hit for the same 20 damage. Hit prints what the monster
// actually lost, so any change the plug-in makes to the damage shows as the difference.
Console.WriteLine(Hit(monster, others[0], 20f) + "; " + Hit(monster, target, 20f));

Step("Regen, the courtyard safe time and the leap over the wall: nobody hits it while it looks for a way in");
float before = monster.NetworkcurrentHealth;
Run(10f, () => st.Sheltered);
// Taken when the plug-in reports the target sheltered, to measure how long the monster waits at
// the wall before it gets in.
float sheltered = Time.time;
Run(30f, () => st.Monster.Zone != Zone.Outside && !Plugin.Bridge.IsLeaping(st.Monster));
Console.WriteLine("Monster health " + before.ToString("0.0") + " -> " + monster.NetworkcurrentHealth.ToString("0.0")
    + ", now in the " + st.Monster.Zone + ", " + (Time.time - sheltered).ToString("0.0") + " s after it reached the wall");

Step("Retarget: another player stands closer, the monster keeps to its target");
// The target is put 10 units from the monster and a bystander 2 units away, both inside the
// 15-unit aggro range, so the game's nearest-player rule would choose the bystander.
target.transform.position = monster.transform.position + new Vector3(-10f, 0f, 0f);
others[0].transform.position = monster.transform.position + new Vector3(0f, 0f, 2f);
Run(0.3f, null);
// SelectTarget is called only to show the game's choice; it leaves currentTarget, which the
// monster really follows, unchanged.
Console.WriteLine("The game's own pick: " + Name(monster.currentEnemyBehaviour.SelectTarget())
    + ", its target: " + Name(monster.currentEnemyBehaviour.currentTarget));
others[0].transform.position = new Vector3(5f, 0f, -5f);

Step("Downed, King hunt and revive");
// Allows up to 30 s for the monster to down the target; the extra second after it gives the
// plug-in frames to react.
Run(30f, () => target.PlayerStats.isDead);
Run(1f, null);
Console.WriteLine(st.Target.Name + " is down; the monster goes for: " + Name(monster.currentEnemyBehaviour.currentTarget));
Gui(l => l.StartsWith("REVIVE"));
// Moves the body to the revive spot at (2, 0, 0), where the config's own text says the revive
// clock stops.
target.ServerPlaceOnReviveSpot();
Run(0.5f, null);
Gui(l => l.Contains("REVIVED"));
target.PlayerStats.ServerRevive();
Run(1f, null);
Console.WriteLine("Back up; the monster goes for: " + Name(monster.currentEnemyBehaviour.currentTarget));

Step("Ore reward and pass-on: the target kills its monster");
while (!monster.isDead) Hit(monster, target, 100f);
Console.WriteLine(target.playerName + " has " + Iron(target) + " iron, " + others[0].playerName + " has " + Iron(others[0]));
// Waits for the director to pass the vendetta on, then st is replaced with the new state.
Run(5f, () => Plugin.Director.Current != null);
st = Plugin.Director.Current;
Console.WriteLine(st.MonsterName + " (" + st.Monster.TypeName + ") now hunts " + st.Target.Name + ", carried hits " + st.Stacks.Hits);

Step("Wave 1 ends");
// Only living monsters are returned. 2000 damage kills each, and the 3 s that follow let
// EnemyManager see the whole wave dead and end it.
foreach (EnemyController e in Enemies()) Hit(e, players[0], 2000f);
Run(3f, null);

Step("Wave 2: the slain monster's grudge comes back while its target is in the mine");
foreach (FirstPersonController p in players) p.transform.position = new Vector3(8f, 0f, -15f);
// target still holds the first vendetta's target, the player who killed its monster; y = -10 is
// below y = -5, which is the Mine region.
target.transform.position = new Vector3(-10f, -10f, 10f);
EnemyManager.Instance.SpawnCurrentWave(wave);
Run(2f, () => Plugin.Director.Current != null);
st = Plugin.Director.Current;
target = Body(st.Target);
monster = Monster(st);
Console.WriteLine("Nemesis: " + st.IsNemesis + ", " + st.MonsterName + " for " + st.Target.Name + " in the " + st.Target.Zone);

Step("Mine wait: it leaps the wall to the mine entrance and its hatred grows there");
// Allows up to 40 s for the monster to reach the mine entrance; the hit count is then read before
// and after 11 s of waiting there.
Run(40f, () => st.ArrivedAtMine);
float hits = st.Stacks.Hits;
Run(11f, null);
Console.WriteLine("Waiting at " + monster.transform.position + ", hits " + hits + " -> " + st.Stacks.Hits);

Step("Onto the wall: the target comes up, the monster follows");
// (13, 8, 0) is the walkway on top of the wall: inside by its x, but at the wall's height of 8.
target.transform.position = new Vector3(13f, 8f, 0f);
Run(20f, () => st.Monster.Zone == Zone.Wall);
Console.WriteLine("Monster on the " + st.Monster.Zone + " at " + monster.transform.position);

Step("Loss: the target goes down and nobody saves them; the monster is saved as a nemesis");
// Nobody revives the target, so frames run until the run is lost or 60 s pass.
Run(60f, () => NetworkHelper.Instance.gameOver);
Console.WriteLine("Game over: " + NetworkHelper.Instance.gameOver + ". Saved roster:");
Console.WriteLine(File.ReadAllText(rosterPath));

Step("Run 2: the level is loaded again and the nemesis comes back");
// Unload destroys every spawned object and everything the scene loaded. The Plugin's GameObject
// was made by neither, so the plug-in and its director live on into run 2.
StandInScene.Unload();
StandInScene.Load();
players = LoadLevel();
NetworkHelper.Instance.gameOver = false;
EnemyManager.Instance.ServerInit();
EnemyManager.Instance.SpawnCurrentWave(wave);
Run(2f, () => Plugin.Director.Current != null);
st = Plugin.Director.Current;
Console.WriteLine("Nemesis: " + st.IsNemesis + ", " + st.MonsterName + " (" + st.Monster.TypeName + ") for " + st.Target.Name
    + " with " + st.Stacks.Hits + " hits, perk " + st.Perk);

Step("Lobby sync: what a client of this lobby sees");
for (int i = 0; i < 25; i++) Engine.Frame(0.1f);
CSteamID host = SteamUser.Current;
// The host poses as Bo's client, with no active server and Bo's SteamID as the current user. It
// runs one callback pass and one frame, then prints only the labels other than the debug overlay.
// Both values are put back afterwards for the host's own step.
NetworkServer.active = false;
SteamUser.Current = new CSteamID(players[1].playerID);
SteamAPI.RunCallbacks();
Engine.Frame(0.1f);
Gui(l => !l.StartsWith("VENDETTA DEBUG"));
SteamUser.Current = host;
NetworkServer.active = true;

Step("The host's overlay");
Gui(l => true);

void Step(string title) => Console.WriteLine(Environment.NewLine + "== " + title + " ==");

// Plays frames of 0.1 s, with Steam's callbacks, until the check holds or the time is up.
bool Run(float seconds, Func<bool> until)
{
    // The check is made before each frame, so a check that already holds plays no frame. Time is
    // counted in 0.1 s steps, so Run(2f, …) plays about 20 frames. A null check plays the full
    // time and returns true.
    for (float t = 0f; t < seconds; t += 0.1f)
    {
        if (until != null && until()) return true;
        Engine.Frame(0.1f);
        SteamAPI.RunCallbacks();
    }
    return until == null || until();
}

void Gui(Func<string, bool> which)
{
    // Duplicate labels are dropped, and every line of a label is printed behind "| " with trailing
    // whitespace trimmed.
    foreach (string label in Engine.Gui().Distinct().Where(which)) Console.WriteLine("| " + label.TrimEnd().Replace("\n", "\n| "));
}

// The lobby this process hosts and the level's three players, as the game sets them up on load.
List<FirstPersonController> LoadLevel()
{
    // The lobby data key "HostAdress" holds the host's SteamID, and NetworkServer.active makes
    // this process the server. Ana is the local player and shares the host's SteamID.
    SteamLobby.Instance.currentLobbyID = 109775240000000001UL;
    SteamMatchmaking.SetLobbyData(new CSteamID(SteamLobby.Instance.currentLobbyID), "HostAdress", SteamUser.Current.ToString());
    NetworkServer.active = true;
    return new List<FirstPersonController>
    {
        StandInScene.AddPlayer("Ana", SteamUser.Current.m_SteamID, true, new Vector3(5f, 0f, -5f)),
        StandInScene.AddPlayer("Bo", 76561190000000002UL, false, new Vector3(5f, 0f, 0f)),
        StandInScene.AddPlayer("Cy", 76561190000000003UL, false, new Vector3(5f, 0f, 5f)),
    };
}

// A null target prints "nothing", a player target its name, and any other target its type, such as
// KING.
static string Name(EnemyTarget t) => t == null ? "nothing" : t.Player ? t.Player.playerName : t.Type.ToString();

static int Iron(FirstPersonController p) => p.InventorySystem.items.TryGetValue("IRON", out int n) ? n : 0;

// Dead monsters stay in the scene until their corpse time runs out, so they are filtered out here.
static EnemyController[] Enemies() =>
    UnityEngine.Object.FindObjectsByType(typeof(EnemyController), FindObjectsSortMode.None).Cast<EnemyController>().Where(e => !e.isDead).ToArray();

// A player's weapon hits the monster, as the game does it.
string Hit(EnemyController m, FirstPersonController by, float damage)
{
    // Calls the game's server damage method directly with the attacker's NetworkIdentity, which
    // the game stores as lastAttacker. The loss is read back from health, so it shows the damage
    // as changed by any hook; it also stops at the health left, since health never drops below 0.
    float was = m.NetworkcurrentHealth;
    m.UserCode_ServerApplyDamage__DamageResult__WeaponType__NetworkIdentity(new DamageResult { Damage = damage }, WeaponType.Melee,
        (NetworkIdentity)by.GetComponent(typeof(NetworkIdentity)));
    return by.playerName + " hits for " + damage + ", it loses " + (was - m.NetworkcurrentHealth).ToString("0.0");
}

// These casts hold only while the plug-in's players and monsters are PlayerHandle and
// MonsterHandle objects; C is the game component behind each.
static FirstPersonController Body(IGamePlayer p) => (FirstPersonController)((PlayerHandle)p).C;
static EnemyController Monster(VendettaState s) => (EnemyController)((MonsterHandle)s.Monster).C;
