using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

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
}
