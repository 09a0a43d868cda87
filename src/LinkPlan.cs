using System;
using System.Collections.Generic;
using System.Linq;

namespace V2T
{
    /// <summary>
    /// When and how the voice link to a newcomer is asked. Invitations go out every couple of seconds
    /// while the person is new (FastWindow), then every ten seconds. While no answer comes the link is
    /// restarted at a per-pair interval (see RestartInterval), and after a minute without an answer the
    /// peer is reported once. Pure state machine behind deterministic inputs.
    /// </summary>
    internal sealed class LinkPlan
    {
        /// <summary>
        /// The delay is counted from when the key is first seen. It applies only until the first
        /// invitation or a forced restart, so a key that answers during it reports -1 in Up.
        /// </summary>
        public const double StartDelay = 2.0;             // a joiner needs a few seconds to join the send queue
        public const double FastSeconds = 2.0;            // invitations while the person is new
        public const double SlowSeconds = 10.0;           // invitations after FastWindow
        public const double FastWindow = 60.0;
        public const double RestartLow = 8.0;             // repeat interval from quiet - see RestartInterval
        public const double RestartHigh = 11.0;
        public const double RestartSlow = 30.0;           // repeat interval after FastWindow
        public const double NoAnswerAfter = 60.0;

        /// <summary>Deterministic repeat interval for a pair: 8-10 s for the end whose key sorts first,
        /// 11-13 s for the other, plus a fraction from an FNV-1a hash of the lower-cased pair so that
        /// different pairs are spread out. Deterministic rather than random so the same pair keeps
        /// the same schedule.</summary>
        public static double RestartInterval(string self, string key)
        {
            // FNV-1a over the pair string. "self|key" and "key|self" hash differently, so the two
            // ends also get different fractions. h % 2000 / 1000 adds 0 to 1.999 s: the low end
            // gets 8.0-9.999 s and the high end 11.0-12.999 s.
            uint h = 2166136261u;
            string s = (self + "|" + key).ToLowerInvariant();
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            // The two ends of a pair come out on opposite sides, so they do
            // not retry at the same moment.
            return (string.Compare(self ?? "", key ?? "", StringComparison.OrdinalIgnoreCase) < 0
                    ? RestartLow : RestartHigh) + (h % 2000) / 1000.0;
        }

        private sealed class Entry
        {
            public DateTime Added;
            public DateTime LastAccept;     // last invitation accepted for sending
            public DateTime LastRestart;
            public DateTime QuietSince;
            public DateTime? FirstAsk;      // when the first invitation actually went out
            public bool Up;
            public bool NoAnswerSaid;
            public bool RestartNow;         // an answer just vanished: clean slate now
            public double RestartEvery;
        }

        /// <summary>
        /// Case-insensitive to match the present set, so case variants of one key share an entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One decision for the peers present this pass. <paramref name="keys"/> are the peers'
        /// keys; <paramref name="heard"/> the keys that have been heard from.</summary>
        public Step Tick(IEnumerable<string> keys, ICollection<string> heard, DateTime now,
                         string self = null)           // this player's own key: the repeat interval is a
                                                       // function of the pair - see RestartInterval
        {
            var step = new Step();
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in keys ?? Enumerable.Empty<string>())
            {
                // Empty and repeated keys are skipped, so a key gets at most one decision per
                // pass.
                if (string.IsNullOrEmpty(raw) || !present.Add(raw)) continue;
                Entry e;
                if (!_entries.TryGetValue(raw, out e))
                    _entries[raw] = e = new Entry { Added = now, QuietSince = now,
                        RestartEvery = RestartInterval(self, raw) };
                bool heardNow = heard != null && heard.Contains(raw);
                if (heardNow)
                {
                    if (!e.Up)
                    {
                        e.Up = true;
                        // Seconds from the first invitation to the answer, or -1 if nothing was
                        // sent before it was heard.
                        step.Up.Add((raw, e.FirstAsk.HasValue ? (now - e.FirstAsk.Value).TotalSeconds : -1));
                    }
                    // Re-armed so a later silence can be reported again.
                    e.NoAnswerSaid = false;
                    continue;
                }
                // Losing an answer restarts the quiet spell. The fast window and the no-answer
                // minute count from now, and RestartNow forces a restart this pass that StartDelay
                // cannot hold back.
                if (e.Up) { e.Up = false; e.QuietSince = now; e.FirstAsk = null; e.RestartNow = true; }
                if (!e.FirstAsk.HasValue && !e.RestartNow && (now - e.Added).TotalSeconds < StartDelay) continue;

                bool inFast = (now - e.QuietSince).TotalSeconds < FastWindow;
                bool restarted = false;
                if (e.FirstAsk.HasValue || e.RestartNow)
                {
                    // The later of the last restart and the first invitation. LastRestart is
                    // default until the first restart, so FirstAsk is used until then.
                    DateTime last = e.LastRestart > e.FirstAsk.GetValueOrDefault() ? e.LastRestart : e.FirstAsk.GetValueOrDefault(now);
                    // With FirstAsk at t=2 and an interval of 9.3, the first restart comes at
                    // 11.3. After 60 s of quiet the interval becomes 30 s.
                    if (e.RestartNow || (now - last).TotalSeconds >= (inFast ? e.RestartEvery : RestartSlow))
                    {
                        e.RestartNow = false;
                        e.LastRestart = e.LastAccept = now;
                        e.FirstAsk = e.FirstAsk ?? now;
                        // A restart is also this pass's invitation and resets LastAccept, so the
                        // plain invitation below waits a full gap.
                        step.Restart.Add(raw); step.Accept.Add(raw);
                        restarted = true;
                    }
                }
                double gap = inFast ? FastSeconds : SlowSeconds;
                if (!restarted && (e.LastAccept == default || (now - e.LastAccept).TotalSeconds >= gap))
                {
                    e.LastAccept = now;
                    e.FirstAsk = e.FirstAsk ?? now;
                    step.Accept.Add(raw);
                }
                // Counted from FirstAsk, not Added: added at 0 and first asked at 2, the report
                // comes at 62.
                if (!e.NoAnswerSaid && e.FirstAsk.HasValue && (now - e.FirstAsk.Value).TotalSeconds >= NoAnswerAfter)
                {
                    e.NoAnswerSaid = true;
                    step.NoAnswer.Add(raw);
                }
            }
            // A key that returns later starts fresh, with a new StartDelay. ToList is there
            // because the dictionary cannot be changed while its keys are enumerated.
            foreach (var k in _entries.Keys.Where(k => !present.Contains(k)).ToList()) _entries.Remove(k);
            return step;
        }

        /// <summary>
        /// Every key in Restart is also in Accept. Each list follows the order of the keys passed
        /// in.
        /// </summary>
        public sealed class Step
        {
            public readonly List<string> Accept = new List<string>();
            public readonly List<string> Restart = new List<string>();
            public readonly List<(string key, double seconds)> Up = new List<(string, double)>();
            public readonly List<string> NoAnswer = new List<string>();
        }
    }
}
