/*
 * Shares the host's vendetta state with lobby members through Steam lobby chat. On the host, Tick
 * compares each frame's view with the last one sent, using its change key, and sends a state frame
 * when the view changes or on a heartbeat. On other clients, Tick only ages and expires the last
 * view received. The Steam chat callback is registered on the first Tick inside a lobby and feeds
 * Read. Read drops frames that are not from the lobby host, then either stores a state view in
 * Received or raises MessageReceived for a message line.
 */
using System;
using System.Text;
using BepInEx.Logging;
using Steamworks;
using Vendetta.Game;

namespace Vendetta
{
    /// <summary>Sends the marker to other lobby members over the lobby chat.</summary>
    public class LobbySync
    {
        private const float Heartbeat = 2f;      // re-send while a monster or a downed player is shown
        private const float MinGap = 0.25f;      // never faster than Steam's chat throttle
        private const float ExpireAfter = 8f;    // a disconnect emits nothing, so time out

        private readonly ManualLogSource _log;
        private readonly StonewardsBridge _bridge;
        private Callback<LobbyChatMsg_t> _callback;

        /// <summary>The host's last marker, for members to draw. Null on the host's own client.</summary>
        public VendettaView Received { get; private set; }
        public event Action<string, string> MessageReceived;  // (text, onlyFor) on this client

        /// <summary>
        /// Read copies chat entries into this buffer; it matches Steam's 4096-byte chat limit,
        /// which is above SyncText.MaxBytes.
        /// </summary>
        private readonly byte[] _buffer = new byte[4096];
        private string _lastKey = "";
        private bool _idleSent = true;
        private float _sinceSent, _sinceReceived;
        private bool _echoLogged, _receivedLogged, _failedLogged;

        public LobbySync(ManualLogSource log, StonewardsBridge bridge)
        {
            _log = log;
            _bridge = bridge;
        }

        private ulong Lobby => _bridge.LobbyId;

        /// <summary>Call every frame with the host's data, or null on a client.</summary>
        public void Tick(float dt, VendettaView hostView)
        {
            ulong lobby = Lobby;
            // Outside a lobby nothing is sent, and any view received earlier is dropped.
            if (lobby == 0) { Received = null; return; }

            // Registered once, on the first frame inside a lobby, and kept for any later lobby.
            if (_callback == null)
                _callback = Callback<LobbyChatMsg_t>.Create(OnLobbyMessage);

            if (hostView == null)
            {
                if (Received == null) return;
                Received.Age(dt);
                _sinceReceived += dt;
                if (_sinceReceived > ExpireAfter) Received = null;
                return;
            }

            // The host draws its own state, so it never keeps a received view.
            Received = null;
            _sinceSent += dt;

            bool idle = !hostView.HasMonster && hostView.DownedName.Length == 0;
            string key = hostView.ChangeKey();
            // A changed view goes out once MinGap has passed. An unchanged one waits for the
            // Heartbeat, and an idle one is repeated only until one heartbeat has re-sent it.
            // Example: the monster dies at t=0, so the new idle key is sent at once with _idleSent
            // false. It is sent again 2 s later, now setting _idleSent true, and then nothing more
            // goes out until the key changes.
            bool due = key != _lastKey ? _sinceSent >= MinGap
                                       : _sinceSent >= Heartbeat && (!idle || !_idleSent);
            if (!due) return;

            Send(lobby, SyncText.State(hostView));
            _idleSent = idle && key == _lastKey;
            _lastKey = key;
            _sinceSent = 0;
        }

        public void SendMessage(string text, string onlyFor)
        {
            ulong lobby = Lobby;
            if (lobby != 0) Send(lobby, SyncText.Message(text, onlyFor));
        }

        private void Send(ulong lobby, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length > SyncText.MaxBytes) return;  // never truncate a frame
            bool sent = SteamMatchmaking.SendLobbyChatMsg(new CSteamID(lobby), bytes, bytes.Length);
            if (!sent && !_failedLogged)
            {
                _failedLogged = true;
                _log.LogWarning("Vendetta: Steam didn't accept a lobby message, so other "
                    + "players may not see the marker (shown once).");
            }
        }

        private void OnLobbyMessage(LobbyChatMsg_t m)
        {
            // Exceptions are logged once under this key instead of escaping into Steam's callback
            // dispatch.
            try { Read(m); }
            catch (Exception e) { Plugin.LogOnce("LobbySync", e); }
        }

        private void Read(LobbyChatMsg_t m)
        {
            ulong lobby = Lobby;
            // Chat from any lobby other than the current one is ignored.
            if (lobby == 0 || m.m_ulSteamIDLobby != lobby) return;

            CSteamID user;
            var type = default(EChatEntryType);
            int size = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(lobby), (int)m.m_iChatID,
                out user, _buffer, _buffer.Length, out type);
            // Only plain chat entries carry frames; failed reads and other entry types are
            // skipped.
            if (size <= 0 || type != EChatEntryType.k_EChatEntryTypeChatMsg) return;

            string raw = Encoding.UTF8.GetString(_buffer, 0, size);
            if (!SyncText.TryRead(raw, out var view, out string message, out string onlyFor)) return;

            // The host takes nothing from members; it only looks for its own echo.
            if (_bridge.IsHost)
            {
                // Our own message comes back to us; log once that the sync works.
                if (_echoLogged || user != SteamUser.GetSteamID()) return;
                _echoLogged = true;
                _log.LogInfo("Multiplayer sync: working (Steam sent the host's own update back).");
                return;
            }

            // Members keep frames only from the user whose id, as a decimal string, equals the
            // lobby's "HostAdress" data; frames from anyone else are dropped.
            if (user.m_SteamID.ToString() != SteamMatchmaking.GetLobbyData(new CSteamID(lobby), "HostAdress"))
                return;
            if (!_receivedLogged)
            {
                _receivedLogged = true;
                _log.LogInfo("Multiplayer sync: receiving from the host.");
            }
            // A state frame replaces the view and restarts the expiry clock. A message frame is
            // passed on, with onlyFor null when it is meant for everyone.
            if (view != null) { Received = view; _sinceReceived = 0; }
            else MessageReceived?.Invoke(message, onlyFor);
        }
    }
}
