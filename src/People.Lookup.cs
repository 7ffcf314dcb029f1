/*
 * Keeps an in-process index from player id to the address of each player object and of the person
 * block inside it. A background thread running Build fills the index after TryStart claims it, and
 * Invalidate tears it down. Name and Locate re-check an indexed entry against live memory with
 * EntryOk, which compares vtables that Init resolved once from RTTI names against the module base
 * _gp, so a stale address is rejected. Ids found at several addresses live in _dups and resolve
 * only when exactly one candidate passes EntryOk and has a live club through its FULL_CONTRACT.
 * The shared dictionaries are swapped under a lock on the People type, and readers snapshot them
 * before slow memory reads. Init must run first: while _gp is zero no build starts and EntryOk
 * fails.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FmFc;

/// <summary>
/// Index of the ACTUAL_PLAYER records in memory, keyed by player id.
/// </summary>
internal static partial class People
{
    /// <summary>
    /// Result of Validate: counts for the re-checked sample, plus each requested id sorted into
    /// absent, known-absent, unresolved (duplicate with no single valid candidate) or stale
    /// (indexed but failing EntryOk).
    /// </summary>
    public sealed class Check
    {
        /// <summary>
        /// True when the index had no entries; then every requested id goes into Absent and nothing
        /// is sampled.
        /// </summary>
        public bool IndexEmpty;
        public int Sampled, SampleBad;
        public List<int> Absent = new();
        public List<int> Stale = new();
        public List<int> Unresolved = new();
        /// <summary>Ids marked absent within the last ten minutes.</summary>
        public List<int> KnownAbsent = new();
    }

    /// <summary>
    /// One row of _table; Search compares Norm-ed query tokens with Key, so only a Key in the same
    /// lowercased, accent-stripped form can match.
    /// </summary>
    public sealed class Entry
    {
        public int Id;
        public string Name, Key;
    }

    /// <summary>
    /// One candidate address pair for an id, as returned by CandidatesOf; the club and first-team
    /// names stay empty when EntryOk fails, the contract vtable is unknown, or a team cannot be
    /// read.
    /// </summary>
    internal sealed class RawMemCand
    {
        public long Obj;
        public long Person;
        public bool EntryOk;
        public bool ClubLive;
        public string ClubFull = "";
        public string ClubShort = "";
        public string FirstTeamFull = "";
        public string FirstTeamShort = "";
    }

    /// <summary>
    /// MSVC RTTI type descriptor names, passed to Scan.Vtables by Init.
    /// </summary>
    const string RtPlayer = ".?AVACTUAL_PLAYER@db@@";
    const string RtPnp = ".?AVACTUAL_PLAYER_AND_NON_PLAYER@db@@";

    // Person-relative name offsets.
    const int PFirst = 80, PSecond = 88, PCommon = 96;

    // class vtables
    static long _vp, _vpp, _vpnp, _vpnpp;   // player at +0 / +648; player-and-non-player at +0 / +896
    /// <summary>
    /// Contracts sit behind a pointer at person+PContract; KTeam and KFirstTeam are offsets of the
    /// two team pointers inside the contract object.
    /// </summary>
    const string RtContract = ".?AVFULL_CONTRACT@db@@";
    internal const int PContract = 168, KTeam = 16, KFirstTeam = 24;
    /// <summary>
    /// FULL_CONTRACT vtable as an offset from _gp; zero makes GoodCandidate skip the club test,
    /// ClubLive return false, and ByContract and ContractTeamPointers return empty.
    /// </summary>
    static long _vk;

    /// <summary>
    /// Module base that every vtable offset is added to; zero means Init has not run, which blocks
    /// builds and makes EntryOk fail.
    /// </summary>
    static long _gp;

    /// <summary>
    /// First problem Init met; while non-null, TryStart and StartIndex refuse to build.
    /// </summary>
    static string _disabled;
    /// <summary>
    /// Set when TryStart claims a build and cleared by the build thread; WaitBuild polls it.
    /// </summary>
    static volatile bool _indexing;
    /// <summary>
    /// Counts Locate calls whose indexed addresses failed EntryOk; read through StaleRejects.
    /// </summary>
    static int _staleRejects;
    /// <summary>
    /// Set by Invalidate so that non-forced StartIndex calls do not rebuild on misses; cleared when
    /// TryStart claims a build.
    /// </summary>
    static volatile bool _invalidated;
    static readonly nint Self = GetCurrentProcess();

    /// <summary>
    /// Time of the last build start or invalidation; TryStart refuses throttled starts within 30
    /// seconds of it, so an Invalidate also delays the next throttled build.
    /// </summary>
    static DateTime _last = DateTime.MinValue;

    /// <summary>
    /// Id to person-block address; _objByIndex holds the object root for the same id. Invalidate
    /// replaces both instead of clearing them, so a reader holding a snapshot keeps a whole
    /// dictionary.
    /// </summary>
    static Dictionary<int, long> _byIndex = new();

    static Dictionary<int, long> _objByIndex = new();

    /// <summary>
    /// Rows scanned by Search; replaced as a whole list and volatile so readers pick up the new
    /// one.
    /// </summary>
    static volatile List<Entry> _table = new();
    static readonly object BuildGate = new();
    /// <summary>
    /// (id, obj, person) triples that Validate re-checks to show how much of the index has gone
    /// stale.
    /// </summary>
    static (int id, long obj, long person)[] _sample = System.Array.Empty<(int, long, long)>();
    public static DateTime LastGoodBuildStart = DateTime.MinValue;

    /// <summary>
    /// Ids that Name, Locate, CandidatesOf and Validate treat as absent; replaced as a whole set by
    /// DebugSetHidden.
    /// </summary>
    static volatile HashSet<int> _debugHidden = new();
    /// <summary>
    /// Id to the UTC time it was marked absent; IsKnownAbsent ignores stamps ten minutes old or
    /// more.
    /// </summary>
    static readonly ConcurrentDictionary<int, DateTime> _knownAbsent = new();

    [DllImport("kernel32.dll")] static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern nint VirtualQuery(nint addr, out Mbi mbi, nint len);
    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")] static extern bool ReadProcessMemoryPtr(nint h, nint addr, nint buf, nint size, out nint read);

    [StructLayout(LayoutKind.Sequential)]
    struct Mbi { public nint BaseAddress, AllocationBase; public uint AllocationProtect; public ushort PartitionId; public nint RegionSize; public uint State, Protect, Type; }

    // Ids with more than one definition.
    static Dictionary<int, List<(long obj, long person)>> _dups = new();

    public static int DupCount { get { lock (typeof(People)) return _dups.Count; } }
    public static int Count => _byIndex.Count;

    /// <summary>
    /// Null clears the set. Name checks this set before NameCache, so hiding also works for names
    /// already cached.
    /// </summary>
    public static void DebugSetHidden(IEnumerable<int> ids) =>
        _debugHidden = new HashSet<int>(ids ?? System.Array.Empty<int>());

    public static List<int> DebugHidden => _debugHidden.OrderBy(i => i).ToList();

    /// <summary>
    /// A later stamp overwrites an earlier one, which restarts the ten-minute window.
    /// </summary>
    public static void MarkAbsent(IEnumerable<int> ids)
    {
        foreach (int id in ids) _knownAbsent[id] = DateTime.UtcNow;
    }

    /// <summary>
    /// Example: an id marked at time t is known absent until just before t+10 minutes; at exactly
    /// ten minutes TotalMinutes is 10 and the test fails.
    /// </summary>
    public static bool IsKnownAbsent(int id) =>
        _knownAbsent.TryGetValue(id, out var at) && (DateTime.UtcNow - at).TotalMinutes < 10;

    /// <summary>
    /// Scan.Vtables yields (vtable offset, sub-object offset) pairs for each RTTI name, and the
    /// four player vtables plus the contract vtable are picked from them. Returns null on success,
    /// otherwise the reason, which also goes into State.
    /// </summary>
    public static string Init(long gp)
    {
        _gp = gp;
        try
        {
            var v = Scan.Vtables(gp, new[] { RtPlayer, RtPnp, RtContract });
            // Keeps the only distinct vtable at sub-object offset off. With zero or several
            // candidates it returns 0 and records the first such problem in _disabled, which
            // blocks every build; for example, two ACTUAL_PLAYER vtables at +648 disable the
            // index.
            long One(string n, uint off)
            {
                var d = v[n].Where(x => x.Item2 == off).Select(x => x.Item1).Distinct().ToList();
                if (d.Count != 1 && _disabled == null) _disabled = $"{n} +0x{off:X}: {d.Count} 个虚表";
                return d.Count == 1 ? d[0] : 0;
            }
            // 648 and 896 are where the person sub-object sits in each class; EntryOk requires
            // person == obj + 648 or obj + 896 to match.
            _vp = One(RtPlayer, 0);
            _vpp = One(RtPlayer, 648);
            _vpnp = One(RtPnp, 0);
            _vpnpp = One(RtPnp, 896);
            // An ambiguous contract vtable does not disable the index; _vk just becomes 0 and
            // contract checks are skipped.
            var k = v[RtContract].Where(x => x.Item2 == 0).Select(x => x.Item1).Distinct().ToList();
            _vk = k.Count == 1 ? k[0] : 0;
        }
        catch (Exception e) { _disabled = "RTTI 查找失败: " + e.Message; }
        State = _disabled == null ? "未建立（需要时自动建立）" : "不可用: " + _disabled;
        return _disabled;
    }

    /// <summary>
    /// Drops all addresses, caches and diagnoses but starts no rebuild: _invalidated makes lookup
    /// misses stop triggering builds until a forced start, and _last restarts the 30-second
    /// throttle. State is left alone while disabled or while a build runs.
    /// </summary>
    public static void Invalidate()
    {
        // The dictionaries are swapped together under the type lock, so TryGet never pairs a new
        // _byIndex with an old _objByIndex.
        lock (typeof(People)) { _byIndex = new(); _objByIndex = new(); _dups = new(); _sample = System.Array.Empty<(int, long, long)>(); }
        _table = new();
        NameCache.Clear();
        _knownAbsent.Clear();
        ClearDiag();
        _invalidated = true;
        _last = DateTime.UtcNow;
        if (_disabled == null && !_indexing) State = "已作废（换了存档或索引过期），需要时重建";
    }

    /// <summary>
    /// Polls every 100 ms for up to ms milliseconds and returns true if no build is running at the
    /// end; it never starts one. With ms 0 it checks once.
    /// </summary>
    public static bool WaitBuild(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (_indexing && sw.ElapsedMilliseconds < ms) Thread.Sleep(100);
        return !_indexing;
    }

    /// <summary>
    /// Bypasses only the 30-second throttle; the disabled, running and missing-base checks still
    /// apply.
    /// </summary>
    public static bool StartNow() => TryStart(ignoreThrottle: true);

    public static bool Indexing => _indexing;
    public static bool Disabled => _disabled != null;

    /// <summary>
    /// Without force, this builds only when the index is empty or the call comes from a lookup
    /// miss, and never after Invalidate. Example: a Name miss right after Invalidate stops at the
    /// _invalidated test. TryStart then still applies the throttle.
    /// </summary>
    public static void StartIndex(bool force = false, bool onMiss = false)
    {
        if (_indexing || _disabled != null || _gp == 0) return;
        if (!force && _byIndex.Count > 0 && !onMiss) return;
        if (_invalidated && !force) return;
        TryStart(false);
    }

    /// <summary>The one place a build is started. The gate and the timestamps are
    /// taken under BuildGate together, and "disabled" counts as "can't start".</summary>
    static bool TryStart(bool ignoreThrottle)
    {
        DateTime started;
        lock (BuildGate)
        {
            // Re-checked under the lock because StartIndex tested these without it, and another
            // caller may have claimed the build since.
            if (_indexing || _disabled != null || _gp == 0) return false;
            // Throttled callers pass false.
            if (!ignoreThrottle && _last != DateTime.MinValue &&
                (DateTime.UtcNow - _last).TotalSeconds < 30) return false;
            // Claim the build BEFORE the thread runs.
            _indexing = true;
            _invalidated = false;   // back to trusting the index now
            // The same timestamp feeds the throttle and is handed to Build.
            started = _last = DateTime.UtcNow;
            State = "正在建立球员索引…";
        }
        // A background thread, so it does not keep the process alive on exit.
        new Thread(() => Build(started)) { IsBackground = true, Name = "FmFcIndex" }.Start();
        return true;
    }

    /// <summary>The three name parts at +80/+88/+96.</summary>
    public static (string first, string second, string common) NamesOf(long person) =>
        (PersonText(person, PFirst), PersonText(person, PSecond), PersonText(person, PCommon));

    /// <summary>
    /// The field at person+off points either to a pointer to the string or to the string itself;
    /// the indirect reading is tried first and the direct one only if it gives an empty string.
    /// Values below 0x10000 count as unset.
    /// </summary>
    static string PersonText(long person, int off)
    {
        long p = Mem.U64(person + off);
        if (p < 0x10000) return "";
        string direct = Mem.LStr(Mem.U64(p));
        return direct.Length > 0 ? direct : Mem.LStr(p);
    }

    /// <summary>Common name if set, else first and second name.</summary>
    static string DisplayName(long person)
    {
        // Example: first "Ana" and an empty second name give "Ana" after Trim.
        string c = PersonText(person, PCommon);
        if (c.Length > 0) return c;
        return (PersonText(person, PFirst) + " " + PersonText(person, PSecond)).Trim();
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus nonspacing marks, which are dropped;
    /// the rest is lowercased invariantly and hyphens become spaces so they split tokens. Example:
    /// "Müller-Lüdenscheid" becomes "muller ludenscheid". A null s throws, so Search passes ""
    /// instead.
    /// </summary>
    public static string Norm(string s)
    {
        var d = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Replace('-', ' ');
    }

    // Memoised: the same ids are looked up again and again.
    static readonly ConcurrentDictionary<int, string> NameCache = new();

    /// <summary>
    /// Returns null for hidden, unfound or unnamed ids; a miss asks StartIndex for a rebuild. A
    /// cached name is returned without running EntryOk again, so it stays until Invalidate clears
    /// NameCache.
    /// </summary>
    public static string Name(int id)
    {
        if (_debugHidden.Contains(id)) return null; // simulated absence
        if (NameCache.TryGetValue(id, out var cached)) return cached;
        if (!TryGet(id, out long obj, out long person) || !EntryOk(id, obj, person))
        { StartIndex(false, onMiss: true); return null; }
        string t = DisplayName(person);
        if (t.Length == 0) return null;
        NameCache[id] = t;  // cache only successes: nulls are cheap to recheck
        return t;
    }

    /// <summary>
    /// The out values are zeroed only when no address is found. After a failed EntryOk the stale
    /// addresses are left in obj and person, and _staleRejects is incremented.
    /// </summary>
    public static bool Locate(int id, out long obj, out long person)
    {
        if (_debugHidden.Contains(id)) { obj = person = 0; return false; }
        if (!TryGet(id, out obj, out person)) { obj = person = 0; return false; }
        if (!EntryOk(id, obj, person))
        {
            Interlocked.Increment(ref _staleRejects);
            return false;
        }
        return true;
    }

    /// <summary>The object's vtable, the person's vtable and the id at +8 must all agree.</summary>
    static bool EntryOk(int id, long obj, long person)
    {
        // Addresses below 64 KiB are never taken as objects.
        if (_gp == 0 || obj < 0x10000 || person < 0x10000) return false;
        long vt = Mem.U64(obj);
        long inner;
        // The object's own vtable decides its class, and with it where the person block must sit
        // and which vtable that block must carry. Example: an ACTUAL_PLAYER at 0x1000 needs its
        // person at 0x1288 (0x1000 + 648) whose first qword is _gp+_vpp.
        if (vt == _gp + _vp)
        {
            if (person != obj + 648) return false;
            inner = _gp + _vpp;
        }
        else if (vt == _gp + _vpnp)
        {
            if (person != obj + 896) return false;
            inner = _gp + _vpnpp;
        }
        else return false;
        // One 12-byte read holds the person vtable and the int id at +8; a short read fails the
        // check.
        byte[] pb = Mem.Read(person, 12);
        return pb.Length == 12 && BitConverter.ToInt64(pb, 0) == inner && BitConverter.ToInt32(pb, 8) == id;
    }

    /// <summary>
    /// The direct index comes first, and a zero address counts as missing. Otherwise it falls back
    /// to duplicate resolution, which runs outside the lock because it reads memory.
    /// </summary>
    static bool TryGet(int id, out long obj, out long person)
    {
        lock (typeof(People))
        {
            if (_byIndex.TryGetValue(id, out person) && _objByIndex.TryGetValue(id, out obj)
                && person != 0 && obj != 0)
                return true;
        }
        return TryResolve(id, out obj, out person);
    }

    /// <summary>
    /// Stricter than EntryOk: it also needs a display name and, when the contract vtable is known,
    /// a contract with a club or first team that Teams.Read can read, live or not. Any exception
    /// counts as rejection.
    /// </summary>
    static bool GoodCandidate(int id, long obj, long person)
    {
        try
        {
            if (!EntryOk(id, obj, person)) return false;
            if (DisplayName(person).Length == 0) return false;
            if (_vk == 0) return true;
            long cp = Mem.U64(person + PContract);
            // The contract pointer must be 8-byte aligned and point at an object whose vtable is
            // FULL_CONTRACT.
            if (cp < 0x10000 || (cp & 7) != 0 || Mem.U64(cp) != _gp + _vk) return false;
            return Teams.Read(Mem.U64(cp + KTeam)) != null || Teams.Read(Mem.U64(cp + KFirstTeam)) != null;
        }
        catch { return false; }
    }

    /// <summary>An id with several definitions resolves only when exactly one of them
    /// is valid and has a live club.</summary>
    static bool TryResolve(int id, out long obj, out long person)
    {
        // Only the list reference is taken under the lock; the checks run outside it. Example: of
        // three definitions, one valid with a live club resolves; two such give n = 2 and fail.
        // Ids not in _dups return false.
        obj = person = 0;
        List<(long obj, long person)> cands;
        lock (typeof(People))
        {
            if (!_dups.TryGetValue(id, out cands)) return false;
        }
        int n = 0;
        foreach (var c in cands)
        {
            if (EntryOk(id, c.obj, c.person) && ClubLive(c.person))
            {
                n++;
                obj = c.obj;
                person = c.person;
            }
        }
        if (n != 1) { obj = person = 0; return false; }
        return true;
    }

    /// <summary>
    /// Same contract test as GoodCandidate, but a team must pass Teams.IsLive. With _vk at 0 no
    /// candidate is live, so no duplicate can resolve.
    /// </summary>
    static bool ClubLive(long person)
    {
        if (_vk == 0) return false;
        long cp = Mem.U64(person + PContract);
        if (cp < 0x10000 || (cp & 7) != 0 || Mem.U64(cp) != _gp + _vk) return false;
        return Teams.IsLive(Mem.U64(cp + KTeam)) || Teams.IsLive(Mem.U64(cp + KFirstTeam));
    }

    /// <summary>
    /// True only for duplicate ids that fail to resolve; single-definition and unknown ids give
    /// false.
    /// </summary>
    public static bool IsUnresolved(int id)
    {
        bool dup;
        lock (typeof(People)) dup = _dups.ContainsKey(id);
        return dup && !TryResolve(id, out _, out _);
    }

    /// <summary>
    /// Returns the total number of duplicate ids and up to 40 of them that do not resolve against
    /// live memory right now.
    /// </summary>
    public static int DupInfo(out List<int> unresolved)
    {
        Dictionary<int, List<(long obj, long person)>> dups;
        lock (typeof(People)) dups = _dups;
        unresolved = dups.Keys.Where(id => !TryResolve(id, out _, out _)).Take(40).ToList();
        return dups.Count;
    }

    public static int StaleRejects => Volatile.Read(ref _staleRejects);

    /// <summary>
    /// Check our entries against live memory: the sampled entries, plus only the
    /// asked-for ids.
    /// </summary>
    public static Check Validate(IEnumerable<int> ids)
    {
        // With an empty index every requested id is absent. Otherwise the sample is re-checked,
        // then each distinct id is classified in order: hidden or not indexed gives absent or
        // known-absent, no single resolution gives unresolved, a failed EntryOk gives stale, and
        // an id passing all checks goes in no list.
        Dictionary<int, long> index;
        (int id, long obj, long person)[] sample;
        lock (typeof(People)) { index = _byIndex; sample = _sample; }
        var c = new Check();
        if (index.Count == 0)
        {
            c.IndexEmpty = true;
            if (ids != null) c.Absent.AddRange(ids.Distinct());
            return c;
        }
        foreach (var s in sample)
        {
            c.Sampled++;
            if (!EntryOk(s.id, s.obj, s.person)) c.SampleBad++;
        }
        if (ids != null)
        {
            foreach (int id in ids.Distinct())
            {
                if (_debugHidden.Contains(id) || (!index.ContainsKey(id) && !_dups.ContainsKey(id)))
                {
                    if (IsKnownAbsent(id)) c.KnownAbsent.Add(id);
                    else c.Absent.Add(id);
                }
                else if (!TryGet(id, out long obj, out long person)) c.Unresolved.Add(id);
                else if (!EntryOk(id, obj, person)) c.Stale.Add(id);
            }
        }
        return c;
    }

    /// <summary>
    /// Keeps indexed people whose contract's club pointer, or failing that first-team pointer, is
    /// in teams; a club match wins and sets Off. Duplicate ids are then added only when exactly one
    /// definition matches. On timeout or error, the results so far are returned and why is set.
    /// </summary>
    public static List<PoolHit> ByContract(ICollection<long> teams, out int scanned, out int withContract, out string why)
    {
        var found = new List<PoolHit>();
        scanned = withContract = 0;
        why = null;
        if (_vk == 0) { why = "没找到 FULL_CONTRACT 虚表"; return found; }
        if (teams.Count == 0) { why = "没有球队指针"; return found; }

        KeyValuePair<int, long>[] people;
        lock (typeof(People)) { people = _byIndex.ToArray(); }
        long fcvt = _gp + _vk;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            foreach (var kv in people)
            {
                // The clock is read only every 16384 entries (when scanned is 16383, 32767 and so
                // on), so the scan can run up to one batch past 20 seconds.
                if ((scanned & 0x3FFF) == 0x3FFF && sw.ElapsedMilliseconds > 20000)
                { why = "超时，扫描没做完"; break; }
                scanned++;
                // The person-block part of EntryOk done inline, since _byIndex holds no object
                // roots.
                byte[] pb = Mem.Read(kv.Value, 12);
                if (pb.Length < 12) continue;
                long vt = BitConverter.ToInt64(pb, 0);
                if (vt != _gp + _vpp && vt != _gp + _vpnpp) continue;
                if (BitConverter.ToInt32(pb, 8) != kv.Key) continue;
                long cp = Mem.U64(kv.Value + PContract);
                if (cp < 0x10000 || (cp & 7) != 0 || Mem.U64(cp) != fcvt) continue;
                withContract++;
                long t = Mem.U64(cp + KTeam);
                long t2 = Mem.U64(cp + KFirstTeam);
                if (teams.Contains(t)) found.Add(new PoolHit { Id = kv.Key, Off = KTeam, Person = kv.Value, Team = t });
                else if (teams.Contains(t2)) found.Add(new PoolHit { Id = kv.Key, Off = KFirstTeam, Person = kv.Value, Team = t2 });
            }
        }
        catch (System.Exception e) { why = "扫描出错: " + e.Message; }
        // An id with several definitions counts only when exactly one of them matches.
        try
        {
            Dictionary<int, List<(long obj, long person)>> dups;
            lock (typeof(People)) { dups = _dups; }
            foreach (var kv in dups)
            {
                // Ids already matched in the main pass are skipped.
                if (found.Any(h => h.Id == kv.Key)) continue;
                var c = new List<PoolHit>();
                foreach (var t in kv.Value)
                {
                    if (!EntryOk(kv.Key, t.obj, t.person)) continue;
                    long cp = Mem.U64(t.person + PContract);
                    if (cp < 0x10000 || (cp & 7) != 0 || Mem.U64(cp) != fcvt) continue;
                    long a = Mem.U64(cp + KTeam);
                    long b = Mem.U64(cp + KFirstTeam);
                    if (teams.Contains(a)) c.Add(new PoolHit { Id = kv.Key, Off = KTeam, Person = t.person, Team = a });
                    else if (teams.Contains(b)) c.Add(new PoolHit { Id = kv.Key, Off = KFirstTeam, Person = t.person, Team = b });
                }
                // Zero or several matching definitions add nothing.
                if (c.Count == 1) found.Add(c[0]);
            }
        }
        catch { }
        return found;
    }

    /// <summary>Every ACTUAL_PLAYER root that defines this id, with its contract's teams.</summary>
    public static List<RawMemCand> CandidatesOf(int id)
    {
        // Duplicates give a copy of every definition, and a single-definition id gives a
        // one-element list. Team names are filled in only for candidates that pass EntryOk.
        var o = new List<RawMemCand>();
        if (_debugHidden.Contains(id)) return o;
        List<(long obj, long person)> cands = null;
        lock (typeof(People))
        {
            if (_dups.TryGetValue(id, out var d)) cands = new List<(long obj, long person)>(d);
            else if (_byIndex.TryGetValue(id, out long p)
                  && _objByIndex.TryGetValue(id, out long ob) && p != 0 && ob != 0)
                cands = new List<(long obj, long person)>() { (ob, p) };
        }
        if (cands == null) return o;
        foreach (var (obj, person) in cands)
        {
            bool ok = EntryOk(id, obj, person);
            var c = new RawMemCand { Obj = obj, Person = person, EntryOk = ok, ClubLive = ok && ClubLive(person) };
            if (ok && _vk != 0)
            {
                long cp = Mem.U64(person + PContract);
                if (cp >= 0x10000 && (cp & 7) == 0 && Mem.U64(cp) == _gp + _vk)
                {
                    long ta = Mem.U64(cp + KTeam);
                    long tb = Mem.U64(cp + KFirstTeam);
                    // Teams.NameOf is tried before Teams.Read; pointers below 0x10000 give no
                    // team.
                    var a = ta < 0x10000 ? null : Teams.NameOf(ta) ?? Teams.Read(ta);
                    var b = tb < 0x10000 ? null : Teams.NameOf(tb) ?? Teams.Read(tb);
                    if (a != null) { c.ClubFull = a.Full ?? ""; c.ClubShort = a.Short ?? ""; }
                    if (b != null) { c.FirstTeamFull = b.Full ?? ""; c.FirstTeamShort = b.Short ?? ""; }
                }
            }
            o.Add(c);
        }
        return o;
    }

    /// <summary>
    /// The query is Norm-ed and trimmed, and fewer than two characters returns nothing. Every
    /// space-separated token must occur in Key. Rows whose Key starts with the whole query come
    /// first, then shorter names. Example: "de bruy" needs both "de" and "bruy" in the key.
    /// </summary>
    public static List<Entry> Search(string q, int max)
    {
        string key = Norm(q ?? "").Trim();
        var o = new List<Entry>();
        if (key.Length < 2) return o;
        var toks = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var e in _table)
        {
            bool ok = true;
            foreach (var t in toks) if (!e.Key.Contains(t)) { ok = false; break; }
            if (!ok) continue;
            o.Add(e);
        }
        return o.OrderBy(e => e.Key.StartsWith(key) ? 0 : 1).ThenBy(e => e.Name.Length).Take(max).ToList();
    }

    /// <summary>
    /// Status text set by Init, Invalidate and TryStart.
    /// </summary>
    public static string State = "未建立";

    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, DiagResult> DiagCache = new();
    static readonly object DiagGate = new();

    /// <summary>
    /// Cached diagnoses ordered by their At time.
    /// </summary>
    public static List<DiagResult> DiagResults() => DiagCache.Values.OrderBy(d => d.At).ToList();

    /// <summary>
    /// The qword before an MSVC x64 vtable points to its complete object locator: signature 1 at
    /// +0, the sub-object offset at +4, the type descriptor RVA at +12, and at +20 its own RVA,
    /// which must equal col - _gp. Returns the class name without ".?AV"/".?AU" and trailing '@'s,
    /// e.g. ".?AVACTUAL_PLAYER@db@@" becomes "ACTUAL_PLAYER@db"; on failure it returns "" with off
    /// = -1.
    /// </summary>
    static string RttiOf(long vt, out long off)
    {
        off = -1;
        if (_gp == 0 || vt < _gp + 0x1000) return "";
        long col = Mem.U64(vt - 8);
        // The RVAs are 32-bit, so the locator must lie within that range above the base.
        if (col < _gp || col - _gp > int.MaxValue) return "";
        byte[] first = Mem.Read(col, 24);
        if (first.Length < 24 || BitConverter.ToUInt32(first, 0) != 1) return "";
        if (BitConverter.ToUInt32(first, 20) != (uint)(col - _gp)) return "";
        uint loc = BitConverter.ToUInt32(first, 12);
        byte[] raw = Mem.Read(_gp + loc + 16, 96);
        // The name sits 16 bytes into the type descriptor and must start ".?A"; 96 bytes caps it,
        // and a name with no terminator in range is cut there.
        if (raw.Length < 8 || raw[0] != '.' || raw[1] != '?' || raw[2] != 'A') return "";
        int n = Array.IndexOf(raw, (byte)0);
        if (n < 0) n = raw.Length;
        off = BitConverter.ToUInt32(first, 4);
        string s = Encoding.ASCII.GetString(raw, 0, n);
        return (s.StartsWith(".?AV") || s.StartsWith(".?AU")) ? s[4..].TrimEnd('@') : s.TrimEnd('@');
    }

    /// <summary>End of the loaded image; 256 MiB when no sections are known.</summary>
    static long ImageEnd()
    {
        long e = 0;
        if (Scan.Secs != null)
            foreach (var s in Scan.Secs) e = Math.Max(e, s.Va + s.Size);
        return e != 0 ? e : 256L << 20;
    }

    /// <summary>
    /// Empty for values below 0x10000; otherwise the team name with its id and address, or just the
    /// address with an unreadable note.
    /// </summary>
    static string TeamText(long team)
    {
        if (team < 0x10000) return "";
        var t = Teams.NameOf(team) ?? Teams.Read(team);
        return t is null ? $"0x{team:X}（读不出名字）" : $"{t.Full}#{t.Id}（0x{team:X}）";
    }

    /// <summary>Drops the cached diagnoses.</summary>
    public static void ClearDiag() => DiagCache.Clear();
}
