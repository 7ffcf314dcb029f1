/*
 * Turns fetched opponent squad data into a starting eleven and a bench. ApiSquad carries what was
 * fetched: ids, an optional XI, projected rows and log lines. Validate filters the ids against our
 * own squad. CleanXi or ParseProjectedLineup then turn an explicit eleven into ids, and Arrange
 * either uses that eleven or falls back to Pick433. Player data arrives as Cand records whose R
 * array follows PosOrder, so R[0] is the GK rating. Priority and Label pick the source tag, and
 * ApiApplies decides whether fetched data belongs to the requested club.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;

namespace FmFc
{
    /// <summary>
    /// 对手接口拉到的名单数据，拉取和应用之间靠这个类型交接。
    /// </summary>
    internal sealed class ApiSquad
    {
        /// <summary>接口指定的 XI 指示（可能为 null）。</summary>
        public List<int> Xi;
        /// <summary>接口给的预计首发原始记录（可能为 null）。</summary>
        public List<SquadPick.ProjectedRow> Projected;
        /// <summary>球员 ID 列表。</summary>
        public List<int> Ids = new();
        /// <summary>预计首发的来源文件。</summary>
        public string ProjectedPath = "";
        /// <summary>接口给的球队名。</summary>
        public string Name = "";
        /// <summary>接口给的球队主键。</summary>
        public int TeamIndex = -1;
        public string Root = "";
        /// <summary>名单来源文件。</summary>
        public string Path = "";
        /// <summary>XI 来源接口摘录写在这个文件里。</summary>
        public string XiPath = "";
        /// <summary>说清楚这次是怎么拿到的。</summary>
        public List<string> Log = new();
    }

    /// <summary>
    /// 『应用』选阵容的纯逻辑部分，不碰内存、不碰游戏、不碰网络，可以单独跑。
    ///
    /// 有接口给的预计首发就照着用；没有就按能力挑一套 4-3-3。
    /// </summary>
    internal static class SquadPick
    {
        /// <summary>
        /// These are the four source tags Priority returns, listed in its order of preference;
        /// Label swaps any of them for SrcFc when the roster is incomplete.
        /// </summary>
        internal const string SrcApi = "api_squad";
        internal const string SrcCache = "roster_cache";
        internal const string SrcPool = "contract_pool";
        internal const string SrcFc = "fc_default";

        /// <summary>位置熟练度数组 R 的下标顺序。</summary>
        internal static readonly string[] PosOrder =
            { "GK", "SW", "DL", "DC", "DR", "DM", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST", "WBL", "WBR" };

        /// <summary>4-3-3 的站位槽位（10 个，GK 另填）：
        /// ST/AML/AMR + DC/DC + DL/DR + MC/MC/DM。</summary>
        internal static readonly string[] SlotOrder =
            { "ST", "AML", "AMR", "DC", "DC", "DL", "DR", "MC", "MC", "DM" };

        /// <summary>参与挑阵用的一份可读数据。</summary>
        internal sealed class Cand { public int Id; public int Ca; public int[] R = new int[15]; public string Name = ""; }

        /// <summary>接口预计首发里的一行。</summary>
        internal sealed class ProjectedRow
        {
            /// <summary>
            /// Slot number 0..10 in the projected lineup; ParseProjectedLineup skips rows where it
            /// is null or out of range.
            /// </summary>
            public int? Index;
            public int? PlayerIndex;
            /// <summary>
            /// Zero or negative refs count as absent in ResolvePlayerId, so -1 works as the empty
            /// value.
            /// </summary>
            public int PersonRef = -1;
            public int PlayerRef = -1;
            public string MatchPlayer = "";
            public string Tactic = "";

            /// <summary>
            /// 依次取 PlayerIndex、PlayerRef、PersonRef 中大于 0 的值；两个有效值互相冲突时返回 -1，都没有时也是 -1。
            /// </summary>
            public int ResolvePlayerId()
            {
                // Example: PlayerIndex 812, PlayerRef 0 and PersonRef 812 give 812. PlayerIndex
                // 812 with PlayerRef 900 gives -1, because two valid values disagree.
                int id = -1;
                if (PlayerIndex.HasValue && PlayerIndex.Value > 0) id = PlayerIndex.Value;
                if (PlayerRef > 0)
                {
                    if (id > 0 && id != PlayerRef) return -1;
                    id = PlayerRef;
                }
                if (PersonRef > 0)
                {
                    if (id > 0 && id != PersonRef) return -1;
                    id = PersonRef;
                }
                return id;
            }
        }

        /// <summary>排好的阵容：首发、各自站位（可能为 null）、替补和说明。</summary>
        internal sealed class Arranged
        {
            /// <summary>
            /// Only the 4-3-3 path fills this, in the same order as Starters with GK first; it
            /// stays null when starters come from an explicit eleven.
            /// </summary>
            public List<string> Pos;
            public List<int> Starters = new();
            public List<int> Bench = new();
            public string How = "";
            public string Note = "";
        }

        /// <summary>位置缩写规范化成大写；不认识的返回 null。</summary>
        internal static string NormPos(string s)
        {
            // Null input becomes an empty string, which is not in PosOrder and so yields null, as
            // does any unknown code.
            var p = (s ?? "").Trim().ToUpperInvariant();
            return Array.IndexOf(PosOrder, p) < 0 ? null : p;
        }

        /// <summary>
        /// 按位置的熟练度挑一个上场：只挑熟练度 ≥10 的，熟练度相同时 CA 高的优先，
        /// 前三名里按"用过次数"轮换，避免同一个人一直顶这个位置。
        /// </summary>
        internal static int PickByPos(IList<Cand> cands, string pos, IDictionary<int, int> used)
        {
            // An unknown position maps to an empty string that IndexOf misses, so the method
            // returns -1 rather than indexing R with -1.
            int pi = Array.IndexOf(PosOrder, NormPos(pos) ?? "");
            if (pi < 0 || cands == null) return -1;
            // Rating is weighted by 256 so it outranks CA while CA stays below 256: rating 15 with
            // CA 120 scores 3960 and beats rating 14 with CA 200 at 3784. Ties go to the lower Id,
            // which keeps the order stable.
            var top = cands.Where(c => c.R[pi] >= 10)
                .OrderByDescending(c => c.R[pi] * 256 + c.Ca).ThenBy(c => c.Id).Take(3).ToList();
            if (top.Count == 0) return -1;
            // Among the top three, the lowest used count wins. Strict less-than keeps the
            // higher-ranked player on ties, and ids missing from used count as zero. The used map
            // is only read here.
            var best = top[0].Id; var bestU = int.MaxValue;
            foreach (var c in top)
            {
                int u = used != null && used.TryGetValue(c.Id, out var v) ? v : 0;
                if (u < bestU) { best = c.Id; bestU = u; }
            }
            return best;
        }

        /// <summary>
        /// 按 433 挑 1 个门将 + 10 个站位 + 最多 12 个替补。
        /// 不足 11 人 → null。
        /// </summary>
        internal static (List<(string pos, int id)> starters, List<int> bench, string note)? Pick433(List<Cand> pool)
        {
            // Eleven is the minimum for a GK plus ten slots; with exactly eleven, every slot takes
            // whoever remains and the bench is empty.
            if (pool.Count < 11) return null;
            int Gk(Cand c) => c.R[0] * 256 + c.Ca;
            // The keeper is chosen first from the whole pool by GK rating then CA, even when his
            // GK rating is low; the note below flags that case.
            var onGk = pool.OrderByDescending(Gk).First();
            var rest = new List<Cand>(pool); rest.Remove(onGk);
            var starters = new List<(string pos, int id)> { ("GK", onGk.Id) };
            // Slots are filled greedily in SlotOrder, so ST and the wingers get first choice and
            // later slots take the best of what is left. Each chosen player is removed from rest,
            // so nobody is picked twice.
            foreach (var pos in SlotOrder)
            {
                int pi = Array.IndexOf(PosOrder, pos);
                var w = rest.OrderByDescending(c => c.R[pi] * 256 + c.Ca).First();
                rest.Remove(w);
                starters.Add((pos, w.Id));
            }
            // 替补：先挑一个门将（GK≥12），再按 CA 补满 12 人。
            var bench = new List<int>();
            // The backup keeper needs GK of at least 12; if nobody qualifies, the bench is filled
            // by CA alone. Take(12 - bench.Count) caps the bench at 12, or fewer if the pool runs
            // short.
            var gk = rest.Where(c => c.R[0] >= 12).OrderByDescending(Gk).FirstOrDefault();
            if (gk != null) { bench.Add(gk.Id); rest.Remove(gk); }
            bench.AddRange(rest.OrderByDescending(c => c.Ca).Take(12 - bench.Count).Select(c => c.Id));
            string note = onGk.R[0] < 12 ? $"（全队最高 GK 熟练度只有 {onGk.R[0]}，门将可能不对）" : "";
            return (starters, bench, note);
        }

        /// <summary>
        /// 把接口给的球员 id 和我方已知名单比一遍再接受：
        /// 有 3 人以上在我方阵容上就拒绝；和我方重合的人剔掉；能读到数据的人数不够 minReadable 也拒绝。
        /// 返回是否接受、原因和剔除后的名单。
        /// </summary>
        internal static (bool ok, string why, List<int> kept) Validate(IEnumerable<int> apiIds, ICollection<int> myIds,
            Func<int, bool> readable, int minReadable = 11)
        {
            // 先去重、去掉 ≤ 0，下面的计数和交集判定才说的是同一批人。
            var ids = new List<int>();
            // Example: api ids 5, 5, 0, 7 become 5, 7 before any counting.
            var seenId = new HashSet<int>();
            foreach (var id in apiIds ?? Array.Empty<int>())
            {
                if (id > 0 && seenId.Add(id)) ids.Add(id);
            }
            if (ids.Count == 0) return (false, "接口没给出球员列表", ids);
            // A null myIds skips both the overlap rejection and the removal of our players.
            int overlap = myIds == null ? 0 : ids.Count(myIds.Contains);
            // Three or more shared players suggests the fetched squad is our own, so it is
            // rejected; one or two shared players are only dropped on the next line.
            if (overlap >= 3) return (false, $"接口给的名单里有 {overlap} 人在我方阵容上（读到的可能是我方球队，不是对手）", ids);
            if (myIds != null && overlap > 0) ids = ids.Where(i => !myIds.Contains(i)).ToList();
            // Readable players are counted after our players are removed, so the minimum applies
            // to the opponents actually kept. On rejection the filtered list is still returned.
            int readableCount = ids.Count(readable);
            if (readableCount < minReadable)
                return (false, $"接口给了 {ids.Count} 人，但能读到数据的只有 {readableCount} 个（要 {minReadable} 个）", ids);
            return (true, "", ids);
        }

        /// <summary>接口给的 XI：恰好 11 个不重复、且全部在名单里 → 照着颁发；否则 null 走自动挑。</summary>
        internal static List<int> CleanXi(IEnumerable<int> xi, ICollection<int> squad)
        {
            // Duplicates and non-positive ids are dropped before counting, so twelve entries with
            // one repeat still pass as eleven.
            if (xi == null) return null;
            var list = new List<int>(); var seenXi = new HashSet<int>();
            foreach (var id in xi) { if (id > 0 && seenXi.Add(id)) list.Add(id); }
            return list.Count == 11 && list.All(squad.Contains) ? list : null;
        }

        /// <summary>
        /// 把 ProjectedLineup 的 Index 0..10 解成 11 个首发球员 ID。
        /// Index 缺失或重复、编号无效或冲突、编号重复、不在名单里、读不到数据、
        /// 门将（GK≥15）不是恰好 1 个 → null，原因写进 why。
        /// </summary>
        internal static List<int> ParseProjectedLineup(IList<ProjectedRow> rows, ICollection<int> squadIds,
            IList<Cand> readable, out string why)
        {
            why = "";
            if (rows == null || rows.Count == 0) { why = "ProjectedLineup.FilteredPlayers 没有记录"; return null; }
            if (squadIds == null || squadIds.Count == 0) { why = "Players 名单为空"; return null; }
            // picked keeps the last row seen for each Index, while counts lets duplicates be
            // rejected afterwards instead of being silently overwritten.
            var picked = new ProjectedRow[11];
            var counts = new int[11];
            foreach (var row in rows)
            {
                // Skipped rows can leave a slot empty, and that slot is then reported as a missing
                // Index.
                if (row == null || row.Index == null) continue;
                int index = row.Index.Value;
                if (index < 0 || index > 10) continue;
                counts[index]++;
                picked[index] = row;
            }
            // Duplicate indexes are reported before missing ones, so only the first problem
            // appears in why.
            var duplicates = Enumerable.Range(0, 11).Where(i => counts[i] > 1).ToList();
            if (duplicates.Count > 0) { why = "ProjectedLineup 重复 Index：" + string.Join(",", duplicates); return null; }
            var missing = Enumerable.Range(0, 11).Where(i => counts[i] == 0).ToList();
            if (missing.Count > 0) { why = "ProjectedLineup 缺少 Index：" + string.Join(",", missing); return null; }

            var ids = new List<int>(11);
            var seenId = new HashSet<int>();
            for (int index = 0; index <= 10; index++)
            {
                // Every slot is filled by this point, so picked[index] is never null here.
                int pid = picked[index].ResolvePlayerId();
                if (pid <= 0) { why = $"ProjectedLineup Index={index} 没有有效的球员编号"; return null; }
                if (!seenId.Add(pid))
                {
                    why = $"ProjectedLineup 首发里编号 {pid} 重复出现";
                    return null;
                }
                if (!squadIds.Contains(pid))
                {
                    why = $"ProjectedLineup 首发编号 {pid}（Index={index}）不在 Players 名单里";
                    return null;
                }
                ids.Add(pid);
            }
            // Readable candidates are keyed by Id, keeping the first record when Ids repeat. A
            // null readable list makes every starter fail the lookup below.
            var byId = readable?.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First())
                       ?? new Dictionary<int, Cand>();
            foreach (var pid in ids)
            {
                if (!byId.ContainsKey(pid))
                {
                    why = $"ProjectedLineup 首发编号 {pid} 读不到属性或身份核对未过";
                    return null;
                }
            }
            // GK 15 is a stricter bar than the 12 Pick433 uses for the bench keeper. Exactly one
            // starter must reach it, so a lineup with no keeper or with two keepers is rejected.
            int gk = ids.Count(pid => byId[pid].R[0] >= 15);
            if (gk != 1)
            {
                why = gk == 0 ? "ProjectedLineup 首发里没有门将（GK≥15 为 0 人）"
                    : $"ProjectedLineup 首发里有 {gk} 个门将（GK≥15，要求恰好 1 个）";
                return null;
            }
            return ids;
        }

        /// <summary>
        /// 有 11 人的 XI 就照着当首发，替补从名单其余人里按 CA 挑；
        /// 否则按能力挑一套 4-3-3。挑不出来返回 null。
        /// </summary>
        internal static Arranged Arrange(IList<int> squad, IList<int> xi, List<Cand> readable,
                                         string xiHow = null, string xiNote = null)
        {
            var a = new Arranged();
            // Unlike in ParseProjectedLineup, readable is required here; duplicate Ids keep the
            // first Cand.
            var byId = readable.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
            // Any list other than exactly eleven, null included, falls through to the 4-3-3 path.
            // This branch does not check the eleven for duplicates or for membership in squad.
            if (xi != null && xi.Count == 11)
            {
                a.Starters.AddRange(xi);
                // 替补 = 名单里剩下的人，读不到数据的排在后面，再按 CA 高低取前 12 个。
                a.Bench = squad.Where(i => !xi.Contains(i))
                    .OrderBy(i => byId.ContainsKey(i) ? 0 : 1)
                    .ThenByDescending(i => byId.TryGetValue(i, out var c) ? c.Ca : 0)
                    .Take(12).ToList();
                a.How = xiHow ?? "接口给的预计首发";
                a.Note = xiNote ?? "首发 11 人是游戏接口给的预计首发（位置按每人最强位置推）；替补是名单里其余人按能力(CA)挑的";
                return a;
            }
            // Only readable candidates who are in squad enter the pool, so on this path unreadable
            // players can neither start nor sit on the bench.
            var pick = Pick433(readable.Where(c => squad.Contains(c.Id)).ToList());
            if (pick == null) return null;
            a.Starters = pick.Value.starters.Select(x => x.id).ToList();
            a.Pos = pick.Value.starters.Select(x => x.pos).ToList();
            a.Bench = pick.Value.bench;
            a.How = "按能力挑的 4-3-3";
            a.Note = "接口没给预计首发，首发 11 + 替补是我按能力(CA)从接口给的一线队名单里挑的 4-3-3" + pick.Value.note;
            return a;
        }

        /// <summary>
        /// 取数来源的优先级：接口 → 本机缓存（够 11 人时） → 所选队的名单 → 通用 4-3-3。
        /// </summary>
        internal static List<string> Priority(bool apiOk, bool cacheHas11)
        {
            // Example: apiOk false and cacheHas11 true give roster_cache, contract_pool,
            // fc_default. The last two are always present as fallbacks.
            var list = new List<string>();
            if (apiOk) list.Add(SrcApi);
            if (cacheHas11) list.Add(SrcCache);
            list.Add(SrcPool);
            list.Add(SrcFc);
            return list;
        }

        /// <summary>名单不全就标成通用阵形来源。</summary>
        internal static string Label(string used, bool incomplete) => incomplete ? SrcFc : used;

        /// <summary>
        /// 接口给的队名或标题里的对手名能对上所选球队（只比字母数字、忽略大小写，互相包含即可）才算数；
        /// 没选球队时一律算数。
        /// </summary>
        internal static bool ApiApplies(string requestedClub, string apiName, string titleOpp)
        {
            // Norm keeps only letters and digits in lower case, so "Man. City" becomes "mancity".
            string Norm(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            if (string.IsNullOrWhiteSpace(requestedClub)) return true;
            var want = Norm(requestedClub);
            // A club name made only of punctuation normalizes to empty and is treated like no club
            // selected.
            if (want.Length == 0) return true;
            foreach (var name in new[] { apiName, titleOpp })
            {
                var got = Norm(name);
                // Containment in either direction matches, so "Arsenal" matches "Arsenal FC".
                // Empty normalized names are skipped, because an empty string is contained in
                // every name.
                if (got.Length > 0 && (got == want || got.Contains(want) || want.Contains(got))) return true;
            }
            return false;
        }
    }
}
