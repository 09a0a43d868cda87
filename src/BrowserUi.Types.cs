/*
 * Declares nested types for the partial BrowserUi class: enums for layout items and field states,
 * a parameterless callback delegate, and two Harmony postfixes that record the main menu instance.
 * It also declares plain structs that carry column positions, list rows, wallet chips, crew card
 * state and host settings.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppKeepsake.Online.Epic;
using Il2CppKeepsake.Simulation.Data;
using Il2CppUniRx;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LogLevel = Il2CppEpic.OnlineServices.Logging.LogLevel;

namespace V2T;

internal static partial class BrowserUi
{
    internal enum LayoutItem { None, Chat, Crew, Own, Comms, Wallet }

    internal enum FieldLook
    {
        Talking, Live, Listening, Transcribing, Translating, Sent, NoAudio, Warning,
    }

    private delegate void Act();

    /// <summary>
    /// Both OnEnable and Show are hooked, so _menuInst is overwritten with the menu each time
    /// either method runs.
    /// </summary>
    [HarmonyPatch(typeof(Il2Cpp.GUI_MainMenu), "OnEnable")]
    private static class HookMenuEnable
    {
        /// <summary>
        /// __instance is the menu object that Harmony passes in. Storing it gives the rest of
        /// BrowserUi a reference to the live menu.
        /// </summary>
        private static void Postfix(Il2Cpp.GUI_MainMenu __instance) => _menuInst = __instance;
    }

    [HarmonyPatch(typeof(Il2Cpp.GUI_MainMenu), "Show")]
    private static class HookMenuShow
    {
        private static void Postfix(Il2Cpp.GUI_MainMenu __instance) => _menuInst = __instance;
    }

    private struct Cols
    {
        public float Lobby, Players, Mission, Jumps, Ship, Region, End;
    }

    private struct ListItem
    {
        public LobbyInfo Lobby;
        public string Header;
        public int Count;
        public Color Colour;
        public Ghost Gone;
        public float Size, Fade;
    }

    private struct WalletChip
    {
        public string Id;
        public string Text;
        public Color Colour;
        public Texture2D Icon;
        public Color IconTint;
        public bool Ingot;
    }

    /// <summary>
    /// Holds a snapshot of one crew member for drawing. The flags are independent booleans, and
    /// HasBleed and HasReady say whether the matching values apply.
    /// </summary>
    private struct CrewCard
    {
        public string Id;
        public string Name;
        public string Station;
        public int Level;
        public bool You, Host, HasReady, Ready;
        public bool Downed, Reviving, Defeated, NotSeated, InJumpSeat;
        public bool HasBleed;
        public float BleedLeft, BleedMax, BleedAt;
        public float ReviveStart, ReviveTime;
        public float Health, MaxHealth, Shield, MaxShield;
    }

    private struct HostView
    {
        public HostMode Mode;
        public string Name;
        public string Password;
        public bool Auto;
        public int Region;
    }
}
