using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmFc;

/// <summary>Dialogs that the page opens in the game, and their answers. One dialog is open at a time:
/// a newer one replaces it. Web's threads and the frame thread share the state under Gate.</summary>
internal static class DialogLogic
{
    internal sealed class Dialog
    {
        public string Title = "";
        public string Text = "";
        public List<(string Key, string Label)> Buttons = new();
        public int TimeoutSeconds;
        internal string Id = "";
        internal DateTime Created;
        internal string? Key;      // the answer, null = not answered
        internal bool Replaced;
        internal bool TimedOut(DateTime nowUtc) => Key == null && !Replaced && nowUtc >= Created.AddSeconds(TimeoutSeconds);
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Dialog> All = new();
    private static Dialog? _open;
    private static int _n;

    /// <summary>{"title":…,"text":…,"buttons":[{"key":…,"label":…}],"timeout":秒}; a bad body throws
    /// ArgumentException with the message for the page. The timeout defaults to 60 s; a button without
    /// a label shows its key.</summary>
    public static Dialog Parse(string? body)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body!); }
        catch (JsonException e) { throw new ArgumentException("body 不是 JSON：" + e.Message); }
        using (doc)
        {
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) throw new ArgumentException("body 要是一个对象");
            string? Str(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var d = new Dialog { Title = Str(r, "title") ?? "", Text = Str(r, "text") ?? "", TimeoutSeconds = 60 };
            if (d.Title.Trim().Length == 0) throw new ArgumentException("要有 title");
            if (!r.TryGetProperty("buttons", out var bs) || bs.ValueKind != JsonValueKind.Array || bs.GetArrayLength() == 0)
                throw new ArgumentException("要有 buttons: [{\"key\":…,\"label\":…}]");
            foreach (var b in bs.EnumerateArray())
            {
                string? key = b.ValueKind == JsonValueKind.Object ? Str(b, "key") : null;
                if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("每个按钮要有 key");
                if (d.Buttons.Any(x => x.Key == key)) throw new ArgumentException("按钮 key 重复：" + key);
                d.Buttons.Add((key!, Str(b, "label") is { Length: > 0 } l ? l : key!));
            }
            if (r.TryGetProperty("timeout", out var t))
            {
                if (t.ValueKind != JsonValueKind.Number || !t.TryGetInt32(out int s) || s <= 0)
                    throw new ArgumentException("timeout 要是正整数（秒）");
                d.TimeoutSeconds = s;
            }
            return d;
        }
    }

    /// <summary>Opens the dialog, replacing the one still open, and returns its id.</summary>
    public static string Create(Dialog dialog, DateTime nowUtc)
    {
        lock (Gate)
        {
            if (_open != null) _open.Replaced = true;
            dialog.Id = "d" + ++_n;
            dialog.Created = nowUtc;
            All[dialog.Id] = dialog;
            _open = dialog;
            return dialog.Id;
        }
    }

    /// <summary>Null while the dialog waits for its answer, then {state: answered/replaced/timeout, key}.
    /// An unknown id throws KeyNotFoundException.</summary>
    public static object? Get(string id, DateTime nowUtc)
    {
        lock (Gate)
        {
            if (!All.TryGetValue(id, out var d)) throw new KeyNotFoundException("没有这个对话：" + id);
            string? state = d.Key != null ? "answered" : d.Replaced ? "replaced" : d.TimedOut(nowUtc) ? "timeout" : null;
            return state == null ? null : new { state, key = d.Key };
        }
    }

    /// <summary>Answers once, with one of the dialog's own keys; false when answered, replaced, timed out,
    /// or for an unknown id or key.</summary>
    public static bool Answer(string? id, string? key, DateTime nowUtc)
    {
        lock (Gate)
        {
            if (id == null || !All.TryGetValue(id, out var d) || d.Key != null || d.Replaced || d.TimedOut(nowUtc)
                || !d.Buttons.Any(b => b.Key == key)) return false;
            d.Key = key;
            return true;
        }
    }

    /// <summary>The dialog still waiting for its answer, if any.</summary>
    internal static Dialog? Open(DateTime nowUtc)
    {
        lock (Gate) return _open != null && _open.Key == null && !_open.Replaced && !_open.TimedOut(nowUtc) ? _open : null;
    }
}

/// <summary>Shows DialogLogic's open dialog on the game's current screen; a click on one of its buttons
/// answers it. It goes away once answered, replaced or timed out.</summary>
internal static class DialogPanel
{
    private const string Name = "fmfc-dialog";

    private static DialogLogic.Dialog? _shown;
    private static VisualElement? _box;
    private static string? _logged;

    private static bool Attached(VisualElement? e) { try { return e?.panel != null; } catch { return false; } }
    private static void LogOnce(string m) { if (_logged == m) return; _logged = m; Plugin.L.LogWarning("FmFc dialog: " + m); }

    /// <summary>Every frame: shows a new open dialog, reattaches a detached one, hides a settled one.</summary>
    public static void Tick()
    {
        var open = DialogLogic.Open(DateTime.UtcNow);
        if (open == null) { if (_shown != null) Hide(); return; }
        if (ReferenceEquals(open, _shown) && Attached(_box)) return;
        Show(open);
    }

    private static void Show(DialogLogic.Dialog d)
    {
        Hide();
        _shown = d;   // also when no screen is shown yet: Tick retries while the box is unattached
        try
        {
            var panel = UiBridge.NewestShownTree();
            if (panel == null) { LogOnce("no shown game panel for the dialog"); return; }
            _box = new VisualElement { name = Name };
            var s = _box.style;
            s.position = Position.Absolute; s.width = 440;
            s.left = (Screen.width - 440) / 2f; s.top = Screen.height / 3f;
            s.backgroundColor = new Color(0.08f, 0.09f, 0.12f, 0.98f);
            s.borderTopWidth = 3; s.borderTopColor = new Color(0.16f, 0.45f, 0.85f);
            s.borderTopLeftRadius = s.borderTopRightRadius =
                s.borderBottomLeftRadius = s.borderBottomRightRadius = 4;
            s.paddingLeft = s.paddingRight = 14; s.paddingTop = s.paddingBottom = 10;
            _box.Add(Text(Name + "-title", d.Title, 15, Color.white));
            if (d.Text.Length > 0) _box.Add(Text(Name + "-text", d.Text, 13, new Color(0.82f, 0.84f, 0.88f)));
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row; row.style.marginTop = 10;
            foreach (var (key, label) in d.Buttons)
            {
                var b = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((System.Action)(() => OnClick(d, key)))) { text = label, name = Name + "-button" };
                b.style.color = Color.white; b.style.fontSize = 13;
                b.style.backgroundColor = new Color(0.22f, 0.25f, 0.31f, 1f);
                b.style.marginRight = 8; b.style.paddingLeft = b.style.paddingRight = 12;
                UiBridge.UseFont(b);
                row.Add(b);
            }
            _box.Add(row);
            panel.Add(_box); _box.BringToFront();
            Plugin.L.LogInfo("FmFc dialog " + d.Id + " shown on " + UiBridge.NewestShownId());
        }
        catch (Exception e) { LogOnce("show: " + e.Message); _box = null; }
    }

    private static Label Text(string name, string text, float size, Color color)
    {
        var l = new Label(text) { name = name };
        l.style.fontSize = size; l.style.color = color; l.style.whiteSpace = WhiteSpace.Normal;
        UiBridge.UseFont(l);
        return l;
    }

    private static void OnClick(DialogLogic.Dialog d, string key)
    {
        try
        {
            // A click after the dialog settled (timed out between frames) is refused and only logged.
            if (DialogLogic.Answer(d.Id, key, DateTime.UtcNow)) Plugin.L.LogInfo($"FmFc dialog {d.Id}: answered {key} (game)");
            else LogOnce($"{d.Id}: answer {key} refused");
            Hide();
        }
        catch (Exception e) { LogOnce("click: " + e.Message); }
    }

    private static void Hide()
    {
        try { _box?.RemoveFromHierarchy(); } catch { }
        _box = null; _shown = null;
    }
}
