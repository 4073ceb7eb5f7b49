using System;

namespace Vendetta
{
    /// <summary>
    /// The text frames sent over the lobby chat: state snapshots and message lines,
    /// tagged so that ordinary chat is ignored.
    /// </summary>
    public static class SyncText
    {
        /// <summary>
        /// Every frame starts with this, then one kind letter: 'S' for state or 'M' for a message
        /// line. Both ends must use the same value.
        /// </summary>
        private const string Magic = "VNDT1";

        // Steam's chat messages are limited to 4096 bytes, so this stays under one message.
        public const int MaxBytes = 4000;

        public static string State(VendettaView v) => Magic + "S" + v.Serialize();

        /// <summary>
        /// A message line; <paramref name="onlyFor"/> names the player it is meant for,
        /// or is empty for everyone.
        /// </summary>
        public static string Message(string text, string onlyFor)
        {
            const int LineMax = 300;
            if (text != null && text.Length > LineMax) text = text.Substring(0, LineMax);
            // The reader splits at the first newline, so the text may contain newlines but onlyFor
            // must not.
            return Magic + "M" + onlyFor + "\n" + text;
        }

        /// <returns>false for anything that is not one of ours - we share a channel
        /// with every other lobby participant.</returns>
        public static bool TryRead(string raw, out VendettaView view, out string message,
            out string onlyFor)
        {
            view = null;
            message = null;
            onlyFor = null;
            // The length check guarantees the kind letter exists, so the Substring below stays in
            // range.
            if (raw == null || raw.Length <= Magic.Length || !raw.StartsWith(Magic, StringComparison.Ordinal)) return false;
            string body = raw.Substring(Magic.Length + 1);
            switch (raw[Magic.Length])
            {
                case 'S':
                    view = VendettaView.Parse(body);
                    return view != null;
                case 'M':
                {
                    int nl = body.IndexOf('\n');
                    if (nl < 0) return false;
                    // An empty onlyFor reads back as null, meaning the message is for everyone.
                    onlyFor = nl > 0 ? body.Substring(0, nl) : null;
                    message = body.Substring(nl + 1);
                    return true;
                }
                default:
                    return false;
            }
        }
    }
}
