using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FmFc;

/// <summary>Where a planned score stands: armed and waiting for the match, claimed by it, written,
/// refused, expired or cancelled.</summary>
internal enum PlanState { Armed, Claimed, Done, Refused, Expired, Cancelled }

/// <summary>A score the user set for the next match, written into the match when the game processes it.</summary>
internal sealed class Plan
{
    public static readonly object Gate = new();
    public static Plan? Current;
    public static Plan? LastClaimed;
    /// <summary>An armed plan lapses after this: long enough to play the match through in FM.</summary>
    public static TimeSpan ArmLife = TimeSpan.FromHours(3);

    // The fixture result's source (the 128 bytes the copy hook reads): +8 / +16 home / away team,
    // +0x40 the match date (uint16 day of year, uint16 year, as the date global), +0x44 flags,
    // +0x48 / +0x4C home / away goals (int32, what the copy moves), +120 the event vector header.
    internal const int SHome = 8, SAway = 16, SDate = 0x40, SFlags = 0x44, SGoals = 0x48, SEvents = 120;
    const byte FExtraTime = 1, FPenalties = 2;
    // An event (16 bytes): minute, kind, player, assist. Kind: 1 a shot, 2 a goal, 3 an own goal
    // (its player put it in his own net), +0x100 when it counts for the away side.
    const uint KShot = 1, KGoal = 2, KOwnGoal = 3, KAway = 0x100;
    // The match stats object: +24 the source.
    internal const int GSource = 24;

    /// <summary>Expires an armed plan past ArmLife; a claimed one is done once the game date has moved past its match.</summary>
    public static void Tick()
    {
        lock (Gate)
        {
            var p = Current;
            if (p?.State == PlanState.Armed && DateTime.UtcNow - p.ArmedAt > ArmLife) p.State = PlanState.Expired;
            if (p?.State == PlanState.Claimed && Hooks.GameDate(out int day, out int year) && (year > p.Year || year == p.Year && day > p.Day))
                p.State = PlanState.Done;
        }
    }

    public static void Cancel()
    {
        lock (Gate) if (Current?.State == PlanState.Armed) Current.State = PlanState.Cancelled;
    }

    /// <summary>Arms a plan for my club's match of today, in place of any earlier one.</summary>
    public static void Arm(int my, int opp, List<GoalIn> goals, List<GoalIn> oppGoals, bool ogEvents, TeamStatsIn? mine, TeamStatsIn? oppStats)
    {
        lock (Gate)
            Current = new Plan
            {
                State = PlanState.Armed, My = my, Opp = opp, MineIn = goals, OppIn = oppGoals, _ogEvents = ogEvents,
                _mineSt = mine, _oppSt = oppStats, HasStats = mine?.Any == true || oppStats?.Any == true, ArmedAt = DateTime.UtcNow,
            };
    }

    /// <summary>The copy hook: the source is about to be copied.</summary>
    public static void OnSource(long src, byte[] head)
    {
        lock (Gate) For(src, head)?.Patch(src);
    }

    /// <summary>The archiver: the match as it goes into the archive, seen as the stats processing sees it.</summary>
    public static void OnArchive(long gms) => OnGms(Mem.U64(gms + GSource), gms, true);

    /// <summary>The comp-stats recorder (with both squads) and process_match_stats: the source is
    /// checked again, the squads kept for MissingIds, the team stats written once.</summary>
    public static void OnGms(long src, long gms, bool fromStats)
    {
        byte[] head = Mem.Read(src, 128);
        if (head.Length != 128) return;
        lock (Gate)
        {
            var p = For(src, head);
            if (p == null) return;
            if (fromStats) p.FinalSeen = $"{BitConverter.ToInt32(head, SGoals)}-{BitConverter.ToInt32(head, SGoals + 4)}";
            p.Patch(src);
            if (p._gms.Add(gms))
            {
                p.GmsPatched++;
                foreach (int at in new[] { SHome, SAway })
                    if (Rosters.Latest(new HashSet<long> { BitConverter.ToInt64(head, at) }) is { } r) p._squads.UnionWith(r.Ids);
            }
            // Retried on the next hook while the stats objects do not read; once written, never again.
            if (p.HasStats && p.StatsItems == 0)
            {
                p.StatsItems = TeamStatsWriter.Apply(gms, p.MineHome, p.My, p.Opp, p._mineSt, p._oppSt, p.Notes);
                p.StatsWrites++;
                p.StatsText = $"我方 {p._mineSt?.ToString() ?? "—"}；对方 {p._oppSt?.ToString() ?? "—"}";
            }
        }
    }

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

    bool _ogEvents;
    TeamStatsIn? _mineSt, _oppSt;
    long _src;
    // The events written into the source (null: its vector did not read, so it is left alone).
    List<uint[]>? _events;
    readonly HashSet<long> _gms = new(), _seen = new();
    readonly HashSet<uint> _squads = new();

    /// <summary>Scorers and assists written that neither squad of the match holds.</summary>
    public List<uint> MissingIds() =>
        Goals.SelectMany(g => new[] { g.Scorer, g.Assist })
            .Where(id => id != GoalIn.Unknown && id != GoalIn.None && !_squads.Contains(id)).Distinct().ToList();

    /// <summary>Under Gate: the plan that claimed this source, or the armed plan claiming it now when
    /// it is my club's match of today.</summary>
    static Plan? For(long src, byte[] head)
    {
        foreach (var k in new[] { Current, LastClaimed })
            if (k != null && k._src == src && k.State is PlanState.Claimed or PlanState.Done) return k;
        Tick();
        var p = Current;
        if (p?.State != PlanState.Armed) return null;
        long home = BitConverter.ToInt64(head, SHome), away = BitConverter.ToInt64(head, SAway);
        var mine = Teams.MineSet;
        if (!mine.Contains(home) && !mine.Contains(away)) return null;

        int day = BitConverter.ToUInt16(head, SDate) & 0x1FF, year = BitConverter.ToUInt16(head, SDate + 2);
        int hg = BitConverter.ToInt32(head, SGoals), ag = BitConverter.ToInt32(head, SGoals + 4);
        string teams = $"{Name(home)} vs {Name(away)}";
        if (!Hooks.GameDate(out int today, out int thisYear) || day != today || year != thisYear)
        {
            if (p._seen.Add(src)) p.SeenMine++;
            p.LastSeen = $"{teams} {Hooks.DateText(day, year)} {hg}-{ag}";
            return null;
        }

        p._src = src;
        p.ClaimedAt = DateTime.UtcNow;
        (p.Day, p.Year, p.TeamsText, p.EngHg, p.EngAg) = (day, year, teams, hg, ag);
        p.MineHome = mine.Contains(home);
        (p.NewHg, p.NewAg) = p.MineHome ? (p.My, p.Opp) : (p.Opp, p.My);
        LastClaimed = p;
        if ((head[SFlags] & (FExtraTime | FPenalties)) != 0)
        {
            p.State = PlanState.Refused;
            p.Note = "这场有加时或点球大战，没改";
            return null;
        }
        p.State = PlanState.Claimed;
        p.Note = "已认领：" + teams;
        p.Build(src, home, away);
        return p;
    }

    static string Name(long team) => Teams.NameOf(team)?.Full ?? Teams.Read(team)?.Full ?? $"0x{team:X}";

    /// <summary>The goals of both sides (their scorers picked where not given, auto minutes spread over
    /// 1–90) and the events: the engine's shots kept, its goals turned into shots, the planned goals added.</summary>
    void Build(long src, long home, long away)
    {
        var engine = Hooks.ReadEvents(Mem.U64(src + SEvents));
        var mine = Side(MineIn, My, true, MineHome ? home : away, engine);
        var opp = Side(OppIn, Opp, false, MineHome ? away : home, engine);
        if (opp.Count > 0) OppSource = "对方进球人：" + string.Join("，", opp.GroupBy(g => g.Source).Select(g => $"{g.Key} {g.Count()} 个"));

        var all = new List<PGoal>();
        for (int i = 0; i < Math.Max(mine.Count, opp.Count); i++)
        {
            if (i < mine.Count) all.Add(mine[i]);
            if (i < opp.Count) all.Add(opp[i]);
        }
        var auto = all.Where(g => g.Minute == 0).ToList();
        for (int k = 0; k < auto.Count; k++) auto[k].Minute = 1 + 89 * (2 * k + 1) / (2 * auto.Count);
        Goals = all.OrderBy(g => g.Minute).ToList();

        if (engine == null) { Notes.Add("比赛的事件向量读不懂，进球事件没写"); return; }
        _events = new List<uint[]>();
        foreach (var e in engine)
        {
            uint kind = e[1] & 0xFF;
            if (kind == KGoal) { _events.Add(new[] { e[0], KShot | (e[1] & KAway), e[2], GoalIn.None }); ShotsRewritten++; }
            else if (kind != KOwnGoal) _events.Add(e);
        }
        foreach (var g in Goals.Where(g => g.Scorer != GoalIn.Unknown && (!g.Og || _ogEvents)))
            _events.Add(new[] { (uint)g.Minute, (g.Og ? KOwnGoal : KGoal) | (g.Away ? KAway : 0), g.Scorer, g.Og ? GoalIn.None : g.Assist });
        _events = _events.OrderBy(e => e[0]).ToList();
    }

    /// <summary>One side's goals: a scorer not given is the one of the side's latest squad who plays the
    /// position given, else the engine's own scorer of that side, else a late starter of that squad, else none.</summary>
    List<PGoal> Side(List<GoalIn> given, int count, bool mine, long team, List<uint[]>? engine)
    {
        bool away = mine != MineHome;
        var ours = new Queue<uint>((engine ?? new()).Where(e => (e[1] & 0xFF) == KGoal && ((e[1] & KAway) != 0) == away).Select(e => e[2]));
        var squad = Rosters.Latest(new HashSet<long> { team });
        var late = new Queue<uint>(squad == null ? new List<uint>() : squad.Ids.Take(squad.Starters).Reverse());
        var list = new List<PGoal>();
        List<SquadPick.Cand>? cands = null;
        var used = new Dictionary<int, int>();
        for (int i = 0; i < count; i++)
        {
            var g = i < given.Count ? given[i] : new GoalIn();
            var pg = new PGoal { Minute = g.Minute, Mine = mine, Away = away, Scorer = g.Scorer, Assist = g.Assist, Og = g.Og, Source = "输入" };
            // A position given for an unknown scorer picks one of the squad who plays there.
            int byPos = g.Scorer == GoalIn.Unknown && g.Pos != null && squad != null
                ? SquadPick.PickByPos(cands ??= Exporter.ReadCands(squad.Ids.Select(id => (int)id)), g.Pos, used) : -1;
            if (byPos >= 0)
            {
                (pg.Scorer, pg.Source) = ((uint)byPos, "位置 " + g.Pos);
                used[byPos] = used.GetValueOrDefault(byPos) + 1;
            }
            else if (g.Scorer == GoalIn.Unknown)
                (pg.Scorer, pg.Source) = ours.Count > 0 ? (ours.Dequeue(), "引擎") : late.Count > 0 ? (late.Dequeue(), "最近名单") : (GoalIn.Unknown, "无");
            list.Add(pg);
        }
        return list;
    }

    /// <summary>Writes the new score and the events into the source, where they are not there yet.</summary>
    void Patch(long src)
    {
        byte[] score = Mem.Read(src + SGoals, 8);
        if (score.Length == 8 && BitConverter.ToInt32(score, 0) == NewHg && BitConverter.ToInt32(score, 4) == NewAg) AlreadyOk++;
        else if (Mem.Write(src + SGoals, BitConverter.GetBytes(NewHg).Concat(BitConverter.GetBytes(NewAg)).ToArray())) PatchedSrc++;
        else Notes.Add("比分写不进去");
        if (_events == null) return;
        var now = Hooks.ReadEvents(Mem.U64(src + SEvents));
        if (now != null && now.Count == _events.Count && now.Zip(_events).All(x => x.First.SequenceEqual(x.Second))) return;
        try { Hooks.WriteEvents(src, _events); }
        catch (Exception e) { Notes.Add("进球事件没写成：" + e.Message); }
    }
}

/// <summary>A detour that sends a function of the game to a managed hook, keeping the original callable.</summary>
internal sealed class AbsDetour<T> where T : Delegate
{
    // jmp [rip+0], then the 8-byte target: reaches any address, so the trampoline and the hook may lie anywhere.
    const int JmpLen = 14;
    const uint MemCommit = 0x1000, MemReserve = 0x2000, PageExecuteReadWrite = 0x40;

    public T Original { get; private set; } = null!;

    /// <summary>
    /// The bytes at the address must be the expected ones (whole instructions, at least 14 bytes):
    /// they move to a trampoline that jumps back past them, and a jump to the hook takes their place.
    /// The trampoline goes into <paramref name="original"/> before the jump is written, so a game thread
    /// that enters the hook at once finds the original to call.
    /// </summary>
    public static AbsDetour<T> Apply(long address, T hook, byte[] expectedPrologue, ref T original)
    {
        int n = expectedPrologue.Length;
        if (n < JmpLen) throw new ArgumentException($"只有 {n} 个字节可覆盖，放不下 {JmpLen} 字节的跳转");
        byte[] now = Mem.Read(address, n);
        if (!now.AsSpan().SequenceEqual(expectedPrologue))
            throw new InvalidOperationException("函数开头的字节不对（游戏更新了，或已被别的补丁改过）: " + BitConverter.ToString(now));

        IntPtr tramp = Kernel32.VirtualAlloc(IntPtr.Zero, (UIntPtr)(uint)(n + JmpLen), MemCommit | MemReserve, PageExecuteReadWrite);
        if (tramp == IntPtr.Zero) throw new InvalidOperationException("分配不到跳板内存");
        Marshal.Copy(expectedPrologue, 0, tramp, n);
        Marshal.Copy(Jmp(address + n, JmpLen), 0, tramp + n, JmpLen);
        Kernel32.FlushInstructionCache(Kernel32.GetCurrentProcess(), tramp, (UIntPtr)(uint)(n + JmpLen));
        System.Threading.Volatile.Write(ref original, Marshal.GetDelegateForFunctionPointer<T>(tramp));

        // Bytes past the jump are int3 padding: nothing jumps into the middle of a prologue.
        byte[] patch = Jmp(Marshal.GetFunctionPointerForDelegate(hook).ToInt64(), n);
        if (!Kernel32.VirtualProtect(new IntPtr(address), (UIntPtr)(uint)n, PageExecuteReadWrite, out uint old))
            throw new InvalidOperationException("改不了代码页的保护属性");
        Marshal.Copy(patch, 0, new IntPtr(address), n);
        Kernel32.VirtualProtect(new IntPtr(address), (UIntPtr)(uint)n, old, out _);
        Kernel32.FlushInstructionCache(Kernel32.GetCurrentProcess(), new IntPtr(address), (UIntPtr)(uint)n);

        return new AbsDetour<T> { Original = original };
    }

    static byte[] Jmp(long to, int len)
    {
        var b = new byte[len];
        b.AsSpan().Fill(0xCC);
        b[0] = 0xFF; b[1] = 0x25; b[2] = b[3] = b[4] = b[5] = 0;
        BitConverter.TryWriteBytes(b.AsSpan(6), to);
        return b;
    }
}

/// <summary>What AbsDetour calls of kernel32 (a generic class cannot hold P/Invokes).</summary>
file static class Kernel32
{
    [DllImport("kernel32.dll")] public static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr VirtualAlloc(IntPtr addr, UIntPtr size, uint type, uint protect);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool VirtualProtect(IntPtr addr, UIntPtr size, uint protect, out uint old);
    [DllImport("kernel32.dll")]
    public static extern bool FlushInstructionCache(IntPtr process, IntPtr addr, UIntPtr size);
}
