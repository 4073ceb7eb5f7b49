/*
 * Builds and reads the two lobby chat payloads. A state message is the magic prefix, "S" and a
 * serialized view. A note is the prefix, "M", an optional recipient id, a newline and the text.
 * TryRead uses the prefix to tell these from ordinary chat.
 */
using System;

namespace Vendetta
{
    // The small wire format the lobby markers travel as.
    //
    // Sent to the lobby rather than to each player. The message is broadcast to
    // everyone and filtered on the receiving side.
    public static class SyncText
    {
        /// <summary>
        /// Compared ordinally at the start of every incoming message.
        /// </summary>
        private const string Magic = "VNDT1";

        // The largest message that is sent.
        public const int MaxBytes = 4000;

        public static string State(VendettaView v) => Magic + "S" + v.Serialize();

        // onlyFor is a Steam id to hear the notes meant for them; null is everyone.
        public static string Message(string text, string onlyFor)
        {
            // Clipped with room left for the id it travels with.
            if (text != null && text.Length > 300) text = text.Substring(0, 300);
            // An empty recipient before the newline means everyone, and a null text leaves only
            // the header.
            return Magic + "M" + (onlyFor ?? "") + "\n" + text;
        }

        // False means it is not ours at all, so the caller can pass it on. A message
        // that is ours but isn't for you is not a failure either: it just comes back
        // with onlyFor set.
        public static bool TryRead(string raw, out VendettaView view, out string message, out string onlyFor)
        {
            view = null; message = null; onlyFor = null;
            // Must be longer than the prefix so there is a type letter to read.
            if (raw == null || raw.Length <= Magic.Length || !raw.StartsWith(Magic, StringComparison.Ordinal))
                return false;

            // Skips the prefix and the one-letter type.
            var body = raw.Substring(Magic.Length + 1);
            switch (raw[Magic.Length])
            {
                case 'S':
                    view = VendettaView.Parse(body);
                    return view != null;

                case 'M':
                {
                    var split = body.IndexOf('\n');
                    if (split < 0) return false;
                    // A leading newline, which a null onlyFor produces, reads back as null; only
                    // the first newline splits, so the text may hold more.
                    onlyFor = split > 0 ? body.Substring(0, split) : null;
                    message = body.Substring(split + 1);
                    return true;
                }
            }
            // An unknown type letter counts as not ours.
            return false;
        }
    }
}
