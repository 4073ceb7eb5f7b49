/*
 * Sets the mod up once in Awake. It binds the config, loads the saved nemesis roster from a text
 * file in the config folder, builds the bridge and director, and wires their events to logging and
 * saving. It then applies the Harmony hooks and creates a hidden persistent object carrying the
 * runner component. Static properties expose each shared object, so Awake must run before any of
 * them is read. LogOnce limits repeating errors to one line per key.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Vendetta.Game;

namespace Vendetta
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "lannetro.stonewards.vendetta";
        public const string PluginName = "Vendetta";
        public const string PluginVersion = "0.3.0";

        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Reads Instance, so using it before Awake fails.
        /// </summary>
        public static ManualLogSource Log => Instance.Logger;

        public static VendettaConfig Settings { get; private set; }
        public static ConfigEntry<bool> DebugOverlay { get; private set; }

        public static StonewardsBridge Bridge { get; private set; }
        public static VendettaDirector Director { get; private set; }
        public static List<GameHooks.HookStatus> Hooks { get; private set; }

        private string _rosterPath;

        /// <summary>
        /// The director's settings delegate goes through this, so each call sees whatever
        /// Settings.Local holds then.
        /// </summary>
        public static VendettaSettings Active => Settings.Local;

        private void Awake()
        {
            Instance = this;
            Settings = new VendettaConfig(Config);
            DebugOverlay = Config.Bind("9. Debug", "Show debug overlay", false,
                "Shows hook status, player positions/zones and the live vendetta. Use it while filling in GameNames.");

            // The plugin id plus .nemeses.txt, in BepInEx's config folder.
            _rosterPath = System.IO.Path.Combine(Paths.ConfigPath, PluginGuid + ".nemeses.txt");
            var roster = NemesisRoster.Load(
                System.IO.File.Exists(_rosterPath) ? System.IO.File.ReadAllText(_rosterPath) : null);

            Bridge = new StonewardsBridge(Logger);
            Director = new VendettaDirector(Bridge, () => Active, roster);
            // Every roster change is written straight to disk.
            Director.RosterChanged += SaveRoster;
            // The recipient argument is ignored here, so announcements reach only the log.
            Director.Announce += (text, who) => Logger.LogInfo("[Vendetta] " + text);
            Director.Log += text => Logger.LogInfo(text);

            GameHooks.Verbose = DebugOverlay.Value;
            // Verbose hook logging follows the debug overlay setting, including changes made while
            // the game runs.
            DebugOverlay.SettingChanged += (_, __) => GameHooks.Verbose = DebugOverlay.Value;

            // The returned statuses are kept in Hooks and counted for the load line below.
            Hooks = GameHooks.Apply(new Harmony(PluginGuid), Logger, Bridge, Director);

            // The behaviour keeps itself alive between the destroy/recreate
            // cycles of loading screens. A hide flag keeps it out of the
            // hierarchy and out of saves.
            var runner = new GameObject(PluginName);
            DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<VendettaRunner>();

            // Counts the hooks that attached, for the load message.
            var wired = Hooks.FindAll(h => h.Attached).Count;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Preset: " + Settings.PresetEntry.Value +
                           ". Hooks attached: " + wired + "/" + Hooks.Count +
                           (Bridge.IsReady ? "" : ". GameNames not filled in yet, so the mechanics are inactive."));
        }

        private void SaveRoster()
        {
            // A failed write is logged once and does not stop the game.
            try { System.IO.File.WriteAllText(_rosterPath, Director.Roster.Save()); }
            catch (Exception e) { LogOnce("SaveRoster", e); }
        }

        /// <summary>
        /// Keys already reported; static, so they last for the whole session.
        /// </summary>
        private static readonly HashSet<string> _loggedOnce = new HashSet<string>();

        // Errors that repeat every frame/wave/round must not spam the log; one line each is enough to find them.
        public static void LogOnce(string key, Exception e)
        {
            // Add returns false for a key already seen, so only its first error is logged; with no
            // Instance nothing is logged and the key is not recorded.
            if (Instance != null && _loggedOnce.Add(key))
                Instance.Logger.LogError(PluginName + " " + key + " error (shown once): " + e);
        }
    }
}
