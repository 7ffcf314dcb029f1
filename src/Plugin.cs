using System.Threading;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace FmFc;

/// <summary>
/// The plug-in's entry class: BepInEx creates it and calls Load once, on the game's main thread.
/// </summary>
[BepInPlugin("fmfc", "FmFc", "0.3.1")]
public class Plugin : BasePlugin
{
    public static ManualLogSource L = null!;
    /// <summary>[Debug] AllowInjection: opens the debug write route POST /api/debug/hide.</summary>
    public static bool AllowInjection;
    public static string UiStatus = "";

    public override void Load()
    {
        L = Log;
        AllowInjection = Config.Bind("Debug", "AllowInjection", false,
            "Allow POST /api/debug/hide (hides the given people from the plug-in's own reads; for testing only).").Value;
        Settings.Load();
        Web.Start();
        UiBridge.Start(Config);
        // With game_plugin.dll already loaded the hooks go in now; otherwise, or when that install
        // failed before any detour, a background thread waits for the module and tries again.
        if (Mem.Base != 0 && Hooks.InstallNow()) return;
        new Thread(() =>
        {
            if (Mem.Base == 0) L.LogInfo("FmFc: game_plugin.dll is not loaded yet; the hooks wait for it");
            Hooks.InstallWhenReady();
        }) { IsBackground = true, Name = "FmFcHooks" }.Start();
    }
}
