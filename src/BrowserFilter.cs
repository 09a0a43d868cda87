/*
 * Holds the lobby list's filter settings: toggles, search text, a threat range and hidden regions.
 * Any reports whether any setting narrows the list, and Clear restores every setting to the state
 * where Any is false.
 */
using System;
using System.Collections.Generic;

namespace V2T;

internal sealed class BrowserFilter
{
    public string Search = "";
    public bool NotFull, NoPassword, V2TOnly, FriendsOnly, PlayedWith;
    public int ThreatMin, ThreatMax = BrowserModel.ThreatBlocks;
    /// <summary>
    /// Region codes match regardless of case, so hiding "EU" also hides "eu".
    /// </summary>
    public readonly HashSet<string> HiddenRegions = new(StringComparer.OrdinalIgnoreCase);
    public bool Any => NotFull || NoPassword || V2TOnly || FriendsOnly || PlayedWith || !string.IsNullOrWhiteSpace(Search) || !ThreatAll || HiddenRegions.Count > 0;
    /// <summary>
    /// The range counts as unfiltered only when it reaches from zero or below up to ThreatBlocks or
    /// above, so lowering ThreatMax by one makes Any true.
    /// </summary>
    public bool ThreatAll => ThreatMin <= 0 && ThreatMax >= BrowserModel.ThreatBlocks;

    public void Clear()
    {
        NotFull = NoPassword = V2TOnly = FriendsOnly = PlayedWith = false;
        Search = "";
        ThreatMin = 0;
        ThreatMax = BrowserModel.ThreatBlocks;
        HiddenRegions.Clear();
    }
}
