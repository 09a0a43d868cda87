// Stand-in for the game's own use of the EOS SDK's session functions: hosting, updating, searching
// and leaving lobbies through EOSSDK-Win64-Shipping.dll (stubs/native/eossdk.c), which it loads from
// beside this assembly, for GameWorld's lobby listing and search. Every call goes through the
// NativeHook registry, so a detour V2T attached to an export sees the game's call as in the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppEpic.OnlineServices;
using Il2CppEpic.OnlineServices.Platform;
using Il2CppEpic.OnlineServices.Sessions;
using Il2CppKeepsake.HyperSpace.Online.Epic.Util;
using MelonLoader.NativeUtils;

namespace Il2Cpp
{
    public static unsafe class EpicSessions
    {
        public const string LibraryName = "EOSSDK-Win64-Shipping.dll";
        private const int AtString = 3, Advertised = 1;
        private static nint _lib;
        private static string _updatedId, _hosted;

        /// <summary>A search result: the session's id, its owner and the attributes asked for.</summary>
        public sealed class Found
        {
            public string Id, OwnerId;
            public Dictionary<string, string> Attributes = new();
        }

        /// <summary>Loads the library as the game does when EOS starts; V2T finds it by name after this.</summary>
        public static nint Load()
        {
            if (_lib == 0)
                _lib = NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(EpicSessions).Assembly.Location)!, LibraryName));
            return _lib;
        }

        private static nint Export(string name) => NativeLibrary.GetExport(Load(), name);
        private static nint Fn(string export) => NativeHooks.Resolve(Export(export));

        /// <summary>The game's EOS start: the library loaded, the platform with this user signed in, and the
        /// game's lobby listing and search (GameWorld) going through the session calls.</summary>
        public static PlatformInterface Start(string localUserId)
        {
            Load();
            var p = EpicOnlineService.m_PlatformInterface ??= new PlatformInterface();
            p.GetConnectInterface().LogIn(ProductUserId.FromString(localUserId));
            GameWorld.OnPublish = Publish;
            GameWorld.OnUnpublish = Unpublish;
            GameWorld.OnSearch = Refresh;
            return p;
        }

        /// <summary>The game's per-frame EOS tick: finished calls report back.</summary>
        public static void Tick() => ((delegate* unmanaged[Cdecl]<nint, void>)Fn("EOS_Platform_Tick"))(0);

        private static SessionsInterface Sessions => EpicOnlineService.m_PlatformInterface.GetSessionsInterface();
        private static string NameKey => EpicOnlineService.PublicSessionNameAttributeName.ToString();

        // Your lobby listed: made under its name, or changed; a new name is a new listing.
        private static void Publish()
        {
            var s = GameWorld.Session;
            string name = s.m_SessionName.Value, id = s.m_SessionId.Value;
            var attributes = new Dictionary<string, string> { [NameKey] = name };
            if (_hosted != null && _hosted != name) Unpublish();
            if (_hosted == null) Host(Sessions, name, id, ProductUserId.FromString(GameWorld.LocalId), 4, attributes);
            else Update(Sessions, name, attributes);
            _hosted = name;
        }

        private static void Unpublish()
        {
            if (_hosted != null) Destroy(Sessions, _hosted);
            _hosted = null;
        }

        // The lobby screen's search: others' lobbies are listed by their own games (with what those
        // publish), then every lobby's name is the one Epic lists.
        private static void Refresh()
        {
            var found = Search(Sessions, NameKey);
            foreach (var l in GameWorld.Lobbies)
                if (l.Session.Id != GameWorld.Session.m_SessionId.Value && !found.Exists(f => f.Id == l.Session.Id))
                    Advertise(Sessions, l.Session.Id, ProductUserId.FromString(l.Session.OwnerId),
                              new Dictionary<string, string>(l.Attributes) { [NameKey] = l.Attributes.GetValueOrDefault(NameKey, l.Session.Name) });
            found = Search(Sessions, NameKey);
            foreach (var l in GameWorld.Lobbies)
            {
                var f = found.Find(x => x.Id == l.Session.Id);
                if (f != null && f.Attributes.TryGetValue(NameKey, out var n)) l.Session.Name = n;
            }
        }

        /// <summary>The game hosts a session under this local name, with its id and attributes; returns the id.</summary>
        public static string Host(SessionsInterface sessions, string sessionName, string sessionId, ProductUserId owner, int maxPlayers,
                                  IDictionary<string, string> attributes) =>
            Apply(Fn, sessions, true, sessionName, sessionId, owner, maxPlayers, attributes);

        /// <summary>The game changes the attributes of the session under this local name.</summary>
        public static string Update(SessionsInterface sessions, string sessionName, IDictionary<string, string> attributes) =>
            Apply(Fn, sessions, false, sessionName, null, null, 0, attributes);

        /// <summary>Host: another player's game lists its session (V2T's hooks here do not see it).</summary>
        public static string Advertise(SessionsInterface sessions, string sessionId, ProductUserId owner,
                                       IDictionary<string, string> attributes) =>
            Apply(Export, sessions, true, sessionId, sessionId, owner, 4, attributes);

        public static void Destroy(SessionsInterface sessions, string sessionName)
        {
            var mem = new List<nint>();
            try
            {
                var o = Block(mem, 16);
                Marshal.WriteIntPtr(o, 8, Utf8(mem, sessionName));
                ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)Fn("EOS_Sessions_DestroySession"))(sessions.InnerHandle, o, 0, 0);
            }
            finally { Free(mem); }
        }

        private static string Apply(Func<string, nint> fn, SessionsInterface sessions, bool create, string sessionName, string sessionId,
                                    ProductUserId owner, int maxPlayers, IDictionary<string, string> attributes)
        {
            var mem = new List<nint>();
            nint mod = 0;
            try
            {
                var o = Block(mem, 80);
                Marshal.WriteInt32(o, 0, 1);
                Marshal.WriteIntPtr(o, 8, Utf8(mem, sessionName));
                if (create)
                {
                    Marshal.WriteIntPtr(o, 16, Utf8(mem, "Lobby"));
                    Marshal.WriteInt32(o, 24, maxPlayers);
                    Marshal.WriteIntPtr(o, 32, owner?.InnerHandle ?? 0);
                    if (sessionId != null) Marshal.WriteIntPtr(o, 48, Utf8(mem, sessionId));
                }
                var modify = fn(create ? "EOS_Sessions_CreateSessionModification" : "EOS_Sessions_UpdateSessionModification");
                if (((delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)modify)(sessions.InnerHandle, o, &mod) != 0) return null;

                var add = (delegate* unmanaged[Cdecl]<nint, nint, int>)fn("EOS_SessionModification_AddAttribute");
                foreach (var kv in attributes)
                {
                    var data = Block(mem, 32);
                    Marshal.WriteInt32(data, 0, 1);
                    Marshal.WriteIntPtr(data, 8, Utf8(mem, kv.Key));
                    Marshal.WriteIntPtr(data, 16, Utf8(mem, kv.Value));
                    Marshal.WriteInt32(data, 24, AtString);
                    var ao = Block(mem, 24);
                    Marshal.WriteInt32(ao, 0, SessionsInterface.SESSIONMODIFICATION_ADDATTRIBUTE_API_LATEST);
                    Marshal.WriteIntPtr(ao, 8, data);
                    Marshal.WriteInt32(ao, 16, Advertised);
                    add(mod, ao);
                }

                var uo = Block(mem, 16);
                Marshal.WriteInt32(uo, 0, 1);
                Marshal.WriteIntPtr(uo, 8, mod);
                _updatedId = null;
                ((delegate* unmanaged[Cdecl]<nint, nint, nint, delegate* unmanaged[Cdecl]<nint, void>, void>)fn("EOS_Sessions_UpdateSession"))(
                    sessions.InnerHandle, uo, 0, &OnUpdated);
            }
            finally
            {
                if (mod != 0) ((delegate* unmanaged[Cdecl]<nint, void>)fn("EOS_SessionModification_Release"))(mod);
                Free(mem);
            }
            Tick();
            return _updatedId;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnUpdated(nint info)
        {
            if (Marshal.ReadInt32(info) == 0) _updatedId = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(info, 24));
        }

        /// <summary>The browser's refresh: every listed session, with the values of these attribute keys.</summary>
        public static List<Found> Search(SessionsInterface sessions, params string[] keys)
        {
            var found = new List<Found>();
            var mem = new List<nint>();
            nint search = 0;
            try
            {
                var o = Block(mem, 16);
                Marshal.WriteInt32(o, 0, 1);
                Marshal.WriteInt32(o, 4, 100);
                if (((delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)Fn("EOS_Sessions_CreateSessionSearch"))(sessions.InnerHandle, o, &search) != 0)
                    return found;
                ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)Fn("EOS_SessionSearch_Find"))(search, o, 0, 0);
                // Reads the result count right after EOS_SessionSearch_Find, with no completion
                // callback and no tick in between. In the EOS SDK, Find is asynchronous and
                // reports through its callback on a later EOS_Platform_Tick.
                uint count = ((delegate* unmanaged[Cdecl]<nint, nint, uint>)Fn("EOS_SessionSearch_GetSearchResultCount"))(search, o);
                for (uint i = 0; i < count; i++)
                {
                    nint details = 0;
                    Marshal.WriteInt32(o, 4, (int)i);
                    if (((delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)Fn("EOS_SessionSearch_CopySearchResultByIndex"))(search, o, &details) != 0)
                        continue;
                    try { found.Add(Read(details, keys, mem)); }
                    finally { ((delegate* unmanaged[Cdecl]<nint, void>)Fn("EOS_SessionDetails_Release"))(details); }
                }
            }
            finally
            {
                if (search != 0) ((delegate* unmanaged[Cdecl]<nint, void>)Fn("EOS_SessionSearch_Release"))(search);
                Free(mem);
            }
            return found;
        }

        private static Found Read(nint details, string[] keys, List<nint> mem)
        {
            var f = new Found();
            var o = Block(mem, 16);
            Marshal.WriteInt32(o, 0, 1);
            nint info = 0;
            if (((delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)Fn("EOS_SessionDetails_CopyInfo"))(details, o, &info) == 0)
            {
                f.Id = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(info, 8));
                nint owner = Marshal.ReadIntPtr(info, 40);
                var buffer = stackalloc byte[64];
                int length = 64;
                if (owner != 0 && ((delegate* unmanaged[Cdecl]<nint, byte*, int*, int>)Fn("EOS_ProductUserId_ToString"))(owner, buffer, &length) == 0)
                    f.OwnerId = Marshal.PtrToStringUTF8((nint)buffer);
                ((delegate* unmanaged[Cdecl]<nint, void>)Fn("EOS_SessionDetails_Info_Release"))(info);
            }
            foreach (var key in keys)
            {
                nint attr = 0;
                Marshal.WriteIntPtr(o, 8, Utf8(mem, key));
                if (((delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)Fn("EOS_SessionDetails_CopySessionAttributeByKey"))(details, o, &attr) != 0)
                    continue;
                var data = Marshal.ReadIntPtr(attr, 8);
                f.Attributes[key] = Marshal.ReadInt32(data, 24) == AtString
                    ? Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data, 16)) ?? ""
                    : Marshal.ReadInt64(data, 16).ToString();
                ((delegate* unmanaged[Cdecl]<nint, void>)Fn("EOS_SessionDetails_Attribute_Release"))(attr);
            }
            return f;
        }

        /// <summary>Host: this Steam account belongs to this Epic (product user) id, for the friends lookup.</summary>
        public static void MapSteamAccount(ulong steamId, string epicId)
        {
            // standin_map_account is not an EOS SDK export, so only the library loaded here can
            // answer this call.
            var mem = new List<nint>();
            try
            {
                ((delegate* unmanaged[Cdecl]<int, nint, nint, void>)Fn("standin_map_account"))(
                    1, Utf8(mem, steamId.ToString()), Utf8(mem, epicId));
            }
            finally { Free(mem); }
        }

        private static nint Block(List<nint> mem, int size)
        {
            var p = Marshal.AllocHGlobal(size);
            new Span<byte>((void*)p, size).Clear();
            mem.Add(p);
            return p;
        }

        private static nint Utf8(List<nint> mem, string s)
        {
            var b = Encoding.UTF8.GetBytes(s ?? "");
            var p = Block(mem, b.Length + 1);
            Marshal.Copy(b, 0, p, b.Length);
            return p;
        }

        private static void Free(List<nint> mem)
        {
            foreach (var p in mem) Marshal.FreeHGlobal(p);
            mem.Clear();
        }
    }
}
