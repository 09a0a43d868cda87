/*
 * Encodes a crew member as "level|idTail|name" and decodes that text back into a CrewMember. Tail
 * cuts an id to its last twelve characters in lowercase. Clip trims a name to a UTF-8 byte budget
 * without splitting surrogate pairs.
 */
using System;
using System.Text;

namespace V2T;

internal static class CrewCodec
{
    public const int TailLength = 12;
    public const int MaxNameBytes = 40;
    public const string EmptySeat = "-";

    public static string Tail(string epicId)
    {
        if (string.IsNullOrEmpty(epicId)) { return ""; }
        epicId = epicId.Trim();
        var tail = epicId.Length > TailLength ? epicId.Substring(epicId.Length - TailLength) : epicId;
        return tail.ToLowerInvariant();
    }

    public static string Format(int level, string epicId, string name)
    {
        // Pipes become slashes so a name cannot add fields, and line breaks become spaces.
        var clean = (name ?? "").Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ').Trim();
        clean = Clip(clean, MaxNameBytes);
        var lvl = Math.Max(0, Math.Min(999, level));
        return $"{lvl}|{Tail(epicId)}|{clean}";
    }

    public static CrewMember Parse(string v)
    {
        // The "-" seat marker and empty input both decode to null.
        if (string.IsNullOrEmpty(v) || v == EmptySeat) { return null; }
        var parts = v.Split(new[] { '|' }, 3);
        if (parts.Length < 3) { return null; }
        // A non-numeric level is left at 0 by TryParse, and the clamp keeps numbers within 0..999,
        // so "1200|abc|Bob" gives level 999.
        int.TryParse(parts[0], out var level);
        var name = parts[2].Trim();
        // An all-space name, as in "5|abc|   ", is treated like an empty seat.
        if (name.Length == 0) { return null; }
        return new CrewMember
        {
            Level = Math.Max(0, Math.Min(999, level)),
            IdTail = parts[1].Trim().ToLowerInvariant(),
            Name = name,
        };
    }

    public static string Clip(string s, int maxBytes)
    {
        if (string.IsNullOrEmpty(s) || Encoding.UTF8.GetByteCount(s) <= maxBytes) { return s ?? ""; }
        var used = 0;
        var i = 0;
        while (i < s.Length)
        {
            // A high surrogate and the character after it are measured as one unit, so the cut
            // never falls between them.
            var step = char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? 2 : 1;
            var bytes = Encoding.UTF8.GetByteCount(s.Substring(i, step));
            if (used + bytes > maxBytes) { break; }
            used += bytes;
            i += step;
        }
        return s.Substring(0, i);
    }
}
