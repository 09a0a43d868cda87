/*
 * A static bridge into the game's text chat manager. It reads session membership and whether this
 * machine is host or guest, and checks readiness before sending chat through the game's server
 * RPC. It also finds, reads, hides and repositions the chat input field on screen. Failures are
 * swallowed and reported as null, Unknown, a gate value or false. The statics hold shared state: a
 * cached field rect that expires after half a second, the CanvasGroup and alpha saved while the
 * field is hidden, and the moved field's home position, size and screen rect, which stay set until
 * PlaceInputField gets a null box.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2Cpp;
using Il2CppKeepsake;
using Il2CppKeepsake.Framework.Networking.Data;
using Il2CppKeepsake.HyperSpace.Online.Util;
using Il2CppTMPro;
using Il2CppUniRx;
using Unity.Netcode;

namespace V2T
{
    /// <summary>
    /// Every accessor resolves the live chat manager at call time, so a join, leave or scene
    /// reload needs no bookkeeping here.
    /// </summary>
    internal static class ChatBridge
    {
        /// <summary>
        /// Evaluated on every read, so two reads in one frame can give different answers if the
        /// manager goes away between them.
        /// </summary>
        internal static TextChatManager Manager => GetManager();

        private static TextChatManager GetManager()
        {
            try
            {
                // The static holds a wrapper whose Value is the manager, so both the wrapper and
                // its Value must be checked.
                var w = TextChatManager.m_Instance;
                if (w == null) return null;
                var m = w.Value;
                // TextChatManager has a NetworkObject, so it is a Unity object. Unity's overloaded
                // == treats a destroyed object as null, and this ternary turns that into a real
                // null reference so callers' ?. chains stop on it.
                return m == null ? null : m;
            }
            catch (Exception ex)
            {
                // A throw is treated the same as having no manager; it is logged only in verbose
                // mode.
                if (Prefs.Verbose.Value) MelonLoader.MelonLogger.Warning("GetManager threw: " + ex.Message);
                return null;
            }
        }

        /// <summary>SessionData for the current session, or null between sessions.</summary>
        public static NetworkSessionData SessionData()
        {
            var mgr = GetManager();
            if (mgr == null) return null;
            // A failed read also gives null, so callers cannot tell an error from being between
            // sessions.
            try { return mgr.m_NetworkSessionData; }
            catch { return null; }
        }

        /// <summary>(userId, displayName) for the current session's members; null between
        ///  sessions. Display names can be null - ids are what identify readers.</summary>
        public static List<(string Id, string Name)> SessionMembers()
        {
            var mgr = GetManager();
            if (mgr == null) return null;
            try
            {
                var sd = mgr.m_NetworkSessionData;
                if (sd == null) return null;
                var members = sd.m_SessionMembers;
                if (members == null) return null;
                int n = members.Count;
                // Capacity is only a hint; null members and members without an id are skipped, so
                // the list can be shorter than n or empty while a session exists.
                var list = new List<(string, string)>(n);
                for (int i = 0; i < n; i++)
                {
                    var u = members[i];
                    if (u == null) continue;
                    string id = null, name = null;
                    // Each property read is guarded on its own, so a throwing DisplayName still
                    // keeps the member with a null name.
                    try { id = u.Id; } catch { }
                    try { name = u.DisplayName; } catch { }
                    // Members whose id is null or empty are dropped, since the id is what callers
                    // match on.
                    if (!string.IsNullOrEmpty(id)) list.Add((id, name));
                }
                return list;
            }
            catch (Exception ex)
            {
                if (Prefs.Verbose.Value) MelonLoader.MelonLogger.Warning("SessionMembers threw: " + ex.Message);
                return null;
            }
        }

        /// <summary>The member with this userId (case-insensitive), else null.</summary>
        public static IOnlineUser FindMember(string id)
        {
            // An empty id returns at once, so a member with an empty id can never match.
            if (string.IsNullOrEmpty(id)) return null;
            var mgr = GetManager();
            if (mgr == null) return null;
            try
            {
                var members = mgr.m_NetworkSessionData?.m_SessionMembers;
                if (members == null) return null;
                int n = members.Count;
                for (int i = 0; i < n; i++)
                {
                    var u = members[i];
                    if (u == null) continue;
                    string uid = null;
                    try { uid = u.Id; } catch { }
                    // The first match wins. With ordinal ignore-case, "AbC" matches "abc". An
                    // unreadable id stays null and never equals a non-empty id.
                    if (string.Equals(uid, id, StringComparison.OrdinalIgnoreCase)) return u;
                }
            }
            catch { }
            // Reached when nothing matches, when the list is missing, and after any exception in
            // the loop.
            return null;
        }

        /// <summary>Whether this machine hosts the current session or joined it as a client.</summary>
        public static JoinSeat Seat()
        {
            var mgr = GetManager();
            if (mgr == null) return JoinSeat.Unknown;
            try
            {
                var sd = mgr.m_NetworkSessionData;
                if (sd == null) return JoinSeat.Unknown;
                // A missing reactive property counts as false.
                bool host = sd.m_IsServer?.Value ?? false;
                bool client = sd.m_IsClient?.Value ?? false;
                // Host is checked first, so a machine with both IsServer and IsClient set reports
                // Host. Neither flag set gives Nowhere, while unreadable data gives Unknown.
                return host ? JoinSeat.Host : (client ? JoinSeat.Guest : JoinSeat.Nowhere);
            }
            catch { return JoinSeat.Unknown; }
        }

        /// <summary>Every condition the chat RPC needs, checked before anything is sent.</summary>
        public enum Gate
        {
            /// <summary>
            /// Members are in the order CheckReady tests them, and only the first failing one is
            /// reported.
            /// </summary>
            Ok,
            NoManager,
            NotStarted,
            NotNetworkReady,
            NoNetworkObject,
            NoNetworkManager,
            NotListening,
            NotClientOrHost,
        }

        public static Gate CheckReady(out TextChatManager mgr)
        {
            mgr = GetManager();
            if (mgr == null) return Gate.NoManager;
            try
            {
                // Each check runs only after the earlier ones pass. For example, a ready manager
                // whose NetworkManager is not listening returns NotListening, even if it is also
                // neither client nor host.
                if (!mgr.HasInvokedSafeStart) return Gate.NotStarted;
                if (!mgr.IsNetworkReady) return Gate.NotNetworkReady;
                if (mgr.NetworkObject == null) return Gate.NoNetworkObject;
                var nm = NetworkManager.Singleton;
                if (nm == null) return Gate.NoNetworkManager;
                if (!nm.IsListening) return Gate.NotListening;
                if (!nm.IsClient && !nm.IsHost) return Gate.NotClientOrHost;
                return Gate.Ok;
            }
            catch (Exception ex)
            {
                if (Prefs.Verbose.Value) MelonLoader.MelonLogger.Warning("CheckReady threw: " + ex.Message);
                // An exception is reported as NoManager, so Describe will say "not in a session
                // yet" even though a manager was found.
                return Gate.NoManager;
            }
        }

        /// <summary>Longest message we will send; never below 16 characters.</summary>
        public static int MaxLength => Math.Max(16, Prefs.MaxMessageLength.Value);

        /// <summary>Send text through the game's own chat path, trimmed and cut to MaxLength.</summary>
        public static bool Send(string text)
        {
            // Blank or whitespace text returns false before the gate check, so nothing is logged.
            if (string.IsNullOrWhiteSpace(text)) return false;
            var g = CheckReady(out var mgr);
            if (g != Gate.Ok)
            {
                // This warning is logged whether or not verbose is on. Only the first 40
                // characters of the text are echoed.
                MelonLoader.MelonLogger.Warning("not sending (\"" + Trim(text, 40) + "\"): " + Describe(g));
                return false;
            }

            // Trimming happens before the cut, so surrounding whitespace does not use up the
            // budget. For example, 300 characters with MaxLength 200 sends the first 200 trimmed
            // characters, and a MaxMessageLength pref of 8 still allows 16.
            string line = text.Trim();
            int max = MaxLength;
            if (line.Length > max) line = line.Substring(0, max);

            try
            {
                // True below means only that the RPC call did not throw, not that the server
                // accepted or relayed the message.
                mgr.SendMessageServerRpc(line, default(ServerRpcParams));
                MelonLoader.MelonLogger.Msg("sent: \"" + line + "\"");
                return true;
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("SendMessageServerRpc threw: " + ex);
                return false;
            }
        }

        /// <summary>
        /// The fallback arm covers values cast in from outside the enum.
        /// </summary>
        public static string Describe(Gate g) => g switch
        {
            Gate.Ok => "ready",
            Gate.NoManager => "no TextChatManager (not in a session yet)",
            Gate.NotStarted => "manager present but SafeStart has not run",
            Gate.NotNetworkReady => "manager not network-ready",
            Gate.NoNetworkObject => "NetworkObject not resolved (object not spawned)",
            Gate.NoNetworkManager => "no NetworkManager.Singleton",
            Gate.NotListening => "NetworkManager is not listening",
            Gate.NotClientOrHost => "not client or host - the game would drop this silently",
            _ => g.ToString(),
        };

        /// <summary>
        /// A string of exactly n characters is returned unchanged, and a longer one gets "..."
        /// after its first n characters.
        /// </summary>
        private static string Trim(string s, int n) => s.Length > n ? s.Substring(0, n) + "..." : s;

        // ---------------- chat input field position ----------------

        private static UnityEngine.Rect _fieldRect;
        private static bool _fieldOk;
        /// <summary>
        /// MinValue makes the first call read the field.
        /// </summary>
        private static System.DateTime _fieldAt = System.DateTime.MinValue;

        /// <summary>Screen rect of the chat input field, in the OnGUI space the HUD draws in.
        ///  Cached half a second.</summary>
        public static bool TryInputFieldRect(out UnityEngine.Rect rect)
        {
            var now = System.DateTime.UtcNow;
            if (now >= _fieldAt)
            {
                // The expiry is set before the read, so a read that fails or misses is not retried
                // for 500 ms.
                _fieldAt = now.AddMilliseconds(500);
                // Do not carry the last good rect across a read that misses.
                _fieldOk = false;
                try
                {
                    var mgr = GetManager();
                    var field = mgr?.m_ChatGUI?.m_InputField;
                    var rt = field != null ? field.GetComponent<RectTransform>() : null;
                    var canvas = field != null ? field.GetComponentInParent<UnityEngine.Canvas>() : null;
                    if (rt != null && canvas != null)
                    {
                        // An overlay canvas is converted with a null camera; other render modes
                        // use the canvas's world camera.
                        var cam = canvas.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay
                            ? null : canvas.worldCamera;
                        var r = ScreenRect(rt, cam);
                        // Sanity bounds use top-down y. A rect at y = -20 with height 30 has yMax
                        // 10 and is accepted, because part of it is on screen.
                        if (r.width > 40f && r.height > 8f && r.yMax > 0f && r.y < UnityEngine.Screen.height)
                        {
                            _fieldRect = r;
                            _fieldOk = true;
                            // The layout chain is logged only once per process, on the first good
                            // read.
                            if (!_fieldLogged)
                            {
                                _fieldLogged = true;
                                LogFieldChain(rt, cam);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Prefs.Verbose.Value) MelonLoader.MelonLogger.Warning("chat input field position: " + ex.Message);
                }
            }
            // The rect is copied out even on false, when it holds the last good or default value,
            // so callers must check the return.
            rect = _fieldRect;
            return _fieldOk;
        }

        /// <summary>The focused chat box's text, what its text component shows, caret and
        ///  selection; false when the box is not focused.</summary>
        public static bool TryReadInputField(out string text, out string shown, out int caret, out int selA, out int selB)
        {
            // Outputs start empty and zero, so a false return leaves them that way.
            text = shown = "";
            caret = selA = selB = 0;
            try
            {
                var field = GetManager()?.m_ChatGUI?.m_InputField;
                if (field == null || !field.isFocused) return false;
                text = field.text ?? "";
                var tc = field.textComponent;
                // shown falls back to the field's text when there is no text component or its text
                // is null.
                shown = tc != null ? (tc.text ?? text) : text;
                caret = field.caretPosition;
                selA = field.selectionAnchorPosition;
                // Anchor and focus can be in either order, depending on which way the selection
                // was dragged.
                selB = field.selectionFocusPosition;
                return true;
            }
            catch { return false; }
        }

        // ---------------- hiding the chat box ----------------

        private static bool _fieldHiddenByV2T;
        /// <summary>We may only restore state we wrote: the group is ours for exactly
        ///  the period _fieldHiddenByV2T is set.</summary>
        private static UnityEngine.CanvasGroup _fieldGroup;
        private static float _fieldGroupAlpha;

        /// <summary>Hides the chat box by zeroing a CanvasGroup's alpha, and restores the alpha
        ///  it had when shown again.</summary>
        public static void HideInputField(bool hide)
        {
            try
            {
                // Repeated calls with the same state do nothing, except that while hidden they
                // push the alpha back to zero if something else raised it.
                if (hide == _fieldHiddenByV2T)
                {
                    // Fighting the game's own alpha writes: enforce only while hidden.
                    if (hide && _fieldGroup != null && _fieldGroup.alpha != 0) _fieldGroup.alpha = 0;
                    return;
                }
                if (hide)
                {
                    var field = GetManager()?.m_ChatGUI?.m_InputField;
                    if (field == null) return;
                    // CanvasGroup, not SetActive, so the field's activation is left to the game.
                    _fieldGroup = field.GetComponent<UnityEngine.CanvasGroup>()
                               ?? field.gameObject.AddComponent<UnityEngine.CanvasGroup>();
                    // The alpha is saved before zeroing, so the restore puts back whatever the
                    // game had, not a fixed 1.
                    _fieldGroupAlpha = _fieldGroup.alpha;
                    _fieldGroup.alpha = 0f;
                    _fieldHiddenByV2T = true;
                }
                else
                {
                    // Ownership is cleared first, so a throw while writing the alpha still leaves
                    // this side no longer holding the group.
                    _fieldHiddenByV2T = false;
                    if (_fieldGroup != null) _fieldGroup.alpha = _fieldGroupAlpha;
                    _fieldGroup = null;
                }
            }
            catch
            {
                // On failure the group is forgotten without writing its alpha back, and the next
                // hide starts from scratch.
                _fieldHiddenByV2T = false;
                _fieldGroup = null;
            }
        }

        private static UnityEngine.RectTransform _movedField;
        /// <summary>
        /// World position, sizeDelta and screen rect are captured once, when a move starts, and
        /// used to put the field back.
        /// </summary>
        private static UnityEngine.Vector3 _fieldHome;
        private static UnityEngine.Vector2 _fieldHomeSize;
        private static UnityEngine.Rect _fieldHomeRect;
        private static bool _fieldMoved, _fieldMoveWarned;

        /// <summary>Holds the chat box under V2T's chat box (gap pixels below it, as wide as it), or
        ///  with no box puts it back where the game had it.</summary>
        public static void PlaceInputField(UnityEngine.Rect? box, float gap)
        {
            try
            {
                var field = GetManager()?.m_ChatGUI?.m_InputField;
                var rt = field != null ? field.GetComponent<UnityEngine.RectTransform>() : null;
                // The field is put back when no box is given, or when the game's field is now a
                // different RectTransform than the one moved.
                if (_fieldMoved && (box == null || rt != _movedField))
                {
                    if (_movedField != null) { _movedField.position = _fieldHome; _movedField.sizeDelta = _fieldHomeSize; }
                    _movedField = null;
                    _fieldMoved = false;
                }
                if (box == null || rt == null) return;
                var canvas = field.GetComponentInParent<UnityEngine.Canvas>();
                // With no canvas found, a null camera is used, as for an overlay canvas.
                var cam = canvas == null || canvas.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                // Home is captured only on the first move, so later calls never record the moved
                // position as home.
                if (!_fieldMoved)
                {
                    _fieldHomeRect = ScreenRect(rt, cam);
                    _fieldHome = rt.position;
                    _fieldHomeSize = rt.sizeDelta;
                    _movedField = rt;
                    _fieldMoved = true;
                }
                var b = box.Value;
                // Width scales by the box's share of the home screen width. With home sizeDelta.x
                // 400 drawn 800 pixels wide and a 600-pixel box, sizeDelta.x becomes 300, which
                // draws 600 wide. Height is kept.
                rt.sizeDelta = new UnityEngine.Vector2(_fieldHomeSize.x * b.width / Math.Max(1f, _fieldHomeRect.width), _fieldHomeSize.y);
                // Measured after resizing, because the new width can move the left edge around the
                // pivot.
                var at = ScreenRect(rt, cam);
                var p = rt.position;
                // Screen rect y grows downward and world y upward, hence the subtraction, with one
                // world unit taken as one screen pixel. With at.y 100, b.yMax 500 and gap 4, the
                // field drops by 404.
                rt.position = new UnityEngine.Vector3(p.x + b.x - at.x, p.y + at.y - (b.yMax + gap), p.z);
            }
            catch (Exception ex)
            {
                // Only the first failure in the process is logged.
                if (_fieldMoveWarned) return;
                _fieldMoveWarned = true;
                MelonLoader.MelonLogger.Warning("[hud] could not move the chat input field: " + ex.Message);
            }
        }

        /// <summary>Where the box actually is, even while we are holding it somewhere else.</summary>
        public static bool TryHomeFieldRect(out UnityEngine.Rect rect)
        {
            // While moved, the saved home rect is returned without reading the field.
            if (_fieldMoved) { rect = _fieldHomeRect; return true; }
            return TryInputFieldRect(out rect);
        }

        /// <summary>Screen rect of a RectTransform from its world corners, with y measured from
        ///  the top of the screen.</summary>
        private static UnityEngine.Rect ScreenRect(UnityEngine.RectTransform rt, UnityEngine.Camera cam)
        {
            // GetWorldCorners writes into an Il2Cpp-side array of four elements, so a managed
            // Vector3[] cannot be passed.
            var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>(4);
            rt.GetWorldCorners(corners);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var p = UnityEngine.RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
                minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                minY = Math.Min(minY, p.y); maxY = Math.Max(maxY, p.y);
            }
            // Screen points have y measured from the bottom. On a 1080-high screen, corners with y
            // from 100 to 140 give y = 940 and height 40.
            return new UnityEngine.Rect(minX, UnityEngine.Screen.height - maxY, maxX - minX, maxY - minY);
        }

        private static bool _fieldLogged;

        /// <summary>Logs the field and up to four of its parents: name, screen rect and whether
        ///  it draws an image.</summary>
        private static void LogFieldChain(UnityEngine.RectTransform rt, UnityEngine.Camera cam)
        {
            try
            {
                var sb = new System.Text.StringBuilder(
                    $"[hud] chat input field on a {UnityEngine.Screen.width}x{UnityEngine.Screen.height} screen:");
                UnityEngine.Transform t = rt;
                // Up to five transforms are logged: the field and up to four parents.
                for (int depth = 0; depth < 5 && t != null; depth++, t = t.parent)
                {
                    // The walk stops at the first parent that is not a RectTransform.
                    var r = t.TryCast<UnityEngine.RectTransform>();
                    if (r == null) break;
                    var sr = ScreenRect(r, cam);
                    bool img = r.GetComponent<UnityEngine.UI.Image>() != null;
                    sb.Append($" | {r.name} {sr.width:F0}x{sr.height:F0} at {sr.x:F0},{sr.y:F0}" + (img ? " (image)" : ""));
                }
                MelonLoader.MelonLogger.Msg(sb.ToString());
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning("[hud] chat input field layout: " + ex.Message); }
        }

        /// <summary>True when the chat box or any other text field owns keyboard focus.</summary>
        public static bool IsTyping()
        {
            try
            {
                var mgr = GetManager();
                if (mgr != null)
                {
                    var chat = mgr.m_ChatGUI;
                    if (chat != null)
                    {
                        var cif = chat.m_InputField;
                        // The game's chat field is checked first, and does not need to be the
                        // EventSystem's selection.
                        if (cif != null && cif.isFocused) return true;
                    }
                }
                var es = UnityEngine.EventSystems.EventSystem.current;
                if (es != null && es.currentSelectedGameObject != null)
                {
                    // Both TextMeshPro and legacy uGUI input fields count, but only while actually
                    // focused, not just selected.
                    var tmp = es.currentSelectedGameObject.GetComponent<TMP_InputField>();
                    if (tmp != null && tmp.isFocused) return true;
                    var ugui = es.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>();
                    if (ugui != null && ugui.isFocused) return true;
                }
            }
            catch (Exception ex) { if (Prefs.Verbose.Value) MelonLoader.MelonLogger.Warning("IsTyping threw: " + ex.Message); }
            // Also returned after an exception, so a failure reads as not typing.
            return false;
        }
    }
}
