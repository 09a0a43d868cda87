/*
 * Publishes the local host's crew roster and level band as lobby attributes, and answers lookups
 * of the crew and band stored per lobby. Install resolves the EOS exports it calls, builds the
 * attribute keys as unmanaged UTF-8 strings and attaches three native hooks. The two
 * session-modification hooks only record the lobby name, then pass the call through unchanged.
 * PublishTick is driven with a time in seconds and publishes only when the combined crew, level
 * and name text differs from the last accepted one. UpdateFinished runs as the native completion
 * callback. For and LevelsFor read the tables under Lock, trying the session id before the host
 * id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using MelonLoader.NativeUtils;
using MelonLoader;

namespace V2T;

/// <summary>
/// Crew display on the server browser.  The game publishes only the host's
/// own character for a lobby, so this carries the rest of the crew (and the
/// host's level band) as Epic Online Services session attributes: V2T,
/// V2TL and V2TC1..V2TC16.  The hooks on the session modification calls note
/// the lobby name the game publishes; the copy hook on search results reads
/// the attributes back for the browser.
/// </summary>
internal static partial class CrewShare
{
    private const string EosDll = "EOSSDK-Win64-Shipping.dll";
    /// <summary>
    /// Crew slot count: _keys holds Slots + 1 pointers, and CrewValues returns exactly Slots
    /// entries, padding with "-".
    /// </summary>
    public const int Slots = 16;
    private const string KeyPrefix = "V2TC";

    /// <summary>
    /// Value-type tag that ReadAttribute treats as a string; any other tag reads back as "1".
    /// </summary>
    private const int AtString = 3;
    private const int Advertise = 1;
    /// <summary>
    /// EOS result code compared in ReadAttribute and UpdateFinished.
    /// </summary>
    private const int Success = 0;

    /// <summary>
    /// One signature serves both the create and update modification hooks; NoteSessionName reads
    /// the options pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ModFn(nint sessions, nint options, nint outHandle);
    // EOS's exported functions are cdecl.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UpdateSessionFn(nint sessions, ref VersionAndPointer options, nint clientData, nint callback);
    /// <summary>
    /// Completion callback whose info block starts with the result code that UpdateFinished reads.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UpdateCallback(nint info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AddAttributeFn(nint mod, ref AddAttributeOptions options);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CopyResultFn(nint search, nint options, nint outDetails);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReleaseFn(nint handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CopyInfoFn(nint details, ref VersionOnly options, out nint info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CopyAttrFn(nint details, ref VersionAndPointer options, out nint attr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PuidToStringFn(nint puid, StringBuilder buffer, ref int length);

    private static NativeHook<ModFn>? _createModHook, _updateModHook;
    private static NativeHook<CopyResultFn>? _copyResultHook;
    /// <summary>
    /// Detour delegates are kept in static fields so the garbage collector cannot reclaim them
    /// while native code calls their function pointers.
    /// </summary>
    private static ModFn? _createModDetour, _updateModDetour;
    private static CopyResultFn? _copyResultDetour;
    /// <summary>
    /// Pointer for OnUpdated, built once in Install; the static readonly field keeps that delegate
    /// alive.
    /// </summary>
    private static nint _onUpdatedPtr;
    private static UpdateSessionFn? _updateSession;
    private static AddAttributeFn? _addAttribute;
    private static ReleaseFn? _modRelease, _infoRelease, _attrRelease;
    private static CopyInfoFn? _copyInfo;
    private static CopyAttrFn? _copyAttr;
    private static PuidToStringFn? _puidToString;

    /// <summary>
    /// Guards the four lookup dictionaries; For and LevelsFor read them only while holding it.
    /// </summary>
    private static readonly object Lock = new();
    // Keyed by both the session id and the host id.
    private static readonly Dictionary<string, List<CrewMember>> BySession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fallback table, consulted only when the session id is empty or unknown.
    /// </summary>
    private static readonly Dictionary<string, List<CrewMember>> ByHost = new(StringComparer.OrdinalIgnoreCase);
    // The lobby's declared level band, same two keys.  A lobby without one
    // is simply absent.
    private static readonly Dictionary<string, (int min, int max)> LevelsBySession = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (int min, int max)> LevelsByHost = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Combined text of the last publish that was accepted; cleared when we are not host or EOS
    /// rejects an update, so the next tick sends again even if nothing changed.
    /// </summary>
    private static string _published = "";

    private static nint _levelKey;

    // API versions; replaced by the SDK's own constants at install.
    private static int _infoStructApi = 1, _infoApi = 1, _attrByKeyApi = 1, _attrDataApi = 1, _addApi = 1, _updApi = 1, _updModApi = 1;
    /// <summary>
    /// Built here in Install, or later in PublishTick once NativeEos.NameKey becomes non-empty.
    /// </summary>
    private static nint _nameKey;
    /// <summary>
    /// Last non-empty lobby name seen in the hooks; PublishTick sends nothing until it is set.
    /// </summary>
    private static string? _sessionName;
    // Attribute keys: [0] is V2T, [1..Slots] the crew slots.
    private static readonly nint[] _keys = new nint[Slots + 1];
    private static bool _installed, _gaveUp, _warnedRead, _warnedPublish, _loggedRead, _loggedPublish;
    private static float _nextTry;
    private static float _nextPublish;
    /// <summary>
    /// PublishTick does its checks at most once every 3 s; _nextPublish spaces attempts 5 s apart,
    /// or 15 s after a rejected update.
    /// </summary>
    private static float _nextCheck;
    private static float _inFlightSince;

    private static string? _loggedLevels;
    /// <summary>
    /// Cleared by UpdateFinished, or by PublishTick once it has been set for more than 30 s since
    /// _inFlightSince.
    /// </summary>
    private static bool _inFlight;

    [DllImport("kernel32", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string name);

    /// <summary>The crew on the current lobby, in wire order; null when the lobby has none.</summary>
    public static List<CrewMember>? For(string? sessionId, string? hostId)
    {
        lock (Lock)
        {
            // The session id wins. For example, with an empty session id and a known host id, the
            // ByHost entry is returned; the caller gets the stored list instance itself.
            if (!string.IsNullOrEmpty(sessionId) && BySession.TryGetValue(sessionId, out var byId)) return byId;
            if (!string.IsNullOrEmpty(hostId) && ByHost.TryGetValue(hostId, out var byHost)) return byHost;
            return null;
        }
    }

    /// <summary>The tail of an account id as the crew codec uses it.</summary>
    public static string Tail(string? epicId) => CrewCodec.Tail(epicId);

    // Level band by the same keys the crew uses.
    public static bool LevelsFor(string? sessionId, string? hostId, out int min, out int max)
    {
        // Zeroed first so a false result leaves min and max at 0.
        min = max = 0;
        lock (Lock)
        {
            // && binds tighter than ||, so a session hit short-circuits; b is reused by the host
            // lookup.
            if (!string.IsNullOrEmpty(sessionId) && LevelsBySession.TryGetValue(sessionId, out var b)
                || !string.IsNullOrEmpty(hostId) && LevelsByHost.TryGetValue(hostId, out b))
            { min = b.min; max = b.max; return true; }
        }
        return false;
    }

    /// <summary>
    /// Throws with the export's name, so Install stops at the first missing export.
    /// </summary>
    private static nint Proc(nint eos, string name)
    {
        var p = GetProcAddress(eos, name);
        if (p == IntPtr.Zero) throw new Exception(name + " is missing");
        return p;
    }

    private static T Fn<T>(nint eos, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Proc(eos, name));

    private static void Install(nint eos)
    {
        // Every structure's ApiVersion comes from the SDK's own generated constant.
        try { _updModApi = Il2CppEpic.OnlineServices.Sessions.SessionsInterface.UPDATESESSIONMODIFICATION_API_LATEST; } catch { }
        // Each read has its own try, so one unavailable constant leaves only that version at its
        // default of 1.
        try { _updApi = Il2CppEpic.OnlineServices.Sessions.SessionsInterface.UPDATESESSION_API_LATEST; } catch { }
        try { _addApi = Il2CppEpic.OnlineServices.Sessions.SessionsInterface.SESSIONMODIFICATION_ADDATTRIBUTE_API_LATEST; } catch { }
        try { _attrDataApi = Il2CppEpic.OnlineServices.Sessions.SessionsInterface.SESSIONATTRIBUTEDATA_API_LATEST; } catch { }
        try { _infoApi = Il2CppEpic.OnlineServices.Sessions.SessionsInterface.SESSIONDETAILS_COPYINFO_API_LATEST; } catch { }
        try { _infoStructApi = Il2CppEpic.OnlineServices.Sessions.SessionsInterface.SESSIONDETAILS_INFO_API_LATEST; } catch { }
        try { _attrByKeyApi = Il2CppEpic.OnlineServices.Sessions.SessionsInterface.SESSIONDETAILS_COPYSESSIONATTRIBUTEBYKEY_API_LATEST; } catch { }

        // All these lookups run before any hook is attached, so a missing export here leaves no
        // hook in place.
        _updateSession = Fn<UpdateSessionFn>(eos, "EOS_Sessions_UpdateSession");
        _addAttribute = Fn<AddAttributeFn>(eos, "EOS_SessionModification_AddAttribute");
        _modRelease = Fn<ReleaseFn>(eos, "EOS_SessionModification_Release");
        _copyInfo = Fn<CopyInfoFn>(eos, "EOS_SessionDetails_CopyInfo");
        _infoRelease = Fn<ReleaseFn>(eos, "EOS_SessionDetails_Info_Release");
        _copyAttr = Fn<CopyAttrFn>(eos, "EOS_SessionDetails_CopySessionAttributeByKey");
        _attrRelease = Fn<ReleaseFn>(eos, "EOS_SessionDetails_Attribute_Release");
        _puidToString = Fn<PuidToStringFn>(eos, "EOS_ProductUserId_ToString");
        _onUpdatedPtr = Marshal.GetFunctionPointerForDelegate(OnUpdated);

        // Keys are built once as unmanaged UTF-8 so native option structures can point at them
        // directly.
        _keys[0] = Utf8("V2T");
        _levelKey = Utf8("V2TL");
        if (NativeEos.NameKey.Length > 0) _nameKey = Utf8(NativeEos.NameKey);
        // For example, n = 1 gives "V2TC1" and n = 16 gives "V2TC16".
        for (int n = 1; n <= Slots; n++) _keys[n] = Utf8(KeyPrefix + n);

        // The detour is stored before its pointer is taken, so the delegate stays reachable for as
        // long as the hook is live.
        _createModDetour = CreateModDetour;
        _createModHook = new NativeHook<ModFn>(Proc(eos, "EOS_Sessions_CreateSessionModification"),
            Marshal.GetFunctionPointerForDelegate(_createModDetour));
        _createModHook.Attach();

        _updateModDetour = UpdateModDetour;
        _updateModHook = new NativeHook<ModFn>(Proc(eos, "EOS_Sessions_UpdateSessionModification"),
            Marshal.GetFunctionPointerForDelegate(_updateModDetour));
        _updateModHook.Attach();
        _copyResultDetour = CopyResultDetour;
        _copyResultHook = new NativeHook<CopyResultFn>(Proc(eos, "EOS_SessionSearch_CopySearchResultByIndex"),
            Marshal.GetFunctionPointerForDelegate(_copyResultDetour));
        _copyResultHook.Attach();
        // Set only after all three hooks attach; an exception earlier leaves it false.
        _installed = true;
        if (Prefs.Verbose.Value) MelonLogger.Msg("[browser] lobby crew hooks ready");
    }

    /// <summary>
    /// Allocates the byte count plus one and writes the NUL terminator. For example, "V2T" takes 4
    /// bytes, and null becomes a single zero byte; the caller owns the HGlobal block.
    /// </summary>
    private static nint Utf8(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s ?? "");
        var p = Marshal.AllocHGlobal(bytes.Length + 1);
        Marshal.Copy(bytes, 0, p, bytes.Length);
        Marshal.WriteByte(p, bytes.Length, 0);
        return p;
    }

    /// <summary>The lobby name the game publishes: +0x08 of the create/update options.</summary>
    private static void NoteSessionName(nint options)
    {
        try
        {
            // Null options, a null pointer or an empty name keep the previous name, and the catch
            // keeps a bad read from breaking the game's own call.
            if (options == IntPtr.Zero) return;
            var ptr = Marshal.ReadIntPtr(options, 0x08);
            if (ptr == IntPtr.Zero) return;
            var name = Marshal.PtrToStringUTF8(ptr);
            if (!string.IsNullOrEmpty(name)) _sessionName = name;
        }
        catch { }
    }

    private static int CreateModDetour(nint sessions, nint options, nint outHandle)
    {
        NoteSessionName(options);
        // The game's arguments and result pass through untouched; only the name is noted.
        return _createModHook!.Trampoline(sessions, options, outHandle);
    }

    private static int UpdateModDetour(nint sessions, nint options, nint outHandle)
    {
        NoteSessionName(options);
        return _updateModHook!.Trampoline(sessions, options, outHandle);
    }

    private static void PublishTick(float now)
    {
        if (now < _nextCheck) return;
        // Set before the other checks, so even with MarkMyLobby off this work runs at most every 3
        // s.
        _nextCheck = now + 3.0f;
        if (!Prefs.MarkMyLobby.Value) return;
        // An update with no completion for over 30 s is treated as lost.
        if (_inFlight && now - _inFlightSince > 30f) _inFlight = false;
        if (_inFlight || now < _nextPublish || string.IsNullOrEmpty(_sessionName)) return;
        // In a lobby whose host is someone else there is nothing to publish.
        if (!VoicePeers.WeAreHost())
        {
            // Cleared so that becoming host later publishes again, even with the same values.
            _published = "";
            return;
        }

        // Crew values only when crew sharing is on; the level band is published either way.
        string[]? values = null;
        if (Prefs.ShareCrew.Value)
        {
            values = CrewValues();
            // Roster not ready; _nextPublish is left unchanged, so this is retried at the next 3 s
            // check.
            if (values == null) return;
        }
        var lv = BrowserModel.LevelWire(Prefs.HostLevelMin.Value, Prefs.HostLevelMax.Value);
        var bare = NativeEos.LastBareName;
        if (_nameKey == IntPtr.Zero && NativeEos.NameKey.Length > 0) _nameKey = Utf8(NativeEos.NameKey);
        // Without crew sharing this is "-\n" + band + "\n" + name; with it, the 16 slot values
        // joined by "\n" come first.
        var combined = (values != null ? string.Join("\n", values) : "-") + "\n" + lv + "\n" + bare;
        if (combined == _published) return;

        // Set before calling Publish, so a failed attempt also waits 5 s.
        _nextPublish = now + 5f;
        if (Publish(values, lv, bare)) _published = combined;
    }

    private static string[]? CrewValues()
    {
        var members = ChatBridge.SessionMembers();
        if (members == null || members.Count == 0) return null;   // not ready — don't publish an empty crew

        // Own entry first, the rest in roster order, vacant slots "-".
        var self = VoicePeers.LocalKey;
        var ordered = new List<(string id, string name)>();
        if (!string.IsNullOrEmpty(self))
            foreach (var m in members) if (string.Equals(m.Id, self, StringComparison.OrdinalIgnoreCase)) ordered.Add(m);
        foreach (var m in members)
            if (string.IsNullOrEmpty(self) || !string.Equals(m.Id, self, StringComparison.OrdinalIgnoreCase)) ordered.Add(m);
        var values = new string[Slots];
        for (int n = 0; n < Slots; n++)
        {
            // Members past Slots are dropped; with 3 members, slots 3 to 15 hold "-".
            if (n >= ordered.Count) { values[n] = "-"; continue; }  // never empty
            var name = (ordered[n].name ?? "").Trim();
            PlayerLevels.TryGet(name, out int cachedLevel);
            values[n] = CrewCodec.Format(cachedLevel, ordered[n].id, name);
        }
        return values;
    }

    private static void UpdateFinished(nint info)
    {
        _inFlight = false;
        try
        {
            // A null info counts as result -1, so it is handled as a rejection.
            int r = info == IntPtr.Zero ? -1 : Marshal.ReadInt32(info);
            if (r != Success)
            {
                // Not taken: publish again later.
                _published = "";
                // No tick time reaches this callback, so it reads Unity's unscaled clock directly.
                _nextPublish = UnityEngine.Time.unscaledTime + 15f;
                Warn("Epic did not take the crew update (result " + r + ")");
            }
        }
        catch { }
    }

    private static void Warn(string what)
    {
        // Once, unless Verbose is on.
        if (_warnedPublish && !Prefs.Verbose.Value) return;
        _warnedPublish = true;
        MelonLogger.Warning("[browser] " + what);
    }

    private static readonly UpdateCallback OnUpdated = UpdateFinished;

    /// <summary>
    /// Reads one lobby attribute through the copy/release pair: null when the
    /// lobby does not carry the key, "1" when the value is not a string.
    /// </summary>
    private static string? ReadAttribute(nint details, nint key, out bool present)
    {
        // A failed copy or a null attribute returns null with present false; any copied attribute
        // sets present, even one with an empty value.
        present = false;
        var options = new VersionAndPointer { ApiVersion = _attrByKeyApi, Pointer = key };
        if (_copyAttr!(details, ref options, out var attr) != Success || attr == IntPtr.Zero) return null;
        present = true;
        // Release sits in finally, so the copied attribute is freed even when reading it throws.
        try
        {
            // Offset 0x08 of the copied attribute holds the pointer to its AttributeData.
            var data = Marshal.ReadIntPtr(attr, 0x08);
            if (data == IntPtr.Zero) return "";   // an attribute with no data, not an absent one
            var a = Marshal.PtrToStructure<AttributeData>(data);
            if (a.ValueType != AtString) return "1";
            return a.AsUtf8 == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(a.AsUtf8) ?? "";
        }
        finally { _attrRelease!(attr); }
    }

    /// <summary>
    /// The int at 0x00 is followed by 4 bytes of padding, so the pointer sits 8-byte aligned at
    /// 0x08.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct AddAttributeOptions
    {
        [FieldOffset(0x00)] public int ApiVersion;
        [FieldOffset(0x08)] public nint SessionAttribute;
        [FieldOffset(0x10)] public int AdvertisementType;
    }

    /// <summary>
    /// The 8 bytes at 0x10 are read as a UTF-8 pointer, but only when ValueType equals AtString.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct AttributeData
    {
        [FieldOffset(0x00)] public int ApiVersion;
        [FieldOffset(0x08)] public nint Key;
        [FieldOffset(0x10)] public nint AsUtf8;
        [FieldOffset(0x18)] public int ValueType;
    }

    /// <summary>
    /// Shared layout for the update-session options and the attribute-by-key lookup options.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct VersionAndPointer
    {
        [FieldOffset(0x00)] public int ApiVersion;
        [FieldOffset(0x08)] public nint Pointer;
    }

    private struct VersionOnly
    {
        public int ApiVersion;
    }
}
