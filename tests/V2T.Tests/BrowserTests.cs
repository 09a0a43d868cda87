using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppSteamworks;
using UnityEngine;
using Xunit;

namespace V2T.Tests;

/// <summary>V2T's lobby browser over the game's server browser: sections, search, sort, filters,
/// and the marks for lobbies that are new, changed or gone.</summary>
public class BrowserTests
{
    /// <summary>
    /// BrowserUi's members used here are private statics. Without both flags, GetMethod or GetField
    /// returns null and the helpers throw NullReferenceException.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Shown keeps these titles next to the lobby names, so an expected list mixes section headers
    /// and rows in the order they were drawn.
    /// </summary>
    private static readonly string[] Sections = { "Friends", "Public", "Password Protected" };

    /// <summary>
    /// Invokes with a null target, since the methods are static. A property is reached through its
    /// getter's name, as "get_LivePaused" is below.
    /// </summary>
    private static object Call(string method, params object[] args) => typeof(BrowserUi).GetMethod(method, Hidden).Invoke(null, args);
    /// <summary>
    /// Replaces the whole list. Read calls this only after NoteChanges, so that NoteChanges still
    /// sees the field as it was.
    /// </summary>
    private static void SetAll(List<LobbyInfo> list) => typeof(BrowserUi).GetField("_all", Hidden).SetValue(null, list);
    /// <summary>
    /// SeenOf gets a LobbyInfo that has only an Id, so the record it returns must be found by Id
    /// alone.
    /// </summary>
    private static object Seen(string id) => Call("SeenOf", new LobbyInfo { Id = id });
    /// <summary>
    /// GetField with no flags finds only public fields, so NewAt, SeatsFrom and the others must be
    /// public fields, not properties.
    /// </summary>
    private static T Of<T>(object o, string field) => (T)o.GetType().GetField(field).GetValue(o);

    // the section titles and lobby names the list drew, top to bottom
    private static List<string> Shown(params string[] names)
        => GUI.Drawn.Where(d => d.Kind == "label" && (Sections.Contains(d.Text) || names.Contains(d.Text))).Select(d => d.Text).ToList();

    /// <summary>
    /// Builds one left-button, single-click event as Event.current and runs one OnGUI pass with it.
    /// </summary>
    private static void Send(EventType type, Vector2 at, KeyCode key = KeyCode.None, char ch = '\0')
    {
        Event.current = new Event { type = type, mousePosition = at, button = 0, clickCount = 1, keyCode = key, character = ch };
        ModHost.Mod.OnGUI();
    }

    /// <summary>
    /// Last takes the newest drawn rectangle for the label and throws if the label was never drawn.
    /// The 0.1 s run lets the click's effect be drawn before the next lookup.
    /// </summary>
    private static void Click(string label)
    {
        var at = GUI.Drawn.Last(d => d.Kind == "label" && d.Text == label).Rect.center;
        Send(EventType.MouseDown, at);
        Send(EventType.MouseUp, at);
        ModHost.Run(0.1);
    }

    /// <summary>
    /// A typed character goes as KeyDown with KeyCode.None and the character. A special key such as
    /// Escape goes with its code and no character.
    /// </summary>
    private static void Key(KeyCode key, char ch = '\0') => Send(EventType.KeyDown, Vector2.zero, key, ch);

    /// <summary>
    /// Adds the given number of crewmates, named after the lobby plus an index, so Bravo gets
    /// Bravo0 to Bravo2. MaxMemberCount 8 keeps these lobbies from counting as full.
    /// </summary>
    private static GameWorld.Lobby Lobby(string name, GameWorld.Crewmate host, string region, int crew)
    {
        var l = GameWorld.AddLobby(name, host, region, Enumerable.Range(0, crew).Select(i => new GameWorld.Crewmate(name + i)).ToArray());
        l.Session.MaxMemberCount = 8;
        return l;
    }

    // the game's search runs again, as the live list or the Refresh button asks it to
    private static void Search()
    {
        GameWorld.Browser.RefreshList();
        ModHost.Run(0.4);      // a snapshot or two
    }

    [Fact]
    public void ListsSearchesSortsFiltersAndMarksTheGamesLobbies()
    {
        ModHost.Start();
        EpicSessions.Start(GameWorld.LocalId);
        // Game state outlives a single test, so a session is hosted only when none is running.
        if (!GameWorld.InSession) GameWorld.Host("Test crew");
        var cy = new GameWorld.Crewmate("Cy");
        // Cy is a Steam friend whose Steam account maps to Cy's Epic id, which should put Cy's
        // lobby in the Friends section.
        SteamFriends.Friends.Add((76561190000000001, "Cy"));
        EpicSessions.MapSteamAccount(76561190000000001, cy.Id);
        Time.Advance(301f);   // the friends lookup is due again
        var alpha = Lobby("Alpha", new GameWorld.Crewmate("Ana"), "eu-west", 1);
        var bravo = Lobby("Bravo", new GameWorld.Crewmate("Bo"), "na-east", 3);
        var vault = Lobby("Vault", new GameWorld.Crewmate("Vi"), "eu-west", 0);
        vault.Session.IsPasswordProtected = true;
        var friends = Lobby("Cy's run", cy, "eu-west", 0);
        // Holds every lobby this test adds (Delta joins later), so the finally block can remove
        // them all.
        var mine = new List<GameWorld.Lobby> { alpha, bravo, vault, friends };
        // Delta is listed from the start so the test can wait for it to appear.
        string[] names = { "Alpha", "Bravo", "Vault", "Cy's run", "Delta" };
        try
        {
            GameWorld.Browser.Close(true);
            GameWorld.OpenEscMenu();
            // The menu must be drawn once before Click can find the "Browse lobbies" label.
            ModHost.Run(0.3);
            Click("Browse lobbies");
            EpicSessions.Tick();    // Epic answers the friends lookup the browser asked for
            Assert.True(ModHost.RunUntil(() => Shown(names).Contains("Friends"), 3));
            // Take(2) checks that Friends is drawn first and that Cy's lobby is its only row
            // before Public.
            Assert.Equal(new[] { "Friends", "Cy's run" }, Shown(names).Take(2));

            Click("Lobby");
            // Clicking the column header sorts by name inside each section. Friends and Password
            // Protected keep their places.
            Assert.Equal(new[] { "Friends", "Cy's run", "Public", "Alpha", "Bravo", "Password Protected", "Vault" }, Shown(names));
            Click("Lobby");          // again: the other way
            Assert.Equal(new[] { "Friends", "Cy's run", "Public", "Bravo", "Alpha", "Password Protected", "Vault" }, Shown(names));

            // Clicking the placeholder focuses the search field. Typing "alp" matches Alpha
            // regardless of case. Sections left empty are not drawn at all.
            Click("Search lobby, host or friend...");
            foreach (char c in "alp") Key(KeyCode.None, c);
            ModHost.Run(0.1);
            Assert.Equal(new[] { "Public", "Alpha" }, Shown(names));
            Key(KeyCode.Escape);
            Click("Clear filters");

            // Vault and its section drop out. Bravo stays before Alpha, so the reversed sort holds
            // while a filter changes.
            Click("No password");
            Assert.Equal(new[] { "Friends", "Cy's run", "Public", "Bravo", "Alpha" }, Shown(names));
            Click("No password");

            Click("Regions: All");
            // Alpha and Vault are in eu-west and disappear, while Cy's run, also in eu-west, stays
            // under Friends. The hidden region is also saved in the preference.
            Click("EU West");        // hides it; a friend's lobby stays
            Assert.Equal("eu-west", Prefs.BrowserHiddenRegions.Value);
            Assert.Equal(new[] { "Friends", "Cy's run", "Public", "Bravo" }, Shown(names));
            Key(KeyCode.Escape);
            ModHost.Run(0.1);
            Click("Clear filters");
            // Clearing the filters also empties the saved preference.
            Assert.Equal("", Prefs.BrowserHiddenRegions.Value);

            // Three changes land before the next reading: Delta is new, Alpha goes from 2 to 3
            // members, and Bravo is removed.
            mine.Add(Lobby("Delta", new GameWorld.Crewmate("Dee"), "na-east", 0));
            alpha.Session.CurrentMemberCount = 3;
            GameWorld.Lobbies.Remove(bravo);
            Search();
            Assert.True(ModHost.RunUntil(() => Shown(names).Contains("Delta"), 3));
            float now = Time.unscaledTime;
            Assert.InRange(Of<float>(Seen(mine[4].Session.Id), "NewAt"), now - 1f, now);
            // Alpha was created with one crewmate and showed 2 members, its host and that
            // crewmate, so SeatsFrom records 2 as the count before the change.
            Assert.Equal(2, Of<int>(Seen(alpha.Session.Id), "SeatsFrom"));
            Assert.InRange(Of<float>(Seen(alpha.Session.Id), "SeatsAt"), now - 1f, now);
            // Vault has been in every reading, so NewAt keeps its -100.
            Assert.Equal(-100f, Of<float>(Seen(vault.Session.Id), "NewAt"));
            Assert.Contains("Bravo", Shown(names));      // gone: it closes where it stood
            Assert.Contains("Delta", Shown(names));
            // Bravo, still drawn as it closes, must be gone within 5 s.
            Assert.True(ModHost.RunUntil(() => !Shown(names).Contains("Bravo"), 5));
        }
        finally
        {
            foreach (var l in mine) GameWorld.Lobbies.Remove(l);
            SteamFriends.Friends.Clear();
            GameWorld.Browser.Close(true);
            GameWorld.CloseEscMenu();
            ModHost.Run(0.1);
        }
    }

    // the live list asks the game for a search each round, and the answer starts the next round
    [Fact]
    public void TheLiveListSearchesEveryRoundSoANewLobbyShowsByTheNext()
    {
        ModHost.Start();
        if (!GameWorld.InSession) GameWorld.Host("Test crew");
        GameWorld.Lobby echo = null;
        try
        {
            GameWorld.Browser.Close(true);
            GameWorld.OpenEscMenu();
            ModHost.Run(0.3);
            Click("Browse lobbies");
            // Runs at most four 6-second steps, and stops as soon as LivePaused reads false.
            for (int i = 0; i < 4 && (bool)Call("get_LivePaused"); i++) { Time.Advance(6f); ModHost.Run(0.2); }   // a listing check left running
            Time.Advance(6f);
            ModHost.Run(0.4);      // a round: searched and answered
            // Echo is added only after a round has searched and been answered, so only the next
            // round's search can bring it in.
            echo = Lobby("Echo", new GameWorld.Crewmate("Eve"), "eu-west", 0);
            Time.Advance(6f);      // the next round
            // One second after the 6-second advance, Echo must already be shown. That only happens
            // if the next round asked the game for a new search.
            Assert.True(ModHost.RunUntil(() => Shown("Echo").Contains("Echo"), 1));
        }
        finally
        {
            GameWorld.Lobbies.Remove(echo);
            GameWorld.Browser.Close(true);
            GameWorld.CloseEscMenu();
            ModHost.Run(0.1);
        }
    }

    /// <summary>
    /// Id equals Name, so Seen("A") finds lobby A. Full follows from the counts, so Packed at 4 of
    /// 4 is full.
    /// </summary>
    private static LobbyInfo L(string name, int players = 1, int max = 4, string friend = null, bool v2t = false,
                               bool password = false, string host = "", string region = "", int threat = 0)
        => new LobbyInfo
        {
            Id = name, Name = name, Players = players, MaxPlayers = max, Full = players >= max, FriendName = friend,
            V2T = v2t, Password = password, Host = host, RegionCode = region, RegionText = region, Threat = threat,
        };

    private static List<string> Names(List<LobbyInfo> list) => list.Select(l => l.Name).ToList();

    [Fact]
    public void SectionsKeepAFriendsFullLobbyAndSortCoopFirstAndFullLastEitherWay()
    {
        // Packed is full, Zulu is a V2T lobby, Cy's is a friend's full lobby and Vault has a
        // password.
        var all = new List<LobbyInfo>
        {
            L("Able", 2), L("Baker", 3), L("Zulu", 1, v2t: true), L("Packed", 4), L("Cy's", 4, friend: "Cy"), L("Vault", password: true),
        };
        List<LobbyInfo> friends = new(), open = new(), locked = new();
        BrowserModel.Segments(all, new BrowserFilter(), SortKey.Name, false, friends, open, locked);
        Assert.Equal(new[] { "Cy's" }, Names(friends));
        // Sorted by name, ascending: Zulu comes first for being V2T and Packed comes last for
        // being full, whatever their names.
        Assert.Equal(new[] { "Zulu", "Able", "Baker", "Packed" }, Names(open));
        Assert.Equal(new[] { "Vault" }, Names(locked));

        BrowserModel.Segments(all, new BrowserFilter { NotFull = true }, SortKey.Name, true, friends, open, locked);
        Assert.Equal(new[] { "Cy's" }, Names(friends));
        // With NotFull set, Packed is dropped but the friend's full lobby stays. Sorted
        // descending, Zulu is still first and only Baker and Able trade places.
        Assert.Equal(new[] { "Zulu", "Baker", "Able" }, Names(open));
    }

    [Fact]
    public void SearchFindsNameHostFriendOrRegionAndTheThreatAndRegionFiltersLeaveFriendsAlone()
    {
        var l = L("Deep run", host: "Ana", friend: "Cy", region: "EU West", threat: 9);
        // The search matches by substring and ignores case, across the name, host, friend and
        // region text. "eu w" matches "EU West".
        foreach (string q in new[] { "deep", "ANA", "cy", "eu w" })
            Assert.True(BrowserModel.Keeps(l, new BrowserFilter { Search = q }), q);
        Assert.False(BrowserModel.Keeps(l, new BrowserFilter { Search = "bo" }));

        var f = new BrowserFilter();
        // Starting from the default range ending at 10, the value 3 is nearer the low end, so only
        // ThreatMin moves.
        BrowserModel.MoveEnd(f, BrowserModel.GrabsHigh(f.ThreatMin, f.ThreatMax, 3), 3);   // nearer the low end
        Assert.Equal((3, 10), (f.ThreatMin, f.ThreatMax));
        // From 3 to 10, the value 8 is nearer 10, so ThreatMax moves to 8.
        BrowserModel.MoveEnd(f, BrowserModel.GrabsHigh(f.ThreatMin, f.ThreatMax, 8), 8);   // nearer the high end
        Assert.Equal((3, 8), (f.ThreatMin, f.ThreatMax));
        // Threat 9 lies outside 3 to 8. keepFull keeps the lobby anyway.
        Assert.False(BrowserModel.Keeps(l, f));
        Assert.True(BrowserModel.Keeps(l, f, keepFull: true));           // a friend's lobby shows anyway
        f.Clear();
        // Here RegionCode and RegionText are both "EU West", so HiddenText shows the code as
        // given.
        f.HiddenRegions.Add(l.RegionCode);
        Assert.False(BrowserModel.Keeps(l, f));
        Assert.Equal("EU West", BrowserModel.HiddenText(f.HiddenRegions));
    }

    // One reading of the game's list, as the snapshot takes it in.
    private static void Read(params LobbyInfo[] list)
    {
        // NoteChanges runs while _all still holds the earlier reading. Arrange then rebuilds from
        // the new one.
        var now = new List<LobbyInfo>(list);
        Call("NoteChanges", now, true);
        SetAll(now);
        Call("Arrange", true);
    }

    [Fact]
    public void FirstReadingIsTheBaselineAndALobbyBackAgainIsNeitherNewNorAGhost()
    {
        // Starts change tracking afresh, as when the browser opens, so the next reading becomes
        // the baseline.
        Call("ChangesOpened");
        SetAll(new List<LobbyInfo>());
        // Read as IList so its count can be checked without knowing the element type.
        var ghosts = (System.Collections.IList)typeof(BrowserUi).GetField("_ghosts", Hidden).GetValue(null);
        Read(L("A", 1), L("B", 2), L("Vault", password: true));
        Assert.Equal(-100f, Of<float>(Seen("A"), "NewAt"));

        Read(L("A", 1), L("Vault", password: true));
        Assert.Single(ghosts);                                           // B went
        Read(L("A", 1), L("B", 3), L("Vault", password: true));
        Assert.Empty(ghosts);                                            // and came back
        Assert.Equal(-100f, Of<float>(Seen("B"), "NewAt"));

        Read(L("A", 1), L("B", 3), L("C", 1), L("Vault", password: true));
        // C appears after the baseline, so it is marked new and its name mark is set at the
        // current time.
        Assert.InRange(Of<float>(Seen("C"), "NewAt"), Time.unscaledTime - 0.01f, Time.unscaledTime);
        Assert.Equal(Time.unscaledTime, Of<float>(Seen("C"), "NameAt"));
        Assert.Equal(-100f, Of<float>(Seen("C"), "LockAt"));             // no lock: no gold wash

        var filter = (BrowserFilter)typeof(BrowserUi).GetField("Filter", Hidden).GetValue(null);
        filter.NoPassword = true;
        try
        {
            // With NoPassword on, Vault is not shown, so its removal in the next reading leaves no
            // ghost.
            Call("Arrange", false);
            Read(L("A", 1), L("B", 3), L("C", 1));
            Assert.Empty(ghosts);                                        // it wasn't shown: nothing closes
        }
        finally { filter.NoPassword = false; }
    }
}
