/*
 * Rewrites the lobby name the game publishes through the native add-attribute call. The detour
 * strips any earlier marker and level tag, then adds the name back with the host's level tag and
 * the invisible marker. It also adds two more attributes: one flagging a V2T lobby and one
 * carrying the level range. Any other attribute, a disabled preference or a thrown exception falls
 * through to the original function.
 */
using System;
using System.Runtime.InteropServices;
using MelonLoader;

namespace V2T;

internal static partial class NativeEos
{
    /// The invisible tag a V2T lobby's name carries.
    public const string Marker = "\u200B\u2060\u200B";

    /// The name as published: the host's name, the level tag others can read, then the marker.
    public static string Tagged(string bare, int min, int max) =>
        BrowserModel.WithLevelTag(bare, BrowserModel.LevelTag(min, max), BrowserModel.LobbyNameMax) + Marker;

    /// When the game adds its lobby-name attribute: the name goes through tagged, with the V2T and
    /// V2TL attributes beside it. Every other attribute passes unchanged.
    static int AddAttributeDetour(IntPtr handle, IntPtr options)
    {
        try
        {
            var opt = Marshal.PtrToStructure<AddAttributeOptions>(options);
            var attr = Marshal.PtrToStructure<AttributeData>(opt.SessionAttribute);
            // Only a string attribute under the game's name key is rewritten; every other
            // attribute goes straight to the trampoline at the end.
            if (attr.ValueType == AtString && Marshal.PtrToStringUTF8(attr.Key) == _nameKey)
            {
                string name = Marshal.PtrToStringUTF8(attr.AsUtf8) ?? "";
                // Stripping the marker and any old tag first keeps a republished name from gaining
                // a second tag.
                LastBareName = BrowserModel.StripLevelTag(name.Replace(Marker, "")).TrimEnd();
                if (Prefs.MarkMyLobby.Value)
                {
                    int min = Prefs.HostLevelMin.Value, max = Prefs.HostLevelMax.Value;
                    string tagged = Tagged(LastBareName, min, max);
                    IntPtr nameUtf8 = Utf8(tagged), levelUtf8 = Utf8(BrowserModel.LevelWire(min, max));
                    try
                    {
                        var named = attr;
                        named.AsUtf8 = nameUtf8;
                        // The name is added from a copy of the attribute, so the game's struct in
                        // memory is left as it was; this call's result is what the game gets back.
                        int r = AddCopy(handle, opt, named);
                        // The two extra attributes are added with the Advertise type, whatever
                        // type the name itself had.
                        opt.AdvertisementType = Advertise;
                        int m = AddCopy(handle, opt, new AttributeData { ApiVersion = attr.ApiVersion, Key = _v2tKeyUtf8, AsInt64 = 1, ValueType = AtInt64 });
                        AddCopy(handle, opt, new AttributeData { ApiVersion = attr.ApiVersion, Key = _levelKeyUtf8, AsUtf8 = levelUtf8, ValueType = AtString });
                        // Logs the first tagging, and after that only in verbose mode when the
                        // tagged name has changed.
                        if (!_loggedMark || Prefs.Verbose.Value && tagged != _loggedName)
                            MelonLogger.Msg($"[browser] lobby \"{LastBareName}\" published with the V2T tag ({Res(m)})");
                        _loggedMark = true;
                        _loggedName = tagged;
                        return r;
                    }
                    finally
                    {
                        // Freed after the three add calls, whether they returned or threw.
                        Marshal.FreeHGlobal(nameUtf8);
                        Marshal.FreeHGlobal(levelUtf8);
                    }
                }
            }
        }
        catch (Exception e)
        {
            if (!_warnedAdd) MelonLogger.Warning("[browser] could not tag the lobby: " + e.Message);
            _warnedAdd = true;
        }
        return _addHook.Trampoline(handle, options);
    }
}
