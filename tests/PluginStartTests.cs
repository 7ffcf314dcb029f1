using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using GameStub;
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

        // Once the module is there, the waiting thread installs the hooks on it (ten seconds on, as in
        // the game) and ends, so it touches no later test's memory.
        int installs = Installs();
        using (GameMemory.Create(new[] { TestHost.Club("Home Club", 101, 1000) }, new DateTime(2026, 3, 14)))
            for (int i = 0; i < 300 && Installs() == installs; i++) Thread.Sleep(100);
        Assert.Equal(installs + 1, Installs());
        Assert.Equal("已安装", Hooks.Status);
    }

    static int Installs()
    {
        using var log = new FileStream(Paths.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(log).ReadToEnd().Split("hooks installed:").Length - 1;
    }
}
