using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using FmFc;
using GameStub;
using UnityEngine;

namespace FmFcExample;

/// <summary>
/// Plays the host's part around the real plug-in: the game's memory (game_plugin.dll), BepInEx's
/// loading of the plug-in, the frame loop on the main thread and the game's screens, driven by
/// commands typed on standard input.
/// </summary>
static class Program
{
    const string Help = "commands: open prefs|lineup · list · click <text>[@n] · type <text> · wait <seconds> · play · help · quit";

    static int Main(string[] args)
    {
        // The data folder holds BepInEx/config and BepInEx/LogOutput.log: --data DIR, else FMFC_DATA, else ./example-data.
        int at = Array.IndexOf(args, "--data");
        string data = at >= 0 && at + 1 < args.Length ? args[at + 1]
            : Environment.GetEnvironmentVariable("FMFC_DATA") ?? Path.Combine(Environment.CurrentDirectory, "example-data");
        Paths.SetRoot(Path.Combine(data, "BepInEx"));

        using var memory = GameMemory.Create(Roster.Clubs, Roster.GameDate);
        Roster.Cards(memory);
        var game = new GameScreens(() => PlayDay(memory));

        // As BepInEx does: create the plug-in's class and call its Load once, on the main thread.
        var loader = new ManualLogSource("BepInEx");
        loader.LogInfo("Loading [FmFc 0.3.1]");
        var plugin = new Plugin();
        plugin.Load();
        loader.LogInfo("Loaded [FmFc 0.3.1]; data folder " + Path.GetFullPath(data));
        Console.WriteLine(Help);

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true, Name = "stdin" }.Start();

        while (true)
        {
            Frames(1);
            if (!commands.TryTake(out var line, 16))
            {
                if (commands.IsCompleted) return 0;
                continue;
            }
            line = line.Trim();
            if (line.Length == 0) continue;
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line[..sp], rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
            if (verb == "quit") return 0;
            var before = game.Texts();
            string said = verb switch
            {
                "open" => "opened " + game.Open(rest),
                "list" => string.Join("\n", before.Select(t => $"  {t.Name}: {t.Text}")),
                "click" => Click(game, before, rest),
                "type" => Type(game, rest),
                "wait" => Wait(rest),
                "play" => "played " + string.Join(", ", PlayDay(memory).Select(m =>
                    $"{Teams.NameOf(m.Home.Address)?.Full} {Mem.U32(m.Source + GameMemory.SrcHomeGoals)}-{Mem.U32(m.Source + GameMemory.SrcAwayGoals)} {Teams.NameOf(m.Away.Address)?.Full}")),
                "help" => Help,
                _ => "unknown command; " + Help,
            };
            Console.WriteLine("> " + line);
            Console.WriteLine(said);
            if (verb != "list") Changes(before, game);
        }
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) { FrameLoop.Frame(); if (n > 1) Thread.Sleep(16); }
    }

    /// <summary>Clicks the shown text that equals the given one (else the first that contains it), through the panel.</summary>
    static string Click(GameScreens game, List<(string Name, string Text, UnityEngine.UIElements.VisualElement El)> texts, string what)
    {
        // "text@n": the n-th shown text that equals it (several buttons may read "+" or "开").
        int cut = what.LastIndexOf('@');
        var hit = cut > 0 && int.TryParse(what[(cut + 1)..], out int n) ? texts.Where(t => t.Text.Trim() == what[..cut]).ElementAtOrDefault(n - 1)
            : texts.LastOrDefault(t => t.Text.Trim() == what);
        if (hit.El == null) hit = texts.LastOrDefault(t => t.Text.Contains(what));
        if (hit.El == null) return "no shown text \"" + what + "\"";
        ScrollIntoView(game, hit.El);
        var at = game.Ui.Click(hit.El.worldBound.center);
        for (var e = at; e != null; e = e.parent)
            if (e == hit.El) return $"clicked {hit.Name} \"{hit.Text}\"";
        return $"\"{hit.Text}\" at {hit.El.worldBound.center} is covered: the click landed on {at?.GetType().Name} \"{at?.name}\" {at?.worldBound.ToString()}";
    }

    /// <summary>As a user would: turns the wheel over the scroll view until the element's centre is in its viewport.</summary>
    static void ScrollIntoView(GameScreens game, UnityEngine.UIElements.VisualElement el)
    {
        var sv = el.parent;
        while (sv != null && sv is not UnityEngine.UIElements.ScrollView) sv = sv.parent;
        if (sv is not UnityEngine.UIElements.ScrollView view) return;
        for (int i = 0; i < 200; i++)
        {
            Rect port = view.contentViewport.worldBound;
            float y = el.worldBound.center.y;
            if (y >= port.y && y <= port.y + port.height) return;
            game.Ui.Scroll(port.center, y > port.y + port.height ? 1 : -1);
            Frames(1);
        }
    }

    /// <summary>Plays the match day's fixtures as the hooks report them, calling what they call (the native
    /// detours cannot fire here): the copy hook notes both teams of the fixture result, then the comp-stats
    /// hook notes them again and records both squads once both teams have a name; each hook hands the match
    /// to the plan as well, through process_match_stats and the archiver. Answers the matches played, the next
    /// match first. `play` and the confirmed simulate dialog both play the match day here.</summary>
    static List<MatchObjects> PlayDay(GameMemory memory)
    {
        var played = new List<MatchObjects>();
        foreach (var (home, away) in Roster.Fixtures)
        {
            var m = memory.Fixture(memory.Team(home.TeamId), memory.Team(away.TeamId));
            long h = Marshal.ReadInt64((IntPtr)(m.Source + GameMemory.SrcHome)), a = Marshal.ReadInt64((IntPtr)(m.Source + GameMemory.SrcAway));
            // The copy hook (AssignHook).
            Teams.Note(h);
            Teams.Note(a);
            Plan.OnSource(m.Source, Mem.Read(m.Source, 128));
            // The comp-stats hook (CompHook).
            Teams.Note(h);
            Teams.Note(a);
            if (Teams.NameOf(h) != null && Teams.NameOf(a) != null)
                Rosters.Record(h, a, m.Gms);
            Plan.OnGms(m.Source, m.Gms, false);
            // process_match_stats (StatsHook), then the archiver (its hook checks a vtable the stand-in's gms lacks).
            Plan.OnGms(Mem.U64(m.Gms + GameMemory.GmsSource), m.Gms, true);
            Plan.OnArchive(m.Gms);
            played.Add(m);
        }
        return played;
    }

    static string Type(GameScreens game, string text)
    {
        var focused = game.Ui.visualTree.focusController?.focusedElement;
        if (focused == null) return "no field has the focus (click one first)";
        game.Ui.Type(text);
        return "typed \"" + text + "\"";
    }

    static string Wait(string seconds)
    {
        if (!double.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) || s < 0)
            return "wait <seconds>";
        var until = DateTime.UtcNow.AddSeconds(s);
        while (DateTime.UtcNow < until) { Frames(1); Thread.Sleep(16); }
        return $"waited {s} s";
    }

    static bool _keyboard;

    /// <summary>Runs a few frames, then prints the texts that appeared and disappeared.</summary>
    static void Changes(List<(string Name, string Text, UnityEngine.UIElements.VisualElement El)> before, GameScreens game)
    {
        Frames(6);
        var was = before.Select(t => t.Name + ": " + t.Text).ToList();
        var now = game.Texts().Select(t => t.Name + ": " + t.Text).ToList();
        foreach (var t in now.Except(was)) Console.WriteLine("  + " + t);
        foreach (var t in was.Except(now)) Console.WriteLine("  - " + t);
        // The game's keyboard focus flag: while a text field holds it, the game's key actions stay off.
        if (SI.Core.ManualSingleton<SI.Input.InputManager>.Instance.m_keyboardFocus != _keyboard)
            Console.WriteLine("  keyboard focus: " + ((_keyboard = !_keyboard) ? "a text field (game keys held back)" : "the game"));
    }
}
