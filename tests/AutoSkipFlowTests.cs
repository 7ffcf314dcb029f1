/*
 * Drives the plug-in's auto-skip flow through screens built by hand. Show makes each panel, adds
 * it to the tree and records it in _shown. Run arms a plan, shows the title bar and the test's own
 * screens, then steps FrameLoop.Frame and UiBridge.Tick about every 16 ms until AutoSkipCtl
 * reports a terminal state, the optional stop condition holds, or 10 s pass. The controller's
 * settings and plan are static, so Run restores them in its finally block; _text keeps the
 * snapshot text of the latest run for the asserts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FM.UI;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace FmFc.Tests;

/// <summary>The auto-skip flow in UiBridge's Tick, on screens shown as the game shows them, to the state
/// AutoSkipCtl records.</summary>
public class AutoSkipFlowTests
{
    readonly IPanel _ui = new();
    readonly List<Panel> _shown = new();
    string? _text;

    /// <summary>
    /// Each panel is placed absolutely at the given top with a fixed 600×100 box. It goes into both
    /// the visual tree and _shown before it is shown, so Run's finally block can remove it even if
    /// the flow never touches it.
    /// </summary>
    Panel Show(string id, float top, params VisualElement[] items)
    {
        var p = new Panel(new PanelID(id));
        p.style.position = Position.Absolute; p.style.top = top; p.style.left = 0; p.style.width = 600; p.style.height = 100;
        foreach (var i in items) p.Add(i);
        _ui.visualTree.Add(p);
        _shown.Add(p);
        p.Show();
        UiBridge.PostShow(p);   // what the Harmony postfix on Panel.Show does in the game
        return p;
    }

    /// <summary>
    /// The label sits in an SIText child, not on the button itself; the click runs the given
    /// action.
    /// </summary>
    static Button Btn(string label, Action click) { var b = new Button(click); b.Add(new SIText { text = label }); return b; }

    /// <summary>Arms a plan for the exported match and opens its lineup screen; runs frames until the flow
    /// stops (or 10 s), then undoes what it set.</summary>
    string Run(bool autoSkip, Action<AutoSkipFlowTests> more, Func<bool>? until = null)
    {
        TestHost.Init();
        try
        {
            // The plan is handed to AutoSkipCtl before anything is shown. ExpectTitle is the same
            // text that the title bar below displays.
            Plan.Arm(1, 0, new List<GoalIn>(), new List<GoalIn>(), true, null, null);
            AutoSkipCtl.OnArmed(Plan.Current);
            AutoSkipCtl.ExpectTitle = "Home Club vs Away Club";
            Settings.AutoSkip = autoSkip;
            Show("TeamSelectionTitleBar", 0, new SIText { text = "Home Club vs Away Club" });
            // The test's own screens are shown after the title bar, inside the try, so they are
            // cleaned up too.
            more(this);
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!AutoSkipCtl.Terminal && !(until?.Invoke() ?? false) && DateTime.UtcNow < end)
            {
                FrameLoop.Frame();
                UiBridge.Tick();
                Thread.Sleep(16);
            }
            // The snapshot goes through JSON and only its "text" property is kept; tests read it
            // through _text after Run returns.
            _text = System.Text.Json.JsonSerializer.SerializeToElement(AutoSkipCtl.Snapshot()).GetProperty("text").GetString();
            return AutoSkipCtl.State;
        }
        finally
        {
            // This undoes every static setting Run made. Without it, the next test would start
            // with earlier panels still in the tree and a plan still armed.
            foreach (var p in _shown) p.RemoveFromHierarchy();
            Settings.AutoSkip = false;
            AutoSkipCtl.OnArmed(null);
            AutoSkipCtl.ExpectTitle = "";
            Plan.Current = null;
        }
    }

    [Fact]
    public void Skip_match_then_ok_ends_done_when_the_post_match_screen_shows()
    {
        // The skip button's click opens the simulate dialog, and its OK removes that dialog and
        // shows the post-match overview. "done" is therefore reached only if the flow presses both
        // buttons in that order.
        var state = Run(true, t => t.Show("TeamSelection", 100, Btn("跳过比赛", () =>
        {
            Panel? ask = null;
            ask = t.Show("SimulateMatchDialog", 300, new SIText { name = "dialog-title", text = "进行模拟比赛？" },
                Btn("好的", () => { ask!.RemoveFromHierarchy(); t.Show("PostMatchHistory_Overview", 100, new SIText { text = "比赛结束" }); }));
        })));
        Assert.Equal("done", state);
    }

    [Fact]
    public void Switched_off_it_waits_disabled_and_an_unexpected_simulate_dialog_blocks_it()
    {
        bool clicked = false;
        void Screens(AutoSkipFlowTests t)
        {
            t.Show("TeamSelection", 100, Btn("跳过比赛", () => clicked = true));
            t.Show("SimulateMatchDialog", 300, new SIText { name = "dialog-title", text = "进行模拟比赛？" }, Btn("好的", () => clicked = true));
        }
        // With auto-skip off, the until predicate ends the run as soon as the state reads
        // "disabled".
        Assert.Equal("disabled", Run(false, Screens, () => AutoSkipCtl.State == "disabled"));
        // With auto-skip on, the simulate dialog is already on screen before any skip was pressed,
        // so the flow must stop as blocked. clicked stays false across both runs, which shows that
        // neither button was ever pressed.
        Assert.Equal("blocked", Run(true, Screens));
        Assert.StartsWith("出现了没预料到的“进行模拟比赛”对话框", _text);
        Assert.False(clicked);
    }
}
