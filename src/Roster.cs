using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace V2T
{
    // The roster of who uses V2T: the pure, testable half. A frame is a one-byte type, four more header
    // bytes, and a packed, comma separated list of 32-character hex identities.
    // This class holds the packing, the validation and the back-and-forth, so the rules can be tested
    // without a game. The channel, and the bridge object that applies the ids to PlayerFlags, live in
    // RosterSender.cs.
    internal static class Roster
    {
        // A whole identity: exactly 32 hex digits.
        private static readonly Regex IdRx = new Regex("^[0-9a-fA-F]{32}$", RegexOptions.Compiled);

        // One id inside a packed frame, for peers that send other bytes with theirs.
        private static readonly Regex EmbeddedIdRx = new Regex("(?<![0-9a-fA-F])[0-9a-fA-F]{32}(?![0-9a-fA-F])", RegexOptions.Compiled);

        public static bool ValidId(string s)
        {
            return s != null && IdRx.IsMatch(s);
        }

        // The 32 hex digits from a message, whole or embedded in other bytes, or null.
        public static string ExtractId(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            if (ValidId(s))
            {
                return s;
            }
            // The lookarounds reject a 32-digit run inside a longer hex run, so 40 hex digits in a
            // row yield no id.
            Match m = EmbeddedIdRx.Match(s);
            return m.Success ? m.Value : null;
        }

        // What a channel-9 string looks like, for telling an id from someone else's
        // checksum without the whole message.
        public static string Shape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "empty";
            }
            // Digits are tested first, so an all-digit string is "digits" even though it is also
            // hex.
            string kind = s.All(char.IsDigit) ? "digits" : s.All(Uri.IsHexDigit) ? "hex" : "mixed";
            return $"{s.Length} chars, {kind}, starts \"{s.Substring(0, Math.Min(4, s.Length))}\"";
        }

        public const int MaxShared = 32;        // how many ids one frame carries
        public const int Header = 1 + 4;        // the type byte, and four header bytes before the id list

        // type, four zero bytes, then the ids, ascii and comma separated, capped at MaxShared.
        public static byte[] Encode(byte type, IEnumerable<string> ids)
        {
            // Invalid ids are dropped before Take, so they never use up one of the MaxShared
            // slots.
            IEnumerable<string> list = (ids ?? Enumerable.Empty<string>())
                .Where(ValidId).Distinct().Take(MaxShared);
            byte[] body = Encoding.ASCII.GetBytes(string.Join(",", list));
            // The four header bytes after the type stay zero from the allocation. Two ids give 32
            // + 1 + 32 = 65 body bytes and a 70-byte packet.
            byte[] packet = new byte[Header + body.Length];
            packet[0] = type;
            Buffer.BlockCopy(body, 0, packet, Header, body.Length);
            return packet;
        }

        // The packed ids after the Header, dropping anything that is not an id. Empty on a missing
        // or empty packet.
        public static List<string> Decode(byte[] body, int offset, int length)
        {
            var result = new List<string>();
            if (body == null || length <= 0)
            {
                return result;
            }
            string text;
            try
            {
                // An offset or length past the array's end throws here and gives an empty list.
                text = Encoding.ASCII.GetString(body, offset, length);
            }
            catch
            {
                return result;
            }
            foreach (string part in text.Split(','))
            {
                string id = part.Trim();
                // The first copy of a repeated id wins, and the order of the frame is kept.
                if (ValidId(id) && !result.Contains(id))
                {
                    result.Add(id);
                }
                // Checked after every part, so at most MaxShared ids come back however long the
                // text is.
                if (result.Count >= MaxShared)
                {
                    break;
                }
            }
            return result;
        }

        // The answer to a peer's shared ids: the incoming ids you do not already know (never yourself
        // or the sender), in the order they came, and the ids you shared with that peer that it did
        // not send back.
        public static (List<string> added, List<string> removed) Diff(
            ICollection<string> sharedByFrom, ICollection<string> known, IEnumerable<string> incoming,
            string localKey, string fromKey)
        {
            var wanted = new List<string>();
            foreach (string id in incoming ?? Enumerable.Empty<string>())
            {
                // Compared ignoring case, so your own key or the sender's in another case is still
                // left out.
                if (!ValidId(id) || Same(id, localKey) || Same(id, fromKey) || wanted.Any(w => Same(w, id)))
                {
                    continue;
                }
                wanted.Add(id);
                if (wanted.Count >= MaxShared)
                {
                    break;
                }
            }
            // known and sharedByFrom must not be null; only incoming has a fallback.
            var asked = wanted.Where(w => !known.Any(k => Same(k, w))).ToList();
            var removed = sharedByFrom.Where(s => !wanted.Any(w => Same(w, s))).ToList();
            return (asked, removed);
        }

        private static bool Same(string a, string b)
        {
            // Null never matches, not even another null.
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
