/*
 * Runs Exporter against GameMemory with two 16-player clubs. The constructor writes each player's
 * ability and ratings, notes both teams, sets the human club, and builds the people index. Dispose
 * clears the static hooks and caches the tests set. The tests check the order in which opponent
 * sources are tried (squad API, then cached roster, then contract pool), identity checks and their
 * replacements, the rules written to the file, and the two short export errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameStub;
using Xunit;

namespace FmFc.Tests;

/// <summary>Exports of lineups captured by the test, on the game's memory stand-in with its player index built.</summary>
public class ExporterTests : IDisposable
{
    /// <summary>
    /// Pos is the position of the player with the same index, and the first eleven are the
    /// starters. Each player rates 18 at his own position, 1 where either that position or his own
    /// is GK, and 9 elsewhere. For example, player 1 (DL) has DL 18, GK 1 and 9 everywhere else,
    /// while player 0 (GK) has GK 18 and 1 everywhere else.
    /// </summary>
    static readonly string[] Pos = { "GK", "DL", "DC", "DC", "DR", "DM", "MC", "MC", "AML", "ST", "AMR", "GK", "DC", "MC", "ST", "ML" };

    /// <summary>
    /// Player ids run from firstId + 1 to firstId + 16, so Home Club's are 1001–1016. Names are "P"
    /// plus the index and the club's first word plus the index, so player 0 of Home Club is P0
    /// Home0, the player the birth-date test models.
    /// </summary>
    static ClubSpec Club(string name, uint id, int firstId) => new(name, name.Split(' ')[0], id,
        Enumerable.Range(0, 16).Select(i => new PlayerSpec(firstId + i + 1, "P" + i, name.Split(' ')[0] + i, "", new DateTime(1990 + i, 1, 2 + i))).ToList());

    readonly GameMemory _mem;

    public ExporterTests()
    {
        TestHost.Init();
        _mem = GameMemory.Create(new[] { Club("Home Club", 101, 1000), Club("Away Club", 202, 2000) }, new DateTime(2026, 3, 14));
        foreach (var t in _mem.Teams)
        {
            // Abilities run from 100 to 115 by squad index.
            for (int i = 0; i < 16; i++)
                _mem.Card(t.Club.Players[i].Id, 100 + i, GameMemory.Positions.Select(p => p == Pos[i] ? 18 : p == "GK" || Pos[i] == "GK" ? 1 : 9).ToArray());
            Teams.Note(t.Address);
        }
        Teams.SetClub("Home Club", 101);
        Scan.Load(_mem.Base);
        People.Init(_mem.Base);
        // The index must be built before any test runs. The assert needs all three calls to
        // succeed, and each wait is capped at 30 s.
        Assert.True(People.WaitBuild(30000) && People.StartNow() && People.WaitBuild(30000));
    }

    /// <summary>
    /// Exporter, Teams, Rosters, Settings and People keep static state, so every hook and cache a
    /// test may have set is reset before the memory is freed.
    /// </summary>
    public void Dispose()
    {
        Exporter.SquadFetch = null;
        Exporter.PersonBindFetch = null;
        Exporter.Capture = null;
        Exporter.Last = null;
        Teams.Forget();
        Rosters.Forget();
        Settings.Club = "";
        Settings.TeamId = 0;
        People.Invalidate();
        _mem.Dispose();
    }

    /// <summary>
    /// Slots 0–15 hold players 1001–1016 with squad numbers 1–16. A starter's mask has only the bit
    /// of his position's index in Positions; for example, slot 1 (DL, index 2) gets mask 4. The
    /// bench gets -1. Passing a null title is how the last test makes the opponent impossible to
    /// find.
    /// </summary>
    static LineupCapture Cap(string? title = "Home Club vs Away Club") => new()
    {
        Title = title, Source = "test", HumanTeamIndex = 101, OpponentTeamIndex = 202,
        Slots = Enumerable.Range(0, 16).Select(i => new LineupSlot
            { Slot = i, Player = 1001 + i, Squad = i + 1, Mask = i < 11 ? 1L << Array.IndexOf(GameMemory.Positions, Pos[i]) : -1 }).ToList(),
    };

    /// <summary>
    /// This stands in for the squad API: Away Club's ids 2001–2016, an XI of 2001–2011 with no
    /// positions, and an empty reason.
    /// </summary>
    void Api() => Exporter.SquadFetch = (LineupCapture c, out string why) =>
    {
        why = "";
        return new ApiSquad { Ids = Enumerable.Range(2001, 16).ToList(), Name = "Away Club", Xi = Enumerable.Range(2001, 11).ToList(), XiPath = "BestXI" };
    };

    static JsonElement File(Dictionary<string, object> r) => JsonDocument.Parse(System.IO.File.ReadAllText((string)r["path"])).RootElement;

    static IEnumerable<string> Starters(JsonElement side, string field) =>
        side.GetProperty("starters").EnumerateArray().Select(p => p.GetProperty(field).ToString());

    [Fact]
    public void Both_teams_are_written_with_their_positions_and_the_squad_api_comes_first()
    {
        Api();
        var r = Exporter.Run(Cap(), new ExportRequest());
        var f = File(r);
        Assert.Equal("Home Club", f.GetProperty("home").GetProperty("club").GetString());
        Assert.Equal(Pos.Take(11), Starters(f.GetProperty("home"), "position"));
        // The shirts come from the capture's Squad numbers, 1 to 11.
        Assert.Equal(Enumerable.Range(1, 11).Select(i => i.ToString()), Starters(f.GetProperty("home"), "shirt"));
        var away = f.GetProperty("away");
        Assert.Equal(Enumerable.Range(2001, 11).Select(i => i.ToString()), Starters(away, "id"));
        // The API's XI has no positions: each player plays where he rates best.
        Assert.Equal(Pos.Take(11), Starters(away, "position"));
        // The bench is the 5 of 16 players who are not in the XI.
        Assert.Equal(5, away.GetProperty("bench").GetArrayLength());
        Assert.Equal(new[] { "api_squad", "contract_pool", "fc_default" }, (List<string>)r["sources"]);
        Assert.Equal("api_squad", r["opponent_source"]);
        Assert.False(f.TryGetProperty(MatchRules.ExportKey, out _));
        Assert.Empty((List<string>)r["problems"]);
        Assert.StartsWith("已导出 fmfc-", Exporter.Brief(r));
    }

    [Fact]
    public void Without_the_api_the_cached_squad_comes_first_and_without_it_the_contract_pool()
    {
        // Away Club is the home side of this fixture; the roster cache is still expected to give
        // 2001–2011 as starters, because Fixture puts the first eleven of each club in slots 1–11.
        var m = _mem.Fixture(_mem.Team(202), _mem.Team(101));
        Rosters.Record(m.Home.Address, m.Away.Address, m.Gms);
        var r = Exporter.Run(Cap(), new ExportRequest());
        Assert.Equal(new[] { "roster_cache", "contract_pool", "fc_default" }, (List<string>)r["sources"]);
        Assert.Equal(Enumerable.Range(2001, 11).Select(i => i.ToString()), Starters(File(r).GetProperty("away"), "id"));

        // With the cache emptied and no API hook, the contract pool is the only opponent source
        // left. Its XI comes out in the position order asserted below, not in Pos order.
        Rosters.Forget();
        r = Exporter.Run(Cap(), new ExportRequest());
        Assert.Equal(new[] { "contract_pool", "fc_default" }, (List<string>)r["sources"]);
        Assert.Equal("contract_pool", r["opponent_source"]);
        Assert.Equal(new[] { "GK", "ST", "AML", "AMR", "DC", "DC", "DL", "DR", "MC", "MC", "DM" }, Starters(File(r).GetProperty("away"), "position"));
    }

    [Fact]
    public void An_identity_mismatch_is_kept_out_with_its_problem_and_replaced_from_the_squad()
    {
        Api();
        // The binding card gives player 2003 another name and birth date than memory holds for
        // him, so the check reports a mismatch.
        Exporter.PersonBindFetch = (c, opp) => new PersonBindBatch
        { Cards = { [2003] = new Identity.BindingCard { RawName = "Someone Else", RawDateOfBirth = "1980-05-05" } } };
        var r = Exporter.Run(Cap(), new ExportRequest());
        Assert.Contains((List<string>)r["problems"], p => p.StartsWith("身份核对不一致") && p.Contains("Someone Else"));
        // MissingPolicy: the first readable player of the squad who is not a starter takes the place.
        var ids = Starters(File(r).GetProperty("away"), "id").ToList();
        Assert.DoesNotContain("2003", ids);
        // The starters are 2001–2011 and the bench 2012–2016, so 2012 is the first bench player
        // and takes 2003's place at index 2.
        Assert.Equal("2012", ids[2]);
        Assert.Contains((List<string>)r["notes"], n => n.Contains("#2003") && n.Contains("换成 #2012"));
    }

    [Fact]
    public void A_card_with_only_a_birth_date_takes_the_copy_born_that_day_and_not_the_live_one()
    {
        var card = new Identity.BindingCard { RawDateOfBirth = "1990-01-02" };
        // Both candidates share a name and club, but only the copy that is not live has the card's
        // birth date. The verdict is MemoryOnly and that copy is picked.
        var born = new Identity.MemoryCand { FirstName = "P0", LastName = "Home0", ContractClub = "Home Club", BirthDate = "1990-01-02", ClubLive = false };
        var live = new Identity.MemoryCand { FirstName = "P0", LastName = "Home0", ContractClub = "Home Club", BirthDate = "1991-01-03" };
        var v = Identity.Verify(1001, "Home Club", card, new[] { born, live });
        Assert.Equal(IdentityVerdict.MemoryOnly, v.Verdict);
        Assert.Same(born, v.Picked);
    }

    [Fact]
    public void The_chosen_rules_go_into_the_file_and_are_saved_only_when_remembered()
    {
        // A per-process temporary folder is used, options.json is deleted first, and FMFC_PATHS
        // points there, so the file exists later only if this test's export wrote it.
        string dir = Path.Combine(Path.GetTempPath(), "fmfc-rules-" + Environment.ProcessId), opts = Path.Combine(dir, "options.json");
        Directory.CreateDirectory(dir);
        System.IO.File.Delete(opts);
        Environment.SetEnvironmentVariable("FMFC_PATHS", Path.Combine(dir, "paths.json"));
        try
        {
            Api();
            var rules = MatchRules.Fallback();
            // 7 is distinct from the fallback rules, so finding it in the file or in the saved
            // options shows that the chosen rules were used.
            rules.Half = 7;
            var f = File(Exporter.Run(Cap(), new ExportRequest { Rules = rules }));
            Assert.Equal(7, f.GetProperty(MatchRules.ExportKey).GetProperty("half").GetInt32());
            // The first export carries the rules in the file but does not save them, because
            // Remember is still false.
            Assert.False(System.IO.File.Exists(opts));
            rules.Remember = true;
            Exporter.Run(Cap(), new ExportRequest { Rules = rules });
            Assert.Equal(7, MatchRules.Initial(SettingsLogic.ParseOptions(System.IO.File.ReadAllText(opts))).Half);
        }
        finally { Environment.SetEnvironmentVariable("FMFC_PATHS", null); }
    }

    [Fact]
    public void No_lineup_read_and_no_opponent_found_are_export_errors_with_short_texts()
    {
        // RunFromApi is called without a capture, so the reason set here must appear in the
        // error's message under the short text.
        Exporter.CaptureWhy = "没找到阵容选择界面";
        var e = Assert.Throws<ExportError>(() => Exporter.RunFromApi(new ExportRequest()));
        Assert.Equal("没读到阵容", e.ShortZh);
        Assert.Contains("没找到阵容选择界面", e.Message);
        // A capture with no title and no squad hook set ends in the opponent-not-found error.
        e = Assert.Throws<ExportError>(() => Exporter.Run(Cap(null), new ExportRequest()));
        Assert.Equal("找不到对手", e.ShortZh);
    }
}
