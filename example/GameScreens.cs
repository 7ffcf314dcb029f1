/*
 * Sets up the game's side for the example and drives its screens. The constructor first registers
 * the binding graph and an input manager with three keyboard actions. It then writes club and
 * person records to the database and fills the lineup part of the graph. Open swaps the shown
 * panels for the preferences screen or the lineup screen, and Show attaches each panel in the
 * order the game uses. The lineup buttons flip `_picked`, rebuild the picks and redraw the lineup.
 * Confirming the simulate dialog runs the injected match-day callback and shows the score read
 * from memory. Texts walks the visible tree for the command layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FM.UI;
using FmFc;
using GameStub;
using SI.Bindable;
using SI.Core;
using SI.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FmFcExample;

/// <summary>
/// The game's part: its binding graph and records for the next match, and its screens, shown the way
/// the game shows one (added to the panel, then Show, Bind with its binding key, OnAttachToPanel).
/// </summary>
sealed class GameScreens
{
    /// <summary>
    /// Public because the command layer clicks, scrolls and types through this panel.
    /// </summary>
    public readonly IPanel Ui = new();
    readonly BindingSubsystem _graph = new();
    readonly FontDefinition _font = new("SourceHanSans-CJK");
    /// <summary>
    /// Every panel added by Show, kept in the order shown, so that Replace, Close and Refresh can
    /// take them out again.
    /// </summary>
    readonly List<Panel> _shown = new();
    /// <summary>
    /// Root key of the lineup graph, set once by the constructor: Show binds the TeamSelection
    /// panel with it and Lineup's BindingRoot points at it.
    /// </summary>
    Bindings.Key _lineupKey;
    bool _picked = true;   // the lineup holds eleven starters and a bench
    readonly Func<List<MatchObjects>> _playDay;   // plays the match day as `play` does: the next match first

    public GameScreens(Func<List<MatchObjects>> playDay)
    {
        _playDay = playDay;
        GameSubsystems.Register(_graph);
        ManualSingleton<InputManager>.Instance = new InputManager();
        // Three named actions: Continue on space, Back on escape, Search on f.
        foreach (var a in new[] { ("Continue", "<Keyboard>/space"), ("Back", "<Keyboard>/escape"), ("Search", "<Keyboard>/f") })
            InputSystem.AddAction(a.Item1, a.Item2);
        FillRecords();
        _lineupKey = FillGraph();
    }

    // ---------------- records and graph ----------------
    static TeamReference TeamRef(ClubSpec c) => new((int)c.TeamId);
    static PersonReference PersonRef(int id) => new(id);

    static void FillRecords()
    {
        var manager = PersonRef(Roster.ManagerId);
        Database.Set(manager, "Name", TypedValue.Text("Alex Manager"));
        Database.Set(manager, "Club", TypedValue.Create(TeamRef(Roster.Home)));
        foreach (var club in Roster.Clubs)
        {
            // Home and Away name each other as opponent; every other club gets Home, so River
            // City's NextMatchOpponent is Home.
            var other = club == Roster.Home ? Roster.Away : Roster.Home;
            var team = TeamRef(club);
            Database.Set(team, "UniqueId", TypedValue.Number(club.TeamId));
            Database.Set(team, "Name", TypedValue.Text(club.Name));
            Database.Set(team, "LongName", TypedValue.Text(club.Name + " FC"));
            Database.Set(team, "ShortDisplayName", TypedValue.Text(club.ShortName));
            Database.Set(team, "MainTeam", TypedValue.Create(team));
            Database.Set(team, "NextMatchOpponent", TypedValue.Create(TeamRef(other)));
            Database.Set(team, "Players", TypedValue.List(club.Players.Select(p => TypedValue.Create(PersonRef(p.Id)))));
            // ProjectedLineup takes the first eleven players only, each record pairing its list
            // position with the player id: the first Home player (id 1001) becomes Index 0,
            // PlayerIndex 1001.
            var projected = new Record().Set("FilteredPlayers", TypedValue.List(club.Players.Take(11).Select((p, i) =>
                TypedValue.Create(new Record().Set("Index", TypedValue.Number(i)).Set("PlayerIndex", TypedValue.Number(p.Id))
                    .Set("Person", TypedValue.Create(PersonRef(p.Id)))))));
            Database.Set(team, "ProjectedLineup", TypedValue.Create(projected));
            foreach (var p in club.Players)
            {
                var person = PersonRef(p.Id);
                Database.Set(person, "Name", TypedValue.Text(Roster.NameOf(p)));
                Database.Set(person, "DateOfBirth", TypedValue.Date(p.DateOfBirth));
                Database.Set(person, "Club", TypedValue.Create(team));
                Database.Set(person, "ContractClub", TypedValue.Create(team));
                Database.Set(person, "IsLoanIn", TypedValue.Number(0));
                Database.Set(person, "NationalityText", TypedValue.Text("英格兰"));
                Database.Set(person, "NationalitiesText", TypedValue.Text("英格兰"));
                // Height follows the id, so id 1001 gives 170 + 1 = 171 and id 1019 gives 189.
                Database.Set(person, "Height", TypedValue.Number(170 + p.Id % 20));
                Database.Set(person, "Index", TypedValue.Number(p.Id));
            }
        }
    }

    /// <summary>The lineup screen's part of the graph: the teams, the manager (Human) and one node per picked player.</summary>
    Bindings.Key FillGraph()
    {
        // A null value makes a bare node; its key is the one that screens bind with.
        var key = _graph.Set("TeamSelection", null);
        _graph.Set("TeamSelection.humanteam", TypedValue.Create(TeamRef(Roster.Home)));
        _graph.Set("TeamSelection.NextMatchOpponent", TypedValue.Create(TeamRef(Roster.Away)));
        _graph.Set("TeamSelection.manager.Human", TypedValue.Create(PersonRef(Roster.ManagerId)));
        FillPicks();
        return key;
    }

    void FillPicks()
    {
        // The picks node is set and then removed by its key, so each call starts without the old
        // picks; with `_picked` false the method returns here and no picks are added back.
        var k = _graph.Set("TeamSelection.picks", null);
        _graph.Remove(ref k);
        if (!_picked) return;
        var players = Roster.Home.Players;
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            // Indexes 0–10 become pitch0–pitch10 and the rest become bench slots counted from
            // zero, so i = 13 gives "TeamSelection.picks.bench2".
            string at = i < 11 ? "TeamSelection.picks.pitch" + i : "TeamSelection.picks.bench" + (i - 11);
            _graph.Set(at, TypedValue.Create(PersonRef(p.Id)));
            _graph.Set(at + ".PlayerIndex", TypedValue.Number(p.Id));
            _graph.Set(at + ".TeamSelectionIndex", TypedValue.Number(i));
            // IPPosition: one bit per position, in the game's order of positions (GK 1, SW 2, DL 4 …).
            if (i < 11) _graph.Set(at + ".IPPosition", TypedValue.Number(1 << Array.IndexOf(GameMemory.Positions, Roster.Positions[i])));
            // Squad numbers run 1 upwards in list order, for bench players too.
            _graph.Set(at + ".SquadNumberBlankIfInvalid", TypedValue.Number(i + 1));
            _graph.Set(at + ".ShirtName", TypedValue.Text(p.SecondName));
        }
    }

    // ---------------- screens ----------------
    public string Open(string what)
    {
        // The returned phrase is what the command prints; an unknown name leaves the current
        // screens in place.
        switch (what)
        {
            case "prefs": Replace(Preferences()); return "preferences";
            // The title bar goes in first, so it sits above the lineup in the tree.
            case "lineup": Replace(TitleBar(), Lineup()); return "lineup of the next match";
            default: return "no such screen: " + what + " (prefs, lineup)";
        }
    }

    void Replace(params Panel[] panels)
    {
        // Every shown panel is taken out, including an open dialog.
        foreach (var p in _shown) p.RemoveFromHierarchy();
        _shown.Clear();
        foreach (var p in panels) Show(p);
    }

    void Show(Panel p)
    {
        // The panel joins the visual tree before Show, Bind and OnAttachToPanel run; only the
        // TeamSelection panel is bound to the graph.
        Ui.visualTree.Add(p);
        _shown.Add(p);
        p.Show();
        if (p.PanelID.name == "TeamSelection") p.Bind(_lineupKey);
        p.OnAttachToPanel();
    }

    /// <summary>
    /// Removes one panel and leaves the others shown.
    /// </summary>
    void Close(Panel p) { p.RemoveFromHierarchy(); _shown.Remove(p); }

    Panel NewPanel(string id, bool dialog = false)
    {
        var p = new Panel(new PanelID(id));
        p.style.unityFontDefinition = new StyleFontDefinition(_font);
        p.style.backgroundColor = new StyleColor(new Color(0.12f, 0.14f, 0.18f, 1f));
        p.style.color = new StyleColor(new Color(0.9f, 0.9f, 0.9f, 1f));
        // A screen fills what is left of the window; a dialog floats above it.
        p.style.flexGrow = 1;
        if (dialog)
        {
            p.style.position = new StyleEnum<Position>(Position.Absolute);
            // Dialogs get a fixed pixel box, 600 wide, placed 660 from the left and 380 from the
            // top.
            p.style.left = 660; p.style.top = 380; p.style.width = 600;
        }
        return p;
    }

    static SIText Text(string name, string text) => new() { name = name, text = text };

    static Button Button(string label, System.Action click)
    {
        var b = new Button(click) { name = "button" };
        b.Add(Text("button-text", label));
        return b;
    }

    static VisualElement Row(params VisualElement[] items)
    {
        var row = new VisualElement();
        row.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
        foreach (var i in items) row.Add(i);
        return row;
    }

    const string ActiveTab = "buttongroup__button--active";

    /// <summary>The preferences screen: a tab bar (with the overview card marker) and the tabs' content beside it.</summary>
    Panel Preferences()
    {
        var p = NewPanel("PreferencesScreen");
        var page = new VisualElement { name = "preferences-page" };
        var group = new VisualElement { name = "tab-group" };
        var bar = new VisualElement { name = "TabButtons" };
        bar.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
        // An empty marker element, placed before the tab buttons in the bar.
        bar.Add(new VisualElement { name = "AllPreferencesOverviewPreferencesFMMenuCardGridCompositionSet" });
        var content = new VisualElement { name = "TabsContent" };
        var tabs = new List<(Button Tab, VisualElement Page)>();
        foreach (var (title, body) in new[] { ("概览", "所有偏好设置一览"), ("界面", "界面语言：简体中文"), ("比赛", "比赛引擎：3D"), ("声音", "音效：开") })
        {
            var page1 = new VisualElement { name = "tab-page" };
            page1.Add(Text("preference-text", body));
            // Declared before it is assigned so the click closure can compare each listed tab with
            // its own button; every loop pass gets a fresh variable.
            Button tab = null;
            tab = new Button((System.Action)(() =>
            {
                // As the game does: the clicked tab becomes the active one and its page is shown.
                foreach (var (t, pg) in tabs)
                {
                    if (t == tab) t.AddToClassList(ActiveTab); else t.RemoveFromClassList(ActiveTab);
                    pg.style.display = new StyleEnum<DisplayStyle>(t == tab ? DisplayStyle.Flex : DisplayStyle.None);
                }
            })) { name = "navigation-tab-default-default" };
            tab.Add(Text("navigation-tab-title-text", title));
            tabs.Add((tab, page1));
            bar.Add(tab);
            content.Add(page1);
        }
        // Starts in the same state a click on the first tab gives: it is active and the other
        // pages are hidden.
        tabs[0].Tab.AddToClassList(ActiveTab);
        foreach (var (_, pg) in tabs.Skip(1)) pg.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
        page.style.flexGrow = group.style.flexGrow = content.style.flexGrow = 1;
        group.Add(bar);
        group.Add(content);
        page.Add(Text("screen-title", "偏好选择"));
        page.Add(group);
        p.Add(page);
        return p;
    }

    Panel TitleBar()
    {
        var p = NewPanel("TeamSelectionTitleBar");
        p.style.height = 90;
        p.style.flexGrow = 0;
        p.Add(Text("title-text", Roster.Home.Name + " vs " + Roster.Away.Name));
        p.Add(Text("subtitle-text", "阵容选择"));
        return p;
    }

    /// <summary>The team selection screen: its BindingRoot leads to the graph; its buttons act as the game's do.</summary>
    Panel Lineup()
    {
        var p = NewPanel("TeamSelection");
        var root = new BindingRoot { Key = _lineupKey, name = "lineup-binding-root" };
        var players = Roster.Home.Players;
        for (int i = 0; i < players.Count; i++)
        {
            // The same flag for every row: once reset, every row shows a dash in place of number
            // and name.
            bool on = _picked;
            // For example i = 0 reads "首发 1 " plus the name, and i = 11 reads "替补 12 " plus the
            // name.
            root.Add(Text("player-row", (i < 11 ? "首发 " : "替补 ") + (on ? (i + 1) + " " + Roster.NameOf(players[i]) : "—")));
        }
        // Reset and quick pick set the flag, rebuild the picks in the graph, then redraw the
        // lineup; export only writes a console line.
        root.Add(Row(
            Button("重置选择", () => { _picked = false; FillPicks(); Refresh(); }),
            Button("导出", () => Console.WriteLine("(the game's own team-sheet export: not part of this stand-in)")),
            Button("快速挑选", () => { _picked = true; FillPicks(); Refresh(); }),
            Button("跳过比赛", SkipMatch)));
        p.Add(root);
        return p;
    }

    void Refresh()
    {
        // Only the lineup panel is rebuilt, and only while one is shown; the title bar and any
        // dialog stay, and the new panel is appended after them.
        var old = _shown.FirstOrDefault(s => s.PanelID.name == "TeamSelection");
        if (old == null) return;
        Close(old);
        Show(Lineup());
    }

    /// <summary>跳过比赛: a lineup without its bench raises the game's notice; otherwise it asks to simulate the match.</summary>
    void SkipMatch()
    {
        // With no picks, an info dialog opens instead of the match, and its button closes only
        // that dialog.
        if (!_picked)
        {
            // Declared before assignment so the button's closure can refer to the dialog.
            Panel info = null;
            info = NewPanel("TeamSelectionInfoDialog", dialog: true);
            info.Add(Text("dialog-title", "阵容提示"));
            info.Add(Text("dialog-description", "你没有选择任何外场球员"));
            info.Add(Button("确定", () => Close(info)));
            Show(info);
            return;
        }
        Panel ask = null;
        // Both dialog buttons run this: close the dialog, then play.
        System.Action play = () => { Close(ask); PlayMatch(); };
        ask = NewPanel("SimulateMatchDialog", dialog: true);
        ask.Add(Text("dialog-title", "进行模拟比赛？"));
        ask.Add(Text("dialog-description", "比赛将由游戏的 AI 模拟完成。"));
        ask.Add(Row(Button("的确", play), Button("好的", play)));
        Show(ask);
    }

    /// <summary>The game plays and processes the match day (as `play` does) and opens the post-match screen
    /// with the score the next match's fixture result source holds afterwards.</summary>
    void PlayMatch()
    {
        // Element 0 of the played list is taken as the next match.
        var next = _playDay()[0];
        // Both scores are read as unsigned 32-bit values at fixed offsets from the fixture's
        // result source address.
        uint h = Mem.U32(next.Source + GameMemory.SrcHomeGoals), a = Mem.U32(next.Source + GameMemory.SrcAwayGoals);
        var post = NewPanel("PostMatchHistory_Overview");
        post.Add(Text("result-text", $"{Roster.Home.Name} {h} - {a} {Roster.Away.Name}"));
        post.Add(Text("result-note", "比赛结束"));
        // The result screen replaces everything shown, the lineup and title bar included.
        Replace(post);
    }

    // ---------------- what the commands see ----------------
    /// <summary>Every shown text (element name and text), in tree order.</summary>
    public List<(string Name, string Text, VisualElement El)> Texts()
    {
        var all = new List<(string, string, VisualElement)>();
        void Walk(VisualElement e)
        {
            // A hidden element ends the walk for its whole subtree, so inactive tab pages and
            // their texts are left out.
            if (e.resolvedStyle.display == DisplayStyle.None || !e.visible) return;
            // Text fields are left out here and reported on the next line with their value in
            // brackets; other text elements count only when their text is non-empty.
            if (e is TextElement t && !string.IsNullOrEmpty(t.text) && e is not TextField)
                all.Add((e.name, t.text, e));
            if (e is TextField f) all.Add((e.name, "[" + f.value + "]", e));
            // Recursion over hierarchy children gives depth-first tree order.
            for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy.ElementAt(i));
        }
        Walk(Ui.visualTree);
        return all;
    }
}
