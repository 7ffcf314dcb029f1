using System;
using System.Collections.Generic;

namespace FmFc;

/// <summary>Dialogs that the page opens in the game, and their answers.</summary>
internal static class DialogLogic
{
    const string Owner = "filled by the issue \"Skip the match on its own, in-game dialogs, the notice (AutoSkipCtl, DialogLogic, DialogPanel, Notice)\"";

    internal sealed class Dialog
    {
        public string Title = "";
        public List<(string Key, string Label)> Buttons = new();
        public int TimeoutSeconds;
    }

    public static Dialog Parse(string? body) => throw new NotImplementedException(Owner);
    public static string Create(Dialog dialog, DateTime nowUtc) => throw new NotImplementedException(Owner);
    public static object? Get(string id, DateTime nowUtc) => throw new NotImplementedException(Owner);
    public static bool Answer(string? id, string? key, DateTime nowUtc) => throw new NotImplementedException(Owner);
}

/// <summary>Shows DialogLogic's open dialog on the game's screen.</summary>
internal static class DialogPanel
{
    const string Owner = "filled by the issue \"Skip the match on its own, in-game dialogs, the notice (AutoSkipCtl, DialogLogic, DialogPanel, Notice)\"";

    public static void Tick() => throw new NotImplementedException(Owner);
}
