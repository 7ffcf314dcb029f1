using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GameStub;
using Xunit;

namespace FmFc.Tests;

/// <summary>Route A's plan on the matches the game's memory stand-in lays out, handed over in the hooks' order.</summary>
public class PlanTests : IDisposable
{
    readonly GameMemory _memory;

    public PlanTests()
    {
        TestHost.Init();
        _memory = GameMemory.Create(new[] { TestHost.Club("Home Club", 101, 1000), TestHost.Club("Away Club", 202, 2000), TestHost.Club("River City", 303, 3000) },
            new DateTime(2026, 3, 14));
        // The hooks go onto this memory before any match is played.
        Assert.True(Hooks.InstallNow());
        Teams.SetClub("Home Club", 101);
    }

    public void Dispose()
    {
        // Plans, teams, rosters and settings are static; they are reset so the next test starts
        // unarmed.
        Plan.Current = Plan.LastClaimed = null;
        Teams.Forget();
        Rosters.Forget();
        Settings.Club = "";
        Settings.TeamId = 0;
        _memory.Dispose();
    }

    MatchObjects Fixture(uint home, uint away) => _memory.Fixture(_memory.Team(home), _memory.Team(away));

    // What the copy hook calls, then the comp-stats, process_match_stats and archive hooks.
    static void Copy(MatchObjects m)
    {
        Teams.Note(m.Home.Address);
        Teams.Note(m.Away.Address);
        // OnSource receives the first 128 bytes of the source object as they are at copy time.
        Plan.OnSource(m.Source, Mem.Read(m.Source, 128));
    }

    static void Play(MatchObjects m)
    {
        Copy(m);
        Rosters.Record(m.Home.Address, m.Away.Address, m.Gms);
        Plan.OnGms(m.Source, m.Gms, false);
        // OnGms runs twice, first with false and then with true; the stats must still be written
        // only once.
        Plan.OnGms(m.Source, m.Gms, true);
        Plan.OnArchive(m.Gms);
    }

    static (int, int) Score(MatchObjects m) => (Marshal.ReadInt32((IntPtr)(m.Source + GameMemory.SrcHomeGoals)), Marshal.ReadInt32((IntPtr)(m.Source + GameMemory.SrcAwayGoals)));

    static List<uint[]> Events(MatchObjects m) => Hooks.ReadEvents(Mem.U64(m.Source + GameMemory.SrcEvents))!;

    [Fact]
    public void Claims_my_club_s_match_of_today_only_and_writes_score_goals_shots_and_stats_once()
    {
        // The first match is not my club's, the second is mine but dated off today, and in the
        // third mine plays away.
        var other = Fixture(303, 202);
        var yesterday = Fixture(101, 202);
        // Overwriting its date field makes this match not today's.
        Marshal.WriteInt16((IntPtr)(yesterday.Source + GameMemory.SrcDate), 72);
        var today = Fixture(202, 101);
        _memory.Result(today, 1, 0);
        var goals = new List<GoalIn>
        {
            new() { Scorer = 1010, Assist = 1008, Minute = 30 },
            new() { Scorer = 2003, Og = true, Minute = 60 },
        };
        Plan.Arm(2, 2, goals, new List<GoalIn>(), true, new TeamStatsIn { Shots = 9 }, null);
        var plan = Plan.Current!;

        Play(other);
        Play(yesterday);
        // Matches the plan does not claim keep the engine's scores.
        Assert.Equal((3, 1), Score(other));
        Assert.Equal((1, 1), Score(yesterday));
        // Only the off-date match counts as one of mine seen.
        Assert.Equal(1, plan.SeenMine);
        Assert.Contains("2026-03-13", plan.LastSeen);
        Assert.Equal(PlanState.Armed, plan.State);

        Play(today);
        Assert.Equal(PlanState.Claimed, plan.State);
        Assert.Same(plan, Plan.LastClaimed);
        Assert.False(plan.MineHome);
        Assert.Equal((2, 2), Score(today));
        Assert.Equal("2-2", plan.FinalSeen);
        // Their first goal is the engine's own scorer's, the second a late starter of their latest squad
        // (seen in the other match); their auto minutes fall between ours.
        Assert.Equal("对方进球人：引擎 1 个，最近名单 1 个", plan.OppSource);
        // Goals are ordered by minute: 23 and 67 are the opponent's auto minutes, placed around
        // ours at 30 and 60.
        Assert.Equal(new[] { (23, 2011u, false), (30, 1010u, true), (60, 2003u, true), (67, 2011u, false) },
            plan.Goals.Select(g => (g.Minute, g.Scorer, g.Mine)));
        // The engine's goal (2011, minute 20) stays a shot; the six shots stay; the four goals are written.
        var ev = Events(today);
        // 6 shots, plus the engine's goal kept as a shot, plus the 4 written goals make 11 events.
        Assert.Equal(11, ev.Count);
        Assert.Contains(ev, e => e.SequenceEqual(new uint[] { 20, GameMemory.EvShot, 2011, GameMemory.NoAssist }));
        Assert.Equal(new[] { "2:2011", "2:2011", "258:1010", "259:2003" },
            ev.Where(e => (e[1] & 0xFF) != GameMemory.EvShot).Select(e => $"{e[1]}:{e[2]}").OrderBy(x => x));
        Assert.Equal(1, plan.ShotsRewritten);
        Assert.Equal((1, 3), (plan.PatchedSrc, plan.AlreadyOk));
        // Mine is away: the away team stats object, written once over the comp, stats and archive hooks.
        Assert.Equal(9, Marshal.ReadByte((IntPtr)Mem.U64(today.Gms + GameMemory.GmsStatsAway), 0x16F));
        Assert.Equal((1, 1), (plan.StatsWrites, plan.GmsPatched));
        Assert.Empty(plan.MissingIds());
    }

    [Fact]
    public void Extra_time_is_refused_and_a_second_arm_claims_the_next_match_without_a_scorer_it_cannot_pick()
    {
        // An extra-time result is refused at copy time, and its score stays as it was.
        var et = Fixture(101, 202);
        _memory.Result(et, 1, 1, GameMemory.ExtraTime);
        Plan.Arm(2, 0, new List<GoalIn>(), new List<GoalIn>(), true, null, null);
        var first = Plan.Current!;
        Copy(et);
        Assert.Equal(PlanState.Refused, first.State);
        // A refused plan is still recorded as the last one claimed.
        Assert.Same(first, Plan.LastClaimed);
        Assert.Equal((1, 1), Score(et));

        var next = Fixture(101, 202);
        _memory.Result(next, 2, 0);
        Plan.Arm(1, 1, new List<GoalIn> { new() { Scorer = 1009 } }, new List<GoalIn>(), true, null, null);
        // Arming again replaces Current rather than reusing the refused plan.
        Assert.NotSame(first, Plan.Current);
        // Neither an engine goal of theirs nor a squad of theirs seen: their goal counts, with no scorer and no event.
        Copy(next);
        // The engine's 2-0 becomes the planned 1-1.
        Assert.Equal((1, 1), Score(next));
        Assert.Equal("对方进球人：无 1 个", Plan.Current!.OppSource);
        // Only my goal gets an event; their scorerless goal gets none.
        Assert.Single(Events(next), e => (e[1] & 0xFF) != GameMemory.EvShot);
    }

    [Fact]
    public void A_claimed_plan_is_done_once_the_game_date_moves_past_its_match()
    {
        Plan.Arm(2, 0, new List<GoalIn>(), new List<GoalIn>(), true, null, null);
        Play(Fixture(101, 202));
        // A tick on the match's own date keeps the plan Claimed.
        Plan.Tick();
        Assert.Equal(PlanState.Claimed, Plan.Current!.State);
        _memory.SetDate(new DateTime(2026, 3, 15));
        Plan.Tick();
        Assert.Equal(PlanState.Done, Plan.Current.State);
    }

    [Fact]
    public void An_expired_or_cancelled_plan_claims_nothing()
    {
        var m = Fixture(101, 202);
        Plan.Arm(3, 0, new List<GoalIn>(), new List<GoalIn>(), true, null, null);
        // ArmedAt is backdated one second past ArmLife.
        Plan.Current!.ArmedAt = DateTime.UtcNow - Plan.ArmLife - TimeSpan.FromSeconds(1);
        Play(m);
        Assert.Equal(PlanState.Expired, Plan.Current.State);

        Plan.Arm(3, 0, new List<GoalIn>(), new List<GoalIn>(), true, null, null);
        Plan.Cancel();
        Play(m);
        Assert.Equal(PlanState.Cancelled, Plan.Current.State);
        // With no plan claiming it, the match keeps its score and LastClaimed stays null.
        Assert.Equal((1, 1), Score(m));
        Assert.Null(Plan.LastClaimed);
    }
}

/// <summary>AbsDetour on a buffer holding a prologue.</summary>
public class AbsDetourTests
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long Fn(long a);

    static readonly Fn Hook = a => a;
    /// <summary>
    /// 15 bytes: the 14-byte absolute jump (FF 25, four zero bytes, an 8-byte address) plus one
    /// 0xCC fill byte.
    /// </summary>
    static readonly byte[] Prologue = { 0x55, 0x41, 0x56, 0x56, 0x57, 0x53, 0x48, 0x83, 0xEC, 0x30, 0x48, 0x8D, 0x6C, 0x24, 0x30 };

    [Fact]
    public void Writes_a_jump_to_the_hook_and_a_trampoline_that_jumps_back_and_refuses_other_bytes()
    {
        IntPtr buf = Marshal.AllocHGlobal(32);
        try
        {
            Marshal.Copy(Prologue, 0, buf, Prologue.Length);
            Fn orig = null!;
            var det = AbsDetour<Fn>.Apply(buf, Hook, Prologue, ref orig);

            byte[] Jmp(long to) => new byte[] { 0xFF, 0x25, 0, 0, 0, 0 }.Concat(BitConverter.GetBytes(to)).ToArray();
            Assert.Equal(Jmp(Marshal.GetFunctionPointerForDelegate(Hook)).Append((byte)0xCC), Mem.Read(buf, 15));
            Assert.Same(orig, det.Original);
            long tramp = Marshal.GetFunctionPointerForDelegate(det.Original);
            // The trampoline is the 15 copied bytes plus a 14-byte jump back to buf + 15, which is
            // 29 bytes.
            Assert.Equal(Prologue.Concat(Jmp(buf + 15)), Mem.Read(tramp, 29));

            // The code now starts with the jump: a second detour with the old bytes is refused, nothing written.
            var ex = Assert.Throws<InvalidOperationException>(() => AbsDetour<Fn>.Apply(buf, Hook, Prologue, ref orig));
            Assert.StartsWith("函数开头的字节不对", ex.Message);
            // The first byte is still the jump's 0xFF, so the refused call wrote nothing.
            Assert.Equal(0xFF, Marshal.ReadByte(buf));
        }
        finally { Marshal.FreeHGlobal(buf); }
    }
}
