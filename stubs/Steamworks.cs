// Stand-in for Steamworks.NET and the Steam client: lobbies live in this process only. A sent
// chat message is kept in its lobby and handed to the registered callbacks on SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public enum EChatEntryType { k_EChatEntryTypeInvalid = 0, k_EChatEntryTypeChatMsg = 1 }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.Equals(b);
        public static bool operator !=(CSteamID a, CSteamID b) => !a.Equals(b);
        public override string ToString() => m_SteamID.ToString();
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public uint m_iChatID;
    }

    public class Callback<T>
    {
        public delegate void DispatchDelegate(T param);
        internal static readonly List<Callback<T>> Live = new List<Callback<T>>();
        private DispatchDelegate _func;
        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T> { _func = func };
            Live.Add(c);
            return c;
        }
        internal static void Dispatch(T param)
        {
            foreach (Callback<T> c in Live.ToArray()) c._func(param);
        }
    }

    public static class SteamAPI
    {
        internal static readonly Queue<LobbyChatMsg_t> Pending = new Queue<LobbyChatMsg_t>();

        public static void RunCallbacks()
        {
            while (Pending.Count > 0) Callback<LobbyChatMsg_t>.Dispatch(Pending.Dequeue());
        }
    }

    public static class SteamUser
    {
        /// <summary>Who this process is signed in as.</summary>
        public static CSteamID Current = new CSteamID(76561190000000001UL);
        public static CSteamID GetSteamID() => Current;
    }

    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, List<(CSteamID who, byte[] data)>> Chat = new Dictionary<ulong, List<(CSteamID, byte[])>>();
        private static readonly Dictionary<(ulong, string), string> Data = new Dictionary<(ulong, string), string>();

        /// <summary>
        /// Gives the same result as the real call for a lobby id of zero or a body over 4096 bytes,
        /// but does not check that SteamUser.Current is in the lobby.
        /// </summary>
        public static bool SendLobbyChatMsg(CSteamID lobby, byte[] body, int cubMsgBody)
        {
            if (lobby.m_SteamID == 0 || cubMsgBody > 4096) return false;
            if (!Chat.TryGetValue(lobby.m_SteamID, out var log)) Chat[lobby.m_SteamID] = log = new List<(CSteamID, byte[])>();
            var copy = new byte[cubMsgBody];
            Array.Copy(body, copy, cubMsgBody);
            log.Add((SteamUser.Current, copy));
            SteamAPI.Pending.Enqueue(new LobbyChatMsg_t
            {
                m_ulSteamIDLobby = lobby.m_SteamID, m_ulSteamIDUser = SteamUser.Current.m_SteamID,
                m_iChatID = (uint)(log.Count - 1)
            });
            return true;
        }

        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID user, byte[] data, int cubData, out EChatEntryType type)
        {
            user = default;
            type = EChatEntryType.k_EChatEntryTypeInvalid;
            if (!Chat.TryGetValue(lobby.m_SteamID, out var log) || chatId < 0 || chatId >= log.Count) return 0;
            var entry = log[chatId];
            int n = Math.Min(cubData, entry.data.Length);
            Array.Copy(entry.data, data, n);
            user = entry.who;
            type = EChatEntryType.k_EChatEntryTypeChatMsg;
            return n;
        }

        /// <summary>
        /// Always stores the value and returns true, for any lobby and any user; in Steam only the
        /// lobby's owner may set lobby data and others get false.
        /// </summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            Data[(lobby.m_SteamID, key)] = value;
            return true;
        }

        public static string GetLobbyData(CSteamID lobby, string key) =>
            Data.TryGetValue((lobby.m_SteamID, key), out string v) ? v : "";
    }
}
