/*
 * Serves as the BepInEx entry point. Awake builds the config, loads the nemesis roster from a text
 * file in the config folder, creates the bridge and director, and applies the Harmony game hooks.
 * It then spawns a persistent hidden object carrying VendettaRunner for per-frame work. The static
 * properties hand these objects to the rest of the mod, so they hold values only once Awake has
 * run. Roster changes from the director are written back to the same file, and LogOnce limits each
 * error key to a single log entry.
 */
using System;
using System.IO;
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
        public const string PluginVersion = "0.2.0";

        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Valid only after Awake has set Instance.
        /// </summary>
        public static ManualLogSource Log => Instance.Logger;

        public static VendettaConfig Settings { get; private set; }
        public static ConfigEntry<bool> DebugOverlay { get; private set; }

        public static StonewardsBridge Bridge { get; private set; }
        public static VendettaDirector Director { get; private set; }
        public static System.Collections.Generic.List<GameHooks.HookStatus> Hooks { get; private set; }

        private string _rosterPath;

        /// <summary>
        /// The director reads this through a lambda, so it gets whatever Settings.Local returns at
        /// each call rather than a value fixed at startup.
        /// </summary>
        public static VendettaSettings Active => Settings.Local;

        private void Awake()
        {
            Instance = this;
            // Settings is created before the director, whose settings lambda reads it.
            Settings = new VendettaConfig(Config);

            DebugOverlay = Config.Bind("9. Debug", "Show debug overlay", false,
                "Shows hook status, player positions/zones and the live vendetta. Use it while filling in GameNames.");

            _rosterPath = Path.Combine(Paths.ConfigPath, PluginGuid + ".nemeses.txt");
            // A missing file passes null to NemesisRoster.Load.
            NemesisRoster roster = NemesisRoster.Load(File.Exists(_rosterPath) ? File.ReadAllText(_rosterPath) : null);

            Bridge = new StonewardsBridge(Logger);
            Director = new VendettaDirector(Bridge, () => Active, roster);
            Director.RosterChanged += SaveRoster;
            Director.Announce += (text, who) => Logger.LogInfo("[Vendetta] " + text);

            // The Harmony id is the plugin GUID. The returned list records which hooks attached
            // and is counted in the load message below.
            Hooks = GameHooks.Apply(new Harmony(PluginGuid), Logger, Bridge, Director);

            // A small host object on DontDestroyOnLoad gives us Update() and a place to
            // draw the debug overlay, without needing our own scene handling.
            var host = new GameObject(PluginName);
            DontDestroyOnLoad(host);
            // Hides the object from the hierarchy and keeps it out of saved scenes.
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<VendettaRunner>();

            int attached = Hooks.FindAll(h => h.Attached).Count;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Preset: " + Settings.PresetEntry.Value
                + ". Hooks attached: " + attached + "/" + Hooks.Count
                + (Bridge.IsReady ? "" : ". GameNames not filled in yet, so the mechanics are inactive."));
        }

        private void SaveRoster()
        {
            // A failed write is logged once and does not interrupt the game.
            try { File.WriteAllText(_rosterPath, Director.Roster.Save()); }
            catch (Exception e) { LogOnce("SaveRoster", e); }
        }

        // Logs an error only the first time its key is seen.
        public static void LogOnce(string key, Exception e)
        {
            // HashSet.Add returns false for a key already seen, so each key logs at most once;
            // errors raised before Awake are dropped.
            if (Instance == null || !_loggedOnce.Add(key)) return;
            Instance.Logger.LogError(PluginName + " " + key + " error (shown once): " + e);
        }

        private static readonly System.Collections.Generic.HashSet<string> _loggedOnce
            = new System.Collections.Generic.HashSet<string>();
    }

    // Read by the ConfigurationManager plugin to order the settings.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
