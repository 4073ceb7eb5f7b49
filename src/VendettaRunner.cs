using System;
using System.Collections.Generic;
using UnityEngine;
using Vendetta.Game;

namespace Vendetta
{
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
