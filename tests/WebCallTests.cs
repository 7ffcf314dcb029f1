/*
 * Drives the plug-in's web API in-process through Web.Call and checks the JSON reply: an ok flag,
 * then data or an error string. Every call first runs TestHost.Init, which points BepInEx at a
 * per-process temp folder. Some tests change shared static state (AllowInjection, Settings), so
 * they set it back or overwrite it.
 */
using System.IO;
using System.Text.Json;
using BepInEx;
using Xunit;

namespace FmFc.Tests;

public class WebCallTests
{
    /// <summary>
    /// The reply text is parsed and its root returned. The third argument to Web.Call is always
    /// null here.
    /// </summary>
    static JsonElement Answer(string method, string path, string? body = null)
    {
        TestHost.Init();
        return JsonDocument.Parse(Web.Call(method, path, null, body)).RootElement;
    }

    [Fact]
    public void Unknown_route_and_method_mismatch_answer_no_such_api()
    {
        Assert.Equal("没有这个接口: /api/nope", Answer("GET", "/api/nope").GetProperty("error").GetString());
        // The route key is method and path together: a GET of a POST route is unknown too.
        var r = Answer("GET", "/api/team");
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("没有这个接口: /api/team", r.GetProperty("error").GetString());
    }

    [Fact]
    public void Api_errors_go_out_as_is_and_other_exceptions_as_internal_errors()
    {
        Assert.Equal("没有选球队", Answer("POST", "/api/team", "{\"id\":3}").GetProperty("error").GetString());
        Assert.Equal("body 要有 autoSkip: true/false", Answer("POST", "/api/settings", "").GetProperty("error").GetString());
        // "{" is not valid JSON, so the call fails with the internal-error prefix instead of an
        // API error.
        var broken = Answer("POST", "/api/team", "{");
        Assert.False(broken.GetProperty("ok").GetBoolean());
        Assert.StartsWith("内部错误: ", broken.GetProperty("error").GetString());
    }

    [Fact]
    public void Debug_hide_needs_AllowInjection_and_keeps_only_positive_ids()
    {
        Plugin.AllowInjection = false;
        Assert.Equal("调试注入没开（配置 [Debug] AllowInjection）",
            Answer("POST", "/api/debug/hide", "{\"ids\":[5]}").GetProperty("error").GetString());
        Plugin.AllowInjection = true;
        try
        {
            // Of 7, -1, 0, "x" and 3, only the positive numbers are kept, and they come back in
            // ascending order: [3,7].
            var r = Answer("POST", "/api/debug/hide", "{\"ids\":[7,-1,0,\"x\",3]}");
            Assert.True(r.GetProperty("ok").GetBoolean());
            Assert.Equal("[3,7]", r.GetProperty("data").GetProperty("hidden").GetRawText());
            Assert.Equal("[3,7]", Answer("GET", "/api/debug/hide").GetProperty("data").GetProperty("hidden").GetRawText());
        }
        finally
        {
            // An empty body resets the hidden list here, before injection is switched off again.
            Answer("POST", "/api/debug/hide", "");
            Plugin.AllowInjection = false;
        }
    }

    [Fact]
    public void Settings_are_kept_in_fmfc_json_and_read_back()
    {
        TestHost.Init();
        Settings.AutoSkip = true; Settings.Club = "Home Club"; Settings.TeamId = 42; Settings.ClubAuto = true;
        Settings.Save();
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "fmfc.json")));
        // The fields are cleared between Save and Load, so the asserts below pass only if Load
        // reads the values back from the file.
        Settings.AutoSkip = false; Settings.Club = ""; Settings.TeamId = 0; Settings.ClubAuto = false;
        Settings.Load();
        Assert.True(Settings.AutoSkip);
        Assert.Equal("Home Club", Settings.Club);
        Assert.Equal(42u, Settings.TeamId);
        Assert.True(Settings.ClubAuto);
    }
}
