using System;
using System.IO;
using System.Text.Json;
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
}
