using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;

namespace V2T;

/// <summary>
/// Crewmates muted from the comms panel. The mutes last across sessions, keyed by account id, so renaming
/// doesn't un-mute them and a new Guild starting doesn't either. The file is written the moment the
/// panel's button is pressed, and pressing it again unmutes.
/// </summary>
internal static class PlayerMutes
{
    /// <summary>The muted key mapped to the name last seen, which is written beside it in the file.</summary>
    private static readonly Dictionary<string, string> Muted =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private static readonly object Lock = new object();

    /// <summary>The file the mutes are saved to.</summary>
    private static string _path;

    public static void Init(string path)
    {
        _path = path;
        try
        {
            // A missing file means nothing is muted. The path is already kept, so the first toggle
            // creates the file.
            if (!File.Exists(path)) return;
            var n = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var sp = line.IndexOf(' ');
                // The id is everything before the first space and the rest is the name. A line
                // with no space mutes that id with an empty name.
                var id = sp < 0 ? line : line.Substring(0, sp);
                var name = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                // A repeated id keeps the last line's name, but n counts every line.
                lock (Lock) Muted[id] = name;
                n++;
            }
            if (n > 0) MelonLogger.Msg($"[voice] {n} player(s) muted by you (V2T-muted-players.txt)");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[voice] muted players could not be read: " + ex.Message);
        }
    }

    public static bool IsMuted(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        lock (Lock) return Muted.ContainsKey(key);
    }

    public static void Toggle(string key, string name)
    {
        if (string.IsNullOrEmpty(key)) return;
        bool on;
        lock (Lock)
        {
            // Remove reports whether the key was there, so one call both unmutes and decides the
            // new state. A name is stored only when muting.
            on = !Muted.Remove(key);
            // Line breaks are flattened so each entry stays on one line of the file.
            if (on) Muted[key] = (name ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        }
        Save();
        MelonLogger.Msg($"[voice] {name}: {(on ? "muted by you" : "unmuted")} (comms panel)");
    }

    private static void Save()
    {
        // Before Init there is no path, so changes stay in memory.
        if (_path == null) return;
        try
        {
            var lines = new List<string>
            {
                "# V2T: crewmates you muted in the comms panel - the Epic account id, then the name last seen.",
                "# Delete a line to unmute that player (or hover their name in the Esc menu and press Unmute).",
            };
            // Only the copy into lines is locked; the file write runs outside the lock.
            lock (Lock) foreach (var kv in Muted) lines.Add(kv.Key + " " + kv.Value);
            File.WriteAllLines(_path, lines);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[voice] muted players could not be saved: " + ex.Message);
        }
    }
}

/// <summary>
/// How loud each crewmate is heard - from 0 to 200 % (double) - set from the card in the Esc menu and
/// saved by account id, so it follows them across sessions and renames.
/// </summary>
internal static class PlayerVolumes
{
    public const int Max = 200;

    /// <summary>account id to 0..200 %, with the last seen name for the file.</summary>
    private static readonly Dictionary<string, (int Pct, string Name)> Vol =
        new Dictionary<string, (int Pct, string Name)>(StringComparer.OrdinalIgnoreCase);

    private static readonly object Lock = new object();

    /// <summary>Where the per-player volumes are written.</summary>
    private static string _path;

    public static void Init(string path)
    {
        _path = path;
        try
        {
            if (!File.Exists(path)) return;
            var n = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split(new[] { ' ' }, 3);
                // Lines without a whole-number percent are skipped rather than failing the load.
                if (parts.Length < 2 || !int.TryParse(parts[1], out var pct)) continue;
                pct = Math.Max(0, Math.Min(Max, pct));
                // 100 % is never kept, matching Set, so the file holds only changed volumes.
                if (pct == 100) continue;
                lock (Lock) Vol[parts[0]] = (pct, parts.Length > 2 ? parts[2].Trim() : "");
                n++;
            }
            if (n > 0) MelonLogger.Msg($"[voice] {n} crewmate volume(s) set by you (V2T-player-volumes.txt)");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[voice] crewmate volumes could not be read: " + ex.Message);
        }
    }

    /// <summary>The saved volume, 0..200 % - 100 % when none is set.</summary>
    public static int Percent(string key)
    {
        if (string.IsNullOrEmpty(key)) return 100;
        lock (Lock) return Vol.TryGetValue(key, out var v) ? v.Pct : 100;
    }

    /// <summary>Their speech's gain for <see cref="Scale"/> - 200 % is double.</summary>
    public static float Gain(string key) => Percent(key) / 100f;

    /// <summary>Sets one crewmate's volume - a slider calls this once per move; 100 % forgets the saving.
    /// The file is written when the drag stops (<see cref="Commit"/>).</summary>
    public static void Set(string key, string name, int pct)
    {
        if (string.IsNullOrEmpty(key)) return;
        pct = Math.Max(0, Math.Min(Max, pct));
        lock (Lock)
        {
            // Set only changes memory. Commit writes the file, so dragging the slider does no disk
            // I/O.
            if (pct == 100) { Vol.Remove(key); return; }
            Vol[key] = (pct, (name ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim());
        }
    }

    /// <summary>The drag stopped - save, and say what was set.</summary>
    public static void Commit(string key, string name)
    {
        Save();
        MelonLogger.Msg($"[voice] {name}: volume {Percent(key)} % (Esc menu)");
    }

    private static void Save()
    {
        if (_path == null) return;
        try
        {
            var lines = new List<string>
            {
                "# V2T: crewmates' voice volumes you set on their cards in the Esc menu - the Epic account id, the percent",
                "# (0 to 200), then the name last seen. Delete a line to put that player back to 100 %.",
            };
            lock (Lock) foreach (var kv in Vol) lines.Add($"{kv.Key} {kv.Value.Pct} {kv.Value.Name}");
            File.WriteAllLines(_path, lines);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[voice] crewmate volumes could not be saved: " + ex.Message);
        }
    }

    /// <summary>Scales 16-bit PCM in place by a linear gain, soft-limiting peaks (a tanh knee from 75 %)
    /// so a 200 % setting makes a loud voice louder instead of ringing. gain 1 leaves the signal alone.</summary>
    public static void Scale(byte[] pcm, int length, float gain)
    {
        if (pcm == null || gain == 1f) return;
        // Samples are little-endian 16-bit pairs. An odd trailing byte is left as it is.
        for (var i = 0; i + 1 < length; i += 2)
        {
            float s = ((short)(pcm[i] | (pcm[i + 1] << 8))) * gain / 32768f;
            var a = Math.Abs(s);
            const float knee = 0.75f;
            // Below the 0.75 knee samples scale linearly; above it tanh eases them toward full
            // scale without reaching it. Gain 2 on a 0.5 sample gives 1.0, which becomes 0.75 +
            // 0.25 * tanh(1) ≈ 0.94.
            if (a > knee) s = Math.Sign(s) * (knee + (1 - knee) * (float)Math.Tanh((a - knee) / (1 - knee)));
            var v = (int)Math.Round(s * 32767f);
            if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
            pcm[i] = (byte)(v & 0xff);
            pcm[i + 1] = (byte)((v >> 8) & 0xff);
        }
    }
}
