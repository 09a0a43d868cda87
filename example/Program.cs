// The host's part for V2T: what MelonLoader and Unity do (create the mod that V2T's [assembly: MelonInfo]
// names, apply its Harmony patches, call its lifecycle, run frames at 60 fps), and the player and the game
// world as typed commands, read from the file named or from standard input. "help" lists them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Il2Cpp;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.P2P;
using Il2CppEpic.OnlineServices.Sessions;
using Il2CppKeepsake;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using Il2CppKeepsake.Modal;
using Il2CppSteamworks;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Printed by the switch's default case, so "help" and any other unknown word show it. The
    /// first word of each line picks the command and the words after it are its arguments.
    /// </summary>
    private const string Help = @"commands (# starts a comment):
  frames N | wait SECONDS              run frames (60 a second, in real time)
  press KEY | release KEY              a key by V2T's names: Backquote, Equals, Escape, F8 ...
  click X Y | type TEXT                a mouse click at a screen point (1920 x 1080); typed characters
  move X Y | drag X1 Y1 X2 Y2          the pointer to a point, where it stays; a left-button drag
  wheel N                              N notches of the mouse wheel at the pointer (down; -N up)
  press T ... type TEXT ... press Enter in a session: T opens the game's chat field, type fills it, Enter sends it
  event TEXT                           one of the game's event lines, its colour tags and all (see README)
  tone FILE.wav SECONDS | mic FILE.wav write a plain tone; what the microphone hears (files under the game folder)
  model WORD ...                       a tiny English speech model (the tests' helper) that hears these words
  host NAME [with A B:LEVEL ...]       you host a session, these crewmates aboard
  lobby NAME host H region R [crew A B] a lobby others host, in the lobby list; after the crew:
        [threat N] [jumps N]           its threat level; the jumps its run has made
        [password P] [full] [v2t]      its password; no free seat; its host runs V2T (V2T's mark, levels, crew)
  friend NAME | ping REGION MS         a Steam friend with that player's Epic account; the relay ping to a region (eu-west)
  join NAME [password P] | leave       join a listed lobby (you say Join; aboard once connected); leave for the main menu
  arrive NAME[:LEVEL] | depart NAME    a crewmate comes aboard or leaves
  rank XP/NEED RANK                    in the hangar: your experience (1200/3000) and rank on the game's status bar
  wallet AMOUNT ...                    in the hangar: your currency row, a stack for each amount
  nameplate NAME RRGGBB                a crewmate's nameplate over its head, in that colour
  menu on | menu off                   in a session: a game menu takes the input, or gives it back
  mission [STATION ...]                the crew launches: the teammate bar, crewmates at these stations
  hurt NAME HEALTH SHIELD [down]       in a mission: a teammate's health and shield (of 100); down: downed
  say NAME TEXT | talk NAME FILE.wav   a crewmate's chat line; a crewmate's voice
  mainmenu | esc                       open the main menu; open or close the Esc menu
  screen | chat | files | prefs [WORD] what was drawn last frame; the chat log; UserData's files; the preferences (lines with WORD)
  quit                                 the game closes (then UserData's files are listed)";

    /// <summary>
    /// The mod instance that MelonInfo names. Every lifecycle call and every GUI pass in this
    /// program goes through it, so it must be set before the first Run.
    /// </summary>
    private static MelonMod _mod;
    /// <summary>
    /// The local user's EOS P2P interface. Peers adds and removes members on it, and Talk and Speak
    /// deliver packets through it as if they came from a crewmate.
    /// </summary>
    private static P2PInterface _p2p;
    /// <summary>
    /// GUI events waiting for the next frame. Run gives each one to OnGUI as Event.current, after a
    /// Layout pass of its own, and empties the queue within that one frame.
    /// </summary>
    private static readonly Queue<Event> Pending = new();
    /// <summary>
    /// Member ids other than the local user's, as of the last command. Peers compares against this
    /// set so that each id is added to or removed from the P2P interface only once.
    /// </summary>
    private static HashSet<string> _peers = new();
    /// <summary>
    /// Voices still being sent. Speak sends one frame's worth of each voice per frame and drops a
    /// voice once it reaches its end.
    /// </summary>
    private static readonly List<Voice> Voices = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// The Clock time, in milliseconds, at which the next frame may start.
    /// </summary>
    private static double _next;
    /// <summary>
    /// Sequence number for voice packets, shared by all voices. As a ushort it wraps from 65535
    /// back to 0.
    /// </summary>
    private static ushort _seq;
    private static Vector2 _mouse;   // where the pointer is, for every event

    /// <summary>
    /// A crewmate's voice being sent: who it comes from, its samples, its sample rate, and At, the
    /// index of the next sample to send.
    /// </summary>
    private sealed class Voice { public ProductUserId From; public short[] Pcm; public int Rate, At; }

    /// <summary>
    /// Arguments are the session file (otherwise standard input), a cfg file whose lines are added
    /// to the preferences, and a folder whose files are copied into the game folder. Setup runs in
    /// a fixed order before any command is read: the folder and preferences, the mod created and
    /// patched, a second of loading frames, the game world and EOS, then the main menu scene.
    /// </summary>
    private static int Main(string[] args)
    {
        // A fresh game folder each run, beside the program. Updates are not checked: nothing here may call out.
        MelonEnvironment.Root = Path.Combine(AppContext.BaseDirectory, "v2t-example-root");
        // Deleting the folder first keeps each run independent and lets Copy create files without
        // overwriting anything.
        if (Directory.Exists(MelonEnvironment.Root)) Directory.Delete(MelonEnvironment.Root, true);
        if (args.Length > 2) Copy(args[2], MelonEnvironment.Root);   // the game's own files, named after the cfg file
        string models = Path.Combine(AppContext.BaseDirectory, "V2T");   // where V2T looks first for models, beside V2T.dll
        // The models folder beside the program is removed as well, so no model from an earlier run
        // is found there until a "model" command writes one.
        if (Directory.Exists(models)) Directory.Delete(models, true);
        Console.WriteLine("game folder: " + MelonEnvironment.Root);
        // Your own preference lines, from a cfg file named after the session file, come after this one and so win.
        File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"),
            "[V2T]\nCheckForUpdates = false\n" + (args.Length > 1 ? "\n" + File.ReadAllText(args[1]) : ""));
        NativeControl.SetPlayback(Path.Combine(MelonEnvironment.Root, "speakers.wav"));

        // MelonLoader: the mod type its MelonInfo names, created, patched and started.
        var asm = Assembly.Load("V2T");
        // MelonInfo's SystemType gives the mod class, which is created with its parameterless
        // constructor. All Harmony patches in the V2T assembly are applied before
        // OnInitializeMelon, so the patches are in place for the mod's own setup.
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _mod.HarmonyInstance.PatchAll(asm);
        _mod.OnInitializeMelon();

        // The game starts: V2T's first frames run while it loads, then its menus, EOS with the local user
        // signed in, the first scene.
        Run(60);
        GameWorld.Boot();
        // The local user's P2P interface is kept here for Peers, Talk and Speak.
        _p2p = EpicSessions.Start(GameWorld.LocalId).GetP2PInterface();
        Scene(0, "MainMenu");

        // Without a file name, commands come from the console until its input ends. Either way,
        // the end of input issues quit.
        var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped before the echo, so only real
            // commands are printed with "> ".
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            // A false result means quit has already run, so Main returns at once without issuing
            // it again.
            try { if (!Command(line)) return 0; }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or InvalidOperationException or IOException)
            {
                Console.WriteLine("  ! " + ex.Message);
            }
        }
        // Reached only when the input runs out without a quit, so the mod still gets its shutdown
        // calls and the files are still listed.
        Command("quit");
        return 0;
    }

    private static bool Command(string line)
    {
        // rest is the line after its first word, trimmed. Commands that take free text parse rest
        // instead of the split words, so spaces inside the text survive: "say Bo hi  there" keeps
        // both spaces.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "frames": Run(int.Parse(w[1])); break;
            // Seconds become frames, rounded: "wait 0.5" runs 30 frames and "wait 0.01" runs 1
            // frame, since 0.6 rounds up.
            case "wait": Run((int)Math.Round(Num(w[1]) * 60)); break;
            case "press": Key(w[1], true); break;
            case "release": Key(w[1], false); break;
            case "click":
                // A click also moves the pointer. The left button's down and up are queued at the
                // same point and handled in the same frame.
                var at = _mouse = new Vector2((float)Num(w[1]), (float)Num(w[2]));
                Pending.Enqueue(new Event { type = EventType.MouseDown, mousePosition = at, button = 0, clickCount = 1 });
                Pending.Enqueue(new Event { type = EventType.MouseUp, mousePosition = at, button = 0, clickCount = 1 });
                Run(1);
                break;
            case "move": _mouse = new Vector2((float)Num(w[1]), (float)Num(w[2])); Run(1); break;
            case "drag":
                float x1 = (float)Num(w[1]), y1 = (float)Num(w[2]), x2 = (float)Num(w[3]), y2 = (float)Num(w[4]);
                // The drag sends five pointer events, each a quarter of the way further: "drag 0 0
                // 100 40" presses at (0,0), then drags through (25,10), (50,20), (75,30) and
                // (100,40), each in a frame of its own. The button is released in the key table
                // before the MouseUp at the end point.
                NativeControl.Press(1);   // the left button (VK_LBUTTON) is held in the key table while it drags
                for (int i = 0; i <= 4; i++)
                    Mouse(i == 0 ? EventType.MouseDown : EventType.MouseDrag, x1 + (x2 - x1) * i / 4, y1 + (y2 - y1) * i / 4);
                NativeControl.Release(1);
                Mouse(EventType.MouseUp, x2, y2);
                break;
            case "wheel":
                // One ScrollWheel event is queued per notch, with a y delta of +1 (or -1 for a
                // negative N), and all are handled in a single frame. "wheel 0" queues nothing but
                // still runs a frame.
                int notches = int.Parse(w[1]);
                for (int i = 0; i < Math.Abs(notches); i++)
                    Pending.Enqueue(new Event { type = EventType.ScrollWheel, mousePosition = _mouse, delta = new Vector2(0, Math.Sign(notches)) });
                Run(1);
                break;
            case "event": GameWorld.LogEvent(rest); break;
            case "type":
                // The game world gets the whole text at once. The GUI gets it as one KeyDown per
                // character, all in the next frame.
                GameWorld.Type(rest);
                foreach (char c in rest) Pending.Enqueue(new Event { type = EventType.KeyDown, character = c, mousePosition = _mouse });
                Run(1);
                break;
            case "tone": Tone(Game(w[1]), Num(w[2])); break;
            case "model":
                // Writes a tiny model that hears the given words, each with a leading space. It
                // goes into the folder DataDir.Resolve picks for the mod, under the file name the
                // ModelEnglish preference holds.
                var models = Directory.CreateDirectory(V2T.DataDir.Resolve(typeof(V2TMod).Assembly.Location, MelonEnvironment.ModsDirectory));
                V2T.Tests.GgmlModel.Write(Path.Combine(models.FullName, V2T.Prefs.ModelEnglish.Value), w.Skip(1).Select(x => " " + x).ToArray());
                break;
            case "mic":
                // The same file feeds both the native microphone and SteamUser's microphone.
                NativeControl.SetMicrophone(Game(w[1]));
                SteamUser.MicrophoneWav = Game(w[1]);
                break;
            case "host":
                // Group 1 is the lobby name and group 2 the crew after "with": "Alpha with Bo
                // Cy:3" gives "Alpha" and "Bo Cy:3". Without "with", group 2 is empty and Crew
                // returns no one. The hangar scene then loads as it does for a host.
                var h = Regex.Match(rest, @"^(.*?)(?:\s*\bwith\s+(.*))?$");
                GameWorld.Browser.m_LobbyNameText.text = h.Groups[1].Value;   // the name you give your lobby in the game
                GameWorld.Host(h.Groups[1].Value, Crew(h.Groups[2].Value));
                Scene(1, "Hangar");
                break;
            case "lobby":
                // Groups: 1 name, 2 host, 3 region, 4 crew, 5 threat, 6 jumps, 7 password, 8 full,
                // 9 v2t. The optional parts must come in this order. The host is parsed like a
                // crewmate, so "H:4" gives it a level.
                var l = Regex.Match(rest, @"^(.+?)\s+host\s+(\S+)\s+region\s+(\S+)(?:\s+crew\s+(.*?))?(?:\s+threat\s+(\d+))?(?:\s+jumps\s+(\d+))?(?:\s+password\s+(\S+))?(\s+full)?(\s+v2t)?$");
                if (!l.Success) throw new FormatException("lobby NAME host H region R [crew A B ...] [threat N] [jumps N] [password P] [full] [v2t]");
                var lobby = GameWorld.AddLobby(l.Groups[1].Value, Crew(l.Groups[2].Value)[0], l.Groups[3].Value, Crew(l.Groups[4].Value));
                if (l.Groups[5].Success) lobby.Session.ChallengeRating = int.Parse(l.Groups[5].Value);
                if (l.Groups[6].Success) lobby.Session.NumberOfJumps = int.Parse(l.Groups[6].Value);
                // The password and its flag are set on every lobby, so a lobby listed without a
                // password is not protected.
                lobby.Password = l.Groups[7].Success ? l.Groups[7].Value : null;
                lobby.Session.IsPasswordProtected = lobby.Password != null;
                // "full" raises the member count to the maximum, so no seat is free.
                if (l.Groups[8].Success) lobby.Session.CurrentMemberCount = lobby.Session.MaxMemberCount;
                if (l.Groups[9].Success) V2THosts(lobby);
                break;
            case "friend":
                // Each friend gets the next Steam id after a fixed base, one higher for each
                // friend already added. That id is mapped to the Epic id for the same name.
                ulong steam = 76561190000000001 + (ulong)SteamFriends.Friends.Count;
                SteamFriends.Friends.Add((steam, rest));
                EpicSessions.MapSteamAccount(steam, GameWorld.IdFor(rest));
                break;
            case "ping":
                // An unknown region is reported as an error. A known region sets the same ping on
                // every relay point it lists.
                if (!V2T.BrowserModel.RegionPops.TryGetValue(w[1], out var pops)) throw new FormatException("no region \"" + w[1] + "\"");
                foreach (var pop in pops) SteamNetworkingUtils.PingMs[pop] = int.Parse(w[2]);
                break;
            case "join":
                // Group 1 is the lobby name and group 2 the optional password, which is empty when
                // none is given.
                var j = Regex.Match(rest, @"^(.+?)(?:\s+password\s+(\S+))?$");
                // The list is refreshed first. Then the first row, in list order, whose session
                // name starts with the given name is taken, so a prefix is enough.
                GameWorld.Browser.RefreshList();
                var rows = GameWorld.Browser.m_EntryList;
                var row = Enumerable.Range(0, rows.Count).Select(i => rows[i])
                    .FirstOrDefault(r => r.m_SessionListItem.TryCast<EpicSession>().Name.StartsWith(j.Groups[1].Value));
                if (row == null) throw new InvalidOperationException("no lobby \"" + j.Groups[1].Value + "\" in the list");
                // The lobby's id is kept so the game's session can be recognised once the game has
                // joined it.
                string joining = row.m_SessionListItem.TryCast<EpicSession>().Id;
                row.Join();
                // The game asks "Join NAME?" (typed into its field: the password) and you say Join; you are
                // aboard once its connection is up.
                ModalManager.View.m_InputField.text = j.Groups[2].Value;
                Answer("Join");
                // Frames run for up to 240 frames, four seconds, until the game's session id is
                // the lobby's or a dialog appears. If no dialog is up after the wait, the join is
                // taken as done and the hangar scene loads.
                for (int i = 0; i < 240 && GameWorld.Session.m_SessionId.Value != joining && !ModalManager.ModalVisible; i++) Run(1);
                if (!ModalManager.ModalVisible) { Scene(1, "Hangar"); break; }
                // A dialog here means the game answered the join with a message. Its title and
                // message are printed and OK closes it.
                Console.WriteLine($"  the game: {ModalManager.CurrentModal.m_Title}: {ModalManager.CurrentModal.m_Message}");
                Answer("OK");
                break;
            case "leave":
                GameWorld.Leave();
                Scene(0, "MainMenu");
                break;
            // Only the first name in the rest is used, with an optional :LEVEL.
            case "arrive": GameWorld.Arrive(Crew(rest)[0]); break;
            case "depart": GameWorld.Depart(rest); break;
            case "rank":
                // "rank 1200/3000 Captain" takes 1200 and 3000 from the first word, and "Captain",
                // the rest after that word, as the rank text.
                var xp = w[1].Split('/');
                GameWorld.Rank(rest.Substring(w[1].Length).Trim(), int.Parse(xp[0]), int.Parse(xp[1]));
                break;
            case "wallet": GameWorld.Wallet(w.Skip(1).ToArray()); break;
            case "nameplate":
                // A leading # is allowed. "FF8000" gives red 255/255 = 1, green 128/255 ≈ 0.50 and
                // blue 0.
                uint rgb = uint.Parse(w[2].TrimStart('#'), NumberStyles.HexNumber);
                GameWorld.Nameplate(w[1], new Color((rgb >> 16) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f));
                break;
            case "menu": GameWorld.MenuInput(w[1] == "on"); break;
            case "mission": GameWorld.Launch(w.Skip(1).ToArray()); break;
            // Health and shield are parsed as decimals in the invariant culture. "down" counts
            // only as the fifth word.
            case "hurt": GameWorld.Hurt(w[1], (float)Num(w[2]), (float)Num(w[3]), w.Length > 4 && w[4] == "down"); break;
            // The chat text is the rest after the name, with its inner spaces kept.
            case "say": GameWorld.Say(w[1], rest.Substring(w[1].Length).Trim()); break;
            case "talk": Talk(w[1], Game(w[2])); break;
            case "mainmenu": GameWorld.OpenMainMenu(); break;
            case "esc":
                // esc opens or closes the Esc menu depending on whether it is open now.
                if (GameWorld.EscMenu.IsOpen) GameWorld.CloseEscMenu(); else GameWorld.OpenEscMenu();
                break;
            case "screen": Screen(); break;
            case "chat":
                // Colour and other tags are removed before printing.
                foreach (var e in GameWorld.Log) Console.WriteLine("  " + Regex.Replace(e.m_LogText, "<[^>]*>", ""));
                break;
            case "files": Files(); break;
            case "prefs":
                string category = null;
                // Each category header is held until a line in it matches. It is printed once,
                // before that line, and then cleared, so categories with no match print nothing.
                // An empty WORD matches every non-empty line.
                foreach (var p in File.ReadAllLines(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg")))
                {
                    if (p.StartsWith('[')) { category = p; continue; }
                    if (p.Length == 0 || !p.Contains(rest)) continue;
                    if (category != null) Console.WriteLine("  " + category);
                    category = null;
                    Console.WriteLine("  " + p);
                }
                break;
            case "quit":
                // The mod's shutdown runs in MelonLoader's order, UserData is listed, and false
                // tells Main to stop reading.
                _mod.OnApplicationQuit();
                _mod.OnDeinitializeMelon();
                Files();
                return false;
            default: Console.WriteLine(Help); break;
        }
        // After every command but quit, the P2P peers are brought in line with the current members
        // and the chat field gets its Canvas, so the next command's frames see that state.
        Peers();
        ChatField();
        return true;
    }

    // One frame of Unity's player loop, at 60 fps in real time (the microphone plays in real time).
    private static void Run(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            // Frames are paced on the Stopwatch. If the target time is still ahead the thread
            // sleeps until then, and the next target is one sixtieth of a second after the later
            // of target and now. A slow frame therefore delays later frames instead of letting
            // them run back to back.
            double now = Clock.Elapsed.TotalMilliseconds;
            if (_next > now) Thread.Sleep((int)(_next - now));
            _next = Math.Max(_next, now) + 1000.0 / 60;
            // Order within a frame: time advances by 1/60 s, EOS and the game world tick, voices
            // are sent, then the mod's update and late update run. The GUI passes come last, so
            // they see this frame's state.
            Time.Advance(1f / 60);
            EpicSessions.Tick();
            GameWorld.Tick();
            Speak();
            _mod.OnUpdate();
            _mod.OnLateUpdate();
            // Drawn is emptied first, so it holds only this frame's draws. Each queued event gets
            // a Layout pass before it, and a Repaint ends the frame.
            GUI.Drawn.Clear();
            Gui(EventType.Layout);
            while (Pending.Count > 0)
            {
                Gui(EventType.Layout);
                Event.current = Pending.Dequeue();
                _mod.OnGUI();
            }
            Gui(EventType.Repaint);
        }
    }

    private static void Gui(EventType type)
    {
        // Used for a pass with no queued event: only its type and the pointer position are set.
        Event.current = new Event { type = type, mousePosition = _mouse };
        _mod.OnGUI();
    }

    // A mouse event at a screen point, where the pointer then stays, in a frame of its own.
    private static void Mouse(EventType type, float x, float y)
    {
        _mouse = new Vector2(x, y);
        Pending.Enqueue(new Event { type = type, mousePosition = _mouse, button = 0, clickCount = 1 });
        Run(1);
    }

    /// <summary>
    /// Reports a scene to the mod as MelonLoader does: loaded first, then initialized. In this
    /// program, index 0 is the main menu and 1 the hangar.
    /// </summary>
    private static void Scene(int index, string name)
    {
        _mod.OnSceneWasLoaded(index, name);
        _mod.OnSceneWasInitialized(index, name);
    }

    // The key through the keyboard hooks into the key table, and to the GUI as Unity sees it.
    private static void Key(string name, bool down)
    {
        // The name is resolved through V2T's own hotkey table; a result of zero or below means the
        // table has no such name.
        int vk = V2T.Hotkey.Resolve(name);
        if (vk <= 0) throw new FormatException("no key \"" + name + "\"");
        // Press and Release report whether the key got past the keyboard hooks. Only a press that
        // got through reaches the game world. It also reaches the GUI as a KeyDown when its name
        // is a Unity KeyCode (case-sensitive, with Enter read as Return). A release never creates
        // a GUI event.
        bool reached = down ? NativeControl.Press(vk) : NativeControl.Release(vk);
        if (!reached) Console.WriteLine("  (a keyboard hook kept it from the game)");
        else if (down) GameWorld.Key(name);
        if (reached && down && Enum.TryParse(name == "Enter" ? "Return" : name, out KeyCode code))
            Pending.Enqueue(new Event { type = EventType.KeyDown, keyCode = code, mousePosition = _mouse });
        Run(1);
    }

    // A press of the button with this label on the game's dialog, when one is up.
    private static void Answer(string label)
    {
        // With no dialog up, nothing is pressed and no frame runs. Otherwise the button is found
        // by GameObject name among all children, inactive ones included, and a frame runs even
        // when no button matched.
        if (!ModalManager.ModalVisible) return;
        ((UnityEngine.UI.Button[])ModalManager.View.GetComponentsInChildren<UnityEngine.UI.Button>(true))
            .FirstOrDefault(b => b.gameObject.name == label)?.onClick.Invoke();
        Run(1);
    }

    // Its host runs V2T: the lobby is listed under the marked name, with V2T, its level band (any) and its
    // crew (host first, empty seats "-"), as that host's V2T publishes them.
    private static void V2THosts(GameWorld.Lobby lobby)
    {
        // The listed name is replaced by V2T's tagged form with the level band 1 to KnownTopLevel,
        // the widest band. V2TKey marks the host as running V2T.
        lobby.Attributes[EpicOnlineService.PublicSessionNameAttributeName.ToString()] = V2T.NativeEos.Tagged(lobby.Session.Name, 1, V2T.BrowserModel.KnownTopLevel);
        lobby.Attributes[V2T.NativeEos.V2TKey] = "1";
        lobby.Attributes[V2T.NativeEos.LevelKey] = V2T.BrowserModel.LevelWire(1, V2T.BrowserModel.KnownTopLevel);
        var crew = lobby.Crew.Prepend(lobby.Host).ToArray();
        // One attribute per crew seat, from V2TC1 to V2TC{Slots}. Seat n holds crew[n] in
        // CrewCodec's format, and every seat past the crew gets EmptySeat.
        for (int n = 0; n < V2T.CrewShare.Slots; n++)
            lobby.Attributes["V2TC" + (n + 1)] = n < crew.Length ? V2T.CrewCodec.Format(crew[n].Level, crew[n].Id, crew[n].Name) : V2T.CrewCodec.EmptySeat;
    }

    /// <summary>
    /// Words have the form NAME:LEVEL, and a crewmate without a level is level 1: "Bo:3 Cy" gives
    /// Bo at 3 and Cy at 1. An empty string gives no one.
    /// </summary>
    private static GameWorld.Crewmate[] Crew(string names) =>
        names.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => n.Split(':'))
             .Select(p => new GameWorld.Crewmate(p[0], p.Length > 1 ? int.Parse(p[1]) : 1)).ToArray();

    // What the last frame drew: each text with its rect (x,y width x height); an invisible button is a
    // place to click. A shadow or outline (the same text again a few pixels off) is left out, and a
    // word drawn a letter at a time is joined.
    private static void Screen()
    {
        // Entries are kept in draw order, and each new draw is compared only with the last entry
        // kept.
        var lines = new List<(string Kind, Rect R, string Text, bool Letters)>();
        foreach (var d in GUI.Drawn.Where(d => d.Kind != "texture"))
        {
            string t = Regex.Replace(d.Text ?? "", "<[^>]*>", "").Replace("\n", " / ").Trim();
            if (t.Length == 0 && d.Kind == "button") t = "(button)";
            var (kind, r, text, letters) = lines.Count > 0 ? lines[^1] : default;
            // A draw is dropped when its text is empty, or when it matches the last entry's text
            // within 4 pixels in both x and y.
            if (t.Length == 0 || t == text && Math.Abs(d.Rect.x - r.x) <= 4 && Math.Abs(d.Rect.y - r.y) <= 4) continue;
            // A single character joins the last entry when that entry is a single character or an
            // already joined word, lies on the same y, and ends less than 4 pixels before the
            // character starts. "H" from x 100 to 110 followed by "i" at 110 becomes one "Hi"
            // entry whose rect spans both.
            if (t.Length == 1 && (letters || text?.Length == 1) && d.Rect.y == r.y && Math.Abs(d.Rect.x - r.xMax) < 4)
                lines[^1] = (kind, Rect.MinMaxRect(r.x, r.y, d.Rect.xMax, r.yMax), text + t, true);
            else lines.Add((d.Kind, d.Rect, t, false));
        }
        foreach (var (kind, r, text, _) in lines)
            Console.WriteLine($"  {kind,-6} {r.x,5:F0},{r.y,5:F0} {r.width,4:F0}x{r.height,-4:F0} {text}");
    }

    private static void Files()
    {
        string user = MelonEnvironment.UserDataDirectory;
        // Paths are sorted as full strings and printed relative to UserData, with their sizes in
        // bytes.
        foreach (var f in Directory.GetFiles(user, "*", SearchOption.AllDirectories).OrderBy(f => f))
            Console.WriteLine($"  {Path.GetRelativePath(user, f)}  {new FileInfo(f).Length} bytes");
    }

    private static void Copy(string from, string to)
    {
        // Directories are created before files, so every file's folder exists. Main deletes the
        // root before copying, so File.Copy never meets an existing file.
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)));
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same in every locale.
    /// </summary>
    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// File names in commands are relative to the game folder.
    /// </summary>
    private static string Game(string file) => Path.Combine(MelonEnvironment.Root, file);

    // Everyone aboard but you is reachable over EOS P2P.
    private static void Peers()
    {
        // The local user is left out through a case-insensitive id comparison. Ids gone since the
        // last command are removed and new ones added, so a call with no change touches nothing.
        var now = new HashSet<string>();
        var members = GameWorld.Session.m_SessionMembers;
        for (int i = 0; i < members.Count; i++)
            if (!string.Equals(members[i].Id, GameWorld.LocalId, StringComparison.OrdinalIgnoreCase)) now.Add(members[i].Id);
        foreach (var id in _peers.Except(now)) _p2p.RemovePeer(ProductUserId.FromString(id));
        foreach (var id in now.Except(_peers)) _p2p.AddPeer(ProductUserId.FromString(id));
        _peers = now;
    }

    // The game's chat field has its place on screen, at the bottom left: V2T draws its typing field there.
    private static void ChatField()
    {
        var chat = TextChatManager.m_Instance.Value?.m_ChatGUI;
        // The Canvas added here also marks the field as set up: once it is there, later calls
        // return at once. Nothing happens before the chat manager and its GUI exist.
        if (chat == null || chat.GetComponent<Canvas>() != null) return;
        chat.gameObject.AddComponent<Canvas>();
        var field = chat.m_InputField.gameObject.AddComponent<RectTransform>();
        // At 600 by 40 around a centre of (357, 60), the field spans x 57 to 657 and y 40 to 80,
        // measured from the bottom of the screen.
        field.position = new Vector3(357f, 60f, 0f);   // its centre, y from the bottom
        field.sizeDelta = new Vector2(600f, 40f);
    }

    // A crewmate running V2T talks: its name, then its voice as Steam frames over V2T's socket, in real time.
    private static void Talk(string name, string wav)
    {
        // The name is matched case-insensitively against the session members. A name not aboard
        // throws, which Main reports as a bad command.
        var members = GameWorld.Session.m_SessionMembers;
        var who = Enumerable.Range(0, members.Count).Select(i => members[i])
            .FirstOrDefault(m => string.Equals(m.DisplayName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(name + " is not aboard");
        var from = ProductUserId.FromString(who.Id);
        // A packet holding a 1 byte followed by the UTF-8 display name goes out on the V2TVOICE
        // socket before any voice frame.
        _p2p.Deliver(from, "V2TVOICE", 231, new byte[] { 1 }.Concat(Encoding.UTF8.GetBytes(who.DisplayName)).ToArray());
        var b = File.ReadAllBytes(wav);   // 16-bit mono PCM, as tone writes it
        // The sample count is the data size at byte 40 of the 44-byte header, halved for 16-bit
        // samples; the rate is read from byte 24. A 1 s file from tone gives 16000 samples at
        // 16000 Hz.
        var pcm = new short[BitConverter.ToInt32(b, 40) / 2];
        Buffer.BlockCopy(b, 44, pcm, 0, pcm.Length * 2);
        Voices.Add(new Voice { From = from, Pcm = pcm, Rate = BitConverter.ToInt32(b, 24) });
    }

    // Each frame, every talking crewmate's next 1/60 s: a voice packet (type 0, sequence, fragment 0 of 1)
    // holding a Steam voice frame.
    private static void Speak()
    {
        foreach (var v in Voices)
        {
            // Each packet carries one sixtieth of a second, truncated: at 16000 Hz that is 266
            // samples in a 549-byte packet. The last packet carries what is left, so a
            // 16000-sample voice goes out in 61 packets, the last holding 40 samples.
            int n = Math.Min(v.Rate / 60, v.Pcm.Length - v.At);
            var p = new byte[17 + n * 2];
            // The sequence is stored low byte first and goes up once per packet, across all
            // voices.
            p[0] = 0; p[1] = (byte)_seq; p[2] = (byte)(_seq++ >> 8); p[3] = 0; p[4] = 1;
            // After the five header bytes come "SVF1" at byte 5, the rate at byte 9 and the sample
            // count at byte 13, as BitConverter writes them, then the samples from byte 17.
            Encoding.ASCII.GetBytes("SVF1").CopyTo(p, 5);
            BitConverter.GetBytes(v.Rate).CopyTo(p, 9);
            BitConverter.GetBytes(n).CopyTo(p, 13);
            Buffer.BlockCopy(v.Pcm, v.At * 2, p, 17, n * 2);
            _p2p.Deliver(v.From, "V2TVOICE", 231, p);
            v.At += n;
        }
        // Finished voices are removed after the loop, so each voice sends its last partial frame
        // before it is dropped.
        Voices.RemoveAll(v => v.At >= v.Pcm.Length);
    }

    // A 16 kHz, 16-bit mono WAV of a voice-loud 220 Hz tone.
    private static void Tone(string path, double seconds)
    {
        // Samples at 16 kHz: "tone x.wav 2" gives 32000 samples, a 64000-byte data chunk and a
        // RIFF size of 36 + 64000.
        int n = (int)(16000 * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16);
        // The header gives PCM format 1, one channel, 16000 Hz, 32000 bytes a second, 2-byte
        // blocks and 16 bits. The samples peak at 8000 of 32767.
        w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(n * 2);
        for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 220 / 16000)));
    }
}
