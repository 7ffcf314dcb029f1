/*
 * Shows a one-off notice on the newest shown game panel when a newly claimed Plan has finished.
 * Tick runs every frame: it handles the 30-second auto-hide and re-attaches a detached box, but
 * checks Plan.LastClaimed at most once a second. The /api/state request runs on a thread-pool
 * worker, and its text is handed back through SettingsTab.Post to Show. _seen and _busy keep a
 * plan from starting repeated or overlapping requests.
 */
using System;
using System.Threading;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmFc;

/// <summary>采集完成的提示:有新认领的计划且结果已到时,读 /api/state 生成提示文字,
/// 显示在当前游戏面板上,可手动关闭,30 秒后自动消失。</summary>
internal static class Notice
{
    private const string Name = "fmfc-notice";

    private static Plan _seen;
    private static bool _primed;         // 启动时把已落地的那份计划当作旧闻，不提示
    private static bool _busy;
    /// <summary>
    /// _next is the earliest realtimeSinceStartup at which the next plan check may run.
    /// </summary>
    private static float _next;
    private static float _hideAt;        // 自动隐藏的时刻,0 = 未显示
    private static VisualElement _box;
    private static Label _text;
    private static string _logged;
    // 被摘下后重挂时用
    private static string _shownText;
    private static PagesLogic.Tone _shownTone;

    /// <summary>读 panel 可能抛异常,当作未挂上。</summary>
    private static bool Attached(VisualElement e) { try { return e?.panel != null; } catch { return false; } }
    /// <summary>
    /// Suppresses only a repeat of the last logged message; messages that alternate are all logged.
    /// </summary>
    private static void LogOnce(string m) { if (_logged == m) return; _logged = m; Plugin.L.LogWarning("FmFc notice: " + m); }

    /// <summary>每帧调用:到时隐藏、被摘下时重挂,每秒检查一次有没有新完成的计划。</summary>
    public static void Tick()
    {
        var now = Time.realtimeSinceStartup;
        if (_box != null && _hideAt > 0 && now >= _hideAt) Hide();
        // Show resets the timer to 30 seconds, so the remaining time is saved first and put back
        // afterwards. With a second or less left, the box is left to expire.
        if (_box != null && !Attached(_box) && now < _hideAt - 1f) { var remain = _hideAt - now; Show(_shownText, _shownTone); _hideAt = now + remain; }  // 被摘下:原样重挂、剩余时间照旧
        if (now < _next) return;
        _next = now + 1f;
        var plan = Plan.LastClaimed;
        // The first check only records the current plan, so a plan that finished before startup
        // shows nothing.
        if (!_primed) { _primed = true; _seen = plan; return; }
        if (plan == null || ReferenceEquals(plan, _seen) || _busy) return;
        lock (Plan.Gate)
        {
            // Both fields are read under Plan.Gate. A plan with default ClaimedAt returns here
            // without being marked seen, so it is checked again a second later.
            if (plan.ClaimedAt == default) return;
            var arrived = plan.FinalSeen.Length > 0 || DateTime.UtcNow - plan.ClaimedAt > TimeSpan.FromSeconds(25);
            if (!arrived) return; // 最终页未到时,认领 25 秒后也放行
        }
        // The plan is marked seen before the request starts, so a failed or empty result is not
        // retried for this plan.
        _seen = plan;
        _busy = true;
        // The language choice is read here, before the work moves to the worker thread.
        var zh = UiBridge.FontFound;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            string text = null;
            var tone = PagesLogic.Tone.Ok;
            try
            {
                var st = PagesLogic.Unwrap(Web.Call("GET", "/api/state", null, null), out string? _);
                if (st.HasValue) text = PagesLogic.NoticeText(st.Value, zh, out tone);
            }
            catch (Exception e)
            {
                LogOnce(e.Message);
            }
            // _busy is cleared in the posted callback even when the request failed, so the next
            // new plan can be checked.
            SettingsTab.Post(() => { _busy = false; if (text != null) Show(text, tone); });
        });
    }

    private static void Show(string text, PagesLogic.Tone tone)
    {
        try
        {
            // Hide first removes any earlier box, so at most one notice exists. If no panel is
            // found, nothing is shown, but _shownText still holds the text.
            Hide();
            _shownText = text; _shownTone = tone;
            var panel = UiBridge.NewestShownTree();
            if (panel == null) { LogOnce("no shown game panel for the notice"); return; }
            _box = new VisualElement { name = Name };
            var s = _box.style;
            s.position = Position.Absolute; s.right = 24; s.top = 72;
            s.maxWidth = 460;
            s.flexDirection = FlexDirection.Row;
            s.alignItems = Align.FlexStart;
            s.backgroundColor = new Color(0.08f, 0.09f, 0.12f, 0.96f);
            s.borderLeftWidth = 4;
            s.borderLeftColor = tone == PagesLogic.Tone.Bad
                ? new Color(0.95f, 0.4f, 0.4f)
                : new Color(0.3f, 0.75f, 0.45f);
            s.borderTopLeftRadius = s.borderTopRightRadius =
                s.borderBottomLeftRadius = s.borderBottomRightRadius = 4;
            s.paddingLeft = 12; s.paddingRight = 6; s.paddingTop = s.paddingBottom = 8;
            _text = new Label(text);
            _text.style.fontSize = 13; _text.style.color = Color.white;
            _text.style.whiteSpace = WhiteSpace.Normal; _text.style.flexShrink = 1;  // 收缩、换行,别把右边的 × 挤出视野
            UiBridge.UseFont(_text);
            _box.Add(_text);
            // The managed Hide delegate is converted to an Il2Cpp Action so the game-side button
            // can call it.
            var close = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((System.Action)Hide)) { text = "×" };
            close.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
            close.style.borderLeftWidth = close.style.borderRightWidth =
                close.style.borderTopWidth = close.style.borderBottomWidth = 0;
            close.style.color = new Color(0.75f, 0.77f, 0.8f); close.style.fontSize = 15;
            close.style.marginLeft = 6;
            _box.Add(close);
            panel.Add(_box); _box.BringToFront();    // 盖在同层其他元素之上
            // The 30 seconds run on the realtime clock, which Time.timeScale does not affect.
            _hideAt = Time.realtimeSinceStartup + 30;
            Plugin.L.LogInfo("FmFc notice (on " + UiBridge.NewestShownId() + "): " + text);
        }
        catch (Exception e)
        {
            LogOnce("show: " + e.Message); _box = null;
        }
    }

    private static void Hide()
    {
        try { _box?.RemoveFromHierarchy(); } catch { }
        // Setting _hideAt to zero also turns off the re-attach check in Tick.
        _box = null; _text = null; _hideAt = 0;
    }
}
