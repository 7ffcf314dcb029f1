/*
 * Indexes player ids to player objects by scanning this process's committed private memory for
 * objects whose first word is one of two player vtables, and explains per id why an object is or
 * is not in that index. Walk is the shared scanner: it feeds 1 MiB copies to a callback and blanks
 * any live walk buffer, so copied data is not found a second time. Build swaps its finished maps
 * in under lock(typeof(People)) unless they were invalidated meanwhile. WhyNot and Verdict read
 * those maps, and Diagnose caches its results per id under DiagGate.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace FmFc;

// The player index build and the diagnostics (People.Build, FindQwords, Diagnose).
internal static partial class People
{
    const int BuildSeconds = 90, WalkChunk = 1 << 20, SampleSize = 64;
    const uint MemCommit = 0x1000, MemPrivate = 0x20000, PageGuard = 0x100, PageReadable = 0xEE;

    delegate bool ChunkFn(long addr, ReadOnlySpan<long> words, Mbi region);

    // The walks' own buffers (several walks may run at once): they hold copies, so they read as zeros.
    static readonly List<(long lo, long hi)> WalkBuffers = new();

    /// <summary>Walks the committed, readable private memory in 1 MiB chunks until visit answers false or
    /// maxSeconds pass; answers whether it got through all of it.</summary>
    static unsafe bool Walk(int maxSeconds, ChunkFn visit, out double mb, out bool timedOut)
    {
        long bytes = 0;
        timedOut = false;
        var sw = Stopwatch.StartNew();
        byte[] buf = ArrayPool<byte>.Shared.Rent(WalkChunk);
        fixed (byte* b = buf)
        {
            // The pinned buffer's range is registered so that this walk and any concurrent one
            // blank their copy of it.
            var mine = ((long)b, (long)b + buf.Length);
            lock (WalkBuffers) WalkBuffers.Add(mine);
            try
            {
                // Region by region from 64 KiB, until VirtualQuery fails past the last region.
                for (long a = 0x10000; VirtualQuery((nint)a, out var m, Marshal.SizeOf<Mbi>()) != 0;)
                {
                    long next = (long)m.BaseAddress + (long)m.RegionSize;
                    // A region that does not end beyond its start would loop forever, so the walk
                    // stops.
                    if (next <= a) break;
                    if (m.State == MemCommit && m.Type == MemPrivate && (m.Protect & PageGuard) == 0 && (m.Protect & PageReadable) != 0)
                        for (long p = a; p < next; p += WalkChunk)
                        {
                            if (sw.Elapsed.TotalSeconds > maxSeconds) { timedOut = true; return false; }
                            // The byte count n may be short or zero; the last chunk of a region is
                            // cut at the region's end.
                            ReadProcessMemoryPtr(Self, (nint)p, (nint)b, (nint)Math.Min(WalkChunk, next - p), out nint n);
                            bytes += n;
                            lock (WalkBuffers)
                                foreach (var (lo, hi) in WalkBuffers)
                                    if (Math.Max(p, lo) < Math.Min(p + n, hi)) new Span<byte>(b + (Math.Max(p, lo) - p), (int)(Math.Min(p + n, hi) - Math.Max(p, lo))).Clear();
                            // The cast drops a tail under 8 bytes; since chunks start at region
                            // bases, the words stay 8-byte aligned.
                            if (n >= 8 && !visit(p, MemoryMarshal.Cast<byte, long>(new ReadOnlySpan<byte>(b, (int)n)), m)) return false;
                        }
                    a = next;
                }
                return true;
            }
            finally
            {
                lock (WalkBuffers) WalkBuffers.Remove(mine);
                ArrayPool<byte>.Shared.Return(buf, clearArray: true);
                // Set in finally, so the size is reported after a timeout or an early stop as
                // well.
                mb = Math.Round(bytes / 1048576.0, 1);
            }
        }
    }

    /// <summary>Where the given 8-byte values are stored (8-byte aligned), up to maxHits; complete when
    /// all memory was walked within maxSeconds without reaching the limit.</summary>
    internal static List<long> FindQwords(IEnumerable<long> targets, int maxSeconds, int maxHits, out bool complete, out double seconds)
    {
        var set = new HashSet<long>(targets);
        var hits = new List<long>();
        var sw = Stopwatch.StartNew();
        // The min/max bounds reject most words before the hash lookup; with no targets, max -1 is
        // below min 0 and complete is true without any walk.
        long min = set.Count > 0 ? set.Min() : 0, max = set.Count > 0 ? set.Max() : -1;
        complete = set.Count == 0 || Walk(maxSeconds, (addr, w, _) =>
        {
            for (int i = 0; i < w.Length; i++)
                if (w[i] >= min && w[i] <= max && set.Contains(w[i]))
                {
                    hits.Add(addr + 8L * i);
                    // Reaching maxHits stops the walk, so complete is then false.
                    if (hits.Count >= maxHits) return false;
                }
            return true;
        }, out _, out _);
        seconds = sw.Elapsed.TotalSeconds;
        return hits;
    }

    /// <summary>Every object in memory that carries one of these ids at +8 behind a vtable of the game's
    /// module, with whether and why Build would not index it; cached per id unless forced.</summary>
    public static Dictionary<int, DiagResult> Diagnose(int[] ids, int maxHits, int maxSeconds, bool force)
    {
        var res = new Dictionary<int, DiagResult>();
        lock (DiagGate)
        {
            var todo = new Dictionary<int, DiagResult>();
            foreach (int id in ids.Distinct())
                if (!force && DiagCache.TryGetValue(id, out var c)) res[id] = c;
                else todo[id] = res[id] = new DiagResult { Id = id };
            if (todo.Count == 0) return res;
            var sw = Stopwatch.StartNew();
            // The unsigned difference below is under span only for words from lo up to lo+span;
            // lower values wrap to huge numbers.
            long lo = _gp + 0x1000, span = ImageEnd() - 0x1000;
            double mb = 0;
            bool timedOut = false;
            if (_gp != 0)
                Walk(maxSeconds, (addr, w, m) =>
                {
                    // Starts at 1 because each id word needs the word before it as its vtable; the
                    // id is the word's low 32 bits.
                    for (int i = 1; i < w.Length; i++)
                    {
                        if ((ulong)(w[i - 1] - lo) >= (ulong)span || !todo.TryGetValue((int)w[i], out var d) || d.Hits.Count >= maxHits) continue;
                        string cls = RttiOf(w[i - 1], out long so);
                        if (cls.Length > 0) d.Hits.Add(Hit(d.Id, addr + 8L * i, w[i - 1], cls, so, m));
                    }
                    // Ends the walk once every id has maxHits hits.
                    return todo.Values.Any(d => d.Hits.Count < maxHits);
                }, out mb, out timedOut);
            foreach (var d in todo.Values)
            {
                d.Seconds = Math.Round(sw.Elapsed.TotalSeconds, 1);
                d.ScannedMb = mb;
                d.TimedOut = timedOut;
                d.Hits = d.Hits.OrderByDescending(h => h.KnownKind).ToList();
                d.Verdict = Verdict(d);
                DiagCache[d.Id] = d;
            }
        }
        return res;
    }

    static DiagHit Hit(int id, long addr, long vt, string cls, long so, Mbi m)
    {
        // addr is the id word, so person is the vtable word 8 bytes before it, and obj is the
        // start that RttiOf's offset points back to.
        long person = addr - 8, obj = person - so;
        // The outer class is kept only when obj's own vtable sits at offset 0.
        string objCls = RttiOf(Mem.U64(obj), out long oso);
        var h = new DiagHit
        {
            Addr = addr, Person = person, SubOffset = so, ObjStart = obj, Class = cls,
            ObjClass = oso == 0 ? objCls : "", Name = DisplayName(person),
            RegionType = m.Type == MemPrivate ? "private" : $"0x{m.Type:X}", Protect = $"0x{m.Protect:X}",
            KnownKind = _gp != 0 && (vt == _gp + _vpp || vt == _gp + _vpnpp),
        };
        long cp = Mem.U64(person + PContract);
        // Read only for a pointer at or above 64 KiB whose first word is the contract vtable; a
        // failing read leaves the team empty.
        if (_vk != 0 && cp >= 0x10000 && Mem.U64(cp) == _gp + _vk)
            try { h.ContractTeam = TeamText(Mem.U64(cp + KTeam)); } catch { }
        if (h.KnownKind) h.WhyNotIndexed = WhyNot(id, obj, person);
        return h;
    }

    static string WhyNot(int id, long obj, long person)
    {
        bool dup, mine;
        // Taken under the lock Build swaps these maps under, so both come from one build.
        lock (typeof(People)) { dup = _dups.TryGetValue(id, out var d) && d.Any(c => c.person == person); mine = _byIndex.TryGetValue(id, out long p) && p == person; }
        if (mine) return "已在索引";
        // The checks go from most to least specific, and the first that applies is the answer.
        if (!EntryOk(id, obj, person)) return "对象头的虚表或 id 对不上（不是完整的球员对象）";
        if (dup) return IsUnresolved(id) ? "这个 id 有多份定义，没有恰好一份的球队还在" : "这个 id 有多份定义，已按还在的球队选定";
        if (_indexing) return "索引正在建立";
        return LastGoodBuildStart == DateTime.MinValue ? "索引还没建好过" : $"索引建立（{LastGoodBuildStart.ToLocalTime():HH:mm:ss}）之后才出现，或那次没扫到";
    }

    static string Verdict(DiagResult d)
    {
        int known = d.Hits.Count(h => h.KnownKind);
        string scan = d.TimedOut ? "（扫描超时，没扫完）" : "";
        // An indexed entry is checked again, since the object may have changed after the build.
        if (TryGet(d.Id, out long obj, out long person) && EntryOk(d.Id, obj, person)) return $"在索引里（0x{person:X}），内存里 {d.Hits.Count} 处带这个 id{scan}";
        if (IsUnresolved(d.Id)) return $"有多份定义，认不出哪份是现役的；内存里 {known} 个球员对象{scan}";
        if (d.Hits.Count == 0) return "内存里没找到带这个 id 的对象" + scan;
        return known > 0 ? $"不在索引里，但内存里有 {known} 个 Build 会收的球员对象{scan}"
                         : $"不在索引里；内存里 {d.Hits.Count} 个带这个 id 的对象都不是球员类{scan}";
    }

    /// <summary>Runs on its own thread, so it reports instead of throwing (an escaping exception would end the game).</summary>
    static void Build(DateTime started)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var found = new Dictionary<int, List<(long obj, long person)>>();
            long vp = _gp + _vp, vpnp = _gp + _vpnp;
            bool all = Walk(BuildSeconds, (addr, w, _) =>
            {
                // at is where the remaining slice starts, so at+i indexes the whole chunk; with
                // hits at 3 and 10, i=3 at=0, then at=4, i=6, giving 10.
                for (int i = w.IndexOfAny(vp, vpnp), at = 0; i >= 0; at += i + 1, i = w.Slice(at).IndexOfAny(vp, vpnp))
                {
                    // The person part lies 648 bytes into a vp object and 896 into a vpnp one; the
                    // id is the 32-bit value at person+8.
                    long obj = addr + 8L * (at + i), person = obj + (w[at + i] == vp ? 648 : 896);
                    int id = (int)Mem.U32(person + 8);
                    if (!EntryOk(id, obj, person)) continue;
                    if (!found.TryGetValue(id, out var l)) found[id] = l = new();
                    l.Add((obj, person));
                }
                return true;
            }, out double mb, out _);

            var byIndex = new Dictionary<int, long>();
            var objByIndex = new Dictionary<int, long>();
            var dups = new Dictionary<int, List<(long obj, long person)>>();
            var table = new List<Entry>();
            foreach (var (id, defs) in found)
            {
                // One definition goes into both maps; with several, all of them stay in dups.
                if (defs.Count == 1) { byIndex[id] = defs[0].person; objByIndex[id] = defs[0].obj; }
                else dups[id] = defs;
                // Duplicated ids take their name from the first definition; the key puts the
                // common name first, and nameless entries are left out.
                var (first, second, common) = NamesOf(defs[0].person);
                string name = DisplayName(defs[0].person);
                if (name.Length > 0) table.Add(new Entry { Id = id, Name = name, Key = Norm(common.Length > 0 ? $"{common} {first} {second}" : name) });
            }
            // Every step-th entry, up to 64: 10,000 entries give step 156; fewer than 64 give step
            // 1, keeping all.
            int step = Math.Max(1, byIndex.Count / SampleSize);
            var sample = byIndex.Where((_, i) => i % step == 0).Take(SampleSize).Select(kv => (kv.Key, objByIndex[kv.Key], kv.Value)).ToArray();

            lock (typeof(People))
            {
                // Invalidated while walking: what was found belongs to the memory before.
                if (_invalidated) { State = "已作废（换了存档或索引过期），需要时重建"; return; }
                // Whole maps are replaced, so readers under the lock never see a half-built index.
                _byIndex = byIndex; _objByIndex = objByIndex; _dups = dups; _sample = sample;
                _table = table;
                // Only a complete, non-empty walk becomes the good build whose time WhyNot
                // reports.
                if (all && byIndex.Count + dups.Count > 0) LastGoodBuildStart = started;
            }
            State = (all ? "已建立" : "超时，只建了一部分")
                  + $"：{byIndex.Count} 人，{dups.Count} 个 id 有多份定义（扫描 {mb} MB，{sw.Elapsed.TotalSeconds:F1} 秒）";
            Plugin.L?.LogInfo("FmFc people index: " + State);
        }
        catch (Exception e)
        {
            State = "建立失败: " + e.Message;
            Plugin.L?.LogWarning("FmFc people index: " + e);
        }
        finally { _indexing = false; }
    }
}
