/*
 * Holds one match's rule values as int fields addressed by string keys. It starts from a
 * hard-coded fallback, and saved rules from the options object overwrite that fallback key by key.
 * Every write goes through Set, which clamps the value to the range listed for that key in
 * SettingsLogic.RuleFields, so Step and Flip edits also stay in range. ToJson exports the values
 * plus Remember, and the text helpers format difficulty, half length and the frame title.
 */
using System;
using System.Text.Json.Nodes;

namespace FmFc;

/// <summary>这一场比赛的设置。开关类数值:0=关/不,1=开/是;各项按协议声明的范围钳制。</summary>
internal sealed class MatchRules
{
    public const string ExportKey = "fmfc_rules";
    public static readonly string[] Switches = { "injuries", "offside", "cards", "handball" };

    public int Half;
    public int Difficulty;
    public int Injuries;
    public int Offside;
    public int Cards;
    public int Handball;

    /// <summary>是否记住这次的改动。</summary>
    public bool Remember;

    /// <summary>解析不到时的硬编码兜底。</summary>
    public static MatchRules Fallback()
        => new() { Half = 4, Difficulty = 3, Injuries = 1, Offside = 1, Cards = 1, Handball = 1 };

    /// <summary>进这一场时的初值:保存的规则逐项覆盖兜底值。</summary>
    public static MatchRules Initial(JsonObject? opts)
    {
        var r = Fallback();
        // opts?["rules"] is null when opts is null. Each pair from CleanRules goes through Set, so
        // saved values outside the protocol range are clamped, and a key missing from RuleFields
        // throws ArgumentException.
        foreach (var (k, v) in SettingsLogic.CleanRules(opts?["rules"])) r.Set(k, v);
        return r;
    }

    /// <summary>是否弹赛前询问(ask_rules 开关)。</summary>
    public static bool ShouldAsk(JsonObject? opts) => SettingsLogic.FlagOn(opts, "ask_rules");

    /// <summary>
    /// Unknown keys throw ArgumentException, the same as in Set and Limits.
    /// </summary>
    public int Get(string key) => key switch
    {
        "half" => Half,
        "difficulty" => Difficulty,
        "injuries" => Injuries,
        "offside" => Offside,
        "cards" => Cards,
        "handball" => Handball,
        _ => throw new ArgumentException(key),
    };

    public void Set(string key, int v)
    {
        // Limits throws before the switch for a key absent from RuleFields, so the throw below
        // only covers a key that has a range but no field here. Example: if half's range tops out
        // at 10, Step("half", 3) from 9 computes 12 and stores 10.
        var (min, max) = Limits(key);
        v = Math.Max(min, Math.Min(max, v));
        switch (key)
        {
            case "half": Half = v; return;
            case "difficulty": Difficulty = v; return;
            case "injuries": Injuries = v; return;
            case "offside": Offside = v; return;
            case "cards": Cards = v; return;
            case "handball": Handball = v; return;
        }
        throw new ArgumentException(key);
    }

    /// <summary>协议声明的范围(RuleFields),找不到 ArgumentException。</summary>
    public static (int Min, int Max) Limits(string key)
    {
        foreach (var f in SettingsLogic.RuleFields)
            if (f.Item1 == key) return (f.Item3, f.Item4);
        throw new ArgumentException(key);
    }

    /// <summary>±delta(钳到协议范围)。</summary>
    public void Step(string key, int delta) => Set(key, Get(key) + delta);

    /// <summary>开关翻转(1↔0)。</summary>
    public void Flip(string key) => Set(key, Get(key) == 1 ? 0 : 1);

    /// <summary>难度名按协议顺序(DifficultyNames)。</summary>
    public string DifficultyText(bool zh)
        => zh ? SettingsLogic.DifficultyNames[Difficulty]
              : new[] { "Beginner", "Amateur", "Semi-Pro", "Professional", "World Class", "Legendary" }[Difficulty];

    public string HalfText(bool zh)
        => zh ? Half + " 分钟" : Half + " min";

    /// <summary>还原成 JSON 对象(含 remember)。</summary>
    public JsonObject ToJson() => new()
    {
        ["half"] = Half,
        ["difficulty"] = Difficulty,
        ["injuries"] = Injuries,
        ["offside"] = Offside,
        ["cards"] = Cards,
        ["handball"] = Handball,
        ["remember"] = Remember,
    };

    /// <summary>
    /// MemberwiseClone gives an independent copy because every instance field is an int or a bool.
    /// </summary>
    public MatchRules Clone() => (MatchRules)MemberwiseClone();

    /// <summary>画框上方的标题:空或只有空白时用默认标题。</summary>
    public static string Title(string? capTitle, bool zh)
    {
        // A null, empty or all-whitespace capTitle falls through to the default title for the
        // chosen language; otherwise the trimmed text is used.
        var t = (capTitle ?? "").Trim();
        return t.Length > 0 ? t : (zh ? "本场比赛设置" : "Match settings");
    }
}
