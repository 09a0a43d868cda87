/*
 * Checks in the background whether a newer release of the mod is listed, asking Thunderstore first
 * and falling back to the Nexus Mods GraphQL API. Start stores the current version and log
 * callback, then runs Run once on a worker task. Run calls Fetch, compares versions with IsNewer,
 * and publishes the outcome through the volatile Result, Latest and Source fields, which other
 * threads can poll. Every version string passes through Clean before parsing, so a leading "v" or
 * stray whitespace does not spoil the comparison.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace V2T;

internal static class UpdateCheck
{
    public const string ThunderstoreApi = "https://thunderstore.io/api/experimental/package/ZalveLio/V2T/";
    public const string NexusGraphQl = "https://api.nexusmods.com/v2/graphql";
    public const string ThunderstorePage = "https://thunderstore.io/c/jump-space/p/ZalveLio/V2T/";
    public const string NexusPage = "https://www.nexusmods.com/jumpspace/mods/39";
    public const string DiscordPage = "https://discord.gg/invite-placeholder";

    /// <summary>
    /// JSON body for a GraphQL POST that asks for the version of mod 39 in the jumpspace game
    /// domain.
    /// </summary>
    private const string NexusQuery = "{\"query\":\"{ legacyModsByDomain(ids:[{gameDomain:\\\"jumpspace\\\", modId:39}]) { nodes { version } } }\"}";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Volatile so threads polling Result see the values the worker task writes.
    /// </summary>
    private static volatile State _state = State.NotRun;
    private static volatile string _latest;
    private static volatile string _source;
    private static string _current;
    private static Action<string> _log;

    public static State Result => _state;
    public static string Latest => _latest;
    public static string Source => _source;

    public static void Start(string current, Action<string> log)
    {
        // Only the first call starts a check; later calls return without touching the running or
        // finished one.
        if (_state != State.NotRun) return;
        _state = State.Running;
        // Stored in fields so RunStored can hand them to Run on the worker thread.
        _current = current;
        _log = log;
        Task.Run(RunStored);
    }

    private static Task RunStored() => Run(_current, _log);

    internal static async Task Run(string current, Action<string> log)
    {
        try
        {
            var answer = await Fetch(log, ThunderstoreApi, NexusGraphQl).ConfigureAwait(false);
            var version = answer?.Version;
            var source = answer?.Source;
            // A null answer means neither source gave a plausible version, and Fetch has already
            // logged both reasons.
            if (version == null)
            {
                _state = State.Failed;
                return;
            }

            _source = source;
            // If the current version does not parse, IsNewer returns false and the result is
            // reported as up to date.
            if (IsNewer(version, current))
            {
                _latest = Clean(version);
                _state = State.Newer;
                log?.Invoke($"V2T {Clean(version)} is out (you have {current}; {source} says so)");
                return;
            }

            _state = State.UpToDate;
            log?.Invoke($"V2T is up to date ({current}; {source} lists {Clean(version)})");
        }
        catch (Exception ex)
        {
            _state = State.Failed;
            log?.Invoke("update check failed: " + ex.Message);
        }
    }

    internal static async Task<Answer> Fetch(Action<string> log, string thunderstore = ThunderstoreApi, string nexus = NexusGraphQl)
    {
        // A client is created per check. A timeout surfaces as TaskCanceledException, which Short
        // turns into its own message.
        using var http = new HttpClient { Timeout = Timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("V2T-update-check");

        string thunderstoreError;
        try
        {
            // GetStringAsync throws on a non-success status and JsonDocument.Parse throws on
            // malformed JSON; both land in the catch, so Nexus is still tried.
            var version = ParseThunderstore(await http.GetStringAsync(thunderstore).ConfigureAwait(false));
            if (Plausible(version)) return new Answer { Version = version, Source = "Thunderstore" };
            thunderstoreError = "no version in the answer";
        }
        catch (Exception ex)
        {
            thunderstoreError = Short(ex);
        }

        string nexusError;
        try
        {
            using var body = new StringContent(NexusQuery, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(nexus, body).ConfigureAwait(false);
            // Turns an HTTP error status into an exception, so its message is recorded as the
            // Nexus reason.
            resp.EnsureSuccessStatusCode();
            var version = ParseNexus(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (Plausible(version)) return new Answer { Version = version, Source = "Nexus" };
            nexusError = "no version in the answer";
        }
        catch (Exception ex)
        {
            nexusError = Short(ex);
        }

        log?.Invoke($"update check: no answer (Thunderstore: {thunderstoreError}; Nexus: {nexusError})");
        return null;
    }

    internal static string ParseThunderstore(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("latest", out var latest)
            && latest.TryGetProperty("version_number", out var version)
            && version.ValueKind == JsonValueKind.String)
            return version.GetString();
        return null;
    }

    internal static string ParseNexus(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("data", out var data)
            && data.TryGetProperty("legacyModsByDomain", out var mods)
            && mods.TryGetProperty("nodes", out var nodes)
            && nodes.ValueKind == JsonValueKind.Array
            && nodes.GetArrayLength() > 0)
        {
            // Only the first node is read, since the query asks for a single mod id.
            if (nodes[0].TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.String)
                return version.GetString();
        }
        return null;
    }

    /// <summary>
    /// Null becomes empty, and any run of leading v or V is dropped, so " v1.4.2 " becomes "1.4.2".
    /// </summary>
    internal static string Clean(string v) => (v ?? "").Trim().TrimStart('v', 'V').Trim();

    /// <summary>
    /// Needs a parseable version with a major number under 100, so "1.4.2" passes while "2024.5"
    /// and "latest" are rejected.
    /// </summary>
    internal static bool Plausible(string v) => Version.TryParse(Clean(v), out var parsed) && parsed.Major < 100;

    internal static bool IsNewer(string latest, string current)
    {
        if (!Version.TryParse(Clean(latest), out var latestVersion) || !Version.TryParse(Clean(current), out var currentVersion))
            return false;
        return Normal(latestVersion) > Normal(currentVersion);
    }

    private static Version Normal(Version v) =>
        new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    private static string Short(Exception ex)
    {
        // Unwraps an AggregateException, so the cause, not the wrapper, gives the message.
        var inner = ex is AggregateException agg && agg.InnerException != null ? agg.InnerException : ex;
        if (inner is TaskCanceledException) return "no answer within 5 s";
        var message = inner.Message ?? inner.GetType().Name;
        // Messages over 80 characters are cut to their first 80, followed by "...".
        if (message.Length <= 80) return message;
        return message.Substring(0, 80) + "...";
    }

    internal sealed class Answer
    {
        public string Version;
        public string Source;
    }

    /// <summary>
    /// Newer is set only when IsNewer succeeds. Failed covers both an exception and no usable
    /// answer.
    /// </summary>
    public enum State
    {
        NotRun = 0,
        Running = 1,
        UpToDate = 2,
        Newer = 3,
        Failed = 4,
    }
}
