using System;
using GameStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FmFc.Tests;

/// <summary>The hooks' install on the game's module as the game's memory stand-in lays it out.</summary>
public class HooksInstallTests
{
    [Fact]
    public void Install_finds_every_function_the_date_global_and_the_event_helpers_before_the_detours()
    {
        TestHost.Init();
        var players = new[] { new PlayerSpec(7, "Tom", "Ashby", "", new DateTime(1995, 2, 3)) };
        using var memory = GameMemory.Create(new[] { new ClubSpec("Home Club", "Home", 101, players) }, new DateTime(2026, 3, 14));

        Assert.True(Hooks.InstallNow());
        Assert.Equal("已安装", Hooks.Status);
        Assert.Equal(memory.Base, Hooks.Gp);
        Assert.Equal(memory.AssignRva, Hooks.AssignRva);
        Assert.Equal(memory.CompRva, Hooks.CompRva);
        Assert.Equal(memory.StatsRva, Hooks.StatsRva);
        Assert.Equal(memory.ArchiveRva, Hooks.ArchiveRva);
        // The two RIP-relative reads of the date code land on the day word and, two bytes on, the year.
        Assert.Equal(memory.DateRva, Hooks.DateRva);
        Assert.Equal(memory.VecAssignRva, Hooks.VecAssignRva);
        Assert.Equal(memory.PoolAllocRva, Hooks.PoolAllocRva);
        Assert.False(People.Disabled);
        Assert.Equal(("Tom", "Ashby", ""), People.NamesOf(memory.Player(7).Person));
    }
}
