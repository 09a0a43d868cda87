/*
 * Checks crew cards and the HUD layout editor by stepping frames by hand. Frame advances time,
 * runs the update callbacks, clears the drawn record, and replays Layout, the given input and
 * Repaint through OnGUI, so GUI.Drawn holds only that frame's labels. Click holds the native left
 * button down across a MouseDown frame and releases it before a MouseUp frame. Tests find controls
 * by drawn text inside a rectangle such as BrowserUi.CrewTopRect. They check saved user files and
 * preferences, and restore them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Il2Cpp;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.Sessions;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using Xunit;

namespace V2T.Tests;

/// <summary>The crew cards and the HUD layout editor, with the pointer where the player puts it.</summary>
public class LayoutTests
{
    /// <summary>
    /// The code NativeControl uses for the left button. The GUI events in Frame use button 0 for
    /// the same press.
    /// </summary>
    private const int LeftButton = 1;

    public LayoutTests() => ModHost.Start();

    // One frame with the pointer at m, and a mouse event there when one is given.
    private static void Frame(Vector2 m, EventType input = EventType.Layout)
    {
        // Each frame is 0.02 s of simulated time.
        Time.Advance(0.02f);
        ModHost.Mod.OnUpdate();
        ModHost.Mod.OnLateUpdate();
        GUI.Drawn.Clear();
        // Distinct keeps the default input, Layout, from being sent twice in one frame.
        foreach (var type in new[] { EventType.Layout, input, EventType.Repaint }.Distinct())
        {
            Event.current = new Event { type = type, mousePosition = m, button = 0, clickCount = 1 };
            ModHost.Mod.OnGUI();
        }
    }

    private static void Click(Vector2 m)
    {
        NativeControl.Press(LeftButton);
        Frame(m, EventType.MouseDown);
        NativeControl.Release(LeftButton);
        Frame(m, EventType.MouseUp);
    }

    /// <summary>
    /// Takes the last label in this frame with the text whose centre lies in the rectangle, and
    /// throws if there is none.
    /// </summary>
    private static Rect Drawn(string text, Rect within) =>
        GUI.Drawn.Last(d => d.Text == text && within.Contains(d.Rect.center)).Rect;

    private static string UserFile(string name) => File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, name));

    [Fact]
    public void ACrewmatesCardShowsFromTheGameAndTheirVolumeAndMuteAreSaved()
    {
        var p2p = EpicSessions.Start(GameWorld.LocalId).GetP2PInterface();
        var zed = new GameWorld.Crewmate("Zedediah", 7);
        var zedId = ProductUserId.FromString(zed.Id);
        // Zed is a P2P peer, so the voice packet delivered below comes from a known sender.
        p2p.AddPeer(zedId);
        // Leaving any earlier session makes the cards come only from this one.
        if (GameWorld.InSession) GameWorld.Leave();
        GameWorld.Host("Cards");
        try
        {
            ModHost.Run(0.6);
            GameWorld.Arrive(zed);
            Assert.True(ModHost.RunUntil(() => GUI.Drawn.Any(d => d.Text == "7" && BrowserUi.CrewTopRect.Contains(d.Rect.center)), 5),
                "the level read from the game shows on the card's tab");
            Drawn("Zedediah", BrowserUi.CrewTopRect);

            // He runs V2T: his name comes over the voice channel, and with the Esc menu open his
            // card carries a volume slider and, under the pointer, a Mute button.
            p2p.Deliver(zedId, "V2TVOICE", 231, new byte[] { 1 }.Concat(Encoding.UTF8.GetBytes("Zedediah")).ToArray());
            GameWorld.OpenEscMenu();
            Assert.True(ModHost.RunUntil(() => ModHost.Shows("100 %"), 8), "his card has a volume slider");
            var card = BrowserUi.CrewTopRect;
            var percent = Drawn("100 %", card);
            // 2 px left of the "100 %" label is the slider's loud end, which sets 200 percent.
            Click(new Vector2(percent.x - 2f, percent.center.y));   // the slider's loud end
            Assert.Equal(200, PlayerVolumes.Percent(zed.Id));
            // The new volume is written to the volumes file at once.
            Assert.Contains("200", UserFile("V2T-player-volumes.txt"));

            var name = Drawn("Zedediah", card).center;            // hovering his card
            // A frame with the pointer over his name makes the card draw its Mute button.
            Frame(name);
            Click(Drawn("Mute", card).center);
            Assert.True(PlayerMutes.IsMuted(zed.Id));
            Assert.Contains(zed.Id, UserFile("V2T-muted-players.txt"));
            // Hovering again redraws the button, which now reads Unmute.
            Frame(name);
            Click(Drawn("Unmute", card).center);
            Assert.False(PlayerMutes.IsMuted(zed.Id));
        }
        finally
        {
            // Sets the volume back to 100 and commits it, so the saved file no longer holds 200
            // for later tests.
            PlayerVolumes.Set(zed.Id, zed.Name, 100);
            PlayerVolumes.Commit(zed.Id, zed.Name);
            GameWorld.Leave();
        }
    }

    [Fact]
    public void OnAMissionACrewmatesCardShowsHisStationAndVitalsFromTheGameAndThatHeIsDowned()
    {
        if (GameWorld.InSession) GameWorld.Leave();
        GameWorld.Host("Mission", new GameWorld.Crewmate("Zedediah", 7));
        // Launching as Gunner starts a mission. Zed then has health 60 and shield 20 and is not
        // downed.
        GameWorld.Launch("Gunner");
        GameWorld.Hurt("Zedediah", 60f, 20f, false);
        // The card as the mod read it from the game's teammate bar: its health, shield and downed fields.
        object Card() => ((System.Collections.IEnumerable)typeof(BrowserUi)
            .GetField("_cards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
            .Cast<object>().Single(c => (string)c.GetType().GetField("Name").GetValue(c) == "Zedediah");
        // Calls Card on every read, so values polled inside RunUntil come from the card as it is
        // now.
        T Of<T>(string field) { var c = Card(); return (T)c.GetType().GetField(field).GetValue(c); }
        try
        {
            Assert.True(ModHost.RunUntil(() => GUI.Drawn.Any(d => d.Text == "Gunner" && BrowserUi.CrewTopRect.Contains(d.Rect.center)), 15),
                "his station, read from the game's teammate bar, shows on his card");
            Drawn("Zedediah", BrowserUi.CrewTopRect);
            // Health and shield are read together with their maxima of 100 from the game's bar.
            Assert.Equal((60f, 100f, 20f, 100f), (Of<float>("Health"), Of<float>("MaxHealth"), Of<float>("Shield"), Of<float>("MaxShield")));
            Assert.False(Of<bool>("Downed"));

            GameWorld.Hurt("Zedediah", 0f, 0f, true);               // downed: his bar is the bleed-out clock
            Assert.True(ModHost.RunUntil(() => Of<bool>("Downed"), 3), "his card reads him downed");
            Drawn("Zedediah", BrowserUi.CrewTopRect);
            Assert.True(Of<bool>("HasBleed"));
            // While downed, the card reads a bleed-out clock of 30 left of 30.
            Assert.Equal((30f, 30f), (Of<float>("BleedLeft"), Of<float>("BleedMax")));
        }
        finally
        {
            GameWorld.Leave();
        }
    }

    [Fact]
    public void TheHudLayoutNotchOpensTheEditorAndADraggedPanelIsSavedAndPlacedThere()
    {
        if (!GameWorld.InSession) GameWorld.Host("Layout", new GameWorld.Crewmate("Zedediah", 3));
        GameWorld.OpenEscMenu();
        try
        {
            ModHost.Run(0.4);                                    // the notch rises
            // The notch scales with screen height over 1080, clamped to 0.7–2.2. On a 1080-high
            // screen s is 1, so the click is 19 px (38 / 2) above the bottom edge, halfway up the
            // notch.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            Click(new Vector2(Screen.width / 2f, Screen.height - Mathf.Round(38 * s) / 2f));
            Assert.True(BrowserUi.LayoutEditing);
            ModHost.Run(0.1);
            var from = BrowserUi.CrewTopRect;
            Assert.True(from.width > 0f, "the crew grid shows");

            // Pressing at the grid's centre and dragging, first by (10, 5) and then to (100, 50),
            // moves it by (100, 50) in total.
            var grab = from.center;
            NativeControl.Press(LeftButton);
            Frame(grab, EventType.MouseDown);
            Frame(grab + new Vector2(10f, 5f), EventType.MouseDrag);
            Frame(grab + new Vector2(100f, 50f), EventType.MouseDrag);
            NativeControl.Release(LeftButton);
            Frame(grab + new Vector2(100f, 50f), EventType.MouseUp);
            // The search rectangle is the whole screen, so Done is found wherever it is drawn.
            Click(Drawn("Done", new Rect(0, 0, Screen.width, Screen.height)).center);
            Assert.False(BrowserUi.LayoutEditing);

            // After a restart the preferences are read from the file, and the HUD puts the grid there.
            Prefs.CrewGridX.Value = Prefs.CrewGridY.Value = -1f;
            // Reloading from the file brings back the saved position that the line above cleared.
            MelonPreferences.Load();
            ModHost.Run(0.3);
            var to = BrowserUi.CrewTopRect;
            // After the reload the grid stands exactly where the drag left it.
            Assert.Equal((from.x + 100f, from.y + 50f), (to.x, to.y));
        }
        finally
        {
            // -1 puts the grid back at the standard spot, and saving keeps that for later tests.
            Prefs.CrewGridX.Value = Prefs.CrewGridY.Value = -1f;
            MelonPreferences.Save();
            GameWorld.CloseEscMenu();
        }
    }

    [Fact]
    public void TheGamesChatFieldIsHeldUnderTheChatBoxAndGoesBackWithoutIt()
    {
        if (!GameWorld.InSession) GameWorld.Host("Chat", new GameWorld.Crewmate("Zedediah", 3));
        var chat = Il2CppKeepsake.TextChatManager.m_Instance.Value.m_ChatGUI;
        // A canvas and a rect give the game's chat field a screen position that the mod can move
        // and restore.
        chat.gameObject.AddComponent<Canvas>();
        var field = chat.m_InputField.gameObject.AddComponent<RectTransform>();
        field.position = new Vector3(357f, 60f, 0f);               // its centre, y from the bottom
        field.sizeDelta = new Vector2(600f, 40f);
        try
        {
            ModHost.Run(0.6);
            var box = BrowserUi.ChatBoxPixels;
            Assert.True(ChatBridge.TryInputFieldRect(out var at));
            Assert.Equal(box.x, at.x, 3);
            // The field keeps the chat box's left edge and width, and its top sits ChatFieldGap
            // below the box's bottom edge. Values are compared to three decimal places.
            Assert.Equal(box.yMax + Hud.ChatFieldGap, at.y, 3);
            Assert.Equal(box.width, at.width, 3);

            Prefs.ChatHud.Value = false;                            // the game's own chat display
            ModHost.Run(0.1);
            // With the chat HUD off, the field goes back to the position and width it was given
            // above.
            Assert.Equal((357f, 60f, 600f), (field.position.x, field.position.y, field.sizeDelta.x));
        }
        finally
        {
            Prefs.ChatHud.Value = true;
            GameWorld.Leave();                                      // the next session's chat box is the game's own again
        }
    }

    [Theory]
    [InlineData(-1f, 0.5f, null, null)]                     // -1: the standard spot
    [InlineData(0.25f, 0.5f, 480f, 540f)]                   // fractions of the 1920 x 1080 screen
    [InlineData(0.99f, 0.99f, 1820f, 1030f)]                // kept on screen whole
    public void APlacedPanelStandsAtItsFractionsKeptOnScreenAndMinusOneIsTheStandardSpot(float x, float y, float? px, float? py)
    {
        // A separate preference category gives PlacedAt real entries without touching the mod's
        // own.
        var cat = MelonPreferences.CreateCategory("LayoutTests");
        var ex = cat.CreateEntry("X", 0f);
        var ey = cat.CreateEntry("Y", 0f);
        ex.Value = x;
        ey.Value = y;
        // For a 100 x 50 panel, -1 gives null. 0.25 and 0.5 give 480 and 540. 0.99 would overflow
        // the screen, so the panel is held at 1920 − 100 = 1820 and 1080 − 50 = 1030.
        var at = BrowserUi.PlacedAt(ex, ey, new Vector2(100f, 50f));
        Assert.Equal(px.HasValue ? new Vector2(px.Value, py.Value) : null, at);
    }
}
