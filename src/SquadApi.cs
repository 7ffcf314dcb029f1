/*
 * Asks the game's binding subsystem for values under nodes of the UI binding tree and turns each
 * reply into a SquadAnswer row. Query runs on the calling thread while holding Gate: it runs Begin
 * on the main thread through UiBridge.OnMain to register one-shot listeners, polls Snapshot on the
 * main thread every 120 ms, and finally cancels unanswered asks there too. The static Round list
 * is shared by Begin, the callbacks, Snapshot and CancelCore. ForExport and TeamInfo build ask
 * lists from a LineupCapture's node keys and interpret the rows, Read and Walk decode a
 * TypedValue, and Props lists a binding type's properties by reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;

namespace FmFc
{
internal static class SquadApi
{
    /// <summary>
    /// This path also appears in XiGuesses, but ForExport treats it on its own terms: it is dropped
    /// when UseProjectedLineup is off, put first when on, and its reply is read as projected rows,
    /// never as a starting-eleven candidate.
    /// </summary>
    internal const string ProjectedFilteredPath = "ProjectedLineup.FilteredPlayers";

    /// <summary>
    /// Counts consecutive ForExport root queries that produced no answer free of errors; at 2 or
    /// more the next query waits only 1200 ms instead of WaitMs. It counts per root, not per
    /// export, and any clean answer resets it to 0.
    /// </summary>
    private static int _noAnswerRuns;

    /// <summary>
    /// Passed as the owner object to every BindOneShot call in Begin.
    /// </summary>
    internal static readonly Il2CppSystem.Object Owner = new Il2CppSystem.Object();

    /// <summary>这一轮问出去的询问。每一个都管理它自己的监听和它自己的答复；<see cref="Begin"/>
    /// 开始新的一轮时把没答的那些撤掉。</summary>
    private static readonly List<Ask> Round = new List<Ask>();

    /// <summary>一次跟游戏问话的标识。不当回事的话，不同参数的调用打起来会互相盖掉钥匙。</summary>
    internal static readonly object Gate = new object();

    /// <summary>
    /// Paths relative to a squad root; ForExport prepends the root's prefix, reads "Players" as
    /// person indices and "Name" as text.
    /// </summary>
    internal static readonly string[] SquadPaths = new[] { "Players", "Name" };

    /// <summary>
    /// Candidate paths for a starting eleven; only the entries copied into XiPaths are ever asked.
    /// </summary>
    internal static readonly string[] XiGuesses = new[]
    {
        "ProjectedLineup.Players", "ProjectedLineup.FilteredPlayers", "BestXI", "BestXIPlayers", "ProjectedLineup",
        "PredictedLineup", "LikelyLineup", "BestEleven",
    };

    /// <summary>
    /// Defaults to the first four guesses, which include ProjectedFilteredPath. It is volatile and
    /// swapped as a whole array; ForExport reads it once per call and treats null as empty.
    /// </summary>
    internal static volatile string[] XiPaths = XiGuesses.Take(4).ToArray();

    /// <summary>名单答到之后再等多久，让阵容路径跟上（毫秒）。</summary>
    internal static int XiGraceMs = 600;

    /// <summary>一轮询问最多等游戏多久（毫秒）。</summary>
    internal static int WaitMs = 3000;

    /// <summary>总开关。</summary>
    internal static volatile bool Enabled = true;

    /// <summary>导出时也读投射阵容（<see cref="ProjectedFilteredPath"/>）。</summary>
    internal static volatile bool UseProjectedLineup = true;

    /// <summary>球队信息要问的属性名（相对球队节点）。</summary>
    internal static readonly string[] TeamInfoPaths = new[]
    {
        "UniqueId", "Name", "LongName", "ShortDisplayName", "AbbreviatedName", "Nation.Name", "Division.Name",
    };

    /// <summary>
    /// Can return null when the subsystem is not available; every caller checks before use.
    /// </summary>
    internal static Bindings B()
    {
        return GameSubsystems.Get<BindingSubsystem>();
    }

    /// <summary>开新一轮：把上一轮没答的那些撤掉，再为每条询问绑一次性监听。
    /// 出错返回原因，否则返回 null。</summary>
    internal static string Begin(IEnumerable<(ulong key, string root, string path)> asks)
    {
        var b = B();
        if (b == null)
        {
            return "no BindingSubsystem";
        }

        // Clears Round, so a late callback from the previous round fills an Ask that no snapshot
        // will ever see again.
        CancelCore(b);

        foreach (var (rootKey, root, path) in asks)
        {
            // At marks the start used for AgeMs; Ans is preset with Root and Path so an unanswered
            // row still shows which ask it belongs to.
            var ask = new Ask
            {
                Root = root,
                Path = path,
                RootKey = rootKey,
                At = Environment.TickCount64,
                Ans = new SquadAnswer { Root = root, Path = path },
            };
            // Added before binding so that a bind failure still leaves an error row in the round.
            Round.Add(ask);

            try
            {
                var key = new Bindings.Key(rootKey);
                var pathSpan = Il2CppSystem.MemoryExtensions.AsSpan(path);
                // The lambda captures this Ask, so the value lands in the right row whatever key
                // the game passes back.
                Bindings.ValueChangedCallback cb = new Action<Bindings.Key, TypedValue>((k, v) => Fill(ask, v));
                ask.Cb = cb;
                var oneShot = b.BindOneShot(ref key, ref pathSpan, Owner, cb);
                // The key of the returned binding is what CancelCore later unbinds; 0 means there
                // is nothing to unbind.
                ask.Key = oneShot.m_key;

                try
                {
                    // Reads a value that is already present right away; the Got check keeps a
                    // reply that the callback delivered during BindOneShot. A failure here is
                    // ignored, because the callback can still answer later.
                    var node = b.GetNode(ref oneShot);
                    if (node != null && node.Value != null && !ask.Got)
                    {
                        Fill(ask, node.Value);
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Marked as answered so the round can finish and CancelCore skips it.
                ask.Got = true;
                ask.Ans.Got = true;
                ask.Ans.Error = "bind failed: " + ex.Message;
                ask.Ans.Kind = "error";
            }
        }

        // Null only means the subsystem was reached; individual bind failures are reported in
        // their own rows.
        return null;
    }

    /// <summary>把库值读成这条询问的答复，并置收到旗。</summary>
    private static void Fill(Ask a, TypedValue v)
    {
        try
        {
            // Read builds a fresh SquadAnswer that replaces the preset one; AgeMs is the time from
            // Begin to this reply.
            a.Ans = Read(v, a.Root, a.Path);
            a.Ans.AgeMs = Environment.TickCount64 - a.At;
        }
        catch (Exception ex)
        {
            // On failure the previous Ans keeps its Root and Path and only takes on the error.
            a.Ans.Error = ex.GetType().Name + ": " + ex.Message;
            a.Ans.Kind = "error";
        }

        // Set even after an error, so an ask that fails to decode still counts as answered.
        a.Got = true;
        a.Ans.Got = true;
    }

    /// <summary>这一轮的情况，随时能取（问到一半取就是 Got=false 的行）。第二个值：
    /// 这一轮是不是已经全部答到了。</summary>
    internal static (List<SquadAnswer> answers, bool allGot) Snapshot()
    {
        var rows = new List<SquadAnswer>();
        foreach (var a in Round)
        {
            // Rows are the live SquadAnswer objects from Round, not copies; an unanswered row has
            // its AgeMs moved forward to the current wait.
            var r = a.Ans;
            if (!a.Got)
            {
                r.AgeMs = Environment.TickCount64 - a.At;
            }
            rows.Add(r);
        }

        // All() on an empty Round is true, so an empty ask list ends Query after its first poll.
        return (rows, Round.All(a => a.Got));
    }

    /// <summary>把本轮还没答的询问撤掉（监听退掉）。</summary>
    internal static void Cancel()
    {
        var b = B();
        if (b != null)
        {
            CancelCore(b);
        }
    }

    private static void CancelCore(Bindings b)
    {
        foreach (var a in Round)
        {
            // Skips asks that were answered, never bound (no callback), or returned key 0.
            if (a.Got || a.Cb == null || a.Key == 0)
            {
                continue;
            }

            try
            {
                var k = new Bindings.Key(a.Key);
                // Unbind errors are swallowed; Round is cleared afterwards either way.
                b.UnbindOneShot(ref k, a.Cb);
            }
            catch
            {
            }
        }

        Round.Clear();
    }

    /// <summary>问一批路径：在游戏主线程上绑监听，然后一次次取快照，直到全部答到、
    /// <paramref name="doneNow"/> 满足，或 <paramref name="enough"/> 满足后又过了
    /// <paramref name="graceAfterEnough"/> 毫秒，最迟到 <paramref name="totalMs"/>。
    /// 返回每条询问的答复；问完把没答的撤掉。</summary>
    internal static List<SquadAnswer> Query(IList<(ulong key, string root, string path)> asks, int totalMs,
        Func<List<SquadAnswer>, bool> enough = null, int graceAfterEnough = 0, Func<List<SquadAnswer>, bool> doneNow = null)
    {
        lock (Gate)
        {
            // Listeners must be registered on the main thread; Gate keeps two queries from sharing
            // Round.
            var err = UiBridge.OnMain(() => Begin(asks), 5000);
            if (err != null)
            {
                // A Begin error is copied into one error row per ask, so callers still get a row
                // for every path.
                return asks.Select(a => new SquadAnswer { Root = a.root, Path = a.path, Error = err, Kind = "error" }).ToList();
            }

            var begin = Environment.TickCount64;

            // Zero means the enough condition has not yet been met; once set, it stays set even if
            // enough later returns false.
            var enoughSince = 0L;

            var answers = new List<SquadAnswer>();

            try
            {
                // A do-while loop, so there is at least one poll even when totalMs is 0 or less.
                // Each pass sleeps 120 ms first, so a 3000 ms budget allows at most about 25
                // polls.
                do
                {
                    Thread.Sleep(120);

                    var shot = UiBridge.OnMain(() =>
                    {
                        return Snapshot();
                    }, 5000);

                    answers = shot.answers;

                    if (shot.allGot)
                    {
                        break;
                    }
                    if (doneNow != null && doneNow(answers))
                    {
                        break;
                    }
                    // With graceAfterEnough 600, if enough first holds at about 500 ms, the loop
                    // stops at the first poll at or after about 1100 ms; with a grace of 0 it
                    // stops on the same poll.
                    if (enough != null && enough(answers))
                    {
                        var now = Environment.TickCount64;
                        if (enoughSince == 0)
                        {
                            enoughSince = now;
                        }

                        if (now - enoughSince >= graceAfterEnough)
                        {
                            break;
                        }
                    }
                } while (Environment.TickCount64 < totalMs + begin);
            }
            finally
            {
                // Runs even when a poll throws, so listeners left unanswered are unbound on the
                // main thread; any error from that step is swallowed.
                try
                {
                    UiBridge.OnMain(() =>
                    {
                        Cancel();
                        return 0;
                    }, 3000);
                }
                catch
                {
                }
            }

            // Rows from the last successful poll, which can still contain Got=false rows.
            return answers;
        }
    }

    /// <summary>导出用：从界面绑定树上的对手节点或 Human 节点问球员名单、队名，
    /// 以及投射阵容和首发候选路径。问不出来时 <paramref name="why"/> 写原因并返回 null。</summary>
    internal static ApiSquad ForExport(LineupCapture cap, out string why)
    {
        why = null;
        var result = new ApiSquad();
        try
        {
            if (!Enabled)
            {
                why = "配置里关掉了（[SquadApi] Enabled）";
                return null;
            }

            if (cap == null)
            {
                why = "没有阵容数据";
                return null;
            }

            // A cached capture was taken after the screen closed, so its node keys cannot be
            // asked.
            if (cap.Cached)
            {
                why = "用的是缓存的阵容（界面已关闭），没法问游戏接口";
                return null;
            }

            var useProj = UseProjectedLineup;
            // With projection off the projected path is filtered out; with it on, the next step
            // makes sure it is present and first. With the defaults and projection on, xi holds
            // all four paths; with projection off, three.
            var xi = (XiPaths ?? Array.Empty<string>())
                .Where(p => useProj || !string.Equals(p, ProjectedFilteredPath, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (useProj && !xi.Any(p => string.Equals(p, ProjectedFilteredPath, StringComparison.OrdinalIgnoreCase)))
            {
                xi.Insert(0, ProjectedFilteredPath);
            }

            var roots = new List<(string label, ulong key, string prefix)>();
            // The opponent node is used only when its team index is unknown (below 0) or differs
            // from ours, so our own team is never asked as the opponent.
            if (cap.OpponentNodeKey != 0 &&
                (cap.OpponentTeamIndex < 0 || cap.OpponentTeamIndex != cap.HumanTeamIndex))
            {
                roots.Add(("NextMatchOpponent 节点", cap.OpponentNodeKey, ""));
            }

            if (cap.HumanParentKey != 0)
            {
                // The Human root reaches the opponent through this prefix, so the same relative
                // paths work under both roots.
                roots.Add(("Human 节点", cap.HumanParentKey, "Human.Club.MainTeam.NextMatchOpponent."));
            }

            if (roots.Count == 0)
            {
                why = "界面绑定树里没找到 NextMatchOpponent / Human 节点";
                return null;
            }

            // Roots are tried in order, with the opponent node first; the first root that yields
            // players is returned and later roots are not asked.
            foreach (var (label, key, prefix) in roots)
            {
                // Distinct drops repeated paths. With the defaults this gives 2 + 4 = 6 asks per
                // root.
                var asks = SquadPaths.Concat(xi).Distinct()
                    .Select(p => (key: key, root: label, path: prefix + p))
                    .ToList();
                var hasGuess = xi.Any(p => !string.Equals(p, ProjectedFilteredPath, StringComparison.OrdinalIgnoreCase));

                // Used as Query's enough condition: once players arrive, Query waits the grace
                // time for the lineup paths.
                Func<List<SquadAnswer>, bool> hasSquad =
                    a => a.Any(x => x.Path == prefix + "Players" && x.Got && x.Ids.Count > 0);
                Func<List<SquadAnswer>, bool> hasName =
                    a => a.Any(x => x.Path == prefix + "Name" && x.Got);

                // With projection on, the query stops once players, name and projected lineup are
                // in. With no guesses, players and name are enough. Otherwise doneNow stays null,
                // and only grace, a full round or the deadline end the wait.
                Func<List<SquadAnswer>, bool> doneNow = null;
                if (useProj)
                {
                    doneNow = a => hasSquad(a) && hasName(a) &&
                                   a.Any(x => x.Path == prefix + ProjectedFilteredPath && x.Got);
                }
                else if (!hasGuess)
                {
                    doneNow = a => hasSquad(a) && hasName(a);
                }

                List<SquadAnswer> answers;
                try
                {
                    // With the defaults: 3000 ms in total and a 600 ms grace. After two root
                    // queries in a row with no answers, 1200 ms. The grace never goes below 300
                    // ms.
                    answers = Query(asks, _noAnswerRuns >= 2 ? 1200 : WaitMs, hasSquad,
                        Math.Max(300, xi.Count > 0 ? XiGraceMs : 0), doneNow);
                }
                catch (Exception ex)
                {
                    // A failing query on one root is logged, and the next root is tried.
                    result.Log.Add($"{label}: 查询出错 {ex.GetType().Name}: {ex.Message}");
                    continue;
                }

                foreach (var r in answers)
                {
                    result.Log.Add($"{label} {r.Path}: {(r.Got ? "答了" : "没答")} {r.Kind}{(r.Error.Length > 0 ? " " + r.Error : "")}（{r.Ids.Count} 个编号，{r.AgeMs} ms）");
                }

                // Any answer that arrives without an error counts as progress for the next query's
                // time budget.
                if (answers.Any(x => x.Got && x.Error.Length == 0))
                {
                    _noAnswerRuns = 0;
                }
                else
                {
                    _noAnswerRuns++;
                }

                var players = answers.FirstOrDefault(x => x.Path == prefix + "Players");
                // A root is skipped when its player list did not arrive or is empty.
                if (players == null || !players.Got || players.Ids.Count == 0)
                {
                    continue;
                }

                // Shares result.Log, so lines from earlier roots stay in the returned squad's log.
                var squad = new ApiSquad
                {
                    Ids = players.Ids.ToList(),
                    Root = label,
                    Path = prefix + "Players",
                    Log = result.Log,
                };

                var name = answers.FirstOrDefault(x => x.Path == prefix + "Name");
                // Name is taken only from a string-typed reply; other kinds are ignored.
                if (name != null && name.Got && name.Kind == "string" && name.Text.Length > 0)
                {
                    squad.Name = Identity.CleanText(name.Text);
                }

                if (useProj)
                {
                    var projected = answers.FirstOrDefault(x =>
                        x.Path == prefix + ProjectedFilteredPath && x.Got && x.ProjectedRows.Count > 0);
                    if (projected != null)
                    {
                        squad.Projected = projected.ProjectedRows;
                        squad.ProjectedPath = projected.Path;
                    }
                }

                // Lineup candidates are guess paths, excluding the projected one, that answered
                // with at least 11 ids. They are tried in ask order, and the first one CleanXi
                // accepts against the squad wins.
                var candidates = answers.Where(x =>
                    xi.Any(p => !string.Equals(p, ProjectedFilteredPath, StringComparison.OrdinalIgnoreCase) &&
                                prefix + p == x.Path) &&
                    x.Got && x.Ids.Count >= 11);
                foreach (var candidate in candidates)
                {
                    var cleaned = SquadPick.CleanXi(candidate.Ids, squad.Ids);
                    if (cleaned != null)
                    {
                        squad.Xi = cleaned;
                        squad.XiPath = candidate.Path;
                        break;
                    }
                }

                return squad;
            }

            // The reason quotes only the first six log lines.
            why = "接口没有答出球员列表（" + string.Join(" | ", result.Log.Take(6)) + "）";
            return null;
        }
        catch (Exception ex)
        {
            why = "问接口出错：" + ex.GetType().Name + ": " + ex.Message;
            Plugin.L.LogWarning("SquadApi.ForExport: " + ex);
            return null;
        }
        finally
        {
            // Runs on every exit, including a successful return, so every log line reaches the
            // plugin logger.
            if (result.Log.Count > 0)
            {
                foreach (var line in result.Log)
                {
                    Plugin.L.LogInfo("squadapi: " + line);
                }
            }
        }
    }

    /// <summary>问我方（以及可选的对手）球队信息字段。</summary>
    internal static TeamInfoPair TeamInfo(LineupCapture cap, bool askOpp, int totalMs = 1500)
    {
        var info = new TeamInfoPair();
        try
        {
            if (!Enabled || cap == null || cap.Cached)
            {
                // Reports the first check that failed, in the order Enabled, null capture, cached
                // capture.
                info.Why = !Enabled ? "[SquadApi] Enabled = false" : cap == null ? "没有阵容数据" : "缓存的阵容，没问接口";
                return info;
            }

            var asks = new List<(ulong key, string root, string path)>();
            // Both our fields and the opponent's come from the Human node; the root label ("mine"
            // or "opp") tells the two sets of replies apart.
            if (cap.HumanParentKey != 0)
            {
                foreach (var p in TeamInfoPaths)
                {
                    asks.Add((cap.HumanParentKey, "mine", "Human.Club.MainTeam." + p));
                }

                if (askOpp)
                {
                    foreach (var p in TeamInfoPaths)
                    {
                        asks.Add((cap.HumanParentKey, "opp", "Human.Club.MainTeam.NextMatchOpponent." + p));
                    }
                }
            }

            // The same own-team check as in ForExport.
            var askOppNode = askOpp && cap.OpponentNodeKey != 0 &&
                             (cap.OpponentTeamIndex < 0 || cap.OpponentTeamIndex != cap.HumanTeamIndex);
            if (askOppNode)
            {
                foreach (var p in TeamInfoPaths)
                {
                    asks.Add((cap.OpponentNodeKey, "oppnode", p));
                }
            }

            if (asks.Count == 0)
            {
                info.Why = "界面绑定树里没找到 Human / NextMatchOpponent 节点";
                return info;
            }

            // With no enough or doneNow condition, the query waits until every ask is answered or
            // totalMs has passed.
            foreach (var ans in Query(asks, totalMs, null, 0, null))
            {
                // Rows that are unanswered, failed or empty are dropped, so missing fields are
                // absent rather than blank.
                if (!ans.Got || ans.Error.Length > 0 || ans.Text.Length == 0)
                {
                    continue;
                }

                // The field name is the path with the root's prefix removed, e.g.
                // "Human.Club.MainTeam.Nation.Name" gives "Nation.Name"; oppnode paths are already
                // relative.
                var field = ans.Root == "mine"
                    ? ans.Path.Substring("Human.Club.MainTeam.".Length)
                    : ans.Root == "opp"
                        ? ans.Path.Substring("Human.Club.MainTeam.NextMatchOpponent.".Length)
                        : ans.Path;
                var target = ans.Root == "mine" ? info.Mine : ans.Root == "opp" ? info.Opp : info.OppNode;
                target[field] = Identity.CleanText(ans.Text);
            }

            // Counts are taken before the node values are merged into Opp.
            info.Log = $"球队信息：我方 {info.Mine.Count}/{TeamInfoPaths.Length} 项" +
                       (askOpp
                           ? $"，对手 {info.Opp.Count}/{TeamInfoPaths.Length} 项" +
                             (askOppNode ? $"（界面节点 {info.OppNode.Count} 项）" : "")
                           : "，对手未问");

            // TryAdd keeps values read through the Human path; values from the opponent node only
            // fill gaps.
            foreach (var kv in info.OppNode)
            {
                info.Opp.TryAdd(kv.Key, kv.Value);
            }
        }
        catch (Exception ex)
        {
            info.Why = "问球队信息出错：" + ex.GetType().Name + ": " + ex.Message;
            Plugin.L.LogWarning("SquadApi.TeamInfo: " + ex);
        }

        return info;
    }

    /// <summary>属性编号对应的名字；查不到是空串。</summary>
    internal static string PropName(uint id)
    {
        try
        {
            var info = IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo>.Instance?.GetInfo(id);
            return info?.TryCast<IdentifierInfo>()?.Name ?? "";
        }
        catch (Exception ex)
        {
            // Returns the error text in angle brackets rather than an empty string, so Walk shows
            // that text instead of the hex id.
            return "<" + ex.Message + ">";
        }
    }

    internal static SquadAnswer Read(TypedValue v, string root, string path)
    {
        var ans = new SquadAnswer { Root = root, Path = path, Got = true };
        var descs = new List<string>();
        // Depth 3 marks the top level; only there does Walk write Text, TeamIndex and projected
        // rows into ans. Person indices are collected at every depth.
        ans.Kind = Walk(v, 3, ans.Ids, descs, ans);
        if (ans.Text.Length == 0 && descs.Count > 0)
        {
            ans.Text = string.Join("; ", descs.Take(6));
        }

        return ans;
    }

    /// <summary>
    /// 一层一层地拆值。引用类值靠 Il2CppType.FullName 认类型。
    /// </summary>
    private static string Walk(TypedValue v, int depth, List<int> ids, List<string> desc, SquadAnswer top)
    {
        if (v == null)
        {
            return "null";
        }

        // A value that is not a reference keeps its string form as Text only at the top level, and
        // its kind is "num" or "value".
        var rv = v.TryCast<ReferenceTypedValue>();
        if (rv == null)
        {
            var s = "";
            try
            { s = v.AsString(); }
            catch
            {
            }

            if (depth == 3 && top != null)
            {
                top.Text = s ?? "";
            }

            return v.TryCast<NumericTypedValue>() != null ? "num" : "value";
        }

        var obj = rv.m_value;
        if (obj == null)
        {
            return "null";
        }

        string name;
        try
        {
            // The IL2CPP full type name is used to recognise strings and to label the types that
            // are not decoded.
            name = obj.GetIl2CppType().FullName;
        }
        catch
        {
            name = "?";
        }

        if (name == "System.String")
        {
            var s = "";
            try
            { s = IL2CPP.Il2CppStringToManaged(obj.Pointer) ?? ""; }
            catch
            {
            }

            if (depth == 3 && top != null) { top.Text = s; }
            return "string";
        }

        // Person references add their index at any depth, so a top-level list of references, or
        // records holding person fields, fills Ids.
        var pr = obj.TryCast<PersonReference>();
        if (pr != null)
        {
            ids.Add(pr.m_index);
            return "PersonReference";
        }

        var tr = obj.TryCast<TeamReference>();
        if (tr != null)
        {
            if (depth == 3 && top != null)
            {
                top.TeamIndex = tr.m_index;
                top.Text = "TeamReference index=" + tr.m_index;
            }
            return "TeamReference index=" + tr.m_index;
        }

        // A type name "A.B.C" with index 5 becomes "C index=5".
        var dr = obj.TryCast<DatabaseRecordReference>();
        if (dr != null)
        {
            var text = name.Substring(name.LastIndexOf('.') + 1) + " index=" + dr.m_index;
            if (depth == 3 && top != null)
            {
                top.Text = text;
            }
            return text;
        }

        // References are decoded before this check, but records and lists at depth 0 come back
        // only as their type name.
        if (depth <= 0)
        {
            return name;
        }

        Record rec = null;
        try
        {
            rec = obj.TryCast<Record>();
        }
        catch
        {
        }

        if (rec != null)
        {
            var bits = new List<string>();
            var en = rec.GetEnumerator();
            var n = 0;
            // Reads at most 60 fields; the summary keeps 20 of them, and a field with no known
            // name shows its id in hex.
            while (en.MoveNext() && n++ < 60)
            {
                var kv = en.Current;
                var pn = PropName(kv.Key);
                if (pn.Length == 0)
                {
                    pn = kv.Key.ToString("X");
                }

                var inner = new List<string>();
                var t = Walk(kv.Value, depth - 1, ids, inner, null);
                bits.Add(pn + ":" + t);
            }

            return "record{" + string.Join(",", bits.Take(20)) + "}";
        }

        Il2CppSystem.Collections.Generic.List<TypedValue> tv = null;
        try
        {
            tv = obj.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
        }
        catch
        {
        }

        if (tv != null)
        {
            var kinds = new Dictionary<string, int>();
            // Reads at most 120 elements. At the top level each one is also tried as a
            // projected-lineup row.
            for (var i = 0; i < tv.Count && i < 120; i++)
            {
                var e = tv[i];
                if (depth == 3 && top != null)
                {
                    var row = TryReadProjectedRow(e);
                    if (row != null)
                    {
                        top.ProjectedRows.Add(row);
                    }
                }

                var inner = new List<string>();
                var ed = Walk(e, depth - 1, ids, inner, null);

                // Index numbers are stripped so that references group by kind: 25 person
                // references give "list[25] of 25xPersonReference", and one element of one kind
                // gives "list[1] of PersonReference".
                ed = Regex.Replace(ed, @" index=\d+", "");
                kinds[ed] = kinds.GetValueOrDefault(ed, 0) + 1;
            }

            return "list[" + tv.Count + "] of " +
                   string.Join("+", kinds.Select(kv =>
                       kv.Value <= 1 && kinds.Count <= 1 ? kv.Key : kv.Value + "x" + kv.Key));
        }

        return name;
    }

    private static bool TryReadInt(TypedValue v, out int val)
    {
        val = 0;
        // Only numeric values count; the string form is parsed as invariant-culture text.
        if (v == null || v.TryCast<NumericTypedValue>() == null)
        {
            return false;
        }

        try
        {
            var s = v.AsString();
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
            {
                return true;
            }

            // Falls back to a decimal number truncated toward zero, so "3.7" gives 3.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            {
                val = (int)d;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>Person 库存编号；取不到是 -1。</summary>
    private static int TryPersonRef(TypedValue v)
    {
        try
        {
            var rv = v?.TryCast<ReferenceTypedValue>();
            var obj = rv?.m_value;
            // -1 covers a null value, a value that is not a reference, and a reference that is not
            // a person.
            return obj?.TryCast<PersonReference>()?.m_index ?? -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>值的 Il2CppType.FullName。</summary>
    private static string ValTypeName(TypedValue v)
    {
        if (v == null)
        {
            return "null";
        }

        try
        {
            var obj = v.TryCast<ReferenceTypedValue>()?.m_value;
            if (obj == null)
            {
                return "null";
            }

            return obj.GetIl2CppType()?.FullName ?? "?";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>从投射阵容的一行里摘 Index、PlayerIndex、Person、Player、MatchPlayer 和 Tactic。
    /// 不是记录或一个有用字段都没有就返回 null。</summary>
    private static SquadPick.ProjectedRow TryReadProjectedRow(TypedValue elem)
    {
        try
        {
            var obj = elem?.TryCast<ReferenceTypedValue>()?.m_value;
            var record = obj?.TryCast<Record>();
            if (record == null)
            {
                return null;
            }

            var row = new SquadPick.ProjectedRow();
            var any = false;

            var en = record.GetEnumerator();
            var n = 0;
            // Reads at most 30 fields per row.
            while (en.MoveNext() && n++ < 30)
            {
                var kv = en.Current;
                var pn = PropName(kv.Key);
                if (pn == "Index" && TryReadInt(kv.Value, out var idx))
                {
                    row.Index = idx;
                    any = true;
                }
                else if (pn == "PlayerIndex" && TryReadInt(kv.Value, out var pi))
                {
                    row.PlayerIndex = pi;
                    any = true;
                }
                else if (pn == "Person")
                {
                    var personRef = TryPersonRef(kv.Value);
                    if (personRef >= 0)
                    {
                        row.PersonRef = personRef;
                        any = true;
                    }
                }
                else if (pn == "Player")
                {
                    var playerRef = TryPersonRef(kv.Value);
                    if (playerRef >= 0)
                    {
                        row.PlayerRef = playerRef;
                        any = true;
                    }
                }
                else if (pn == "MatchPlayer")
                {
                    // MatchPlayer and Tactic are kept only as type names and do not count toward
                    // the non-null result.
                    row.MatchPlayer = ValTypeName(kv.Value);
                }
                else if (pn == "Tactic")
                {
                    row.Tactic = ValTypeName(kv.Value);
                }
            }

            return any ? row : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>按全名在已加载的程序集里找对应的受管类型。</summary>
    private static Type ManagedType(string fullName)
    {
        // The first loaded assembly that has the type wins; an assembly that throws during the
        // lookup is skipped.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t = null;
            try
            {
                t = asm.GetType(fullName);
            }
            catch
            {
            }

            if (t != null)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>列出一个绑定类型的属性名和属性类型，可用正则过滤名字。</summary>
    internal static Dictionary<string, object> Props(string typeName, string rx)
    {
        var result = new Dictionary<string, object> { ["type"] = typeName };
        var type = ManagedType(typeName);
        if (type == null)
        {
            result["error"] = "type not found in the loaded assemblies";
            return result;
        }

        // Looks up by reflection the static instance accessor and the property lister; the
        // property-type lookup is optional.
        var getInstance = type.GetMethod("GetInstance", BindingFlags.Static | BindingFlags.Public);
        var getProperties = type.GetMethod("GetPropertiesInternal");
        var getPropertyType = type.GetMethod("GetPropertyTypeInternal");
        if (getInstance == null || getProperties == null)
        {
            result["error"] = "no GetInstance / GetPropertiesInternal on this type";
            return result;
        }

        var instance = getInstance.Invoke(null, null);
        var propIds = new Il2CppSystem.Collections.Generic.List<PropertyID>();
        // The lister fills the IL2CPP list passed in, rather than returning one.
        getProperties.Invoke(instance, new object[] { propIds });

        // Matching ignores case; an empty or null pattern lists every property.
        var filter = string.IsNullOrEmpty(rx) ? null : new Regex(rx, RegexOptions.IgnoreCase);
        var rows = new List<Dictionary<string, object>>();
        for (var i = 0; i < propIds.Count; i++)
        {
            var id = propIds[i].ID;
            var name = PropName(id);
            if (filter != null && !filter.IsMatch(name))
            {
                continue;
            }

            var kind = "";
            try
            {
                // The kind text joins Kind, the type's full name, and "list" when IsList is true,
                // with blanks trimmed.
                var propType = getPropertyType?.Invoke(instance, new object[] { id });
                if (propType != null)
                {
                    var k = propType.GetType().GetProperty("Kind")?.GetValue(propType)?.ToString();
                    var t = "";
                    try
                    {
                        t = (propType.GetType().GetProperty("Type")?.GetValue(propType) as Il2CppSystem.Type)?.FullName ?? "";
                    }
                    catch
                    {
                    }

                    var isList = propType.GetType().GetProperty("IsList")?.GetValue(propType);
                    kind = (k + " " + t + (isList is bool list && list ? " list" : "")).Trim();
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps errors in an outer exception, so the inner message is shown
                // when there is one.
                kind = "<" + (ex.InnerException?.Message ?? ex.Message) + ">";
            }

            rows.Add(new Dictionary<string, object> { ["name"] = name, ["kind"] = kind });
        }

        // count covers every property of the type; matched covers only those that pass the filter.
        result["count"] = propIds.Count;
        result["matched"] = rows.Count;
        result["properties"] = rows.OrderBy(p => (string)p["name"], StringComparer.Ordinal).ToList();
        return result;
    }

    /// <summary>
    /// State for one ask. Got is set by Fill or by a bind failure, and CancelCore unbinds only asks
    /// with a callback, a nonzero Key and Got still false.
    /// </summary>
    private sealed class Ask
    {
        public ulong RootKey;
        public ulong Key;
        public long At;
        public bool Got;
        public SquadAnswer Ans;
        public Bindings.ValueChangedCallback Cb;
        public string Root = "";
        public string Path = "";
    }
}
}
