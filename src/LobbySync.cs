/*
 * Carries views and notes over Steam lobby chat in the lobby the bridge reports. Tick is meant for
 * every frame: the host passes its view and Tick decides when to send it, while a client passes
 * null and Tick ages and expires the last view it received. The chat callback is created on the
 * first tick inside a lobby and kept in a field. Read then drops the host's own echo and anything
 * not from the lobby's recorded host, and stores a view or raises MessageReceived.
 */
using System;
using System.Text;
using BepInEx.Logging;
using Steamworks;
using Vendetta.Game;

namespace Vendetta
{
    // The host's copy sends the vendetta, and a client's copy receives the markers.
    // Either way it rides Steam's own lobby chat.
    public class LobbySync
    {
        private const float Heartbeat = 2f;    // a refresh in case one is lost
        private const float MinGap = 0.25f;    // coalesces a burst of changes
        private const float ExpireAfter = 8f;  // forget a host that has gone quiet

        private readonly ManualLogSource _log;
        private readonly StonewardsBridge _bridge;
        /// <summary>
        /// Larger than SyncText.MaxBytes, so anything this code sends fits when read back; it is
        /// reused for every read.
        /// </summary>
        private readonly byte[] _buffer = new byte[4096];

        public VendettaView Received { get; private set; }

        public event Action<string, string> MessageReceived;

        private Callback<LobbyChatMsg_t> _callback;

        private string _lastKey = "";
        /// <summary>
        /// Starts at 0, so the first send waits for MinGap.
        /// </summary>
        private float _sinceSent = 0f;
        // The last thing sent was nothing to show at all. Lets an idle host go quiet
        // instead of repeating itself every heartbeat.
        private bool _idleSent = true;

        private float _sinceReceived;
        private bool _echoLogged, _receivedLogged;   // plain facts on first send and first read, so a lost link is distinguishable from a working one
        private bool _failedLogged;

        public LobbySync(ManualLogSource log, StonewardsBridge bridge)
        {
            _log = log;
            _bridge = bridge;
        }

        private ulong Lobby => _bridge.LobbyId;

        public void Tick(float dt, VendettaView hostView)
        {
            var lobby = Lobby;
            if (lobby == 0)
            {
                // Outside a lobby any received view is dropped at once.
                Received = null;
                return;
            }
            // Created only once a lobby exists and held in a field.
            if (_callback == null) _callback = Callback<LobbyChatMsg_t>.Create(OnLobbyMessage);

            if (hostView == null)
            {
                // Client side: nothing of our own to send, but the host's markers have to
                // keep counting down between the packets that carry them.
                if (Received == null) return;

                Received.Age(dt);
                _sinceReceived += dt;
                // Host states go out at least every Heartbeat while there is something to show, so
                // this is four missed heartbeats.
                if (_sinceReceived > ExpireAfter) Received = null;   // the host has gone quiet
                return;
            }

            // Host side.
            Received = null;

            _sinceSent += dt;
            // Idle means nothing to show: no monster and nobody downed.
            var idle = !hostView.HasMonster && hostView.DownedName.Length == 0;
            var key = hostView.ChangeKey();
            // A changed key sends after MinGap, and an unchanged one waits for the Heartbeat,
            // except an idle state that has already been repeated. Example: the host goes idle and
            // sends after 0.25 s with _idleSent false, repeats 2 s later and sets _idleSent, and
            // then sends nothing until the key changes.
            var due = key != _lastKey ? _sinceSent >= MinGap
                                      : _sinceSent >= Heartbeat && !(idle && _idleSent);
            if (!due) return;

            Send(lobby, SyncText.State(hostView));
            _idleSent = idle && key == _lastKey;
            _lastKey = key;
            _sinceSent = 0f;
        }

        public void SendMessage(string text, string onlyFor)
        {
            var lobby = Lobby;
            if (lobby != 0) Send(lobby, SyncText.Message(text, onlyFor));
        }

        private void Send(ulong lobby, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Size is measured in UTF-8 bytes, and an oversized message is dropped with no send
            // and no log.
            if (bytes.Length > SyncText.MaxBytes) return;

            if (SteamMatchmaking.SendLobbyChatMsg(new CSteamID(lobby), bytes, bytes.Length)) return;
            // The warning is written once per instance, not per failure.
            if (_failedLogged) return;

            // Once, because it repeats.
            _failedLogged = true;
            _log.LogWarning("Vendetta: Steam didn't accept a lobby message, so other players may not see the marker (shown once).");
        }

        private void OnLobbyMessage(LobbyChatMsg_t m)
        {
            // Any exception is logged once under one key, so a bad message does not repeat an
            // error every time.
            try { Read(m); }
            catch (Exception e) { Plugin.LogOnce("LobbySync", e); }
        }

        private void Read(LobbyChatMsg_t m)
        {
            var lobby = Lobby;
            // Messages from another lobby, or arriving after leaving, are ignored.
            if (lobby == 0 || m.m_ulSteamIDLobby != lobby) return;

            var n = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(lobby), (int)m.m_iChatID, out CSteamID who, _buffer, _buffer.Length, out EChatEntryType type);
            // n is the byte count written into the buffer; only ordinary chat entries are read.
            if (n <= 0 || type != EChatEntryType.k_EChatEntryTypeChatMsg) return;

            VendettaView view;
            string message, onlyFor;
            if (!SyncText.TryRead(Encoding.UTF8.GetString(_buffer, 0, n), out view, out message, out onlyFor)) return;

            // The host drives the display it sent, so its own echo is not read back.
            if (_bridge.IsHost)
            {
                // Once, so a host can see the round trip work.
                if (_echoLogged || who != SteamUser.GetSteamID()) return;
                _echoLogged = true;
                _log.LogInfo("Multiplayer sync: working (Steam sent the host's own update back).");
                return;
            }

            // Only the lobby's own host drives the vendetta, and the lobby data names them.
            if (who.m_SteamID.ToString() != SteamMatchmaking.GetLobbyData(new CSteamID(lobby), "HostAdress")) return;

            // Once, so a player can tell whether the host's mod is part of the picture at all.
            if (!_receivedLogged)
            {
                _receivedLogged = true;
                _log.LogInfo("Multiplayer sync: receiving from the host.");
            }

            // A state replaces the stored view and restarts the expiry clock. A note goes to
            // subscribers with its recipient, leaving them to check onlyFor.
            if (view != null)
            {
                Received = view;
                _sinceReceived = 0f;
            }
            else if (MessageReceived != null)
                MessageReceived(message, onlyFor);
        }
    }
}
