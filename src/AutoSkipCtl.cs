using System;
using System.Collections.Generic;
using System.Linq;

namespace FmFc;

/// <summary>Skips the match on its own: the state of the run that clicks through the game's screens.</summary>
internal static class AutoSkipCtl
{
    // The last lines of the run, for /api/state; the flow reads the last six when blocked.
    const int LogMax = 30;
    static readonly object Gate = new();
    static readonly List<string> Log = new();
    static string _text = "";

    public static Plan? Plan { get; set; }
    public static bool Started { get; set; }
    public static int Gen { get; private set; }
    /// <summary>Done or blocked: the run makes no further step until a plan is armed again.</summary>
    public static bool Terminal { get; private set; }
    public static string State { get; private set; } = "idle";
    /// <summary>The exported match's title ("甲 vs 乙"); set when the match is exported.</summary>
    public static string ExpectTitle { get; set; } = "";

    public static void Set(string state, string text)
    {
        lock (Gate)
        {
            State = state;
            _text = text;
            Terminal = state == "done" || state == "blocked";
        }
        Add(state + ": " + text);
    }

    public static void Add(string logLine)
    {
        lock (Gate)
        {
            Log.Add(DateTime.Now.ToString("HH:mm:ss ") + logLine);
            if (Log.Count > LogMax) Log.RemoveAt(0);
        }
    }

    public static void Clicked(string label, string detail) => Add("点了“" + label + "” " + detail);

    /// <summary>A newly armed plan starts a new run: nothing clicked yet, the old log gone.</summary>
    public static void OnArmed(Plan? plan)
    {
        lock (Gate)
        {
            Plan = plan;
            Gen++;
            Started = false;
            Log.Clear();
        }
        Set(plan == null ? "idle" : "waiting", plan == null ? "" : "方案已挂上，等你打开本场的阵容选择界面");
    }

    public static object Snapshot()
    {
        lock (Gate) return new { state = State, text = _text, log = Log.ToList() };
    }
}
