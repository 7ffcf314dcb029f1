using System;
using System.Collections.Generic;
using System.Linq;

namespace FmFc;

/// <summary>Clubs seen in the matches the game runs, and which of them is mine.</summary>
internal static class Teams
{
    // The team object: +8 team id (uint32), +16 / +24 full / short name, each a pointer to a cell
    // that points at the length-prefixed UTF-8 text, as the person names.
    const int TId = 0x08, TFull = 0x10, TShort = 0x18;

    internal sealed class Info
    {
        public string Full = "";
        public string Short = "";
        public uint Id;
    }

    static readonly object Gate = new();
    // Every noted pointer with what it read as when noted; a save change or a failed read drops it.
    static readonly Dictionary<long, Info> _seen = new();
    static readonly HashSet<long> _mine = new();

    public static void Note(long team)
    {
        var t = Read(team);
        if (t == null) return;
        lock (Gate) { _seen[team] = t; Count(); }
    }

    public static Info? NameOf(long team)
    {
        lock (Gate) return _seen.TryGetValue(team, out var t) ? t : null;
    }

    /// <summary>The team object as memory holds it now; null when it does not read as a team.</summary>
    public static Info? Read(long team)
    {
        if (team < 0x10000 || (team & 7) != 0) return null;
        uint id = Mem.U32(team + TId);
        string full = Text(team + TFull);
        if (id == 0 || full.Length == 0) return null;
        return new Info { Full = full, Short = Text(team + TShort), Id = id };
    }

    static string Text(long at)
    {
        long p = Mem.U64(at);
        return p < 0x10000 ? "" : Mem.LStr(Mem.U64(p));
    }

    /// <summary>A noted pointer that still reads as the team it was noted as.</summary>
    public static bool IsLive(long team)
    {
        var was = NameOf(team);
        var now = was == null ? null : Read(team);
        return now != null && now.Id == was!.Id && now.Full == was.Full;
    }

    public static string MineShort()
    {
        lock (Gate) return _mine.Select(p => _seen[p].Short).FirstOrDefault(s => s.Length > 0) ?? "";
    }

    /// <summary>2: the same club (as Identity.ClubMatches compares); 1: one name holds the other; 0: neither.</summary>
    public static int NameScore(string a, string b)
    {
        if (Identity.ClubMatches(a, b)) return 2;
        string x = Identity.NormForMatch(a), y = Identity.NormForMatch(b);
        return x.Length > 0 && y.Length > 0 && (x.Contains(y) || y.Contains(x)) ? 1 : 0;
    }

    /// <summary>One row per club seen (full name, short name, id, met my club, national side), by name.</summary>
    public static List<(string, string, uint, bool, bool)> List()
    {
        lock (Gate)
            return _seen.GroupBy(kv => (kv.Value.Full, kv.Value.Id))
                .Select(g => (g.Key.Full, g.First().Value.Short, g.Key.Id,
                    g.Any(kv => Rosters.MetMine(kv.Key, _mine)), g.Any(kv => Mem.Read(kv.Key + TNational, 1) is [not 0])))
                .OrderBy(t => t.Full, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Id).ToList();
    }

    // A byte of the team object: non-zero for a national side.
    const int TNational = 0x0C;

    /// <summary>Drops the pointers that no longer read as the team they were noted as.</summary>
    public static void Revalidate()
    {
        List<long> all;
        lock (Gate) all = _seen.Keys.ToList();
        var dead = all.Where(p => !IsLive(p)).ToList();
        if (dead.Count == 0) return;
        lock (Gate) { foreach (var p in dead) _seen.Remove(p); Count(); }
    }

    public static void SetClub(string club, uint id)
    {
        Settings.Club = club;
        Settings.TeamId = id;
        Settings.ClubAuto = false;
        Settings.Save();
        lock (Gate) Count();
    }

    public static List<long> PointersOf(string club, uint id)
    {
        lock (Gate) return _seen.Where(kv => kv.Value.Full == club && (id == 0 || kv.Value.Id == id)).Select(kv => kv.Key).ToList();
    }

    /// <summary>A club's pointers by its full or short name (a title bar may show either).</summary>
    public static List<long> PointersByName(string club)
    {
        lock (Gate)
            return _seen.Where(kv => Identity.ClubMatches(kv.Value.Full, club) || Identity.ClubMatches(kv.Value.Short, club))
                .Select(kv => kv.Key).ToList();
    }

    public static HashSet<long> MineSet { get { lock (Gate) return new HashSet<long>(_mine); } }
    public static int MineCount { get; private set; }
    public static int SeenCount { get; private set; }

    /// <summary>My club is set by name alone while clubs of that name were seen under several ids.</summary>
    public static bool Ambiguous()
    {
        if (Settings.Club.Length == 0 || Settings.TeamId != 0) return false;
        lock (Gate) return _seen.Values.Where(t => t.Full == Settings.Club).Select(t => t.Id).Distinct().Count() > 1;
    }

    /// <summary>Forgets every noted pointer (another save was loaded).</summary>
    public static void Forget()
    {
        lock (Gate) { _seen.Clear(); Count(); }
    }

    // Under Gate: my club's pointers and the counts, after any change of the noted pointers or the club.
    static void Count()
    {
        _mine.Clear();
        foreach (var kv in _seen)
            if (Settings.Club.Length > 0 && kv.Value.Full == Settings.Club && (Settings.TeamId == 0 || kv.Value.Id == Settings.TeamId))
                _mine.Add(kv.Key);
        MineCount = _mine.Count;
        SeenCount = _seen.Values.Select(t => (t.Full, t.Id)).Distinct().Count();
    }
}

/// <summary>The squads seen in matches the game ran.</summary>
internal static class Rosters
{
    // The match stats object holds both squads as vectors (begin, end, capacity) of 8-byte entries:
    // the player id (uint32), then the slot (1–11 a starter's, 0 the bench).
    const int SquadHome = 0x80, SquadAway = 0x98, EntrySize = 8, MaxEntries = 64;

    internal sealed class Roster
    {
        public List<uint> Ids = new();
        public int Starters;
        public DateTime At;
    }

    static readonly object Gate = new();
    static readonly Dictionary<long, Roster> _latest = new();
    // Each team pointer with the team pointers it met.
    static readonly Dictionary<long, HashSet<long>> _met = new();

    public static void Record(long home, long away, long gms)
    {
        var h = Read(gms + SquadHome);
        var a = Read(gms + SquadAway);
        lock (Gate)
        {
            if (h != null) _latest[home] = h;
            if (a != null) _latest[away] = a;
            Met(home, away);
            Met(away, home);
            Stamp++;
        }
    }

    static void Met(long team, long other)
    {
        if (!_met.TryGetValue(team, out var set)) _met[team] = set = new();
        set.Add(other);
    }

    /// <summary>The squad in a vector, starters first in slot order, then the bench; null when it does not read.</summary>
    static Roster? Read(long vec)
    {
        long begin = Mem.U64(vec), end = Mem.U64(vec + 8);
        if (begin < 0x10000 || end <= begin || (end - begin) % EntrySize != 0 || (end - begin) / EntrySize > MaxEntries) return null;
        byte[] b = Mem.Read(begin, (int)(end - begin));
        if (b.Length != end - begin) return null;
        var rows = Enumerable.Range(0, b.Length / EntrySize)
            .Select(i => (Id: BitConverter.ToUInt32(b, i * EntrySize), Slot: BitConverter.ToUInt32(b, i * EntrySize + 4)))
            .Where(r => r.Id != 0).ToList();
        var starters = rows.Where(r => r.Slot != 0).OrderBy(r => r.Slot).ToList();
        return new Roster
        {
            Ids = starters.Concat(rows.Where(r => r.Slot == 0)).Select(r => r.Id).ToList(),
            Starters = starters.Count,
            At = DateTime.UtcNow,
        };
    }

    public static Roster? Latest(HashSet<long> teams)
    {
        lock (Gate)
            return teams.Where(_latest.ContainsKey).Select(t => _latest[t]).OrderByDescending(r => r.At).FirstOrDefault();
    }

    /// <summary>Whether the team met one of my club's pointers in a match seen.</summary>
    public static bool MetMine(long team, HashSet<long> mine)
    {
        lock (Gate) return _met.TryGetValue(team, out var set) && set.Overlaps(mine);
    }

    /// <summary>Forgets every squad (another save was loaded).</summary>
    public static void Forget()
    {
        lock (Gate) { _latest.Clear(); _met.Clear(); Stamp++; }
    }

    public static int Stamp { get; private set; }
}

/// <summary>Notices when the game loads another save: the game date never goes back within one save,
/// so a date earlier than the last one read means another save, and what was seen in the old one goes.</summary>
internal static class SaveWatch
{
    static int _day, _year;

    public static void Check(string why)
    {
        if (!Hooks.GameDate(out int day, out int year)) return;
        lock (typeof(SaveWatch))
        {
            bool back = year < _year || (year == _year && day < _day);
            if (back)
            {
                Changes++;
                LastChange = $"{DateTime.Now:HH:mm:ss} {why}: 游戏日期从 {Hooks.DateText(_day, _year)} 回到 {Hooks.DateText(day, year)}，换了存档";
                Plugin.L.LogInfo("FmFc: another save was loaded; clubs and squads seen are forgotten");
                Teams.Forget();
                Rosters.Forget();
            }
            _day = day;
            _year = year;
        }
    }

    public static int Changes { get; private set; }
    public static string? LastChange { get; private set; }
}
