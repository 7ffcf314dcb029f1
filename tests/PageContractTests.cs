using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameStub;
using Xunit;

namespace FmFc.Tests;

/// <summary>The page's routes through Web.Call, and PagesLogic's readers fed with what Web.Call answers.</summary>
public class PageContractTests
{
    static JsonElement Answer(string method, string path, string? body = null)
    {
        TestHost.Init();
        return JsonDocument.Parse(Web.Call(method, path, null, body)).RootElement;
    }

    [Fact]
    public void Feedback_writes_the_request_only_while_the_heartbeat_is_fresh()
    {
        string home = Environment.GetEnvironmentVariable("HOME")!, tmp = Path.Combine(Path.GetTempPath(), "fmfc-home-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("HOME", tmp);
        try
        {
            string dir = Path.Combine(tmp, ".fmfc"), req = Path.Combine(dir, "feedback_request.json");
            var r = Answer("POST", "/api/feedback").GetProperty("data");
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.EndsWith("反馈问题.bat", r.GetProperty("hint").GetString());
            Assert.False(File.Exists(req));
            Directory.CreateDirectory(dir);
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
        static ClubSpec Club(string name, string shortName, uint id) => new(name, shortName, id,
            Enumerable.Range(1, 12).Select(i => new PlayerSpec((int)id * 100 + i, "P", "N" + i, "", new DateTime(1995, 1, i))).ToList());
        using var memory = GameMemory.Create(new[] { Club("Home Club", "Home", 101), Club("Away Club", "Away", 202),
            Club("River City", "River", 303), Club("River City", "River B", 304) }, new DateTime(2026, 3, 14));
        try
        {
            var m = memory.Fixture(memory.Team(101), memory.Team(202));
            foreach (var t in new[] { m.Home.Address, m.Away.Address, memory.Team(303).Address, memory.Team(304).Address }) Teams.Note(t);
            Rosters.Record(m.Home.Address, m.Away.Address, m.Gms);
            var teams = PagesLogic.Teams(PagesLogic.Unwrap(Web.Call("GET", "/api/teams"), out var err)!.Value);
            Assert.Null(err);
            Assert.Equal(new[] { "Away Club|Away|202|True|False", "Home Club|Home|101|True|False", "River City|River|303|False|True", "River City|River B|304|False|True" },
                teams.Select(t => $"{t.Name}|{t.Short}|{t.Id}|{t.Roster}|{t.Dup}"));
            Assert.Equal(new[] { "Away Club" }, PagesLogic.OpponentChoices(teams, "Home Club").Select(t => t.Name));
            Assert.Equal("{\"club\":\"Away Club\",\"id\":202}", PagesLogic.TeamBody(teams[0]));
        }
        finally { Teams.Forget(); Rosters.Forget(); }
    }
}
