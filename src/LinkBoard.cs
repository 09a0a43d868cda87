using System;
using System.Collections.Generic;
using System.Linq;

namespace V2T
{
    /// <summary>
    /// What the portrait label shows while two people try to connect: Connecting, then Failed for six
    /// seconds (fading out over the last FadeSeconds) once no answer has been reported for that peer.
    /// Rows are ordered by when each peer was first seen. Pure state behind an injected clock.
    /// </summary>
    internal sealed class LinkBoard
    {
        public const double FailedSeconds = 6.0;
        public const double FadeSeconds = 0.6;

        public enum Kind { Connecting, Failed }
        public readonly struct Row
        {
            public readonly string Key; public readonly Kind Kind; public readonly float Alpha;
            public Row(string key, Kind kind, float alpha) { Key = key; Kind = kind; Alpha = alpha; }
        }

        private readonly Dictionary<string, DateTime> _joined = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _failed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The mark is dropped at the next Rows call that does not list this key.
        /// </summary>
        public void NoAnswer(string key, DateTime now)
        {
            if (!string.IsNullOrEmpty(key)) _failed[key] = now;
        }

        public List<Row> Rows(IEnumerable<string> keys, ICollection<string> heard, DateTime now)
        {
            var rows = new List<Row>();
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in keys ?? Enumerable.Empty<string>())
            {
                // Empty keys and repeats, ignoring case, produce no row.
                if (string.IsNullOrEmpty(raw) || !present.Add(raw)) continue;
                if (!_joined.ContainsKey(raw)) _joined[raw] = now;
                // A heard peer clears its failure and gets no row at all.
                if (heard != null && heard.Contains(raw)) { _failed.Remove(raw); continue; }
                DateTime t;
                if (_failed.TryGetValue(raw, out t))
                {
                    double left = FailedSeconds - (now - t).TotalSeconds;
                    // Alpha is 1 until the last 0.6 s; at 5.7 s after NoAnswer, left is 0.3 and
                    // alpha 0.5. After 6 s the peer shows nothing, not Connecting, until heard or
                    // no longer listed.
                    if (left > 0) rows.Add(new Row(raw, Kind.Failed, (float)Math.Min(1.0, left / FadeSeconds)));
                }
                else
                {
                    rows.Add(new Row(raw, Kind.Connecting, 1f));
                }
            }
            // Peers not listed this call are forgotten, so when they come back they sort as newly
            // joined.
            foreach (var k in _joined.Keys.Where(k => !present.Contains(k)).ToList()) _joined.Remove(k);
            foreach (var k in _failed.Keys.Where(k => !present.Contains(k)).ToList()) _failed.Remove(k);
            rows.Sort((a, b) =>
            {
                // Every row's key was added to _joined in the loop, so the lookup always finds it.
                int c = _joined[a.Key].CompareTo(_joined[b.Key]);
                return c != 0 ? c : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            return rows;
        }
    }
}
