using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace V2T
{
    // The people you have been in a lobby with, for the "played with" mark in the server browser.
    // Epic account id to when you were last in the same lobby, kept on disk in the file given to Init.
    // Lines are `epicAccountId<TAB>yyyy-MM-ddTHH:mm:ssZ<TAB>name`, with lines starting "#" as comments.
    //
    // Note only records in memory; Save writes the list back at most once a minute unless forced, because
    // writing to disk on every lobby refresh would hitch the game. Entries older than KeepDays are dropped on save.
    internal static class RecentPlayers
    {
        public const int KeepDays = 60;
        private const int MaxEntries = 2000;

        private static readonly object Lock = new object();
        /// <summary>
        /// Ids match regardless of case, so one account never gets two entries and TryGet finds it
        /// in any case.
        /// </summary>
        private static readonly Dictionary<string, Entry> ById = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public DateTime Seen;
            public string Name;
        }

        private static string _path;
        private static bool _loaded;
        private static bool _dirty;
        /// <summary>
        /// MinValue means the first Save is never held back by the one-minute limit.
        /// </summary>
        private static DateTime _savedAt = DateTime.MinValue;

        public static void Init(string path)
        {
            lock (Lock)
            {
                _path = path;
                // The next access reads the new file, and clearing stops entries from the old path
                // being written into it.
                _loaded = false;
                ById.Clear();
            }
        }

        // Record the people in your current lobby. `self` is your own Epic id, never recorded. Does not write to disk (see above).
        public static void Note(IEnumerable<(string epicAccountId, string name)> members, string self, DateTime nowUtc)
        {
            if (members == null)
            {
                return;
            }
            lock (Lock)
            {
                EnsureLoaded();
                foreach ((string epicAccountId, string name) in members)
                {
                    string id = (epicAccountId ?? "").Trim();
                    // Ids under 8 characters are skipped; a tab would split the line into wrong
                    // fields on reload.
                    if (id.Length < 8 || id.IndexOf('\t') >= 0)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(self) && string.Equals(id, self, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string cleanName = Clean(name);
                    if (!ById.TryGetValue(id, out Entry entry))
                    {
                        ById[id] = entry = new Entry();
                    }
                    entry.Seen = nowUtc;
                    // An empty name keeps the earlier one rather than blanking it.
                    if (cleanName.Length > 0)
                    {
                        entry.Name = cleanName;
                    }
                    _dirty = true;
                }
            }
        }

        // The last time you were seen with this person, and the name they were listed under. false if you have not been with them.
        public static bool TryGet(string id, out DateTime seenUtc, out string name)
        {
            seenUtc = default;
            name = null;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            lock (Lock)
            {
                EnsureLoaded();
                // Trimmed because Note stores ids trimmed.
                if (!ById.TryGetValue(id.Trim(), out Entry entry))
                {
                    return false;
                }
                seenUtc = entry.Seen;
                name = entry.Name;
                return true;
            }
        }

        public static int Count
        {
            get
            {
                lock (Lock)
                {
                    EnsureLoaded();
                    return ById.Count;
                }
            }
        }

        // Write the list out if it has changed. `force` is for leaving a lobby or quitting the game, where it would be lost.
        public static void Save(DateTime nowUtc, bool force = false)
        {
            // The text is built under the lock but written outside it, so Note and TryGet never
            // wait on the disk.
            string path;
            string text;
            lock (Lock)
            {
                if (!_dirty || _path == null)
                {
                    return;
                }
                if (!force && nowUtc - _savedAt < TimeSpan.FromMinutes(1))
                {
                    return;
                }
                _savedAt = nowUtc;
                // Cleared before writing; the catch below sets it again so a failed write is
                // retried on the next Save.
                _dirty = false;
                path = _path;
                // Entries past the cutoff are left out of the file only; they stay in memory and
                // in Count until the file is next loaded.
                DateTime cutoff = nowUtc.AddDays(-KeepDays);
                var rows = new List<KeyValuePair<string, Entry>>();
                foreach (KeyValuePair<string, Entry> pair in ById)
                {
                    if (pair.Value.Seen >= cutoff)
                    {
                        rows.Add(pair);
                    }
                }
                // Newest first, so the cap below drops the oldest.
                rows.Sort((a, b) => b.Value.Seen.CompareTo(a.Value.Seen));
                if (rows.Count > MaxEntries)
                {
                    // With 2500 rows, the 500 oldest are dropped.
                    rows.RemoveRange(MaxEntries, rows.Count - MaxEntries);
                }
                var sb = new StringBuilder();
                sb.Append("# V2T: players you were in a lobby with, for the \"played with\" mark in the server browser.\n");
                sb.Append("# Epic account id, last seen (UTC), name. Delete this file to forget them all.\n");
                foreach (KeyValuePair<string, Entry> pair in rows)
                {
                    sb.Append(pair.Key).Append('\t')
                      .Append(pair.Value.Seen.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                      .Append('\t')
                      .Append(pair.Value.Name ?? "")
                      .Append('\n');
                }
                text = sb.ToString();
            }
            try
            {
                // The file is written to a temp file and then swapped in, so a failed write never
                // leaves a half-written list. File.Replace needs the target to exist, hence Move
                // for the first save.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch
            {
                lock (Lock)
                {
                    _dirty = true;
                }
            }
        }

        /// <summary>
        /// The caller must hold Lock.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            // Set first, so a missing or unreadable file is not retried on every call.
            _loaded = true;
            if (_path == null || !File.Exists(_path))
            {
                return;
            }
            try
            {
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }
                    string[] parts = line.Split('\t');
                    // The stamp is read as UTC so it compares correctly with the nowUtc passed to
                    // Note and Save. Lines with a bad stamp are skipped.
                    if (parts.Length < 2 || !DateTime.TryParseExact(parts[1], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime seen))
                    {
                        continue;
                    }
                    string id = parts[0].Trim();
                    if (id.Length < 8)
                    {
                        continue;
                    }
                    // If an id appears twice, the later line wins.
                    ById[id] = new Entry { Seen = seen, Name = parts.Length > 2 ? Clean(parts[2]) : "" };
                }
            }
            catch
            {
            }
        }

        private static string Clean(string s)
        {
            // Tabs and line breaks would break the one-entry-per-line format.
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
