using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace V2T;

/// Lets V2T say how much of the game's frame its own work takes. Nothing here changes
/// what V2T does. With hitch logging on, slow frames and a summary each minute are
/// written to MelonLoader.log.
///
/// What a line looks like:
///   [perf] hitch: 93 ms frame (usual 1.4 ms). V2T in that frame: 88.00 ms (m4a cache write 80.00 ms, voice 8.00 ms)
internal static class Perf
{
    // A frame this many times over the usual one, and at least this long: clocks jitter.
    const float MinHitch = 0.040f;
    const float HitchFactor = 2.5f;
    const double V2TBusyMs = 5.0;    // below this, V2T had nothing to do with the hitch

    private static long _total;
    private static readonly Dictionary<string, long> _tasks = new Dictionary<string, long>();
    private static bool _transcribing;
    /// <summary>
    /// Starts at a 60 fps frame and adapts from there.
    /// </summary>
    private static float _usual = 1f / 60f, _lastLogAt;

    private static int _frames, _hitches, _hitchesV2T, _hitchesStt;
    private static double _worstMs, _sumMs;
    private static float _summaryAt = -1f;
    private static string _worstWhat = "";

    /// Timing is only gathered while hitch logging is enabled.
    public static bool On => Prefs.LogHitches != null && Prefs.LogHitches.Value;

    /// Put around one of V2T's own jobs.
    public static void Measure(string name, Action job)
    {
        if (!On) { job(); return; }
        long t = Stopwatch.GetTimestamp();
        // The finally records the time even when the job throws.
        try { job(); }
        finally
        {
            long d = Stopwatch.GetTimestamp() - t;
            _tasks[name] = (_tasks.TryGetValue(name, out long prev) ? prev : 0L) + d;
        }
    }

    /// Put around one of V2T's own work on the game's thread, for when that work is a
    /// block rather than a single call. Returns 0 when logging is off, which End ignores.
    public static long Begin()
    {
        if (!On) { return 0L; }
        return Stopwatch.GetTimestamp();
    }

    public static void End(string name, long t0)
    {
        // Zero comes from Begin while logging is off.
        if (t0 == 0L) { return; }
        long d = Stopwatch.GetTimestamp() - t0;
        _tasks[name] = (_tasks.TryGetValue(name, out long prev) ? prev : 0L) + d;
    }

    public static void Total(Action body)
    {
        if (!On) { body(); return; }
        long t = Stopwatch.GetTimestamp();
        try { body(); }
        finally { _total += Stopwatch.GetTimestamp() - t; }
    }

    public static void NoteTranscribing(bool now)
    {
        // Only ever set to true here; FrameStart clears it once the frame is counted.
        if (now) { _transcribing = true; }
    }

    static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// Called once a frame, before V2T does anything for that frame.
    public static void FrameStart()
    {
        if (!On)
        {
            // Leftovers from before logging was switched off are dropped, so they are not blamed
            // on a later frame.
            if (_total != 0 || _tasks.Count != 0)
            {
                _total = 0; _tasks.Clear();
            }
            return;
        }

        // FrameStart runs before V2T's work, so dt and _total both describe the previous frame.
        float dt = Time.unscaledDeltaTime;
        float now = Time.unscaledTime;
        double v2tMs = Ms(_total);

        // The first summary comes one minute after logging starts.
        if (_summaryAt < 0f) { _summaryAt = now + 60f; }
        _frames++;
        _sumMs += v2tMs;
        if (v2tMs > _worstMs)
        {
            _worstMs = v2tMs;
            _worstWhat = Top(1);
        }

        // E.g. at 60 fps the limit is 16.7 × 2.5 = 41.7 ms, while at 144 fps 6.9 × 2.5 = 17.4 ms,
        // so the 40 ms floor applies.
        float limit = Math.Max(MinHitch, _usual * HitchFactor);
        if (dt > limit)
        {
            _hitches++;
            if (v2tMs >= V2TBusyMs) { _hitchesV2T++; }
            if (_transcribing) { _hitchesStt++; }
            // At most one hitch line a second, though every hitch still counts toward the summary.
            if (now - _lastLogAt >= 1f)
            {
                _lastLogAt = now;
                MelonLogger.Msg(
                    $"[perf] hitch: {dt * 1000f:F0} ms frame (usual {_usual * 1000f:F1} ms). " +
                    $"V2T in that frame: {v2tMs:F2} ms{(v2tMs >= 0.5 ? " (" + Top(3) + ")" : "")}" +
                    $"{(_transcribing ? ", speech recognition was running" : "")}");
            }
        }
        else if (dt > 0)
        {
            // Tracks where the frame rate settles, so `limit` means something on this
            // machine. An exponential average is enough; it does not need to be exact.
            _usual += (dt - _usual) * 0.02f;
        }

        if (now >= _summaryAt)
        {
            _summaryAt = now + 60f;
            MelonLogger.Msg(
                $"[perf] last minute: {_frames} frames at {_usual * 1000f:F1} ms usual, {_hitches} hitch(es). " +
                $"V2T busy ({V2TBusyMs:F0}+ ms) in {_hitchesV2T} of them, speech recognition running in {_hitchesStt}. " +
                $"V2T per frame: {(_frames > 0 ? _sumMs / _frames : 0):F2} ms average, {_worstMs:F2} ms worst" +
                (_worstWhat.Length == 0 ? "" : $" ({_worstWhat})"));
            _hitches = _hitchesV2T = _hitchesStt = _frames = 0;
            _worstMs = _sumMs = 0; _worstWhat = "";
        }

        // Reset last, after the hitch and summary reporting have read this frame's figures.
        _total = 0;
        _tasks.Clear();
        _transcribing = false;
    }

    static string Top(int n)
    {
        if (_tasks.Count == 0) { return ""; }
        var list = new List<KeyValuePair<string, long>>(_tasks);
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        var sb = new StringBuilder();
        long accounted = 0;
        for (int i = 0; i < list.Count; i++)
        {
            // All tasks are summed, not just the top n, so "everything else" is only time inside
            // Total that no task measured.
            accounted += list[i].Value;
        }
        for (int i = 0; i < list.Count && i < n; i++)
        {
            if (sb.Length > 0) { sb.Append(", "); }
            sb.Append(list[i].Key).Append(' ').Append(Ms(list[i].Value).ToString("F2")).Append(" ms");
        }
        double rest = Ms(_total - accounted);
        // A difference under 0.5 ms, or a negative one when tasks ran outside Total, is not shown.
        if (rest >= 0.5)
        {
            sb.Append(", everything else ").Append(rest.ToString("F2")).Append(" ms");
        }
        return sb.ToString();
    }
}
