using System;
using System.Collections.Generic;

namespace FmFc;

/// <summary>Skips the match on its own: the state of the run that clicks through the game's screens.</summary>
internal static class AutoSkipCtl
{
    const string Owner = "filled by the issue \"Skip the match on its own, in-game dialogs, the notice (AutoSkipCtl, DialogLogic, DialogPanel, Notice)\"";

    public static Plan? Plan { get; set; }
    public static bool Started { get; set; }
    public static int Gen { get; private set; }
    public static bool Terminal { get; private set; }
    public static string State { get; private set; } = "idle";
    public static string ExpectTitle { get; private set; } = "";

    public static void Set(string state, string text) => throw new NotImplementedException(Owner);
    public static void Add(string logLine) => throw new NotImplementedException(Owner);
    public static void Clicked(string label, string detail) => throw new NotImplementedException(Owner);
    public static void OnArmed(Plan? plan) => throw new NotImplementedException(Owner);
    public static object Snapshot() => throw new NotImplementedException(Owner);
}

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
