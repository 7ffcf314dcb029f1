using System;
using System.Collections.Generic;

namespace FmFc;

/// <summary>What was read off the lineup screen of the next match: the binding keys of both teams,
/// the slots of the lineup and the names shown.</summary>
internal sealed class LineupCapture
{
    /// <summary>True when this capture was reused from an earlier read, not taken now.</summary>
    public bool Cached;
    public DateTime At = DateTime.UtcNow;
    public string Panel = "";
    public string? Title;
    public string Source = "";
    public ulong HumanParentKey;
    public ulong OpponentNodeKey;
    public int HumanTeamIndex = -1;
    public int OpponentTeamIndex = -1;
    public List<LineupSlot> Slots = new();
    public List<string> Notes = new();
    public Dictionary<int, string> Names = new();
}

/// <summary>One place of the lineup: its slot, the player in it, the position mask and where it came from.</summary>
internal sealed class LineupSlot
{
    public int Slot;
    public int Player;
    public long Mask;
    public string MaskSrc = "";
    public int Squad;
}
