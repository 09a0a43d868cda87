/*
 * Reports which known peers have left the session, from repeated session reads. Each call to Gone
 * counts, per peer, how many reads in a row it was missing and when it was first tracked; that
 * state lives across calls and is dropped once the peer is reported or leaves the known list, so a
 * returning peer starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace V2T;

/// <summary>Who is in the session and still answering. A known peer is reported gone only after it has
/// been missing from several session reads in a row and has been known for a while.</summary>
internal sealed class Presence
{
    public const int MissingReads = 3;
    public const double MinKnownSeconds = 15.0;

    private readonly Dictionary<string, int> _missing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _since = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    public List<string> Gone(IEnumerable<string> known, ICollection<string> session, string localKey, DateTime now)
    {
        var gone = new List<string>();
        // When the local player is not in the session read, the read is treated as unreliable:
        // nothing is counted or reported.
        if (string.IsNullOrEmpty(localKey) || session == null
            || !session.Any(s => Same(s, localKey)))
            return gone;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in known ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrEmpty(raw) || Same(raw, localKey) || !seen.Add(raw)) continue;
            if (!_since.ContainsKey(raw)) _since[raw] = now;
            if (session.Any(s => Same(s, raw))) { _missing[raw] = 0; continue; }
            int n; _missing.TryGetValue(raw, out n);
            // Example: tracked from 0 s and missing at 5, 10 and 20 s gives n = 3 at 20 s, and 20
            // ≥ 15, so the peer is reported.
            if (++n >= MissingReads && (now - _since[raw]).TotalSeconds >= MinKnownSeconds)
                gone.Add(raw);
            else
                _missing[raw] = n;
        }
        // Clearing reported peers too keeps each one from being reported again on the next read.
        foreach (var k in _since.Keys.Where(k => !seen.Contains(k) || gone.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            _since.Remove(k); _missing.Remove(k);
        }
        return gone;
    }

    private static bool Same(string a, string b) =>
        a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
