using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameStub;
using Xunit;

namespace FmFc.Tests;

/// <summary>The page's routes through Web.Call, and PagesLogic's readers fed with what Web.Call answers.</summary>
public class PageContractTests
{
    /// <summary>
    /// Ids are id * 100 + i, so Home Club's players are 10101 to 10112, and 10110 and 10109 are its
    /// players 10 and 9.
    /// </summary>
    static ClubSpec Club(string name, string shortName, uint id) => new(name, shortName, id,
        Enumerable.Range(1, 12).Select(i => new PlayerSpec((int)id * 100 + i, "P", "N" + i, "", new DateTime(1995, 1, i))).ToList());

    static JsonElement Answer(string method, string path, string? body = null)
    {
        TestHost.Init();
        return JsonDocument.Parse(Web.Call(method, path, null, body)).RootElement;
    }

    [Fact]
    public void Feedback_writes_the_request_only_while_the_heartbeat_is_fresh()
    {
        // HOME points at a folder for this process, so the heartbeat and request files are looked
        // for only there.
        string home = Environment.GetEnvironmentVariable("HOME")!, tmp = Path.Combine(Path.GetTempPath(), "fmfc-home-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("HOME", tmp);
        try
        {
            string dir = Path.Combine(tmp, ".fmfc"), req = Path.Combine(dir, "feedback_request.json");
            // With no heartbeat file, the request is refused with the hint and nothing is written.
            var r = Answer("POST", "/api/feedback").GetProperty("data");
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.EndsWith("反馈问题.bat", r.GetProperty("hint").GetString());
            Assert.False(File.Exists(req));
            Directory.CreateDirectory(dir);
            // An empty file written just now counts as a fresh heartbeat.
            File.WriteAllText(Path.Combine(dir, "watcher_heartbeat"), "");
            Assert.True(Answer("POST", "/api/feedback").GetProperty("data").GetProperty("ok").GetBoolean());
            Assert.Contains("plugin-page", File.ReadAllText(req));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        }
    }

    [Fact]
    public void Teams_are_read_with_the_short_name_whether_a_squad_was_seen_and_a_shared_name()
    {
        TestHost.Init();
        // Two clubs share the name River City and differ only by short name and id, so both are
        // marked as sharing a name.
        using var memory = GameMemory.Create(new[] { Club("Home Club", "Home", 101), Club("Away Club", "Away", 202),
            Club("River City", "River", 303), Club("River City", "River B", 304) }, new DateTime(2026, 3, 14));
        try
        {
            var m = memory.Fixture(memory.Team(101), memory.Team(202));
            foreach (var t in new[] { m.Home.Address, m.Away.Address, memory.Team(303).Address, memory.Team(304).Address }) Teams.Note(t);
            Rosters.Record(m.Home.Address, m.Away.Address, m.Gms);
            var teams = PagesLogic.Teams(PagesLogic.Unwrap(Web.Call("GET", "/api/teams"), out var err)!.Value);
            Assert.Null(err);
            // Only the two clubs of the recorded fixture have a squad seen.
            Assert.Equal(new[] { "Away Club|Away|202|True|False", "Home Club|Home|101|True|False", "River City|River|303|False|True", "River City|River B|304|False|True" },
                teams.Select(t => $"{t.Name}|{t.Short}|{t.Id}|{t.Roster}|{t.Dup}"));
            Assert.Equal(new[] { "Away Club" }, PagesLogic.OpponentChoices(teams, "Home Club").Select(t => t.Name));
            Assert.Equal("{\"club\":\"Away Club\",\"id\":202}", PagesLogic.TeamBody(teams[0]));
        }
        finally { Teams.Forget(); Rosters.Forget(); }
    }

    [Fact]
    public void The_tab_s_arm_body_arms_and_its_readers_show_the_plan_the_rewrite_and_the_state()
    {
        TestHost.Init();
        using var memory = GameMemory.Create(new[] { Club("Home Club", "Home", 101), Club("Away Club", "Away", 202) }, new DateTime(2026, 3, 14));
        Assert.True(Hooks.InstallNow());
        try
        {
            var m = memory.Fixture(memory.Team(101), memory.Team(202));
            // The engine's result is 0-1, the one the report shows as 引擎 0-1.
            memory.Result(m, 0, 1);
            Teams.Note(m.Home.Address);
            Teams.Note(m.Away.Address);
            Teams.SetClub("Home Club", 101);
            var rows = new List<PagesLogic.GoalRow> { new() { Scorer = 10110, Minute = 30 }, new() { Scorer = 10109, Assist = 10110 } };
            // The plan is 2:1 as mine to the opponent's.
            var armed = PagesLogic.Unwrap(Web.Call("POST", "/api/arm", null, PagesLogic.ArmBody(2, 1, rows, true, out _)), out var err);
            Assert.Null(err);
            var plan = PagesLogic.PlanLine(armed!.Value, true);
            Assert.Equal(PagesLogic.Tone.Ok, plan.Tone);
            Assert.EndsWith("（2:1，我方:对方）　还剩 179 分钟有效", plan.Text);
            // As the hooks hand the match over.
            Plan.OnSource(m.Source, Mem.Read(m.Source, 128));
            Plan.OnGms(m.Source, m.Gms, false);
            Plan.OnGms(m.Source, m.Gms, true);
            Plan.OnArchive(m.Gms);

            var s = PagesLogic.Unwrap(Web.Call("POST", "/api/settings", null, PagesLogic.SettingsBody(true)), out err)!.Value;
            var last = PagesLogic.LastLines(s, true, out var goals).Select(l => l.ToString()).ToList();
            Assert.StartsWith("比赛：Home Club vs Away Club（我方主场，2026-03-14，", last[0]);
            Assert.Equal(new[] { "比分：引擎 0-1 → 录入 2-1（主:客）；赛后实际 2-1", "改了几个：比分对象 1 个（另有 3 个已经是新值），球员/射门记录 1 场，射门事件 1 个" }, last.Skip(1).Take(2));
            Assert.Equal(new[] { "23'|对方", "30'|我方", "67'|我方" }, goals.Select(g => g[0] + "|" + g[1]));
            Assert.StartsWith("FM-FC：Home Club vs Away Club 已写回 2-1（主:客），赛后核对一致", PagesLogic.NoticeText(s, true, out _));
            var status = PagesLogic.StatusLines(s, true).ToDictionary(l => l.Key, l => l.Text);
            Assert.Equal("Home Club（已对上 1 个球队对象）", status["我的球队"]);
            Assert.EndsWith("（已见球队 2 个）", status["球员索引"]);
            Assert.StartsWith("开　waiting：", status["自动跳过"]);
            Assert.StartsWith("源头复制 FIXTURE_RESULT 0x1100；", status["钩子地址"]);
            // The settings POST saved auto-skip as on, so Load brings it back over the false set
            // in memory.
            Settings.AutoSkip = false;
            Settings.Load();
            Assert.True(Settings.AutoSkip);
        }
        finally { Plan.Current = Plan.LastClaimed = null; Teams.Forget(); Settings.AutoSkip = false; Settings.Club = ""; Settings.TeamId = 0; Settings.Save(); }
    }
}
