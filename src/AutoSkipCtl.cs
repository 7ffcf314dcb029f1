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
    public static string ExpectTitle { get; set; } = "";

    public static void Set(string state, string text) => throw new NotImplementedException(Owner);
    public static void Add(string logLine) => throw new NotImplementedException(Owner);
    public static void Clicked(string label, string detail) => throw new NotImplementedException(Owner);
    public static void OnArmed(Plan? plan) => throw new NotImplementedException(Owner);
    public static object Snapshot() => throw new NotImplementedException(Owner);
}
