// Stand-in for the game's own IL2CPP types in Il2CppKeepsake: the chat manager and its log lines,
// the lobby screen (GUI_ServerBrowser) with its rows, and the hangar and mission HUD pieces the mod
// reads. Fields the mod reads are public fields; the host (GameWorld) fills them. Chat, joining and
// the lobby screen's actions do what the game does, through GameWorld.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppKeepsake.Framework.Networking.Data;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using Il2CppKeepsake.HyperSpace.Online.Util;
using Il2CppTMPro;
using Il2CppUniRx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace Il2CppKeepsake
{
    // ---- chat and the session log ----

    public class TextChatManager : NetworkBehaviour
    {
        public static ReactiveProperty<TextChatManager> m_Instance = new();

        public GameSessionLogEntryType m_LogEntryType;
        public NetworkSessionData m_NetworkSessionData;
        public TextChatGUI m_ChatGUI;

        public bool HasInvokedSafeStart { get; set; } = true;
        public bool IsNetworkReady { get; set; } = true;

        /// <summary>The line goes to every client's log as the local player's.</summary>
        public void SendMessageServerRpc(string message, ServerRpcParams serverRpcParams = default)
            => Il2Cpp.GameWorld.Say(Il2Cpp.GameWorld.LocalName, message);
    }

    public class TextChatGUI : MonoBehaviour
    {
        public TMP_InputField m_InputField;
        public bool ChatEnabled { get; private set; }

        /// <summary>Opens or closes the chat; while it is open its input field has the keyboard.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetChatEnabled(bool active) { ChatEnabled = active; m_InputField.isFocused = active; }
    }

    /// <summary>A kind of log line (chat, information, death ...). A wrapper made from a pointer
    /// reads and writes the object that pointer belongs to, as IL2CPP wrappers do.</summary>
    public class GameSessionLogEntryType : Il2CppSystem.Object
    {
        private string _name;
        private Color _color;
        private float _lifeTime;

        public GameSessionLogEntryType() { }
        public GameSessionLogEntryType(IntPtr pointer) : base(pointer) { }

        private GameSessionLogEntryType Own => FromPointer(Pointer) as GameSessionLogEntryType ?? this;

        public string name { get => Own._name; set => Own._name = value; }
        public Color m_Color { get => Own._color; set => Own._color = value; }
        public float m_LifeTime { get => Own._lifeTime; set => Own._lifeTime = value; }
    }

    public class GameSessionLogEntry : Il2CppSystem.Object
    {
        public GameSessionLogEntryType m_LogentryType;
        public string m_LogText;
    }

    /// <summary>One line on the game's chat display; Alpha is how visible it is.</summary>
    public class GameSessionLogEntryGUILabel : MonoBehaviour
    {
        public GameSessionLogEntry Entry { get; private set; }
        public float Alpha { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(GameSessionLogEntry entry)
        {
            Entry = entry;
            SetAlpha(1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAlpha(float alpha) { Alpha = alpha; }
    }

    // ---- the lobby screen ----

    public class GUI_ServerBrowserTab : MonoBehaviour { }

    public class ServerBrowserData : Il2CppSystem.Object
    {
        public ReactiveCollection<IOnlineSession> m_Items = new();
    }

    public class OnlineSessionData : Il2CppSystem.Object
    {
        public StringReactiveProperty m_LobbyPassword = new();
    }

    public class GUI_ServerBrowser : MonoBehaviour
    {
        public GameObject m_MakeLobbyPrivateButton;
        public GameObject m_MakeLobbyPublicButton;
        public GameObject m_StartPublicLobbyButton;
        public GameObject m_UpdateLobbySettingsButton;
        public GUI_ServerBrowserTab m_HostLobbyTab;
        public GUI_ServerBrowserTab m_JoinLobbyTab;
        public GUI_ServerBrowserTab m_UpdateLobbyTab;
        public Il2CppList.List<GUI_ServerListEntry> m_EntryList = new();
        public Il2Cpp.MenuBlackboardData m_MenuBlackboardData;
        public NetworkSessionData m_NetworkSessionData;
        public OnlineSessionData m_OnlineSessionData;
        public ServerBrowserData m_Data = new();
        public TMP_InputField m_LobbyNameText;
        public TMP_InputField m_LobbyPasswordText;
        public Toggle m_LobbyRegionAuto;

        public bool IsOpen { get; private set; }
        public GUI_ServerBrowserTab CurrentlySelectedTab { get; private set; }
        public bool InputEventsSubscribed { get; private set; } = true;

        /// <summary>What the menus' "server browser" buttons do: shown on the lobby list, searched.</summary>
        public void Open()
        {
            IsOpen = true;
            gameObject.SetActive(true);
            CurrentlySelectedTab = m_JoinLobbyTab;
            RefreshList();
        }

        public void Close(bool instant)
        {
            IsOpen = false;
            gameObject.SetActive(false);
        }

        public void Input_CloseServerBrowser() => Close(false);

        /// <summary>The list, then your lobby's tab (the update tab while you host a public one).</summary>
        public void Handle_NextTab()
        {
            bool hosting = m_NetworkSessionData.m_IsServer.Value && m_NetworkSessionData.m_IsSessionPublic.Value;
            CurrentlySelectedTab = CurrentlySelectedTab != m_JoinLobbyTab ? m_JoinLobbyTab
                : hosting ? m_UpdateLobbyTab : m_HostLobbyTab;
        }

        public void SubscribeToInputEvents() { InputEventsSubscribed = true; }
        public void UnsubscribeToInputEvents() { InputEventsSubscribed = false; }

        public void StartLobby() => Il2Cpp.GameWorld.Publish(m_LobbyNameText.text, m_LobbyPasswordText.text, Il2Cpp.GameSettings.Get.CurrentRegion);
        public void UpdateLobbySettings() => StartLobby();
        public void MakeLobbyPrivate() => Il2Cpp.GameWorld.MakePrivate();
        public void RefreshList() => Il2Cpp.GameWorld.Search(this);
    }

    public class GUI_ServerListEntry : MonoBehaviour
    {
        public static int ThreatColorID = Shader.PropertyToID("_ThreatColor");

        public IOnlineSession m_SessionListItem;
        public Material m_ChallengeRatingIconMaterial;
        public TMP_Text m_RegionName;
        public TMP_Text m_ServerStatus;
        public TMP_Text m_ShipTypeName;

        public bool IsFull
        {
            get
            {
                var s = m_SessionListItem.TryCast<EpicSession>();
                return s != null && s.CurrentMemberCount >= s.MaxMemberCount;
            }
        }

        public void Join() => Il2Cpp.GameWorld.AskJoin(m_SessionListItem.TryCast<EpicSession>());
    }

    // ---- hangar HUD ----

    public class GUI_LobbyHandler : MonoBehaviour
    {
        public GameObject m_CrewDisplay;
        public GameObject m_InvitePrompt;
        public GUI_PlayerStatusBarLobby m_PlayerStats;
    }

    public class GUI_PlayerGroup : MonoBehaviour
    {
        public Il2CppList.List<GUI_PlayerGroupMember> m_Members = new();
    }

    public class GUI_PlayerGroupMember : MonoBehaviour
    {
        public static int IsReady = Shader.PropertyToID("_IsReady");
        public Material m_MaterialInstance;
        public TMP_Text m_PlayerName;
    }

    public class GUI_PlayerStatusBarLobby : MonoBehaviour
    {
        public static int IsReady = Shader.PropertyToID("_IsReady");
        public bool m_HasSelectedMission;
        public GameObject m_NotReadyGlow;
        public GameObject m_ReadyUpButton;
        public Image m_ExperienceProgressBar;
        public int m_CurrentLevel;
        public Material m_ReadyMaterialInstance;
        public TMP_Text m_Experience;
        public TMP_Text m_RankNumberText;
        public TMP_Text m_RankText;
        public TMP_Text m_ReadyText;
    }

    public class GUI_PlayerWallet : MonoBehaviour
    {
        public Il2CppReferenceArray<GUI_PlayerWalletStack> m_Stacks;
    }

    public class GUI_PlayerWalletStack : MonoBehaviour
    {
        public CanvasGroup m_MainCanvasGroup;
        public Image m_IconImage;
        public ScriptableObject m_Currency;
        public TMP_Text m_CurrencyAmountText;
    }

    public class GUI_Toggler : MonoBehaviour
    {
        public CanvasGroup m_CanvasGroup;
    }

    // ---- mission HUD and players ----

    public class HealthComponentBlackboardData : Il2CppSystem.Object
    {
        public FloatReactiveProperty m_Health = new();
        public FloatReactiveProperty m_Shield = new();
        public NetworkReactiveProperty<float> m_CurrentMaxHealth = new();
        public NetworkReactiveProperty<float> m_CurrentMaxShield = new();
    }

    public class PlayerCharacterBlackboardData : Il2CppSystem.Object
    {
        public NetworkReactiveProperty<bool> m_IsBeingRevived = new();
        public NetworkReactiveProperty<bool> m_IsDefeated = new();
        public NetworkReactiveProperty<bool> m_IsDowned = new();
        public NetworkReactiveProperty<bool> m_IsInValidJumpSeat = new();
    }

    public class GUI_PlayerStatusBar_Health : MonoBehaviour
    {
        public bool m_IsDefeated;
        public bool m_IsDowned;
        public HealthComponentBlackboardData m_HealthBlackboardData;
    }

    public class GUI_PlayerStatusBar_StatusEffects : MonoBehaviour { }

    public class HUDIconStandard_PlayerIcon : MonoBehaviour
    {
        public Image m_IconImage;
        public TMP_Text m_PlayerNameText;
    }

    public class Interactable_Hold : MonoBehaviour
    {
        public static float DefaultHoldTime = 3f;
    }

    public class ReviveInteractionTrigger : Interactable_Hold
    {
        public Il2Cpp.PlayerController m_PlayerController;
        public float HoldTime { get; set; }
    }

    public class PlayerLevelRank : Il2CppSystem.Object
    {
        public int m_AugmentationCapacity;
        public int m_RankStartLevel;
        public Material m_RankIcon;
    }

    public class ProgressionValueSheet : ScriptableObject
    {
        public int m_MaxPlayerLevel;
        public Il2CppList.List<PlayerLevelRank> m_PlayerLevelRanks = new();
    }
}

namespace Il2CppKeepsake.Data
{
    public class PlayerData : Il2CppSystem.Object
    {
        public NetworkReactiveProperty<int> m_Level = new();
    }
}

namespace Il2CppKeepsake.Framework.Networking.Data
{
    /// <summary>A networked value; the mod reads it boxed, through the interface method's interop name.</summary>
    public class NetworkReactiveProperty<T> : Il2CppSystem.Object
    {
        public T m_InternalValue;

        public NetworkReactiveProperty() { }
        public NetworkReactiveProperty(T value) { m_InternalValue = value; }

        public Il2CppSystem.Object Keepsake_Framework_Networking_Data_INetworkVariableBoxedValue_GetBoxedValue()
            => new Il2CppSystem.Boxed(m_InternalValue);
    }

    /// <summary>The session this client is in: who, whose, and how it is listed.</summary>
    public class NetworkSessionData : Il2CppSystem.Object
    {
        public BoolReactiveProperty m_IsClient = new();
        public BoolReactiveProperty m_IsServer = new();
        public BoolReactiveProperty m_IsSessionPublic = new();
        public IntReactiveProperty m_ChallengeRating = new();
        public Il2CppSystem.Collections.Generic.List<IOnlineUser> m_SessionMembers = new();
        public ReactiveProperty<IOnlineUser> m_SessionOwnerOnlineUser = new();
        public StringReactiveProperty m_SessionId = new();
        public StringReactiveProperty m_SessionName = new();
    }
}

namespace Il2CppKeepsake.PlayerGroupBar
{
    public class GUI_PlayerGroupBar_Controller : MonoBehaviour
    {
        public bool m_IsLobby;
        public Il2CppSystem.Collections.Generic.List<GUI_PlayerGroupBar_Slot> m_PlayerSlots = new();
    }

    public class GUI_PlayerGroupBar_Slot : MonoBehaviour
    {
        public GameObject m_NotSeatedWarningGroup;
        public HealthComponentBlackboardData m_HealthBlackboard;
        public PlayerCharacterBlackboardData m_PlayerBlackboard;
        public ReactiveProperty<Il2Cpp.PlayerController> m_PlayerController = new();
        public TMP_Text m_CharacterName;
        public TMP_Text m_Occupation;
    }
}

namespace Il2CppKeepsake.PlayerStatusBar
{
    public class GUI_PlayerStatusBar_LocationText : MonoBehaviour
    {
        public TMP_Text m_LocationText;
    }

    public class GUI_PlayerStatusBar_Name : MonoBehaviour
    {
        public TMP_Text m_PlayerName;
    }

    public class GUI_PlayerStatusBar_Stamina : MonoBehaviour { }
}

namespace Il2CppKeepsake.NetworkedTimer
{
    /// <summary>Running timers (a downed player's bleed-out) by the object they run on; seconds left.</summary>
    public static class NetworkedTimerManager
    {
        public static readonly System.Collections.Generic.Dictionary<NetworkObject, float> Remaining = new();

        public static bool GetRemainingTime(NetworkObjectReference reference, out bool running, out float remaining)
        {
            remaining = 0f;
            running = reference.Object != null && Remaining.TryGetValue(reference.Object, out remaining);
            return running;
        }
    }
}

namespace Il2CppKeepsake.Modal
{
    public class ModalRequest : Il2CppSystem.Object
    {
        public string m_Title;
        public string m_Message;
        public bool m_HasInputField;
        public Il2CppSystem.Object m_ContentPrefabs;
        public Il2CppSystem.Collections.Generic.List<ModalButton> m_Buttons = new();
    }

    public class ModalButton : Il2CppSystem.Object
    {
        public string m_Label;
        public Il2CppKeepsake.HyperSpace.NewInputSystem.InputManager.InputKeys m_InputKey;
    }

    public class GUI_Modal : MonoBehaviour
    {
        public TMP_InputField m_InputField;
    }

    public static class ModalManager
    {
        public static bool ModalVisible { get; set; }
        public static ModalRequest CurrentModal { get; set; }
        public static GUI_Modal View { get; private set; }

        /// <summary>The game asks: its modal view shows the request, and a press of one of its buttons
        /// closes it, then does that button's part.</summary>
        public static ModalRequest Show(string title, string message, bool input,
            params (string Label, Il2CppKeepsake.HyperSpace.NewInputSystem.InputManager.InputKeys Key, Action Act)[] buttons)
        {
            if (!View)
            {
                View = new GameObject("Modal").AddComponent<GUI_Modal>();
                View.m_InputField = new GameObject("InputField").AddComponent<TMP_InputField>();
                View.m_InputField.transform.parent = View.transform;
            }
            var olds = View.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < olds.Length; i++) UnityEngine.Object.Destroy(olds[i].gameObject);
            var req = new ModalRequest { m_Title = title, m_Message = message, m_HasInputField = input };
            View.m_InputField.text = "";
            View.m_InputField.gameObject.SetActive(input);
            foreach (var (label, key, act) in buttons)
            {
                req.m_Buttons.Add(new ModalButton { m_Label = label, m_InputKey = key });
                var b = new GameObject(label).AddComponent<Button>();
                b.transform.parent = View.transform;
                var t = new GameObject("Label").AddComponent<TMP_Text>();
                t.text = label;
                t.transform.parent = b.transform;
                b.onClick.AddListener(() =>
                {
                    if (CurrentModal != req) return;
                    ModalVisible = false;
                    CurrentModal = null;
                    act?.Invoke();
                });
            }
            CurrentModal = req;
            ModalVisible = true;
            return req;
        }
    }
}

// Imported by the mod, with nothing it uses in them.
namespace Il2CppKeepsake.Common { internal static class Imported { } }
namespace Il2CppKeepsake.Utilities { internal static class Imported { } }
namespace Il2CppKeepsake.Online.Epic { internal static class Imported { } }
namespace Il2CppKeepsake.Simulation.Data { internal static class Imported { } }
namespace Il2CppKeepsake.Framework.Networking.Logic { internal static class Imported { } }
namespace Il2CppKeepsake.HyperSpace.GameMode.Logic { internal static class Imported { } }
