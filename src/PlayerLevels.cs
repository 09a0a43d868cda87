using System;
using System.Collections.Generic;
using Il2CppKeepsake;
using MelonLoader;
using UnityEngine;

namespace V2T;

/// <summary>
/// The crewmates' levels AND their chosen nameplate colours, for the comms-panel dots, the tooltips,
/// the chat ping and the speech bubbles. It mirrors them into plain dictionaries, so the code that draws
/// never has to reach into the game's objects.
///
/// <para>Levels are read off each player's controller. Colours are read off each guildmate's own nameplate:
/// its tint, its material, or the sprite's own pixels. The game's player list and the local player's own
/// colour can also be handed in from outside.</para>
///
/// <para>The refresh runs every few seconds. While the roster settles it walks the scene on each pass; once
/// settled, it walks again only slowly, and only while someone's level is still missing. Forgetting clears
/// everything for the next session.</para>
/// </summary>
internal static class PlayerLevels
{
    /// <summary>How often the dictionaries are refreshed.</summary>
    private const float RefreshSeconds = 3f;

    /// <summary>A roster change schedules this many quick passes, because the rows (and everyone else's
    /// colours) were filled in over a few scans rather than all on the one that saw a new name.</summary>
    private const int SettleScans = 5;

    /// <summary>How long an empty pass waits before trying again. A full scan walks the whole scene, so once
    /// the settle scans are spent the walk backs off to once per this, and a changed roster still brings it
    /// straight back.</summary>
    private const float SlowRetrySeconds = 30f;

    /// <summary>
    /// Starts at 0, so the first Tick runs at once.
    /// </summary>
    private static float _nextAt;
    private static float _slowRetryAt;
    private static bool _warned;
    private static Il2Cpp.PlayerController[] _players;
    private static Il2CppKeepsake.HUDIconStandard_PlayerIcon[] _icons;
    private static int _scansLeft;
    private static bool _loggedRead;

    /// <summary>The progression sheet, for the dump only.</summary>
    private static Il2CppKeepsake.ProgressionValueSheet _sheet;
    private static float _sheetRetryAt;

    /// <summary>The rank sheet is dumped once.</summary>
    private static bool _dumped;

    /// <summary>Standard's top level; Refined runs this one to <see cref="RefinedTo"/>, Advanced this one to
    /// <see cref="AdvancedTo"/>, and anything above is Superior.</summary>
    private const int StandardTo = 4;
    private const int RefinedTo = 8;
    private const int AdvancedTo = 12;

    /// <summary>PlayerController.PlayerName (case-insensitive), trimmed, to level.</summary>
    private static readonly Dictionary<string, int> ByName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Nameplate text to plate colour, learned from the nameplates (and refreshed from the game's
    /// own list when that is handed in). Once a name is known it is used even if a later scan goes blind
    /// again. Cleared by <see cref="Forget"/>.</summary>
    private static readonly Dictionary<string, Color> ColourByName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// -1 makes the first non-empty session count as a change.
    /// </summary>
    private static int _lastMembers = -1;

    /// <summary>The old rank-shape colours. Nothing reads this map any more.</summary>
    private static readonly Dictionary<int, Color> RankColours = new();

    /// <summary>The colour for a player whose name or level nobody could read.</summary>
    private static readonly Color Fallback = new(0.25f, 1f, 0.4f);

    // The four rank colours, for RankColor.
    private static readonly Color Standard = new(0.29f, 0.871f, 0.502f); // #4ade80
    private static readonly Color Refined = new(0.22f, 0.741f, 0.973f);  // #38bdf8
    private static readonly Color Advanced = new(0.91f, 0.475f, 0.976f); // #e879f9
    private static readonly Color Superior = new(1f, 0.353f, 0.176f);    // #ff5a2d

    /// <summary>Nameplates already dumped, so each is logged once.</summary>
    private static readonly HashSet<string> Dumped = new(StringComparer.OrdinalIgnoreCase);

    private static int _lastIconCount = -1;

    public static void Tick()
    {
        var now = Time.unscaledTime;
        if (now < _nextAt) return;
        _nextAt = now + RefreshSeconds;

        try
        {
            var members = ChatBridge.SessionMembers()?.Count ?? 0;
            if (members <= 0)
            {
                // Nobody in the session: drop the controllers and nameplates, but keep the readings.
                _players = null;
                _icons = null;
                _lastMembers = members;
                _scansLeft = 0;
                return;
            }

            if (members != _lastMembers)
            {
                // People arrived or left: walk the scene again, and keep scanning for a few passes after,
                // because the rows - and everyone else's colours - are filled in over the next few refreshes.
                _lastMembers = members;
                _scansLeft = SettleScans;
            }
            // A destroyed Unity object compares equal to null. Max keeps whatever settle count is
            // already larger.
            if (_players != null && AnyGone(_players)) _scansLeft = Math.Max(_scansLeft, SettleScans);

            // Walk the scene while settling; once settled, only every SlowRetrySeconds while a player or
            // a level is still missing.
            var scan = _scansLeft > 0;
            if (scan)
            {
                _scansLeft--;
                // Spending the last settle scan arms the slow timer. After a roster change at t=0
                // the scans fall at 0, 3, 6, 9 and 12, and the earliest slow retry is at 42.
                if (_scansLeft == 0) _slowRetryAt = now + SlowRetrySeconds;
            }
            else if ((_players == null || _players.Length < members || MissingLevel()) && now >= _slowRetryAt)
            {
                scan = true;
                _slowRetryAt = now + SlowRetrySeconds;
            }

            if (scan)
            {
                // Both lookups walk the whole scene, which is why they are rationed.
                _players = UnityEngine.Object.FindObjectsByType<Il2Cpp.PlayerController>(FindObjectsSortMode.None);
                _icons = UnityEngine.Object.FindObjectsByType<HUDIconStandard_PlayerIcon>(FindObjectsSortMode.None);
            }
            var players = _players;
            if (players == null) return;

            var found = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < players.Length; i++)
            {
                var player = players[i];
                if (player == null) continue;
                string name = null;
                var level = 0;
                // Each read has its own guard, so one failing property does not lose the other.
                try { name = player.PlayerName; } catch { }
                try
                {
                    var data = player.PlayerData;
                    if (data != null) level = ReadLevel(data);
                }
                catch { }
                if (string.IsNullOrWhiteSpace(name) || !Plausible(level)) continue;
                // Keyed by the trimmed name. When two controllers share a name, the later one
                // wins.
                found[name.Trim()] = level;
            }

            // Swap wholesale so a departed player's level does not linger into the session limits.
            ByName.Clear();
            foreach (var kv in found) ByName[kv.Key] = kv.Value;

            // A fresh scan is the retry for the colours too: the nameplates may have arrived after the
            // last one.
            if (scan) LearnCrewColours(_icons);

            // The progression sheet is only looked up for the verbose dump.
            if (Prefs.Verbose.Value) Sheet();
        }
        catch (Exception ex)
        {
            // Warned once per run. Forget does not reset it.
            if (!_warned)
            {
                _warned = true;
                MelonLogger.Warning("[levels] could not read player levels: " + ex.Message);
            }
        }
    }

    private static bool AnyGone(Il2Cpp.PlayerController[] players)
    {
        for (var i = 0; i < players.Length; i++) if (players[i] == null) return true;
        return false;
    }

    /// <summary>Some named player has no readable level yet, so keep rescanning until the number arrives.</summary>
    private static bool MissingLevel()
    {
        var players = _players;
        // No controllers counts as missing, so the slow retry keeps going.
        if (players == null) return true;
        for (var i = 0; i < players.Length; i++)
        {
            string name = null;
            try { name = players[i]?.PlayerName; } catch { }
            // Unreadable levels never reach ByName, so such a player stays missing.
            if (!string.IsNullOrWhiteSpace(name) && !ByName.ContainsKey(name.Trim())) return true;
        }
        return false;
    }

    /// <summary>A real level: 1 to 999. 0 means it has not been read yet.</summary>
    private static bool Plausible(int level) => level > 0 && level <= 999;

    /// <summary>The real level, whichever part of the game fills it in.</summary>
    private static int ReadLevel(Il2CppKeepsake.Data.PlayerData data)
    {
        // The boxed network variable first, then the raw backing field behind it. Each is trusted only
        // inside Plausible's 1-999; on a bad read the level simply is not known yet and 0 is returned.
        var boxed = 0;
        var raw = 0;
        try
        {
            var v = data.m_Level.Keepsake_Framework_Networking_Data_INetworkVariableBoxedValue_GetBoxedValue();
            if (v != null) boxed = v.Unbox<int>();
        }
        catch { }
        try { raw = data.m_Level.m_InternalValue; } catch { }
        if (!_loggedRead && (boxed != 0 || raw != 0))
        {
            // Set even when not verbose, so turning verbose on later logs nothing here.
            _loggedRead = true;
            if (Prefs.Verbose.Value)
                MelonLogger.Msg($"[levels] level read: boxed={boxed} raw={raw} (using the plausible one)");
        }
        // Boxed is preferred when both are plausible. With boxed 0 and raw 7, the result is 7.
        if (Plausible(boxed)) return boxed;
        if (Plausible(raw)) return raw;
        return 0;
    }

    public static bool TryGet(string name, out int level)
    {
        level = 0;
        return !string.IsNullOrWhiteSpace(name) && ByName.TryGetValue(name.Trim(), out level)
                                                && Plausible(level);
    }

    /// <summary>0 standard, 1 refined, 2 advanced, 3 superior - the four ranks' colour groups.</summary>
    public static int Tier(int level)
    {
        // Boundaries: 4 gives 0, 5 and 8 give 1, 9 and 12 give 2, 13 gives 3. An unreadable level
        // falls in tier 0.
        if (!Plausible(level)) return 0;
        if (level <= StandardTo) return 0;
        if (level <= RefinedTo) return 1;
        if (level <= AdvancedTo) return 2;
        return 3;
    }

    /// <summary>The rank colour for a level, or the fallback colour when the level is not plausible.</summary>
    public static Color RankColor(int level)
    {
        // Unlike Tier, an unreadable level gets Fallback, not Standard.
        if (!Plausible(level)) return Fallback;
        if (level <= StandardTo) return Standard;
        if (level <= RefinedTo) return Refined;
        if (level <= AdvancedTo) return Advanced;
        return Superior;
    }

    /// <summary>Records the local player's colour. Only fills a name not already known, so the nameplates
    /// and the game's list stay the source of truth once they have one.</summary>
    public static void RememberOwn(string name, Color colour)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var key = name.Trim();
        // Never overwrites a colour already learned.
        if (ColourByName.ContainsKey(key)) return;
        ColourByName[key] = colour;
        MelonLogger.Msg($"[colors] {key} (you) -> {colour} (from your name in the game's chat)");
    }

    /// <summary>A plate colour the game drew in its player list. The hue is lifted to full value, and a
    /// different colour replaces a known one; an unchanged colour is ignored, so only new or changed
    /// colours are logged.</summary>
    public static void SetGameColour(string name, Color raw)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var key = name.Trim();
        var max = Math.Max(raw.r, Math.Max(raw.g, raw.b));
        var min = Math.Min(raw.r, Math.Min(raw.g, raw.b));
        // Lifting keeps the hue: (0.4, 0.2, 0.1) has max 0.4 and spread 0.3, and becomes (1, 0.5,
        // 0.25). Near-black or grey readings are kept as read, and alpha is ignored.
        var c = max > 0.05f && max - min >= 0.08f
            ? new Color(raw.r / max, raw.g / max, raw.b / max)       // the hue, at full value- so a dim read matches a bright one
            : new Color(raw.r, raw.g, raw.b);

        // Compared channel by channel after lifting. A difference of 0.02 or more in any channel
        // replaces the colour.
        if (ColourByName.TryGetValue(key, out var known)
            && Math.Abs(known.r - c.r) < 0.02f && Math.Abs(known.g - c.g) < 0.02f && Math.Abs(known.b - c.b) < 0.02f)
            return;
        var changed = ColourByName.ContainsKey(key);
        ColourByName[key] = c;
        MelonLogger.Msg($"[colors] {key} -> {c} (the game's player list{(changed ? " - the game recoloured them" : "")})");
    }

    /// <summary>A name's known plate colour.</summary>
    public static bool TryColour(string name, out Color colour)
    {
        colour = Fallback;
        if (string.IsNullOrWhiteSpace(name) || !ColourByName.TryGetValue(name.Trim(), out var known)) return false;
        colour = known;
        return true;
    }

    /// <summary>The longest known name the text starts with: its length and its colour, and false when no
    /// known name matches.</summary>
    public static bool LeadingName(string text, out int length, out Color colour)
    {
        length = 0;
        colour = Fallback;
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var kv in ColourByName)
        {
            // The longest key wins whatever the dictionary order. Among equal lengths, the first
            // enumerated wins. There is no word boundary: "Al" matches "Alfred".
            if (kv.Key.Length <= length || text.Length < kv.Key.Length) continue;
            if (string.Compare(text, 0, kv.Key, 0, kv.Key.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
            length = kv.Key.Length;
            colour = kv.Value;
        }
        return length > 0;
    }

    private static void LearnCrewColours(HUDIconStandard_PlayerIcon[] icons)
    {
        try
        {
            if (icons == null) return;
            // Logged when the number of nameplates changes; steady-state rescans of the same icons stay silent.
            if (Prefs.Verbose.Value && icons.Length != _lastIconCount)
            {
                _lastIconCount = icons.Length;
                MelonLogger.Msg($"[colors] {icons.Length} player nameplate(s) in the scene");
            }
            // Every nameplate gets its (name -> plate colour) read, so the dots and tooltips fill the
            // roster in teammate by teammate as players trickle into the lobby instead of sitting blank
            // until the whole crew is visible the same frame.
            for (var i = 0; i < icons.Length; i++)
            {
                var icon = icons[i];
                if (icon == null || icon.m_PlayerNameText == null || icon.m_IconImage == null) continue;
                var who = (icon.m_PlayerNameText.text ?? "").Trim();
                // A known name is skipped, so a plate's colour is learned once. Later recolours
                // arrive only through SetGameColour.
                if (who.Length == 0 || ColourByName.ContainsKey(who)) continue;
                if (Prefs.Verbose.Value) DumpIcon(icon, who);
                if (IconColour(icon.m_IconImage, who, out var c))
                {
                    ColourByName[who] = c;
                    MelonLogger.Msg($"[colors] {who} -> {c}");
                }
            }
        }
        catch (Exception ex)
        {
            if (Prefs.Verbose.Value) MelonLogger.Warning("[colors] reading the nameplates: " + ex.Message);
        }
    }

    /// <summary>One line per nameplate, once, so an unfamiliar build tells us in one log where the colour lives.</summary>
    private static void DumpIcon(HUDIconStandard_PlayerIcon icon, string who)
    {
        try
        {
            // Dumped is never cleared, not even by Forget, so each name is dumped once per run.
            if (!Dumped.Add(who)) return;

            UnityEngine.UI.Image img = icon.m_IconImage;
            MelonLogger.Msg($"[icon] {who}: image " + (img == null ? "null" : $"colour {img.color}"));
            if (img != null)
            {
                var spr = img.sprite;
                MelonLogger.Msg("[icon]    sprite: " + (spr == null ? "null" : $"\"{spr.name}\" rect {spr.textureRect}"));
                if (spr != null && spr.texture != null) MelonLogger.Msg($"[icon]    sprite texture: \"{spr.texture.name}\" {spr.texture.width}x{spr.texture.height}");

                var mat = img.material;
                MelonLogger.Msg("[icon]    material: " + (mat == null ? "null" : $"\"{mat.name}\" shader \"" + (mat.shader == null ? "?" : mat.shader.name) + "\""));
                if (mat != null && mat.shader != null)
                {
                    var sh = mat.shader;
                    var count = sh.GetPropertyCount();
                    for (var p = 0; p < count; p++)
                    {
                        var name = sh.GetPropertyName(p);
                        var type = sh.GetPropertyType(p);
                        if (type == UnityEngine.Rendering.ShaderPropertyType.Color) MelonLogger.Msg($"[icon]       colour {name} = {mat.GetColor(name)}");
                        else if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                        {
                            var tex = mat.GetTexture(name);
                            if (tex != null) MelonLogger.Msg($"[icon]       texture {name} = \"{tex.name}\"");
                        }
                    }
                }
            }
            var kids = icon.GetComponentsInChildren<UnityEngine.UI.Image>(true);
            if (kids != null)
                for (var i = 0; i < kids.Length && i < 12; i++)
                {
                    var k = kids[i];
                    if (k == null) continue;
                    var sp = k.sprite == null ? "none" : k.sprite.name;
                    MelonLogger.Msg($"[icon]    sibling \"{k.gameObject.name}\" colour {k.color} sprite \"{sp}\"");
                }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[icon] dump failed: " + ex.Message);
        }
    }

    /// <summary>Reads one nameplate's icon colour, trying each place it can live: the tint, the material's
    /// colour properties, and last the icon's sprite sampled where it sits.</summary>
    private static bool IconColour(UnityEngine.UI.Image img, string who, out Color colour)
    {
        colour = Fallback;
        if (img == null) return false;

        if (Colourful(img.color, out colour))
        {
            if (Prefs.Verbose.Value) MelonLogger.Msg($"[colors] {who}: from the tint");
            return true;
        }

        try
        {
            var mat = img.material;
            if (mat != null)
            {
                // Tried in this order, and the first colourful one wins. A missing or failing
                // material falls through to the sprite.
                foreach (var p in new[] { "_PlayerColor", "_Color", "_BaseColor", "_TintColor" })
                {
                    if (!mat.HasProperty(p)) continue;
                    if (Colourful(mat.GetColor(p), out colour))
                    {
                        if (Prefs.Verbose.Value) MelonLogger.Msg($"[colors] {who}: from the material {p}");
                        return true;
                    }
                }
            }
        }
        catch { }

        try
        {
            // The tint and the material carry no colour: the sprite's own pixels are all that is left.
            var spr = img.sprite;
            if (spr == null) return false;
            var tex = spr.texture;
            if (tex == null) return false;
            if (SampleSprite(tex, spr.textureRect, out colour))
            {
                if (Prefs.Verbose.Value) MelonLogger.Msg($"[colors] {who}: from the sprite \"{spr.name}\"");
                return true;
            }
        }
        catch (Exception ex)
        {
            if (Prefs.Verbose.Value) MelonLogger.Warning($"[colors] {who}: sprite sample failed - {ex.Message}");
        }

        return false;
    }

    /// <summary>A usable colour - not grey, black or see-through - lifted to full value.</summary>
    private static bool Colourful(Color c, out Color lifted)
    {
        lifted = Fallback;
        var max = Math.Max(c.r, Math.Max(c.g, c.b));
        var min = Math.Min(c.r, Math.Min(c.g, c.b));
        // (0.9, 0.85, 0.85) has a spread of 0.05 and is rejected as grey.
        if (c.a < 0.2f || max < 0.15f || max - min < 0.08f) return false; // white, black, grey, or see-through
        lifted = max > 0.05f
            ? new Color(c.r / max, c.g / max, c.b / max)                  // the hue, at full value
            : new Color(c.r, c.g, c.b);
        return true;
    }

    /// <summary>The average colour of the opaque, saturated pixels in a texture's rectangle, lifted to the
    /// hue at full value. The rectangle is blitted into a 24x24 render texture first and read back from
    /// there, rather than reading the full-size source.</summary>
    private static bool SampleSprite(UnityEngine.Texture tex, Rect rect, out Color colour)
    {
        colour = Fallback;
        RenderTexture crop = null, prev = null;
        Texture2D shot = null;
        try
        {
            // Guards the divisions below and an empty rect.
            if (tex.width <= 0 || tex.height <= 0 || rect.width < 1 || rect.height < 1) return false;
            const int side = 24;
            // UV units. In a 512-wide texture, a rect at x=128 and 64 wide gives an offset of 0.25
            // and a scale of 0.125.
            var scale = new Vector2(rect.width / tex.width, rect.height / tex.height);
            var offset = new Vector2(rect.x / tex.width, rect.y / tex.height);
            crop = RenderTexture.GetTemporary(side, side, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // Saved so it can be restored in finally. ReadPixels reads from RenderTexture.active,
            // hence the switch to crop below.
            prev = RenderTexture.active;
            // The GPU copy scales the sprite's rect down to 24x24, so the source texture is never
            // read on the CPU.
            UnityEngine.Graphics.Blit(tex, crop, scale, offset);

            RenderTexture.active = crop;
            // Hidden and not saved. It is destroyed in finally.
            shot = new Texture2D(side, side, TextureFormat.RGBA32, false) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            shot.ReadPixels(new Rect(0, 0, side, side), 0, 0, false);
            shot.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            // Saturation-weighted: outlines add neutral grey too, and a plain average gives a coloured
            // glyph as much voice as its own dark outline.
            var pixels = shot.GetPixels();
            float r = 0, g = 0, b = 0, weight = 0;
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                if (p.a < 0.4f) continue;                                // transparent area is no vote
                var mx = Math.Max(p.r, Math.Max(p.g, p.b));
                var mn = Math.Min(p.r, Math.Min(p.g, p.b));
                var sat = mx - mn;
                if (mx < 0.12f || sat < 0.08f) continue;                 // black, white and grey have no hue of their own
                // Weight is alpha times saturation. Pure red (1, 0, 0) weighs 1, and pale (0.6,
                // 0.5, 0.5) weighs 0.1.
                var w = p.a * sat;
                r += p.r * w;
                g += p.g * w;
                b += p.b * w;
                weight += w;
            }
            // No coloured pixel at all means no colour.
            if (weight <= 0.0001f) return false;
            var avg = new Color(r / weight, g / weight, b / weight);
            var max = Math.Max(avg.r, Math.Max(avg.g, avg.b));
            if (max < 0.05f) return false;
            colour = new Color(avg.r / max, avg.g / max, avg.b / max);
            return true;
        }
        finally
        {
            // Restored, and the temporary texture released, even when sampling fails.
            try { RenderTexture.active = prev; } catch { }
            if (crop != null) RenderTexture.ReleaseTemporary(crop);
            if (shot != null) UnityEngine.Object.Destroy(shot);
        }
    }
    
    /// <summary>Dumps the live rank sheet once: each rank's start level, its material, and the material's
    /// colour, texture and vector properties.</summary>
    private static void DumpRanks(ProgressionValueSheet sheet)
    {
        if (_dumped || !Prefs.Verbose.Value) return;
        // Set before the try, so a dump that fails is not retried.
        _dumped = true;
        try
        {
            var ranks = sheet.m_PlayerLevelRanks;
            var n = ranks == null ? 0 : ranks.Count;
            MelonLogger.Msg($"[ranks] max level {sheet.m_MaxPlayerLevel}, {n} rank(s):");
            for (var i = 0; i < n; i++)
            {
                var r = ranks[i];
                if (r == null) continue;
                var mat = r.m_RankIcon;
                string matName = "null", shader = "null";
                try
                {
                    if (mat != null) { matName = mat.name; shader = mat.shader == null ? "null" : mat.shader.name; }
                }
                catch { }
                MelonLogger.Msg($"[ranks]  from level {r.m_RankStartLevel}: material \"{matName}\" shader \"{shader}\" aug {r.m_AugmentationCapacity}");
                if (mat == null) continue;
                try
                {
                    var sh = mat.shader;
                    var count = sh.GetPropertyCount();
                    for (var p = 0; p < count; p++)
                    {
                        var name = sh.GetPropertyName(p);
                        var type = sh.GetPropertyType(p);
                        if (type == UnityEngine.Rendering.ShaderPropertyType.Color)
                            MelonLogger.Msg($"[ranks]      colour {name} = {mat.GetColor(name)}");
                        else if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                        {
                            var tex = mat.GetTexture(name);
                            MelonLogger.Msg($"[ranks]      texture {name} = " + (tex == null ? "null" : $"{tex.name} {tex.width}x{tex.height}"));
                        }
                        else if (type == UnityEngine.Rendering.ShaderPropertyType.Vector)
                            MelonLogger.Msg($"[ranks]      vector {name} = {mat.GetVector(name)}");
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Msg($"[ranks]      (properties unreadable: {ex.Message})");
                }
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[ranks] dump failed: " + ex.Message);
        }
    }

    /// <summary>The progression sheet, looked up at most once every 10 s until it is found, and dumped
    /// once when it is. Null until then.</summary>
    private static ProgressionValueSheet Sheet()
    {
        if (_sheet != null) return _sheet;
        if (Time.unscaledTime < _sheetRetryAt) return null;
        // The timer is armed before the lookup, so a failed lookup waits 10 s.
        _sheetRetryAt = Time.unscaledTime + 10f;
        try
        {
            // This finds loaded objects even when they are not in the scene. The first non-null
            // one is kept.
            var all = Resources.FindObjectsOfTypeAll<ProgressionValueSheet>();
            if (all != null)
                for (var i = 0; i < all.Length; i++)
                    if (all[i] != null) { _sheet = all[i]; break; }
            if (_sheet != null) DumpRanks(_sheet);
        }
        catch (Exception ex)
        {
            if (Prefs.Verbose.Value) MelonLogger.Warning("[levels] progression sheet: " + ex.Message);
        }
        return _sheet;
    }

    /// <summary>New session / left the Guild: next tick re-reads, and the colour map never leaks between
    /// lobbies so one person's plate cannot pick up another's level or colour.</summary>
    public static void Forget() { _players = null; _icons = null; _lastMembers = -1; ByName.Clear(); RankColours.Clear(); ColourByName.Clear(); }

}
