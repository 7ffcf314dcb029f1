using System.Collections.Generic;

namespace FmFc;

/// <summary>The result of one PersonBind.Fetch: the binding cards per player and how the batch went.</summary>
internal sealed class PersonBindBatch
{
    /// <summary>Null when the batch ran; otherwise why it did not.</summary>
    public string? WhyNot;
    public int Round;
    public bool Asked;
    public List<string> Log = new();
    public int NodesCreated;
    public int NodesRemoved;
    public HashSet<int>? MineSquadIds;
    public HashSet<int>? OppSquadIds;
    public Dictionary<int, Identity.BindingCard> Cards = new();
    public long ElapsedMs;
}
