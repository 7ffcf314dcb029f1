/*
 * Decides how a match starts when some players cannot be read, working only from id lists and the
 * readable and isKeeper callbacks. For your side it only reports unreadable starters and splits
 * the bench. For the opponent it replaces unreadable starters in order from the pool, may swap the
 * last replacement for a keeper, and fills a capped bench from what remains. PartialIds,
 * PreferFirstTeam and Clip are small helpers for logging and for choosing among candidate teams.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FmFc;

/// <summary>比赛开赛时的缺人处置。纯逻辑:球员是否可读、是否门将由委托给出。</summary>
internal static class MissingPolicy
{
    internal sealed class Result
    {
        /// <summary>找不到可读替换的对手首发位数。</summary>
        public int OppStartersShort;

        /// <summary>为凑门将换过最后一个替换。</summary>
        public bool KeeperSwap;

        /// <summary>
        /// Counts every problem list but not MineBench or OppBench, which hold readable players.
        /// KeeperSwap on its own does not make Any true.
        /// </summary>
        public bool Any => MineStarterMissing.Count + MineBenchSkipped.Count
                           + OppReplaced.Count + OppBenchSkipped.Count + OppStartersShort > 0;

        public List<(int Index, int G)> MineStarterMissing = new();
        public List<int> MineBench = new();
        public List<int> MineBenchSkipped = new();
        public List<int> OppStarters = new();       // 处置后的首发表,OppReplaced 描述哪些换了
        public List<(int Index, int Old, int New)> OppReplaced = new();
        public List<int> OppBench = new();
        public List<int> OppBenchSkipped = new();
    }

    /// <param name="mineStarters">你队首发。</param>
    /// <param name="mineBench">你队替补。</param>
    /// <param name="oppStarters">对手首发。</param>
    /// <param name="oppPool">对手全员,含 oppStarters。</param>
    /// <param name="readable">球员是否可读。</param>
    /// <param name="benchMax">对手替补席最多几人。</param>
    internal static Result Decide(IList<int> mineStarters, IList<int> mineBench, IList<int> oppStarters,
        IList<int> oppPool, Func<int, bool> readable, Func<int, bool>? isKeeper = null, int benchMax = 12)
    {
        var res = new Result();
        for (var i = 0; i < mineStarters.Count; i++)
            if (!readable(mineStarters[i])) res.MineStarterMissing.Add((i, mineStarters[i]));
        foreach (var g in mineBench)
            if (readable(g)) res.MineBench.Add(g); else res.MineBenchSkipped.Add(g);

        // 对手:读不到的首发用池里可读、且不与现有首发重号的球员替换。
        var used = new HashSet<int>(oppStarters);
        // used starts with all original starters, readable or not, so neither replacements nor the
        // bench reuse a starter id. pool is oppPool with duplicates removed, kept in its original
        // order.
        var pool = new List<int>();
        foreach (var g in oppPool) if (!pool.Contains(g)) pool.Add(g);
        var taken = new HashSet<int>();
        // Returns the first pool id, in order, that is neither taken nor used, is readable and
        // passes want. If none matches it returns int.MinValue as a no-match marker.
        int NextReadable(Func<int, bool>? want)
        {
            foreach (var c in pool)
                if (!taken.Contains(c) && !used.Contains(c) && readable(c) && (want == null || want(c))) return c;
            return int.MinValue;
        }
        res.OppStarters.AddRange(oppStarters);
        for (var i = 0; i < res.OppStarters.Count; i++)
        {
            if (readable(oppStarters[i])) continue;
            var g = NextReadable(null);
            // Example: starters [1,2,3], pool [1,2,3,4,5], with only 2 unreadable. Then 4 replaces
            // index 1, OppReplaced gets (1,2,4), and 5 later goes to the bench.
            if (g == int.MinValue) { res.OppStartersShort++; continue; }
            taken.Add(g); used.Add(g);
            res.OppReplaced.Add((i, oppStarters[i], g));
            res.OppStarters[i] = g;
        }

        // 替换后首发里没有门将时,把最后一个替换改成可读的门将;人不够时原样返回。
        if (res.OppStartersShort > 0) return res;
        if (isKeeper != null && res.OppReplaced.Count > 0
            && !res.OppStarters.Any(isKeeper))
        {
            var g = NextReadable(isKeeper);
            if (g != int.MinValue)
            {
                var last = res.OppReplaced[^1];
                // The dropped replacement is removed from taken and used, so it can still land on
                // the bench below.
                taken.Remove(last.New); used.Remove(last.New); taken.Add(g); used.Add(g);
                res.OppStarters[last.Index] = g;
                res.OppReplaced[^1] = (last.Index, last.Old, g);
                res.KeeperSwap = true;
            }
        }

        var ben = 0;
        foreach (var g in pool)
        {
            if (taken.Contains(g) || used.Contains(g)) continue;
            // benchMax caps the entries examined, readable or not, so skipped players count
            // against the bench size.
            if (ben >= benchMax) break;
            ben++;
            if (readable(g)) res.OppBench.Add(g); else res.OppBenchSkipped.Add(g);
        }
        return res;
    }

    /// <summary>日志用:取前 max 个不重复的 id。</summary>
    internal static List<int> PartialIds(IEnumerable<int> ids, int max = 10)
    {
        var r = new List<int>();
        if (ids == null) return r;
        foreach (var id in ids)
        {
            if (r.Count >= max) break;
            if (!r.Contains(id)) r.Add(id);
        }
        return r;
    }

    /// <summary>多个队时先取 Release 最大的,再取其中 N 最大的(cands=(team,n,release))。</summary>
    internal static List<(uint Team, int N, int Release)> PreferFirstTeam(IList<(uint Team, int N, int Release)> cands)
    {
        // With one team or none, the list is returned unchanged, which also keeps Max from running
        // on an empty list. Example: (A,11,2),(B,14,1),(A,9,2) keeps release 2, then N 11, giving
        // (A,11,2).
        if (cands.Select(c => c.Team).Distinct().Count() <= 1) return cands.ToList();
        var bestRelease = cands.Max(c => c.Release);
        var mid = cands.Where(c => c.Release == bestRelease).ToList();
        var bestN = mid.Max(c => c.N);
        return mid.Where(c => c.N == bestN).ToList();
    }

    internal static string Clip(string s, int max)
    {
        if (s == null) return "";
        // The ellipsis is appended after max characters, so the result can be max+1 characters
        // long.
        return s.Length > max ? s[..max] + "…" : s;
    }
}
