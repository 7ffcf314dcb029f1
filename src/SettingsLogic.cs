/*
 * Pure settings-menu logic: it finds where the loader and its options.json live, reads values out
 * of that JSON with forgiving defaults, and writes single keys back without disturbing the rest.
 * AppDir and IsDevDir both call ResolveAppDir, which tries the LocalApplicationData folder, then
 * the environment variable, then CfgAppDir. OptionsPathFor then places options.json. ParseOptions
 * feeds FlagOn, ControllerOf, CleanRules and RulesText, which fall back to defaults on missing or
 * odd values. SaveFlag, SaveController and SaveValue all go through SetValue, back up an
 * unparseable file to .bad, and write through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
#nullable enable

namespace FmFc;

/// <summary>
/// 设置菜单的纯逻辑 —— 不碰 Unity / BepInEx / 游戏，所以测试直接能测。
/// （<see cref="SettingsTab"/> 里那层才是 IL2CPP 的 UI。）
/// </summary>
internal static class SettingsLogic
{
    /// <summary>
    /// 「本场比赛设置」各项：键 = options.json 里 rules 对象的项、显示名、合法取值区间。
    /// </summary>
    public static readonly (string Key, string Label, int Min, int Max)[] RuleFields =
    {
        ("difficulty",     "难度",                          0, 5),
        ("half",           "半场时长",                      1, 20),
        ("injuries",       "受伤",                          0, 1),
        ("offside",        "越位",                          0, 1),
        ("cards",          "出牌（黄牌 / 红牌）",           0, 1),
        ("handball",       "手球犯规",                      0, 1),
    };

    /// <summary>难度的 0–5 对应的名字（RuleFields 的 difficulty 行就按这套显示）。</summary>
    public static readonly string[] DifficultyNames = { "新手", "业余", "半职业", "职业", "世界级", "传奇" };

    /// <summary>options.json 里 <c>controller</c> 的取值（小写英文键、显示名、英文名）；读不到时按 "auto"。</summary>
    public static readonly (string Key, string Label, string English)[] Controllers =
    {
        ("auto",     "自动",  "Auto"),
        ("keyboard", "键鼠",  "Keyboard"),
        ("pad",      "手柄",  "Gamepad"),
    };

    // 缩进写出 —— 达人要手工编辑 options.json。
    public static readonly JsonSerializerOptions WriteOpt = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>（options.json 里的 key、显示名、一句话说明）。</summary>
    public static readonly (string Key, string Label, string Hint)[] Flags =
    {
        ("ask_rules",      "每场前弹「本场比赛设置」",   "开：每次开踢前先问难度、半场时长等；关：不问，直接用上次记住的（没有就用 FC 现有设置）。"),
        ("confirm_result", "FC 退出后弹确认窗口",       "开：踢完退出 FC 后，先弹窗让你核对比分和进球人再写进 FM；关：比赛一结束就直接写进 FM。"),
        ("preflight",      "启动前自检",                "开：开踢前检查 Live Editor、假反作弊启动器、Defender、Steam 等并尽量修好；关：跳过检查。"),
        ("feedback_offer", "出错后问要不要反馈",        "开：踢比赛出错时弹窗问要不要把日志发给作者；关：不问。"),
    };

    /// <summary>测试用：直接给出「包的位置」，作为 config 那一级的候选。</summary>
    internal static string CfgAppDir = "";

    /// <summary>
    /// Second candidate for the loader directory, read through SafeEnv by AppDir and IsDevDir.
    /// </summary>
    public const string AppDirEnv = "FMFC_APPDIR";

    /// <summary>「工具在跑」指示的心跳新鲜度（秒）。</summary>
    public const double HeartbeatFreshSeconds = 15;

    /// <summary>options.json 里 <c>controller</c> 的键。</summary>
    public const string ControllerKey = "controller";

    public const string ControllerHint =
        "自动＝选边页上你动了手柄就按手柄流程（赛前界面由你用手柄按开始比赛），没动就自动用键盘开赛；键鼠＝始终自动开赛，不等手柄；手柄＝选边页等你用手柄选边（最多 90 秒），赛前界面由你用手柄按开始比赛。";

    /// <summary>
    /// 装载器装在哪：LocalApplicationData 下的目录优先，其次 FMFC_APPDIR（<see cref="AppDirEnv"/>），
    /// 再次 <see cref="CfgAppDir"/>。
    /// </summary>
    public static string AppDir
    {
        get
        {
            // Resolved again on every read, so a folder created later or a changed CfgAppDir is
            // picked up; the source is discarded here.
            return ResolveAppDir(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                SafeEnv(AppDirEnv), CfgAppDir, Directory.Exists, out _);
        }
    }

    /// <summary>是开发版（目录来自 env:FMFC_APPDIR 或 config）吗？决定「自动更新」能不能开。</summary>
    public static bool IsDevDir
    {
        get
        {
            ResolveAppDir(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                SafeEnv(AppDirEnv), CfgAppDir, Directory.Exists, out var src);
            // Both "local" and "none" count as not dev, so a machine with no folder at all and no
            // override still reports false.
            return src == "env" || src == "config";
        }
    }

    private static string? SafeEnv(string name)
    {
        // A failure to read the variable is treated as unset, so resolution simply falls through
        // to the config candidate.
        try { return Environment.GetEnvironmentVariable(name); }
        catch { return null; }
    }

    /// <summary>
    /// 纯逻辑：装载器目录怎么定（local → env → config）。都不存在时 source = "none"，仍返回 local。
    /// </summary>
    public static string ResolveAppDir(string localAppData, string? envDir, string? cfgDir, Func<string, bool> dirExists, out string source)
    {
        // A null localAppData gives the relative path "FMFC" rather than an exception.
        string local = Path.Combine(localAppData ?? "", "FMFC");
        source = "local";
        if (dirExists(local)) return local;
        // Fixed order, env before config; the first non-empty candidate that exists wins. Example:
        // envDir "\"C:\\x\"" is trimmed to C:\x before the existence check.
        foreach (var (src, raw) in new[] { ("env", envDir), ("config", cfgDir) })
        {
            // 引号容错：启动脚本里常是带引号的绝对路径。
            string dir = (raw ?? "").Trim().Trim('"');
            if (dir.Length == 0 || !dirExists(dir)) continue;
            source = src;
            return dir;
        }
        source = "none";
        // When nothing exists the local path is still returned, and only source == "none" tells
        // callers it is missing.
        return local;
    }

    /// <summary>options.json 的路径：有 pathsEnv 就放在它旁边，否则在包目录的 config 下。</summary>
    public static string OptionsPathFor(string? pathsEnv, string appDir)
    {
        try
        {
            // Example: pathsEnv "D:\\p\\paths.json" gives "D:\\p\\options.json". For a root path,
            // GetDirectoryName returns null, Path.Combine throws, and the catch falls back to the
            // package directory.
            if (!string.IsNullOrEmpty(pathsEnv))
                return Path.Combine(Path.GetDirectoryName(pathsEnv)!, "options.json");
        }
        catch { }   // 有些环境 GetDirectoryName 会炸 —— 回退到包目录
        return Path.Combine(appDir, "config", "options.json");
    }

    // ---- 弹窗停留多久 ----
    // 失败的消息多留一会儿，来得及看
    public static float MessageSeconds(bool ok) => ok ? 6f : 12f;
    /// <summary>
    /// until &lt;= 0 means nothing is scheduled, so it never expires. Example: a failure shown at
    /// 100 gets until 112 and expires once now reaches 112.
    /// </summary>
    public static bool MessageExpired(float until, float now) => until > 0 && now >= until;

    // ---- 「当前选中哪个开关」 ----

    /// <summary>
    /// 选中 = 底边有线：α &gt; 0.05 且 宽 ≥ 1。
    /// </summary>
    public static bool LooksSelected(float borderBottomAlpha, float borderBottomWidth) =>
        borderBottomAlpha > 0.05f && borderBottomWidth >= 1f;

    // ---- options.json 里开关的读写 ----

    /// <summary>读不到 / 解析不了 → null（调用方：开关按默认开）。</summary>
    public static JsonObject? ParseOptions(string? text)
    {
        try
        {
            if (text is null) return null;
            // A leading BOM is stripped so a file saved with one still parses; whitespace-only
            // text counts as absent, not broken.
            text = text.TrimStart('\uFEFF');
            if (text.Trim().Length == 0) return null;
            // Valid JSON that is not an object, such as an array, also yields null.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch { return null; }
    }

    /// <summary>缺失 = 开。</summary>
    public static bool FlagOn(JsonObject? o, string key)
    {
        try
        {
            // A missing key, a JSON null, or an object or array value all count as on.
            if (o?[key] is not JsonValue v) return true;
            // Only a literal false turns a flag off; the string "false" or the number 0 still read
            // as on.
            return Kind(v) != JsonValueKind.False;
        }
        catch { return true; }
    }

    /// <summary>
    /// The kind comes from a round trip through JsonElement, so values built in code and values
    /// parsed from text classify alike.
    /// </summary>
    private static JsonValueKind Kind(JsonNode n) => JsonSerializer.SerializeToElement(n).ValueKind;

    /// <summary>新文件内容：只动一个 key；文件损坏就整体重写并说明（达人要手工能改，不该静默吞掉）。</summary>
    public static string SetFlag(string? existing, string key, bool value, out bool wasBroken)
        => SetValue(existing, key, JsonValue.Create(value), out wasBroken);

    /// <summary>
    /// 通用：新文件内容，只动一个 key（值可以是字符串 / 数字 / 对象）。
    /// </summary>
    public static string SetValue(string? existing, string key, JsonNode value, out bool wasBroken)
    {
        wasBroken = false;
        JsonObject? o = null;
        if (existing is not null)
        {
            o = ParseOptions(existing);
            // Broken means non-blank text that did not parse to an object. A JSON array therefore
            // counts as broken and is replaced by a fresh object.
            if (o is null && existing.TrimStart('\uFEFF').Trim().Length > 0) wasBroken = true;
        }
        o ??= new JsonObject();
        // The indexer replaces the key if present or appends it; all other keys stay as they were.
        o[key] = value;
        return o.ToJsonString(WriteOpt);
    }

    /// <summary>写开关：原子（tmp + Move）；坏文件先另存 .bad 再覆盖。返回 null = 成功。</summary>
    public static string? SaveFlag(string path, string key, bool value)
        => SaveValue(path, key, JsonValue.Create(value));

    /// <summary>写任意值的项：原子（tmp + Move）；坏文件先另存 .bad 再覆盖。返回 null = 成功。</summary>
    public static string? SaveValue(string path, string key, JsonNode value)
    {
        try
        {
            // A missing file is passed as null, giving a new object containing only this key.
            string newText = SetValue(File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null,
                                      key, value, out bool broken);
            // If the backup fails it is ignored and the write still goes ahead; an older .bad file
            // is overwritten.
            if (broken) try { File.Copy(path, path + ".bad", true); } catch { }   // 坏文件先留份再覆盖 —— 达人的文件不能静默没了
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tmp = path + ".tmp";
            // The content goes to a sibling .tmp file first, so a failure mid-write leaves the
            // existing options.json untouched.
            File.WriteAllText(tmp, newText, new UTF8Encoding(false));   // 不带 BOM
            File.Move(tmp, path, true);
            // null signals success; any exception is returned as its message rather than thrown.
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>options.json 里记着的「手柄设置」是哪个值；读不到 / 写的不是认得的几种 → "auto"。</summary>
    public static string ControllerOf(JsonObject? o)
    {
        try
        {
            // Only string values are considered, so a number or a missing key gives "auto".
            // Matching ignores case and returns the lowercase key, e.g. "PAD" gives "pad".
            if (o?[ControllerKey] is JsonValue v && Kind(v) == JsonValueKind.String)
            {
                string s = v.GetValue<string>();
                foreach (var (key, _, _) in Controllers)
                    if (string.Equals(s, key, StringComparison.OrdinalIgnoreCase)) return key;
            }
        }
        catch { }
        return "auto";
    }

    /// <summary>
    /// 把任意大小写的写法规范成 <see cref="Controllers"/> 的键；认不得 → null。
    /// </summary>
    public static string? NormalizeController(string? v)
    {
        foreach (var (key, _, _) in Controllers)
            if (string.Equals(v, key, StringComparison.OrdinalIgnoreCase)) return key;
        // A null input matches no key and also ends here.
        return null;
    }

    /// <summary>
    /// 新文件内容改选：新值不是认识的几种 → 抛 ArgumentException。
    /// </summary>
    public static string SetController(string? existing, string value, out bool wasBroken)
        => SetValue(existing, ControllerKey,
                    JsonValue.Create(NormalizeController(value)
                                     ?? throw new ArgumentException("controller: " + value))!,
                    out wasBroken);

    /// <summary>
    /// 改选「手柄设置」。返回 null = 成功，否则 = 原因。文件本身坏掉时也会<b>先另存一份</b> options.json.bad 再写。
    /// </summary>
    public static string? SaveController(string path, string value)
    {
        string? v = NormalizeController(value);
        // The value is checked before the file is touched, so an unknown value returns a reason
        // instead of throwing as SetController does.
        return v is null ? "unknown controller value: " + value : SaveValue(path, ControllerKey, JsonValue.Create(v)!);
    }

    /// <summary>
    /// 「本场比赛设置」当前取值：rules 对象里已知的键、值是整数（或布尔）且落在该项合法区间。
    /// </summary>
    public static (string Key, int Val)[] CleanRules(JsonNode? rules)
    {
        var outp = new List<(string, int)>();
        // Missing or non-object rules give an empty array.
        if (rules is not JsonObject o) return outp.ToArray();
        // Output follows the RuleFields order, not the file order; keys not listed there are
        // ignored.
        foreach (var (key, _, min, max) in RuleFields)
        {
            try
            {
                // JSON null, nested objects and arrays skip this field.
                if (o[key] is not JsonValue v) continue;
                int n;
                switch (Kind(v))
                {
                    // Booleans map to 1 and 0, so true is accepted for switches and even for
                    // "half", where 1 is within 1–20.
                    case JsonValueKind.True:  n = 1; break;
                    case JsonValueKind.False: n = 0; break;
                    case JsonValueKind.Number:
                        var d = v.GetValue<double>();
                        // Example: 10.0 is kept as 10, while 1.5 is skipped.
                        if (d != Math.Floor(d) || double.IsInfinity(d)) continue;   // 只收整数：1.5 这类不截成 1
                        n = (int)d;
                        break;
                    // Strings such as "5" are not converted and are skipped.
                    default: continue;
                }
                // Out-of-range values are dropped silently, e.g. difficulty 7 or half 0.
                if (n >= min && n <= max) outp.Add((key, n));
            }
            catch { }
        }
        return outp.ToArray();
    }

    /// <summary>
    /// 「本场比赛设置」当前取值，成一行（<c>难度 半职业，半场时长 10 分钟</c>）；读不到任何项 → null。
    /// </summary>
    public static string? RulesText(JsonObject? opts)
    {
        var kv = CleanRules(opts?["rules"]);
        // A null opts object reaches here as empty and also returns null.
        if (kv.Length == 0) return null;
        var parts = kv.Select(kv =>
        {
            // This lookup always finds a match because CleanRules only emits keys from RuleFields.
            var (_, label, _, _) = RuleFields.First(x => x.Key == kv.Key);
            // Indexing is in range because difficulty was kept to 0–5, one value per name.
            // Example: {"difficulty":2,"half":10} gives "难度 半职业，半场时长 10 分钟".
            string shown = kv.Key == "difficulty" ? DifficultyNames[kv.Val]
                         : kv.Key == "half"       ? kv.Val + " 分钟"
                         : kv.Val == 1            ? "开" : "关";
            return label + " " + shown;
        });
        return string.Join("，", parts);
    }

    /// <summary>在跑判据（纯逻辑）：有心跳且龄小于 <see cref="HeartbeatFreshSeconds"/> → true。null = 从没写过。</summary>
    public static bool WatcherAlive(DateTime? heartbeatUtc, DateTime nowUtc)
        => heartbeatUtc is DateTime t && (nowUtc - t).TotalSeconds < HeartbeatFreshSeconds;

    /// <summary>
    /// 「工具在跑」指示在顶栏里的左边距：贴在游戏标签栏（或更靠右的另一栏）右缘之后。
    /// </summary>
    public static float TabLeft(float gameTabsXMax, float hostX, float otherXMax, float otherWidth)
    {
        // 另一栏的右缘比游戏标签栏更靠右时以它为准
        float other = !float.IsNaN(otherXMax) && !float.IsNaN(otherWidth) && otherWidth > 1f && otherXMax > gameTabsXMax - 1f
            ? otherXMax : gameTabsXMax;
        // Example: gameTabsXMax 400 and another bar ending at 450 with width 80, hostX 100, gives
        // 450 − 100 + 6 = 356.
        return other - hostX + 6f;
    }

    /// <summary>
    /// 读 <c>current-version.txt</c> 首行；读不到 / 为空 / 超过 60 字 → null。
    /// </summary>
    public static string? ReadInstalledVersion(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Only the first line is used; Trim also removes a trailing \r, so "1.2.3\r\n" gives
            // "1.2.3".
            string s = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF').Split('\n')[0].Trim();
            return s.Length is > 0 and <= 60 ? s : null;
        }
        catch { return null; }
    }
}
