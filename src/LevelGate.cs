using System;
using System.Collections.Generic;
using MelonLoader;

namespace V2T;

/// <summary>
/// The lobby host's level policy, run from the mod's heartbeat. While you are
/// hosting with a level range set, any player whose reported level resolves
/// outside it gets a short warning in the session chat and is then removed with
/// the game's own kick.
///
/// A warning rather than an instant boot, on purpose, so the player sees why
/// it is about to happen. Steam friends can be let in whatever their level.
/// </summary>
internal static class LevelGate
{
    private const float CheckSeconds = 1f;

    // How long someone outside the range gets, in the session chat, before the
    // kick. Short, but long enough that they see why it is about to happen.
    private const float WarnToKickSeconds = 3f;

    // How long the gate waits for the Steam party list before giving up on
    // removing anyone for their level.
    private const float FriendsWaitSeconds = 20f;

    private static readonly Dictionary<string, float> Leaving = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> LeavingName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static float _nextAt;
    private static float _activeSince = -1f;
    private static bool _loggedActive;
    private static bool _warnedFriends;
    private static bool _warnedKick;
    private static float _myLevelSavedAt = -100f;

    public static void Tick()
    {
        float now = UnityEngine.Time.unscaledTime;
        // Runs at most once per CheckSeconds.
        if (now >= _nextAt) _nextAt = now + CheckSeconds; else return;
        try
        {
            var members = ChatBridge.SessionMembers();
            // Outside a session, pending kicks are dropped.
            if (members == null || members.Count == 0) { Reset(); return; }
            string me = VoicePeers.LocalKey;
            NoteMyLevel(members, me);   // before the hosting check, so your own level is kept current in any seat

            int min = Prefs.HostLevelMin.Value, max = Prefs.HostLevelMax.Value;
            // Free play is inert: free for all lobbies are the mod's purpose
            // and the gate is for when YOU are hosting.
            if (BrowserModel.LevelAll(min, max) || ChatBridge.Seat() != JoinSeat.Host) { Reset(); return; }

            // The judgements are re-read every pass: a setting changed in game,
            // or a different lobby, retunes what is kickable at once.
            if (_activeSince < 0f)
            {
                // Marks the start of hosting, which the friends wait is measured from.
                _activeSince = now;
                // Start the party list looking now, not on the first join.
                FriendLobbies.Refresh();
                // Logged once per game run, not once per lobby.
                if (!_loggedActive)
                {
                    _loggedActive = true;
                    MelonLogger.Msg("[levels] your lobby is for levels " + BrowserModel.LevelPlain(min, max)
                                    + (Prefs.HostFriendsWelcome.Value ? ", Steam friends always welcome" : ""));
                }
            }

            // Steam friends come off the party list (FriendLobbies). It is
            // waited for before anyone is judged, briefly; if the list still
            // cannot be read nobody is removed for their level, and the log
            // says so.
            bool friendsOn = Prefs.HostFriendsWelcome.Value;
            if (friendsOn && !FriendLobbies.Known)
            {
                // Once given up, every pass returns here until Reset, so nobody is judged for the
                // rest of this hosting.
                if (FriendLobbies.Failed || now - _activeSince > FriendsWaitSeconds)
                {
                    if (!_warnedFriends)
                    {
                        _warnedFriends = true;
                        MelonLogger.Warning("[levels] Steam friends could not be told apart - nobody is removed for their level");
                    }
                    return;
                }
                // Refresh throttles itself, so calling it every pass is cheap.
                FriendLobbies.Refresh();
                return;
            }

            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string key, string name) m in members)
            {
                string key = m.key, name = m.name;
                present.Add(key);
                // Skips your own entry. When your key is unknown, every member is judged.
                if (string.IsNullOrEmpty(me) || !string.Equals(key, me, StringComparison.OrdinalIgnoreCase)) { } else continue;
                // Someone already warned is neither warned nor scheduled again.
                if (Leaving.ContainsKey(key)) continue;
                string clean = (name ?? "").Trim();
                int lv;
                PlayerLevels.TryGet(clean, out lv);
                // The member key is looked up as an Epic id in the friends map.
                bool friend = FriendLobbies.FriendFor(key) != null;
                if (BrowserModel.JudgeLevel(lv, min, max, friend, friendsOn) == LevelVerdict.Outside)
                {
                    ChatBridge.Send(BrowserModel.LevelWarning(clean.Length > 0 ? clean : "A player", lv, min, max));
                    // Passes run about once a second, so the kick lands on the first pass at or
                    // after 3 s.
                    Leaving[key] = now + WarnToKickSeconds;
                    LeavingName[key] = clean;
                    MelonLogger.Msg($"[levels] {clean} is level {lv}, outside {BrowserModel.LevelPlain(min, max)}: told the chat, removing in {WarnToKickSeconds:F0} s");
                }
            }

            // The grace elapsed: remove through the game's own kick, once.
            var drop = new List<string>(Leaving.Keys);
            foreach (string key in drop)
            {
                // Someone who left before the kick is forgotten, so a rejoin is judged afresh.
                if (!present.Contains(key)) { Leaving.Remove(key); LeavingName.Remove(key); continue; }
                if (now < Leaving[key]) continue;
                // Infinity keeps the key in Leaving, so a player still present is neither warned
                // nor kicked again.
                Leaving[key] = float.PositiveInfinity;
                string name; LeavingName.TryGetValue(key, out name);
                Kick(key, name ?? key);
            }
        }
        catch (Exception e)
        {
            // Only the first failure is logged; later ticks keep running.
            if (!_warnedKick) { _warnedKick = true; MelonLogger.Warning("[levels] the level check failed: " + e.Message); }
        }
    }

    private static void Reset()
    {
        _activeSince = -1f;
        // Losing the host seat or the session cancels every pending kick.
        if (Leaving.Count > 0) { Leaving.Clear(); LeavingName.Clear(); }
    }

    private static void Kick(string id, string name)
    {
        try
        {
            var u = ChatBridge.FindMember(id);
            if (u == null) { MelonLogger.Msg($"[levels] {name} had already gone"); return; }
            GameSession.Kick(u);
            MelonLogger.Msg($"[levels] removed {name} with the game's kick");
        }
        catch (Exception e) { MelonLogger.Warning("[levels] could not remove " + name + ": " + e.Message); }
    }

    /// <summary>Keep your own level current from the session member list.
    /// The value is written when it changes; saving to disk is throttled to
    /// once a minute.</summary>
    private static void NoteMyLevel(List<(string key, string name)> members, string me)
    {
        if (string.IsNullOrEmpty(me)) return;
        foreach (var m in members)
        {
            string key = m.key, name = m.name;
            if (!string.Equals(key, me, StringComparison.OrdinalIgnoreCase)) continue;
            int lv;
            // An unreadable level keeps the stored one.
            if (!PlayerLevels.TryGet((name ?? "").Trim(), out lv)) return;
            if (lv == Prefs.MyLevel.Value) return;
            Prefs.MyLevel.Value = lv;
            float now = UnityEngine.Time.unscaledTime;
            // Starting at -100 lets the first change save at once. A failed save is ignored, and
            // the value is still written on the next save.
            if (now - _myLevelSavedAt > 60f) { _myLevelSavedAt = now; try { MelonPreferences.Save(); } catch { } }
            return;
        }
    }
}
