using System;
using System.Linq;
using System.Runtime.InteropServices;
using GameStub;
using Xunit;

namespace FmFc.Tests;

/// <summary>The player index built from the game's memory, and what it finds there.</summary>
public class PeopleIndexTests : IDisposable
{
    static PlayerSpec P(int id, string first, string second, bool alsoNonPlayer = false) =>
        new(id, first, second, "", new DateTime(1995, 1, 1), alsoNonPlayer);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own memory; 8102 is
    /// flagged as a non-player too.
    /// </summary>
    readonly GameMemory _mem = GameMemory.Create(new[] {
        new ClubSpec("Home Club", "Home", 101, new[] { P(8101, "José", "Núñez"), P(8102, "Ben", "Brook-Hale", true) }),
        new ClubSpec("Away Club", "Away", 202, new[] { P(8201, "Sam", "Carter") }) }, new DateTime(2026, 3, 14));

    public PeopleIndexTests()
    {
        TestHost.Init();
        Scan.Load(_mem.Base);
        People.Init(_mem.Base);
    }

    public void Dispose()
    {
        // The index is dropped before the memory its addresses point into is freed.
        People.Invalidate();
        _mem.Dispose();
    }

    static void Build()
    {
        // A build that an earlier lookup started may still run: it ends first.
        Assert.True(People.WaitBuild(30000) && People.StartNow());
        // StartNow only starts the build; the second wait lets it finish before anything is
        // asserted.
        Assert.True(People.WaitBuild(30000));
    }

    [Fact]
    public void Build_indexes_players_of_both_kinds_and_search_needs_no_accents()
    {
        Build();
        Assert.StartsWith("已建立", People.State);
        Assert.True(People.Locate(8101, out long obj, out long person));
        Assert.Equal((_mem.Player(8101).Object, _mem.Player(8101).Person), (obj, person));
        Assert.True(People.Locate(8102, out obj, out person));
        Assert.Equal((_mem.Player(8102).Object, _mem.Player(8102).Person), (obj, person));
        // Accents are ignored and each word matches a name's start, so only 8101 matches.
        Assert.Equal(new[] { 8101 }, People.Search("jose nun", 10).Select(e => e.Id));
        // The hyphen in the name matches a space in the query.
        Assert.Equal(new[] { "Ben Brook-Hale" }, People.Search("brook hale", 10).Select(e => e.Name));
    }

    [Fact]
    public void An_id_defined_twice_stays_in_dups_and_resolves_only_when_one_copy_has_a_live_club()
    {
        // The second copy of 8201 is listed under the home club.
        _mem.Duplicate(_mem.Player(8201).Spec, _mem.Teams[0]);
        Build();
        try
        {
            Assert.Equal(1, People.DupCount);
            Assert.True(People.IsUnresolved(8201));
            // Only the away club's copy now has a live club, so the id resolves to it; once the
            // home club is noted too, both copies are live and it is unresolved again.
            Teams.Note(_mem.Teams[1].Address);
            Assert.True(People.Locate(8201, out _, out long person));
            Assert.Equal(_mem.Player(8201).Person, person);
            Teams.Note(_mem.Teams[0].Address);
            Assert.True(People.IsUnresolved(8201));
        }
        finally { Teams.Forget(); }
    }

    [Fact]
    public void Validate_tells_absent_stale_and_unresolved_ids_apart()
    {
        _mem.Duplicate(_mem.Player(8201).Spec, _mem.Teams[0]);
        Build();
        // Overwriting the id stored at Person + 8 makes 8102's entry stale.
        Marshal.WriteInt32((IntPtr)(_mem.Player(8102).Person + 8), 8999);
        var c = People.Validate(new[] { 8101, 8102, 8201, 8301 });
        // The two sampled ids are 8101 and 8102, and 8102 is the bad one.
        Assert.Equal((2, 1), (c.Sampled, c.SampleBad));
        Assert.Equal(new[] { 8301 }, c.Absent);
        Assert.Equal(new[] { 8102 }, c.Stale);
        Assert.Equal(new[] { 8201 }, c.Unresolved);
    }

    [Fact]
    public void FindQwords_finds_where_a_value_is_stored_and_stops_at_its_limit()
    {
        long team = _mem.Teams[1].Address;
        // A limit of 1000 is above the two hits, so the search completes; a limit of 1 stops after
        // one hit and reports it incomplete.
        var hits = People.FindQwords(new[] { team }, 30, 1000, out bool complete, out _);
        Assert.True(complete);
        Assert.Contains(_mem.Player(8201).Contract + GameMemory.KTeam, hits);
        Assert.Contains(_mem.Player(8201).Contract + GameMemory.KFirstTeam, hits);
        Assert.Single(People.FindQwords(new[] { team }, 30, 1, out complete, out _));
        Assert.False(complete);
    }
}
