using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FmFc.Tests;

public class MissingPolicyTests
{
    [Fact]
    public void Unreadable_opponent_starters_are_replaced_from_the_pool_in_order_and_the_bench_is_capped()
    {
        var unreadable = new HashSet<int> { 3, 12, 21 };
        // Mine: 12 is an unreadable starter at index 1, and 21 is an unreadable bench player, who
        // is skipped. Opponent: 3 at index 1 goes to 5, the first pool entry that is readable and
        // not already a starter. The second 5 is not used again, and the bench stops at benchMax
        // with 6 and 7, so 8 is left out.
        var r = MissingPolicy.Decide(new[] { 1, 12 }, new[] { 13, 21 }, new[] { 2, 3, 4 },
            new[] { 2, 3, 4, 5, 5, 6, 7, 8 }, id => !unreadable.Contains(id), benchMax: 2);
        Assert.Equal(new[] { (1, 12) }, r.MineStarterMissing);
        Assert.Equal(new[] { 13 }, r.MineBench);
        Assert.Equal(new[] { 21 }, r.MineBenchSkipped);
        Assert.Equal(new[] { 2, 5, 4 }, r.OppStarters);
        Assert.Equal(new[] { (1, 3, 5) }, r.OppReplaced);
        Assert.Equal(new[] { 6, 7 }, r.OppBench);
        Assert.True(r.Any);
    }

    [Fact]
    public void Without_a_keeper_the_last_replacement_becomes_a_readable_keeper()
    {
        // 10 and 11 are unreadable. 20 takes the first place. With no keeper among the starters,
        // the last place goes to 30, the readable keeper, and 21 moves to the bench.
        var r = MissingPolicy.Decide(new int[0], new int[0], new[] { 10, 11 }, new[] { 10, 11, 20, 21, 30 },
            id => id != 10 && id != 11, id => id == 30);
        Assert.Equal(new[] { 20, 30 }, r.OppStarters);
        Assert.Equal((1, 11, 30), r.OppReplaced.Last());
        Assert.True(r.KeeperSwap);
        Assert.Equal(new[] { 21 }, r.OppBench);
    }

    [Fact]
    public void A_pool_too_small_counts_the_short_starters_and_skips_the_keeper_rule()
    {
        // Only 20 is readable, so 11 stays and counts as one short. Keeper 99 is not in the pool,
        // so no swap is made.
        var r = MissingPolicy.Decide(new int[0], new int[0], new[] { 10, 11 }, new[] { 10, 11, 20 },
            id => id == 20, id => id == 99);
        Assert.Equal(1, r.OppStartersShort);
        Assert.Equal(new[] { 20, 11 }, r.OppStarters);
        Assert.False(r.KeeperSwap);
        Assert.Empty(r.OppBench);
    }
}
