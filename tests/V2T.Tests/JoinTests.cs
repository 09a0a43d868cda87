/*
 * Drives V2T's lobby browser and host panel the way a player would: tests click drawn text with
 * ModHost.Click and wait with ModHost.Shows for the game's dialogs as V2T redraws them. The
 * constructor runs before every test and makes sure the player hosts their own session, so each
 * test starts from the hangar. Tests that add lobbies remove them, and tests that change
 * preferences set them back. Timing matters: ClickRow waits out the browser's join limit, and the
 * listing test advances time past the panel's action limit.
 */
using System.IO;
using System.Linq;
using Il2Cpp;
using Il2CppKeepsake.HyperSpace.Online.Steam;
using Il2CppKeepsake.Modal;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace V2T.Tests;

/// <summary>Joining, the game's dialogs, Go to Hangar and the Your lobby panel, as the player
/// clicks them in V2T's browser over the stand-in game.</summary>
public class JoinTests
{
    public JoinTests()
    {
        ModHost.Start();
        // A session already hosted by an earlier test is reused. A new one is hosted only when
        // there is none or the player is a client.
        if (!GameWorld.InSession || !GameWorld.Session.m_IsServer.Value) GameWorld.Host("Test crew");
        // Gives the mod 0.3 s to notice the session before the test clicks anything.
        ModHost.Run(0.3);
    }

    /// <summary>The Esc menu, then one of V2T's buttons in it.</summary>
    private static void FromEscMenu(string button)
    {
        GameWorld.OpenEscMenu();
        ModHost.Click(button);
    }

    /// <summary>A lobby's row, clicked (the browser takes one join click per 1.5 s).</summary>
    private static void ClickRow(string name)
    {
        // 1.6 s is just past the 1.5 s between join clicks. RunUntil waits at most 5 for it.
        float ready = Time.unscaledTime + 1.6f;
        ModHost.RunUntil(() => Time.unscaledTime > ready, 5);
        ModHost.Click(name);
    }

    [Fact]
    public void ClickingALobbyFollowsTheGamesJoinIntoItsSession()
    {
        var lobby = GameWorld.AddLobby("Ana's run", new GameWorld.Crewmate("Ana", 7), "eu-west");
        FromEscMenu("Browse lobbies");
        ClickRow("Ana's run");
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("Join Ana's run?"), 2), "the game's question, drawn by V2T");
        ModHost.Click("Join");
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("Joining Ana's run"), 2));
        Assert.True(ModHost.Shows("Connecting to session..."), "the game's loading text on V2T's card");

        // The game's load completes here; until then the joining card stays up.
        GameWorld.FinishLoading();
        Assert.True(ModHost.RunUntil(() => !ModHost.Shows("Ana's run"), 3), "the card goes once joined");
        Assert.Equal(lobby.Session.Id, GameWorld.Session.m_SessionId.Value);
        // The player is now a client in the clicked lobby's session.
        Assert.True(GameWorld.Session.m_IsClient.Value);
        GameWorld.Lobbies.Remove(lobby);
    }

    [Fact]
    public void AWrongPasswordEndsTheJoinWithTheGamesReasonOnScreen()
    {
        var lobby = GameWorld.AddLobby("Locked run", new GameWorld.Crewmate("Bo", 3), "na-east");
        // The lobby needs a password, and the right one is "sesame", so typing "nope" must fail.
        lobby.Session.IsPasswordProtected = true;
        GameWorld.LobbyPassword = "sesame";
        FromEscMenu("Browse lobbies");
        ClickRow("Locked run");
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("Join Locked run?"), 2));
        ModalManager.View.m_InputField.text = "nope";       // typed into the game's own field
        ModHost.Run(0.1);
        Assert.True(ModHost.Shows("••••"), "what was typed shows hidden");
        ModHost.Click("Join");

        Assert.True(ModHost.RunUntil(() => ModHost.Shows("Could not join Locked run"), 2));
        Assert.True(ModHost.Shows("The password is wrong."));
        ModHost.Click("OK");
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("click a lobby to join"), 3), "back on the list");
        Assert.False(ModalManager.ModalVisible);
        // The failed join leaves the player outside the locked lobby's session.
        Assert.NotEqual(lobby.Session.Id, GameWorld.Session.m_SessionId.Value);

        // Filling every seat makes the next click fail for a different reason with its own text.
        lobby.Session.CurrentMemberCount = lobby.Session.MaxMemberCount;   // and when it is full
        ClickRow("Locked run");
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("This session has no free seats."), 2));
        ModHost.Click("OK");
        Assert.False(ModalManager.ModalVisible);
        GameWorld.Lobbies.Remove(lobby);
    }

    [Fact]
    public void AClickOnTheListOverTheHangarsCrewCardsStaysWithTheList()
    {
        // Closes a browser left open by an earlier test, so opening it from the Esc menu starts
        // fresh.
        if (GameWorld.Browser.IsOpen) GameWorld.Browser.Close(true);
        FromEscMenu("Browse lobbies");
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("click a lobby to join"), 3));
        KeepsakeSteamManager.FriendsOverlayOpen = false;
        // The click lands on the list, so the crew card's Invite underneath must not open the
        // friends overlay.
        ModHost.Click("Invite");      // the crew card's Invite, under the list
        Assert.False(KeepsakeSteamManager.FriendsOverlayOpen);
    }

    [Fact]
    public void GoToHangarAsksFirstThenLeavesForYourHangar()
    {
        var lobby = GameWorld.AddLobby("Cy's run", new GameWorld.Crewmate("Cy", 4), "eu-west");
        // Joining as a client first gives Go to Hangar a session to leave.
        GameWorld.Join(lobby.Session);
        FromEscMenu("Browse lobbies");
        ModHost.Click("Go to Hangar");
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("Leave the session?"), 2), "the game's are-you-sure, drawn by V2T");
        ModHost.Click("No");
        // Answering No keeps the player in the joined session.
        Assert.Equal(lobby.Session.Id, GameWorld.Session.m_SessionId.Value);

        FromEscMenu("Browse lobbies");
        ModHost.Click("Go to Hangar");
        ModHost.Click("Yes");
        Assert.True(ModHost.RunUntil(() => GameWorld.InSession && GameWorld.Session.m_IsServer.Value, 4),
                    "left, then on from the main menu to your own hangar");
        GameWorld.Lobbies.Remove(lobby);
    }

    [Fact]
    public void TheHostPanelStartsAPublicLobbyAndSavesTheLevelRange()
    {
        FromEscMenu("Host Game");
        var name = ModHost.Drawn("Lobby name");
        // 200 px right of the label lands inside the name field.
        ModHost.Press(new Vector2(name.x + 200f, name.center.y));     // into the name field
        foreach (char c in "Night run")
        {
            // Each character reaches the field as a KeyDown event passed through OnGUI.
            Event.current = new Event { type = EventType.KeyDown, character = c };
            ModHost.Mod.OnGUI();
        }
        var levels = ModHost.Drawn("Levels");
        // 130 px from the label reaches the first level cell. Four more 23 px cells plus 10 px
        // lands inside the fifth, level 5.
        ModHost.Press(new Vector2(levels.x + 130f + 4 * 23f + 10f, levels.center.y));   // level 5's cell
        // Only the minimum changed, so the range reads 5–15.
        Assert.True(ModHost.Shows("5–15"));

        ModHost.Click("Start public lobby");
        Assert.True(GameWorld.Session.m_IsSessionPublic.Value);
        Assert.Equal("Night run", GameWorld.Session.m_SessionName.Value);
        Assert.Equal(5, Prefs.HostLevelMin.Value);
        // The new minimum is written to the MelonLoader preferences file, not only held in memory.
        Assert.Contains("HostLevelMin = 5", File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg")));
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("Update settings"), 2), "now it manages the public lobby");
        GameWorld.MakePrivate();
        Prefs.HostLevelMin.Value = 1;    // the level gate stays off for the other tests
    }

    [Fact]
    public void TheListingCheckFindsYourPublicLobbyAmongTheLobbiesTheSearchReturned()
    {
        GameWorld.Browser.Close(true);      // the Esc menu again, not a panel left open
        GameWorld.CloseEscMenu();
        // Two seconds is more than the 1.5 s the panel needs between lobby actions.
        Time.Advance(2f);                   // the panel takes one lobby action per 1.5 s
        FromEscMenu("Host Game");
        ModHost.Click("Start public lobby");
        ModHost.Click("Check listing");
        // The text appears only after the search answer comes back and lists this session.
        Assert.True(ModHost.RunUntil(() => ModHost.Shows("Listed: found among"), 3), "the search ran and its answer came in");
        GameWorld.MakePrivate();
    }
}
