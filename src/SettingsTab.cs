/*
 * Adds an extra tab to the game's preferences screen and draws a multi-page settings panel inside
 * the game's own UI Toolkit document. Tick runs repeatedly on the game thread. On every call it
 * drains queued background results. Every 0.3 s it also checks that the anchors found by TryInject
 * are still attached, injects the tab button, page and cover when they are missing, and
 * repositions them with Place. Activate and Deactivate swap the game's content for the page, and
 * Render rebuilds the current sub-tab's controls from static fields. HTTP calls run on the thread
 * pool through Bg and hand their results back through the Results queue, so every element change
 * happens on the game thread; while the page is open, a /api/state poll every 2 s feeds the Dyn
 * labels and each page's own refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BepInEx.Logging;
using FM.UI;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmFc;

// "FM-FC" tab in the game's preferences screen, placed after the FMLLM tab.
//
// Attached inside the game's own UIDocument; top-layer floating roots would
// orphan pointer events.
//
// Layout on the settings page: a row of sub-tab buttons at the top; one page of
// controls switches beneath it:
//   常用 General / 我的球队 My club / 手输比分 Enter score / 本场导出 Export /
//   上一场 Last match / 状态 Status
// No drop-downs: every list is buttons or a live text field.
static class SettingsTab
{
    // UI Toolkit class on the game's selected tab button.
    const string ActiveClass = "buttongroup__button--active";

    // Sibling of the game tab button that opens the "All preferences" page.
    const string PrefsMarker = "AllPreferencesOverviewPreferencesFMMenuCardGridCompositionSet";

    /// <summary>
    /// Names given to the injected tab, page and cover; Build looks for these names to remove
    /// leftovers from an earlier build before adding new ones.
    /// </summary>
    internal const string TabName = "fmfc-settings-tab";
    internal const string PageName = "fmfc-settings-page";
    internal const string CoverName = "fmfc-llm-cover";
    /// <summary>
    /// Element name Place searches for under the host, two levels deep, to find the FMLLM tab that
    /// ours is placed after and that the cover is laid over.
    /// </summary>
    internal const string LlmTabName = "fmllm-settings-tab";

    // Game-side anchors, refreshed by Tick.
    static VisualElement _host, _tabButtons, _content, _page, _body;
    /// <summary>
    /// Scroll view holding _body; OnWheel drives its vertical scroller, and GoSub resets it to the
    /// top.
    /// </summary>
    static ScrollView _scroll;
    static Button _tab;
    /// <summary>
    /// _live is the watcher/plan line rewritten by UpdateLive; _msg is the single status line
    /// written by Say and ClearMsg.
    /// </summary>
    static Label _live, _msg;

    /// <summary>
    /// Messages already logged; HashSet.Add returns false for a repeat, so LogOnce writes each
    /// distinct text only once, including texts that carry exception messages.
    /// </summary>
    static readonly HashSet<string> Logged = new();

    /// <summary>
    /// Defaults only: CaptureLook replaces both with the colours of the game's own inactive and
    /// active tab titles.
    /// </summary>
    static Color _txtOff = new(0.72f, 0.74f, 0.78f, 1f);
    static Color _txtOn = Color.white;
    /// <summary>
    /// Fixed palette: Accent marks the active tab and primary buttons, Green and Warm colour good
    /// and bad status messages, and Dim and Text are for secondary and normal labels.
    /// </summary>
    static readonly Color Accent = new(0.16f, 0.45f, 0.85f, 1f);
    static readonly Color Green = new(0.45f, 0.85f, 0.55f);
    static readonly Color Warm = new(0.95f, 0.65f, 0.35f);
    static readonly Color Dim = new(0.62f, 0.64f, 0.68f);
    static readonly Color Text = new(0.82f, 0.84f, 0.88f);

    // Page background, sampled from the first opaque element above the host.
    static Color _bg = new(0.09f, 0.1f, 0.13f, 1f);

    // Game tab font size.
    static float _tabFont = 14f;

    // The game's selected tab button while ours is on, to restore on close.
    static VisualElement _gameActiveBtn;

    // Cover laid over the FMLLM tab while ours is open.
    static Label _cover;
    /// <summary>
    /// Realtime at which the status message should be cleared; ClearMsg sets it to 0, and Tick asks
    /// SettingsLogic.MessageExpired whether it has passed.
    /// </summary>
    static float _msgUntil;

    /// <summary>
    /// True while our page is shown; it gates the live line, the state poll and the pointer hooks
    /// that close the page.
    /// </summary>
    static bool _active;
    /// <summary>
    /// Records whether Activate hid the game's content, so Deactivate only undoes a change it made
    /// itself.
    /// </summary>
    static bool _weHidContent;
    static bool _zh; // Chinese text; English until the font loads
    /// <summary>
    /// Realtime deadlines that throttle Tick's main pass (0.3 s), the live line (1 s) and the font
    /// search (3 s).
    /// </summary>
    static float _next, _nextLive, _nextFont;
    /// <summary>
    /// Count of font searches; Tick stops after 20, about a minute at one every 3 s, and the text
    /// stays English from then on.
    /// </summary>
    static int _fontTries;
    /// <summary>
    /// Native pointer of the FMLLM element that already has our pointer-down hook; Forget resets it
    /// so a new element is hooked again.
    /// </summary>
    static nint _llmHooked;

    // Links on the General page. The download page also says how to install a
    // downloaded copy; the feedback page takes reports from anywhere, and the
    // .bat on disk is the quick way to send one only the author sees.
    const string SiteUrl = "https://download.example/";
    /// <summary>
    /// Both links appear in the General page's row titles and are opened through OpenUrl.
    /// </summary>
    const string FeedbackUrl = "https://download.example/feedback/";

    // Controller choice buttons on the General page, by value.
    static readonly List<(string, Button)> _ctrlBtns = new();

    // The row of sub-tab buttons and its current page.
    static Sub _sub = Sub.General;
    /// <summary>
    /// Sub-tab button for each page, so StyleSubTabs can recolour and retitle them without
    /// rebuilding the row.
    /// </summary>
    static readonly Dictionary<Sub, Button> SubButtons = new();
    static VisualElement _subRow;
    /// <summary>
    /// Declaration order is the button order, because BuildSubTabs walks Enum.GetValues; General is
    /// also the fallback case in Render and SubTitle.
    /// </summary>
    enum Sub { General, Team, Score, Export, Last, Status }

    static VisualElement _cur; // container new rows are added to (null = page root)

    // What the page's tabs need, fetched in the background: the plugin's
    // /api/state and the club list.
    static JsonElement? _state;
    /// <summary>
    /// _stateBusy keeps FetchState to one request in flight; _nextState is the realtime of the next
    /// 2 s poll.
    /// </summary>
    static bool _stateBusy;
    static float _nextState;
    /// <summary>
    /// _teams stays null until the first /api/teams reply, and FillTeamList shows "Loading" while
    /// it is null; _teamSel is the club clicked but not yet saved.
    /// </summary>
    static List<PagesLogic.TeamItem> _teams;
    static PagesLogic.TeamItem _teamSel;
    static TextField _teamField;
    /// <summary>
    /// Last filter text seen; PollFields refills the list only when the field's value differs from
    /// it.
    /// </summary>
    static string _teamFilter = "";
    static VisualElement _teamListBox;
    static bool _teamsBusy;

    // 手输比分 state
    static int _my, _opp;
    /// <summary>
    /// One GoalRow per goal of ours; SyncRows keeps the count equal to _my.
    /// </summary>
    static readonly List<PagesLogic.GoalRow> Rows = new();
    static List<PagesLogic.PlayerItem> _roster; // tonight's registered players
    /// <summary>
    /// Squad summary from PagesLogic.Roster, shown above the goal rows once the squad has loaded.
    /// </summary>
    static string _rosterInfo = "";
    /// <summary>
    /// Results of the last player search; replaced by a new list on every search rather than
    /// cleared in place.
    /// </summary>
    static List<PagesLogic.PlayerItem> _found = new();
    static string _searchText = "";
    /// <summary>
    /// _searchState is the status text or error from the last search; _searchAt is the realtime
    /// when a debounced search should run, with 0 meaning none is pending.
    /// </summary>
    static string _searchState = "";
    static float _searchAt;
    // State of the one shared goal picker (one row open at a time).
    static int _pickRow = -1;
    /// <summary>
    /// _pickAssist decides whether Choose fills the assist or the scorer; _armBusy blocks a second
    /// Arm while one request is in flight.
    /// </summary>
    static bool _pickAssist;
    static bool _armBusy;
    static TextField _searchField;
    /// <summary>
    /// Containers of the open picker and of its search results; PagesReset nulls them so FillFound
    /// skips a picker that is no longer drawn.
    /// </summary>
    static VisualElement _foundBox, _pickBox;

    // 本场导出: opponent and home/away chosen for the export, and its result.
    static PagesLogic.TeamItem _expOpp;
    /// <summary>
    /// null means the side is chosen automatically; true and false fix our side as home or away.
    /// </summary>
    static bool? _expHome;
    static bool _expBusy;
    /// <summary>
    /// Whether the opponent button list is expanded under the opponent row.
    /// </summary>
    static bool _expOppOpen;
    /// <summary>
    /// Header line and detail lines of the last export; null until an export succeeds, and _expErr
    /// holds the text of a failure.
    /// </summary>
    static PagesLogic.Line _expHead;
    static List<PagesLogic.Line> _expLines;
    static string _expErr;
    static VisualElement _expOut;

    /// <summary>
    /// Chinese when the game's font has been found, English otherwise, so no text is shown in a
    /// font that lacks the glyphs.
    /// </summary>
    static string T(string zh, string en) => _zh ? zh : en;

    /// <summary>
    /// Warnings go through Logged, so a failure repeated on every Tick shows up in the log once.
    /// </summary>
    static void LogOnce(string m)
    {
        if (Logged.Add(m)) Plugin.L.LogWarning("FmFc settings tab: " + m);
    }

    static string AppDir => SettingsLogic.AppDir;
    /// <summary>
    /// Read fresh on each use: FMFC_PATHS is looked up every time, and an exception while reading
    /// it counts as the variable being unset.
    /// </summary>
    internal static string OptionsPath
    {
        get
        {
            string envPaths = null;
            try { envPaths = Environment.GetEnvironmentVariable("FMFC_PATHS"); }
            catch { }
            return SettingsLogic.OptionsPathFor(envPaths, AppDir);
        }
    }

    // Where AppDir's value came from (env / file / default), for the log.
    static string AppDirSource()
    {
        // ResolveAppDir is called here only for its out parameter; the path it resolves is thrown
        // away and only the source label is returned.
        SettingsLogic.ResolveAppDir(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Environment.GetEnvironmentVariable(SettingsLogic.AppDirEnv), SettingsLogic.CfgAppDir,
            Directory.Exists, out var source);
        return source;
    }

    // ------------------------------------------------------------------ setup

    public static void Tick()
    {
        // DrainResults runs on every call, before the throttle, so background replies are applied
        // promptly; everything below runs at most every 0.3 s.
        float now = Time.realtimeSinceStartup;
        DrainResults();
        if (now < _next) return;
        _next = now + 0.3f;

        // If the tab, tab bar, content or host has dropped out of its panel, for example because
        // the preferences screen closed, all references are dropped and the next pass injects
        // again.
        if (_tab != null && (!Alive(_tab) || !Alive(_tabButtons) || !Alive(_content)
                             || !Alive(_host)))
            Forget();

        // Injection takes this whole pass; placing and page work wait for the next one.
        if (_tab == null) { TryInject(); return; }

        // The font can appear after injection; the first time it does, the text switches to
        // Chinese once and the tab is restyled. Otherwise FindFont is retried every 3 s, up to 20
        // times.
        if (!_zh && UiBridge.FontFound) { _zh = true; Restyle(); }
        else if (!_zh && _fontTries < 20 && now >= _nextFont)
        {
            _nextFont = now + 3f;
            _fontTries++;
            UiBridge.FindFont(_host);
        }

        // Runs every pass, so the overlays follow the game's layout when it moves or resizes.
        Place();

        if (_active && now >= _nextLive) { _nextLive = now + 1f; UpdateLive(); }
        // The state poll and field polling run only while our page is open.
        if (_active) PagesTick(now);
        if (SettingsLogic.MessageExpired(_msgUntil, now)) ClearMsg();
    }

    /// <summary>
    /// Attached means it has a panel; any exception, such as touching a destroyed native object,
    /// counts as detached.
    /// </summary>
    static bool Alive(VisualElement e)
    {
        try { return e != null && e.panel != null; }
        catch { return false; }
    }

    /// <summary>
    /// Deactivate runs first so the game's tab selection and content visibility are put back before
    /// the references are lost; TypingBlock.Off makes sure the game's keys are not left blocked.
    /// </summary>
    static void Forget()
    {
        if (_active) { try { Deactivate(); } catch { } }
        TypingBlock.Off();
        try
        {
            _page?.RemoveFromHierarchy();
            _tab?.RemoveFromHierarchy();
            _cover?.RemoveFromHierarchy();
        }
        catch { }
        // Clearing _tab makes the next Tick call TryInject; clearing _llmHooked lets a new FMLLM
        // element be hooked again.
        _body = _page = _content = _tabButtons = _host = null;
        _scroll = null;
        _tab = null;
        _msg = _live = null;
        _gameActiveBtn = null;
        _cover = null;
        _msgUntil = 0;
        _active = _weHidContent = false;
        _llmHooked = IntPtr.Zero;
    }

    /// <summary>
    /// The first live panel that passes every check wins: its name contains "Preferences", it is
    /// shown, it has TabButtons, and PrefsMarker lies within three levels of that. Each reason a
    /// panel fails is logged once, and the loop moves on to the next panel.
    /// </summary>
    static void TryInject()
    {
        foreach (var (name, panel) in UiBridge.LivePanels())
        {
            try
            {
                if (name == null || !name.Contains("Preferences")) continue;
                if (!UiBridge.IsShown(panel)) continue;

                // Deep search, up to 40 levels, because the tab bar sits far down in the game's
                // document.
                var tb = Find(panel, "TabButtons", 40);
                if (tb == null) { LogOnce(name + ": no element named 'TabButtons'"); continue; }
                if (Find(tb, PrefsMarker, 3) == null)
                { LogOnce(name + ": the tab bar has no '" + PrefsMarker + "'"); continue; }

                // TabsContent must be a direct child of the tab bar's parent; the loop keeps the
                // last child with that name.
                var tabBar = tb.parent; // the Normal-tab button group
                VisualElement tabsContent = null;
                for (int i = 0; i < tabBar.hierarchy.childCount; i++)
                    if (tabBar.hierarchy.ElementAt(i).name == "TabsContent")
                        tabsContent = tabBar.hierarchy.ElementAt(i);
                if (tabsContent == null)
                { LogOnce(name + ": the tab group has no 'TabsContent'"); continue; }

                // Host is the nearest ancestor whose IL2CPP type name is exactly VisualElement;
                // the tab, page and cover are absolute children of it.
                var host = tabBar.parent;
                while (host != null && TypeName(host) != "VisualElement") host = host.parent;
                if (host == null)
                { LogOnce(name + ": no plain VisualElement above the tab group"); continue; }

                // The font is looked up before Build, so the first text drawn is already in the
                // right language.
                UiBridge.FindFont(panel);
                _zh = UiBridge.FontFound;
                CaptureLook(tb, host);
                Build(host, tb, tabsContent);
                Plugin.L.LogInfo("FmFc settings tab added to " + name
                                 + "; options.json = " + OptionsPath + "; app folder " + AppDir
                                 + " (" + AppDirSource() + ") exists: " + Directory.Exists(AppDir));
                // Stops after the first panel that takes the tab.
                return;
            }
            catch (Exception ex) { LogOnce("inject: " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns "?" on failure, which never equals "VisualElement", so the ancestor walk in
    /// TryInject just keeps climbing.
    /// </summary>
    static string TypeName(VisualElement e)
    {
        try { return e.GetIl2CppType().Name; }
        catch { return "?"; }
    }

    /// <summary>
    /// Depth-first search returning the first match in pre-order. maxDepth counts levels below
    /// root, and root itself is checked even at 0: Find(x, n, 2) looks at x, its children and its
    /// grandchildren.
    /// </summary>
    static VisualElement Find(VisualElement root, string name, int maxDepth)
    {
        if (root == null) return null;
        if (root.name == name) return root;
        if (maxDepth <= 0) return null;
        for (int i = 0; i < root.hierarchy.childCount; i++)
        {
            var found = Find(root.hierarchy.ElementAt(i), name, maxDepth - 1);
            if (found != null) return found;
        }
        return null;
    }

    // ------------------------------------------------------ injection helpers

    static IEnumerable<VisualElement> Descendants(VisualElement root, int maxDepth)
    {
        // Lazy depth-first walk that does not yield root. Unlike Find, maxDepth 0 still yields the
        // direct children, so Descendants(tb, 3) reaches four levels below tb.
        if (root == null) yield break;
        if (maxDepth < 0) yield break;
        for (int i = 0; i < root.hierarchy.childCount; i++)
        {
            var child = root.hierarchy.ElementAt(i);
            yield return child;
            foreach (var d in Descendants(child, maxDepth - 1)) yield return d;
        }
    }

    /// <summary>
    /// Game tabs are recognised by element name; before injection the list is empty, so callers
    /// need no null check.
    /// </summary>
    static List<VisualElement> GameTabs() =>
        _tabButtons == null ? new List<VisualElement>()
                            : Descendants(_tabButtons, 3)
                                .Where(e => e.name == "navigation-tab-default-default").ToList();

    // Inherit the game tabs' text colours and size, and find the page background.
    static void CaptureLook(VisualElement tb, VisualElement host)
    {
        // For each game tab, its title label's colour becomes the "on" or "off" colour depending
        // on ActiveClass, and the last tab of each kind wins. A font size of 6 or less is ignored
        // and the previous size kept.
        try
        {
            foreach (var tab in Descendants(tb, 3)
                                    .Where(e => e.name == "navigation-tab-default-default"))
            {
                var label = Descendants(tab, 2)
                            .FirstOrDefault(e => e.name == "navigation-tab-title-text");
                if (label == null) continue;
                var c = label.resolvedStyle.color;
                if (tab.ClassListContains(ActiveClass)) _txtOn = c; else _txtOff = c;
                _tabFont = label.resolvedStyle.fontSize > 6 ? label.resolvedStyle.fontSize : _tabFont;
            }

            // The first opaque element at or above the host gives the page background.
            for (var e = host; e != null; e = e.parent)
            {
                // Alpha above 0.5 counts as opaque; the colour is copied with alpha forced to 1 so
                // our page fully hides what lies beneath it.
                var bg = e.resolvedStyle.backgroundColor;
                if (bg.a > 0.5f) { _bg = new Color(bg.r, bg.g, bg.b, 1f); break; }
            }
        }
        catch (Exception ex) { LogOnce("look: " + ex.Message); }
    }

    // ------------------------------------------------------------ build / place

    static void Build(VisualElement host, VisualElement tb, VisualElement content)
    {
        // Stored anchors are what Tick's liveness check and Place rely on.
        _host = host;
        _tabButtons = tb;
        _content = content;

        // Drop overlays from an earlier build of the plugin (hot reload).
        try
        {
            // Walks backwards because removing children while counting forwards would skip the one
            // after each removal.
            for (int i = host.hierarchy.childCount - 1; i >= 0; i--)
            {
                var c = host.hierarchy.ElementAt(i);
                if (c.name == TabName || c.name == PageName || c.name == CoverName)
                    c.RemoveFromHierarchy();
            }
        }
        catch (Exception ex) { LogOnce("old overlays: " + ex.Message); }

        // The managed Activate is converted to an IL2CPP Action so the game-side Button can call
        // it on click.
        _tab = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)Activate))
        {
            name = TabName,
        };
        _tab.text = TabTitle();
        // Absolute position; Place writes left, top and height on every pass.
        _tab.style.position = Position.Absolute;
        _tab.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0));
        _tab.style.borderLeftWidth = _tab.style.borderRightWidth =
            _tab.style.borderTopWidth = new StyleFloat(0);
        // A transparent 2 px bottom border reserves the room that the Accent underline takes when
        // Activate colours it, so the text does not shift when the tab is selected.
        _tab.style.borderBottomWidth = new StyleFloat(2);
        _tab.style.borderBottomColor = new StyleColor(new Color(0, 0, 0, 0));
        _tab.style.color = new StyleColor(_txtOff);
        _tab.style.fontSize = new StyleLength(_tabFont);
        _tab.style.paddingLeft = _tab.style.paddingRight = new StyleLength(8);
        _tab.style.marginLeft = _tab.style.marginTop =
            _tab.style.marginRight = _tab.style.marginBottom = new StyleLength(0);
        UiBridge.UseFont(_tab);
        host.Add(_tab);

        // The settings page.
        _page = new VisualElement { name = PageName };
        _page.style.position = Position.Absolute;
        // Hidden until Activate shows it.
        _page.style.display = DisplayStyle.None;
        _page.style.backgroundColor = new StyleColor(_bg);
        _page.style.paddingLeft = _page.style.paddingRight = new StyleLength(18);
        _page.style.paddingTop = new StyleLength(10);
        _page.style.paddingBottom = new StyleLength(8);
        _page.style.flexDirection = FlexDirection.Column;
        UiBridge.UseFont(_page);

        // Scrolling body.
        _body = new VisualElement();
        _body.style.flexDirection = FlexDirection.Column;
        _body.style.marginRight = new StyleLength(14);

        // Grow 1 with basis 0 and min height 0 lets the scroll view take exactly the height left
        // between the sub-tab row and the two status lines, and shrink below its content so it
        // scrolls.
        _scroll = new ScrollView();
        _scroll.style.flexGrow = new StyleFloat(1);
        _scroll.style.flexShrink = new StyleFloat(1);
        _scroll.style.flexBasis = new StyleLength(0);
        _scroll.style.minHeight = new StyleLength(0);
        _scroll.style.overflow = Overflow.Hidden;
        _scroll.contentViewport.style.overflow = Overflow.Hidden;
        // If hiding the horizontal scroller throws, the failure is ignored and the scroll view is
        // kept as it is.
        try { _scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden; }
        catch { }
        _scroll.Add(_body);

        // Order of adds sets the vertical layout: sub-tab row, scroll view, status line, live
        // line.
        _page.Add(BuildSubTabs());

        // The wheel scrolls the page through our own handler.
        _page.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<WheelEvent>>(
            (Action<WheelEvent>)OnWheel), TrickleDown.TrickleDown);

        _page.Add(_scroll);

        // One status line for everything. UI Toolkit text doesn't wrap by default,
        // and a long message would otherwise be clipped out of sight.
        _msg = MakeLabel("", 12f, Green);
        _msg.style.whiteSpace = WhiteSpace.Normal;
        // flexShrink 0 keeps the status line its full height even when the scroll content is tall.
        _msg.style.flexShrink = new StyleFloat(0);
        _msg.style.minHeight = new StyleLength(18);
        _page.Add(_msg);

        _live = MakeLabel("", 12f, Dim);
        _live.style.whiteSpace = WhiteSpace.Normal;
        _live.style.flexShrink = new StyleFloat(0);
        _page.Add(_live);

        host.Add(_page);

        // Cover for the FMLLM tab (see PlaceCover).
        _cover = new Label
        {
            name = CoverName,
            pickingMode = PickingMode.Ignore,
        };
        _cover.style.position = Position.Absolute;
        _cover.style.display = DisplayStyle.None;
        _cover.style.backgroundColor = new StyleColor(_bg);
        _cover.style.color = new StyleColor(_txtOff);
        _cover.style.fontSize = new StyleLength(_tabFont);
        _cover.style.unityTextAlign = TextAnchor.MiddleCenter;
        _cover.style.marginLeft = _cover.style.marginTop = _cover.style.marginRight =
            _cover.style.marginBottom = new StyleLength(0);
        _cover.style.paddingLeft = _cover.style.paddingRight =
            _cover.style.paddingTop = _cover.style.paddingBottom = new StyleLength(0);
        UiBridge.UseFont(_cover);
        host.Add(_cover);

        // Opening a game tab while ours is open closes ours.
        tb.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(
            (Action<PointerDownEvent>)((_) => { if (_active) Deactivate(); })), TrickleDown.TrickleDown);

        // First placement, so the tab shows at once instead of on the next Tick.
        Place();
    }

    static string TabTitle() => T("亲自上场", "FM-FC");

    // Apply the system language (switches once the game's font bundle is up).
    static void Restyle()
    {
        try
        {
            if (_tab != null)
            {
                _tab.text = TabTitle();
                UiBridge.UseFont(_tab);
            }
            if (_page != null) UiBridge.UseFont(_page);
            if (_active) Render();
            else _body?.Clear();
        }
        catch (Exception ex) { LogOnce("restyle: " + ex.Message); }
    }

    // Mouse wheel over our page: move the vertical scroller ourselves.
    static void OnWheel(WheelEvent e)
    {
        // Scroll step is delta.y × 20, capped at ±400, and the result is clamped to the scroller's
        // range. A delta of 3 moves by 60; a delta of 30 gives 600, which is cut to 400.
        try
        {
            if (_scroll != null)
            {
                var sc = _scroll.verticalScroller;
                sc.value = Mathf.Clamp(sc.value + Mathf.Clamp(e.delta.y * 20f, -400f, 400f),
                                       sc.lowValue, sc.highValue);
            }
        }
        catch (Exception ex) { LogOnce("wheel: " + ex.Message); }
        // Stops the event even after an error, so the ScrollView and the game do not also react to
        // the same wheel turn.
        e.StopImmediatePropagation();
    }

    static void Place()
    {
        try
        {
            // Every overlay position is world bounds minus the host's world origin, because the
            // overlays are absolutely positioned children of the host.
            var hostBounds = _host.worldBound;
            var tbBounds = _tabButtons.worldBound;
            var contentBounds = _content.worldBound;

            // The FMLLM tab, when present, sits in this same document; ours goes
            // after it.
            var llm = Find(_host, LlmTabName, 2);
            float llmRight = float.NaN;
            float llmWidth = float.NaN;
            if (llm != null && Alive(llm))
            {
                var b = llm.worldBound;
                llmRight = b.xMax;
                llmWidth = b.width;
                HookLlmTab(llm);
            }

            // SettingsLogic.TabLeft picks the x offset from the end of the game tab bar and, when
            // present, the FMLLM tab's right edge and width.
            _tab.style.left = new StyleLength(SettingsLogic.TabLeft(
                tbBounds.xMax, hostBounds.x, llmRight, llmWidth));
            _tab.style.top = new StyleLength(tbBounds.y - hostBounds.y);
            _tab.style.height = new StyleLength(tbBounds.height);

            // The page is laid exactly over the game's TabsContent rectangle.
            _page.style.left = new StyleLength(contentBounds.x - hostBounds.x);
            _page.style.top = new StyleLength(contentBounds.y - hostBounds.y);
            _page.style.width = new StyleLength(contentBounds.width);
            _page.style.height = new StyleLength(contentBounds.height);

            PlaceCover(llm, hostBounds);
        }
        catch { }
    }

    // While ours is open the FMLLM tab may still look selected; lay a plain
    // copy of its text over it.
    static void PlaceCover(VisualElement llm, Rect hb)
    {
        // Without a cover, for example after Forget, there is nothing to place.
        if (_cover == null) return;

        bool cover = false;
        try
        {
            // The cover shows only while our page is open, the FMLLM tab is attached, it is more
            // than 1 px in each direction, and SettingsLogic.LooksSelected judges its bottom
            // border as the selected look.
            if (_active && llm != null && Alive(llm))
            {
                var b = llm.worldBound;
                var rs = llm.resolvedStyle;
                // Selected look: judged from its bottom border.
                cover = b.width > 1 && b.height > 1
                        && SettingsLogic.LooksSelected(rs.borderBottomColor.a, rs.borderBottomWidth);
                if (cover)
                {
                    _cover.style.left = new StyleLength(b.x - hb.x);
                    _cover.style.top = new StyleLength(b.y - hb.y);
                    _cover.style.width = new StyleLength(b.width);
                    _cover.style.height = new StyleLength(b.height);

                    var s = CoverText(llm);
                    // Text is written only when it changes, to avoid needless relayouts on every
                    // 0.3 s pass.
                    if (_cover.text != s) _cover.text = s;

                    // copy the tab's own text size when available
                    var fontSize = rs.fontSize;
                    if (fontSize > 6) _cover.style.fontSize = new StyleLength(fontSize);
                }
            }
        }
        catch (Exception ex) { LogOnce("cover: " + ex.Message); cover = false; }

        var want = cover ? DisplayStyle.Flex : DisplayStyle.None;
        // Display is written when it changes, and always when hiding; a cover that stays visible
        // is brought to the front on each pass so it remains above the FMLLM tab.
        if (_cover.style.display.value != want || !cover) _cover.style.display = want;
        if (cover) _cover.BringToFront();
    }

    /// <summary>
    /// A Button's own text is used first; otherwise the first text element with non-empty text
    /// within Descendants depth 3. Any failure gives an empty cover.
    /// </summary>
    static string CoverText(VisualElement llm)
    {
        try
        {
            var button = llm.TryCast<Button>();
            if (button != null && !string.IsNullOrEmpty(button.text))
                return button.text;

            foreach (var descendant in Descendants(llm, 3))
            {
                var label = descendant.TryCast<TextElement>();
                if (label != null && !string.IsNullOrEmpty(label.text)) return label.text;
            }
        }
        catch { }
        return "";
    }

    // Clicking the FMLLM tab closes ours; hooked once per element.
    static void HookLlmTab(VisualElement llm)
    {
        try
        {
            // Place calls this on every pass; the pointer check keeps one element from collecting
            // a handler each time.
            if (llm.Pointer == _llmHooked) return;
            _llmHooked = llm.Pointer;
            llm.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(
                (Action<PointerDownEvent>)((_) => { if (_active) Deactivate(); })),
                TrickleDown.TrickleDown);
        }
        catch (Exception ex) { LogOnce("hook FM LLM tab: " + ex.Message); }
    }

    // --------------------------------------------------------- open / close

    static void Activate()
    {
        try
        {
            // Does nothing before injection. A second click while already open skips the setup and
            // only redraws the page.
            if (_tab == null) return;
            if (!_active)
            {
                ClearMsg();
                _active = true;

                // Release the game's selection.
                _gameActiveBtn = null;
                // Every game tab loses ActiveClass; only the last one found is remembered to be
                // restored.
                foreach (var b in GameTabs())
                    if (b.ClassListContains(ActiveClass))
                    {
                        _gameActiveBtn = b;
                        b.RemoveFromClassList(ActiveClass);
                    }

                // Hide the game's page content under ours so it doesn't bleed through.
                _weHidContent = _content.resolvedStyle.visibility == Visibility.Visible;
                if (_weHidContent) _content.style.visibility = new StyleEnum<Visibility>(Visibility.Hidden);

                _page.style.display = DisplayStyle.Flex;
                _page.BringToFront();

                _tab.style.color = new StyleColor(_txtOn);
                _tab.style.borderBottomColor = new StyleColor(Accent);
                Place(); // the game can restyle its tabs between opens
            }
            // Redraws even when the page was already open, so clicking our tab again refreshes it.
            Render();
            UpdateLive();
        }
        catch (Exception ex) { LogOnce("open: " + ex.Message); }
    }

    static void Deactivate()
    {
        // Set before anything that can throw, so the page counts as closed even if the restore
        // below fails part way.
        _active = false;
        TypingBlock.Off();
        try
        {
            // Restore the game's selection unless one of its own tabs already took it.
            if (_gameActiveBtn != null && Alive(_gameActiveBtn)
                && !GameTabs().Any(b => b.ClassListContains(ActiveClass)))
                _gameActiveBtn.AddToClassList(ActiveClass);
            _gameActiveBtn = null;

            // StyleKeyword.Null removes our inline visibility, so the game's own stylesheet
            // decides again.
            if (_weHidContent) _content.style.visibility = new StyleEnum<Visibility>(StyleKeyword.Null);
            _weHidContent = false;

            _page.style.display = DisplayStyle.None;
            _tab.style.color = new StyleColor(_txtOff);
            _tab.style.borderBottomColor = new StyleColor(new Color(0, 0, 0, 0));
            if (_cover != null) _cover.style.display = DisplayStyle.None;
            // a message straggling past the close shows up wherever we open next
            ClearMsg();
        }
        catch (Exception ex) { LogOnce("close: " + ex.Message); }
    }

    // ------------------------------------------------------------ UI helpers

    static Label MakeLabel(string text, float size, Color color)
    {
        // Shared label factory: size, colour and the game's font.
        var l = new Label(text);
        l.style.fontSize = new StyleLength(size);
        l.style.color = new StyleColor(color);
        UiBridge.UseFont(l);
        return l;
    }

    static Button SmallButton(string text, Action onClick)
    {
        // Wraps the click so an exception is logged once and shown on the status line instead of
        // escaping into the game's event dispatch.
        var b = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)(() =>
        {
            try { onClick(); }
            catch (Exception ex) { LogOnce("button: " + ex.Message); Say("出错了（见日志）", "Error (see the log)", false); }
        })));
        b.text = text;
        b.style.fontSize = new StyleLength(13f);
        b.style.color = new StyleColor(Color.white);
        b.style.backgroundColor = new StyleColor(new Color(0.22f, 0.25f, 0.31f, 1f));
        b.style.borderRightWidth = b.style.borderLeftWidth =
            b.style.borderBottomWidth = b.style.borderTopWidth = new StyleFloat(0);
        b.style.borderBottomRightRadius = b.style.borderBottomLeftRadius =
            b.style.borderTopRightRadius = b.style.borderTopLeftRadius = new StyleLength(3f);
        b.style.paddingLeft = b.style.paddingRight = new StyleLength(9f);
        b.style.paddingTop = b.style.paddingBottom = new StyleLength(1f);
        b.style.marginLeft = new StyleLength(6f);
        b.style.marginTop = b.style.marginRight = b.style.marginBottom = new StyleLength(0);
        b.style.minHeight = new StyleLength(22f);
        UiBridge.UseFont(b);
        return b;
    }

    // One block on the current page: 常用 / 我的球队 / 手输比分 / …
    static void Section(string title)
    {
        // Top margin is 2 for the first child of the current container and 14 otherwise, so a page
        // does not start with a gap.
        var l = MakeLabel(title, 15f, Color.white);
        l.style.marginTop = new StyleLength(Cur.childCount == 0 ? 2 : 14);
        l.style.marginBottom = new StyleLength(4);
        l.style.borderBottomWidth = new StyleFloat(1);
        l.style.borderBottomColor = new StyleColor(new Color(1, 1, 1, 0.12f));
        l.style.paddingBottom = new StyleLength(2);
        Cur.Add(l);
    }

    // A setting: title on the left, controls from the returned row on the right.
    static VisualElement Row(string title, string hint, Color? titleColor = null)
    {
        // Adds the row to Cur and returns the right-hand container for the caller's controls; a
        // non-empty hint becomes a note under the row.
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.minHeight = new StyleLength(25);

        var l = MakeLabel(title, 13f, titleColor ?? Text);
        l.style.flexGrow = new StyleFloat(1);
        l.style.flexShrink = new StyleFloat(1);
        l.style.whiteSpace = WhiteSpace.Normal;
        row.Add(l);

        var right = new VisualElement();
        right.style.flexDirection = FlexDirection.Row;
        right.style.alignItems = Align.Center;
        right.style.flexShrink = new StyleFloat(0);
        row.Add(right);

        Cur.Add(row);
        if (!string.IsNullOrEmpty(hint)) Note(hint);
        return right;
    }

    static void Note(string text)
    {
        // Dim, wrapping note added to the current container.
        var l = MakeLabel(text, 12f, Dim);
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginBottom = new StyleLength(2);
        Cur.Add(l);
    }

    // Status line; SettingsLogic decides how long a message stays.
    static void Say(string zh, string en, bool ok)
    {
        // Does nothing before Build. Good messages are green and bad ones warm, and
        // SettingsLogic.MessageSeconds sets how long each kind stays.
        if (_msg == null) return;
        _msg.text = T(zh, en);
        _msg.style.color = new StyleColor(ok ? Green : Warm);
        _msgUntil = Time.realtimeSinceStartup + SettingsLogic.MessageSeconds(ok);
    }

    static void ClearMsg()
    {
        // Resets the expiry; the text is written only when it is not already empty.
        _msgUntil = 0;
        try
        {
            if (_msg != null && _msg.text.Length > 0) _msg.text = "";
        }
        catch { }
    }

    // ------------------------------------------------------------------ pages

    static void Render()
    {
        // Full rebuild of the body. PagesReset drops the Dyn actions and element references of the
        // old page, so later state polls do not write to detached labels; _cur null sends new rows
        // to _body.
        if (_body == null) return;
        _body.Clear();
        _cur = null;
        PagesReset();
        StyleSubTabs();
        switch (_sub)
        {
            case Sub.Team: RenderTeam(); break;
            case Sub.Score: RenderScore(); break;
            case Sub.Export: RenderExport(); break;
            case Sub.Last: RenderLast(); break;
            case Sub.Status: RenderStatus(); break;
            default: RenderGeneral(); break;
        }
    }

    static void RenderGeneral()
    {
        // Options are read from disk on every render, so the page shows what is stored rather than
        // what was last clicked.
        var opts = SettingsLogic.ParseOptions(ReadOptionsText());

        Section(T("版本", "Version"));
        // Shown in the version row next to the installed tools' version.
        string pluginVersion = "0.3.1";
        var installed = SettingsLogic.ReadInstalledVersion(Path.Combine(AppDir, "VERSION.txt"));
        bool dev = SettingsLogic.IsDevDir && Directory.Exists(AppDir);
        // Fallback text when VERSION.txt gives nothing: a dev folder says so; an existing folder
        // means the file could not be read; otherwise the tools are not installed.
        if (installed == null)
            installed = dev ? T("开发环境（无 VERSION.txt）", "dev folder (no VERSION.txt)")
                      : Directory.Exists(AppDir) ? T("读不到", "unreadable") : T("未安装", "not installed");
        Row(T("插件版本 " + pluginVersion + "\u3000·\u3000已装工具版本 " + installed,
              "Plugin " + pluginVersion + " / installed tools " + installed),
            T("「检查更新」会新开一个窗口，只查有没有新版（不替换文件）。真要更新：先退出 FM27、FC 27 和 Live Editor 启动器，再双击 %LOCALAPPDATA%\\FMFC\\检查更新.bat。",
              "Opens a window that only checks for a new version (nothing is replaced). To update: quit FM27, FC 27 and the Live Editor launcher first, then run FMFC\\检查更新.bat."))
            .Add(SmallButton(T("检查更新", "Check for updates"), CheckUpdate));
        Row(T("下载页 " + SiteUrl, "Download page " + SiteUrl),
            T("最新版本、更新说明、安装和使用步骤、常见问题。", "Latest version, release notes, install steps and FAQ."))
            .Add(SmallButton(T("打开下载页", "Open"), () => OpenUrl(SiteUrl)));

        Section(T("反馈问题", "Report a problem"));
        Row(T("把遇到的问题发给作者", "Send a problem to the author"),
            T("只发给作者本人，可以附日志和截图（已去掉用户名和密钥）。后台程序在跑就直接弹出反馈窗口，没在跑就帮你打开「反馈问题.bat」。",
              "Goes to the author only; logs and screenshots can be attached (user name and keys removed)."))
            .Add(SmallButton(T("反馈", "Feedback"), Feedback));
        Row(T("网页反馈 " + FeedbackUrl, "Feedback page " + FeedbackUrl),
            T("游戏外也能用：在网页上写问题、附截图和日志文件；还可以看公开反馈帖和作者回复。",
              "Write a report on the web, attach screenshots and logs, and read public reports and replies."))
            .Add(SmallButton(T("打开反馈页", "Open"), () => OpenUrl(FeedbackUrl)));

        Section(T("每场设置", "Per-match settings"));
        // One row per flag. btn is declared as null first so the click closure can pass its own
        // button to Toggle, which restyles it.
        foreach (var (key, title, hint) in SettingsLogic.Flags)
        {
            var right = Row(T(title, key), T(hint, ""));
            Button btn = null;
            btn = SmallButton("", () => Toggle(btn, key, title));
            StyleToggle(btn, SettingsLogic.FlagOn(opts, key));
            right.Add(btn);
        }
        ControllerRow(opts);
        // null means no rules have been remembered yet, and the note says so.
        var rules = SettingsLogic.RulesText(opts);
        Note(rules != null
            ? T("现在记住的比赛规则：" + rules + "（在「本场比赛设置」窗口里改）", "Remembered match rules: " + rules)
            : T("还没有记住的比赛规则（在「本场比赛设置」窗口里点开始后会记住）。", "No remembered match rules yet."));
        Note(T("改动写进 " + OptionsPath + "，从下一场比赛起生效。", "Saved to " + OptionsPath + "; applies from the next match."));
        AutoSkipRow();

        Section(T("插件网页（备用 / 调试）", "Plugin page (backup / debugging)"));
        // Row title is the local address with Web.Port, the same address OpenWeb opens.
        Row($"http://127.0.0.1:{Web.Port}/",
            T("上面几个小标签已经有网页的全部功能，正常用不着打开网页；网页留作备用和调试，只在本机能打开。",
              "The tabs above have everything the page has; the local page stays for backup and debugging."))
            .Add(SmallButton(T("用浏览器打开", "Open in browser"), OpenWeb));
    }

    /// <summary>
    /// null when the file is missing or cannot be read; ParseOptions is handed that null.
    /// </summary>
    static string ReadOptionsText()
    {
        try
        {
            var path = OptionsPath;
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
        catch { return null; }
    }

    static void StyleToggle(Button b, bool on)
    {
        // Sets the text, minimum width and colour together, so a flag button always shows its
        // state.
        b.text = on ? T("开", "On") : T("关", "Off");
        b.style.minWidth = new StyleLength(40);
        b.style.backgroundColor = new StyleColor(on ? new Color(0.17f, 0.52f, 0.32f, 1f)
                                                    : new Color(0.3f, 0.32f, 0.36f, 1f));
    }

    static void Toggle(Button b, string key, string title)
    {
        // The current value comes from disk, not from the button, so a button that shows the wrong
        // state still flips what is stored. The file is read back after saving, and the message is
        // green only if the stored value is the one intended: was off, saved on, read on gives
        // green.
        bool was = SettingsLogic.FlagOn(SettingsLogic.ParseOptions(ReadOptionsText()), key);
        var err = SettingsLogic.SaveFlag(OptionsPath, key, !was);
        if (err != null)
        {
            Say("没能写 options.json（见日志）", "Could not write options.json (see the log)", false);
            LogOnce("toggle write: " + err);
            return;
        }
        bool now = SettingsLogic.FlagOn(SettingsLogic.ParseOptions(ReadOptionsText()), key);
        StyleToggle(b, now);
        Say($"已保存 {DateTime.Now:HH:mm:ss}：{title} → {(now ? "开" : "关")}（从下一场起生效）",
            $"Saved {DateTime.Now:HH:mm:ss}: {key} = {(now ? "on" : "off")} (from the next match)", now == !was);
        Plugin.L.LogInfo($"FmFc settings tab: options.json {key} = {now}");
    }

    static void ControllerRow(JsonObject opts)
    {
        // Cleared on each render so StyleController only touches buttons that are on screen now.
        _ctrlBtns.Clear();
        var right = Row(T("控制方式", "Controls"),
            T("自动＝选边页上你动了手柄就按手柄流程（赛前界面由你用手柄按开始比赛），没动就自动用键盘开赛；键鼠＝始终自动开赛，不等手柄；手柄＝选边页等你用手柄选边（最多 90 秒），赛前界面由你用手柄按开始比赛。",
              "Auto: if you touch the gamepad on the side-select screen, you start the match with it; otherwise the keyboard starts it. Keyboard: always start automatically. Gamepad: wait (up to 90 s) for you to pick a side and start with the gamepad."));
        foreach (var (value, title, en) in SettingsLogic.Controllers)
        {
            var b = SmallButton(T(title, en), () => SetController(value, title));
            b.name = "fmfc-ctrl-" + value;
            right.Add(b);
            _ctrlBtns.Add((value, b));
        }
        // Highlights whichever stored value matches; if none matches, every button stays grey.
        StyleController(SettingsLogic.ControllerOf(opts));
    }

    static void StyleController(string cur)
    {
        // The button whose value equals cur is green and all others grey.
        foreach (var (value, b) in _ctrlBtns)
        {
            bool on = value == cur;
            b.style.minWidth = new StyleLength(44);
            b.style.backgroundColor = new StyleColor(on ? new Color(0.17f, 0.52f, 0.32f, 1f)
                                                        : new Color(0.3f, 0.32f, 0.36f, 1f));
        }
    }

    static void SetController(string value, string title)
    {
        // Same pattern as Toggle: write, read the file back, colour from what was read, and a
        // green message only if the stored value is the one chosen.
        var err = SettingsLogic.SaveController(OptionsPath, value);
        if (err != null)
        {
            Say("没能写 options.json（见日志）", "Could not write options.json (see the log)", false);
            LogOnce("controller write: " + err);
            return;
        }
        var now = SettingsLogic.ControllerOf(SettingsLogic.ParseOptions(ReadOptionsText()));
        StyleController(now);
        Say($"已保存 {DateTime.Now:HH:mm:ss}：控制方式 → {title}（从下一场起生效）",
            $"Saved {DateTime.Now:HH:mm:ss}: controller = {now} (from the next match)", now == value);
        Plugin.L.LogInfo($"FmFc settings tab: options.json controller = {now}");
    }

    // Opens a .bat in its own console window.
    static void StartBat(string bat, string args)
    {
        // cmd /c start gives the .bat its own titled console; CreateNoWindow hides only the
        // cmd.exe launcher. TrimEnd drops the trailing space when args is empty.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = ("/c start \"FM-FC\" \"" + bat + "\" " + args).TrimEnd(),
            WorkingDirectory = Path.GetDirectoryName(bat),
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    static void CheckUpdate()
    {
        // A missing .bat in a dev folder and a missing .bat in an install get different messages;
        // only an existing file is started, with --check.
        var bat = Path.Combine(AppDir, "检查更新.bat");
        if (!File.Exists(bat) && SettingsLogic.IsDevDir)
        {
            Say("开发环境：没有 .bat（" + AppDir + "）", "Dev folder: no .bat (" + AppDir + ")", false);
            return;
        }
        if (!File.Exists(bat))
        {
            Say("找不到「检查更新.bat」：这份不是用安装包装的？到安装包里双击它。",
                "检查更新.bat not found: not an installed copy?", false);
            return;
        }
        StartBat(bat, "--check");
        Plugin.L.LogInfo("FmFc settings tab: update check window opened");
        Say("已打开检查窗口（只查版本）。要更新：先退出 FM27、FC 27 和 Live Editor，再双击 检查更新.bat。",
            "Opened the check window (version check only). To update, quit FM27 / FC 27 / Live Editor first.", true);
    }

    static void Feedback()
    {
        // FeedbackCore reports whether the request reached the background program and gives the
        // .bat path. The fallbacks after it are: start the .bat, then a dev-folder message, then a
        // not-found message.
        var (requested, bat) = Web.FeedbackCore();
        if (requested)
        {
            Say("已请求打开反馈窗口：后台程序几秒内会弹出（要是没弹，再点一次）。",
                "Feedback window requested; it opens within a few seconds.", true);
            return;
        }
        if (File.Exists(bat))
        {
            StartBat(bat, "");
            Plugin.L.LogInfo("FmFc settings tab: feedback .bat started (no watcher heartbeat)");
            Say("后台程序没在运行，已直接打开「反馈问题.bat」窗口。",
                "The background watcher isn't running; opened 反馈问题.bat directly.", true);
            return;
        }
        if (SettingsLogic.IsDevDir)
        {
            Say("开发环境：没有 .bat，后台程序也没在运行（" + AppDir + "）",
                "Dev folder: no .bat and no watcher running (" + AppDir + ")", false);
            return;
        }
        Say("后台程序没在运行，也找不到「反馈问题.bat」（%LOCALAPPDATA%\\FMFC）：到安装包里双击它。",
            "No watcher running and 反馈问题.bat not found.", false);
    }

    static void OpenUrl(string url)
    {
        // UseShellExecute hands the address to the system's default browser; an exception from
        // Process.Start goes up to the SmallButton wrapper.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        Plugin.L.LogInfo("FmFc settings tab: opened " + url);
        Say("已用默认浏览器打开。", "Opened in the default browser.", true);
    }

    static void OpenWeb()
    {
        Process.Start(new ProcessStartInfo($"http://127.0.0.1:{Web.Port}/") { UseShellExecute = true });
        Say("已用默认浏览器打开。", "Opened in the default browser.", true);
    }

    // Bottom line: whether the background watcher runs, and the match plan.
    static void UpdateLive()
    {
        // The watcher counts as running by the last write time of a heartbeat file under the user
        // profile; a missing file gives null, and SettingsLogic.WatcherAlive decides from that.
        // Only the Chinese text includes the match plan.
        if (_live == null) return;
        try
        {
            var beat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    ".fmfc", "watcher_heartbeat");
            DateTime? last = File.Exists(beat) ? File.GetLastWriteTimeUtc(beat) : null;
            bool alive = SettingsLogic.WatcherAlive(last, DateTime.UtcNow);
            _live.text = T("后台程序（watcher）：" + (alive ? "在运行" : "没在运行")
                           + "\u3000·\u3000比赛计划：" + Web.PlanBrief(),
                           "Watcher: " + (alive ? "running" : "not running"));
            _live.style.color = new StyleColor(alive ? Green : Dim);
        }
        catch (Exception ex) { LogOnce("live: " + ex.Message); }
    }

    /// <summary>
    /// Target of Section, Row, Note and HRow: a sub-container while one is set, else the page body.
    /// </summary>
    static VisualElement Cur => _cur ?? _body;

    // ---------------------------------------------------------- background work

    // Runs an /api call on a worker thread and hands the data to the game thread
    // (visual elements must not be touched off it).
    static void Bg(string method, string path, string body,
                   Action<JsonElement?, string> then, Dictionary<string, string> q = null)
    {
        // Web.Call and Unwrap run on a pool thread; only the queued callback, run later by
        // DrainResults on the game thread, may touch elements.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            string err;
            var json = Web.Call(method, path, q, body);
            var data = PagesLogic.Unwrap(json, out err);
            Results.Enqueue(() => then(data, err));
        });
    }

    /// <summary>
    /// Thread-safe hand-off from pool threads, and from Post callers, to the game thread.
    /// </summary>
    static readonly ConcurrentQueue<Action> Results = new();

    // Runs work on the game thread with the next Tick.
    internal static void Post(Action work) => Results.Enqueue(work);

    static void DrainResults()
    {
        // At most 20 actions per Tick, to bound the work done in one frame; the rest wait. An
        // exception in one action is logged once and does not stop the others.
        for (int i = 0; i < 20 && Results.TryDequeue(out var a); i++)
        {
            try { a(); }
            catch (Exception ex) { LogOnce("result: " + ex.Message); }
        }
    }

    // State refresh for the tabs (2 s while a tab is open).
    static void FetchState()
    {
        // The busy flag is cleared in the callback whatever the result; a null reply leaves the
        // previous _state in place.
        if (_stateBusy) return;
        _stateBusy = true;
        Bg("GET", "/api/state", null, (d, e) =>
        {
            _stateBusy = false;
            if (d == null) return;
            OnState(d.Value);
        });
    }

    static void OnState(JsonElement s)
    {
        // Stored even while the page is closed, so the next Render draws from the latest state.
        _state = s;
        if (_body == null || !_active) return;
        // Runs over a copy, so an action that changes Dyn does not break the loop.
        foreach (var act in Dyn.ToList())
        {
            try { act(); } catch (Exception ex) { LogOnce("dyn: " + ex.Message); }
        }
        // Last-match page redraws only when the raw analys JSON differs from what it was drawn
        // from; Status updates its labels in place; Score checks whether the squad needs
        // reloading.
        if (_sub == Sub.Last)
        {
            // only redraw when the last-match record changed (else typed input yanks)
            if (PagesLogic.P(s, "analys").GetRawText() != _lastRaw) Render();
        }
        else if (_sub == Sub.Status)
        {
            UpdateStatusLines();
        }
        else if (_sub == Sub.Score)
            CheckRosterKey();
    }

    // Called from Tick on the game thread: state poll and field polling.
    static void PagesTick(float now)
    {
        // State is polled every 2 s and the text fields on every pass.
        if (now >= _nextState) { _nextState = now + 2f; FetchState(); }
        PollFields(now);
        // Lose focus (click away) -> release the input block so no other panel
        // is left without keys.
        if (TypingBlock.Active && !OurFieldFocused()) TypingBlock.Off();
    }

    static bool OurFieldFocused()
    {
        try
        {
            // Focus may sit on an inner element of a TextField, so up to six ancestors are checked
            // for the name that Field gives its fields.
            var f = _page?.focusController?.focusedElement?.TryCast<VisualElement>();
            for (int i = 0; f != null && i < 6; i++, f = f.parent)
                if (f.name == "fmfc-field") return true;
        }
        catch { }
        return false;
    }

    // ------------------------------------------------------------ sub-tabs

    // Dynamic labels refreshed on every /api/state.
    static readonly List<Action> Dyn = new();

    static void PagesReset()
    {
        // Also empties _statusLabels, so UpdateStatusLines builds new labels after a full Render.
        Dyn.Clear();
        _expOut = null;
        _pickBox = null;
        _foundBox = null;
        _teamListBox = null;
        _searchField = _teamField = null;
        _statusLabels.Clear();
    }

    static string SubTitle(Sub s) => s switch
    {
        Sub.Team => T("我的球队", "My club"),
        Sub.Score => T("手输比分", "Enter score"),
        Sub.Export => T("本场导出", "Export"),
        Sub.Last => T("上一场", "Last match"),
        Sub.Status => T("状态", "Status"),
        _ => T("常用", "General"),
    };

    static VisualElement BuildSubTabs()
    {
        // Built once per Build; the row sits above the scroll view and is restyled, not rebuilt,
        // when the page or language changes.
        SubButtons.Clear();
        _subRow = new VisualElement();
        _subRow.style.flexDirection = FlexDirection.Row;
        _subRow.style.flexWrap = Wrap.Wrap;
        _subRow.style.flexShrink = new StyleFloat(0);
        _subRow.style.marginBottom = new StyleLength(8);
        _subRow.style.borderBottomWidth = new StyleFloat(1);
        _subRow.style.borderBottomColor = new StyleColor(new Color(1, 1, 1, 0.1f));

        // foreach gives each iteration its own sub, so each button's closure opens its own page.
        foreach (Sub sub in Enum.GetValues(typeof(Sub)))
        {
            var b = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)(() =>
                GoSub(sub))));
            b.text = SubTitle(sub);
            // Kill the generic button chrome; the active one gets an underline.
            b.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0));
            b.style.borderLeftWidth = b.style.borderRightWidth =
                b.style.borderTopWidth = new StyleFloat(0);
            b.style.borderBottomWidth = new StyleFloat(2);
            b.style.fontSize = new StyleLength(13f);
            b.style.paddingLeft = b.style.paddingRight = new StyleLength(10);
            b.style.paddingTop = b.style.paddingBottom = new StyleLength(3);
            b.style.marginLeft = b.style.marginTop = b.style.marginBottom = new StyleLength(0);
            b.style.marginRight = new StyleLength(2);
            UiBridge.UseFont(b);
            SubButtons[sub] = b;
            _subRow.Add(b);
        }
        StyleSubTabs();
        return _subRow;
    }

    static void StyleSubTabs()
    {
        foreach (var kv in SubButtons)
        {
            try
            {
                bool on = kv.Key == _sub;
                // Titles are reset on every call so the row follows a language switch.
                kv.Value.text = SubTitle(kv.Key); // refresh on language switch
                kv.Value.style.color = new StyleColor(on ? _txtOn : _txtOff);
                kv.Value.style.borderBottomColor = new StyleColor(on ? Accent
                    : new Color(0, 0, 0, 0));
                UiBridge.UseFont(kv.Value);
            }
            catch { }
        }
    }

    static void GoSub(Sub s)
    {
        try
        {
            // Order matters: unblock keys, switch page, clear the old message, redraw, scroll to
            // the top, then fetch state at once instead of waiting for the 2 s poll.
            TypingBlock.Off(); // switching pages leaves any editing field
            _sub = s;
            ClearMsg(); // an old 已保存 (SAVED) / 已挂上比分 line shouldn't ride on
            Render();
            try { _scroll.verticalScroller.value = 0; } catch { }
            FetchState();
            // Teams load only the first time they are needed; the Score page always reloads the
            // squad.
            if ((s == Sub.Team || s == Sub.Export) && _teams == null)
                LoadTeams();
            if (s == Sub.Score)
            { LoadRoster(); }
        }
        catch (Exception ex) { LogOnce("sub tab: " + ex.Message); }
    }

    static Color ToneColor(PagesLogic.Tone t) => t switch
    {
        PagesLogic.Tone.Ok => Green,
        PagesLogic.Tone.Bad => new Color(1f, 0.45f, 0.45f),
        PagesLogic.Tone.Warn => Warm,
        PagesLogic.Tone.Dim => Dim,
        _ => Text,
    };

    /// <summary>
    /// Wrapping row; without into it is added to Cur.
    /// </summary>
    static VisualElement HRow(VisualElement into = null)
    {
        var r = new VisualElement();
        r.style.flexDirection = FlexDirection.Row;
        r.style.alignItems = Align.Center;
        r.style.flexWrap = Wrap.Wrap;
        r.style.minHeight = new StyleLength(26);
        (into ?? Cur).Add(r);
        return r;
    }

    static Label Txt(VisualElement into, string text, float size = 13f, Color? c = null)
    {
        var l = MakeLabel(text, size, c ?? Text);
        l.style.whiteSpace = WhiteSpace.Normal;
        into.Add(l);
        return l;
    }

    /// <summary>
    /// The key column is 96 wide, or 0 for an empty key so the value takes the whole row; the tuple
    /// is returned for SetLine to update in place.
    /// </summary>
    static (Label k, Label v) KvLine(VisualElement into, PagesLogic.Line ln)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginBottom = new StyleLength(3);
        var k = MakeLabel(ln.Key, 12.5f, Dim);
        k.style.width = new StyleLength(ln.Key.Length == 0 ? 0 : 96);
        k.style.flexShrink = new StyleFloat(0);
        var v = MakeLabel(ln.Text, 12.5f, ToneColor(ln.Tone));
        v.style.whiteSpace = WhiteSpace.Normal;
        v.style.flexGrow = new StyleFloat(1);
        v.style.flexShrink = new StyleFloat(1);
        row.Add(k);
        row.Add(v);
        into.Add(row);
        return (k, v);
    }

    static void SetLine((Label k, Label v) kv, PagesLogic.Line ln)
    {
        // Labels are written only when their text changes; the colour is always reset from the
        // tone.
        if (kv.k.text != ln.Key)
        {
            kv.k.text = ln.Key;
            kv.k.style.width = new StyleLength(ln.Key.Length == 0 ? 0 : 96);
        }
        if (kv.v.text != ln.Text) kv.v.text = ln.Text;
        kv.v.style.color = new StyleColor(ToneColor(ln.Tone));
    }

    static Button Btn(VisualElement into, string text, Action onClick, bool primary = false)
    {
        var b = SmallButton(text, onClick);
        // Primary buttons take the Accent colour.
        if (primary) b.style.backgroundColor = new StyleColor(Accent);
        b.style.marginTop = new StyleLength(2);
        b.style.marginBottom = new StyleLength(2);
        into.Add(b);
        return b;
    }

    static void Enable(Button b, bool on)
    {
        try
        {
            // Disabled buttons are also dimmed to 45 % opacity so the state shows.
            b.SetEnabled(on);
            b.style.opacity = new StyleFloat(on ? 1f : 0.45f);
        }
        catch { }
    }

    // A styled live text field; while it has focus the game's keys are blocked.
    static TextField Field(VisualElement into, string value, float width, int maxLength)
    {
        // The name fmfc-field is what OurFieldFocused looks for; focus in and out turn the game's
        // key block on and off.
        var t = new TextField { name = "fmfc-field" };
        // maxLength is set in a try, and a failure leaves the field without a limit.
        try { t.maxLength = maxLength; } catch { }
        t.value = value ?? "";
        t.style.width = new StyleLength(width);
        t.style.marginLeft = t.style.marginRight = new StyleLength(4);
        try
        {
            var ti = t.textInput;
            ti.style.backgroundColor = new StyleColor(new Color(0.16f, 0.17f, 0.21f, 1f));
            ti.style.color = new StyleColor(Color.white);
            ti.style.fontSize = new StyleLength(13f);
            ti.style.minHeight = new StyleLength(24);
            ti.style.borderLeftWidth = ti.style.borderRightWidth =
                ti.style.borderTopWidth = ti.style.borderBottomWidth = new StyleFloat(1);
            var grey = new StyleColor(new Color(1, 1, 1, 0.16f));
            ti.style.borderLeftColor = ti.style.borderRightColor =
                ti.style.borderTopColor = ti.style.borderBottomColor = grey;
            UiBridge.UseFont(ti);
        }
        catch (Exception ex) { LogOnce("field style: " + ex.Message); }
        UiBridge.UseFont(t);
        // block the game's keys while this field has focus
        t.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<FocusInEvent>>(
            (Action<FocusInEvent>)((_) => TypingBlock.On())), TrickleDown.TrickleDown);
        t.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<FocusOutEvent>>(
            (Action<FocusOutEvent>)((_) => TypingBlock.Off())), TrickleDown.TrickleDown);
        // Typed keys must not reach the game's own shortcuts: renew the block and
        // stop the key event on its way up.
        t.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<KeyDownEvent>>(
            (Action<KeyDownEvent>)(e =>
            {
                TypingBlock.Refresh();
                e.StopPropagation();
            })), TrickleDown.NoTrickleDown);
        into.Add(t);
        return t;
    }

    static string FieldValue(TextField tf)
    {
        // Empty string for a null field or any failure, so the pollers can compare without checks.
        try { return tf?.value ?? ""; }
        catch { return ""; }
    }

    // 比分 stepper: − [n] + and −10 / +10 for the minute.
    static Label Stepper(VisualElement into, string text, Action<int> step, bool big)
    {
        // big adds the −10 and +10 buttons. Callers redraw through Render, so the returned label
        // is only the initial display.
        if (big) Btn(into, "−10", () => step(-10));
        Btn(into, "−", () => step(-1));
        var l = MakeLabel(text, 13f, Color.white);
        l.style.minWidth = new StyleLength(34);
        l.style.unityTextAlign = TextAnchor.MiddleCenter;
        l.style.marginLeft = new StyleLength(6);
        into.Add(l);
        Btn(into, "+", () => step(1));
        if (big) Btn(into, "+10", () => step(10));
        return l;
    }

    // Called from PagesTick on the game thread.
    static void PollFields(float now)
    {
        // Fields are polled instead of using change events. The team filter applies at once; the
        // player search is debounced, with each change pushing _searchAt 0.4 s ahead. Typing at
        // 10.0 s and again at 10.2 s runs one search at the first poll at or after 10.6 s, with
        // the later text.
        try
        {
            // 我的球队: filter changes refill the list
            if (_teamField != null)
            {
                var cur = FieldValue(_teamField);
                if (cur != _teamFilter) { _teamFilter = cur; FillTeamList(); }
            }
            // 选球员: search text -> debounced search
            if (_searchField != null)
            {
                var cur = FieldValue(_searchField).Trim();
                if (cur != _searchText) { _searchText = cur; _searchAt = now + 0.4f; }
                if (_searchAt > 0 && now >= _searchAt)
                {
                    _searchAt = 0;
                    RunSearch(cur);
                }
            }
        }
        catch (Exception ex) { LogOnce("fields: " + ex.Message); }
    }

    // ---------------------------------------------------- 常用: 自动跳过

    static void AutoSkipRow()
    {
        // This switch goes through /api/settings, not options.json. The button is disabled while
        // the request runs, and its colour is taken from Settings.AutoSkip after the reply's state
        // has been applied.
        var right = Row(T("挂上比分后自动按「跳过比赛」", "Skip the match automatically once a score is set"),
                        T("和网页上的“自动跳过”同一个开关（存在 BepInEx\\config\\fmfc.json）。运行情况在「状态」里看。",
                          "Same switch as on the page (BepInEx\\config\\fmfc.json); see 状态 / Status for what it did."));
        Button btn = null;
        void Tog()
        {
            var next = !Settings.AutoSkip;
            Enable(btn, false);
            Bg("POST", "/api/settings", PagesLogic.SettingsBody(next), (d, err) =>
            {
                Enable(btn, true);
                if (err != null) { Say("没保存：" + err, "Not saved: " + err, false); return; }
                if (d != null) OnState(d.Value);
                StyleToggle(btn, Settings.AutoSkip);
                Say($"已保存 {DateTime.Now:HH:mm:ss}：自动跳过 → {(Settings.AutoSkip ? "开" : "关")}",
                    "Saved: auto skip " + (Settings.AutoSkip ? "on" : "off"), true);
            });
        }
        btn = SmallButton("", () => Tog());
        StyleToggle(btn, Settings.AutoSkip);
        right.Add(btn);
    }

    // --------------------------------------------------- 我的球队

    static void LoadTeams()
    {
        // One request at a time. On error _teams keeps its old value; on success the open Team
        // page refills its list and the Export page redraws.
        if (_teamsBusy) return;
        _teamsBusy = true;
        Bg("GET", "/api/teams", null, (d, err) =>
        {
            _teamsBusy = false;
            if (err != null) { Say("球队列表读不到：" + err, "Team list: " + err, false); return; }
            _teams = PagesLogic.Teams(d.GetValueOrDefault());
            if (_active && (_sub == Sub.Team || _sub == Sub.Export))
            {
                if (_sub == Sub.Team) FillTeamList(); else Render();
            }
        });
    }

    static void RenderTeam()
    {
        // Club line comes from state when there is one, else from Settings.Club, and a Dyn action
        // keeps it current on every poll.
        Section(T("我的球队", "My club"));
        var ch = new VisualElement();
        Cur.Add(ch);
        var kv = KvLine(ch, _state != null ? PagesLogic.ClubLine(_state.Value, _zh)
                                : new PagesLogic.Line(T("我的球队", "My club"), Settings.Club.Length > 0 ? Settings.Club : T("没选", "not set"), PagesLogic.Tone.Text));
        Dyn.Add(() => { if (_state != null) SetLine(kv, PagesLogic.ClubLine(_state.Value, _zh)); });
        Note(T("列表里是游戏跑过的比赛里见到的球队；没有你的球队就让游戏先进一个比赛日，再点「刷新列表」。选好存到 BepInEx\\config\\fmfc.json。",
               "Clubs seen in matches the game has run; if yours is missing, let the game play a match day and refresh. Saved to BepInEx\\config\\fmfc.json."));

        var r = HRow(); Txt(r, T("筛选", "Filter"), 13f, Dim);
        _teamField = Field(r, _teamFilter, 200, 40);
        // Setting _teams to null first makes the list show "Loading" until the reply arrives.
        Btn(r, T("刷新列表", "Refresh list"), () => { _teams = null; FillTeamList(); LoadTeams(); });
        Btn(r, T("保存为我的球队", "Save as my club"), SaveTeam, true);

        _teamListBox = new VisualElement();
        _teamListBox.style.marginTop = new StyleLength(4);
        Cur.Add(_teamListBox);
        FillTeamList();
    }

    static void FillTeamList()
    {
        // Up to 60 buttons. The clicked club is Accent; the saved club is green, matched by name,
        // and by id unless the stored id is 0. With 75 matches, 60 are shown and the note reports
        // 15 more.
        if (_teamListBox == null) return;
        _teamListBox.Clear();
        if (_teams == null)
        {
            Txt(_teamListBox, T("读取中…", "Loading…"), 12.5f, Dim);
            return;
        }
        var shown = PagesLogic.FilterTeams(_teams, _teamFilter, 60);
        if (shown.Count == 0)
        {
            Txt(_teamListBox, _teams.Count == 0
                ? T("还没见到任何球队（让游戏先进一个比赛日）。", "No clubs seen yet.")
                : T("没有符合筛选的球队。", "No club matches the filter."), 12.5f, Dim);
            return;
        }
        var line = new VisualElement();
        line.style.flexDirection = FlexDirection.Row;
        line.style.flexWrap = Wrap.Wrap;
        foreach (var t in shown)
        {
            var b = SmallButton(t.Label(_zh), () =>
            {
                _teamSel = t;
                FillTeamList();
            });
            b.style.marginBottom = new StyleLength(4);
            bool selected = _teamSel != null && _teamSel.Name == t.Name && _teamSel.Id == t.Id;
            bool current = t.Name == Settings.Club
                           && (Settings.TeamId == 0 || Settings.TeamId == t.Id);
            if (selected) b.style.backgroundColor = new StyleColor(Accent);
            else if (current) b.style.backgroundColor = new StyleColor(new Color(0.17f, 0.42f, 0.28f, 1f));
            line.Add(b);
        }
        _teamListBox.Add(line);
        var matchCount = PagesLogic.FilterTeams(_teams, _teamFilter, int.MaxValue).Count;
        if (matchCount > shown.Count)
            Txt(_teamListBox, T($"还有 {matchCount - shown.Count} 个没列出，输入名字筛选。",
                                $"{matchCount - shown.Count} more: type to filter."), 12f, Dim);
    }

    static void SaveTeam()
    {
        // Copying the selection into t keeps the message right even if another club is clicked
        // before the reply.
        if (_teamSel == null) { Say("先在列表里点一个球队", "Pick a club in the list first", false); return; }
        var t = _teamSel;
        Bg("POST", "/api/team", PagesLogic.TeamBody(t), (d, err) =>
        {
            if (err != null) { Say(err, err, false); return; }
            if (d != null) OnState(d.Value);
            Say("已保存：" + t.Name + (t.Dup ? " #" + t.Id : ""),
                "Saved: " + t.Name, true);
            // Clearing the squad and its key makes CheckRosterKey load the new club's squad on the
            // next state poll while the Score page is open.
            _roster = null; // the squad belongs to my club: reloaded with the next state
            _rosterKey = "";
            if (_sub == Sub.Team) FillTeamList();
        });
    }

    // ---------------------------------------------------------- 手输比分

    static void LoadRoster()
    {
        // On error the key is cleared so the next state poll on the Score page retries. The page
        // redraws only while no picker is open, so typed search text is not thrown away.
        Bg("GET", "/api/roster", null, (d, err) =>
        {
            // A failed load is shown, and the next state poll loads the squad again.
            if (err != null) { Say(err, err, false); _rosterKey = ""; return; }
            if (d == null) return;
            _roster = PagesLogic.Roster(d.Value, out _rosterInfo, _zh);
            if (_active && _sub == Sub.Score && _pickRow < 0) Render();
        });
    }

    static string _rosterKey = "";

    static void CheckRosterKey()
    {
        // reload the squad whenever its stamp, the people count or the club changes
        if (_state == null) return;
        var s = _state.Value;
        // Key joins the roster stamp, people count and club, for example "12/30/club name"; any
        // change in one of them triggers a reload.
        var key = PagesLogic.N(s, "rosterStamp") + "/"
                  + PagesLogic.N(PagesLogic.P(s, "people"), "count") + "/"
                  + PagesLogic.S(s, "club");
        if (key != _rosterKey)
        {
            _rosterKey = key;
            LoadRoster();
        }
    }

    static void RenderScore()
    {
        // Both goal counts are clamped to 0–15. Changing our count resizes Rows and closes the
        // picker; changing theirs only redraws.
        Section(T("手输比分（不走 FC 时用）", "Enter a score (without FC)"));
        Note(T("填好比分和我方进球人，点「挂上」，再回 FM 跳过比赛（或正常踢），FM 就按你填的出结果。走 FC 亲自上场时不用填这里，FC 踢完会自动带回。",
               "Fill in the score and our scorers, press 挂上 / Set, then skip (or play) the match in FM: FM books exactly this. Not needed when you play in FC."));

        var score = HRow();
        Txt(score, T("我方进球", "Our goals"));
        Stepper(score, _my.ToString(), d => { _my = PagesLogic.Clamp(_my + d, 0, 15); SyncRows(); _pickRow = -1; Render(); }, false);
        // 对方那侧不需要手挑（无进球人就不写）
        Txt(score, "", 13f).style.width = new StyleLength(24); // spacer
        Txt(score, T("对方进球", "Their goals"));
        Stepper(score, _opp.ToString(), d => { _opp = PagesLogic.Clamp(_opp + d, 0, 15); Render(); }, false);

        Txt(Cur, _roster != null ? _rosterInfo : T("名单读取中…", "Loading the squad…"), 12f, Dim);
        // Run before the loop so Rows[i] exists for every goal drawn.
        SyncRows();
        for (int i = 0; i < _my; i++)
        {
            // The for variable is shared across iterations, so each closure gets its own copy of
            // the index.
            int idx = i;
            var g = Rows[i];
            var row = HRow();
            row.style.borderTopWidth = new StyleFloat(1);
            row.style.borderTopColor = new StyleColor(new Color(1, 1, 1, 0.07f));
            row.style.marginTop = new StyleLength(4);

            var lbl = Txt(row, T($"第 {i + 1} 球", $"Goal {i + 1}"), 13f, Color.white);
            lbl.style.width = new StyleLength(54);
            Txt(row, T("进球人", "Scorer"), 12.5f, Dim);
            var bScorer = Btn(row, g.ScorerName ?? T("（选人）", "(pick)"),
                              () => OpenPick(idx, false));
            // A goal without a scorer gets a brown button to show it still needs one.
            if (g.Scorer == null) bScorer.style.backgroundColor =
                new StyleColor(new Color(0.45f, 0.3f, 0.15f, 1f));
            Txt(row, T("　助攻", "　Assist"), 12.5f, Dim);
            Btn(row, g.AssistName ?? T("（无）", "(none)"), () => OpenPick(idx, true));
            Txt(row, T("　分钟", "　Minute"), 12.5f, Dim);
            // A null minute shows as auto; PagesLogic.StepMinute applies each step.
            Stepper(row, g.Minute?.ToString() ?? T("自动", "auto"),
                    d => { Rows[idx].Minute = PagesLogic.StepMinute(Rows[idx].Minute, d); Render(); },
                    true);
            // The one open picker is drawn right under its own goal row.
            if (_pickRow == i) RenderPicker();
        }
        Note(T("对方进球人自动挑：先用引擎踢出来的对方进球人，不够就取对方最近一场名单里靠后的首发，再没有就不写进球人。分钟是「自动」会在 1–90 之间自动排开。加时和点球大战的比赛不会被改。",
               "Their scorers are picked automatically. Minutes left on auto are spread over 1–90. Matches with extra time or penalties are not changed."));

        var act = HRow();
        var bArm = Btn(act, T("挂上", "Set"), Arm, true);
        Enable(bArm, !_armBusy);
        Btn(act, T("取消", "Cancel"), () => Bg("POST", "/api/cancel", "{}", (d, err) =>
        {
            if (err != null) { Say(err, err, false); return; }
            if (d != null) OnState(d.Value);
            Say("已取消", "Cancelled", true);
        }));
        var planRow = new VisualElement();
        planRow.style.marginTop = new StyleLength(6);
        Cur.Add(planRow);
        var plan = KvLine(planRow, _state != null ? PagesLogic.PlanLine(_state.Value, _zh)
                                   : new PagesLogic.Line(T("比赛计划", "Match plan"), "…", PagesLogic.Tone.Dim));
        Dyn.Add(() => { if (_state != null) SetLine(plan, PagesLogic.PlanLine(_state.Value, _zh)); });
        // When state reports the hooks as not ok, Set is disabled and a red line says why.
        if (_state != null && !PagesLogic.B(PagesLogic.P(_state.Value, "hooks"), "ok"))
        {
            Enable(bArm, false);
            Txt(Cur, T("钩子没装上，不能挂比分（看「状态」）。", "Hooks not installed: see Status."),
                12.5f, ToneColor(PagesLogic.Tone.Bad));
        }
    }

    /// <summary>
    /// Trims from the end, so lowering the count drops the last goals' choices; raising it adds
    /// empty rows.
    /// </summary>
    static void SyncRows()
    {
        while (Rows.Count < _my) Rows.Add(new PagesLogic.GoalRow());
        while (Rows.Count > _my) Rows.RemoveAt(Rows.Count - 1);
    }

    static void OpenPick(int row, bool assist)
    {
        // Clicking the same button again closes the picker; any other button moves it. The search
        // is reset either way.
        if (_pickRow == row && _pickAssist == assist) _pickRow = -1;
        else { _pickRow = row; _pickAssist = assist; }
        _found = new List<PagesLogic.PlayerItem>();
        _searchText = "";
        _searchState = "";
        TypingBlock.Off();
        Render();
        if (_roster == null) LoadRoster(); // retry a squad that didn't load
    }

    static void RenderPicker()
    {
        // Title text carries {0}, which is replaced by the 1-based goal number.
        bool assist = _pickAssist;
        _pickBox = new VisualElement();
        _pickBox.style.backgroundColor = new StyleColor(new Color(1, 1, 1, 0.05f));
        _pickBox.style.paddingLeft = _pickBox.style.paddingRight =
            _pickBox.style.paddingTop = _pickBox.style.paddingBottom = new StyleLength(6);
        _pickBox.style.marginTop = _pickBox.style.marginBottom = new StyleLength(4);
        Cur.Add(_pickBox);

        var head = HRow(_pickBox);
        Txt(head, (assist ? T("选第 {0} 球的助攻", "Assist of goal {0}")
                          : T("选第 {0} 球的进球人", "Scorer of goal {0}"))
                  .Replace("{0}", (_pickRow + 1).ToString()), 13f, Color.white);
        // Only the assist picker offers "none"; Choose(null) clears the field.
        if (assist) Btn(head, T("（无）", "(none)"), () => Choose(null));
        Btn(head, T("收起", "Close"), () => { _pickRow = -1; TypingBlock.Off(); Render(); });

        // Squad buttons appear only when a squad has loaded and is not empty.
        if (_roster is { Count: > 0 })
        {
            Txt(_pickBox, T("最近名单（替 = 替补）", "Latest squad (替 = sub)"), 12f, Dim);
            _pickBox.Add(PlayerWrap(_roster, true));
        }

        var sr = HRow(_pickBox);
        Txt(sr, T("按名字搜全库（用原文名，如 Pedri）", "Search by name (original spelling, e.g. Pedri)"), 12.5f, Dim);
        _searchField = Field(sr, _searchText, 200, 40);
        // results
        _foundBox = new VisualElement();
        _pickBox.Add(_foundBox);
        FillFound();
    }

    static VisualElement PlayerWrap(IEnumerable<PagesLogic.PlayerItem> list, bool roster)
    {
        var wrap = new VisualElement();
        wrap.style.flexDirection = FlexDirection.Row;
        wrap.style.flexWrap = Wrap.Wrap;
        foreach (var p in list)
        {
            // Squad buttons mark substitutes; search results add #Id so players with the same name
            // can be told apart.
            var b = SmallButton(roster
                ? (p.Starter ? "" : T("(替) ", "(sub) ")) + p.Name
                : p.Name + " #" + p.Id, () => Choose(p));
            b.style.marginBottom = new StyleLength(4);
            wrap.Add(b);
        }
        return wrap;
    }

    static void FillFound()
    {
        if (_foundBox == null) return;
        _foundBox.Clear();
        // Messages in order: fewer than two characters, then "nothing found" with the status, or
        // "searching" when there is no status yet.
        if (_searchText.Length < 2)
        {
            Txt(_foundBox, T("输入至少两个字。", "Type at least two characters."), 12f, Dim);
            return;
        }
        if (_found.Count == 0)
        {
            Txt(_foundBox, _searchState.Length > 0 ? T("没找到（" + _searchState + "）",
                                                       "Nothing found (" + _searchState + ")")
                                                   : T("搜索中…", "Searching…"), 12f, Dim);
            return;
        }
        _foundBox.Add(PlayerWrap(_found, false));
    }

    static void RunSearch(string q)
    {
        // Old results are cleared and drawn before the request, and queries shorter than two
        // characters are not sent.
        _found = new List<PagesLogic.PlayerItem>();
        _searchState = "";
        FillFound();
        if (q.Length < 2) return;
        Bg("GET", "/api/players", null, (d, err) =>
        {
            // A reply for text that has since changed is dropped.
            if (q != _searchText) return; // a newer search is on the way
            if (err != null) { _searchState = err; FillFound(); return; }
            string st;
            _found = PagesLogic.Search(d.GetValueOrDefault(), out st);
            _searchState = st ?? "";
            FillFound();
            // With no results and a status saying the server is still loading, the query is
            // re-armed for 3 s later so PollFields sends it again.
            if (_found.Count == 0 && _searchState.StartsWith("正在") || _found.Count == 0 && _searchState.Contains("正在读名字"))
                _searchAt = Time.realtimeSinceStartup + 3f;
        }, new Dictionary<string, string> { ["q"] = q });
    }

    static void Choose(PagesLogic.PlayerItem p)
    {
        // Guards against a picker index left over after Rows shrank.
        if (_pickRow < 0 || _pickRow >= Rows.Count) return;
        var row = Rows[_pickRow];
        if (_pickAssist)
        {
            row.Assist = p?.Id;
            row.AssistName = p?.Name;
        }
        else
        {
            row.Scorer = p?.Id;
            row.ScorerName = p?.Name;
        }
        _pickRow = -1;
        TypingBlock.Off();
        Render();
    }

    static void Arm()
    {
        // PagesLogic.ArmBody returns null with a reason when the rows cannot be sent, and nothing
        // is posted then. The score is copied so the message shows what was sent, even if the
        // steppers change before the reply.
        if (_armBusy) return;
        var body = PagesLogic.ArmBody(_my, _opp, Rows, _zh, out string reason);
        if (body == null) { Say(reason, reason, false); return; }
        _armBusy = true;
        int my = _my, opp = _opp;
        Bg("POST", "/api/arm", body, (d, e) =>
        {
            _armBusy = false;
            if (e != null)
            {
                Say(e, e, false);
                if (_sub == Sub.Score) Render();
                return;
            }
            if (d != null) OnState(d.Value);
            Say($"已挂上：{my} : {opp}。现在回 FM 跳过比赛（或正常踢）。",
                $"Set: {my} : {opp}. Now skip (or play) the match in FM.", true);
            if (_sub == Sub.Score) Render();
        });
    }

    // ---------------------------------------------------------- 本场导出

    static void RenderExport()
    {
        // Opponent, side and the last result are drawn from static fields; Export and the buttons
        // redraw the page.
        Section(T("导出本场两队（亲自上场）", "Export both teams (play in FC)"));
        Note(T("平时直接在阵容选择界面点标题栏上的「亲自上场」就行，这里用来指定对手 / 主客场、看导出明细。",
               "Normally press 亲自上场 on the lineup screen; use this to choose the opponent / home side and to read the details."));
        Note(T("阵容是从“阵容选择”界面读的：在这里导出时用的是你最近一次打开阵容选择界面时读到的阵容；没打开过就会报错，先去阵容选择界面再回来。",
               "The lineup comes from the lineup screen: exporting here uses the last lineup read there. Open the lineup screen first if you have not."));

        // opponent
        var opp = HRow();
        Txt(opp, T("对手", "Opponent"), 13f, Dim).style.width = new StyleLength(54);
        // Opening the list also starts loading teams if they are not there yet.
        Btn(opp, _expOpp == null
            ? T("自动（阵容界面标题栏“甲 vs 乙”里不是我的那队）",
                "Auto (the other club in the title bar)")
            : _expOpp.Label(_zh),
            () => { _expOppOpen = !_expOppOpen; if (_teams == null) LoadTeams(); Render(); });
        if (_expOppOpen)
        {
            var dd = new VisualElement();
            dd.style.backgroundColor = new StyleColor(new Color(1, 1, 1, 0.05f));
            dd.style.paddingLeft = dd.style.paddingRight =
                dd.style.paddingTop = dd.style.paddingBottom = new StyleLength(6);
            Cur.Add(dd);
            var wrap = new VisualElement();
            wrap.style.flexDirection = FlexDirection.Row;
            wrap.style.flexWrap = Wrap.Wrap;
            dd.Add(wrap);
            var auto = SmallButton(T("自动", "Auto"), () => { _expOpp = null; _expOppOpen = false; Render(); });
            auto.style.marginBottom = new StyleLength(4);
            wrap.Add(auto);
            if (_teams == null)
                Txt(dd, T("读取中…", "Loading…"), 12f, Dim);
            else
            {
                // At most 80 buttons are drawn from PagesLogic.OpponentChoices for the saved club;
                // "Auto" clears the choice.
                var candidates = PagesLogic.OpponentChoices(_teams, Settings.Club);
                foreach (var t in candidates.Take(80))
                {
                    var b = SmallButton(t.Name + (t.Dup ? "  #" + t.Id : ""),
                                        () => { _expOpp = t; _expOppOpen = false; Render(); });
                    b.style.marginBottom = new StyleLength(4);
                    wrap.Add(b);
                }
                if (candidates.Count == 0)
                    Txt(dd, T("还没有读到名单的球队。", "No club with a squad read yet."), 12f, Dim);
            }
        }

        // 主客
        var ha = HRow();
        Txt(ha, T("主客", "Home"), 13f, Dim).style.width = new StyleLength(54);
        // Three choices; the one equal to _expHome is highlighted, and null matches "Auto".
        foreach (var (v, zh, en) in new (bool?, string, string)[]
        { (null, "自动（标题栏文字顺序）", "Auto"), (true, "我方主场", "We are home"), (false, "我方客场", "We are away") })
        {
            var b = Btn(ha, T(zh, en), () => { _expHome = v; Render(); });
            if (_expHome == v) b.style.backgroundColor = new StyleColor(Accent);
        }

        var act = HRow();
        var bExp = Btn(act, T("导出本场两队", "Export both teams"), Export, true);
        Enable(bExp, !_expBusy);
        if (_expBusy) Txt(act, T("　导出中…（第一次要等球员索引，最多一分钟）",
                                  "  Exporting… (the first time waits for the player index, up to a minute)"),
                          12.5f, Dim);

        _expOut = new VisualElement();
        _expOut.style.marginTop = new StyleLength(6);
        Cur.Add(_expOut);
        if (_expErr != null) Txt(_expOut, _expErr, 12.5f, ToneColor(PagesLogic.Tone.Bad));
        if (_expHead != null)
        {
            KvLine(_expOut, _expHead);
            foreach (var l in _expLines) KvLine(_expOut, l);
        }
    }

    static void Export()
    {
        // Clears the previous result and redraws the busy state before the request; the reply
        // redraws only if the Export page is still open.
        if (_expBusy) return;
        _expBusy = true;
        _expErr = null;
        _expHead = null;
        _expLines = null;
        Render();
        Bg("POST", "/api/export", PagesLogic.ExportBody(_expOpp, _expHome), (d, err) =>
        {
            _expBusy = false;
            if (err != null)
            { _expErr = T("导出失败：", "Export failed: ") + PagesLogic.ErrorText(err, 400); Say("导出失败（明细见下面）", "Export failed (details below)", false); }
            else if (d != null)
            {
                _expLines = PagesLogic.ExportLines(d.Value, _zh, out _expHead);
                // Header text doubles as the status message, green only when its tone is Ok.
                Say(_expHead.Text, _expHead.Text, _expHead.Tone == PagesLogic.Tone.Ok);
            }
            if (_active && _sub == Sub.Export) Render();
        });
    }

    // ------------------------------------------------------- 上一场 / 状态

    // raw last-match record the tab was drawn from
    static string _lastRaw = "";

    static void RenderLast()
    {
        // Lines with a key come first as rows, then the goal table, then lines without a key as
        // plain notes.
        Section(T("上一次改写", "Last rewrite"));
        if (_state == null) { Txt(Cur, T("读取中…", "Loading…"), 12.5f, Dim); return; }
        _lastRaw = PagesLogic.P(_state.Value, "analys").GetRawText();
        var lines = PagesLogic.LastLines(_state.Value, _zh, out var goals);
        foreach (var ln in lines.Where(x => x.Key.Length > 0))
            KvLine(Cur, ln);
        if (goals.Count > 0)
        {
            GoalTableRow(new[] { T("分钟", "Min"), T("方", "Side"), T("进球人", "Scorer"),
                                 T("助攻", "Assist"), T("来源", "Source") }, true);
            foreach (var g in goals) GoalTableRow(g, false);
        }
        foreach (var ln in lines.Where(x => x.Key.Length == 0))
            Txt(Cur, ln.Text, 12f, ToneColor(ln.Tone));
    }

    // Goal table row: five columns, fixed widths except the last.
    static void GoalTableRow(string[] cells, bool head)
    {
        // Column widths are 46, 46, 150 and 150, and the fifth column grows; cells beyond five are
        // dropped, and the fifth cell is dim.
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.borderBottomWidth = new StyleFloat(1);
        row.style.borderBottomColor = new StyleColor(new Color(1, 1, 1, 0.07f));
        row.style.paddingTop = row.style.paddingBottom = new StyleLength(2);
        float[] w = { 46, 46, 150, 150, 0 };
        for (int i = 0; i < cells.Length && i < w.Length; i++)
        {
            var l = MakeLabel(cells[i], 12.5f, head ? Dim : (i == 4 ? Dim : Text));
            if (w[i] > 0)
            {
                l.style.width = new StyleLength(w[i]);
                l.style.flexShrink = new StyleFloat(0);
            }
            else
            {
                l.style.flexGrow = new StyleFloat(1);
                l.style.flexShrink = new StyleFloat(1);
            }
            l.style.whiteSpace = WhiteSpace.Normal;
            row.Add(l);
        }
        Cur.Add(row);
    }

    static void RenderStatus()
    {
        // Without state it shows "Loading", and the next poll fills it through UpdateStatusLines.
        Section(T("状态", "Status"));
        if (_state == null) { Txt(Cur, T("读取中…", "Loading…"), 12.5f, Dim); return; }
        UpdateStatusLines();
    }

    // Key/value labels of the 状态 tab, refilled in place from every state poll.
    static readonly List<(Label, Label)> _statusLabels = new();

    static void UpdateStatusLines()
    {
        // Same line count means the labels are updated in place; a different count rebuilds the
        // list.
        if (_state == null || _body == null) return;
        var lines = PagesLogic.StatusLines(_state.Value, _zh);
        // regroup when lines appear/disappear; otherwise only the labels change
        if (_statusLabels.Count != lines.Count)
        {
            // The body is cleared only when labels or extra rows exist. Right after RenderStatus
            // it holds just the section title: 0 labels against 8 lines simply appends 8 rows.
            if (_statusLabels.Count > 0 || _body.childCount > 1)
            {
                _body.Clear();
                _statusLabels.Clear();
                Section(T("状态", "Status"));
            }
            foreach (var l in lines)
                _statusLabels.Add(KvLine(Cur, l));
            Note(T("这里的内容和网页 127.0.0.1:18767 上“状态”一栏相同；反馈时会自动附上。",
                   "Same as the page's status card; feedback reports include it."));
            return;
        }
        for (int i = 0; i < lines.Count; i++)
            SetLine(_statusLabels[i], lines[i]);
    }

}
