/*
 * Diagnostic helpers that explain where player and team objects sit in memory. TeamGraph walks
 * pointers backwards from team addresses in two FindQwords passes and groups the holders by the
 * nearest RTTI-named vtable block. VirtualProbe dumps memory around Diagnose hits, and
 * ContractTeamPointers tallies the team pointers found in indexed contracts. Annot and DumpObject
 * render raw qwords as vtables, integers, strings or pointers, using RttiOf and ImageEnd from the
 * lookup half. Results are loose dictionaries and strings for display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FmFc;

internal static partial class People
{
    /// <summary>
    /// A person found by ByContract: Off is KTeam or KFirstTeam, whichever contract slot pointed
    /// into the team set, and Team is that pointer.
    /// </summary>
    public sealed class PoolHit
    {
        public int Id;
        public int Off;
        public long Person;
        public long Team;
    }

    /// <summary>Walks two pointer levels up from the given teams and classifies the
    /// objects that hold those pointers.</summary>
    public static Dictionary<string, object> TeamGraph(List<long> teams, int maxSeconds = 45)
    {
        // Stage 1 finds addresses that hold a team pointer; stage 2 finds addresses that hold a
        // pointer to the start of a stage-1 holder. Each stage passes maxSeconds and 400000 to
        // FindQwords.
        var o = new Dictionary<string, object>();
        if (_gp == 0) { o["error"] = "没有 game_plugin 基址"; return o; }
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Stage 1: who points at these teams.
        var mids = FindQwords(teams, maxSeconds, 400000, out var s1done, out var s1secs);
        o["stage1"] = new { found = mids.Count, complete = s1done, secs = Math.Round(s1secs), elapsed = Math.Round(sw.Elapsed.TotalSeconds, 1) };

        // The holders, classified.
        var holders = new Dictionary<long, (long team, string cls, long start, long off)>();
        var byClass = new Dictionary<string, int>();
        foreach (var addr in mids)
        {
            // The qword at addr is the value that matched; NearestObject looks up to 64 bytes
            // below addr for the vtable that begins the enclosing object.
            long holder = Mem.U64(addr);
            if (NearestObject(addr, 64, out long hs, out string hc, out long ho))
            {
                long back = addr - hs;
                string key = $"{(teams.Contains(holder) ? "0x" + holder.ToString("X") : "?")}  {hc}@sub0x{ho:X}  +0x{back:X}";
                byClass[key] = byClass.GetValueOrDefault(key) + 1;
                // Only 4000 distinct holder starts are kept for stage 2, while byClass still
                // counts every hit.
                if (holders.Count < 4000) holders[hs] = (holder, hc, hs, back);
            }
        }
        o["holders_by_class"] = byClass.OrderByDescending(k => k.Value).Take(25)
            .Select(k => $"{k.Value} × {k.Key}").ToList();
        o["holder_objects"] = holders.Count;
        if (holders.Count == 0) return o;

        // Stage 2: who points at any holder.
        sw.Restart();
        var mids2 = FindQwords(holders.Keys, maxSeconds, 400000, out var s2done, out var s2secs);
        o["stage2"] = new { found = mids2.Count, complete = s2done, secs = Math.Round(s2secs), elapsed = Math.Round(sw.Elapsed.TotalSeconds, 1) };

        // Walk those up to a named object.
        var byClass2 = new Dictionary<string, int>();
        var people = new Dictionary<long, GraphPerson>();
        foreach (var addr in mids2)
        {
            long subp = Mem.U64(addr);
            // Only pointers to a holder's start count; pointers into its middle are dropped.
            if (!holders.TryGetValue(subp, out var h)) continue;
            if (!NearestObject(addr, 768, out long top, out string tc, out long toff)) continue;
            long back = addr - top;
            string objCls = "";
            // top - toff is the start of the complete object; a locator offset of 0 there means
            // its first vtable is the primary one, so that class names the whole object.
            string superCls = RttiOf(Mem.U64(top - toff), out long subOff);
            if (subOff == 0) objCls = superCls;   // the object's own vtable block
            string key = $"holder {h.cls}+0x{h.off:X} <- {tc}@sub0x{toff:X} (object {(objCls.Length > 0 ? objCls : "?")}) +0x{back:X}";
            byClass2[key] = byClass2.GetValueOrDefault(key) + 1;
            // At most 400 distinct objects are described.
            if (people.Count < 400 && !people.ContainsKey(top))
            {
                // Read as an id at +8 as in the person layout; for other objects it is whatever
                // int sits there.
                int id = (int)Mem.U32(top + 8);
                var ti = Teams.NameOf(h.team) ?? Teams.Read(h.team);
                people[top] = new GraphPerson {
                    Id = id, Class = tc, ObjClass = objCls, SubOff = toff, Back = back,
                    Person = top, Name = DisplayName(top),
                    Indexed = _byIndex.ContainsKey(id) || _dups.ContainsKey(id),
                    Team = ti is null ? "0x" + h.team.ToString("X") : $"{ti.Full}#{ti.Id}",
                };
            }
        }
        o["persons_by_class"] = byClass2.OrderByDescending(k => k.Value).Take(25)
            .Select(k => $"{k.Value} × {k.Key}").ToList();
        o["persons_found"] = people.Count;
        o["persons"] = people.Values.OrderBy(p => p.Team).ThenBy(p => p.Id).Take(80)
            .Select(p => $"#{p.Id} {p.Team} 类 {p.Class}@0x{p.SubOff:X}（对象 {(p.ObjClass.Length > 0 ? p.ObjClass : "?")}）合同偏移 +0x{p.Back:X} 名字「{p.Name}」{(p.Indexed ? "已在索引" : "不在索引")}")
            .ToList();
        return o;
    }

    public sealed class GraphPerson
    {
        public int Id;
        public string Class = "";
        public long SubOff;
        public string ObjClass = "";
        public long Back;
        public long Person;
        public string Name = "";
        public bool Indexed;
        public string Team = "";
    }

    /// <summary>Probe one player's root: which vtables point at it, and what the
    /// memory around those pointers actually is.</summary>
    public static Dictionary<string, object> VirtualProbe(int id, bool force)
    {
        // Runs Diagnose for this one id and dumps the first three hits: name parts, a birth date,
        // the annotated contract slot, and annotated words from the object start through 512 bytes
        // plus the sub-object offset.
        var o = new Dictionary<string, object> { ["id"] = id };
        var d = Diagnose(new[] { id }, 12, 60, force)[id];
        o["verdict"] = d.Verdict;
        o["hits"] = d.Hits.Select(h => h.Line()).ToList();

        // Show the memory around the first hits.
        var dumps = new List<object>();
        foreach (var h in d.Hits.Take(3))
        {
            var (first, second, common) = NamesOf(h.Person);
            byte[] pb = Mem.Read(h.Person, 192);
            // The date is read only when the 192-byte read covers Exporter.PBirth + 4 bytes.
            string date = pb.Length >= Exporter.PBirth + 4 ? Exporter.DateOf(pb, Exporter.PBirth) : null;
            dumps.Add(new {
                hit = $"0x{h.Person:X}", obj = $"0x{h.ObjStart:X}", cls = h.Class,
                objCls = h.ObjClass, subOff = $"0x{h.SubOffset:X}",
                name = new { first, second, common },
                dob = date,
                dobPointer = pb.Length >= 176 ? Annot(BitConverter.ToInt64(pb, PContract)) : "",
                words = DumpObject(h.ObjStart, 256 + (int)h.SubOffset + 256),
            });
        }
        o["dumps"] = dumps;
        return o;
    }

    /// <summary>
    /// Every distinct team POINTER across all indexed people, with how many people
    /// point at it at the two offsets that can be a "current" club/team.
    /// </summary>
    public static Dictionary<long, (int atClub, int atFirstTeam)> ContractTeamPointers(
        out int scanned, out int withContract, out string why)
    {
        // Counts each indexed person whose vtable and id check pass and who has a FULL_CONTRACT.
        // Non-null, 8-byte-aligned club and first-team pointers are tallied separately, and a
        // pointer in both slots bumps both counters. Like ByContract, it checks the 25-second
        // limit every 16384 entries.
        var map = new Dictionary<long, (int, int)>();
        scanned = withContract = 0;
        why = null;
        if (_vk == 0) { why = "没找到 FULL_CONTRACT 虚表"; return map; }

        KeyValuePair<int, long>[] people;
        lock (typeof(People)) people = _byIndex.ToArray();
        long fcvt = _gp + _vk;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            foreach (var kv in people)
            {
                if ((scanned & 0x3FFF) == 0x3FFF && sw.ElapsedMilliseconds > 25000)
                { why = "超时，扫描没做完"; break; }
                scanned++;

                byte[] pb = Mem.Read(kv.Value, 12);
                if (pb.Length < 12) continue;
                long vt = BitConverter.ToInt64(pb, 0);
                if (vt != _gp + _vpp && vt != _gp + _vpnpp) continue;
                if (BitConverter.ToInt32(pb, 8) != kv.Key) continue;
                long cp = Mem.U64(kv.Value + PContract);
                if (cp < 0x10000 || (cp & 7) != 0) continue;
                if (Mem.U64(cp) != fcvt) continue;
                withContract++;

                long a = Mem.U64(cp + KTeam), b = Mem.U64(cp + KFirstTeam);
                // Example: a team pointer in three people's club slot and one person's first-team
                // slot ends as (3, 1).
                if (a >= 0x10000 && (a & 7) == 0)
                { var c = map.TryGetValue(a, out var x) ? x : (0, 0); map[a] = (c.Item1 + 1, c.Item2); }
                if (b >= 0x10000 && (b & 7) == 0)
                { var c = map.TryGetValue(b, out var x) ? x : (0, 0); map[b] = (c.Item1, c.Item2 + 1); }
            }
        }
        catch (Exception e) { why = "扫描出错: " + e.Message; }
        return map;
    }

    /// <summary>Nearest known vtable block at or below addr.</summary>
    static bool NearestObject(long addr, int maxBack, out long start, out string cls, out long subOff)
    {
        // Reads the maxBack bytes below addr and walks them qword by qword downward from addr-8.
        // The first value inside the image that RttiOf can name wins. The qword at addr itself is
        // not considered, and a short read returns false.
        start = 0; cls = ""; subOff = 0;
        long lo = addr - maxBack;
        byte[] buf = Mem.Read(lo, maxBack);
        if (buf.Length < maxBack) return false;
        long end = _gp + ImageEnd();
        for (int b = maxBack - 8; b >= 0; b -= 8)
        {
            long v = BitConverter.ToInt64(buf, b);
            if (v < _gp + 0x1000 || v >= end) continue;
            string c = RttiOf(v, out long so);
            if (c.Length == 0) continue;
            start = lo + b; cls = c; subOff = so;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tries in order: zero, a vtable inside the image, a non-pointer value, then the pointee (an
    /// object with a vtable, with a team hint), a string at v, and a string behind one more
    /// pointer; failing those it shows the raw pointee bytes.
    /// </summary>
    static string Annot(long v)
    {
        if (v == 0) return "0";
        long imageEnd = _gp + ImageEnd();
        if (v >= _gp + 0x1000 && v < imageEnd)
        {
            string n = RttiOf(v, out long so);
            return n.Length > 0 ? $"vtable {n}@sub0x{so:X}" : "module ptr";
        }
        // Values below 0x10000 or above the 47-bit user range are not treated as pointers. Those
        // from -1000000 to 100000000 read as plain ints, e.g. 5 gives "int 5 (lo 5, hi 0)".
        if (v < 0x10000 || v > 0x7FFFFFFFFFFF)
            return v >= -1000000 && v <= 100000000 ? $"int {v} (lo {(int)v}, hi {(int)(v >> 32)})" : $"int/other lo {(int)v}, hi {(int)(v >> 32)}";
        // Follow one more level: many fields are pointers TO a struct.
        byte[] b = Mem.Read(v, 8);
        if (b.Length < 8) return "ptr (unreadable)";
        long v2 = BitConverter.ToInt64(b, 0);
        if (v2 >= _gp + 0x1000 && v2 < imageEnd)
        {
            string n = RttiOf(v2, out long so);
            if (n.Length > 0)
            {
                // Say so when the object reads as a team.
                var ti = Teams.Read(v);
                return $"ptr → object {n}@sub0x{so:X}" + (ti is null ? "" : $"  [像球队 {ti.Full}#{ti.Id}]");
            }
        }
        string s = Mem.LStr(v);
        if (s.Length > 0) return $"ptr → string 「{s}」";
        // A length-prefixed string can also sit behind a pointer.
        if (v2 >= 0x10000 && v2 < 0x7FFFFFFFFFFF)
        {
            s = Mem.LStr(v2);
            if (s.Length > 0) return $"ptr → ptr → string 「{s}」";
        }
        return "ptr → " + BitConverter.ToString(b);
    }

    /// <summary>
    /// One line per non-zero qword with its offset. Pointers to RTTI-named objects get the
    /// pointee's first inner bytes listed beneath, indented; inner = 0 turns that off.
    /// </summary>
    public static List<string> DumpObject(long start, int len, int inner = 96)
    {
        var l = new List<string>();
        byte[] buf = Mem.Read(start, len);
        for (int i = 0; i + 8 <= buf.Length; i += 8)
        {
            long v = BitConverter.ToInt64(buf, i);
            if (v == 0) continue;
            string a = Annot(v);
            l.Add($"+0x{i:X3}  0x{v:X16}  {a}");
            if (a.StartsWith("ptr → object") && inner > 0)
            {
                // A pointer to a struct: dump one more level.
                byte[] sb = Mem.Read(v, inner);
                // Starts at 8 because the pointee's first qword is its vtable, already named on
                // the parent line.
                for (int j = 8; j + 8 <= sb.Length; j += 8)
                {
                    long w = BitConverter.ToInt64(sb, j);
                    if (w == 0) continue;
                    l.Add($"        └ +0x{j:X2}  0x{w:X16}  {Annot(w)}");
                }
            }
        }
        return l;
    }
}
