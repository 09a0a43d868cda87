// Stand-in for the game's root IL2CPP namespace (Il2Cpp): menus, settings, players, the sound
// engine's RTPCs, and GameWorld - the host's plain way to play the game's part: boot the menus,
// host or join a session with named crewmates, crewmates arriving, talking and leaving, lobbies
// in the lobby list, the main and Esc menus, the chat log, and a mission with the crew's vitals.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Il2CppEpic.OnlineServices;
using Il2CppGameGUI.Options;
using Il2CppKeepsake;
using Il2CppKeepsake.Data;
using Il2CppKeepsake.Framework.Networking.Data;
using Il2CppKeepsake.HyperSpace.NewInputSystem;
using Il2CppKeepsake.HyperSpace.Online.Data;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util.Transport;
using Il2CppKeepsake.HyperSpace.Online.Lobby.Logic;
using Il2CppKeepsake.HyperSpace.Online.Util;
using Il2CppKeepsake.HyperSpace.System.LoadingScreen.Presentation;
using Il2CppKeepsake.Modal;
using Il2CppKeepsake.NetworkedTimer;
using Il2CppKeepsake.PlayerGroupBar;
using Il2CppSteamworks;
using Il2CppTMPro;
using Il2CppUniRx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Il2Cpp
{
    public static class AkUnitySoundEngine
    {
        /// <summary>The last value set for each RTPC id.</summary>
        public static readonly Dictionary<uint, float> Rtpc = new();

        public static uint SetRTPCValue(uint in_rtpcID, float in_value, GameObject in_gameObjectID)
        {
            Rtpc[in_rtpcID] = in_value;
            return 1;
        }
    }

    public static class gameGUI
    {
        public static GameObject CombatStationHUD { get; set; }
        public static GameObject GUI { get; set; }
        public static GameObject MainMenu { get; set; }
        public static GameObject PilotHUD { get; set; }
        public static GameObject PlayerHUD { get; set; }
        public static GUI_LetterBox LetterBox { get; set; }
        public static GUI_PauseMenu PauseMenu { get; set; }
    }

    public class GameSettings : Il2CppSystem.Object
    {
        public static GameSettings Get { get; set; } = new GameSettings();
        public float MasterVolume { get; set; } = 100f;
        public Region CurrentRegion { get; set; }
    }

    public static class Global
    {
        public static SpaceShip PlayerShipRef { get; set; }
    }

    public class SpaceShip : MonoBehaviour
    {
        public SpaceShip_StateBlackboardData m_SpaceShip_StateBlackboardData = new();
    }

    public class SpaceShip_StateBlackboardData : Il2CppSystem.Object
    {
        public NetworkReactiveProperty<bool> m_IsChargingJumpDrive = new();
    }

    public class GUI_LetterBox : MonoBehaviour
    {
        public float m_CurrentLetterboxHeight;
        public float m_DesiredLetterboxHeight;
    }

    public class MenuBlackboardData : Il2CppSystem.Object
    {
        public BoolReactiveProperty m_IsMainMenu = new();
    }

    public class GUI_MainMenu : MonoBehaviour
    {
        public bool m_IsStartingGame;
        public MenuBlackboardData m_MenuBlackboardData;

        public bool IsOverlayOpen { get; set; }
        public bool RecommendPrologue { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() { gameObject.SetActive(true); }

        /// <summary>Your own ship: a session you host, private, alone.</summary>
        public void EnterHangar() => GameWorld.Host(null);

        public void OpenServerBrowser() => GameWorld.Browser.Open();
    }

    public class PlayerController : NetworkBehaviour
    {
        public PlayerCharacterBlackboardData BlackboardData { get; set; } = new();
        public PlayerData PlayerData { get; set; } = new();
        public string PlayerName { get; set; }
    }

    public class PlayerHandler : Il2CppSystem.Object
    {
        public static PlayerHandler GetPlayerHandler { get; set; }
        public PlayerController localPlayerController;
    }

    /// <summary>The game's side for the host: what the menus, the session and the lobby list hold,
    /// and the plain ways to change them that the player or other players would.</summary>
    public static class GameWorld
    {
        public sealed class Crewmate
        {
            public Crewmate(string name, int level = 1, string id = null)
            {
                Name = name;
                Level = level;
                Id = id ?? IdFor(name);
            }

            public string Name { get; }
            public int Level { get; }
            /// <summary>The Epic (product user) id, 32 hex digits; made from the name unless given.</summary>
            public string Id { get; }
        }

        /// <summary>A lobby other players host, as Epic lists it, with who is aboard.</summary>
        public sealed class Lobby
        {
            public EpicSession Session;
            public Crewmate Host;
            public Crewmate[] Crew;
            public string Ship = "", Status = "";
            /// <summary>Its password (none: LobbyPassword), and the attributes its host's game lists beside the name.</summary>
            public string Password;
            public Dictionary<string, string> Attributes = new();
        }

        private static readonly string[] Palette = { "FFB347", "5AC8FA", "C78BFF", "7CE07C" };
        private static readonly Dictionary<string, PlayerController> Players = new(StringComparer.OrdinalIgnoreCase);
        private static GameObject _root;
        private static TextChatManager _chat;
        private static Lobby _current;
        private static EpicTransportEndpointRepository _endpoints;
        private static GUI_LobbyHandler _hangar;
        private static GUI_PlayerGroupBar_Controller _bar;
        private static SessionManager _sessionManager;
        private static GameSessionLogEntryType _chatType, _eventType;

        /// <summary>Called when your session is listed or its listing changes, and when it stops being
        /// listed; and when the lobby screen searches (before the rows are made). For Epic's side.</summary>
        public static Action OnPublish, OnUnpublish, OnSearch;

        public static NetworkSessionData Session { get; private set; }
        public static OnlineSessionData Online { get; private set; }
        public static GUI_MainMenu MainMenu { get; private set; }
        public static GUI_PauseMenu EscMenu { get; private set; }
        public static GUI_ServerBrowser Browser { get; private set; }

        /// <summary>Lobbies a search finds: others' lobbies, and yours while it is public.</summary>
        public static readonly List<Lobby> Lobbies = new();
        /// <summary>The game's chat and event log, oldest first.</summary>
        public static readonly List<GameSessionLogEntry> Log = new();

        public static int LocalLevel = 1;
        public static string LocalName { get => SteamFriends.PersonaName; set => SteamFriends.PersonaName = value; }
        private static string _localId = IdFor("local player");

        /// <summary>Your Epic id: the EOS login's, else one of the world's own.</summary>
        public static string LocalId
        {
            get
            {
                var id = EpicOnlineService.m_PlatformInterface?.GetConnectInterface()?.GetLoggedInUserByIndex(0);
                return id != null ? id.ToString() : _localId;
            }
        }

        public static bool InSession => Session != null && Session.m_SessionMembers.Count > 0;
        public static string Password => Online.m_LobbyPassword.Value;

        public static string IdFor(string name)
            => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant();

        /// <summary>The game starts: its managers and menus are made and the main menu shows.</summary>
        public static void Boot()
        {
            if (_root) Object.Destroy(_root);
            _root = new GameObject("Game");
            Lobbies.Clear();
            Log.Clear();
            Players.Clear();
            _current = null;
            _chat = null;
            Session = new NetworkSessionData();
            Online = new OnlineSessionData();
            _chatType = new GameSessionLogEntryType { name = "TextChat", m_Color = Color.white, m_LifeTime = 10f };
            _eventType = new GameSessionLogEntryType { name = "Information", m_Color = new Color(0.25f, 1f, 0.4f), m_LifeTime = 10f };
            TextChatManager.m_Instance.Value = null;
            GameSettings.Get = new GameSettings();
            PlayerHandler.GetPlayerHandler = new PlayerHandler();
            NetworkManager.Singleton = Make<NetworkManager>("NetworkManager", null);
            _sessionManager = Make<SessionManager>("SessionManager", null);
            _endpoints = new EpicTransportEndpointRepository();

            var gui = Make<GUI_Toggler>("GUI", null);
            gui.m_CanvasGroup = gui.gameObject.AddComponent<CanvasGroup>();
            gameGUI.GUI = gui.gameObject;
            gameGUI.PlayerHUD = Go("PlayerHUD", gui);
            gameGUI.PilotHUD = Go("PilotHUD", gui);
            gameGUI.PilotHUD.SetActive(false);
            gameGUI.CombatStationHUD = Go("CombatStationHUD", gui);
            gameGUI.CombatStationHUD.SetActive(false);
            gameGUI.LetterBox = Make<GUI_LetterBox>("LetterBox", gui);

            var menuData = new MenuBlackboardData();
            var b = Browser = Make<GUI_ServerBrowser>("ServerBrowser", gui);
            b.m_JoinLobbyTab = Make<GUI_ServerBrowserTab>("JoinLobbyTab", b);
            b.m_HostLobbyTab = Make<GUI_ServerBrowserTab>("HostLobbyTab", b);
            b.m_UpdateLobbyTab = Make<GUI_ServerBrowserTab>("UpdateLobbyTab", b);
            b.m_LobbyNameText = Make<TMP_InputField>("LobbyName", b);
            b.m_LobbyPasswordText = Make<TMP_InputField>("LobbyPassword", b);
            b.m_LobbyRegionAuto = Make<Toggle>("RegionAuto", b);
            b.m_LobbyRegionAuto.isOn = true;
            b.m_MenuBlackboardData = menuData;
            b.m_NetworkSessionData = Session;
            b.m_OnlineSessionData = Online;
            b.gameObject.SetActive(false);

            MainMenu = Make<GUI_MainMenu>("MainMenu", gui);
            MainMenu.m_MenuBlackboardData = menuData;
            MainMenu.gameObject.SetActive(false);
            gameGUI.MainMenu = MainMenu.gameObject;

            EscMenu = Make<GUI_PauseMenu>("PauseMenu", gui);
            EscMenu.m_ServerBrowser = b;
            EscMenu.m_MenuParent = Go("MenuParent", EscMenu);
            EscMenu.gameObject.SetActive(false);
            gameGUI.PauseMenu = EscMenu;

            _hangar = Make<GUI_LobbyHandler>("LobbyHUD", gui);
            _hangar.m_CrewDisplay = Make<GUI_PlayerGroup>("CrewDisplay", _hangar).gameObject;
            _hangar.m_InvitePrompt = Go("InvitePrompt", _hangar);
            _hangar.m_PlayerStats = Make<GUI_PlayerStatusBarLobby>("PlayerStats", _hangar);
            _hangar.gameObject.SetActive(false);

            OpenMainMenu();
        }

        public static void OpenMainMenu()
        {
            MainMenu.m_MenuBlackboardData.m_IsMainMenu.Value = true;
            if (!MainMenu.gameObject.activeSelf)
            {
                MainMenu.gameObject.SetActive(true);
                MainMenu.OnEnable();
            }
            MainMenu.Show();
            MenuInput(true);
        }

        public static void OpenEscMenu() => EscMenu.Open(false);

        public static void CloseEscMenu()
        {
            EscMenu.IsOpen = false;
            EscMenu.gameObject.SetActive(false);
            MenuInput(false);
        }

        /// <summary>A menu up takes the input; otherwise a session plays.</summary>
        public static void MenuInput(bool menu)
            => InputManager.CurrentState.Value = menu || !InSession ? InputManager.InputState.MENU_ONLY : InputManager.InputState.ALL;

        /// <summary>You host a new session (private until published), with these crewmates aboard.</summary>
        public static void Host(string name, params Crewmate[] crew)
            => Begin(Guid.NewGuid().ToString("N"), name ?? LocalName, true, null, crew);

        /// <summary>You join a listed lobby: its host and crew are aboard.</summary>
        public static void Join(EpicSession session)
        {
            var lobby = Lobbies.Find(l => l.Session == session);
            Begin(session.Id, session.Name, false, lobby.Host, lobby.Crew);
            Session.m_IsSessionPublic.Value = true;
            _current = lobby;
            Count();
        }

        private static LoadingScreenPresentationBehaviour _loading;
        private static EpicSession _joining;
        private static float _connectedAt;
        public static string LobbyPassword = "";

        /// <summary>A row's join: a full lobby says so; otherwise the game asks (with a password field
        /// when the lobby has one), and a yes starts loading it, or says the password is wrong.</summary>
        public static void AskJoin(EpicSession s)
        {
            const InputManager.InputKeys no = InputManager.InputKeys.Cancel;
            if (s.CurrentMemberCount >= s.MaxMemberCount)
            {
                ModalManager.Show("Session full", "This session has no free seats.", false, ("OK", no, null));
                return;
            }
            ModalManager.Show("Join session", "Join " + s.Name + "?", s.IsPasswordProtected,
                ("Join", default, () =>
                {
                    if (s.IsPasswordProtected && ModalManager.View.m_InputField.text != (Lobbies.Find(l => l.Session == s)?.Password ?? LobbyPassword))
                        ModalManager.Show("Could not join", "The password is wrong.", false, ("OK", no, null));
                    else StartLoading(s);
                }),
                ("Cancel", no, null));
        }

        private static void StartLoading(EpicSession s)
        {
            if (!_loading)
            {
                _loading = new GameObject("LoadingScreen").AddComponent<LoadingScreenPresentationBehaviour>();
                var t = new GameObject("Text").AddComponent<TMP_Text>();
                t.text = "Connecting to session...";
                t.transform.parent = _loading.transform;
                var b = new GameObject("Cancel").AddComponent<Button>();
                b.transform.parent = _loading.transform;
                new GameObject("Label").AddComponent<TMP_Text>().transform.parent = b.transform;
                b.onClick.AddListener(() => { _joining = null; _loading.gameObject.SetActive(false); });
            }
            _joining = s;
            _connectedAt = Time.unscaledTime + 2f;
            _loading.gameObject.SetActive(true);
        }

        /// <summary>The join's connection completes: the loading screen goes and you are aboard.</summary>
        public static void FinishLoading()
        {
            var s = _joining;
            _joining = null;
            _loading.gameObject.SetActive(false);
            if (s != null) Join(s);
        }

        /// <summary>You leave the session for the main menu.</summary>
        public static void Leave()
        {
            End();
            OpenMainMenu();
        }

        /// <summary>Your session listed (hosting it first if you host none), with this name, password and region.</summary>
        public static void Publish(string name, string password, Region region)
        {
            if (!Session.m_IsServer.Value) Host(name);
            Session.m_SessionName.Value = name;
            Session.m_IsSessionPublic.Value = true;
            Online.m_LobbyPassword.Value = password;
            if (_current == null)
            {
                _current = new Lobby { Session = new EpicSession(), Crew = Array.Empty<Crewmate>() };
                Lobbies.Add(_current);
            }
            var s = _current.Session;
            s.Id = Session.m_SessionId.Value;
            s.Name = name;
            s.OwnerId = LocalId;
            s.OwnerName = LocalName;
            s.Region = RegionExtensions.ToWireString(region);
            s.IsPasswordProtected = !string.IsNullOrEmpty(password);
            Count();
            OnPublish?.Invoke();
        }

        public static void MakePrivate()
        {
            Session.m_IsSessionPublic.Value = false;
            if (_current != null && Session.m_IsServer.Value)
            {
                Lobbies.Remove(_current);
                _current = null;
            }
            OnUnpublish?.Invoke();
        }

        /// <summary>The game's own frame: an edit of the session asked for is applied, a join's connection
        /// completes a moment after it began, and its transport reaches each member through the endpoint
        /// repository, as its traffic does all through a session.</summary>
        public static void Tick()
        {
            _sessionManager?.Tick();
            if (_joining != null && Time.unscaledTime >= _connectedAt) FinishLoading();
            if (!InSession) return;
            var members = Session.m_SessionMembers;
            for (int i = 0; i < members.Count; i++) _endpoints.GetOrCreate(ProductUserId.FromString(members[i].Id));
        }

        /// <summary>The crew launches on a mission: the hangar HUD goes, and the player HUD's teammate bar
        /// has a row for each crewmate (at these stations, in session order), health and shield full.</summary>
        public static void Launch(params string[] stations)
        {
            Session.m_ChallengeRating.Value = 1;
            _hangar.gameObject.SetActive(false);
            _bar = Make<GUI_PlayerGroupBar_Controller>("PlayerGroupBar", gameGUI.PlayerHUD.transform);
            var members = Session.m_SessionMembers;
            for (int i = 0; i < members.Count; i++)
            {
                var pc = Players[members[i].Id];
                if (pc == PlayerHandler.GetPlayerHandler.localPlayerController) continue;
                int n = _bar.m_PlayerSlots.Count;
                var slot = Make<GUI_PlayerGroupBar_Slot>("Slot", _bar);
                slot.m_CharacterName = Text("Name", slot, members[i].DisplayName);
                slot.m_Occupation = Text("Occupation", slot, n < stations.Length ? stations[n] : "");
                slot.m_HealthBlackboard = new HealthComponentBlackboardData { m_CurrentMaxHealth = new(100f), m_CurrentMaxShield = new(100f) };
                slot.m_HealthBlackboard.m_Health.Value = slot.m_HealthBlackboard.m_Shield.Value = 100f;
                slot.m_PlayerBlackboard = pc.BlackboardData;
                slot.m_PlayerController.Value = pc;
                _bar.m_PlayerSlots.Add(slot);
            }
        }

        /// <summary>A teammate's health and shield on the mission; downed, he has 30 s to bleed out.</summary>
        public static void Hurt(string name, float health, float shield, bool downed)
        {
            if (!_bar) throw new InvalidOperationException("no mission is under way");
            for (int i = 0; i < _bar.m_PlayerSlots.Count; i++)
            {
                var slot = _bar.m_PlayerSlots[i];
                if (!string.Equals(slot.m_CharacterName.text, name, StringComparison.OrdinalIgnoreCase)) continue;
                slot.m_HealthBlackboard.m_Health.Value = health;
                slot.m_HealthBlackboard.m_Shield.Value = shield;
                slot.m_PlayerBlackboard.m_IsDowned.m_InternalValue = downed;
                var obj = slot.m_PlayerController.Value.NetworkObject;
                if (downed) NetworkedTimerManager.Remaining[obj] = 30f;
                else NetworkedTimerManager.Remaining.Remove(obj);
            }
        }

        /// <summary>Your rank and experience on the hangar's player status bar ("1200/3000"), its bar filled to match.</summary>
        public static void Rank(string rank, int xp, int need)
        {
            var ps = _hangar.m_PlayerStats;
            (ps.m_RankText ??= Make<TMP_Text>("Rank", ps)).text = rank;
            (ps.m_Experience ??= Make<TMP_Text>("Experience", ps)).text = xp + "/" + need;
            (ps.m_ExperienceProgressBar ??= Make<Image>("ExperienceBar", ps)).fillAmount = need > 0 ? (float)xp / need : 0f;
        }

        /// <summary>Your wallet: the hangar's currency row, a stack for each amount.</summary>
        public static void Wallet(params string[] amounts)
        {
            var old = _hangar.GetComponentInChildren<GUI_PlayerWallet>(true);
            if (old) Object.Destroy(old.gameObject);
            var wallet = Make<GUI_PlayerWallet>("PlayerWallet", _hangar);
            var stacks = new GUI_PlayerWalletStack[amounts.Length];
            for (int i = 0; i < amounts.Length; i++)
            {
                stacks[i] = Make<GUI_PlayerWalletStack>("Stack", wallet);
                stacks[i].m_CurrencyAmountText = Text("Amount", stacks[i], amounts[i]);
            }
            wallet.m_Stacks = stacks;
        }

        /// <summary>A crewmate's nameplate over its head, in this colour.</summary>
        public static void Nameplate(string name, Color colour)
        {
            PlayerController pc = null;
            foreach (var p in Players.Values) if (string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase)) pc = p;
            if (pc == null) throw new InvalidOperationException(name + " is not aboard");
            var icon = Make<HUDIconStandard_PlayerIcon>("PlayerIcon", pc);
            icon.m_PlayerNameText = Text("Name", icon, pc.PlayerName);
            icon.m_IconImage = Make<Image>("Icon", icon);
            icon.m_IconImage.color = colour;
        }

        /// <summary>A crewmate comes aboard your current session.</summary>
        public static void Arrive(Crewmate c)
        {
            Session.m_SessionMembers.Add(new IOnlineUser(c.Id, c.Name));
            var pc = Make<PlayerController>("Player " + c.Name, null);
            pc.gameObject.AddComponent<NetworkObject>();
            pc.PlayerName = c.Name;
            pc.PlayerData.m_Level.m_InternalValue = c.Level;
            Players[c.Id] = pc;
            if (string.Equals(c.Id, LocalId, StringComparison.OrdinalIgnoreCase))
                PlayerHandler.GetPlayerHandler.localPlayerController = pc;
            _endpoints.GetOrCreate(ProductUserId.FromString(c.Id));
            Crewed();
        }

        /// <summary>The member with this id or name leaves (or is kicked).</summary>
        public static void Depart(string who)
        {
            var members = Session.m_SessionMembers;
            for (int i = 0; i < members.Count; i++)
            {
                var u = members[i];
                if (!string.Equals(u.Id, who, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(u.DisplayName, who, StringComparison.OrdinalIgnoreCase)) continue;
                members.Remove(u);
                if (Players.Remove(u.Id, out var pc)) Object.Destroy(pc.gameObject);
                _endpoints.Remove(ProductUserId.FromString(u.Id));
                Crewed();
                return;
            }
        }

        /// <summary>A member's chat line, as every client's log gets it.</summary>
        public static void Say(string name, string text)
        {
            int at = -1;
            var members = Session.m_SessionMembers;
            for (int i = 0; i < members.Count && at < 0; i++)
                if (string.Equals(members[i].DisplayName, name, StringComparison.OrdinalIgnoreCase)) at = i;
            string colour = at >= 0 ? Palette[at % Palette.Length] : "FFFFFF";
            Post(_chatType, "<color=#" + colour + ">" + name + "</color>: " + text);
        }

        /// <summary>One of the game's event lines ("Ana found ...", "Bo was revived").</summary>
        public static void LogEvent(string text) => Post(_eventType, text);

        /// <summary>A key the game reads while a session plays: T opens the chat field; with it open, Enter
        /// sends the line typed as your chat message (an empty line sends nothing) and closes it.</summary>
        public static void Key(string key)
        {
            if (_chat == null) return;
            var gui = _chat.m_ChatGUI;
            var field = gui.m_InputField;
            if (!gui.ChatEnabled && key.Equals("T", StringComparison.OrdinalIgnoreCase)
                && InputManager.CurrentState.Value == InputManager.InputState.ALL)
                gui.SetChatEnabled(true);
            else if (gui.ChatEnabled && key.Equals("Enter", StringComparison.OrdinalIgnoreCase))
            {
                if (field.text.Trim().Length > 0) _chat.SendMessageServerRpc(field.text);
                field.text = "";
                field.caretPosition = 0;
                gui.SetChatEnabled(false);
            }
        }

        /// <summary>Characters typed: they go into the chat field while it is open.</summary>
        public static void Type(string text)
        {
            if (_chat == null || !_chat.m_ChatGUI.ChatEnabled) return;
            var field = _chat.m_ChatGUI.m_InputField;
            field.text += text;
            field.caretPosition = field.text.Length;
        }

        /// <summary>A lobby others host, found by the lobby screen's next search.</summary>
        public static Lobby AddLobby(string name, Crewmate host, string region, params Crewmate[] crew)
        {
            var l = new Lobby
            {
                Host = host,
                Crew = crew,
                Session = new EpicSession
                {
                    Id = Guid.NewGuid().ToString("N"), Name = name, OwnerId = host.Id, OwnerName = host.Name,
                    Region = region, CurrentMemberCount = 1 + crew.Length,
                },
            };
            Lobbies.Add(l);
            return l;
        }

        /// <summary>The lobby screen's search: every lobby found, and a row for each but your own.</summary>
        internal static void Search(GUI_ServerBrowser b)
        {
            OnSearch?.Invoke();
            b.m_Data.m_Items.Clear();
            for (int i = 0; i < b.m_EntryList.Count; i++) Object.Destroy(b.m_EntryList[i].gameObject);
            b.m_EntryList.Clear();
            foreach (var l in Lobbies)
            {
                b.m_Data.m_Items.Add(l.Session);
                if (l.Session.Id == Session.m_SessionId.Value) continue;
                var row = Make<GUI_ServerListEntry>("ServerListEntry", b);
                row.m_SessionListItem = l.Session;
                row.m_RegionName = Text("Region", row, l.Session.Region);
                row.m_ShipTypeName = Text("Ship", row, l.Ship);
                row.m_ServerStatus = Text("Status", row, l.Status);
                b.m_EntryList.Add(row);
            }
        }

        private static void Begin(string id, string name, bool server, Crewmate owner, Crewmate[] crew)
        {
            End();
            var s = Session;
            s.m_SessionId.Value = id;
            s.m_SessionName.Value = name;
            s.m_IsServer.Value = server;
            s.m_IsClient.Value = !server;
            s.m_ChallengeRating.Value = 0;
            var nm = NetworkManager.Singleton;
            nm.IsListening = nm.IsClient = true;
            nm.IsServer = nm.IsHost = server;
            MainMenu.m_MenuBlackboardData.m_IsMainMenu.Value = false;
            MainMenu.gameObject.SetActive(false);
            Browser.Close(true);

            _chat = Make<TextChatManager>("TextChatManager", null);
            _chat.gameObject.AddComponent<NetworkObject>();
            _chat.m_LogEntryType = _chatType;
            _chat.m_NetworkSessionData = s;
            _chat.m_ChatGUI = Make<TextChatGUI>("TextChatGUI", gameGUI.GUI.transform);
            _chat.m_ChatGUI.m_InputField = Make<TMP_InputField>("InputField", _chat.m_ChatGUI);
            _chat.m_ChatGUI.m_InputField.textComponent = Make<TMP_Text>("Text", _chat.m_ChatGUI.m_InputField);
            TextChatManager.m_Instance.Value = _chat;

            _hangar.gameObject.SetActive(true);
            Arrive(new Crewmate(LocalName, LocalLevel, LocalId));
            if (owner != null) Arrive(owner);
            s.m_SessionOwnerOnlineUser.Value = s.m_SessionMembers[s.m_SessionMembers.Count - 1];
            foreach (var c in crew) Arrive(c);
            MenuInput(false);
        }

        private static void End()
        {
            if (!InSession) return;
            if (_bar) Object.Destroy(_bar.gameObject);
            if (Session.m_IsServer.Value && Session.m_IsSessionPublic.Value) MakePrivate();
            var members = Session.m_SessionMembers;
            if (_current != null) _current.Session.CurrentMemberCount = members.Count - 1;
            _current = null;
            while (members.Count > 0) Depart(members[0].Id);
            var s = Session;
            s.m_SessionOwnerOnlineUser.Value = null;
            s.m_IsServer.Value = s.m_IsClient.Value = s.m_IsSessionPublic.Value = false;
            s.m_SessionId.Value = s.m_SessionName.Value = null;
            Object.Destroy(_chat.gameObject);
            _chat = null;
            TextChatManager.m_Instance.Value = null;
            var nm = NetworkManager.Singleton;
            nm.IsListening = nm.IsClient = nm.IsServer = nm.IsHost = false;
            PlayerHandler.GetPlayerHandler.localPlayerController = null;
            _hangar.gameObject.SetActive(false);
            if (EscMenu.IsOpen) CloseEscMenu();
        }

        // The crew changed: the hangar's crew display and the listing's head count follow.
        private static void Crewed()
        {
            var group = _hangar.m_CrewDisplay.GetComponent<GUI_PlayerGroup>();
            for (int i = 0; i < group.m_Members.Count; i++) Object.Destroy(group.m_Members[i].gameObject);
            group.m_Members.Clear();
            var members = Session.m_SessionMembers;
            for (int i = 0; i < members.Count; i++)
            {
                var m = Make<GUI_PlayerGroupMember>("Member", group);
                m.m_PlayerName = Text("Name", m, members[i].DisplayName);
                group.m_Members.Add(m);
            }
            _hangar.m_CrewDisplay.SetActive(members.Count > 1);
            _hangar.m_InvitePrompt.SetActive(members.Count < 4);
            _hangar.m_PlayerStats.m_CurrentLevel = LocalLevel;
            Count();
        }

        private static void Count()
        {
            if (_current != null && InSession) _current.Session.CurrentMemberCount = Session.m_SessionMembers.Count;
        }

        private static void Post(GameSessionLogEntryType type, string text)
        {
            var entry = new GameSessionLogEntry { m_LogentryType = type, m_LogText = text };
            Log.Add(entry);
            Make<GameSessionLogEntryGUILabel>("LogEntry", _chat != null ? _chat.m_ChatGUI : null).Initialize(entry);
        }

        private static T Make<T>(string name, Component parent) where T : Component, new()
            => Go(name, parent).AddComponent<T>();

        private static GameObject Go(string name, Component parent)
        {
            var go = new GameObject(name);
            go.transform.parent = parent != null ? parent.transform : _root.transform;
            return go;
        }

        private static TMP_Text Text(string name, Component parent, string text)
        {
            var t = Make<TMP_Text>(name, parent);
            t.text = text;
            return t;
        }
    }
}
