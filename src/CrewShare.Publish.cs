/*
 * Publishes this player's lobby crew and level band as Epic session attributes and reads them back
 * from lobbies the game finds in searches. Tick waits for Epic's library, installs the hooks once,
 * then hands each frame to PublishTick. Publish builds a session modification holding a marker,
 * one attribute per crew slot, the level band and optionally a tagged name, then sends the update.
 * Every native buffer it allocates sits in one list that finally frees. CopyResultDetour runs
 * inside the game's own copy of each search result and feeds ReadLobby, which fills the maps
 * behind Lock keyed by session and by host.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using MelonLoader;

namespace V2T;

internal static partial class CrewShare
{
    /// <summary>Each frame: hooks Epic's lobby functions once its DLL is loaded (retrying once a second), then publishes.</summary>
    public static void Tick(float now)
    {
        // Tries at most once a second. A library not yet loaded just waits for the next try, but a
        // failed install sets _gaveUp and stops all later tries.
        if (!_installed && !_gaveUp && now >= _nextTry)
        {
            _nextTry = now + 1f;
            var eos = GetModuleHandleW(EosDll);
            if (eos == IntPtr.Zero) return;   // Epic has not loaded yet
            try { Install(eos); }
            catch (Exception e)
            {
                _gaveUp = true;
                MelonLogger.Warning("[browser] could not hook Epic's lobby functions, lobby crews will not be shared: " + e.Message);
            }
        }
        // Publishing runs only once the hooks are in.
        if (_installed) PublishTick(now);
    }

    /// <summary>
    /// One UpdateSession on our own lobby: V2T, the crew slots ("-" for each when
    /// the crew is not shared), the level band and the tagged name.
    /// </summary>
    private static bool Publish(string[]? values, string level, string bare)
    {
        var sessions = EpicOnlineService.m_PlatformInterface?.GetSessionsInterface()?.InnerHandle ?? IntPtr.Zero;
        // Without a sessions handle or a session name there is nothing to update; false returns
        // before anything is allocated.
        if (sessions == IntPtr.Zero || string.IsNullOrEmpty(_sessionName)) return false;

        // Every native buffer joins owned, so finally frees it on whatever path leaves the method.
        var owned = new List<nint>();
        nint mod = IntPtr.Zero;
        try
        {
            var name = Utf8(_sessionName);
            owned.Add(name);
            var opts = new VersionAndPointer { ApiVersion = _updModApi, Pointer = name };
            var optsMem = Marshal.AllocHGlobal(Marshal.SizeOf<VersionAndPointer>());
            var modMem = Marshal.AllocHGlobal(IntPtr.Size);
            owned.Add(optsMem);
            owned.Add(modMem);
            Marshal.StructureToPtr(opts, optsMem, false);
            // The out slot is zeroed first, so a call that writes nothing leaves mod at zero and
            // is caught below.
            Marshal.WriteIntPtr(modMem, IntPtr.Zero);
            // Calls the original modification function through its hook trampoline, with the
            // session name in the options struct.
            int r = _updateModHook!.Trampoline(sessions, optsMem, modMem);
            mod = Marshal.ReadIntPtr(modMem);
            if (r != Success || mod == IntPtr.Zero)
            {
                Warn("could not start the crew update (result " + r + ")");
                return false;
            }

            // The first key marks the lobby as sharing; ReadLobby reads the slots only when this
            // marker is present.
            Add(mod, _keys[0], "1", owned);
            // Slots are numbered from 1 and take values[n - 1]; with values null, every slot gets
            // the empty seat.
            for (int n = 1; n <= Slots; n++) Add(mod, _keys[n], values != null ? values[n - 1] : CrewCodec.EmptySeat, owned);
            Add(mod, _levelKey, level, owned);
            // The tagged name is added only when its key exists and a bare name was given, with
            // min and max parsed from the same level string.
            if (_nameKey != IntPtr.Zero && !string.IsNullOrEmpty(bare))
            {
                BrowserModel.ParseLevelWire(level, out int min, out int max);
                Add(mod, _nameKey, NativeEos.Tagged(bare, min, max), owned);
            }

            var update = new VersionAndPointer { ApiVersion = _updApi, Pointer = mod };
            // The flag and its start time are set before the call; an exception clears the flag
            // again.
            _inFlight = true;
            _inFlightSince = UnityEngine.Time.unscaledTime;
            _updateSession!(sessions, ref update, IntPtr.Zero, _onUpdatedPtr);
            if (!_loggedPublish && Prefs.Verbose.Value) MelonLogger.Msg("[browser] lobby crew published: " + (values != null ? string.Join(", ", values) : "not shared") + ", levels " + level);
            // The publish line is logged once, and only in verbose mode.
            _loggedPublish = true;
            return true;
        }
        catch (Exception e)
        {
            _inFlight = false;
            Warn("the crew update failed: " + e.Message);
            return false;
        }
        finally
        {
            // The modification handle is released and every buffer freed as soon as UpdateSession
            // returns, on success and failure alike.
            if (mod != IntPtr.Zero) _modRelease!(mod);
            foreach (var p in owned) Marshal.FreeHGlobal(p);
        }
    }

    private static void Add(nint mod, nint key, string value, List<nint> owned)
    {
        var v = Utf8(value);
        var data = Marshal.AllocHGlobal(Marshal.SizeOf<AttributeData>());
        // Both buffers join the caller's owned list, so Publish frees them even when Epic rejects
        // the attribute.
        owned.Add(v);
        owned.Add(data);
        Marshal.StructureToPtr(new AttributeData { ApiVersion = _attrDataApi, Key = key, AsUtf8 = v, ValueType = AtString }, data, false);
        var options = new AddAttributeOptions { ApiVersion = _addApi, SessionAttribute = data, AdvertisementType = Advertise };
        int r = _addAttribute!(mod, ref options);
        // A rejected attribute throws, which Publish catches, so the update is abandoned instead
        // of sent incomplete.
        if (r != Success) throw new Exception("Epic did not take an attribute (result " + r + ")");
    }

    /// <summary>A search result as the game copies it: the lobby's crew and level band are read alongside.</summary>
    private static int CopyResultDetour(nint search, nint options, nint outDetails)
    {
        // The original copy runs first, and its result is returned unchanged whether reading the
        // lobby works or fails.
        int r = _copyResultHook!.Trampoline(search, options, outDetails);
        if (r != Success || outDetails == IntPtr.Zero) return r;
        try
        {
            var details = Marshal.ReadIntPtr(outDetails);
            if (details != IntPtr.Zero) ReadLobby(details);
        }
        catch (Exception e)
        {
            // Read errors are warned about only once.
            if (!_warnedRead) MelonLogger.Warning("[browser] could not read a lobby's crew: " + e.Message);
            _warnedRead = true;
        }
        return r;
    }

    private static void ReadLobby(nint details)
    {
        var o = new VersionOnly { ApiVersion = _infoApi };
        if (_copyInfo!(details, ref o, out var info) != Success || info == IntPtr.Zero) return;
        string? sessionId, hostId = null;
        try
        {
            // The session id and owner handle are read at fixed offsets of the info struct, which
            // is released in finally once both are read.
            sessionId = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(info, 0x08));
            // The owner handle is read only when _infoStructApi is 2 or higher; otherwise hostId
            // stays null.
            nint owner = _infoStructApi >= 2 ? Marshal.ReadIntPtr(info, 0x28) : IntPtr.Zero;
            if (owner != IntPtr.Zero)
            {
                var buffer = new StringBuilder(64);
                int length = buffer.Capacity;
                // length goes in as the buffer's capacity of 64, and hostId is set only on
                // success.
                if (_puidToString!(owner, buffer, ref length) == Success) hostId = buffer.ToString();
            }
        }
        finally { _infoRelease!(info); }

        // Without the marker, crew and band stay null, so the Put calls below drop any entries
        // kept for this lobby.
        ReadAttribute(details, _keys[0], out bool marked);
        List<CrewMember>? crew = null;
        (int min, int max)? band = null;
        if (marked)
        {
            for (int n = 1; n <= Slots; n++)
            {
                // Slots that do not parse are skipped, and slot 1 is flagged as the host.
                var m = CrewCodec.Parse(ReadAttribute(details, _keys[n], out _));
                if (m == null) continue;
                m.Host = n == 1;
                (crew ??= new List<CrewMember>()).Add(m);
            }
            var lv = ReadAttribute(details, _levelKey, out _);
            if (BrowserModel.ParseLevelWire(lv, out int min, out int max)) band = (min, max);
            // A level string is logged once, until a different one is read.
            if (lv != null && lv != _loggedLevels && Prefs.Verbose.Value) MelonLogger.Msg($"[browser] lobby {sessionId} takes levels {lv}");
            _loggedLevels = lv;
        }

        // Session and host maps are written under one lock, so readers holding it see them updated
        // together.
        lock (Lock)
        {
            Put(BySession, sessionId, crew);
            Put(ByHost, hostId, crew);
            Put(LevelsBySession, sessionId, band);
            Put(LevelsByHost, hostId, band);
        }
        if (crew != null && !_loggedRead && Prefs.Verbose.Value) MelonLogger.Msg($"[browser] read a lobby crew from Epic ({crew.Count} aboard)");
        if (crew != null) _loggedRead = true;
    }

    private static void Put<T>(Dictionary<string, T> map, string? key, T? value) where T : class
    {
        // An empty key is ignored; a null value removes the entry, so a lobby that stops sharing
        // loses its old crew or band.
        if (string.IsNullOrEmpty(key)) return;
        if (value != null) map[key] = value;
        else map.Remove(key);
    }

    private static void Put(Dictionary<string, (int, int)> map, string? key, (int, int)? value)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (value.HasValue) map[key] = value.Value;
        else map.Remove(key);
    }
}
