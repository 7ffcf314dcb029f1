/*
 * A small HTTP/1.1 server that listens only on the loopback address and serves two things: an HTML
 * page embedded in the assembly, and a JSON API behind it. An accept loop on a background thread
 * hands each connection to the thread pool. Each connection carries one request, which goes
 * through these steps in order: the peer address check, header parsing, Host/Origin/Sec-Fetch-Site
 * checks, the POST marker and body read, and finally the router. Every API reply is HTTP 200 with
 * either an {ok:true,data} or an {ok:false,error} envelope. The handlers only validate JSON input
 * and shape JSON output; the real work stays in Plan, Teams, People, Exporter and Hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace FmFc;

// 127.0.0.1:18767 的本地页面。
//
// 边界：
// - 只绑 loopback，收到非本机连接直接断开。
// - 每个请求都校验 Host 头——这是防 DNS 重绑定和跨站请求的那一道。页面
//   **不设** Access-Control-Allow-Origin *：同源的 fetch 不需要它，要它的
//   只可能是外站。
// - POST 必须带 X-FmFc: 1。浏览器表单和 <img> 都带不了自定义头。
//
// 接口：
//   GET  /api/state    整页需要的东西
//   GET  /api/teams    当前存档里能找到的球队
//   GET  /api/players?q=  按名字搜人员索引
//   POST /api/team     {"club": "全名", "id": 编号}——选球队
//   POST /api/settings {"autoSkip":true}
//   POST /api/arm      {"my":2,"opp":1,"goals":[…],"oppGoals":[…],
//                       "stats":{"mine":{…},"opp":{…}}}
//   POST /api/cancel
//   POST /api/export   {"opp":"对方球队","oppId":编号,"mineHome":true/false}
//   POST /api/dialog   插入一个对话，回 {"id":…}
//   GET  /api/dialog   ?id=…  读回答
//   POST /api/dialog/answer  {"id":…,"key":…}
//   GET  /api/squad    当前球队的名单（?club=全名&id=编号）
//   POST /api/feedback 请辅助程序收一份诊断包（要辅助程序在跑）
//   GET  /api/diag/person?id=&force=1   单号诊断
//   GET  /api/diag/virtual?id=&force=1
//   GET  /api/diag/teamgraph?club=&id=
//   GET  /api/diag/screen?id=
//   GET  /api/diag/squadapi?team=&make=1&paths=
//   GET  /api/diag/props?ref=类型[&rx=正则]
//   GET  /api/debug/hide  看现在是不是把"指定的人"藏起来了
//   POST /api/debug/hide {"ids":[…]} **调试注入**，要开 [Debug] AllowInjection
internal static class Web
{
    /// <summary>
    /// Fixed port shared by the listener, the Host and Origin allow-lists below and the logged
    /// entry URL.
    /// </summary>
    public const int Port = 18767;
    /// <summary>
    /// Host header values accepted for a request; the incoming header is lowercased before the
    /// comparison, so these entries must stay lowercase.
    /// </summary>
    static readonly string[] Hosts = { $"127.0.0.1:{Port}", $"localhost:{Port}" };
    /// <summary>
    /// Origin values accepted when a request carries an Origin header at all; they are compared
    /// after lowercasing, the same as Hosts.
    /// </summary>
    static readonly string[] Origins = { $"http://127.0.0.1:{Port}", $"http://localhost:{Port}" };
    static readonly JsonSerializerOptions Opt = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // 中文原样吐出来
    };

    /// <summary>
    /// Returns at once; because the thread is a background thread, it does not keep the process
    /// alive.
    /// </summary>
    public static void Start()
    {
        new Thread(Loop) { IsBackground = true, Name = "FmFcWeb" }.Start();
    }

    /// <summary>
    /// If binding the port fails, the error is logged and the thread ends, leaving the plugin with
    /// no web server at all. Otherwise the loop accepts connections forever.
    /// </summary>
    static void Loop()
    {
        TcpListener l;
        try { l = new TcpListener(IPAddress.Loopback, Port); l.Start(); }
        catch (Exception e) { Plugin.L.LogError($"web server on 127.0.0.1:{Port}: {e.Message}"); return; }
        Plugin.L.LogInfo($"entry page: http://127.0.0.1:{Port}/");
        while (true)
        {
            try
            {
                // Accepting stays on this thread while each request runs on the thread pool, so a
                // slow client cannot hold up the next accept.
                var client = l.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
            catch (Exception e) { Plugin.L.LogWarning("web accept: " + e.Message); Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// Bytes of the embedded page, loaded on the first GET of / and reused after that. If the
    /// resource is missing, the fallback text is what gets cached.
    /// </summary>
    static byte[]? _page;

    /// <summary>
    /// Writes a complete response with Connection: close. Only 200/400/403/404 get a proper reason
    /// phrase; any other code is sent as "Error". The CSP header allows inline script and style and
    /// same-origin fetches only, which is what the single embedded page relies on.
    /// </summary>
    static void Send(NetworkStream s, int code, string type, byte[] body)
    {
        string status = code switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", _ => "Error" };
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {code} {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
            "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; " +
            "style-src 'unsafe-inline'; connect-src 'self'; " +
            "frame-ancestors 'none'\r\n" +
            "Connection: close\r\n\r\n");
        s.Write(head, 0, head.Length);
        s.Write(body, 0, body.Length);
    }

    /// <summary>
    /// Serves exactly one request per connection. Any exception is logged as a warning and the
    /// connection is dropped without a response.
    /// </summary>
    static void Handle(TcpClient client)
    {
        // Disposing the client on every exit path closes the socket, which matches the Connection:
        // close header sent by Send.
        using var _ = client;
        try
        {
            client.ReceiveTimeout = 5000; client.SendTimeout = 5000;
            // Peers that are not loopback are dropped silently, without any response bytes.
            if (client.Client.RemoteEndPoint is not IPEndPoint remote || !IPAddress.IsLoopback(remote.Address)) return;
            var s = client.GetStream();
            // Request line and headers must fit in 16 KiB. A POST body that was read along with
            // them is copied out later.
            var buf = new byte[16384];
            int n = 0, sep = -1;
            // 读到请求头结束
            while (sep < 0 && n < buf.Length)
            {
                // Each read appends after the bytes already read, and the loop stops once the
                // blank line is found or the buffer is full.
                int r = s.Read(buf, n, buf.Length - n);
                if (r <= 0) return;
                n += r;
                // The scan restarts 3 bytes before the new data so that a CRLFCRLF split across
                // two reads is still found. For example, if one read ends in "\r\n\r" and the next
                // starts with "\n", the match begins in the earlier chunk.
                for (int i = Math.Max(0, n - r - 3); i + 3 < n; i++)
                    if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10) { sep = i; break; }
            }
            // Reached when the buffer filled without a blank line, i.e. the headers are larger
            // than 16 KiB.
            if (sep < 0) { Send(s, 400, "text/plain", Encoding.UTF8.GetBytes("bad request")); return; }

            // sep points at the first CR of the blank line, so this slice holds the request line
            // plus the header lines with no empty trailing entry.
            var head = Encoding.ASCII.GetString(buf, 0, sep).Split("\r\n");
            // Only the method and target are used; the HTTP version token is ignored.
            var first = head[0].Split(' ');
            if (first.Length < 2) { Send(s, 400, "text/plain", Encoding.UTF8.GetBytes("bad request")); return; }
            string method = first[0], target = first[1];

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in head.Skip(1))
            {
                int i = line.IndexOf(':');
                if (i <= 0) continue;
                // Header names are matched case-insensitively, and a repeated header keeps its
                // last value. Lines without a colon, or with the colon first, are skipped.
                headers[line[..i].Trim()] = line[(i + 1)..].Trim();
            }

            // DNS 重绑定防护
            if (!headers.TryGetValue("Host", out var host) || !Hosts.Contains(host.ToLowerInvariant()))
            { Send(s, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden host")); return; }
            // A missing Origin is allowed (same-origin GETs and non-browser clients may omit it);
            // only a present but foreign Origin is refused.
            if (headers.TryGetValue("Origin", out var origin) && !Origins.Contains(origin.ToLowerInvariant()))
            { Send(s, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden origin")); return; }
            // As with Origin, a missing Sec-Fetch-Site passes; when present, only same-origin or
            // none (a typed URL) is accepted.
            if (headers.TryGetValue("Sec-Fetch-Site", out var site) && site is not ("same-origin" or "none"))
            { Send(s, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden site")); return; }

            // 拆路径和查询串
            int cut = target.IndexOf('?');
            // The query is parsed form-style: '+' becomes a space before percent-decoding. A key
            // without '=' maps to an empty string, and a repeated key keeps its last value.
            string path = cut < 0 ? target : target[..cut];
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (cut >= 0)
                foreach (var kv in target[(cut + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int e = kv.IndexOf('=');
                    query[Uri.UnescapeDataString((e < 0 ? kv : kv[..e]).Replace('+', ' '))] =
                        e < 0 ? "" : Uri.UnescapeDataString(kv[(e + 1)..].Replace('+', ' '));
                }

            // 读正文
            string? body = null;
            // Every POST needs the custom marker header before its body is read at all; a plain
            // HTML form cannot set it.
            if (method == "POST")
            {
                if (!(headers.TryGetValue("X-FmFc", out var marker) && marker == "1"))
                { Send(s, 403, "text/plain", Encoding.UTF8.GetBytes("missing header")); return; }
                // A missing or unparsable Content-Length counts as 0, so the body becomes an empty
                // string rather than null.
                int len = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var v) ? v : 0;
                // The limit is 64 KiB, and negative lengths are rejected here as well.
                if (len < 0 || len > 65536) { Send(s, 400, "text/plain", Encoding.UTF8.GetBytes("body too large")); return; }
                var data = new byte[len];
                // Some body bytes may have arrived with the headers. For example, n=600 and
                // sep=400 leave 196 bytes after the blank line; they are copied first, and the
                // loop below reads only the rest.
                int have = Math.Min(len, n - (sep + 4));
                if (have > 0) Array.Copy(buf, sep + 4, data, 0, have);
                // If the client closes before the full Content-Length arrives, the request is
                // abandoned without any response.
                while (have < len) { int r = s.Read(data, have, len - have); if (r <= 0) return; have += r; }
                body = Encoding.UTF8.GetString(data);
            }
            else if (method != "GET") { Send(s, 400, "text/plain", Encoding.UTF8.GetBytes("method")); return; }

            // Only GET serves the page. A POST to / falls through to the 404 below.
            if (method == "GET" && path is "/" or "/index.html")
            {
                _page ??= LoadPage();
                Send(s, 200, "text/html; charset=utf-8", _page);
                return;
            }
            // Anything outside /api/ that is not the page gets a plain-text 404.
            if (!path.StartsWith("/api/"))
            {
                Send(s, 404, "text/plain", Encoding.UTF8.GetBytes("not found")); return;
            }

            // API calls always answer 200. Success or failure is carried in the "ok" field of the
            // JSON envelope built by Call.
            Send(s, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Call(method, path, query, body)));
        }
        catch (Exception e) { Plugin.L.LogWarning("web request: " + e.Message); }
    }

    /// <summary>
    /// Entry point for API dispatch, also reachable from code other than Handle. It never throws:
    /// ApiError becomes its message, and any other exception is logged with its stack trace and
    /// returned with an internal-error prefix.
    /// </summary>
    internal static string Call(string method, string path,
    Dictionary<string, string>? q = null, string? body = null)
    {
        // A null query becomes an empty case-insensitive dictionary, so the handlers can always
        // call GetValueOrDefault on it.
        try { return Route(method, path, q ?? new(StringComparer.OrdinalIgnoreCase), body); }
        catch (ApiError e) { return Err(e.Message); }
        catch (Exception e) { Plugin.L.LogWarning($"api {path}: {e}"); return Err("内部错误: " + e.Message); }
    }

    /// <summary>
    /// Marks errors caused by the request itself, whose message is safe to show on the page as it
    /// stands, without logging.
    /// </summary>
    sealed class ApiError : Exception { public ApiError(string m) : base(m) { } }

    /// <summary>
    /// Returns only the out list from People.DupInfo, for the people section of State.
    /// </summary>
    static List<int> UnresDups() { People.DupInfo(out var u); return u; }

    /// <summary>
    /// Reads the resource named exactly "index.html" from this assembly. A missing resource yields
    /// a short HTML notice instead of an error.
    /// </summary>
    static byte[] LoadPage()
    {
        using var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html");
        if (st == null) return Encoding.UTF8.GetBytes("<meta charset=utf-8>index.html missing from the plugin");
        using var ms = new MemoryStream();
        st.CopyTo(ms);
        return ms.ToArray();
    }

    // ---------------- 响应 ----------------

    static string Ok(object? d) => JsonSerializer.Serialize(new Dictionary<string, object?> { ["ok"] = true, ["data"] = d }, Opt);
    /// <summary>
    /// Ok and Err define the only two response shapes the page sees: {"ok":true,"data":…} and
    /// {"ok":false,"error":"…"}.
    /// </summary>
    static string Err(string m) => JsonSerializer.Serialize(new Dictionary<string, object?> { ["ok"] = false, ["error"] = m }, Opt);

    /// <summary>
    /// Dispatch uses method and path together, so a known path called with the wrong method lands
    /// in the default branch as an unknown endpoint.
    /// </summary>
    static string Route(string method, string path, Dictionary<string, string> q, string? body)
    {
        switch (method + " " + path)
        {
            case "GET /api/state":
                return Ok(State());

            case "GET /api/teams":
            {
                // Revalidate runs before List here and in the other team-dependent branches, so
                // answers are built from a freshly checked team table.
                Teams.Revalidate();
                var all = Teams.List();
                // roster = 见过这个球队的名单，dup = 同名的不止一个
                return Ok(all.Select(t => new { club = t.Item1, name = t.Item2, id = t.Item3, derby = t.Item4, national = t.Item5,
                    roster = Rosters.Latest(Teams.PointersOf(t.Item1, t.Item3).ToHashSet()) != null, dup = all.Count(o => o.Item1 == t.Item1) > 1 }));
            }

            case "GET /api/roster":
                return Ok(RosterJson());

            // 按名字搜人：返回 {state, items:[{id,name}]}
            case "GET /api/players":
            {
                // The first search starts the person index if it is empty, and the response
                // carries People.State so the page can show indexing progress. At most 30 rows are
                // returned.
                if (People.Count == 0) People.StartIndex();
                var rows = People.Search(q.GetValueOrDefault("q", ""), 30);
                return Ok(new { state = People.State, items = rows.Select(e => new { id = e.Id, name = e.Name }) });
            }

            case "POST /api/team":
            {
                using var doc = JsonDocument.Parse(body!);
                string? club = doc.RootElement.TryGetProperty("club", out var cl) && cl.ValueKind == JsonValueKind.String ? cl.GetString() : null;
                if (string.IsNullOrWhiteSpace(club)) throw new ApiError("没有选球队");
                // A missing or non-numeric id is treated as 0, and the pair must still match a
                // listed team exactly.
                uint id = doc.RootElement.TryGetProperty("id", out var ti) && ti.ValueKind == JsonValueKind.Number ? ti.GetUInt32() : 0;
                Teams.Revalidate();
                // Only a club and id pair currently in the team list can be chosen; a stale
                // selection from an old list is refused.
                if (!Teams.List().Any(t => t.Item1 == club && t.Item3 == id))
                    throw new ApiError("这个球队没在比赛里见到过（刷新列表再选）");
                Teams.SetClub(club!, id);
                // The person index is restarted after the club changes.
                People.StartIndex();
                return Ok(State());
            }

            case "POST /api/settings":
            {
                // An empty body is parsed as {}, so it fails on the missing autoSkip property
                // rather than on JSON parsing.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body!);
                if (!doc.RootElement.TryGetProperty("autoSkip", out var v) || v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new ApiError("body 要有 autoSkip: true/false");
                // The setting is persisted immediately, and the full state is returned so the page
                // can redraw from a single reply.
                Settings.AutoSkip = v.GetBoolean();
                Settings.Save();
                Plugin.L.LogInfo($"AutoSkip set to {Settings.AutoSkip}");
                return Ok(State());
            }

            case "POST /api/arm":
                return Ok(Arm(body!));

            case "POST /api/cancel":
                // Cancellation is delegated entirely to Plan; the reply is the refreshed state.
                Plan.Cancel();
                return Ok(State());

            case "POST /api/export":
                return Ok(Export(body));

            case "POST /api/dialog":
            {
                DialogLogic.Dialog dlg;
                // Validation errors from DialogLogic.Parse become user-facing messages instead of
                // internal errors.
                try { dlg = DialogLogic.Parse(body); }
                catch (ArgumentException e) { throw new ApiError(e.Message); }
                // 不等结果就返回；读的一端用 GET /api/dialog 取
                var id = DialogLogic.Create(dlg, DateTime.UtcNow);
                Plugin.L.LogInfo($"FmFc dialog {id}: {dlg.Title} [{string.Join(" / ", dlg.Buttons.Select(x => x.Item1))}] timeout {dlg.TimeoutSeconds}s");
                return Ok(new { id });
            }

            case "GET /api/dialog":
                // An unknown id raises KeyNotFoundException, which becomes an ApiError. Otherwise
                // the current answer is returned, evaluated against the current UTC time.
                try { return Ok(new { answer = DialogLogic.Get(q.GetValueOrDefault("id", ""), DateTime.UtcNow) }); }
                catch (KeyNotFoundException e) { throw new ApiError(e.Message); }

            case "POST /api/dialog/answer":
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body!);
                string? id = doc.RootElement.TryGetProperty("id", out var iv) && iv.ValueKind == JsonValueKind.String ? iv.GetString() : null;
                string? key = doc.RootElement.TryGetProperty("key", out var kv) && kv.ValueKind == JsonValueKind.String ? kv.GetString() : null;
                // Answer returns false in every case the message lists (already answered,
                // replaced, timed out, or unknown button), so all of them share one error.
                if (!DialogLogic.Answer(id, key, DateTime.UtcNow))
                    throw new ApiError("这个对话已经答过、被顶掉、超时了，或者没有这个按钮");
                Plugin.L.LogInfo($"FmFc dialog {id}: answered {key} (api)");
                return Ok(new { key });
            }

            case "GET /api/squad":
                return Ok(Squad(q));

            case "POST /api/feedback":
                return Ok(Feedback());

            // 调试：只读诊断
            case "GET /api/diag/person":
            {
                // The id must parse as an integer and be positive; 0, negatives and text are all
                // refused.
                if (!int.TryParse(q.GetValueOrDefault("id", ""), out int did) || did <= 0)
                    throw new ApiError("要 id 参数（人员编号）");
                bool force = q.GetValueOrDefault("force", "") == "1";
                // The result is looked up by the same id that was passed in.
                var r = People.Diagnose(new[] { did }, 12, 60, force)[did];
                return Ok(new { id = r.Id, verdict = r.Verdict, at = r.At, seconds = r.Seconds,
                                scannedMb = r.ScannedMb, timedOut = r.TimedOut,
                                hits = r.Hits.Select(h => h.Line()).ToList() });
            }

            case "GET /api/diag/virtual":
            {
                if (!int.TryParse(q.GetValueOrDefault("id", ""), out int vd) || vd <= 0)
                    throw new ApiError("要 id 参数（人员编号）");
                bool vf = q.GetValueOrDefault("force", "") == "1";
                return Ok(People.VirtualProbe(vd, vf));
            }

            case "GET /api/diag/teamgraph":
            {
                string club = q.GetValueOrDefault("club", "");
                if (string.IsNullOrWhiteSpace(club)) throw new ApiError("要 club 参数（标题栏上的球队名）");
                // A missing or unparsable id becomes 0, which switches the lookup below to
                // name-only matching.
                uint tid = uint.TryParse(q.GetValueOrDefault("id", ""), out var ti) ? ti : 0;
                Teams.Revalidate();
                var fallbackLog = new List<string>();
                // 找不到球队块：先跑一遍兜底枚举，再找一次
                var ptrs = tid != 0 ? Teams.PointersOf(club, tid) : Teams.PointersByName(club);
                // When no team pointer is found, the fallback enumeration runs once and the lookup
                // is retried; its log goes out in the reply either way.
                if (ptrs.Count == 0)
                {
                    Exporter.TeamFallbackRun(club, fallbackLog);
                    ptrs = tid != 0 ? Teams.PointersOf(club, tid) : Teams.PointersByName(club);
                }
                var teams = ptrs.Select(p => new { ptr = "0x" + p.ToString("X"),
                                name = Teams.NameOf(p)?.Full, id = Teams.NameOf(p)?.Id }).ToList();
                // Even with no team found, the reply is still ok:true, with found=false and the
                // fallback log for diagnosis.
                if (ptrs.Count == 0)
                    return Ok(new { club, found = false, fallback = fallbackLog });
                // The graph dictionary is extended in place with the query club, the resolved team
                // pointers in hex, and the fallback log.
                var g = People.TeamGraph(ptrs, 45);
                g["club"] = club;
                g["teams"] = teams;
                g["fallback"] = fallbackLog;
                return Ok(g);
            }

            case "GET /api/diag/screen":
            {
                // These three diagnostics depend on delegates provided by the UI module; a null
                // delegate means that module did not start, and CaptureWhy explains why.
                var sdump = Exporter.ScreenDump;
                if (sdump == null) throw new ApiError("界面模块没有启动：" + Exporter.CaptureWhy);
                return Ok(sdump(q.GetValueOrDefault("id", "")));
            }

            case "GET /api/diag/squadapi":
            {
                var sdiag = Exporter.SquadDiag;
                if (sdiag == null) throw new ApiError("界面模块没有启动：" + Exporter.CaptureWhy);
                try { return Ok(sdiag(q.GetValueOrDefault("team", ""),
                                      q.GetValueOrDefault("make", "") == "1",
                                      q.GetValueOrDefault("paths", ""))); }
                catch (InvalidOperationException e) { throw new ApiError(e.Message); }
            }

            case "GET /api/diag/props":
            {
                var pdump = Exporter.SquadProps;
                if (pdump == null) throw new ApiError("界面模块没有启动：" + Exporter.CaptureWhy);
                // "ref" takes precedence over "type", and FM.UI.TeamReference is the default when
                // neither is given.
                string type = q.GetValueOrDefault("ref", q.GetValueOrDefault("type", "FM.UI.TeamReference"));
                // The type name is limited to 3–80 letters, digits, underscores and dots before it
                // reaches the dump delegate.
                if (!Regex.IsMatch(type, @"^[A-Za-z0-9_.]{3,80}$"))
                    throw new ApiError("ref 是类型全名，如 FM.UI.TeamReference");
                try { return Ok(pdump(type, q.GetValueOrDefault("rx", ""))); }
                catch (InvalidOperationException e) { throw new ApiError(e.Message); }
            }

            // Reading is always allowed; when injection is disabled, the reply shows enabled=false
            // with an empty list.
            case "GET /api/debug/hide":
            {
                // 不配置也能看到状态。AllowInjection 只管写入口。
                return Ok(new {
                    enabled = Plugin.AllowInjection,
                    hidden  = Plugin.AllowInjection ? People.DebugHidden : new List<int>(),
                });
            }

            case "POST /api/debug/hide":
            {
                // Writing requires the AllowInjection config switch.
                if (!Plugin.AllowInjection)
                    throw new ApiError("调试注入没开（配置 [Debug] AllowInjection）");
                var ids = new List<int>();
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var doc = JsonDocument.Parse(body!);
                    // Only positive integers from an "ids" array are kept; other entries are
                    // skipped silently. A missing body or missing array passes an empty list.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("ids", out var p) &&
                        p.ValueKind == JsonValueKind.Array)
                    foreach (var v in p.EnumerateArray())
                        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int id) && id > 0) ids.Add(id);
                }
                // The list handed over replaces the hidden set, and the warning log records every
                // change.
                People.DebugSetHidden(ids);
                Plugin.L.LogWarning("DEBUG injection: person ids treated as absent: " + string.Join(",", ids));
                return Ok(new { hidden = People.DebugHidden });
            }

            // Unknown paths answer as an ApiError, so the client still receives the normal JSON
            // envelope.
            default:
                throw new ApiError("没有这个接口: " + path);
        }
    }

    /// <summary>
    /// Page-facing wrapper: hint always carries the launcher path, whether the request was written
    /// or not.
    /// </summary>
    static object Feedback()
    {
        var r = FeedbackCore();
        return new { ok = r.ok, hint = r.launcher };
    }

    // ---- 诊断包：写请求文件，由辅助程序读 ----
    // 没有辅助程序就别写，不然请求在这里永远没人收。
    internal static (bool ok, string launcher) FeedbackCore()
    {
        // Heartbeat and request files live in a .fmfc folder under the user profile, which the
        // helper program is expected to watch.
        string di = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fmfc");
        string hb = Path.Combine(di, "watcher_heartbeat");
        // A missing heartbeat file becomes a null timestamp, and WatcherAlive decides with it and
        // the current UTC time.
        DateTime? beat = File.Exists(hb) ? File.GetLastWriteTimeUtc(hb) : null;
        string launch = Path.Combine(SettingsLogic.AppDir, "反馈问题.bat");
        // When the helper is not judged alive, nothing is written and false is returned with the
        // batch file path.
        if (!SettingsLogic.WatcherAlive(beat, DateTime.UtcNow))
            return (false, launch);
        // The request file is overwritten on every call, so only the latest request is pending at
        // any time.
        Directory.CreateDirectory(di);
        File.WriteAllText(Path.Combine(di, "feedback_request.json"),
            JsonSerializer.Serialize(new { @in = DateTime.Now.ToString("s"), ua = "plugin-page", v = "0.3.1" }));
        return (true, launch);
    }

    /// <summary>
    /// Returns a one-line summary of the current plan for use outside the page. Any exception
    /// yields a short "unreadable" text with the exception type name.
    /// </summary>
    internal static string PlanBrief()
    {
        try
        {
            // Tick runs first so that the state read under the lock is up to date.
            Plan.Tick();
            lock (Plan.Gate)
            {
                var p = Plan.Current;
                if (p == null) return "没有比赛计划（还没输入比分，也没有从 FC 带回结果）";
                return $"{p.My}-{p.Opp}：{StateText(p.State)}";
            }
        }
        catch (Exception e) { return "读不到（" + e.GetType().Name + "）"; }
    }

    // 0xFFFFFFFE = 进球人未知，uint.MaxValue = 没有助攻
    static string NameOr(uint id) =>
        id == GoalIn.Unknown ? "（未知）" : id == GoalIn.None ? "" : People.Name((int)id) ?? $"#{id}";

    /// <summary>
    /// Builds the roster of the most recent list recorded for the user's team set, or an empty
    /// player list when none has been seen yet.
    /// </summary>
    static object RosterJson()
    {
        var r = Rosters.Latest(Teams.MineSet);
        // Even with no roster, the club field is set so that the page can name the team.
        if (r == null) return new { club = Settings.Club, at = (string?)null, players = Array.Empty<object>() };
        // The first r.Starters entries count as starters; for example, with Starters=11, ids at
        // indices 0 to 10 are marked starter and the rest are not.
        var list = r.Ids.Select((id, i) => new { id, name = NameOr(id), starter = i < r.Starters }).ToList();
        return new { club = Settings.Club, at = r.At.ToLocalTime().ToString("MM-dd HH:mm:ss"), players = list };
    }

    /// <summary>
    /// Prepares a result plan. The preconditions run in a fixed order: hooks installed, club known
    /// (possibly picked automatically), club seen in a match, not ambiguous, game date readable.
    /// Only then is the body parsed.
    /// </summary>
    static object Arm(string body)
    {
        // Arming is meaningless without the game hooks installed, so it is refused before any
        // other check.
        if (!Hooks.Ok) throw new ApiError("钩子没装上：" + Hooks.Reason);
        Teams.Revalidate();
        // 还没选我方球队时，用 30 分钟内的那次导出自动认一次
        if (Settings.Club.Length == 0 && Exporter.Last != null && DateTime.UtcNow - Exporter.Last.At < TimeSpan.FromMinutes(30))
            Exporter.TryAutoClub(Exporter.Last, out _, false, true, default);
        // Still no club after the automatic attempt, so the user has to pick one.
        if (Settings.Club.Length == 0) throw new ApiError("先选“我的球队”（或先在阵容界面导出一次，让插件自动认）");
        if (Teams.MineCount == 0) throw new ApiError("还没在比赛里见到“" + Settings.Club + "”（让游戏先进一个比赛日，或检查球队名）");
        if (Teams.Ambiguous()) throw new ApiError("有好几个球队叫“" + Settings.Club + "”（编号不同，可能是青年队/二队），在“选我的球队”里重新选带编号的那个");
        // The game date is only a readiness check here; day and year are not used further in this
        // method.
        if (!Hooks.GameDate(out int day, out int year)) throw new ApiError("读不到当前游戏日期（是不是还没进存档？）");

        using var doc = JsonDocument.Parse(body!);
        var root = doc.RootElement;
        // Both scores must be integers from 0 to 15. A non-integer number makes GetInt32 throw,
        // which surfaces as an internal error.
        int my = Int(root, "my", 0, 15), opp = Int(root, "opp", 0, 15);
        var goalsIn = ParseGoals(root, "goals");
        var oppGoalsIn = ParseGoals(root, "oppGoals");
        // Goal rows may be fewer than the score, but never more. For example, my=2 with three rows
        // is refused, while my=2 with one row is accepted.
        if (goalsIn.Count > my) throw new ApiError($"我方进了 {my} 个球，但填了 {goalsIn.Count} 行进球");
        if (oppGoalsIn.Count > opp) throw new ApiError($"对方进了 {opp} 个球，但填了 {oppGoalsIn.Count} 行对方进球（oppGoals）");
        // Own-goal events are on unless the body explicitly sets ogEvents to false; a missing
        // property or any other value keeps them on.
        bool ogEvents = !(root.TryGetProperty("ogEvents", out var og)
            && og.ValueKind == JsonValueKind.False);
        ParseStats(root, out var mineSt, out var oppSt);

        // The plan is armed first, and only then is the auto-skip controller told about it, using
        // the plan just stored in Plan.Current.
        Plan.Arm(my, opp, goalsIn, oppGoalsIn, ogEvents, mineSt, oppSt);
        AutoSkipCtl.OnArmed(Plan.Current);
        Plugin.L.LogInfo($"route A: armed {my}-{opp} for {Settings.Club} (oppGoals {oppGoalsIn.Count}, stats {(mineSt?.Any==true?"mine ":"")}{(oppSt?.Any==true?"opp":"")}, own goals {goalsIn.Count(g=>g.Og)+oppGoalsIn.Count(g=>g.Og)})");
        return State();
    }

    // 可选的 stats:{"mine":{…},"opp":{…}}。没有或全空 = null。
    static void ParseStats(JsonElement root, out TeamStatsIn? mine, out TeamStatsIn? opp)
    {
        // Both sides start as null, so a missing or null stats property means no statistics at
        // all.
        mine = opp = null;
        if (!root.TryGetProperty("stats", out var st) || st.ValueKind == JsonValueKind.Null) return;
        if (st.ValueKind != JsonValueKind.Object) throw new ApiError("stats 要是对象：{mine:{…}, opp:{…}}");
        // Each side is parsed on its own; either one can be null while the other has values.
        mine = ParseSideStats("mine", st); opp = ParseSideStats("opp", st);
    }

    /// <summary>
    /// Parses one side's statistics. Every field is optional, but a field that is present must be a
    /// number within its own range.
    /// </summary>
    static TeamStatsIn? ParseSideStats(string key, JsonElement st)
    {
        if (!st.TryGetProperty(key, out var o) || o.ValueKind == JsonValueKind.Null) return null;
        if (o.ValueKind != JsonValueKind.Object) throw new ApiError("stats." + key + " 要是对象");
        var s = new TeamStatsIn
        {
            Shots = IntStat("shots", 255), Sot = IntStat("sot", 255), Xg = DoubleStat("xg", 30),
            Possession = DoubleStat("possession", 100), Passes = IntStat("passes", 5000),
            PassesCompleted = IntStat("passes_completed", 5000), Corners = IntStat("corners", 255),
            Fouls = IntStat("fouls", 255), Yellow = IntStat("yellow", 255), Red = IntStat("red", 255),
        };
        // A side whose fields are all absent is reported as null instead of an empty object.
        return s.Any ? s : null;

        // The range check runs on the raw double, and the value is then rounded to the nearest
        // integer. For example, 12.6 becomes 13, while 256 for shots is rejected.
        int? IntStat(string k, int hi)
        {
            if (!o.TryGetProperty(k, out var v) || v.ValueKind == JsonValueKind.Null) return null;
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double d) || double.IsNaN(d) || d < 0 || d > hi)
                throw new ApiError($"stats.{key}.{k} 要是 0 到 {hi} 的数");
            return (int)Math.Round(d);
        }
        // Like IntStat but without rounding, used for xg (0–30) and possession (0–100).
        double? DoubleStat(string k, double hi)
        {
            if (!o.TryGetProperty(k, out var v) || v.ValueKind == JsonValueKind.Null) return null;
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double d) || double.IsNaN(d) || d < 0 || d > hi)
                throw new ApiError($"stats.{key}.{k} 要是 0 到 {hi} 的数");
            return d;
        }
    }

    // pos / minute 可选。
    static List<GoalIn> ParseGoals(JsonElement root, string key)
    {
        // A missing or non-array property yields an empty list, which Arm treats as "no goal
        // rows".
        var list = new List<GoalIn>();
        if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in arr.EnumerateArray())
        {
            var g = new GoalIn();
            // 乌龙球：og 里是进球人的编号
            if (e.TryGetProperty("og", out var og) && og.ValueKind == JsonValueKind.Number)
            { g.Scorer = Id(og); g.Og = true; }
            else if (e.TryGetProperty("scorer", out var sc) && sc.ValueKind == JsonValueKind.Number)
                g.Scorer = Id(sc);
            // When a row is an own goal, any scorer or assist field in it is ignored and only og
            // supplies the player id.
            if (!g.Og && e.TryGetProperty("assist", out var a) && a.ValueKind == JsonValueKind.Number)
                g.Assist = Id(a);
            // 进球人未知时才看名单位置
            if (!g.Og && g.Scorer == GoalIn.Unknown
                && e.TryGetProperty("pos", out var ps) && ps.ValueKind == JsonValueKind.String
                && SquadPick.NormPos(ps.GetString()) is { } nz)
                g.Pos = nz;
            // The minute is optional, and values from 0 to 99 are accepted. A non-integer number
            // makes GetInt32 throw, which surfaces as an internal error.
            if (e.TryGetProperty("minute", out var mn) && mn.ValueKind == JsonValueKind.Number)
            {
                int m = mn.GetInt32();
                if (m is < 0 or > 99) throw new ApiError("分钟要在 1 到 99 之间（空着就自动排）");
                g.Minute = m;
            }
            // This check is skipped when Assist still equals GoalIn.None, so rows without an
            // assist are never refused here.
            if (g.Assist != GoalIn.None && g.Assist == g.Scorer)
                throw new ApiError("进球人和助攻人不能是同一个人");
            list.Add(g);
        }
        return list;
    }

    // 当前球队的名单：合约指针表里的人，能读到卡片的带上能力和位置。
    static object Squad(Dictionary<string, string> q)
    {
        // Builds the squad view for one team: team pointers, contract scan counts, and per-player
        // ability and position wherever a card can be read.
        string? club = q.GetValueOrDefault("club", "");
        // A missing or invalid id becomes 0 and is passed on to PointersOf as is.
        uint id = uint.TryParse(q.GetValueOrDefault("id", ""), out var v) ? v : 0;
        if (string.IsNullOrWhiteSpace(club)) throw new ApiError("要 club 参数（俱乐部全名，见 /api/teams）");
        Teams.Revalidate();
        var teamPtrs = Teams.PointersOf(club!, id);
        if (teamPtrs.Count == 0) throw new ApiError("没在比赛里见到过球队“" + club + "”");
        // The person index must be ready before contracts can be matched to people; its error
        // message is passed straight to the page.
        string? idxErr = Exporter.EnsureIndex(null, default);
        if (idxErr != null) throw new ApiError(idxErr);
        // This scan only supplies the counts and the reason text; the player list comes from
        // ContractPool below.
        var coffs = People.ByContract(teamPtrs, out int scanned, out int withContract, out string cwhy);
        var pool = Exporter.ContractPool(teamPtrs, out string pwhy, out int _, out int _, out string _);
        // Candidate cards are keyed by id so that each contract entry can look up its card in one
        // step.
        var cands = Exporter.ReadCands(pool.Select(h => h.Id)).ToDictionary(c => c.Id);
        // byOff16 and byOff24 count contract hits found at People.KTeam and People.KFirstTeam
        // respectively. Players without a card get ca=-1 and pos=-1, with the name taken from the
        // person index or left empty.
        return new
        {
            club, teamPtrs = teamPtrs.Select(p => "0x" + p.ToString("X")),
            poolSize = People.Count, contractSlots = scanned, contractSec = withContract,
            contractWhy = cwhy, byOff16 = coffs.Count(h => h.Off == People.KTeam),
            byOff24 = coffs.Count(h => h.Off == People.KFirstTeam),
            contractCands = pool.Count, contractWhy2 = pwhy,
            players = pool.Select(h => cands.TryGetValue(h.Id, out var c)
                ? new { id = h.Id, name = c.Name, at = "+0x" + h.Off.ToString("X"), direct = true, ca = c.Ca, pos = c.R[0] }
                : new { id = h.Id, name = People.Name(h.Id) ?? "", at = "+0x" + h.Off.ToString("X"), direct = true, ca = -1, pos = -1 }),
        };
    }

    /// <summary>
    /// Builds an export request from an optional body and runs the export through the Exporter.
    /// </summary>
    static object Export(string? body)
    {
        // Every field is optional: a missing or wrongly typed property leaves the ExportRequest
        // default in place instead of failing.
        var r = new ExportRequest();
        if (!string.IsNullOrWhiteSpace(body))
        {
            using var doc = JsonDocument.Parse(body!);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("opp", out var op) && op.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(op.GetString())) r.OppClub = op.GetString();
                if (doc.RootElement.TryGetProperty("oppId", out var oi) && oi.ValueKind == JsonValueKind.Number
                    && oi.TryGetUInt32(out uint oid)) r.OppId = oid;
                if (doc.RootElement.TryGetProperty("mineHome", out var mh)
                    && mh.ValueKind is JsonValueKind.True or JsonValueKind.False) r.MineHome = mh.GetBoolean();
            }
        }
        // ExportError details, when present, are appended to the message as JSON so that the page
        // can show them in the same error line.
        try { return Exporter.RunFromApi(r); }
        catch (ExportError e)
        {
            var extra = e.Extra == null ? "" : " " + JsonSerializer.Serialize(e.Extra, Opt);
            throw new ApiError(e.Message + extra);
        }
    }

    /// <summary>
    /// Reads a required integer and checks it against the inclusive range lo..hi. Both a missing
    /// property and a non-number report "missing".
    /// </summary>
    static int Int(JsonElement root, string name, int lo, int hi)
    {
        if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number) throw new ApiError("缺少 " + name);
        int n = v.GetInt32();
        if (n < lo || n > hi) throw new ApiError($"{name} 要在 {lo} 到 {hi} 之间");
        return n;
    }

    /// <summary>
    /// Player ids are read as 64-bit numbers first so that negative and oversized values can be
    /// refused here instead of wrapping around in the uint cast.
    /// </summary>
    static uint Id(JsonElement e)
    {
        long n = e.GetInt64();
        // Accepted ids run from 0 to int.MaxValue-1; anything else is refused.
        if (n < 0 || n >= int.MaxValue) throw new ApiError("球员编号不对");
        return (uint)n;
    }

    // 计划状态的说明文字
    static string StateText(PlanState s) => s switch
    {
        PlanState.Armed     => "已就绪，回 FM 跳过比赛（或正常踢）",
        PlanState.Claimed   => "已改写，等游戏处理完",
        PlanState.Done      => "已用完",
        PlanState.Refused   => "已拒绝（加时/点球）",
        PlanState.Expired   => "已作废",
        PlanState.Cancelled => "已取消",
        _ => "",
    };

    /// <summary>
    /// Builds the full page state that most endpoints return. Plan data is copied under Plan.Gate,
    /// and the JSON-shaped objects, including name lookups, are built after the lock is released.
    /// </summary>
    static object State()
    {
        // Tick runs before the lock so that expiries are applied before the plan is read.
        Plan.Tick();
        // 锁里只拷字段，出锁后再拼结果
        object? plan = null;
        Snap? snap = null;
        lock (Plan.Gate)
        {
            // Any plan state is reported, not only Armed, so finished and cancelled plans stay
            // visible.
            var p = Plan.Current;
            if (p != null)
            {
                // expiresIn is only set while Armed, as ArmLife minus the time since arming,
                // clamped to 0. For example, a life of 600 s armed 90 s ago gives 510.
                plan = new
                {
                    state = p.State.ToString().ToLowerInvariant(),
                    text = StateText(p.State),
                    my = p.My, opp = p.Opp, note = p.Note,
                    oppGoals = p.OppIn.Count, stats = p.HasStats,
                    ownGoals = p.MineIn.Count(g => g.Og) + p.OppIn.Count(g => g.Og),
                    seenMine = p.SeenMine, lastSeen = p.LastSeen,
                    expiresIn = p.State != PlanState.Armed ? (int?)null
                        : Math.Max(0, (int)(Plan.ArmLife - (DateTime.UtcNow - p.ArmedAt)).TotalSeconds),
                };
            }
            // The last claimed match is only reported once it has a claim time; until then, analys
            // stays null.
            var k = Plan.LastClaimed;
            if (k != null && k.ClaimedAt != default)
            {
                snap = new Snap
                {
                    State = k.State, TeamsText = k.TeamsText, FinalSeen = k.FinalSeen, OppSource = k.OppSource,
                    ClaimedAt = k.ClaimedAt, Day = k.Day, Year = k.Year, EngHg = k.EngHg, EngAg = k.EngAg,
                    NewHg = k.NewHg, NewAg = k.NewAg, MineHome = k.MineHome, PatchedSrc = k.PatchedSrc,
                    AlreadyOk = k.AlreadyOk, GmsPatched = k.GmsPatched, Shots = k.ShotsRewritten,
                    StatsItems = k.StatsItems, StatsWrites = k.StatsWrites, HasStats = k.HasStats,
                    StatsText = k.StatsText, Goals = k.Goals.ToList(), Notes = k.Notes.ToList(),
                    Missing = k.GmsPatched > 0 ? k.MissingIds() : null,
                };
            }
        }

        // Formatting the snapshot calls NameOr, which looks names up in People, and this now
        // happens outside the plan lock.
        object? analys = null;
        if (snap != null)
        {
            // Day is treated as a 1-based day of the year. For example, Year 2024 with Day 32
            // gives 2024-02-01. Goal teams are shown as 我方 (mine) or 对方 (opponent).
            analys = new
            {
                state = snap.State.ToString().ToLowerInvariant(),
                teamsText = snap.TeamsText,
                date = new DateTime(snap.Year, 1, 1).AddDays(snap.Day - 1).ToString("yyyy-MM-dd"),
                at = snap.ClaimedAt.ToLocalTime().ToString("HH:mm:ss"),
                mineHome = snap.MineHome, engine = $"{snap.EngHg}-{snap.EngAg}", chosen = $"{snap.NewHg}-{snap.NewAg}",
                finalSeen = snap.FinalSeen.Length > 0 ? snap.FinalSeen : null,
                patched = snap.PatchedSrc, already = snap.AlreadyOk, gmsPatched = snap.GmsPatched, shots = snap.Shots,
                stats = snap.HasStats, statsItems = snap.StatsItems, statsWrites = snap.StatsWrites, statsText = snap.StatsText,
                oppSource = snap.OppSource,
                goals = snap.Goals.Select(g => new { minute = g.Minute, team = g.Mine ? "我方" : "对方", scorer = NameOr(g.Scorer), og = g.Og, assist = NameOr(g.Assist), src = g.Source }).ToList(),
                missing = snap.Missing?.Select(i => NameOr(i)).ToList(),
                notes = snap.Notes,
            };
        }

        // Every state poll also lets the save watcher check for changes.
        SaveWatch.Check("state");
        var date = Hooks.DateText();
        // Top-level state object. The injected hidden list is null unless injection is enabled,
        // and plan and analys are null when there is nothing to show.
        return new
        {
            version = "0.3.1",
            hooks = new { ok = Hooks.Ok, status = Hooks.Status, reason = Hooks.Reason, archive = Hooks.ArchiveStatus,
                items = Hooks.Items().Select(i => new { name = i.Item1, at = i.Item2 == 0 ? "" : $"0x{i.Item2:X}" }),
                calls = new { assign = Hooks.AssignCalls, comp = Hooks.CompCalls, gms = Hooks.CompGmsCalls,
                    stats = Hooks.StatsCalls, archive = Hooks.ArchiveCalls } },
            date,
            autoSkip = Settings.AutoSkip,
            autoskip = AutoSkipCtl.Snapshot(),
            autoClubInfo = Exporter.AutoClubInfo, autoClubWhy = Exporter.AutoClubWhy,
            autoClubDebug = Exporter.AutoClubDebug,
            club = Settings.Club, clubId = Settings.TeamId, clubMatches = Teams.MineCount,
            clubAmbiguous = Teams.Ambiguous(), clubsSeen = Teams.SeenCount,
            people = new
            {
                state = People.State, count = People.Count, rejected = People.StaleRejects,
                duplicates = People.DupCount, unresolved = UnresDups(), missing = Exporter.LastMissing,
                diag = People.DiagResults().Select(d => new
                { id = d.Id, verdict = d.Verdict, at = d.At, seconds = d.Seconds,
                  scannedMb = d.ScannedMb,
                  hits = d.Hits.Select(h => h.Line()).ToList() }).ToList(),
                // 调试注入（Plugin.AllowInjection）：让这些内部读取看不到这些人员
                injectedHidden = Plugin.AllowInjection ? People.DebugHidden : null,
            },
            watch = new { changes = SaveWatch.Changes, lastChange = SaveWatch.LastChange,
                          relocated = Settings.ClubAuto },
            panel = Plugin.UiStatus,
            exportDir = Exporter.ExportDir, rosterStamp = Rosters.Stamp,
            plan,
            analys,
        };
    }

    /// <summary>
    /// Plain copy of the last claimed match, filled under Plan.Gate so that State can format it
    /// after the lock is released.
    /// </summary>
    sealed class Snap
    {
        public PlanState State;
        public string TeamsText = "";
        public string FinalSeen = "";
        public string OppSource = "";
        public DateTime ClaimedAt;
        public int Day;
        public int Year;
        public int EngHg;
        public int EngAg;
        public int NewHg;
        public int NewAg;
        public bool MineHome;
        public int PatchedSrc;
        public int AlreadyOk;
        public int GmsPatched;
        public int Shots;
        public int StatsItems;
        public int StatsWrites;
        public bool HasStats;
        public string? StatsText;
        /// <summary>
        /// Goals and Notes receive ToList copies of the claimed lists, so later changes to the
        /// originals do not affect this copy.
        /// </summary>
        public List<PGoal> Goals = new();
        /// <summary>
        /// Null unless GmsPatched was above zero when the copy was taken.
        /// </summary>
        public List<uint>? Missing;
        public List<string> Notes = new();
    }
}
