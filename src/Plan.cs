using System;
using System.Collections.Generic;

namespace FmFc;

/// <summary>Where a planned score stands: armed and waiting for the match, claimed by it, written,
/// refused, expired or cancelled.</summary>
internal enum PlanState { Armed, Claimed, Done, Refused, Expired, Cancelled }

/// <summary>A score the user set for the next match, written into the match when the game processes it.</summary>
internal sealed class Plan
{
    const string Owner = "filled by the issue \"Route A: set a score, and the plug-in writes it into the match (Plan, AbsDetour)\"";

    public static readonly object Gate = new();
    public static Plan? Current;
    public static Plan? LastClaimed;
    public static TimeSpan ArmLife;

    public static void Tick() => throw new NotImplementedException(Owner);
    public static void Cancel() => throw new NotImplementedException(Owner);
    public static void Arm(int my, int opp, List<GoalIn> goals, List<GoalIn> oppGoals, bool ogEvents, TeamStatsIn? mine, TeamStatsIn? oppStats) => throw new NotImplementedException(Owner);
    public static void OnSource(long src, byte[] head) => throw new NotImplementedException(Owner);
    public static void OnArchive(long gms) => throw new NotImplementedException(Owner);
    public static void OnGms(long gameSetup, long gms, bool fromStats) => throw new NotImplementedException(Owner);

    public PlanState State;
    public int My, Opp;
    public string Note = "";
    public List<GoalIn> MineIn = new();
    public List<GoalIn> OppIn = new();
    public bool HasStats;
    public int SeenMine;
    public string LastSeen = "";
    public DateTime ArmedAt;
    public DateTime ClaimedAt;
    public string TeamsText = "";
    public string FinalSeen = "";
    public string OppSource = "";
    public int Day, Year;
    public int EngHg, EngAg, NewHg, NewAg;
    public bool MineHome;
    public int PatchedSrc, AlreadyOk, GmsPatched, ShotsRewritten;
    public int StatsItems, StatsWrites;
    public string? StatsText;
    public List<PGoal> Goals = new();
    public List<string> Notes = new();

    public List<uint> MissingIds() => throw new NotImplementedException(Owner);
}

/// <summary>A detour that sends a function of the game to a managed hook, keeping the original callable.</summary>
internal sealed class AbsDetour<T> where T : Delegate
{
    const string Owner = "filled by the issue \"Route A: set a score, and the plug-in writes it into the match (Plan, AbsDetour)\"";

    public T Original { get; private set; } = null!;

    public static AbsDetour<T> Apply(long address, T hook, byte[] expectedPrologue) => throw new NotImplementedException(Owner);
}
