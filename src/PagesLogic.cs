/*
 * Turns backend JSON answers into lists and display lines for the mod's preference pages, and
 * builds the JSON bodies those pages send back. Unwrap strips the {ok, data} envelope first. The
 * small readers P, S, N, B and A then pull out fields and turn missing or wrongly typed values
 * into null, zero, false or an empty list instead of throwing, so every builder below tolerates
 * partial data. The builders produce Line records tagged with a Tone, and they choose Chinese or
 * English text through Z. No state is shared: every method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FmFc
{
    // Mod 自定义界面（偏好设置里的）用的逻辑，全部是纯函数：这里只管把后台的 JSON 变成能用的数据。
    // 这个文件不依赖游戏、Unity 和 BepInEx。
    internal static class PagesLogic
    {
        // ---- 后台应答 ----

        // 应答是 {ok, data} 或 {ok:false, error}。返回 data（没有就是 null）；解析不了或 ok=false 时 err 有值。
        internal static JsonElement? Unwrap(string? json, out string? err)
        {
            // err is reset first, so a successful answer always leaves it null.
            err = null;
            try
            {
                // A null input is parsed as an empty string, which throws and lands in the catch,
                // so null and empty input both give a "bad answer: ..." error.
                using var doc = JsonDocument.Parse(json ?? "");
                var root = doc.RootElement;
                // Arrays, numbers and other non-object roots are rejected before any property
                // lookup, because TryGetProperty throws on them.
                if (root.ValueKind != JsonValueKind.Object) { err = "bad answer"; return null; }
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                    return root.TryGetProperty("data", out var d) ? d.Clone() : (JsonElement?)null;
                // A root whose ok is missing, false or anything other than literal true counts as
                // failure. A missing or non-string error falls back to "error".
                err = root.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : "error";
                return null;
            }
            catch (Exception e) { err = "bad answer: " + e.Message; return null; }
        }

        /// <summary>
        /// Gives default(JsonElement), whose ValueKind is Undefined, when e is not an object or
        /// lacks the field. Chained lookups such as P(P(s, "hooks"), "calls") therefore never
        /// throw.
        /// </summary>
        internal static JsonElement P(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

        /// <summary>
        /// Treats both a missing field (Undefined) and an explicit JSON null as absent.
        /// </summary>
        internal static bool Has(JsonElement e) => e.ValueKind != JsonValueKind.Undefined && e.ValueKind != JsonValueKind.Null;

        internal static string? S(JsonElement e, string name)
        {
            var v = P(e, name);
            // Numbers come back as their raw text, so 3.50 stays "3.50", and booleans as "true" or
            // "false". Objects, arrays and null give null.
            return v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), JsonValueKind.True => "true", JsonValueKind.False => "false", _ => null };
        }

        internal static long N(JsonElement e, string name, long dflt = 0)
        {
            var v = P(e, name);
            // Only numbers that fit in a long count. A string "5", a fraction like 2.5 or a
            // missing field all give dflt.
            return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : dflt;
        }

        /// <summary>
        /// Only a literal JSON true counts. The string "true" or the number 1 give false.
        /// </summary>
        internal static bool B(JsonElement e, string name) => P(e, name).ValueKind == JsonValueKind.True;

        internal static List<JsonElement> A(JsonElement e, string name)
        {
            var v = P(e, name);
            // A missing or non-array field gives a fresh empty list, so callers can iterate
            // without a null check.
            return v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement>();
        }

        /// <summary>
        /// String items are taken by value and other items by raw JSON text, so [1, "a"] becomes
        /// "1" and "a".
        /// </summary>
        private static List<string> Strs(JsonElement e, string name) =>
            A(e, name).Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.GetRawText()).ToList();

        // 按 zh 选中文或英文。
        private static string Z(bool zh, string a, string b) => zh ? a : b;

        // ---- 小的算账 ----

        internal static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        // 进球分钟：空=不写；加减后小于 1 变回空，大于 99 停在 99。
        internal static int? StepMinute(int? m, int delta)
        {
            // An empty minute counts as 0, so stepping +1 from empty gives 1. Stepping 99 by +1
            // stays at 99, and stepping 1 by -1 gives 0, which turns back into empty.
            int v = (m ?? 0) + delta;
            return v < 1 ? (int?)null : v > 99 ? 99 : v;
        }

        /// <summary>
        /// Returns true with m null for blank input, true with m set for 1 to 99, and false for
        /// anything else.
        /// </summary>
        internal static bool ParseMinute(string? s, out int? m)
        {
            m = null;
            s = (s ?? "").Trim();
            if (s.Length == 0) return true; // 留空就是不知道
            // NumberStyles.None rejects signs and separators, so "-5", "+5" and "1,0" fail. "0"
            // and "100" parse but fail the range check.
            if (!int.TryParse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 1 || v > 99) return false;
            m = v;
            return true;
        }

        // 进球人表 -> 写回请求的正文。每球都必须选了进球人。
        internal static string? ArmBody(int my, int opp, IList<GoalRow> rows, bool zh, out string? err)
        {
            err = null;
            var list = new List<Dictionary<string, object?>>();
            // Only the first my rows are read, and extra rows are ignored. Opponent goals need no
            // rows at all.
            for (int i = 0; i < my && i < rows.Count; i++)
            {
                var r = rows[i];
                // Stops at the first goal with no scorer and reports its 1-based number.
                if (r.Scorer == null) { err = Z(zh, $"第 {i + 1} 球还没选进球人", $"Goal {i + 1}: pick the scorer first"); return null; }
                // Assist and minute may be null and are then serialized as JSON null.
                list.Add(new Dictionary<string, object?> { ["scorer"] = r.Scorer.Value, ["assist"] = r.Assist, ["minute"] = r.Minute });
            }
            // Covers a row list shorter than the goal count. With my = 3 and two complete rows,
            // list.Count is 2 and the error names goal 3.
            if (list.Count < my) { err = Z(zh, $"第 {list.Count + 1} 球还没选进球人", $"Goal {list.Count + 1}: pick the scorer first"); return null; }
            // For example, my = 1, opp = 0 and one row without assist or minute give
            // {"my":1,"opp":0,"goals":[{"scorer":id,"assist":null,"minute":null}]}.
            return JsonSerializer.Serialize(new Dictionary<string, object?> { ["my"] = my, ["opp"] = opp, ["goals"] = list });
        }

        // ---- 各段请求的正文 ----

        internal static string TeamBody(TeamItem t) =>
            JsonSerializer.Serialize(new Dictionary<string, object> { ["club"] = t.Name, ["id"] = t.Id });

        internal static string ExportBody(TeamItem? opp, bool? mineHome)
        {
            var body = new Dictionary<string, object>();
            // Unknown values are left out of the body, not sent as null. With both arguments null
            // the body is {}.
            if (mineHome.HasValue) body["mineHome"] = mineHome.Value;
            if (opp != null)
            {
                body["opp"] = opp.Name;
                body["oppId"] = opp.Id;
            }
            return JsonSerializer.Serialize(body);
        }

        internal static string SettingsBody(bool autoSkip) =>
            JsonSerializer.Serialize(new Dictionary<string, object> { ["autoSkip"] = autoSkip });

        // ---- 后台数据 -> 界面数据 ----

        internal sealed class TeamItem
        {
            public string Name;
            public string Short;
            public uint Id;
            public bool Roster;   // 有名单（见过它的阵容）：选对手只列这些
            public bool Dup;      // 同名的不止一个：只有这种情况显示编号
            public int Index;     // 在队伍列表里的序号
            /// <summary>
            /// For example, Name "Rovers" with Dup set, Id 12 and Roster set gives "Rovers  #12
            /// ✓squad" in English.
            /// </summary>
            public string Label(bool zh) => Name + (Dup ? "  #" + Id : "") + (Roster ? (zh ? "  ✓名单" : "  ✓squad") : "");
        }

        internal sealed class PlayerItem
        {
            public long Id;
            public string Name;
            public bool Starter;  // 名单接口给出的（最近那场）
        }

        internal sealed class GoalRow
        {
            /// <summary>
            /// A null Scorer means no scorer is picked yet, which makes ArmBody refuse the whole
            /// table. The two name fields are never put into the request body.
            /// </summary>
            public long? Scorer;
            public long? Assist;
            public int? Minute;
            public string ScorerName;
            public string AssistName;
        }

        internal static List<TeamItem> Teams(JsonElement data)
        {
            var list = new List<TeamItem>();
            // Any non-array data gives an empty list.
            if (data.ValueKind != JsonValueKind.Array) return list;
            int i = 0;
            foreach (var t in data.EnumerateArray())
            {
                // The club field fills Name and the name field fills Short. A negative id is
                // clamped to 0 before the uint cast. Every array element becomes an item, so Index
                // equals the item's position in the list.
                list.Add(new TeamItem
                {
                    Name = S(t, "club") ?? "", Short = S(t, "name") ?? "",
                    Id = (uint)Math.Max(0, N(t, "id")), Roster = B(t, "roster"), Dup = B(t, "dup"), Index = i++
                });
            }
            return list;
        }

        internal static List<TeamItem> FilterTeams(IEnumerable<TeamItem> all, string? filter, int max)
        {
            // The match is a case-insensitive substring test on Name or Short, and a blank filter
            // matches every team. Take keeps source order, so the first max matches are returned.
            string f = (filter ?? "").Trim().ToLowerInvariant();
            return all.Where(t => f.Length == 0 || t.Name.ToLowerInvariant().Contains(f) || (t.Short ?? "").ToLowerInvariant().Contains(f))
                      .Take(max).ToList();
        }

        // 对手候选：有名单（见过阵容）的、非我方的球队。
        internal static List<TeamItem> OpponentChoices(IEnumerable<TeamItem> all, string myClub) =>
            all.Where(t => t.Roster && t.Name != (myClub ?? "")).ToList();

        internal static List<PlayerItem> Roster(JsonElement data, out string info, bool zh)
        {
            // A player without an id gets 0, and one without a name gets an empty string.
            var list = A(data, "players").Select(p => new PlayerItem { Id = N(p, "id"), Name = S(p, "name") ?? "", Starter = B(p, "starter") }).ToList();
            // With at least one player, info names the source club and match time; a missing club
            // or time just leaves a gap. With no players it gives a hint instead.
            info = list.Count > 0 ? Z(zh, "名单来自 " + S(data, "club") + " 最近一场（" + S(data, "at") + "）",
                                       "Squad from " + S(data, "club") + "'s latest match (" + S(data, "at") + ")")
                                  : Z(zh, "还没有名单：我的球队要先踢过一场详细比赛，或者用搜索找人", "No squad yet: play one match in detail first, or search by name");
            return list;
        }

        internal static List<PlayerItem> Search(JsonElement data, out string state)
        {
            // The search state is passed through unchanged, and is empty when missing.
            state = S(data, "state") ?? "";
            return A(data, "items").Select(p => new PlayerItem { Id = N(p, "id"), Name = S(p, "name") ?? "" }).ToList();
        }

        // ---- 给界面看的行 ----

        internal sealed class Line
        {
            public string Key, Text;
            public Tone Tone = Tone.Text;
            public Line(string key, string text, Tone tone = Tone.Text) { Key = key; Text = text; Tone = tone; }
            /// <summary>
            /// For example, Key "Score" and Text "2:1" give "Score：2:1". An empty Key gives the
            /// bare text.
            /// </summary>
            public override string ToString() => (Key.Length > 0 ? Key + "：" : "") + Text;
        }

        internal static Line PlanLine(JsonElement s, bool zh)
        {
            var p = P(s, "plan");
            if (!Has(p)) return new Line(Z(zh, "比赛计划", "Match plan"), Z(zh, "无", "none"), Tone.Dim);
            var st = S(p, "state");
            // armed and claimed show as Ok and refused as Bad. Any other state, including a
            // missing one, shows as Dim.
            var tone = st == "armed" || st == "claimed" ? Tone.Ok : st == "refused" ? Tone.Bad : Tone.Dim;
            var sb = new StringBuilder();
            // The Chinese view shows the server's text, while the English view shows the raw state
            // word. Both append the planned score as ours:theirs.
            sb.Append(zh ? S(p, "text") : st).Append(Z(zh, $"（{N(p, "my")}:{N(p, "opp")}，我方:对方）", $" ({N(p, "my")}:{N(p, "opp")}, us:them)"));
            var exp = P(p, "expiresIn");
            // expiresIn is divided by 60 with integer division and shown as minutes, so 150 gives
            // 2.
            if (exp.ValueKind == JsonValueKind.Number) sb.Append(Z(zh, $"\u3000还剩 {exp.GetInt32() / 60} 分钟有效", $"  {exp.GetInt32() / 60} min left"));
            if (B(p, "stats")) sb.Append(Z(zh, "\u3000带球队统计", "  with team stats"));
            var note = S(p, "note");
            if (!string.IsNullOrEmpty(note)) sb.Append('\n').Append(note);
            // The count of older own results is shown only while the plan is armed and the count
            // is above zero.
            if (st == "armed" && N(p, "seenMine") > 0) sb.Append('\n').Append(Z(zh, $"见到我方已有结果 {N(p, "seenMine")} 份，日期都不是今天（对不上就不改）。最近一份：{S(p, "lastSeen")}",
                $"Saw {N(p, "seenMine")} older results of ours (other dates)."));
            return new Line(Z(zh, "比赛计划", "Match plan"), sb.ToString(), tone);
        }

        internal static Line ClubLine(JsonElement s, bool zh)
        {
            var club = S(s, "club");
            if (string.IsNullOrEmpty(club)) return new Line(Z(zh, "我的球队", "My club"), Z(zh, "没选", "not set"), Tone.Warn);
            var sb = new StringBuilder(club);
            var tone = Tone.Ok;
            if (B(s, "clubAmbiguous"))
            {
                sb.Append(Z(zh, "（有好几个同名球队，请重新选带编号的）", " (several clubs share this name: pick the one with the number)"));
                // Ambiguity makes the line Bad. The later not-seen check only lowers Ok to Warn,
                // so Bad is kept.
                tone = Tone.Bad;
            }
            long matched = N(s, "clubMatches");
            if (matched > 0) sb.Append(Z(zh, $"（已对上 {matched} 个球队对象）", $" (matched {matched} team objects)"));
            else
            {
                sb.Append(Z(zh, "（还没在比赛里见到）", " (not seen in a match yet)"));
                // For example, an unambiguous club with clubMatches 0 ends as Warn, while an
                // ambiguous one stays Bad.
                if (tone == Tone.Ok) tone = Tone.Warn;
            }
            var auto = S(s, "autoClubInfo");
            if (!string.IsNullOrEmpty(auto)) sb.Append(Z(zh, "（自动认定：" + auto + "）", " (auto: " + auto + ")"));
            return new Line(Z(zh, "我的球队", "My club"), sb.ToString(), tone);
        }

        internal static List<Line> StatusLines(JsonElement s, bool zh)
        {
            var list = new List<Line>();

            var hooks = P(s, "hooks");
            // Only a literal true ok shows the call counters. Otherwise one Bad line shows the
            // status and, if present, the reason.
            if (B(hooks, "ok"))
            {
                var calls = P(hooks, "calls");
                list.Add(new Line(Z(zh, "钩子", "Hooks"), Z(zh, $"已安装（复制 {N(calls, "assign")} / 赛事统计 {N(calls, "comp")}（带名单 {N(calls, "gms")}）/ 记账 {N(calls, "stats")} 次调用）",
                    $"installed (copy {N(calls, "assign")} / comp {N(calls, "comp")} ({N(calls, "gms")} with squads) / stats {N(calls, "stats")} calls)"), Tone.Ok));
                var arch = S(hooks, "archive") ?? "";
                // The call count and the Dim tone appear only when the archive text is exactly the
                // Chinese "installed" string; any other text is shown as Warn.
                list.Add(new Line(Z(zh, "入库钩子", "Archive hook"), arch + (arch == "已安装" ? Z(zh, $"，{N(calls, "archive")} 次调用", $", {N(calls, "archive")} calls") : ""),
                    arch == "已安装" ? Tone.Dim : Tone.Warn));
            }
            else list.Add(new Line(Z(zh, "钩子", "Hooks"), S(hooks, "status") + (string.IsNullOrEmpty(S(hooks, "reason")) ? "" : "：" + S(hooks, "reason")), Tone.Bad));

            var date = S(s, "date");
            // A missing or empty date becomes a Warn line with a hint instead of the date.
            list.Add(string.IsNullOrEmpty(date) ? new Line(Z(zh, "游戏日期", "Game date"), Z(zh, "读不到（还没进存档？）", "unreadable (no save loaded?)"), Tone.Warn)
                                                : new Line(Z(zh, "游戏日期", "Game date"), date!, Tone.Text));
            list.Add(ClubLine(s, zh));

            var people = P(s, "people");
            list.Add(new Line(Z(zh, "球员索引", "Player index"), Z(zh, $"{S(people, "state")}（已见球队 {N(s, "clubsSeen")} 个）", $"{S(people, "state")} ({N(s, "clubsSeen")} teams seen)"), Tone.Text));

            list.Add(PlanLine(s, zh));

            var a = P(s, "autoskip");
            var astate = S(a, "state");
            // On/off comes from the root autoSkip flag, while the state and text come from the
            // separate autoskip object.
            var atext = (B(s, "autoSkip") ? Z(zh, "开", "on") : Z(zh, "关", "off")) + (Has(a) ? "\u3000" + astate + "：" + S(a, "text") : "");
            if (Has(a) && astate == "blocked")   // 卡住时带上最后几条日志
            {
                var log = Strs(a, "log");
                // Only the last six log entries are kept. With 10 entries, the first 4 are
                // skipped.
                if (log.Count > 0) atext += "\n" + string.Join(" ｜ ", log.Skip(Math.Max(0, log.Count - 6)));
            }
            // done shows as Ok and blocked as Bad. Any other state, including none, shows as Dim.
            list.Add(new Line(Z(zh, "自动跳过", "Auto skip"), atext, astate == "done" ? Tone.Ok : astate == "blocked" ? Tone.Bad : Tone.Dim));

            var ui = S(s, "panel");
            if (!string.IsNullOrEmpty(ui)) list.Add(new Line(Z(zh, "界面模块", "UI side"), ui!, Tone.Dim));
            var dir = S(s, "exportDir");
            if (!string.IsNullOrEmpty(dir)) list.Add(new Line(Z(zh, "导出目录", "Export folder"), dir!, Tone.Dim));

            // Only hook items with a non-empty at value are listed, each as its name and address.
            var rvas = A(hooks, "items").Where(i => !string.IsNullOrEmpty(S(i, "at"))).Select(i => S(i, "name") + " " + S(i, "at")).ToList();
            if (rvas.Count > 0) list.Add(new Line(Z(zh, "钩子地址", "Hook RVAs"), string.Join("；", rvas), Tone.Dim));

            return list;
        }

        // 最近一次改写的明细：一组行 + 进球表。
        internal static List<Line> LastLines(JsonElement s, bool zh, out List<string[]> goals)
        {
            goals = new List<string[]>();
            var list = new List<Line>();
            // Every builder of the last-rewrite view reads the same analys object; when it is
            // absent, a single placeholder line is returned.
            var last = P(s, "analys");
            if (!Has(last))
            {
                list.Add(new Line("", Z(zh, "还没有。插件改写过一场比赛后，这里显示改写的明细。", "Nothing yet. After the plugin has rewritten a match, the details show here."), Tone.Dim));
                return list;
            }
            bool home = B(last, "mineHome");
            list.Add(new Line(Z(zh, "比赛", "Match"), S(last, "teamsText") + Z(zh, $"（{(home ? "我方主场" : "我方客场")}，{S(last, "date")}，{S(last, "at")} 改写）", $" ({(home ? "home" : "away")}, {S(last, "date")}, rewritten {S(last, "at")})")));

            var planned = S(last, "chosen");
            var seen = S(last, "finalSeen");
            var score = Z(zh, $"引擎 {S(last, "engine")} → 录入 {planned}（主:客）",
                                  $"engine {S(last, "engine")} → entered {planned} (home:away)");
            var tone = Tone.Text;
            // The after-match score is compared as an exact string with the chosen score, so it is
            // Ok only on an identical text and Bad otherwise.
            if (!string.IsNullOrEmpty(seen)) { score += Z(zh, "；赛后实际 " + seen, "; after the match " + seen); tone = seen == planned ? Tone.Ok : Tone.Bad; }
            else score += Z(zh, "；赛事统计还没处理到", "; not processed by the competition stats yet");
            list.Add(new Line(Z(zh, "比分", "Score"), score, tone));

            list.Add(new Line(Z(zh, "改了几个", "Changed"), Z(zh, $"比分对象 {N(last, "patched")} 个（另有 {N(last, "already")} 个已经是新值），球员/射门记录 {N(last, "gmsPatched")} 场，射门事件 {N(last, "shots")} 个",
        $"{N(last, "patched")} score objects ({N(last, "already")} already new), {N(last, "gmsPatched")} player/shot records, {N(last, "shots")} shot events"), Tone.Dim));

            if (B(last, "stats"))
            {
                long wr = N(last, "statsWrites"), items = N(last, "statsItems");
                // If there were writes but 0 items, the line is Bad. If there were no writes, it
                // is Warn.
                list.Add(wr > 0
                    ? new Line(Z(zh, "球队统计", "Team stats"), Z(zh, $"已写入 {items} 项（写了 {wr} 次）", $"{items} items written ({wr} writes)") + (string.IsNullOrEmpty(S(last, "statsText")) ? "" : "\n" + S(last, "statsText")), items > 0 ? Tone.Ok : Tone.Bad)
                    : new Line(Z(zh, "球队统计", "Team stats"), Z(zh, "还没写（入库/赛事统计钩子还没处理到这场）", "not written yet"), Tone.Warn));
            }

            var opp = S(last, "oppSource");
            // A leading Chinese "their scorers:" label is removed, since the line key already says
            // it.
            if (!string.IsNullOrEmpty(opp)) list.Add(new Line(Z(zh, "对方进球人", "Their scorers"), opp!.Replace("对方进球人：", ""), Tone.Text));

            // When missing is present but empty, an Ok "none" line is shown. When it is absent, no
            // line is added.
            if (Has(P(last, "missing")))
            {
                var miss = Strs(last, "missing");
                list.Add(miss.Count > 0 ? new Line(Z(zh, "没找到的人", "Not found"), string.Join("、", miss), Tone.Bad) : new Line(Z(zh, "没找到的人", "Not found"), Z(zh, "没有", "none"), Tone.Ok));
            }

            // Each goal becomes five columns: minute with an apostrophe, team, scorer with an
            // own-goal mark, assist and source. A missing minute shows as "0'".
            foreach (var g in A(last, "goals"))
                goals.Add(new[] { N(g, "minute") + "'", S(g, "team") ?? "", S(g, "scorer") + (B(g, "og") ? Z(zh, "（乌龙）", " (OG)") : ""), S(g, "assist") ?? "", S(g, "src") ?? "" });
            foreach (var n in Strs(last, "notes")) list.Add(new Line("", n, Tone.Dim));

            return list;
        }

        internal static string LastKey(JsonElement s)
        {
            var last = P(s, "analys");
            // Joins team text, date and time with "|". The key changes whenever any of the three
            // changes, and it is empty when there is no analysis.
            return Has(last) ? S(last, "teamsText") + "|" + S(last, "date") + "|" + S(last, "at") : "";
        }

        // 导出页的结果：开头一行 + 下面一组行。
        internal static List<Line> ExportLines(JsonElement r, bool zh, out Line head)
        {
            var starters = P(r, "starters");
            var bench = P(r, "bench");
            long unknown = N(r, "unknown_positions");
            var problems = Strs(r, "problems");
            // The head line turns Warn when any position is unknown or any read problem was
            // reported.
            head = new Line("", Z(zh, $"已导出：{S(r, "mine")} vs {S(r, "opponent")}，首发 {N(starters, "mine")}+{N(starters, "opponent")}，未知位置 {unknown}",
        $"Exported: {S(r, "mine")} vs {S(r, "opponent")}, starters {N(starters, "mine")}+{N(starters, "opponent")}, unknown positions {unknown}"),
                unknown > 0 || problems.Count > 0 ? Tone.Warn : Tone.Ok);

            var list = new List<Line>
            {
                new Line(Z(zh, "文件", "File"), S(r, "path") ?? ""),
                new Line(Z(zh, "主 / 客", "Home / away"), $"{S(r, "home")} / {S(r, "away")}（{(string.IsNullOrEmpty(S(r, "date")) ? Z(zh, "无日期", "no date") : S(r, "date"))}；{S(r, "home_source")}）"),
                new Line(Z(zh, "替补", "Bench"), Z(zh, $"我方 {N(bench, "mine")}，对方 {N(bench, "opponent")}", $"us {N(bench, "mine")}, them {N(bench, "opponent")}")),
                new Line(Z(zh, "阵容来源", "Lineup from"), S(r, "lineup_source") ?? ""),
                new Line(Z(zh, "对手来源", "Opponent from"), S(r, "opponent_found_by") ?? Z(zh, "页面指定", "chosen on the page")),
            };
            var masks = Strs(r, "unknown_position_masks");
            // The raw position values are shown next to the count only when the server sends them.
            list.Add(new Line(Z(zh, "未知位置", "Unknown positions"), unknown + (masks.Count > 0 ? Z(zh, "（原始位值 ", " (raw ") + string.Join(", ", masks) + Z(zh, "）", ")") : ""), unknown > 0 ? Tone.Warn : Tone.Text));

            var low = Strs(r, "low_rating_positions");
            if (low.Count > 0) list.Add(new Line(Z(zh, "位置存疑", "Doubtful positions"), string.Join("；", low), Tone.Warn));

            if (problems.Count > 0) list.Add(new Line(Z(zh, "读取问题", "Read problems"), string.Join("\n", problems), Tone.Bad));
            list.Add(new Line(Z(zh, "编号核对", "Id check"), S(r, "team_ref_check") ?? ""));
            foreach (var n in Strs(r, "notes")) list.Add(new Line("", n, Tone.Dim));

            return list;
        }

        // ---- 语气键 ----
        internal enum Tone { Text, Ok, Bad, Warn, Dim }

        // ---- 状态行里的错误摘要 ----
        // 只取 " {" 或 " [" 之前的那段，再截长；空串当没有。
        internal static string ErrorText(string? err, int max = 400)
        {
            if (string.IsNullOrEmpty(err)) return "";
            int i = err.IndexOf(" {", StringComparison.Ordinal);
            int j = err.IndexOf(" [", StringComparison.Ordinal);
            // Cuts at whichever marker comes first. For "x [a] {b}", cut is 1 and the result is
            // "x".
            int cut = i < 0 ? j : (j < 0 ? i : Math.Min(i, j));
            // A marker at index 0 gives cut 0, so the whole string is kept.
            var head = cut > 0 ? err.Substring(0, cut) : err;
            // Text longer than max is cut to max characters plus an ellipsis, so the result can be
            // max + 1 characters long.
            return head.Length <= max ? head : head.Substring(0, max) + "…";
        }

        // 刚改写过一场 → 给存档横幅用的一句话（没有可读数据就返回 null）。
        internal static string? NoticeText(JsonElement s, bool zh, out Tone tone)
        {
            var last = P(s, "analys");
            // tone is set before the early return because the out parameter must be assigned on
            // every path.
            tone = Tone.Ok;
            if (!Has(last)) return null;
            var planned = S(last, "chosen");
            var seen = S(last, "finalSeen");
            string text = Z(zh, $"FM-FC：{S(last, "teamsText")} 已写回 {planned}（主:客）", "FM-FC: " + S(last, "teamsText") + " booked as " + planned);
            if (!string.IsNullOrEmpty(seen))
            {
                // A matching after-match score keeps the tone Ok, while a mismatch makes it Bad.
                // With no after-match score yet, nothing is added.
                if (seen == planned) text += Z(zh, "，赛后核对一致", ", checked after the match");
                else { text += Z(zh, "，但赛后实际是 " + seen, ", but the match shows " + seen); tone = Tone.Bad; }
            }
            return text + Z(zh, "。明细：偏好选择 → 亲自上场 → 上一场", ". Details: Preferences → FM-FC → Last match");
        }
    }
}
