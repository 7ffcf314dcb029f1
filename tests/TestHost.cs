using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameStub;

namespace FmFc.Tests;

/// <summary>What the tests share: a BepInEx folder of their own and the plug-in's log source.</summary>
internal static class TestHost
{
    static readonly object Gate = new();

    public static void Init()
    {
        lock (Gate)
        {
            if (Plugin.L != null) return;
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "fmfc-tests-" + Environment.ProcessId, "BepInEx"));
            Plugin.L = new ManualLogSource("FmFc");
        }
    }

    /// <summary>A club of 14 players with ids firstId + 1 on: the first eleven start.</summary>
    public static ClubSpec Club(string name, uint id, int firstId) => new(name, name.Split(' ')[0], id,
        Enumerable.Range(1, 14).Select(i => new PlayerSpec(firstId + i, "P", "N" + i, "", new DateTime(1995, 1, i))).ToList());
}
