/*
 * Writes fetched match statistics into the two team-stat objects referenced from gms at +0x70
 * (home) and +0x78 (away). Apply maps our and their inputs onto the home and away slots, repairs
 * shots so that goals ≤ on target ≤ shots, and writes byte counters and xG with read-back checks.
 * It then redistributes the pass-completion counters between the teams to match possession and
 * rescales pass totals. A failed read or write adds a note instead of throwing, and the return
 * value counts the items written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FmFc
{
    /// <summary>一支队的统计输入；没给的项为 null，不写。</summary>
    internal sealed class TeamStatsIn
    {
        public int? Shots;
        public int? Sot;
        public int? Passes;
        public int? PassesCompleted;
        public int? Corners;
        public int? Fouls;
        public int? Yellow;
        public int? Red;
        public double? Xg;
        public double? Possession;

        /// <summary>至少有一项数据。</summary>
        public bool Any =>
            Shots.HasValue || Sot.HasValue || Passes.HasValue || PassesCompleted.HasValue || Corners.HasValue
            || Fouls.HasValue || Yellow.HasValue || Red.HasValue || Xg.HasValue || Possession.HasValue;

        public override string ToString() =>
            $"shots={Shots} sot={Sot} xg={Xg} poss={Possession} passes={Passes}/{PassesCompleted} cor={Corners} foul={Fouls} y={Yellow} r={Red}";
    }

    /// <summary>
    /// 把接口抓到的比赛数据写进当前预览队的两份队统计对象（gms+0x70 主队、gms+0x78 客队）。
    /// 每次写入后读回校验，失败的项记进 notes。
    /// </summary>
    internal static class TeamStatsWriter
{
    // TeamMatchDataStats 偏移
    const int OShots = 0x16F;      // c16F 总射门
    const int OSot = 0x170;        // c170 射正
    const int OBlk = 0x175;        // c175 被封锁射门（= 射门 - 射正，最多 255）
    const int OSplitA = 0x171;     // c171 射门拆分 A
    const int OSplitB = 0x172;     // 射门拆分 B
    const int OXg = 0x60;          // fXG
    const int OD8 = 0xD8;          // D8 = 传球总数
    const int ODA = 0xDA;          // DA = 传球成功数（控球按它分配）
    const int OCor = 0x19D;        // c19D 角球数 (byte, 0-255)
    const int OFoul = 0x1A0;       // c1A0 犯规数 (byte, 0-255)
    const int OYel = 0x1A2;        // c1A2 黄牌数 (byte, 0-255)
    const int ORed = 0x1A3;        // c1A3 红牌数 (byte, 0-255)

    /// <summary>
    /// Readers return -1, or NaN for the float, when fewer bytes come back; Apply treats that as
    /// unreadable.
    /// </summary>
    static int R8(long a) { var v = Mem.Read(a, 1); return v.Length == 1 ? v[0] : -1; }
    static int R16(long a) { var v = Mem.Read(a, 2); return v.Length == 2 ? BitConverter.ToUInt16(v, 0) : -1; }
    static float RF(long a) { var v = Mem.Read(a, 4); return v.Length == 4 ? BitConverter.ToSingle(v, 0) : float.NaN; }
    /// <summary>
    /// Writers clamp to the field range and then read back, so 300 is stored as 255 and checked
    /// against 255.
    /// </summary>
    static bool W8(long a, int v) { return Mem.WriteByte(a, (byte)Math.Clamp(v, 0, 255)) && R8(a) == Math.Clamp(v, 0, 255); }
    static bool W16(long a, int v) { return Mem.Write(a, BitConverter.GetBytes((ushort)Math.Clamp(v, 0, 65535))) && R16(a) == Math.Clamp(v, 0, 65535); }
    /// <summary>
    /// The float check is an exact comparison, so writing NaN never passes.
    /// </summary>
    static bool WF(long a, float v) { return Mem.Write(a, BitConverter.GetBytes(v)) && RF(a) == v; }

    /// <summary>
    /// 把 mine/opp 写进 gms+112/+120。返回写入的项数；没写返回 0。
    /// mineHome：我是主队。myGoals/oppGoals：我方/对方进球。
    /// </summary>
    public static int Apply(long gms, bool mineHome, int myGoals, int oppGoals,
        TeamStatsIn mine, TeamStatsIn opp, List<string> notes)
    {
        int items = 0;
        var stats = new[] { Mem.U64(gms + 0x70), Mem.U64(gms + 0x78) };
        // Pointers below 0x10000, or an unreadable byte at the red-card offset (the highest byte
        // field used), stop the method before anything is written.
        if (stats[0] < 0x10000 || stats[1] < 0x10000 || R8(stats[0] + 0x1A3) < 0 || R8(stats[1] + 0x1A3) < 0)
        {
            notes.Add("队统计对象读不到，没写");
            return 0;
        }

        // idx0 = 主队
        TeamStatsIn[] side = new TeamStatsIn[2]; int[] goals = new int[2];
        // Index 0 is always home: when mineHome is false, mine goes to slot 1 and opp to slot 0.
        int mi = mineHome ? 0 : 1;
        side[mi] = mine; side[1 - mi] = opp;
        goals[mi] = myGoals; goals[1 - mi] = oppGoals;
        string[] who = new string[2];
        who[mi] = "我方"; who[1 - mi] = "对方";

        for (int i = 0; i < 2; i++)
        {
            var s = side[i];
            // A side with no inputs keeps its shot and card fields, but the possession step
            // further down can still rewrite its pass counters.
            if (s == null || !s.Any) continue;
            var st = stats[i];

            void P8(int? v, int off, string label)
            {
                if (!v.HasValue) return;
                if (W8(st + off, v.Value)) items++; else notes.Add(who[i] + label + "写入失败");
            }

            var sh0 = R8(st + OShots);
            var so0 = R8(st + OSot);
            var bl0 = R8(st + OBlk);
            if (sh0 < 0 || so0 < 0 || bl0 < 0) { notes.Add(who[i] + "射门字段读不到"); continue; }

            // Example: Shots 4, Sot 6 and 2 goals keep on-target at 6 and raise shots to 6, with a
            // note. If only Shots 3 is given and the stored on-target is 5, on-target is first
            // capped to 3.
            var so = s.Sot ?? so0;
            var sh = s.Shots ?? sh0;
            if (s.Sot == null && s.Shots != null) so = Math.Min(so, sh);
            var soN = Math.Max(so, goals[i]);
            if (soN != so && s.Sot != null) notes.Add($"{who[i]}射正 {so} 小于进球 {goals[i]}，改成 {soN}");
            so = Math.Min(soN, 255);
            var shN = Math.Max(sh, so);
            if (shN != sh && s.Shots != null) notes.Add($"{who[i]}射门 {sh} 小于射正 {so}，改成 {shN}");
            sh = Math.Min(shN, 255);
            // Blocked shots are never raised, only cut to fit shots minus on-target.
            var blk = Math.Min(bl0, Math.Max(0, sh - so));

            // The non-short-circuit & makes every write run even after one fails.
            var ok = W8(st + OShots, sh) & W8(st + OSot, so) & W8(st + OBlk, blk);
            var splitA0 = R8(st + OSplitA);
            var splitB0 = R8(st + OSplitB);
            if (splitA0 >= 0 && splitB0 >= 0)
            {
                // Splits A and B are rescaled to the new shot total at their old ratio: old 2/6
                // with 12 shots gives A = 3 and B = 9. When both are zero, A takes all the shots.
                var t = splitA0 + splitB0 > 0 ? (int)Math.Round(sh * (double)splitA0 / (splitA0 + splitB0)) : sh;
                t = Math.Clamp(t, 0, sh);
                ok &= W8(st + OSplitA, t) & W8(st + OSplitB, sh - t);
            }
            if (!ok) notes.Add(who[i] + "射门/射正/封堵写入或校验失败");
            else { if (s.Shots != null) items++; if (s.Sot != null) items++; }

            if (s.Xg != null)
            {
                if (WF(st + OXg, (float)s.Xg.Value)) items++;
                else notes.Add(who[i] + " xG 写入失败");
            }
            P8(s.Corners, OCor, "角球");
            P8(s.Fouls, OFoul, "犯规");
            P8(s.Yellow, OYel, "黄牌");
            P8(s.Red, ORed, "红牌");
        }

        // 控球：两队 DA 计数总和按控球比例重新分配。
        // 传球成功率 = DA / D8：有本队传球数据时按它反推 D8，否则随 DA 等比缩放。
        var poss = new double?[] { side[0]?.Possession, side[1]?.Possession };
        // A missing possession value is the complement of the other side's, so one value is
        // enough.
        if (poss[0] == null && poss[1] != null) poss[0] = 100 - poss[1];
        if (poss[1] == null && poss[0] != null) poss[1] = 100 - poss[0];

        bool passOk = false;
        for (int i = 0; i < 2; i++) if (PassOk(side[i])) passOk = true;
        // Without possession and without valid pass data on either side, the pass counters are
        // left alone.
        if (poss[0] == null && !passOk) return items;

        var DA = new[] { R16(stats[0] + ODA), R16(stats[1] + ODA) };
        var D8 = new[] { R16(stats[0] + OD8), R16(stats[1] + OD8) };
        if (DA.Any(v => v < 0) || D8.Any(v => v < 0)) { notes.Add("传球/控球字段读不到，没写"); return items; }

        var da = (int[])DA.Clone();
        if (poss[0] != null)
        {
            // The total pass-completion count is kept and split by possession share; dividing by
            // pct handles inputs that don't sum to 100. Example: counts 300/200 with possession
            // 55/45 become 275/225.
            var cnt = DA[0] + DA[1];
            var pct = poss[0].Value + poss[1].Value;
            if (cnt <= 0 || pct <= 0)
            {
                notes.Add($"控球跳过：两队计数和 {cnt}，FC 控球和 {pct}");
                // Clearing possession here also keeps it out of the item count and the summary
                // note.
                poss[0] = poss[1] = null;
            }
            else
            {
                da[0] = (int)Math.Round(cnt * poss[0].Value / pct);
                da[1] = cnt - da[0];
            }
        }

        var d8 = (int[])D8.Clone();
        for (int i = 0; i < 2; i++)
        {
            // With valid pass inputs, the total is rederived so the completion rate matches: da
            // 275, passes 400, completed 320 gives 343.75 → 344. Otherwise the total scales with
            // the count: D8 350 with DA 300 → 275 gives 321.
            if (PassOk(side[i]))
                d8[i] = (int)Math.Round(da[i] * (double)side[i].Passes.Value / side[i].PassesCompleted.Value);
            else if (DA[i] > 0 && da[i] != DA[i])
                d8[i] = (int)Math.Round(D8[i] * (double)da[i] / DA[i]);
            // The total is never below the completed count, so the rate stays at most 100%.
            d8[i] = Math.Clamp(Math.Max(d8[i], da[i]), 0, 65535);
            if (da[i] > 65535) da[i] = 65535;
        }

        for (int i = 0; i < 2; i++)
        {
            // Unchanged counters are not rewritten, yet they still count as items below.
            var same = da[i] == DA[i] && d8[i] == D8[i];
            if (!same && !(W16(stats[i] + ODA, da[i]) & W16(stats[i] + OD8, d8[i])))
            { notes.Add(who[i] + "控球/传球写入或校验失败"); continue; }
            // Possession counts as one item for each side that supplied it, and valid pass data as
            // two.
            if (side[i]?.Possession != null && poss[0] != null) items++;
            if (PassOk(side[i])) items += 2;
        }
        if (poss[0] != null)
        {
            var m = da[0] + da[1];
            if (m > 0) notes.Add($"控球 {Math.Round(100.0 * da[0] / m)}/{Math.Round(100.0 * da[1] / m)}（计数 {DA[0]}/{DA[1]} → {da[0]}/{da[1]}）");
        }
        // Pct floors, so 320 of 344 shows as 93.
        notes.Add($"传球成功率 {Pct(da[0], d8[0])}/{Pct(da[1], d8[1])}（D8 {D8[0]}/{D8[1]} → {d8[0]}/{d8[1]}）");

        return items;
    }

    /// <summary>有合法的传球数据：两个计数都有、都大于 0、成功数不超过总数。</summary>
    static bool PassOk(TeamStatsIn x) =>
        x != null && x.Passes != null && x.PassesCompleted != null
        && x.Passes.Value > 0 && x.PassesCompleted.Value > 0
        && x.PassesCompleted.Value <= x.Passes.Value;

    /// <summary>日志里的百分比；总数为 0 时显示 -。</summary>
    static string Pct(int a, int d) => d <= 0 ? "-" : Math.Floor(100.0 * a / d).ToString();
}

}
