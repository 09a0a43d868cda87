/*
 * Finds the local player's status card on the game's HUD, reads its health, shield, location and
 * flags into a CrewCard, and draws replacement cards: your own in a column with comms buttons, a
 * ready bubble and a wallet, and the rest of the crew in a grid. PickOwnCard must fill the _own*
 * references before ReadOwn reads them. HideGameCrew puts the game's crew list and your card
 * behind CanvasGroups and records their original alpha, and RestoreGameCrew puts that alpha back.
 * While they are hidden, CrewCardsLate re-zeroes them on each call and keeps the stamina and
 * status-effect parts of your card visible.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppKeepsake.Framework.Networking.Data;
using Il2CppKeepsake.Framework.Networking.Logic;
using Il2CppKeepsake.PlayerStatusBar;
using MelonLoader;
using UnityEngine;
using System.Collections.Generic;

namespace V2T {

internal static partial class BrowserUi {
    // finds your own card on the game's HUD: the health ring that shows, the box around it, its name label and location
    private static void PickOwnCard() {
        // All four references are cleared first and are set together only in the final success
        // branch, so a failed search leaves no stale card behind.
        _ownHealth = null;
        _ownLoc = null;
        _ownName = null;
        _ownBox = null;
        string why = null;
        // The counts live outside the try so the log line can still report them after an
        // exception.
        int hs = 0, ns = 0, ls = 0;
        try {
            // Inactive objects are included, so a ring counts only when Shown says so. The results
            // are unsorted, so when several rings are showing, which one is picked is not fixed.
            Il2CppArrayBase<Il2CppKeepsake.GUI_PlayerStatusBar_Health> healths = Object.FindObjectsByType<Il2CppKeepsake.GUI_PlayerStatusBar_Health>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Il2CppArrayBase<GUI_PlayerStatusBar_Name> names = Object.FindObjectsByType<GUI_PlayerStatusBar_Name>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Il2CppArrayBase<GUI_PlayerStatusBar_LocationText> locs = Object.FindObjectsByType<GUI_PlayerStatusBar_LocationText>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            hs = healths?.Length ?? 0;
            ns = names?.Length ?? 0;
            ls = locs?.Length ?? 0;
            Il2CppKeepsake.GUI_PlayerStatusBar_Health health = null;
            for (int hi = 0; hi < hs && health == null; hi++) {
                if (healths[hi] != null && Shown(healths[hi].gameObject)) {
                    health = healths[hi];
                }
            }
            if (health == null) {
                why = hs == 0 ? "no health ring" : "no health ring showing";
            } else {
                // the card: the ring's HUD box, by the game's own name for it - else the nearest ancestor that has a name label and a location under it
                Transform box = null;
                // Both upward walks share one hop counter. If the first walk stops after 8 levels,
                // the second gets at most 8 more. If it reached the root after k levels, the
                // second gets 16 - k.
                int hops = 0;
                for (Transform t = health.transform; t != null && hops < 8; t = t.parent, hops++) {
                    if (t.name == "PlayerStatusBar") {
                        box = t;
                        break;
                    }
                }
                if (box == null) {
                    // The fallback starts again at the ring and takes the first ancestor that has
                    // at least one name label and one location somewhere beneath it.
                    for (Transform p = health.transform; p != null && hops < 16; p = p.parent, hops++) {
                        bool name = false, loc = false;
                        for (int i = 0; i < ns && !name; i++) {
                            name = names[i] != null && names[i].transform.IsChildOf(p);
                        }
                        for (int j = 0; j < ls && !loc; j++) {
                            loc = locs[j] != null && locs[j].transform.IsChildOf(p);
                        }
                        if (name & loc) {
                            box = p;
                            break;
                        }
                    }
                }
                GUI_PlayerStatusBar_Name nameLabel = null;
                GUI_PlayerStatusBar_Name fallback = null;
                GUI_PlayerStatusBar_LocationText location = null;
                if (box != null) {
                    // Picks the first label under the box whose text is non-empty and not the
                    // placeholder "Name". Failing that, it takes the first label under the box at
                    // all.
                    for (int i = 0; i < ns; i++) {
                        if (names[i] == null || !names[i].transform.IsChildOf(box)) {
                            continue;
                        }
                        string text = "";
                        // A label whose text cannot be read keeps "" and is treated as empty.
                        try {
                            text = (names[i].m_PlayerName?.text ?? "").Trim();
                        } catch { }
                        if (text.Length > 0 && text != "Name") {
                            nameLabel = names[i];
                            break;
                        }
                        // the pooled empty one: kept only if no labelled one turns up
                        if (ReferenceEquals(null, fallback)) {
                            fallback = names[i];
                        }
                    }
                    if (ReferenceEquals(null, nameLabel)) {
                        nameLabel = fallback;
                    }
                    for (int j = 0; j < ls && location == null; j++) {
                        if (locs[j] != null && locs[j].transform.IsChildOf(box)) {
                            location = locs[j];
                        }
                    }
                }
                // A location is required. The name label may stay null, and ReadOwn then falls
                // back to the display name.
                if (box == null || location == null) {
                    why = "no card with a location around the health ring";
                } else if (!CardSized(box)) {
                    why = "\"" + box.name + "\" is not a card (the whole HUD, or half the screen)";
                } else {
                    _ownHealth = health;
                    _ownName = nameLabel;
                    _ownLoc = location;
                    _ownBox = box.gameObject;
                }
            }
        } catch (System.Exception ex) {
            why = ex.Message;
        }
        // The count argument is hs and the success flag is whether a ring was accepted. The reason
        // text is appended only when the search failed.
        LogSearch("own card", hs, _ownHealth != null, $"{ns} name label(s), {ls} location(s)" + (why != null ? " - not replaced: " + why : ""));
        if (_ownBox != null) {
            LogOwnBox(_ownBox.transform);
        }
    }
    /// <summary>
    /// On a 1920-wide screen, a box 960 wide is rejected and one 959 wide passes. When no screen
    /// rect can be read, the box is accepted. Errors while looking up the HUD are ignored and the
    /// width test still runs.
    /// </summary>
    private static bool CardSized(Transform box) {
        // must not be the frame that holds them all
        try {
            GameObject p = Il2Cpp.gameGUI.PlayerHUD;
            if (p != null && (box.gameObject.Pointer == p.Pointer || p.transform.IsChildOf(box))) {
                return false;
            }
        } catch { }
        Rect? node = ScreenRect(box.GetComponent<RectTransform>(), box.gameObject);
        return !node.HasValue || node.Value.width < Screen.width * 0.5f;
    }
    // what the chain is, once a change
    private static void LogOwnBox(Transform box) {
        try {
            System.Text.StringBuilder path = new System.Text.StringBuilder();
            // Names are joined as "Card < Parent < ... < ", and the walk stops once the builder
            // reaches 300 characters.
            for (Transform t = box; t != null && path.Length < 300; t = t.parent) {
                path.Append(t.name).Append(" < ");
            }
            System.Text.StringBuilder kids = new System.Text.StringBuilder();
            {
                int n = box.childCount;
                int i = 0;
                // Lists at most the first 14 children and marks inactive ones as "(off)".
                for (; i < n && i < 14; i++) {
                    Transform c = box.GetChild(i);
                    kids.Append(c.name).Append(c.gameObject.activeSelf ? "" : " (off)").Append(", ");
                }
            }
            string state = "your card = \"" + box.name + "\" (path " + path + "); children: " + kids + "own group: " + (box.GetComponent<CanvasGroup>() != null ? "yes" : "no");
            // The line is logged only when the description differs from the last one logged, so a
            // card found every frame is reported once.
            if (state != _ownCardLogged) {
                _ownCardLogged = state;
                MelonLogger.Msg("[cards] " + state);
            }
        } catch (System.Exception ex) {
            MelonLogger.Warning("[cards] your card: " + ex.Message);
        }
    }
    /// <summary>
    /// Builds your CrewCard from the references PickOwnCard found. Each read has its own try, so
    /// one failing read leaves that field at its default, for example MaxHealth 100. The method
    /// always returns true.
    /// </summary>
    private static bool ReadOwn(NetworkSessionData data) {
        string me = VoicePeers.LocalKey;
        string name = null;
        try {
            name = _ownName?.m_PlayerName?.text;
        } catch { }
        // An empty label or the "Name" placeholder falls back to the display name for the local
        // key.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == "Name") {
            name = VoiceNames.MyDisplayName(me);
        }
        CrewCard card = new CrewCard {
            You = true,
            Id = me,
            Name = (name ?? "?").Trim(),
            MaxHealth = 100
        };
        // The level, and later the bleed dictionaries, are keyed by the card's display name, not
        // its Id.
        PlayerLevels.TryGet(card.Name, out card.Level);
        try {
            string gameId = data.m_SessionOwnerOnlineUser?.Value?.Id;
            // You are the host when the session owner's id equals your local key, compared without
            // regard to case. If either one is null, the flag stays false.
            card.Host = gameId != null && (me != null) && string.Equals(gameId, me, System.StringComparison.OrdinalIgnoreCase); // the session's own owner id
        } catch { }
        // where he's sitting - the game's location line
        try {
            // An all-caps location such as "BRIDGE" becomes "Bridge"; other text passes through
            // trimmed.
            card.Station = Sentence(_ownLoc?.m_LocationText?.text);
        } catch { }
        // then the health ring's data: the magnitudes and the states
        try {
            Il2CppKeepsake.HealthComponentBlackboardData hb = _ownHealth.m_HealthBlackboardData;
            if (hb != null) {
                card.Health = RxF(hb.m_Health);
                card.Shield = RxF(hb.m_Shield);
                // The maximum is never below the current value. For example, a max read of 0 with
                // health 80 gives MaxHealth 80. If both are 0, the check below resets it to 100.
                card.MaxHealth = System.Math.Max(NetF(hb.m_CurrentMaxHealth), card.Health);
                card.MaxShield = System.Math.Max(NetF(hb.m_CurrentMaxShield), card.Shield);
                if (card.MaxHealth <= 0) {
                    card.MaxHealth = 100;
                }
            }
            // downed and defeated live on the card itself, the jump seat on the player's blackboard
            card.Downed = _ownHealth.m_IsDowned;
            card.Defeated = _ownHealth.m_IsDefeated;
            // The jump-seat flag comes from the local player controller's blackboard, not from the
            // HUD ring.
            Il2Cpp.PlayerController lp = Il2Cpp.PlayerHandler.GetPlayerHandler?.localPlayerController;
            Il2CppKeepsake.PlayerCharacterBlackboardData cb = lp != null ? lp.BlackboardData : null;
            if (cb != null) {
                card.InJumpSeat = NetB(cb.m_IsInValidJumpSeat);
            }
            // Bleed data is read only while downed and not yet defeated. Otherwise the per-name
            // bleed entries are removed.
            if (card.Downed && !card.Defeated) {
                ReadBleed(lp, ref card);
            } else {
                _bleedMax.Remove(card.Name);
                _bleedLogged.Remove(card.Name);
            }
            ReadRevive(lp, ref card);
        } catch { }
        _ownCard = card;
        // Once seated with a known rect, the rect is not re-measured. In every other case it is
        // measured again on each call.
        if (_seat && _ownRectKnown) {
            return true;
        }
        Rect? node = ScreenRect(_ownBox.GetComponent<RectTransform>(), _ownBox);
        // A rect 20 pixels wide or narrower counts as unknown, so the last good _ownRect is kept.
        _ownRectKnown = node.HasValue && node.Value.width > 20f; // off-screen / degenerate reads stay not known
        if (_ownRectKnown) {
            _ownRect = node.Value;
            // The remembered position is what MissionHome offers DrawCrewCards when your own card
            // is drawn in the column.
            RememberMissionHome(_ownRect);
        }
        return true;
    }
    // an all-caps label in sentence case
    private static string Sentence(string s) {
        s = (s ?? "").Trim();
        return s.Length >= 2 && s == s.ToUpperInvariant() ? s.Substring(0, 1) + s.Substring(1).ToLowerInvariant() : s;
    }
    // one reactive float on a blackboard, read
    private static float RxF(Il2CppUniRx.FloatReactiveProperty p) {
        // A null property or a failed read gives 0.
        try {
            return p != null ? p.Value : 0;
        } catch {
            return 0;
        }
    }
    // a networked float: the variable's boxed value
    private static float NetF(NetworkReactiveProperty<float> p) {
        try {
            // Reads through the interface's boxed-value accessor and unboxes it. A null property,
            // a null box or a failed read gives 0.
            Il2CppSystem.Object o = p != null ? p.Keepsake_Framework_Networking_Data_INetworkVariableBoxedValue_GetBoxedValue() : null;
            return o != null ? o.Unbox<float>() : 0;
        } catch {
            return 0;
        }
    }
    // a networked bool, the same way
    private static bool NetB(NetworkReactiveProperty<bool> p) {
        try {
            // A null property, a null box or a failed read gives false.
            Il2CppSystem.Object o = p != null ? p.Keepsake_Framework_Networking_Data_INetworkVariableBoxedValue_GetBoxedValue() : null;
            return o != null && o.Unbox<bool>();
        } catch {
            return false;
        }
    }
    // every late frame: keeps the game's hidden crew groups at zero and the kept parts inside your card at their parent's alpha
    internal static void CrewCardsLate() {
        // The hangar part runs on every call, whether or not the game's crew is hidden.
        HangarMeLate();
        if (!_crewHidden) {
            return;
        }
        try {
            // Alpha is written only when it has drifted from 0, so a change made elsewhere is
            // undone on the next call. Raycasts stay blocked off alongside it.
            if (_groupA != null && _groupA.alpha != 0f) {
                _groupA.alpha = 0f;
                _groupA.blocksRaycasts = false;
            }
            if (_groupB != null && _groupB.alpha != 0f) {
                _groupB.alpha = 0f;
                _groupB.blocksRaycasts = false;
            }
            // Kept parts ignore parent groups, so they copy the outer group's alpha by hand. When
            // the outer group is gone, they use 1.
            foreach ((CanvasGroup kept, CanvasGroup outer) in _keepShown) {
                if (kept != null) {
                    kept.alpha = outer != null ? outer.alpha : 1f;
                }
            }
        } catch { }
    }
    // stamina and status effects inside your card stay visible while the card itself is hidden
    private static void KeepShowing(GameObject box) {
        try {
            // The search starts at the box's parent, so the box's own group, which HideGameCrew
            // zeroes, is never taken as the outer one.
            CanvasGroup outer = box.transform.parent != null ? box.transform.parent.GetComponentInParent<CanvasGroup>() : null;
            List<GameObject> keep = new List<GameObject>();
            Il2CppArrayBase<GUI_PlayerStatusBar_Stamina> stamina = box.GetComponentsInChildren<GUI_PlayerStatusBar_Stamina>(true);
            for (int i = 0; stamina != null && i < stamina.Length; i++) {
                if (stamina[i] != null) {
                    keep.Add(stamina[i].gameObject);
                }
            }
            Il2CppArrayBase<Il2CppKeepsake.GUI_PlayerStatusBar_StatusEffects> effects = box.GetComponentsInChildren<Il2CppKeepsake.GUI_PlayerStatusBar_StatusEffects>(true);
            for (int i = 0; effects != null && i < effects.Length; i++) {
                if (effects[i] != null) {
                    keep.Add(effects[i].gameObject);
                }
            }
            foreach (GameObject go in keep) {
                // A CanvasGroup is added when one is missing. ignoreParentGroups makes the box's
                // zero alpha no longer apply to these parts.
                CanvasGroup g = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                g.ignoreParentGroups = true;
                // HideGameCrew calls this only while the list is empty and RestoreGameCrew clears
                // it, so each part is listed once per hide.
                _keepShown.Add((g, outer));
            }
            if (keep.Count > 0) {
                MelonLogger.Msg($"[cards] kept showing inside your card: {keep.Count} (stamina / status effects)");
            }
        } catch (System.Exception ex) {
            MelonLogger.Warning("[cards] keeping stamina / effects: " + ex.Message);
        }
    }
    // hides the game's crew list (and your card, when that's the second box) behind canvas groups
    private static void HideGameCrew(GameObject crewBox, GameObject cardBox) {
        // When the targets change while hidden, the old ones get their alpha back before the
        // fields are overwritten.
        if (_crewHidden) {
            if (crewBox != _hiddenA || cardBox != _hiddenB) {
                RestoreGameCrew();
            }
        }
        _hiddenA = crewBox;
        _hiddenB = cardBox;
        // A null box clears its group, so only the boxes given here are zeroed.
        TakeGroup(ref _groupA, ref _alphaA, crewBox);
        TakeGroup(ref _groupB, ref _alphaB, cardBox);
        // The message is logged only on the change from shown to hidden, not on repeat calls.
        if (!_crewHidden) {
            MelonLogger.Msg("[cards] the game's " + (_mission ? "teammate bar" : "crew list") + (cardBox != null && cardBox == _ownBox ? " and your card" : "") + " hidden (V2T's cards are up)");
        }
        if (cardBox != null && cardBox == _ownBox && _keepShown.Count == 0) {
            KeepShowing(cardBox);
        }
        _crewHidden = true;
        // The zero alpha is applied at once rather than on the next late call.
        CrewCardsLate();
    }
    /// <summary>
    /// If the same object already holds the group, the group and its saved alpha are left alone, so
    /// hiding again does not save 0 as the original. Otherwise it gets or adds a group and saves
    /// its current alpha.
    /// </summary>
    private static void TakeGroup(ref CanvasGroup g, ref float alpha0, GameObject go) {
        if (go == null) {
            g = null;
            return;
        }
        if (g != null && g.gameObject == go) {
            return;
        }
        g = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
        alpha0 = g.alpha;
    }
    private static void RestoreGameCrew() {
        if (!_crewHidden) {
            return;
        }
        // The flag is cleared before any restoring, so CrewCardsLate stops zeroing even if a step
        // below throws.
        _crewHidden = false;
        try {
            if (_groupA != null) {
                _groupA.alpha = _alphaA;
                _groupA.blocksRaycasts = true;
            }
        } catch { }
        try {
            if (_groupB != null) {
                _groupB.alpha = _alphaB;
                _groupB.blocksRaycasts = true;
            }
        } catch { }
        // Kept parts get their parent groups back at alpha 1. The list is cleared so the next hide
        // runs KeepShowing again.
        foreach ((CanvasGroup kept, CanvasGroup _) in _keepShown) {
            try {
                if (kept != null) {
                    kept.ignoreParentGroups = false;
                    kept.alpha = 1f;
                }
            } catch { }
        }
        _keepShown.Clear();
        // _groupA and _groupB stay set. If the same boxes are hidden again, TakeGroup returns
        // early and keeps their first saved alpha.
        _hiddenB = null;
        _hiddenA = null;
        MelonLogger.Msg("[cards] the game's crew list back");
    }
    // where the crew grid was last drawn
    internal static Rect CrewTopRect {
        get {
            return _crewTopRect;
        }
    }
    // the cards: your own at your slot with the blocks under it, the others in a grid
    internal static void DrawCrewCards(int fs, VoiceHud.Speaker[] crew, bool tx, float myLevel, float myPeak, float fade, System.Func<float, float> norm, System.Func<float, Color> zone, float topX, float topY, bool chatOpen) {
        // The scale is relative to 1080p and clamped: 720p gives 0.667, raised to 0.7, and 2160p
        // gives 2.0.
        _s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
        _mono = false;
        _dim = 1;
        Styles();
        // Heights from the preferences are clamped to 30–200, then multiplied by the HUD scale and
        // each panel's scale.
        float ownH = Mathf.Clamp(Prefs.CrewCardHeight.Value, 30, 200);
        float crewH = Mathf.Clamp(Prefs.CrewCardTeamHeight.Value, 30, 200);
        ownH = Mathf.Round(ownH * Prefs.HudScaleFactor * Prefs.PanelScale(Prefs.OwnCardScale));
        crewH = Mathf.Round(crewH * Prefs.HudScaleFactor * Prefs.PanelScale(Prefs.CrewGridScale));
        Event ev = Event.current;
        // Input is live only when the HUD is clickable and fully faded in. Otherwise any volume
        // drag in progress is committed and ended.
        bool live = HudClickable && fade >= 0.99f;
        if (!live && _volDragKey != null) {
            PlayerVolumes.Commit(_volDragKey, "(Esc menu closed mid-drag)");
            _volDragKey = null;
        }
        bool mine = MeCardUp;
        bool inCol = (_mission && _ownWanted) | mine;
        // Sizes scale from a 58-pixel base. An ownH of 58 gives px 20, magY 1, a 310 by 58 card
        // and gap 4, with smallPx 18 and padH 25. An ownH of 87 gives px 30 and a 465 by 87 card.
        int px = System.Math.Max(8, Mathf.RoundToInt(20f * ownH / 58f));
        int smallPx = System.Math.Max(8, Mathf.RoundToInt(px * 0.88f));
        float magY = px / 20f;
        float magH = smallPx / 20f;
        float gap = Mathf.Round(4 * magY);
        float padH = Mathf.Round(28f * magH);
        float cardH = Mathf.Round(58 * magY);
        float cardW = Mathf.Round(310 * magY);
        // The anchor comes first from your mission card's rect, then a home rect, then 3.5% of the
        // screen width. cy is the column's bottom edge. It uses the card bottom, else the hangar
        // crew foot plus 6*_s plus padH, else the home top minus 8*_s, else 80% of the screen
        // height.
        Rect? own = _mission && _ownWanted && _ownRectKnown ? _ownRect : (Rect?)null;
        Rect? home = null;
        if (!inCol) {
            if (!_mission) {
                home = _hangarStatsKnown ? _hangarStats : (Rect?)null;
            } else {
                home = _ownRectKnown ? _ownRect : (Rect?)null;
            }
        }
        float cx = Mathf.Round(own.HasValue ? own.GetValueOrDefault().x : home.HasValue ? home.GetValueOrDefault().x : Screen.width * 0.035f);
        float cy = own.HasValue ? own.Value.yMax : ((!_mission && _hangarCrewFootKnown) ? (_hangarCrewFoot + Mathf.Round(6 * _s) + padH) : (home.HasValue ? home.Value.y - Mathf.Round(8 * _s) : Screen.height * 0.8f));
        // When MeCardUp is set, the mission home wins, and the hangar stats' bottom-left is used
        // when there is no mission home.
        if (mine) {
            float homeX, homeY;
            if (MissionHome(out homeX, out homeY)) {
                cx = Mathf.Round(homeX);
                cy = homeY;
            } else if (_hangarStatsKnown) {
                cx = Mathf.Round(_hangarStats.x);
                cy = _hangarStats.yMax;
            }
        }
        // Keeps the column's bottom at least 34*_s above the bottom of the screen.
        cy = System.Math.Min(cy, Screen.height - Mathf.Round(34 * _s));
        // col is the column height. In the 58 case with the card shown it is 58 + 4 + 25 = 87.
        float col = (inCol ? cardH + gap : 0) + padH;
        // A placed position is the column's top-left, so col is added to get the bottom. The size
        // uses last frame's block rect, set below.
        Vector2? place = PlacedAt(Prefs.OwnCardX, Prefs.OwnCardY, new Vector2(System.Math.Max(inCol ? cardW : 0, _ownBlockRect.width), col));
        if (place.HasValue) {
            cx = place.Value.x;
            cy = place.Value.y + col;
        }
        // With cy 900 and col 87, the column's top is 813.
        float blocks = Mathf.Round(cy - (inCol ? cardH + gap : 0) - padH); // its top edge
        float bubbleY = blocks;
        float bubble = 0;
        float writeGap = Mathf.Round(6 * magY);
        if (inCol) {
            if (mine) {
                DrawHangarMeCard(new Rect(cx, blocks, cardW, cardH), px, fade, tx, myLevel, myPeak, norm, zone);
                // The ready bubble sits to the right of the card, and its returned width widens
                // the block rect.
                bubble = DrawReadyBlock(cx + cardW + writeGap, blocks, cardH, fade, magY);
            } else {
                DrawMissionCard(new Rect(cx, blocks, cardW, cardH), _ownCard, crew, tx, myLevel, myPeak, px, fade, live, ev, norm, zone);
            }
            blocks += cardH + gap;
        }
        float buttonsEnd;
        if (inCol) {
            float row = TabW(magY);
            // With the card shown, the buttons start one tab width in and are limited to the card
            // width minus that tab. They are centred vertically in the pad below the card.
            buttonsEnd = CommsButtons(cx + row, blocks + padH / 2f, smallPx, fade, live, ev, cardW - row);
        } else {
            buttonsEnd = CommsButtons(cx, blocks + padH / 2f, smallPx, fade, live, ev, 0f);
        }
        float outerEdge = inCol ? cardW + (bubble > 0 ? writeGap + bubble : 0) : 0;
        // The rect covers the card, bubble and buttons. It is reused next frame as the placement
        // size.
        _ownBlockRect = new Rect(cx, bubbleY, System.Math.Max(outerEdge, buttonsEnd - cx), col);
        _walletRect = Rect.zero;
        if (mine && _chips.Count > 0) {
            float walletScale = Prefs.PanelScale(Prefs.WalletScale);
            int walletPx = System.Math.Max(8, Mathf.RoundToInt(px * 0.9f * walletScale));
            float walletW = Mathf.Round(cardW * walletScale);
            // The wallet is drawn twice: first only to measure it at the origin, then for real. By
            // default it sits 8*_s above the column.
            Rect probe = DrawWallet(0, 0, walletPx, walletW, fade, true); // its size first, at 0,0
            Vector2? moved = PlacedAt(Prefs.WalletX, Prefs.WalletY, probe.size);
            Vector2 at = moved.HasValue ? moved.GetValueOrDefault() : new Vector2(cx, bubbleY - Mathf.Round(8 * _s) - probe.height);
            _walletRect = DrawWallet(at.x, at.y, walletPx, walletW, fade, false);
            if (!moved.HasValue) {
                // Raising bubbleY to the wallet's top keeps the grid's bottom limit above the
                // wallet.
                bubbleY = System.Math.Min(bubbleY, _walletRect.y);
            }
        }
        _cardsDrawnAt = Time.unscaledTime;
        _crewTopRect = Rect.zero;
        // While chat is open, no grid is drawn and CrewTopRect stays zero.
        if (chatOpen) {
            return;
        }
        List<CrewCard> cards = CardsShown();
        bool wantInvite = _inviteWanted && !_layoutEdit; // never in layout edit
        int count = cards.Count + (wantInvite ? 1 : 0);
        if (count == 0) {
            return;
        }
        // A grid counts as placed when both position preferences are non-negative. It then runs
        // from that fraction of the height down to 8*_s above the bottom.
        bool gridPlaced = Prefs.CrewGridX != null && Prefs.CrewGridX.Value >= 0f && Prefs.CrewGridY.Value >= 0f;
        // Two columns are used from four cards up. The invite cell adds rows but never columns, so
        // 4 cards plus an invite gives 2 columns and 3 rows.
        int cols = cards.Count >= 4 ? 2 : 1;
        int rows = (count + cols - 1) / cols;
        // The bottom limit is the higher of 75% of the height and 12*_s above the own column or
        // wallet. An input field below topY lowers it by six font sizes or 10% of the height,
        // whichever is larger.
        float bottomY = System.Math.Min(Screen.height * 0.75f, bubbleY - Mathf.Round(12 * _s));
        Rect input;
        if (ChatBridge.TryInputFieldRect(out input) && input.y > topY) {
            bottomY = System.Math.Min(bottomY, input.y - System.Math.Max(fs * 6f, Screen.height * 0.1f));
        }
        if (gridPlaced) {
            topY = Mathf.Clamp01(Prefs.CrewGridY.Value) * Screen.height;
            bottomY = Screen.height - Mathf.Round(8 * _s);
        }
        // the grid's cell size, shrunk once when it would run past the bottom limit
        int cardPx = 0;
        float mag = 0, cellGap = 0, cellH = 0, cellW = 0, gridH = 0;
        // Pass 0 measures the grid at full size. Pass 1 shrinks it only when it is taller than the
        // room and the room is at least 40, never below 0.55. For example, 5 rows of 58 with gap 6
        // make 314. With 200 of room that gives a shrink of about 0.64 and cardPx 13.
        for (int pass = 0; pass < 2; pass++) {
            float shrink = 1f;
            if (pass == 1) {
                float room = bottomY - topY;
                if (gridH <= room || room < 40f) {
                    break;
                }
                shrink = Mathf.Max(0.55f, room / gridH);
            }
            cardPx = System.Math.Max(8, Mathf.RoundToInt(20f * crewH / 58f * shrink));
            mag = cardPx / 20f;
            cellGap = Mathf.Round(6 * mag);
            cellH = Mathf.Round(58 * mag);
            // Two-column cells are narrowed to 88% of the width.
            cellW = Mathf.Round(310 * mag * (cols == 2 ? 0.88f : 1f));
            gridH = rows * (cellH + cellGap) - cellGap;
        }
        float gridW = cols * cellW + (cols - 1) * cellGap;
        Vector2? user = PlacedAt(Prefs.CrewGridX, Prefs.CrewGridY, new Vector2(gridW, gridH));
        if (user.HasValue) {
            // A dragged grid position overrides the topX and topY passed in.
            topX = user.Value.x; // where the drag left it
            topY = user.Value.y;
        }
        float gridX = Mathf.Round(topX);
        float gridY = Mathf.Round(topY);
        int nth = 0;
        foreach (CrewCard c in cards) {
            // Cells fill row by row. nth % cols picks the column and nth / cols the row, and the
            // invite card takes the next free cell.
            Rect node = new Rect(gridX + nth % cols * (cellW + cellGap), gridY + nth / cols * (cellH + cellGap), cellW, cellH);
            if (_mission) {
                DrawMissionCard(node, c, crew, tx, myLevel, myPeak, cardPx, fade, live, ev, norm, zone);
            } else {
                DrawCrewCard(node, c, crew, tx, myLevel, myPeak, cardPx, fade, live, ev, norm, zone);
            }
            nth++;
        }
        if (wantInvite) {
            DrawInviteCard(new Rect(gridX + nth % cols * (cellW + cellGap), gridY + nth / cols * (cellH + cellGap), cellW, cellH), cardPx, fade, live, ev);
        }
        _crewTopRect = new Rect(gridX, gridY, gridW, gridH);
    }
    // a card's body colour
    private static Color CardColour(CrewCard c) {
        // The order is: your own green, then a faux colour, then the player-level colour, then
        // game colours by Id and then by name, and finally white.
        if (c.You) {
            return OwnGreen;
        }
        Color fake;
        if (FauxColour(c, out fake)) {
            return fake;
        }
        Color card;
        if (PlayerLevels.TryColour(c.Name, out card)) {
            return card;
        }
        Color game;
        // && binds tighter than ||, so the Id is tried only when it is non-null. The name, with
        // null read as "", is tried after it.
        if (c.Id != null && _gameColours.TryGetValue(c.Id, out game) || _gameColours.TryGetValue(c.Name ?? "", out game)) {
            return game;
        }
        Color name;
        // A last lookup by name. When it fails, the card is white.
        if (!PlayerLevels.TryColour(c.Name, out name)) {
            return Color.white;
        }
        return name;
    }
    private static float NameLine(Rect bub, float barY) {
        // The midpoint between one pixel below the bubble's top and the bar. A bubble at y 100
        // with the bar at 131 gives 116.
        return (bub.y + 1 + barY) / 2;
    }
    private static float TabW(float k) {
        // One tab is 28 pixels at scale 1.
        return Mathf.Round(28f * k);
    }
    // a rounded corner for the card's outline, as an alpha mask - cached by radius and side
    private static Texture2D Fillet(int rad, bool top, bool left = true) {
        // The radius times 4, plus one bit for the bottom side and one for the right side, gives
        // each radius and corner its own key.
        int k = rad * 4 + (top ? 0 : 1) + (left ? 0 : 2);
        Texture2D tex;
        if (_fillets.TryGetValue(k, out tex) && tex != null) {
            return tex;
        }
        int s = rad + 1;
        tex = NewTex(s, s);
        Color32[] pixels = new Color32[s * s];
        for (int row = 0; row < s; row++) {
            for (int col = 0; col < s; col++) {
                // The distance is measured from the arc's centre, one radius in from the corner.
                // Pixels beyond the radius come out opaque and those inside clear, with about a
                // one-pixel blend between. For a radius of 4, the outer corner pixel gets alpha
                // 255 and the inner one 0.
                float dx = left ? System.Math.Max(rad - (col + 0.5f), 0) : System.Math.Max(col + 0.5f - (s - rad), 0);
                float dy = top ? System.Math.Max(rad - (row + 0.5f), 0) : System.Math.Max(row + 0.5f - (s - rad), 0);
                float dist = Mathf.Sqrt(dx * dx + dy * dy) - rad;
                byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f + dist) * 255);
                // Rows are written flipped because Texture2D pixel data starts at the bottom row.
                pixels[(s - 1 - row) * s + col] = new Color32(255, 255, 255, alpha);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, false);
        _fillets[k] = tex;
        return tex;
    }
} // class BrowserUi
} // ns V2T
