using System;
using System.Linq;
using System.Runtime.InteropServices;
using GameStub;
using Xunit;

namespace FmFc.Tests;

/// <summary>Clubs and squads seen in the matches, as the hooks note them, on the game's memory stand-in.</summary>
public class TeamsTests : IDisposable
{
    readonly GameMemory _memory;

    public TeamsTests()
    {
        TestHost.Init();
        // Two clubs share the name River City and differ only by id, 303 and 304.
        _memory = GameMemory.Create(new[] { TestHost.Club("Home Club", 101, 1000), TestHost.Club("Away Club", 202, 2000),
            TestHost.Club("River City", 303, 3000), TestHost.Club("River City", 304, 4000) }, new DateTime(2026, 3, 14));
    }

    public void Dispose()
    {
        Teams.Forget();
        Rosters.Forget();
        Settings.Club = "";
        Settings.TeamId = 0;
        _memory.Dispose();
    }

    // As the comp-stats hook does: both teams noted, then both squads once both have names.
    MatchObjects Play(uint home, uint away)
    {
        var m = _memory.Fixture(_memory.Team(home), _memory.Team(away));
        Teams.Note(m.Home.Address);
        Teams.Note(m.Away.Address);
        // Squads are recorded only once both teams have names.
        if (Teams.NameOf(m.Home.Address) != null && Teams.NameOf(m.Away.Address) != null)
            Rosters.Record(m.Home.Address, m.Away.Address, m.Gms);
        return m;
    }

    [Fact]
    public void Clubs_seen_my_club_by_name_and_id_and_its_latest_squad_starters_first()
    {
        Play(101, 202);
        Play(303, 304);
        Assert.Equal(4, Teams.SeenCount);
        // The list is ordered by name, then by id.
        Assert.Equal(new[] { ("Away Club", 202u), ("Home Club", 101u), ("River City", 303u), ("River City", 304u) },
            Teams.List().Select(t => (t.Item1, t.Item3)));

        // Two clubs share the name: by name alone my club is ambiguous, with its id it is one.
        Teams.SetClub("River City", 0);
        Assert.Equal(2, Teams.MineCount);
        Assert.True(Teams.Ambiguous());
        Teams.SetClub("River City", 304);
        Assert.Equal(1, Teams.MineCount);
        Assert.False(Teams.Ambiguous());
        // An id of 0 matches by name alone, so it returns both River City clubs.
        Assert.Equal(2, Teams.PointersOf("River City", 0).Count);

        Teams.SetClub("Home Club", 101);
        Assert.Equal("Home", Teams.MineShort());
        Assert.Equal(2, Teams.NameScore("Home Club FC", "home club"));
        Assert.Equal(0, Teams.NameScore("Home Club", "Away Club"));
        var r = Rosters.Latest(Teams.MineSet)!;
        Assert.Equal(11, r.Starters);
        // Starters come first: ids 1001 to 1011, then the three others.
        Assert.Equal(Enumerable.Range(1001, 11).Select(i => (uint)i), r.Ids.Take(11));
        Assert.Equal(14, r.Ids.Count);
        Assert.True(Teams.List().Single(t => t.Item1 == "Away Club").Item4);
    }

    [Fact]
    public void A_pointer_that_no_longer_reads_as_its_team_is_dropped()
    {
        var m = Play(101, 202);
        // Overwriting the team id field makes the pointer no longer read as that team.
        Marshal.WriteInt32((IntPtr)(m.Away.Address + GameMemory.TId), 999);
        Assert.False(Teams.IsLive(m.Away.Address));
        Assert.True(Teams.IsLive(m.Home.Address));
        Teams.Revalidate();
        Assert.Null(Teams.NameOf(m.Away.Address));
        Assert.Equal(1, Teams.SeenCount);
    }

    [Fact]
    public void A_game_date_that_goes_back_is_another_save_and_drops_what_was_seen()
    {
        // Hooks are static: another test may already have installed them.
        Assert.True(Hooks.InstallNow() || Hooks.Ok);
        Teams.SetClub("Home Club", 101);
        Play(101, 202);
        SaveWatch.Check("test");
        int changes = SaveWatch.Changes;
        // A date moving forward is the same save, so nothing changes.
        _memory.SetDate(new DateTime(2026, 3, 20));
        SaveWatch.Check("test");
        Assert.Equal(changes, SaveWatch.Changes);

        // A date that goes back counts as another save; teams, my club's matches and squads are
        // all cleared.
        _memory.SetDate(new DateTime(2025, 8, 1));
        SaveWatch.Check("test");
        Assert.Equal(changes + 1, SaveWatch.Changes);
        Assert.Contains("2025-08-01", SaveWatch.LastChange);
        Assert.Equal(0, Teams.SeenCount);
        Assert.Equal(0, Teams.MineCount);
        Assert.Null(Rosters.Latest(new() { _memory.Team(101).Address }));
    }
}
