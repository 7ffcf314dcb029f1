/*
 * Connects the game's UI Toolkit screens to the exporter and runs an automatic match-skip routine,
 * all driven by Tick on the game's main thread. Harmony postfixes on Panel Show, Bind and
 * OnAttachToPanel record each panel in Panels, keyed by native pointer, with its last-seen time
 * and binding key; almost everything else reads that dictionary. Other threads reach the game
 * through the Jobs queue: RunOnMain enqueues work and waits while Tick runs it and signals. Lineup
 * capture collects binding keys under a lineup screen's element tree and walks the binding graph
 * to map slots to person indices, which the export button, the diagnostics and the auto-skip all
 * use. The auto-skip finds visible text by walking element trees and clicks by scheduling
 * synthetic pointer events a few frames apart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UIElements;
using HarmonyLib;
using SI.Bindable;
using SI.Core;
using FM.UI;
using Panel = SI.Bindable.Panel;

namespace FmFc;

/// <summary>
/// Static holder of all bridge state. Most fields are plain collections read and written from Tick
/// and the Panel postfixes on the game thread; code on other threads reaches them only through
/// RunOnMain or the job that Toast queues.
/// </summary>
internal static class UiBridge
{
    // ---------------- auto-skip: click "跳过比赛" at the OPENING TEAM SUGGESTION screen ----------------
    //
    // The only place 跳过比赛 exists: the screen titled "XXX vs YYY" (TeamSelection…, the one that has a
    // formation, a 最佳阵型 dropdown, 重置选择/导出/直接打印 and 跳过比赛). Clicking it shows a
    // "进行模拟比赛？" dialog (的确 / 好的); then FM plays the game with its own AI and opens the post-match
    // screen (PostMatchHistory_…). We never start a real match and never touch the 开始比赛 button.

    private static readonly HashSet<string> Allowed = new() { "跳过比赛", "确定", "好的", "快速挑选" };
    /// <summary>
    /// Click refuses any target whose own text contains one of these, even when its label is
    /// allowed, and AutoSkipStep blocks when dialog text after the skip contains one.
    /// </summary>
    private static readonly string[] Forbidden = { "开始比赛", "进行比赛", "观看比赛", "查看比赛",
                                                   "Start Match", "Play Match" };
    /// <summary>
    /// Keywords that mark a dialog as unrelated to the skip; if any appears in the dialog text
    /// after our skip click, the step blocks instead of confirming.
    /// </summary>
    private static readonly string[] Unrelated = { "合同", "转会", "报价", "续约", "解约", "出售", "买入", "租借", "薪水" };
    /// <summary>
    /// Last AutoSkipCtl.Gen seen; when Gen differs, AutoSkipTick resets every per-run field below
    /// and drops pending clicks.
    /// </summary>
    private static int _asGen = -1;
    /// <summary>
    /// _asNext throttles steps against realtimeSinceStartup; _asStartedAt is the time of the first
    /// click of a run, used for the 150 s limit and to accept only post-match screens recorded
    /// after it; _asSkipAt is the time of the latest skip click, used by the 8, 12 and 30 second
    /// windows.
    /// </summary>
    private static float _asNext, _asStartedAt, _asSkipAt;
    /// <summary>
    /// Progress flags of one run: skip pressed, notice confirmed, quick pick wanted and done, info
    /// notice confirmed, simulate prompt answered.
    /// </summary>
    private static bool _asSkipClicked, _asConfirmed, _asWantQuick, _asQpDone, _asInfoClicked, _asOkClicked;
    /// <summary>
    /// _asQp is the quick-pick phase (0 click, 1 check for a menu, 2 verify); _asQpCount is how
    /// many quick-pick texts were visible before the first click; _asSkipClicks caps skip presses
    /// at two.
    /// </summary>
    private static int _asSkipClicks, _asQp, _asQpCount, _asQpVerify, _asQpClicks;
    /// <summary>
    /// Panel keys shown just before the first quick-pick click, compared later to spot a newly
    /// opened dropdown panel.
    /// </summary>
    private static HashSet<string> _asQpPanelsBefore = new();
    /// <summary>
    /// Last waiting message sent, so WaitMsg updates the status only when the text changes.
    /// </summary>
    private static string? _asLastWait;
    private const string EmptyA = "你没有选择任何外场球员";      // "You have not selected any bench players" (no substitutes)
    private const string EmptyB = "你至少必须选择十一名首发球员"; // "You must select at least eleven starting players" (short XI)

    /// <summary>
    /// One scheduled synthetic click: pointer-down at frame DownF, pointer-up at frame UpF, both
    /// sent to the visual tree Root at Pos.
    /// </summary>
    private sealed class PClick
    {
        /// <summary>
        /// Visual tree that receives the pointer events.
        /// </summary>
        public VisualElement Root = null!;
        public Vector2 Pos;
        /// <summary>
        /// Frame numbers for pointer-down and pointer-up; Click sets them to one and three frames
        /// after scheduling.
        /// </summary>
        public int DownF, UpF;
        public bool DownSent, UpSent;
    }
    /// <summary>
    /// Clicks in flight; RunSched advances them at the start of every AutoSkipTick, and no new step
    /// runs while any remain.
    /// </summary>
    private static readonly List<PClick> Sched = new();
    /// <summary>
    /// Last dialog text written to the log, so the same text is logged once per change.
    /// </summary>
    private static string? _asLastDlg;

    /// <summary>
    /// Builds a pooled pointer event of type T at pos (z set to 0, zero delta) and dispatches it to
    /// root; the using declaration disposes it, handing it back to the pool, after SendEvent
    /// returns.
    /// </summary>
    private static void SendPtr<T>(VisualElement root, EventType type, Vector2 pos) where T : PointerEventBase<T>, new()
    {
        using var ev = PointerEventBase<T>.GetPooled(type, new Vector3(pos.x, pos.y, 0f), Vector2.zero, 0, 1, 0, 0);
        root.SendEvent(ev);
    }
    private static void RunSched()
    {
        // A single pass can send both halves of a click when the frame count has already passed
        // UpF, because the up check runs right after the down check sets DownSent.
        for (int i = 0; i < Sched.Count; i++)
        {
            var c = Sched[i];
            try
            {
                // Down goes out first; until then the up branch cannot fire, since it requires
                // DownSent.
                if (!c.DownSent && Time.frameCount >= c.DownF) { c.DownSent = true; SendPtr<PointerDownEvent>(c.Root, EventType.MouseDown, c.Pos); }
                // Up is sent only after down was sent and the frame reaches UpF.
                if (c.DownSent && !c.UpSent && Time.frameCount >= c.UpF) { c.UpSent = true; SendPtr<PointerUpEvent>(c.Root, EventType.MouseUp, c.Pos); }
            }
            catch (Exception e) { c.UpSent = true; LogOnce("autoskip click: " + e.Message); }
        }
        // Finished clicks, including ones that threw and were marked done, leave the list so they
        // are not retried.
        Sched.RemoveAll(c => c.UpSent);
    }
    /// <summary>
    /// Releases any click whose down went out without its up, so no game button stays pressed, then
    /// drops every pending click, including ones whose down was never sent.
    /// </summary>
    private static void FlushSched()
    {
        foreach (var c in Sched)
            if (c.DownSent && !c.UpSent)
                try { c.UpSent = true; SendPtr<PointerUpEvent>(c.Root, EventType.MouseUp, c.Pos); } catch { }
        Sched.Clear();
    }

    /// <summary>
    /// Compares the underlying native pointers instead of wrapper references; a null on either side
    /// or an exception counts as different.
    /// </summary>
    private static bool Same(VisualElement? a, VisualElement? b)
    { try { return a != null && b != null && a.Pointer == b.Pointer; } catch { return false; } }
    /// <summary>
    /// True when the element picked at point c is el, lies inside el, or contains el; this rejects
    /// text that sits under another element at that point. With nothing pickable there, or on any
    /// exception, it returns false.
    /// </summary>
    private static bool Reachable(VisualElement el, Vector2 c)
    {
        try
        {
            var at = el.panel?.Pick(c);
            if (at == null) return false;
            // Picked element inside el, e.g. the label child of a button.
            for (VisualElement? p = at; p != null; p = p.parent) if (Same(p, el)) return true;
            // el inside the picked element, e.g. a text element the panel does not pick itself.
            for (VisualElement? p = el; p != null; p = p.parent) if (Same(p, at)) return true;
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Cleans a label through Exporter.CleanLabel and flattens it to one trimmed line; null or
    /// empty gives "".
    /// </summary>
    private static string CleanOneLine(string? s) => string.IsNullOrEmpty(s) ? "" : Exporter.CleanLabel(s!).Replace("\n", " ").Trim();

    /// <summary>
    /// A visible text element found by Observe: its cleaned text, world rectangle, and whether it
    /// is a dialog title or description.
    /// </summary>
    private sealed class TextHit
    {
        public VisualElement El = null!;
        public string Text = "";
        public Rect R;
        public bool Dialog;
    }
    /// <summary>
    /// Collects the distinct visual trees of all attached recorded panels (several panels can share
    /// one tree, so Same removes duplicates), then walks each depth-first with one shared cap of
    /// 150000 elements across all trees. Text elements with non-empty text, a positive and laid-out
    /// world rectangle and a shown style become hits, in document order.
    /// </summary>
    private static List<TextHit> Observe()
    {
        var hits = new List<TextHit>();
        var trees = new List<VisualElement>();
        foreach (var r in Panels.Values)
        {
            if (!Attached(r.El)) continue;
            VisualElement? vt = null; try { vt = r.El.panel.visualTree; } catch { }
            if (vt != null && !trees.Any(x => Same(x, vt))) trees.Add(vt);
        }
        int visited = 0;
        foreach (var root in trees)
        {
            var st = new Stack<VisualElement>(); st.Push(root);
            while (st.Count > 0 && visited++ < 150000)
            {
                var el = st.Pop();
                try
                {
                    string k; try { k = el.GetIl2CppType().Name; } catch { k = "?"; }
                    string n = el.name ?? "";
                    // Filters by Il2Cpp type name, or a dialog- element name; a dialog- element
                    // that is not a TextElement yields empty text and is skipped.
                    if (k == "SIText" || k == "Label" || k == "TextElement" || k == "Button" || n.StartsWith("dialog-"))
                    {
                        var te = el.TryCast<TextElement>();
                        string txt = te == null ? "" : CleanOneLine(te.text);
                        if (txt.Length > 0)
                        {
                            Rect wr = el.worldBound;
                            // A zero-size rectangle means collapsed and a NaN x means not yet laid
                            // out; either is skipped.
                            if (wr.width > 0 && wr.height > 0 && !float.IsNaN(wr.x) && Shown(el))
                            {
                                string nm = el.name ?? "";
                                hits.Add(new TextHit { El = el, Text = txt, R = wr, Dialog = nm == "dialog-title" || nm == "dialog-description" });
                            }
                        }
                    }
                }
                catch { }
                // Children are pushed last to first, so the first child is popped next and hits
                // come in document order; children are pushed whatever the parent's own
                // visibility.
                for (int i = el.hierarchy.childCount - 1; i >= 0; i--) st.Push(el.hierarchy.ElementAt(i));
            }
        }
        return hits;
    }
    /// <summary>
    /// Hits whose text equals text exactly and that are reachable at their own centre.
    /// </summary>
    private static List<TextHit> Find(List<TextHit> all, string text) =>
        all.Where(h => h.Text == text && Reachable(h.El, h.R.center)).ToList();
    /// <summary>
    /// True when anc is el itself or any ancestor of el.
    /// </summary>
    private static bool Inside(VisualElement el, VisualElement anc)
    {
        for (VisualElement? p = el; p != null; p = p.parent) if (Same(p, anc)) return true;
        return false;
    }
    /// <summary>
    /// Looks for label in the anchor, then its parents, up to ten levels including the anchor, and
    /// returns the last match in document order at the innermost level that has one. For a dialog
    /// title anchor, the title itself holds no button, but the dialog container a level or two up
    /// holds its confirm button.
    /// </summary>
    private static TextHit? Scoped(List<TextHit> all, TextHit? anchor, string label)
    {
        var cand = Find(all, label);
        VisualElement? anc = anchor!.El;
        for (int i = 0; i < 10 && anc != null; i++)
        {
            var near = cand.Where(h => Inside(h.El, anc)).ToList();
            if (near.Count > 0) return near[^1];
            anc = anc.parent;
        }
        return null;
    }
    /// <summary>
    /// Sets _asNext before any check, so even a refused click delays the next step by delay.
    /// Refuses a missing hit, a label outside Allowed, text containing a Forbidden word, or a plan
    /// that no longer allows clicking, each through Block. Otherwise it moves the pointer now and
    /// schedules down and up; true means scheduled, not yet delivered.
    /// </summary>
    private static bool Click(TextHit? h, string label, float now, float delay)
    {
        _asNext = now + delay;
        try
        {
            if (h == null) { Block("找不到“" + label + "”按钮"); return false; }
            if (!Allowed.Contains(label) || Forbidden.Any(f => h.Text.Contains(f)))
            { Block("拒绝点击：" + label); return false; }
            if (!PlanAllows()) { Block("方案已不是就绪状态，不点“" + label + "”"); return false; }
            var root = h.El.panel.visualTree;
            Vector2 c = h.R.center;
            SendPtr<PointerMoveEvent>(root, EventType.MouseMove, c);
            int f = Time.frameCount;
            // Down one frame later and up three frames later, e.g. frame 100 gives down at 101 and
            // up at 103.
            Sched.Add(new PClick { Root = root, Pos = c, DownF = f + 1, UpF = f + 3 });
            AutoSkipCtl.Clicked(label, $"at {c.x:F0},{c.y:F0} (text '{h.Text}')");
            return true;
        }
        catch (Exception e) { Block("点击“" + label + "”出错：" + e.Message); return false; }
    }
    /// <summary>
    /// An Armed plan may be acted on. A Claimed plan may be acted on only while a run we already
    /// started is in progress. Anything else stops all clicking.
    /// </summary>
    private static bool PlanAllows()
    {
        // The plan must be the current one and auto-skip must be on; the state is read under
        // Plan.Gate.
        var p = AutoSkipCtl.Plan;
        if (p == null || !Settings.AutoSkip || p != Plan.Current) return false;
        lock (Plan.Gate) return p.State == PlanState.Armed || (p.State == PlanState.Claimed && AutoSkipCtl.Started);
    }

    // the screen shows exactly the two clubs of the planned fixture (never "another match"): one name each
    private static int ClubScore(string side)
    {
        string mine = Teams.MineShort();
        return Math.Max(Teams.NameScore(side, Settings.Club), mine.Length > 0 ? Teams.NameScore(side, mine) : 0);
    }
    /// <summary>
    /// Splits the on-screen title and the exported title at " vs " and requires a name score of
    /// exactly 2 for left against left and for right against right, so a title with the two clubs
    /// swapped fails. why gives the reason when it fails.
    /// </summary>
    private static bool TitleIsPlanned(string title, out string why)
    {
        why = null;
        if (!Exporter.SplitTitle(title, out string la, out string ra)) { why = "标题栏文字没有“ vs ”"; return false; }
        string expect = AutoSkipCtl.ExpectTitle;
        if (string.IsNullOrEmpty(expect) || !Exporter.SplitTitle(expect, out string le, out string re))
        { why = "没有本场导出记录，不自动跳过"; return false; }
        bool ok = Teams.NameScore(la, le) == 2 && Teams.NameScore(ra, re) == 2;
        if (!ok) why = $"界面上是“{title}”，不是导出的那场“{expect}”";
        return ok;
    }
    // is the player at the planned match's opening team suggestion screen right now?
    private static string OnPlannedScreen(out string why)
    {
        why = null;
        // Attached panels, most recently seen first, so ScanTitle prefers the newest title bar.
        var live = Panels.Values.Where(r => Attached(r.El)).OrderByDescending(r => r.LastT).ToList();
        if (!live.Any(r => IsLineupId(r.Id) && Shown(r.El))) { why = "还没打开阵容选择界面"; return null; }
        string title = ScanTitle(live);
        if (title == null) { why = "阵容选择界面上没读到标题“甲 vs 乙”"; return null; }
        return TitleIsPlanned(title, out why) ? title : null;
    }
    /// <summary>
    /// Every stop sets the blocked status and releases half-sent clicks.
    /// </summary>
    private static void Block(string text) { AutoSkipCtl.Set("blocked", text); FlushSched(); }
    private static void WaitMsg(string m) { if (_asLastWait != m) { _asLastWait = m; AutoSkipCtl.Set("waiting", m); } }

    /// <summary>
    /// Runs once per Tick. RunSched comes first so pending clicks progress even when the rest
    /// returns early. A Gen change resets the run, a terminal state stops everything, and turning
    /// the setting off marks the run disabled and drops pending clicks.
    /// </summary>
    private static void AutoSkipTick()
    {
        RunSched();
        var plan = AutoSkipCtl.Plan;
        int gen = AutoSkipCtl.Gen;
        if (gen != _asGen) { _asGen = gen; _asNext = 0; _asSkipClicked = _asConfirmed = _asWantQuick = _asQpDone = _asInfoClicked = _asOkClicked = false; _asSkipClicks = _asQpClicks = _asQp = _asQpVerify = 0; _asLastWait = null; FlushSched(); }
        if (plan == null || AutoSkipCtl.Terminal) return;
        string st = AutoSkipCtl.State;
        if (!Settings.AutoSkip) { if (st != "disabled") { AutoSkipCtl.Set("disabled", "自动跳过已关闭"); FlushSched(); } return; }
        if (st == "disabled")
        {
            if (AutoSkipCtl.Started) return; // turned off after a click: stop here
            AutoSkipCtl.Set("waiting", "自动跳过已重新开启");
        }
        // Uses realtimeSinceStartup, so the timing keeps running whatever the game's time scale
        // is.
        float now = Time.realtimeSinceStartup;
        if (now < _asNext) return;
        // The default pause between steps is 2 s; Click and the step itself overwrite _asNext to
        // shorten or extend it.
        _asNext = now + 2f;
        // While a click is in flight, no new decision is made; check again in 0.2 s.
        if (Sched.Count > 0) { _asNext = now + 0.2f; return; }
        try { AutoSkipStep(plan, now); }
        catch (Exception e) { Block("自动跳过出错：" + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Makes one decision per call, in priority order: plan still valid, planned screen or 150 s
    /// limit, post-match screen, simulate prompt, match report, lineup info notice, other dialogs,
    /// quick pick, then pressing the skip button, and finally the 30 s no-response limit. Each
    /// branch returns, so at most one click is scheduled per call.
    /// </summary>
    private static void AutoSkipStep(Plan plan, float now)
    {
        PlanState ps; lock (Plan.Gate) ps = plan.State;
        // A plan that was replaced, or that left Armed (Claimed is allowed once we have started),
        // drops the plan and goes idle without clicking.
        if (plan != Plan.Current || (ps != PlanState.Armed && !(ps == PlanState.Claimed && AutoSkipCtl.Started)))
        {
            // Dropping the plan makes later ticks return at the null-plan check.
            AutoSkipCtl.Plan = null;
            AutoSkipCtl.Set("idle", plan != Plan.Current ? "方案已被新的取代或取消" : "方案已不是“已就绪”：" + ps);
            return;
        }
        // Before the first click, the planned lineup screen must be showing; after it, dialogs may
        // cover that screen, so only the 150 s limit since the first click applies.
        if (!AutoSkipCtl.Started)
        {
            // The "no export record" reason is shown as it stands; every other reason gets a
            // prefix asking the player to open this match's lineup screen.
            string why; if (OnPlannedScreen(out why) == null) { WaitMsg(why == "没有本场导出记录，不自动跳过" ? why : "等你打开本场的阵容选择界面：" + why); return; }
        }
        else if (now - _asStartedAt > 150f) { Block("自动跳过超过 150 秒没完成，已停手"); return; }

        var all = Observe();
        var dialogs = all.Where(h => h.Dialog).ToList();
        var go = all.FirstOrDefault(h => h.Text.Contains("进行模拟比赛"));
        // Distinct dialog title and description texts plus the simulate prompt, joined with " / ";
        // empty means no dialog text is visible.
        string dtxt = string.Join(" / ", dialogs.Select(h => h.Text).Concat(go != null ? new[] { go.Text } : new string[0]).Distinct());
        // The lineup info notice is recognised by its panel id, not by its text.
        bool infoOpen = Panels.Values.Any(r => r.Id.IndexOf("TeamSelectionInfoDialog", StringComparison.OrdinalIgnoreCase) >= 0 && Attached(r.El) && Shown(r.El));
        if (dtxt.Length > 0 && dtxt != _asLastDlg) { _asLastDlg = dtxt; AutoSkipCtl.Add("dialog text: " + dtxt); }
        // the skip may open the post-match screen almost instantly — detect it even if our flow is elsewhere
        if (AutoSkipCtl.Started && Panels.Values.Any(r => r.Id.IndexOf("PostMatch", StringComparison.OrdinalIgnoreCase) >= 0 && Attached(r.El) && Shown(r.El) && r.LastT >= _asStartedAt))
        { AutoSkipCtl.Set("done", "已跳过比赛，赛后界面出现"); return; }

        if (go != null)
        {
            // The simulate prompt is expected only after our skip click and only once; any other
            // time it blocks.
            if (!_asSkipClicked || _asOkClicked)
            { Block("出现了没预料到的“进行模拟比赛”对话框，已停手：" + dtxt); return; }
            // OK is searched near the prompt text; on success, a second prompt would then block
            // above.
            if (Click(Scoped(all, go, "好的"), "好的", now, 2.5f)) _asOkClicked = true;
            return;
        }
        // The match report text appears while the game simulates; poll every second until the
        // post-match screen shows.
        if (AutoSkipCtl.Started && _asConfirmed && dtxt.Contains("比赛速报"))
        { _asNext = now + 1f; AutoSkipCtl.Set("clicking", "FM 正在模拟比赛（比赛速报），等赛后界面"); return; }
        // the lineup info notice is open: "没有外场球员" (no substitutes) or "少于11名首发" (fewer than 11 starters)
        if (infoOpen)
        {
            // The notice body must be one of the two known texts: no bench players, or fewer than
            // eleven starters.
            var info = all.FirstOrDefault(h => h.Text.Contains(EmptyA) || h.Text.Contains(EmptyB));
            if (info == null)
            {
                // Right after a skip click, wait up to 12 s for the notice body to render before
                // treating the notice as unknown.
                if (_asSkipClicked && now - _asSkipAt < 12f)
                { _asNext = now + 1f; AutoSkipCtl.Set("clicking", "提示框正文还没出来，等一下：" + dtxt); return; }
                // Up to 12 distinct visible texts shorter than 120 characters, included in the
                // block message for diagnosis.
                string seen = string.Join(" / ", all.Where(h => h.Text.Length > 0 && h.R.width > 0).Select(h => h.Text).Where(t => t.Length < 120).Distinct().Take(12));
                Block("出现了没预料到的提示，已停手：" + dtxt + "（界面文字：" + seen + "）");
                return;
            }
            // The notice returning after it was confirmed or after a quick pick means the lineup
            // is still incomplete, so the run stops instead of looping.
            if (_asInfoClicked || _asQpDone) { Block("没选球员的提示又出现了（已点过确定 / 已快速挑选过）：" + dtxt); return; }
            if (!Click(Scoped(all, info, "确定"), "确定", now, 2f)) return;
            // Confirming the notice can be the first click of a run, so it may start the run here.
            _asInfoClicked = true; if (!AutoSkipCtl.Started) { AutoSkipCtl.Started = true; _asStartedAt = now; }
            // Clearing _asSkipClicked lets the skip button be pressed again once the quick pick
            // has filled the lineup.
            AutoSkipCtl.Set("clicking", "没选球员：确定对话框，再快速挑选"); _asWantQuick = true; _asQp = 0; _asSkipClicked = false;
            return;
        }
        if (dialogs.Count > 0)
        {
            // a dialog appeared: only 确定 on a notice after our own 跳过比赛 click (match confirmation = "的确"/"好的")
            if (!_asSkipClicked || _asConfirmed || now - _asSkipAt > 8f)
            {
                if (AutoSkipCtl.Started) { Block("出现了没预料到的对话框，已停手：" + dtxt); return; }
                WaitMsg("界面上有别的对话框，不动：" + dtxt); return;
            }
            if (Unrelated.Any(k => dtxt.Contains(k)) || Forbidden.Any(f => dtxt.Contains(f)))
            { Block("点跳过比赛后出现的对话框像是别的事，已停手：" + dtxt); return; }
            // Confirms inside the first dialog hit; _asConfirmed makes a later dialog block
            // instead of being confirmed again.
            if (Click(Scoped(all, dialogs[0], "确定"), "确定", now, 2.5f)) _asConfirmed = true;
            return;
        }
        // A pending quick pick takes priority over pressing the skip button.
        if (_asWantQuick) { QuickPickStep(all, now); return; }

        // press 跳过比赛
        if (!_asSkipClicked)
        {
            // At most two presses: skip, notice, confirm, quick pick, then skip again gives a
            // count of 2, and a third attempt blocks.
            if (_asSkipClicks >= 2) { Block("已按过两次跳过比赛仍没跳过，已停手"); return; }
            var skips = Find(all, "跳过比赛");
            if (skips.Count == 0)
            {
                if (AutoSkipCtl.Started) { Block("找不到“跳过比赛”按钮（可能界面变了）"); return; }
                WaitMsg("在阵容界面上没找到“跳过比赛”按钮"); return;
            }
            // the team-suggestion row carries 重置选择/导出/跳过比赛; take the lowest (bottom) candidate
            if (!Click(skips[skips.Count - 1], "跳过比赛", now, 1.5f)) return;
            // Records the press and its time for the 8, 12 and 30 second windows.
            _asSkipClicks++; _asSkipClicked = true; _asConfirmed = false; _asSkipAt = now;
            if (!AutoSkipCtl.Started) { AutoSkipCtl.Started = true; _asStartedAt = now; }
            AutoSkipCtl.Set("clicking", "已按“跳过比赛”，等确认框");
            return;
        }
        // Reached only with the skip pressed and no dialog, prompt or post-match screen; after 30
        // s it blocks with up to 30 visible texts.
        if (now - _asSkipAt > 30f)
        {
            var vis = all.Where(h => h.R.width > 0).Select(h => h.Text).Distinct().Take(30);
            Block("按了“跳过比赛”30 秒后既没有对话框也没进赛后界面；当时看得到的文字：" + string.Join(" | ", vis));
        }
    }

    // good value = under 游戏内置 (the game's own) popup container, walking up from the element itself
    // (the BindingRoot of our elements is the popup's layer root, so the TEXT is not a descendant of it)
    private static bool UnderPopup(VisualElement el)
    {
        int guard = 0;
        for (VisualElement? p = el; p != null && guard++ < 40; p = p.parent)
        {
            string cls; try { cls = p.GetIl2CppType().Name; } catch { cls = ""; }
            string nm = ""; try { nm = p.name ?? ""; } catch { }
            var hay = cls + " " + nm;
            if (hay.IndexOf("popup", StringComparison.OrdinalIgnoreCase) >= 0
                || hay.IndexOf("menu", StringComparison.OrdinalIgnoreCase) >= 0
                || hay.IndexOf("dropdown", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Keys of shown attached panels as id plus "#" plus native pointer, so two instances of one
    /// screen id stay distinct.
    /// </summary>
    private static HashSet<string> ShownPanelKeys() =>
        Panels.Values.Where(r => Attached(r.El) && Shown(r.El))
            .Select(r => r.Id + "#" + r.El.Pointer.ToInt64()).ToHashSet();
    /// <summary>
    /// Three phases, one per call. Phase 0 skips the quick pick when the lineup already reads back
    /// complete, else clicks the topmost quick-pick text. Phase 1 clicks a menu entry if the first
    /// click opened a menu. Phase 2 verifies up to three times that eleven starters read back.
    /// </summary>
    private static void QuickPickStep(List<TextHit> all, float now)
    {
        // Matches sorted top to bottom by screen y.
        var qp = Find(all, "快速挑选").OrderBy(h => h.R.y).ToList();
        // a lineup that already reads back 11 starters needs no quick pick
        if (_asQp == 0)
        {
            // CaptureNow returns non-null only when slots 0..10 all hold a player, so non-null
            // means the lineup is already complete.
            LineupCapture cur = null; try { cur = CaptureNow(); } catch { }
            if (cur != null) { _asWantQuick = false; _asQpDone = true; _asSkipClicked = false; AutoSkipCtl.Add("lineup already has 11 starters: no quick pick needed"); _asNext = now + 1f; return; }
            if (qp.Count == 0)
            {
                // Texts in the right 40% of the screen width and above y 400, up to 25, listed
                // with positions in the block message.
                var ctx = all.Where(h => h.R.x > Screen.width * 0.6f && h.R.y < 400f).Select(h => $"{h.Text}@{h.R.x:F0},{h.R.y:F0}").Distinct().Take(25);
                Block("没找到“快速挑选”文字（下拉箭头本身没有文字，没法按文字点）；右上角能看到的文字：" + string.Join(" | ", ctx));
                return;
            }
            // Remembers how many quick-pick texts and which panels were visible before the click,
            // to detect a menu afterwards.
            _asQpCount = qp.Count; _asQpPanelsBefore = ShownPanelKeys();
            if (!Click(qp[0], "快速挑选", now, 1.5f)) return;
            _asQpClicks++; _asQp = 1; return;
        }
        if (_asQp == 1)
        {
            // after the first click: 万一 it opened a dropdown (which lists more 快速挑选 rows / a new panel),
            // click one of its entries once; otherwise assume the first click already ran the quick pick
            bool opened = ShownPanelKeys().Except(_asQpPanelsBefore).Any();
            // More quick-pick texts than before suggests a menu opened; its lowest entry is the
            // one taken.
            var one = qp.Count > _asQpCount ? qp[qp.Count - 1] : null;
            // The extra entry is clicked only when a new panel appeared or it sits under a
            // popup-like ancestor, and only while fewer than two quick-pick clicks were made.
            if (one != null && (opened || UnderPopup(one.El)) && _asQpClicks < 2)
            {
                AutoSkipCtl.Add("menu appeared (" + (opened ? "new panel" : "popup ancestor") + "): clicking the menu item");
                if (!Click(one, "快速挑选", now, 2.5f)) return;
                _asQpClicks++;
            }
            else
            {
                AutoSkipCtl.Add(one != null ? "an extra 快速挑选 text appeared but no popup/menu was detected: not clicked"
                                            : "no menu appeared: assuming the first click ran the quick pick");
                _asNext = now + 2.5f;       // give the game time to rebuild, then verify
            }
            // Both branches go on to verification with the counter reset.
            _asQp = 2; _asQpVerify = 0; return;
        }
        // 2: verify the XI read back (>= 11 starters) before clicking 跳过比赛
        LineupCapture lc = null; try { lc = CaptureNow(); } catch { }
        if (lc != null)
        {
            // Lineup complete: quick pick is done and the skip button will be pressed again on a
            // later step.
            _asWantQuick = false; _asQpDone = true; _asSkipClicked = false; _asQp = 0;
            AutoSkipCtl.Set("clicking", "快速挑选完成（读回 11 个首发），再按跳过比赛"); _asNext = now + 1f; return;
        }
        // Three failed reads in a row, about 1.5 s apart, stop the run with the capture's own
        // reason.
        if (++_asQpVerify >= 3) { Block("快速挑选之后阵容仍读不到 11 个首发：" + Exporter.CaptureWhy); return; }
        _asNext = now + 1.5f;       // the game may still be rebuilding the lineup panel
    }

    /// <summary>
    /// Work queued from any thread and run by Tick on the main thread.
    /// </summary>
    private static readonly ConcurrentQueue<Job> Jobs = new();
    /// <summary>
    /// Every panel seen by the postfixes, keyed by native pointer; entries are added here and never
    /// removed, so readers filter on Attached.
    /// </summary>
    private static readonly Dictionary<IntPtr, Rec> Panels = new();
    /// <summary>
    /// Screen ids already logged; logging stops after 400 ids.
    /// </summary>
    private static readonly HashSet<string> SeenIds = new();
    private static ConfigEntry<bool> _showButton = null!;
    private static ConfigEntry<float> _btnRight = null!, _btnTop = null!;
    /// <summary>
    /// Button text used when no toast is showing; Say picks the Chinese or English one.
    /// </summary>
    private static string _toastDefaultZh = "亲自上场", _toastDefaultEn = "FC export";
    /// <summary>
    /// Realtime when the current toast ends; 0 means no toast is pending.
    /// </summary>
    private static float _toastUntil;

    /// <summary>
    /// Font borrowed from a game label that shows CJK text; once found, it is kept for the process.
    /// </summary>
    private static bool _fontFound;
    private static FontDefinition _font;
    /// <summary>
    /// Warning texts already logged by LogOnce.
    /// </summary>
    private static readonly HashSet<string> Logged = new();
    private static bool _patched;
    /// <summary>
    /// Next realtime at which Tick rescans the title bar.
    /// </summary>
    private static float _nextTitleScan;
    /// <summary>
    /// Number of raw ShirtName values logged, up to 3.
    /// </summary>
    private static int _shirtLogged;
    /// <summary>
    /// Matches property names that look like player lists; xi needs a word boundary after it so
    /// longer words starting with xi are not matched.
    /// </summary>
    private static readonly Regex ListyName = new("player|squad|xi\\b|lineup|line-up|eleven|selection|roster|starting|first.?team|best", RegexOptions.IgnoreCase);

    // ---------------- setup (plugin thread) ----------------
    public static void Start(ConfigFile cfg)
    {
        // Settings in the UI section control whether the export button appears and where in the
        // title bar.
        _showButton = cfg.Bind("UI", "ShowExportButton", true,
            "Show the 亲自上场 / FC export button (one button, in the lineup screen's title bar).");
        _btnRight = cfg.Bind("UI", "ButtonRight", 24f, "Distance of the export button from the right edge of the title bar panel (px).");
        _btnTop = cfg.Bind("UI", "ButtonTop", 52f, "Distance of the export button from the top edge of the title bar panel (px).");
        var apiEnabled = cfg.Bind("SquadApi", "Enabled", true, "Ask the game's own data interface for the next opponent's first-team squad when exporting (source 1; off = cached list / contract pool only).");
        var apiLineup = cfg.Bind("SquadApi", "UseProjectedLineup", true, "0.3.0: parse NextMatchOpponent.ProjectedLineup.FilteredPlayers (Index 0..10 each once, all in Players, exactly one GK with rating >= 15) as the opponent's starting XI; false = ignore ProjectedLineup and pick a 4-3-3 by ability.");
        var apiXi = cfg.Bind("SquadApi", "XiPaths", string.Join(",", SquadApi.XiPaths), "Relative property paths tried (under the opponent's TeamReference node) for a projected XI: a path whose answer is exactly 11 players of the squad list is used as the opening XI. GUESSES until /api/diag/squadapi finds the real one; empty = never ask, pick a 4-3-3 by ability.");
        // Comma-separated paths, trimmed, with empties dropped; an empty setting gives an empty
        // array.
        SquadApi.XiPaths = apiXi.Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        SquadApi.Enabled = apiEnabled.Value;
        SquadApi.UseProjectedLineup = apiLineup.Value;

        // The runner type must be registered with Il2Cpp before AddComponent; the object survives
        // scene loads and is hidden and not saved.
        ClassInjector.RegisterTypeInIl2Cpp<FmFcRunner>();
        var go = new GameObject("FmFcRunner");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<FmFcRunner>();
        // Exporter gets a capture delegate that blocks its calling thread until the main thread
        // reads the lineup.
        Exporter.Capture = CaptureBlocking;
        Exporter.CaptureWhy = "还没见到任何界面";
        InstallDump();
        InstallSquad();
        Plugin.L.LogInfo("FmFc UI bridge started; Panel patches wait until the native hooks are installed");
        Plugin.UiStatus = "已启动，等钩子装好再挂界面补丁";
    }

    /// <summary>
    /// Called on every Tick; applies the Panel postfixes once, only after Hooks reports finished,
    /// and never again.
    /// </summary>
    private static void PatchWhenHooksDone()
    {
        if (_patched || !Hooks.Finished) return;
        _patched = true;
        var harmony = new Harmony("fmfc.ui");
        // all three are postfixes on the same instance, so recording is deduplicated by pointer.
        TryPatch(harmony, AccessTools.Method(typeof(Panel), "Show"), nameof(PostShow));
        TryPatch(harmony, AccessTools.Method(typeof(Panel), "Bind"), nameof(PostBind));
        TryPatch(harmony, AccessTools.Method(typeof(Panel), "OnAttachToPanel"), nameof(PostAttach));
        Plugin.L.LogInfo("FmFc UI: Panel patches applied (hooks: " + Hooks.Status + ")");
        Plugin.UiStatus = "界面补丁已挂上（钩子：" + Hooks.Status + "）";
    }

    /// <summary>
    /// A missing target or a failed patch is logged as a warning and the other patches still apply.
    /// </summary>
    private static void TryPatch(Harmony h, MethodInfo? target, string postfix)
    {
        try
        {
            if (target == null) { Plugin.L.LogWarning("FmFc UI: patch target missing for " + postfix); return; }
            h.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(UiBridge), postfix)));
        }
        catch (Exception e) { Plugin.L.LogWarning($"FmFc UI: patch {postfix} failed: {e.Message}"); }
    }

    // ---------------- main-thread queue ----------------
    private sealed class Job
    {
        /// <summary>
        /// Work returns the result as object; Tick stores the result or the exception and then sets
        /// Done.
        /// </summary>
        public Func<object?> Work = null!;
        public object? Result;
        public Exception? Error;
        public readonly ManualResetEventSlim Done = new(false);
    }

    /// <summary>
    /// Queues work for Tick and blocks until it finishes. Calling it on the main thread would wait
    /// out the full timeout, since only Tick runs jobs. On timeout the job stays queued and still
    /// runs later, but its result is dropped. An exception inside the work is rethrown here as
    /// InvalidOperationException carrying the type name and message.
    /// </summary>
    private static T RunOnMain<T>(Func<T> work, int timeoutMs)
    {
        var job = new Job { Work = () => work() };
        Jobs.Enqueue(job);
        if (!job.Done.Wait(timeoutMs))
            throw new InvalidOperationException("游戏主线程没有及时响应（游戏在加载或卡住？）");
        if (job.Error != null) throw new InvalidOperationException(job.Error.GetType().Name + ": " + job.Error.Message);
        // The result is cast back to T; a null result is returned as is for reference types.
        return (T)job.Result!;
    }

    /// <summary>
    /// Runs each frame on the main thread: apply patches when ready, drain every queued job, then
    /// the auto-skip and other panel ticks, each in its own try so one failing does not stop the
    /// rest.
    /// </summary>
    public static void Tick()
    {
        PatchWhenHooksDone();
        while (Jobs.TryDequeue(out var job))
        {
            try { job.Result = job.Work(); } catch (Exception e) { job.Error = e; }
            job.Done.Set();
        }
        try { AutoSkipTick(); } catch (Exception e) { LogOnce("autoskip: " + e.Message); }
        try { SettingsTab.Tick(); } catch (Exception e) { LogOnce("settings tab: " + e.Message); }
        try { Notice.Tick(); } catch (Exception e) { LogOnce("notice: " + e.Message); }
        try { RulesPanel.Tick(); } catch (Exception e) { LogOnce("rules panel: " + e.Message); }
        try { DialogPanel.Tick(); } catch (Exception e) { LogOnce("dialog panel: " + e.Message); }
        try
        {
            float now = Time.realtimeSinceStartup;
            // Every 1.5 s, and only while a title bar panel is attached, ScanTitle reads the " vs
            // " title and hands it to Exporter.NoteTitle.
            if (now >= _nextTitleScan)
            {
                _nextTitleScan = now + 1.5f;
                if (Panels.Values.Any(r => IsTitleBarId(r.Id) && Attached(r.El)))
                    ScanTitle(Panels.Values.Where(r => Attached(r.El)).ToList());
            }
            foreach (var r in Panels.Values)
            {
                if (r.Btn == null) continue;
                // A button without the borrowed font retries every 3 s, at most 20 times.
                if (!r.Fonted && now >= r.NextFont && r.FontTries < 20)
                {
                    r.NextFont = now + 3f; r.FontTries++;
                    TryFont(r);
                }
                // When the toast time passes, every button goes back to its default text, and the
                // timer is then cleared.
                if (_toastUntil > 0 && now >= _toastUntil) SetText(r, Say(_toastDefaultZh, _toastDefaultEn));
            }
            if (_toastUntil > 0 && now >= _toastUntil) _toastUntil = 0;
        }
        catch (Exception e) { LogOnce("tick: " + e.Message); }
    }

    /// <summary>
    /// Logs a warning only the first time a message text appears, but always updates the status
    /// line.
    /// </summary>
    private static void LogOnce(string m)
    {
        if (Logged.Add(m)) Plugin.L.LogWarning("FmFc UI: " + m);
        Plugin.UiStatus = m;
    }

    // ---------------- patches ----------------
    public static void PostShow(Panel __instance) => Record(__instance, "Show");
    public static void PostAttach(Panel __instance) => Record(__instance, "Attach");
    /// <summary>
    /// Records the panel first so the entry exists, then stores the binding key it was bound to.
    /// </summary>
    public static void PostBind(Panel __instance, Bindings.Key key)
    {
        Record(__instance, "Bind");
        try
        {
            if (__instance != null && Panels.TryGetValue(__instance.Pointer, out var rec))
                rec.Key = key.m_key;
        }
        catch { }
    }

    /// <summary>
    /// Title bar panels have ids containing TeamSelectionTitleBar.
    /// </summary>
    private static bool IsTitleBarId(string id) => id.IndexOf("TeamSelectionTitleBar", StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// Lineup screens contain TeamSelection but are neither the title bar nor an info dialog, e.g.
    /// TeamSelectionInfoDialog is excluded.
    /// </summary>
    private static bool IsLineupId(string id) => id.IndexOf("TeamSelection", StringComparison.OrdinalIgnoreCase) >= 0
                                                 && !IsTitleBarId(id) && id.IndexOf("InfoDialog", StringComparison.OrdinalIgnoreCase) < 0;
    /// <summary>
    /// Creates the entry on first sight with the panel's id (or "?"), and on every call stamps
    /// LastT, which drives the newest-first orderings elsewhere.
    /// </summary>
    private static void Record(Panel p, string via)
    {
        try
        {
            if (p == null) return;
            if (!Panels.TryGetValue(p.Pointer, out var rec))
            {
                rec = new Rec { El = p };
                try { rec.Id = p.PanelID?.name ?? "?"; } catch { rec.Id = "?"; }
                Panels[p.Pointer] = rec;
                if (SeenIds.Count < 400 && SeenIds.Add(rec.Id))
                    Plugin.L.LogInfo("FmFc UI: screen seen: " + rec.Id);
            }
            rec.LastT = Time.realtimeSinceStartup;
            // Only Show or Attach of a title bar panel adds the export button, and only when the
            // setting is on.
            if (via == "Show" || via == "Attach")
                if (_showButton != null && _showButton.Value && IsTitleBarId(rec.Id)) EnsureButton(rec);
        }
        catch (Exception e) { LogOnce("record: " + e.Message); }
    }

    /// <summary>
    /// Bookkeeping for one recorded panel: its id, binding key (0 if never bound), last-seen time,
    /// and the export button with its font retry state.
    /// </summary>
    private sealed class Rec
    {
        public Panel El = null!;
        public string Id = "?";
        public ulong Key;
        public float LastT;
        public Button? Btn;
        public bool Fonted;
        public int FontTries;
        public float NextFont;
    }

    /// <summary>
    /// Slot under construction: Player -2 means never set and -1 means set without a player; Mask
    /// -1 means no position mask read.
    /// </summary>
    private sealed class Slot
    {
        public int Player = -2;
        public long Mask = -1;
        public string MaskSrc = "";
        public string PlayerSrc = "";
    }

    /// <summary>
    /// An element counts as attached while it belongs to a panel; null or an exception counts as
    /// detached.
    /// </summary>
    private static bool Attached(VisualElement e) { try { return e?.panel != null; } catch { return false; } }
    /// <summary>
    /// Hidden by display None or visibility; if the style cannot be read, the element is treated as
    /// shown.
    /// </summary>
    private static bool Shown(VisualElement e)
    {
        try { return e.resolvedStyle.display != DisplayStyle.None && e.visible; } catch { return true; }
    }

    /// <summary>
    /// Chinese text is used only once a CJK-capable font was found, since the default font may not
    /// render it.
    /// </summary>
    private static string Say(string zh, string en) => _fontFound ? zh : en;

    /// <summary>
    /// Keeps a still-attached button, else reuses a child already named fmfc-export-button, else
    /// creates a new absolutely positioned button at the configured offsets. A new button resets
    /// its font retry state and tries the font at once.
    /// </summary>
    private static void EnsureButton(Rec rec)
    {
        if (rec.Btn != null && Attached(rec.Btn)) return;
        var panel = rec.El;
        for (int i = 0; i < panel.hierarchy.childCount; i++)
        {
            if (panel.hierarchy.ElementAt(i).name == "fmfc-export-button")
            {
                rec.Btn = panel.hierarchy.ElementAt(i).TryCast<Button>();
                if (rec.Btn != null) return;
            }
        }
        var b = new Button(new Action(() => OnClick(rec))) { text = Say(_toastDefaultZh, _toastDefaultEn) };
        b.name = "fmfc-export-button";
        var s = b.style;
        s.position = new StyleEnum<Position>(Position.Absolute);
        s.right = new StyleLength(_btnRight.Value);
        s.top = new StyleLength(_btnTop.Value);
        s.paddingLeft = 12f; s.paddingRight = 12f; s.minHeight = 26f;
        s.fontSize = 14f;
        s.backgroundColor = new StyleColor(new UnityEngine.Color(0.16f, 0.45f, 0.85f, 1f));
        s.color = new StyleColor(UnityEngine.Color.white);
        panel.Add(b);
        rec.Btn = b;
        rec.Fonted = false;
        rec.FontTries = 0;
        rec.NextFont = 0;
        TryFont(rec);
        Plugin.L.LogInfo("FmFc UI: export button added to screen " + rec.Id);
    }

    /// <summary>
    /// Ignores a missing button and any error setting the text.
    /// </summary>
    private static void SetText(Rec rec, string t)
    {
        try { if (rec.Btn != null) rec.Btn.text = t; } catch { }
    }

    /// <summary>
    /// Queued as a job so the buttons change on the main thread; Tick restores the default text
    /// after seconds.
    /// </summary>
    private static void Toast(string zh, string en, float seconds = 7f)
    {
        Jobs.Enqueue(new Job { Work = () =>
        {
            foreach (var r in Panels.Values) SetText(r, Say(zh, en));
            _toastUntil = Time.realtimeSinceStartup + seconds;
            return null;
        }});
    }

    // ---------------- font: borrow one from an existing label (must run on a UI thread: main path) ----------------
    private static void TryFont(Rec rec)
    {
        try
        {
            FindFont(rec.El);
            if (_fontFound && rec.Btn != null)
            {
                rec.Btn.style.unityFontDefinition = new StyleFontDefinition(_font);
                rec.Fonted = true;
                SetText(rec, Say(_toastDefaultZh, _toastDefaultEn));
            }
        }
        catch (Exception e) { LogOnce("font: " + e.Message); }
    }

    /// <summary>
    /// Depth-first search, at most 60000 elements, for an SIText whose text holds a character in
    /// U+4E00..U+9FFF; its resolved font definition is cached for everyone. Returns at once if a
    /// font was already found.
    /// </summary>
    internal static bool FindFont(VisualElement root)
    {
        if (_fontFound) return true;
        try
        {
            int count = 0;
            var st = new Stack<VisualElement>();
            st.Push(root);
            while (st.Count > 0 && count++ < 60000 && !_fontFound)
            {
                var el = st.Pop();
                string k; try { k = el.GetIl2CppType().Name; } catch { k = "?"; }
                if (k == "SIText")
                {
                    try
                    {
                        string? t = el.TryCast<TextElement>()?.text;
                        if (!string.IsNullOrEmpty(t) && t!.Any(c => c >= 0x4E00 && c <= 0x9FFF))
                        {
                            var fd = el.resolvedStyle.unityFontDefinition;
                            if (fd != null) { _font = fd; _fontFound = true; Plugin.L.LogInfo("FmFc UI: font taken from label '" + t + "'"); }
                        }
                    }
                    catch { }
                }
                for (int i = el.hierarchy.childCount - 1; i >= 0; i--) st.Push(el.hierarchy.ElementAt(i));
            }
        }
        catch (Exception e) { LogOnce("font: " + e.Message); }
        return _fontFound;
    }

    // ---------------- panel access for other modules ----------------
    internal static bool FontFound => _fontFound;
    /// <summary>
    /// Applies the borrowed font to any element, doing nothing when none was found yet.
    /// </summary>
    internal static void UseFont(VisualElement e)
    {
        try { if (_fontFound) e.style.unityFontDefinition = new StyleFontDefinition(_font); } catch { }
    }
    /// <summary>
    /// Id and element of every attached panel; a "?" id is retried from PanelID and kept once it
    /// resolves.
    /// </summary>
    internal static List<(string Id, VisualElement El)> LivePanels()
    {
        var list = new List<(string, VisualElement)>();
        foreach (var r in Panels.Values)
        {
            try
            {
                if (r.El == null || !Attached(r.El)) continue;
                if (r.Id == "?")
                {
                    string nm = r.El.PanelID?.name;
                    if (!string.IsNullOrEmpty(nm)) r.Id = nm;
                }
                list.Add((r.Id, r.El));
            }
            catch { }
        }
        return list;
    }
    internal static bool IsShown(VisualElement e) => Shown(e);
    internal static VisualElement NewestShownTree() => NewestShown().El;
    internal static string NewestShownId() => NewestShown().Id ?? "?";
    // the most recently shown attached screen, skipping the watermark, version, background and loading screens
    private static (string Id, VisualElement El) NewestShown()
    {
        foreach (var r in Panels.Values.Where(r => Attached(r.El)).OrderByDescending(r => r.LastT))
        {
            try
            {
                string id = r.Id ?? "";
                if (id.Contains("Watermark") || id.Contains("GameVersion") || id.Contains("Background") || id.Contains("Loading")) continue;
                if (!Shown(r.El)) continue;
                var tree = r.El.panel?.visualTree;
                if (tree != null) return (id, tree);
            }
            catch { }
        }
        return (null, null);
    }

    // ---------------- button click (game UI thread) ----------------
    private static void OnClick(Rec rec)
    {
        try
        {
                LineupCapture cap;
                try
                {
                    cap = CaptureNow();
                    // Exporter.Last keeps the newest successful capture.
                    if (cap != null) Exporter.Last = cap;
                }
                catch (Exception e)
                {
                    Plugin.L.LogWarning("FmFc UI: capture failed: " + e);
                    Toast("读阵容失败（见日志）", "FC: lineup read failed (see log)");
                    return;
                }
                if (cap == null)
                {
                    Plugin.L.LogWarning("FmFc UI: no lineup read: " + Exporter.CaptureWhy);
                    Toast("没读到阵容：" + Clip(Exporter.CaptureWhy, 60), "FC: no lineup read (see log)", 12f);
                    return;
                }
                // "匹配规则" (fmfc_rules): asked here, where the lineup was captured
                if (RulesPanel.IsOpen) RulesPanel.Close();
                // A missing or unreadable options file leaves cfgJson null and ShouldAsk decides
                // from that.
                System.Text.Json.Nodes.JsonObject cfgJson = null;
                try
                {
                    string op = SettingsTab.OptionsPath;
                    if (File.Exists(op)) cfgJson = SettingsLogic.ParseOptions(File.ReadAllText(op, System.Text.Encoding.UTF8));
                }
                catch { }
                if (MatchRules.ShouldAsk(cfgJson))
                {
                    VisualElement tree = null; try { tree = rec.El?.panel?.visualTree; } catch { }
                    // When the panel opens, the export waits for it; when it cannot open, the
                    // export goes ahead without rules.
                    if (RulesPanel.Open(tree, rec.El, cap, MatchRules.Initial(cfgJson)))
                        return;
                    Plugin.L.LogWarning("FmFc UI: rules panel could not open; exporting without fmfc_rules (fcplay shows its own dialog)");
                }
                StartExport(cap, null);
        }
        catch (Exception e) { LogOnce("click: " + e.Message); }
    }

    // re-read the lineup (a newer read wins) and export with the chosen rules
    internal static void ExportWithRules(LineupCapture first, MatchRules rules)
    {
        try
        {
            LineupCapture cap = null;
            try { cap = CaptureNow(); }
            catch (Exception e) { Plugin.L.LogWarning("FmFc UI: capture at 开始 failed: " + e.Message); }
            if (cap != null) Exporter.Last = cap;
            else cap = first;
            if (cap == null)
            {
                Toast("没读到阵容：" + Clip(Exporter.CaptureWhy ?? "", 60), "FC: no lineup read (see log)", 12f);
                return;
            }
            StartExport(cap, rules);
        }
        catch (Exception e) { LogOnce("export with rules: " + e.Message); }
    }

    // rules-panel feedback: toasts on the game UI thread
    internal static void ToastFromPanel(string zh, string en, float seconds) => Toast(zh, en, seconds);

    /// <summary>
    /// Shows an exporting toast for up to 60 s, then runs the export on a thread-pool thread; the
    /// result toast replaces it through the job queue. ExportError shows its short texts when
    /// present, other exceptions a generic message.
    /// </summary>
    private static void StartExport(LineupCapture cap, MatchRules rules)
    {
        try
        {
            Toast("导出中…", "FC: exporting...", 60f);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var r = Exporter.Run(cap, new ExportRequest { Rules = rules });
                    Toast(Exporter.Brief(r), "FC: exported " + System.IO.Path.GetFileName((string)r["path"]), 10f);
                }
                catch (ExportError e)
                {
                    Plugin.L.LogWarning("FmFc export (button): " + e.Message);
                    if (e.ShortZh != null)
                        Toast("导出失败：" + Clip(e.ShortZh, 60), "FC: " + Clip(e.ShortEn ?? "export failed", 80) + " (details: Preferences > FM-FC > Export)", 15f);
                    else
                        Toast("导出失败：" + Clip(e.Message, 50) + "（明细：偏好选择 → 亲自上场 → 本场导出）",
                            "FC: export failed, see Preferences > FM-FC > Export", 12f);
                }
                catch (Exception e) { Plugin.L.LogWarning("FmFc export (button): " + e); Toast("导出出错（见日志）", "FC: export error (see log)", 10f); }
            });
        }
        catch (Exception e) { LogOnce("click: " + e.Message); }
    }
    /// <summary>
    /// Cuts to n characters plus an ellipsis, e.g. "abcdef" with n 3 gives "abc…".
    /// </summary>
    private static string Clip(string s, int n) => s.Length > n ? s.Substring(0, n) + "…" : s;

    // ---------------- lineup capture (binding graph) ----------------
    private static Bindings B() => GameSubsystems.Get<BindingSubsystem>();

    // ---------------- /api/ui/dump support: screens + binding graph text names per screen ----------------
    internal static void InstallDump()
    {
        Exporter.ScreenDump = filter => RunOnMain(() => DumpScreens(filter ?? ""), 20000);
    }
    /// <summary>
    /// Up to 8 shown screens, filtered by id or else all but title bars. For each one, the panel's
    /// own key and the keys under its element tree are walked over the binding graph, up to 60000
    /// nodes, counting node names and listing person and team nodes with their paths and first
    /// child values.
    /// </summary>
    private static object DumpScreens(string filter)
    {
        var live = Panels.Values.Where(r => Attached(r.El)).OrderByDescending(r => r.LastT).ToList();
        var screens = live.Where(r => Shown(r.El) && (filter.Length > 0
                ? r.Id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                : !IsTitleBarId(r.Id))).Take(8).ToList();
        var B = UiBridge.B();
        var outScreens = new List<object>();
        foreach (var rec in screens)
        {
            var roots = new List<ulong>();
            if (rec.Key != 0) roots.Add(rec.Key);
            BindKeysUnder(rec.El, 1500, roots);
            var seen = new HashSet<ulong>();
            var st = new Stack<(IReadOnlyNode n, string path)>();
            foreach (var k in roots)
            {
                var kk = new Bindings.Key(k);
                IReadOnlyNode n = null; try { n = B?.GetNode(ref kk); } catch { }
                if (n != null && seen.Add(n.Key.m_key)) st.Push((n, ""));
            }
            var people = new List<string>(); var teams = new List<string>();
            var names = new Dictionary<string, int>(); int visited = 0;
            while (st.Count > 0 && visited < 60000)
            {
                var (n, path) = st.Pop();
                visited++;
                string nm = ""; try { nm = n.Name ?? ""; } catch { }
                var cur = path + "/" + nm;
                names[nm] = names.GetValueOrDefault(nm) + 1;
                var kids = new List<string>();
                try
                {
                    var ch = n.FirstChild;
                    while (ch != null)
                    {
                        string cn = ch.Name ?? "";
                        // The path carried down is trimmed to its last 160 characters to bound its
                        // length.
                        if (seen.Add(ch.Key.m_key)) st.Push((ch, cur.Length > 160 ? cur.Substring(cur.Length - 160) : cur));
                        if (kids.Count < 14)
                        {
                            // A child shows its number if numeric, else its shirt text; only the
                            // first 14 children are listed.
                            string cv = Num(ch, out long cvv) ? cvv.ToString() : ShirtText(ch);
                            kids.Add(cv.Length > 0 ? cn + "=" + cv : cn);
                        }
                        ch = ch.NextSibling;
                    }
                }
                catch { }
                // People lines are capped at 350 and team lines at 60.
                int pi = PersonIdx(n);
                if (pi >= 0 && people.Count < 350)
                {
                    bool inIdx = false; string knm = null;
                    try { long pk, pv; inIdx = People.Locate(pi, out pk, out pv); knm = People.Name(pi); } catch { }
                    people.Add($"#{pi} {(inIdx ? "在索引" : "不在索引")} 名字「{knm ?? ""}」 节点 {(cur.Length > 110 ? "…" + cur.Substring(cur.Length - 110) : cur)} 子节点 [{string.Join(", ", kids)}]");
                }
                int ti = TeamIdx(n);
                if (ti >= 0 && teams.Count < 60) teams.Add($"team#{ti} 节点 {(cur.Length > 110 ? "…" + cur.Substring(cur.Length - 110) : cur)}");
            }
            outScreens.Add(new { Id = rec.Id, Roots = roots.Count, Nodes = visited, People = people.Count, PeopleLines = people, TeamLines = teams,
                                 TopNames = names.OrderByDescending(k => k.Value).Take(40).Select(k => $"{k.Value} × {k.Key}").ToList() });
        }
        // Ids of up to 30 shown screens plus the per-screen details.
        return new { LiveIds = live.Where(r => Shown(r.El)).Select(r => r.Id).Take(30).ToList(), Screens = outScreens };
    }
    // ---------------- squad-data tooling: graph walks run on the game's main thread via RunOnMain ----------------
    internal static T OnMain<T>(Func<T> work, int timeoutMs) => RunOnMain(work, timeoutMs);

    // late-bound delegates (Exporter doesn't reference Il2Cpp interop types)
    internal static void InstallSquad()
    {
        Exporter.SquadFetch = (LineupCapture cap, out string why) => SquadApi.ForExport(cap, out why);
        Exporter.PersonBindFetch = (cap, askOpp) => PersonBind.Fetch(cap, askOpp);
        Exporter.TeamInfoFetch = (cap, askOpp) => SquadApi.TeamInfo(cap, askOpp, 1500);
        Exporter.SquadDiag = (team, make, extra) => SquadDiagRun(team, make, extra);
        Exporter.SquadProps = (type, rx) => OnMain(() => SquadApi.Props(type, rx), 20000);
    }
    private sealed class NodeHit
    {
        public ulong Key;
        public int Index = -1;
        public string Name = "";
        public string Screen = "";
        public string Path = "";
    }

    // walk the visible screens' binding graphs; collect TeamReference nodes (index + node name) and nodes
    // that have a 'Human' child (== a TeamReference whose subtree carries a club's derived members)
    private static (List<NodeHit> teams, List<NodeHit> humans, List<string> screens, int nodes) ScanTeamNodes()
    {
        var live = Panels.Values.Where(r => Attached(r.El)).OrderByDescending(r => r.LastT).ToList();
        var screens = live.Where(r => Shown(r.El) && !IsTitleBarId(r.Id)).Take(6).ToList();
        var B = UiBridge.B();
        var teams = new List<NodeHit>(); var humans = new List<NodeHit>();
        var seen = new HashSet<ulong>(); int visited = 0;
        foreach (var rec in screens)
        {
            var roots = new List<ulong>();
            if (rec.Key != 0) roots.Add(rec.Key);
            BindKeysUnder(rec.El, 1500, roots);
            var st = new Stack<IReadOnlyNode>();
            foreach (var k in roots)
            {
                var kk = new Bindings.Key(k);
                IReadOnlyNode n = null; try { n = B?.GetNode(ref kk); } catch { }
                if (n != null && seen.Add(n.Key.m_key)) st.Push(n);
            }
            int screenVisited = 0;
            while (st.Count > 0 && screenVisited < 60000)
            {
                var n = st.Pop(); screenVisited++; visited++;
                string name = ""; try { name = n.Name ?? ""; } catch { }
                bool hasHuman = false;
                try
                {
                    var ch = n.FirstChild;
                    while (ch != null)
                    {
                        if ((ch.Name ?? "") == "Human") hasHuman = true;
                        if (seen.Add(ch.Key.m_key)) st.Push(ch);
                        ch = ch.NextSibling;
                    }
                }
                catch { }
                if (hasHuman && humans.Count < 6) humans.Add(new NodeHit { Key = n.Key.m_key, Name = name, Screen = rec.Id });
                int ti = TeamIdx(n);
                if (ti >= 0 && teams.Count < 120) teams.Add(new NodeHit { Key = n.Key.m_key, Index = ti, Name = name, Screen = rec.Id });
            }
        }
        return (teams, humans, live.Where(r => Shown(r.El)).Take(30).Select(r => r.Id).ToList(), visited);
    }

    /// <summary>
    /// A trimmed answer for the JSON reply: counts, the first 8 ids, text cut to 120 characters,
    /// and team index and error only when present.
    /// </summary>
    private static object Slim(SquadAnswer a) => new Dictionary<string, object?>
    {
        ["root"] = a.Root, ["path"] = a.Path, ["got"] = a.Got, ["age_ms"] = a.AgeMs, ["kind"] = a.Kind,
        ["ids"] = a.Ids.Count, ["first_ids"] = a.Ids.Take(8).ToList(),
        ["text"] = a.Text.Length > 120 ? a.Text.Substring(0, 120) + "…" : a.Text,
        ["team_index"] = a.TeamIndex >= 0 ? (object)a.TeamIndex : null,
        ["error"] = a.Error.Length > 0 ? a.Error : null,
    };
    /// <summary>
    /// Diagnoses where a team's squad can be read. Screen scans, property listing and node creation
    /// run on the main thread; the query itself runs on the caller's thread. An empty team argument
    /// targets the NextMatchOpponent node, a number targets that TeamReference index, and make
    /// creates a probe node when none is on screen.
    /// </summary>
    private static object SquadDiagRun(string teamArg, bool make, string extra)
    {
        var notes = new List<string>();
        var (teamNodes, humanNodes, screens, visited) = OnMain(ScanTeamNodes, 25000);
        notes.Add($"界面扫描：显示中的界面 {string.Join(",", screens)}；{visited} 个节点；TeamReference 节点 {teamNodes.Count} 个；有 Human 子节点的节点 {humanNodes.Count} 个");
        var teamSummary = teamNodes.GroupBy(t => new { t.Index, t.Name }).Select(g => new { Index = g.Key.Index, Name = g.Key.Name, Count = g.Count(), Screen = g.First().Screen }).Take(40).ToList();

        NodeHit target = null; string targetWhy = "";
        int wantIdx = -1;
        bool wantDefault = string.IsNullOrWhiteSpace(teamArg);
        // A non-numeric team argument throws at once.
        if (!wantDefault && !int.TryParse(teamArg.Trim(), out wantIdx))
            throw new InvalidOperationException("team 要是数字（界面 TeamReference 的编号，见本接口返回的 team_nodes），或留空 = 下一场对手");
        if (wantDefault)
        {
            target = teamNodes.FirstOrDefault(t => t.Name == "NextMatchOpponent");
            targetWhy = target != null ? "下一场对手：界面上的 NextMatchOpponent 节点" : "";
            if (target == null) notes.Add("没找到 NextMatchOpponent 节点（打开“阵容选择”界面再试）");
        }
        else
        {
            target = teamNodes.FirstOrDefault(t => t.Index == wantIdx);
            targetWhy = target != null ? $"界面上 TeamReference {wantIdx} 的节点“{target.Name}”" : "";
            if (target == null) notes.Add($"当前显示的界面里没有 TeamReference 编号 {wantIdx} 的节点" + (make ? "，按 make=1 试着自己造一个（猜测，没人验证过）" : "；要强造一个节点试试，加 make=1"));
        }
        // candidate relative properties: known squad paths + XI guesses + extra + list-like TeamReference properties
        var paths = new List<string>(SquadApi.SquadPaths.Concat(SquadApi.XiGuesses));
        if (!string.IsNullOrWhiteSpace(extra))
            paths.AddRange(extra.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0));
        object propsReply = null;
        try
        {
            var props = OnMain(() => SquadApi.Props("FM.UI.TeamReference", ""), 20000);
            var listy = (props.TryGetValue("properties", out var pr) ? pr as List<Dictionary<string, object>> : null) ?? new List<Dictionary<string, object>>();
            // Adds properties whose kind contains " list" or whose name matches ListyName,
            // skipping names starting with "<" and ones already present, up to 40.
            var extraProps = listy.Where(p => ((string)p["kind"]).Contains(" list") || ListyName.IsMatch((string)p["name"]))
                .Select(p => (string)p["name"]).Where(n => n.Length > 0 && !n.StartsWith("<")).ToList().Where(n => !paths.Contains(n)).Take(40).ToList();
            paths.AddRange(extraProps);
            propsReply = new { count = props.GetValueOrDefault("count"), error = props.GetValueOrDefault("error"), via_property_info = extraProps, listlike = listy.Where(p => ((string)p["kind"]).Contains(" list")).Select(p => $"{p["name"]} [{p["kind"]}]").Take(80).ToList() };
        }
        catch (Exception e) { notes.Add("列 TeamReference 的属性名出错：" + e.Message); }

        ulong madeKey = 0;
        try
        {
            // A node is created only for an explicit index that is not on screen and only with
            // make set.
            if (target == null && wantDefault == false && make)
            {
                madeKey = OnMain(() => MakeTeamNode(wantIdx), 8000);
                if (madeKey != 0) { target = new NodeHit { Key = madeKey, Index = wantIdx, Name = "FmFcSquadProbe(造的)" }; targetWhy = $"自己造的节点（TeamReference({wantIdx}) 放到我们自己的临时节点上，猜测）"; }
                else notes.Add("造节点失败（见日志）");
            }
            var reqs = new List<(ulong key, string label, string path)>();
            // Root labels that begin with the target marker let the answers below be matched back
            // to the target.
            if (target != null) foreach (var p in paths.Distinct()) reqs.Add((target.Key, "目标 " + target.Name + "#" + target.Index, p));
            var myNode = teamNodes.FirstOrDefault(t => t.Name == "humanteam");
            // Our own team's Players list is asked too, as a control for the overlap check.
            if (myNode != null) reqs.Add((myNode.Key, "对照：我方 humanteam 节点#" + myNode.Index, "Players"));
            if (humanNodes.Count > 0)
                foreach (var p in new[] { "Human.Club.MainTeam.Players", "Human.Club.MainTeam.NextMatchOpponent.Players",
                                          "Human.Club.MainTeam.NextMatchOpponent.Name", "Human.Club.MainTeam.NextMatchOpponent",
                                          "Human.Club.MainTeam.ProjectedLineup.Name", "Human.Club.MainTeam.BestXIOverview" })
                    reqs.Add((humanNodes[0].Key, "Human 节点（FmLlm 的路线）", p));
            // With nothing to ask, the reply is returned without a query.
            if (reqs.Count == 0)
                return new { ok = false, notes, team_nodes = teamSummary, why = "没有可问的节点：先打开阵容选择界面（下一场对手），或 team=<编号> 指向当前界面上有的 TeamReference" };
            var answers = SquadApi.Query(reqs, 6000, null, 0, null);
            var playerLists = answers.Where(a => a.Path.EndsWith("Players") && a.Got && a.Ids.Count > 0).ToList();
            var targetPlayers = answers.FirstOrDefault(a => a.Root.StartsWith("目标") && a.Path == "Players");
            var otherPlayers = answers.FirstOrDefault(a => a.Root.StartsWith("对照") && a.Path == "Players");
            var answerNotes = new List<string>();
            if (targetPlayers == null) answerNotes.Add("没有可问的目标节点");
            else if (!targetPlayers.Got) answerNotes.Add($"目标节点的 Players 没有答（路径可能不对：看下面 props 里的列表型属性）");
            else if (targetPlayers.Ids.Count == 0) answerNotes.Add("目标节点的 Players 答了但不是球员列表（" + targetPlayers.Kind + "）");
            else
            {
                answerNotes.Add($"目标节点的 Players 给了 {targetPlayers.Ids.Count} 个球员编号");
                if (otherPlayers != null && otherPlayers.Got && otherPlayers.Ids.Count > 0)
                {
                    // Any overlap with our own squad suggests the target node actually resolved to
                    // our own team.
                    int overlap = targetPlayers.Ids.Intersect(otherPlayers.Ids).Count();
                    answerNotes.Add(overlap == 0 ? "和我方球队的名单没有重叠（读的确实是另一队）" : $"和我方球队的名单重叠 {overlap} 人：目标节点读到的可能是我方球队，不是对手");
                }
                else answerNotes.Add("对照（我方）没答出名单，没法核对重叠");
            }
            // Paths that answered with exactly 11 ids are reported as possible starting elevens.
            var elevenish = answers.Where(a => a.Root.StartsWith("目标") && a.Got && a.Ids.Count == 11).Select(a => a.Path).ToList();
            if (elevenish.Count > 0) answerNotes.Add("恰好给出 11 个球员编号的路径（可能是预计首发）：" + string.Join("、", elevenish));
            object sample = null;
            // The sample is described from the target's Players list, else from the first
            // non-empty Players answer.
            var best = (targetPlayers != null && targetPlayers.Got && targetPlayers.Ids.Count > 0) ? targetPlayers : playerLists.FirstOrDefault();
            if (best != null) sample = Exporter.DescribeIds(best.Ids, best.Root + " / " + best.Path);
            return new
            {
                ok = true,
                target = target == null ? (object)null : new { whence = targetWhy, name = target.Name, node = target.Index, screen = target.Screen },
                notes = answerNotes,
                answers = answers.Select(Slim).ToList(),
                props_diag = propsReply,
                teams = sample,
                notes_earlier = notes,
                team_nodes = teamSummary,
                how = "path 里带“目标”的是在目标 TeamReference 节点下问的相对路径；“Human 节点”是 FmLlm 的绝对路径；answers 里 kind 是游戏给的值的形状（list[N] of PersonReference = 球员编号列表）。",
            };
        }
        finally
        {
            // The probe node is removed on the main thread on every exit, returns and exceptions
            // included; a failure there is only logged.
            if (madeKey != 0) { try { OnMain<int>(() => { RemoveMadeNode(madeKey); return 0; }, 5000); } catch (Exception e) { Plugin.L.LogWarning("squadapi: removing probe node: " + e.Message); } }
        }
    }
    // create our own TeamReference(index) node at a NEW path (never overwrites an existing key); remove after probing
    private static ulong MakeTeamNode(int index)
    {
        var B = UiBridge.B();
        if (B == null) return 0;
        try
        {
            var val = TypedValue.Create(new TeamReference(index));
            Il2CppSystem.ReadOnlySpan<char> path = Il2CppSystem.MemoryExtensions.AsSpan("FmFcSquadProbe");
            return B.Set(ref path, val, Bindings.NodeFlags.Constant, Bindings.SetFlags.IfKeyIsNewAndValueIsNotNull).m_key;
        }
        catch (Exception e) { Plugin.L.LogWarning("squadapi: making a TeamReference node failed: " + e); return 0; }
    }
    /// <summary>
    /// Removes the key only if a node exists for it.
    /// </summary>
    private static void RemoveMadeNode(ulong k)
    {
        var B = UiBridge.B();
        if (B == null) return;
        var key = new Bindings.Key(k);
        IReadOnlyNode found = null;
        if (B.TryGetNode(ref key, ref found)) B.Remove(ref key);
    }

    /// <summary>
    /// Capture for other threads: runs CaptureNow on the main thread with an 8 s limit and stores a
    /// success in Exporter.Last.
    /// </summary>
    private static LineupCapture CaptureBlocking()
    {
        var c = RunOnMain(() => CaptureNow(), 8000);
        if (c == null) return null;
        Exporter.Last = c;
        return c;
    }
    /// <summary>
    /// Tries shown lineup screens, full-screen lineup ids first, and returns the first capture with
    /// eleven starters, stamped with the current title. With no lineup screen at all, it retries up
    /// to 6 other shown screens. Each failure leaves a reason in Exporter.CaptureWhy.
    /// </summary>
    private static LineupCapture CaptureNow()
    {
        var recs = Panels.Values.Where(r => Attached(r.El)).OrderByDescending(r => r.LastT).ToList();
        string title = ScanTitle(recs);
        var lineupRecs = recs.Where(r => IsLineupId(r.Id) && Shown(r.El)).OrderBy(r => r.Id.IndexOf("FullScreenTeamSelection", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1).ToList();
        foreach (var rec in lineupRecs)
        {
            var cap = CaptureFrom(rec, throwOnError: false);
            if (cap != null) { cap.Title = title; return cap; }
        }
        // no lineup screen readable: report which screens ARE live, so the user knows what to open
        var tried = new List<string>();
        if (lineupRecs.Count == 0)
        {
            // the lineup screen may have an unusual id: retry with every visible, non-title-bar screen
            foreach (var rec in recs.Where(r => Shown(r.El) && !IsTitleBarId(r.Id)).Take(6))
            {
                tried.Add(rec.Id);
                var cap = CaptureFrom(rec, throwOnError: false);
                if (cap != null) { cap.Title = title; cap.Notes.Add($"界面 id “{rec.Id}” 不含 TeamSelection，但绑定树里有阵容；按钮/id 匹配规则要改成它"); return cap; }
            }
            Exporter.CaptureWhy = "没找到阵容选择界面；当前显示的界面：" + string.Join(",", recs.Where(r => Shown(r.El)).Select(r => r.Id).Take(12));
        }
        else
        {
            Exporter.CaptureWhy = "阵容界面（" + string.Join(",", lineupRecs.Select(r => r.Id)) + "）打开着但绑定树里没读到 11 个首发";
        }
        return null;
    }

    /// <summary>
    /// Checks title bar panels first, then lineup screens, each in the order given and only when
    /// shown; the first " vs " label found is passed to Exporter.NoteTitle and returned, else null.
    /// </summary>
    private static string ScanTitle(List<Rec> live)
    {
        foreach (var rec in live.Where(r => IsTitleBarId(r.Id)).Concat(live.Where(r => !IsTitleBarId(r.Id) && IsLineupId(r.Id))))
        {
            if (!Shown(rec.El)) continue;
            string t = FindVsLabel(rec.El);
            if (t != null)
            {
                Exporter.NoteTitle(t);
                return t;
            }
        }
        return null;
    }
    /// <summary>
    /// Depth-first search, at most 20000 elements, for the first text element whose cleaned text
    /// splits at " vs ".
    /// </summary>
    private static string FindVsLabel(VisualElement root)
    {
        var st = new Stack<VisualElement>(); st.Push(root);
        int count = 0;
        while (st.Count > 0 && count++ < 20000)
        {
            var el = st.Pop();
            string k; try { k = el.GetIl2CppType().Name; } catch { k = "?"; }
            if (k == "SIText" || k == "Label" || k == "TextElement")
            {
                try
                {
                    var te = el.TryCast<TextElement>();
                    string t = te == null ? null : Exporter.CleanLabel(te.text);
                    if (!string.IsNullOrEmpty(t) && Exporter.SplitTitle(t, out _, out _)) return t;
                }
                catch { }
            }
            for (int i = el.hierarchy.childCount - 1; i >= 0; i--) st.Push(el.hierarchy.ElementAt(i));
        }
        return null;
    }

    // read one lineup screen: every binding key reachable from its element tree, walked over the binding graph
    private static LineupCapture CaptureFrom(Rec rec, bool throwOnError)
    {
        var B = UiBridge.B();
        if (B == null) { if (throwOnError) throw new InvalidOperationException("没有 BindingSubsystem"); return null; }
        var roots = new List<ulong>();
        if (rec.Key != 0) roots.Add(rec.Key);
        BindKeysUnder(rec.El, 1500, roots);

        var slots = new Dictionary<int, Slot>();
        var squads = new Dictionary<int, int>();
        var names = new Dictionary<int, string>();
        var cap = new LineupCapture { Panel = rec.Id };
        Slot S(int index)
        {
            if (!slots.TryGetValue(index, out var s)) slots[index] = s = new Slot();
            return s;
        }
        // The first value wins. A later different non-negative player from another source only
        // adds a conflict note, and a -1 slot is upgraded by a later real player. Example: pitch
        // sets slot 3 to 120, then a table row says 140: a note, and 120 stays.
        void SetPlayer(int slot, int player, string src)
        {
            var sl = S(slot);
            if (sl.Player == -2) { sl.Player = player; sl.PlayerSrc = src; return; }
            if (sl.Player != player && sl.PlayerSrc != src && sl.Player >= 0 && player >= 0)
                cap.Notes.Add($"序号 {slot} 的球员有冲突：{sl.PlayerSrc}={sl.Player}，{src}={player}（取先读到的）");
            else if (sl.Player == -1 && player >= 0) { sl.Player = player; sl.PlayerSrc = src; }
        }
        int viaPitch = 0, viaRows = 0, viaTable = 0, nodes = 0;
        var seen = new HashSet<ulong>();
        var st = new Stack<IReadOnlyNode>();
        foreach (var k in roots)
        {
            var kk = new Bindings.Key(k);
            IReadOnlyNode n = null;
            try { n = B.GetNode(ref kk); } catch { }
            if (n != null && seen.Add(n.Key.m_key)) st.Push(n);
        }
        while (st.Count > 0 && nodes < 120000)
        {
            var n = st.Pop();
            nodes++;
            Dictionary<string, IReadOnlyNode> kids = null;
            try
            {
                var ch = n.FirstChild;
                while (ch != null)
                {
                    var cn = ch.Name ?? "";
                    (kids ??= new())[cn] = ch;
                    if (seen.Add(ch.Key.m_key)) st.Push(ch);
                    ch = ch.NextSibling;
                }
            }
            catch (Exception e) { LogOnce("walk: " + e.Message); }
            string nm = "";
            try { nm = n.Name ?? ""; } catch { }
            if (kids != null)
            {
                // Pitch nodes carry PlayerIndex, TeamSelectionIndex and IPPosition (whose number
                // becomes the slot mask); tacticsteamselection rows use Index as the slot; other
                // rows with TeamSelectionIndex count as table rows.
                bool hasPI = kids.TryGetValue("PlayerIndex", out var pi) && Num(pi, out _);
                long piRaw = 0; if (hasPI) Num(pi, out piRaw);
                bool hasSI = false; long slotIdx = 0;
                if (kids.TryGetValue("TeamSelectionIndex", out var si)) hasSI = Num(si, out slotIdx);
                if (hasPI)
                {
                    if (hasSI && kids.TryGetValue("IPPosition", out var ip))
                    {
                        viaPitch++;
                        SetPlayer((int)slotIdx, (int)piRaw, "pitch");
                        if (Num(ip, out long m)) { var sl = S((int)slotIdx); sl.Mask = m; sl.MaskSrc = "IPPosition"; }
                    }
                    else if (nm == "tacticsteamselection" && kids.TryGetValue("Index", out var idx) && Num(idx, out long ix)) { viaRows++; SetPlayer((int)ix, (int)piRaw, "tacticsteamselection"); }
                    else if (hasSI) { viaTable++; SetPlayer((int)slotIdx, (int)piRaw, "table row"); }
                }
                // Only shirt numbers 1..99 are kept, keyed by the person index of the node that
                // holds them.
                if (kids.TryGetValue("SquadNumberBlankIfInvalid", out var sq) && Num(sq, out long shirt) && shirt >= 1 && shirt <= 99)
                {
                    int squadPerson = PersonIdx(n);
                    if (squadPerson >= 0) squads[squadPerson] = (int)shirt;
                }
                if (kids.TryGetValue("ShirtName", out var sn))
                {
                    int namePerson = PersonIdx(n);
                    string txt = namePerson >= 0 ? ShirtText(sn) : "";
                    // The first non-empty shirt name per person is kept.
                    if (txt.Length > 0 && !names.ContainsKey(namePerson)) names[namePerson] = txt;
                }
            }
            if (nm == "humanteam")
            {
                int ti = TeamIdx(n);
                // Only the first humanteam and NextMatchOpponent node with a team index is kept.
                if (ti >= 0 && cap.HumanTeamIndex < 0) cap.HumanTeamIndex = ti;
            }
            else if (nm == "NextMatchOpponent")
            {
                int ti = TeamIdx(n);
                if (ti >= 0 && cap.OpponentTeamIndex < 0)
                {
                    cap.OpponentTeamIndex = ti;
                    cap.OpponentNodeKey = n.Key.m_key;
                }
            }
            // team containers also carry the club's direct members ('Human' node) — remember one for the
            // squad-list route
            if (kids != null && cap.HumanParentKey == 0 && kids.ContainsKey("Human")) cap.HumanParentKey = n.Key.m_key;
        }
        foreach (var kv in slots.OrderBy(k => k.Key))
        {
            // The guard keeps slots 0..60 only.
            if (kv.Key < 0 || kv.Key > 60) continue;   // guard: stray squad nodes must not become slots
            var z = kv.Value;
            // A slot never assigned becomes -1 (no player) in the output.
            int pl = z.Player == -2 ? -1 : z.Player;
            cap.Slots.Add(new LineupSlot { Slot = kv.Key, Player = pl, Mask = z.Mask, MaskSrc = z.MaskSrc,
                                           Squad = pl >= 0 && squads.TryGetValue(pl, out var sqn) ? sqn : -1 });
        }
        cap.Names = names;
        cap.Source = $"{rec.Id}: pitch {viaPitch}, tacticsteamselection {viaRows}, table rows {viaTable}, {nodes} nodes, {roots.Count} roots, names {names.Count}";
        // Eleven starters means slots 0..10 each with a player; e.g. 10 filled gives null, or
        // throws when asked to.
        int filled = cap.Slots.Count(s => s.Slot <= 10 && s.Player >= 0);
        if (filled < 11)
        {
            Exporter.CaptureWhy = $"{rec.Id}: 绑定树里只读到 {filled} 个首发（{cap.Source}）";
            if (throwOnError) throw new InvalidOperationException(Exporter.CaptureWhy);
            return null;
        }
        return cap;
    }

    /// <summary>
    /// Collects non-zero, distinct keys of BindingRoot and BindingRemapper elements under root,
    /// depth-first, stopping at max keys or 60000 elements.
    /// </summary>
    private static void BindKeysUnder(VisualElement root, int max, List<ulong> into)
    {
        var st = new Stack<VisualElement>();
        st.Push(root);
        int visited = 0;
        while (st.Count > 0 && into.Count < max && visited++ < 60000)
        {
            var el = st.Pop();
            string k;
            try { k = el.GetIl2CppType().Name; } catch { k = "?"; }
            try
            {
                ulong? key = k switch
                {
                    "BindingRoot" => el.TryCast<BindingRoot>()?.Key.m_key,
                    "BindingRemapper" => el.TryCast<BindingRemapper>()?.Key.m_key,
                    _ => null,
                };
                if (key.HasValue && key.Value != 0 && !into.Contains(key.Value)) into.Add(key.Value);
            }
            catch { }
            for (int i = el.hierarchy.childCount - 1; i >= 0; i--) st.Push(el.hierarchy.ElementAt(i));
        }
    }

    // ---------------- Il2Cpp value extraction (read-only) ----------------
    private static bool Num(IReadOnlyNode n, out long v)
    {
        v = 0;
        try
        {
            var tv = n.Value; if (tv == null) return false;
            if (tv.TryCast<NumericTypedValue>() == null) return false;
            string s = tv.AsString();
            if (long.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v)) return true;
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)) { v = (long)d; return true; }
        }
        catch { }
        return false;
    }

    // shirt name text; a Base64-looking key that ends in '=' in front of the text is cut off
    private static string ShirtText(IReadOnlyNode n)
    {
        try
        {
            var v = n.Value;
            string raw = v?.AsString();
            if (_shirtLogged < 3)
            {
                _shirtLogged++;
                Plugin.L.LogInfo($"FmFc UI: ShirtName raw value #{_shirtLogged}: type {v?.GetIl2CppType().Name} text [{(raw ?? "null").Replace('\n', ' ')}]");
            }
            if (string.IsNullOrEmpty(raw)) return "";
            int eq = raw.LastIndexOf('=');
            // Cut only when the last '=' is at index 8 or later and everything up to it is Base64
            // letters followed by '=' signs.
            if (eq >= 8 && Regex.IsMatch(raw.Substring(0, eq + 1), "^[A-Za-z0-9+/]+=+$")) raw = raw.Substring(eq + 1);
            raw = Exporter.CleanLabel(raw);
            return raw.Length > 40 ? "" : raw;
        }
        catch { return ""; }
    }
    /// <summary>
    /// Person index from a reference value holding a PersonReference, else -1.
    /// </summary>
    private static int PersonIdx(IReadOnlyNode n)
    {
        try { return n.Value?.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<PersonReference>()?.m_index ?? -1; }
        catch { return -1; }
    }
    /// <summary>
    /// Team index from a reference value holding a TeamReference, else -1.
    /// </summary>
    private static int TeamIdx(IReadOnlyNode n)
    {
        try { return n.Value?.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<TeamReference>()?.m_index ?? -1; }
        catch { return -1; }
    }
}
