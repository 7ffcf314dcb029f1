using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Xunit;

namespace FmFc.Tests;

public class PluginStartTests
{
    [Fact]
    public async Task Load_serves_the_api_on_its_port_and_the_hooks_wait_for_the_game_module()
    {
        TestHost.Init();
        // As BepInEx does: create the plug-in class, then call Load once.
        var plugin = (Plugin)Activator.CreateInstance(typeof(Plugin))!;
        plugin.Load();

        using var http = new HttpClient();
        string body = "";
        for (int i = 0; i < 50 && body.Length == 0; i++)
        {
            try { body = await http.GetStringAsync("http://127.0.0.1:18767/api/nothing"); }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        Assert.Equal("{\"ok\":false,\"error\":\"没有这个接口: /api/nothing\"}", body);

        string log = "";
        for (int i = 0; i < 50 && !log.Contains("game_plugin.dll is not loaded yet"); i++)
        {
            Thread.Sleep(100);
            log = File.ReadAllText(Paths.LogPath);
        }
        Assert.Contains("game_plugin.dll is not loaded yet", log);
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "fmfc.cfg")));
    }
}
