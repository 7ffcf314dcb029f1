/*
 * Finds three required functions and one optional function in game_plugin.dll by byte-pattern
 * scans, and detours each one. Every hook counts its call, passes the match data it sees to Plan,
 * Teams or Rosters, and then calls the original. InstallWhenReady or InstallNow runs Install,
 * which resolves the date global and the two helper functions before it applies any detour. Every
 * failure goes through Fail, which sets Finished, Ok, Reason and Status. After Ok is set, GameDate
 * reads the resolved global, and ReadEvents and WriteEvents read and rewrite a vector of 16-byte
 * events through the game's own vector-assign and pool-alloc routines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace FmFc;

/// <summary>
/// Observes match completion three ways: (1) the source copy of the fixture result,
/// (2) the comp-stats recorder, (3) process_match_stats. An optional fourth hook sees
/// matches as they are archived.
/// </summary>
static class Hooks
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long AssignFn(nint dst, nint src);

    /// <summary>
    /// StatsHook forwards all ten arguments unchanged to the original, so the original receives
    /// exactly what the hook received.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long CompFn(long a1, long a2, long a3, long a4, long a5, long a6, long a7, long a8, long a9, long a10);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long StatsFn(nint mgr, nint gms);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long ArchiveFn(nint store, nint spGms, nint pId);

    /// <summary>
    /// WriteEvents calls this with a vector header, a buffer it allocated itself, and an event
    /// count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void VecAssignFn(nint vec, nint src, long count);

    /// <summary>
    /// WriteEvents calls this only with 24, to allocate a vector header when the source object has
    /// none.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint PoolAllocFn(long size);

    // The fixture-result copy at the source.
    const string AssignSig = "55 41 56 56 57 53 48 83 EC 30 48 8D 6C 24 30 48 C7 45 F8 FE FF FF FF 48 85 D2 0F 84 ?? ?? ?? ?? 48 89 D7 48 89 CE E8 ?? ?? ?? ?? 8B 47 4C 89 46 4C 8B 47 48 89 46 48";

    // The archiver of finished matches (optional).
    const string ArchiveSig = "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 88 00 00 00 0F 29 74 24 70 4D 89 C6 48 89 D3 48 89 CF 48 8B 05 ?? ?? ?? ?? 48 31 E0 48 89 44 24 68 8B 05 ?? ?? ?? ?? 8B 0D ?? ?? ?? ?? 65 48 8B 14 25 58 00 00 00 48 8B 0C CA 3B 81 B4 04 00 00 0F 8F ?? ?? ?? ?? 48 8D 0D ?? ?? ?? ?? BA 18 00 00 00 E8 ?? ?? ?? ?? 48 89 C6 48 C7 40 08 00 00 00 00 48 8D 05 ?? ?? ?? ?? 48 89 06 41 8B 06 89 46 10 48 8D 54 24 58 48 89 F9 E8 ?? ?? ?? ?? 4C 8B 74 24 58 4D 85 F6 0F 84";
    /// <summary>
    /// ArchiveRva stays 0 unless the optional scan finds exactly one match and its detour applies;
    /// Install tests it against 0. Gp is the module base, and every RVA here is added to it.
    /// </summary>
    public static long ArchiveRva, Gp;

    // Vtable of the game-setup data object (RVA), used to check the archived pointer.
    const long GmsVtableRva = 0x4C5EE78;

    /// <summary>
    /// Finished turns true once installation has either succeeded or given up. Ok is true only on
    /// success, and GameDate refuses to read until it is.
    /// </summary>
    public static volatile bool Ok, Finished;

    // The comp-stats recorder.
    const string CompSig = "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 18 01 00 00 0F 29 B4 24 00 01 00 00 44 89 4C 24 7C";
    public static long CompRva;

    // process_match_stats.
    const string StatsSig = "55 41 57 41 56 41 55 41 54 56 57 53 48 81 EC 78 03 00 00 48 8D AC 24 80 00 00 00 66 44 0F 29 BD E0 02 00 00 44 0F 29 B5 D0 02 00 00";
    public static long StatsRva;

    // Reads of the current date global: movzx ecx,[rip+x]; movzx eax,[rip+y]; ... and edx,0x1FF.
    const string DateSig = "0F B7 0D ?? ?? ?? ?? 0F B7 05 ?? ?? ?? ?? 89 C2 81 E2 FF 01 00 00 EB 1A";
    /// <summary>
    /// DateRva is the offset of the day word; the year sits two bytes after it.
    /// </summary>
    public static long DateRva;

    /// <summary>
    /// VecAssignRva and PoolAllocRva are -1 when ResolveEventHelpers cannot locate them.
    /// </summary>
    public static long AssignRva, VecAssignRva, PoolAllocRva;

    public static volatile string Status = "未启动";
    public static string Reason = "";
    public static volatile string ArchiveStatus = "未安装";

    /// <summary>
    /// A non-null detour object means that detour has been applied; the retry logic in both install
    /// entry points checks the three required ones.
    /// </summary>
    static object _detA, _detC, _detS, _detR;
    /// <summary>
    /// The hook and original delegates live in static fields, so they stay reachable for the life
    /// of the process.
    /// </summary>
    static AssignFn _origA, _hookA;
    static CompFn _origC, _hookC;
    static StatsFn _origS, _hookS;
    static ArchiveFn _origR, _hookR;
    /// <summary>
    /// These stay null until ResolveEventHelpers succeeds, and WriteEvents throws while they are
    /// null.
    /// </summary>
    static VecAssignFn _vecAssign;
    static PoolAllocFn _poolAlloc;

    /// <summary>
    /// _callsGms counts only those comp calls where a2 and a3 are both non-zero.
    /// </summary>
    static long _callsAssign, _callsComp, _callsStats, _callsGms, _callsArch;

    public static long ArchiveCalls { get { return Interlocked.Read(ref _callsArch); } }
    public static long AssignCalls { get { return Interlocked.Read(ref _callsAssign); } }
    public static long CompCalls { get { return Interlocked.Read(ref _callsComp); } }
    public static long CompGmsCalls { get { return Interlocked.Read(ref _callsGms); } }
    public static long StatsCalls { get { return Interlocked.Read(ref _callsStats); } }

    public static List<(string, long)> Items()
    {
        // Each RVA is still 0 before Install assigns it, so the list can be shown before
        // installation.
        return new List<(string, long)>
        {
            ("源头复制 FIXTURE_RESULT", AssignRva),
            ("赛事统计 GAME_COMP_STATS", CompRva),
            ("记账 process_match_stats", StatsRva),
            ("当前游戏日期（全局变量）", DateRva),
            ("入库 ARCHIVED_MATCH_STATS（可选）", ArchiveRva),
        };
    }

    public static void InstallWhenReady()
    {
        try
        {
            // The loop polls once a second for up to 900 seconds for the module base, then waits a
            // further 10 seconds before the first scan.
            for (int i = 0; i < 900 && Mem.Base == 0; i++)
                Thread.Sleep(1000);
            if (Mem.Base == 0)
            {
                Fail("game_plugin.dll 一直没加载");
                return;
            }
            Thread.Sleep(10000);

            for (int attempt = 1; ; attempt++)
            {
                Status = $"正在用特征码查找…（第 {attempt} 次）";
                try
                {
                    // An error string from Install is final and is never retried; only thrown
                    // exceptions lead to another attempt.
                    string err = Install();
                    if (err != null) Fail(err);
                    return;
                }
                catch (Exception e)
                {
                    Plugin.L.LogWarning($"FmFc install attempt {attempt} failed: {e}");
                    // Retrying stops once any required detour is in place, because Install would
                    // start its scans and detours again from the beginning. It also stops after 30
                    // attempts, which are spaced 10 seconds apart.
                    if (_detA != null || _detC != null || _detS != null || attempt >= 30)
                    {
                        Fail("安装出错: " + e.Message);
                        return;
                    }
                    Thread.Sleep(10000);
                }
            }
        }
        catch (Exception e)
        {
            Fail("安装出错: " + e.Message);
        }
    }

    /// <summary>
    /// Returns false only when an exception occurs before any required detour is applied. A clean
    /// install, an error string or a partly applied set of detours all return true.
    /// </summary>
    public static bool InstallNow()
    {
        try
        {
            Status = "加载时安装…";
            string err = Install();
            if (err != null) Fail(err);
            return true;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("FmFc install during Load failed: " + e?.ToString());
            if (_detA != null || _detC != null || _detS != null)
            {
                Fail("安装出错: " + e.Message);
                return true;
            }
            return false;
        }
    }

    static void Fail(string reason)
    {
        Finished = true;
        Ok = false;
        Reason = reason;
        Status = "已停用: " + reason;
        Plugin.L.LogError("FmFc disabled: " + reason);
    }

    /// <summary>
    /// Steps run in this order: read the PE header, require exactly one match for each of the three
    /// signatures, try the archiver, resolve the date global and helpers, then apply detours.
    /// Problems found before patching come back as strings, and detour failures are thrown.
    /// </summary>
    static string Install()
    {
        Gp = Mem.Base;
        if (!Scan.Load(Gp))
            return "读不到 game_plugin.dll 的 PE 头";

        var assign = Scan.Aob(Gp, AssignSig, 2);
        if (assign.Count != 1)
            return $"源头复制函数的特征码有 {assign.Count} 处匹配（要恰好 1 处，游戏可能更新了）";
        var comp = Scan.Aob(Gp, CompSig, 2);
        if (comp.Count != 1)
            return $"赛事统计函数的特征码有 {comp.Count} 处匹配（要恰好 1 处，游戏可能更新了）";
        var stats = Scan.Aob(Gp, StatsSig, 2);
        if (stats.Count != 1)
            return $"记账函数的特征码有 {stats.Count} 处匹配（要恰好 1 处，游戏可能更新了）";

        // The RVAs are stored only after all three required scans have passed.
        AssignRva = assign[0];
        CompRva = comp[0];
        StatsRva = stats[0];

        var archive = Scan.Aob(Gp, ArchiveSig, 2);
        if (archive.Count == 1)
            ArchiveRva = archive[0];
        else
            ArchiveStatus = $"未安装：入库函数的特征码有 {archive.Count} 处匹配（要恰好 1 处）；球队统计写不进比赛报告页";

        // Because these checks come before any detour, a failure here leaves the game code
        // unpatched.
        string err = ResolveDate();
        if (err != null) return err;
        err = ResolveEventHelpers();
        if (err != null) return err;

        People.Init(Gp);

        _hookA = AssignHook;
        _hookC = CompHook;
        _hookS = StatsHook;

        // The first 16 bytes at each target are logged, so a mismatch against the signature shows
        // up in the log.
        foreach (var (name, rva) in new[] { ("copy", AssignRva), ("comp", CompRva), ("stats", StatsRva) })
            Plugin.L.LogInfo($"FmFc: {name} 0x{rva:X} bytes {BitConverter.ToString(Mem.Read(Gp + rva, 16))}");

        Plugin.L.LogInfo($"FmFc: installing detours on thread {Thread.CurrentThread.ManagedThreadId} ({Thread.CurrentThread.Name})");

        try
        {
            // Hex supplies the leading concrete signature bytes, 15 for the copy and 19 for the
            // others. Each required detour failure is rethrown with its label. Any detours applied
            // before it stay in place, which is why callers stop retrying.
            var det = AbsDetour<AssignFn>.Apply(Gp + AssignRva, _hookA, Hex(AssignSig, 15), ref _origA);
            _origA = det.Original;
            _detA = det;
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("copy detour: " + e.Message, e);
        }
        try
        {
            var det = AbsDetour<CompFn>.Apply(Gp + CompRva, _hookC, Hex(CompSig, 19), ref _origC);
            _origC = det.Original;
            _detC = det;
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("comp detour: " + e.Message, e);
        }
        try
        {
            var det = AbsDetour<StatsFn>.Apply(Gp + StatsRva, _hookS, Hex(StatsSig, 19), ref _origS);
            _origS = det.Original;
            _detS = det;
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("stats detour: " + e.Message, e);
        }

        // Archive detour failures are caught here and reset ArchiveRva to 0, so the three required
        // hooks keep running.
        if (ArchiveRva != 0)
        {
            try
            {
                _hookR = ArchiveHookFn;
                var det = AbsDetour<ArchiveFn>.Apply(Gp + ArchiveRva, _hookR, Hex(ArchiveSig, 19), ref _origR);
                _origR = det.Original;
                _detR = det;
                ArchiveStatus = "已安装";
            }
            catch (Exception e)
            {
                ArchiveStatus = "未安装：" + e.Message;
                ArchiveRva = 0;
                Plugin.L.LogWarning("FmFc archive detour failed (other hooks stay): " + e?.ToString());
            }
        }

        // The success flags are set only after every required detour is in place, with Finished
        // set last.
        Ok = true;
        Reason = "";
        Status = "已安装";
        Finished = true;
        Plugin.L.LogInfo($"hooks installed: copy 0x{AssignRva:X}, comp 0x{CompRva:X}, stats 0x{StatsRva:X}; date global 0x{DateRva:X}; vec assign 0x{VecAssignRva:X}, pool alloc 0x{PoolAllocRva:X}");
        return null;
    }

    // The first n bytes of a signature, as the bytes the detour expects to overwrite.
    static byte[] Hex(string sig, int n)
    {
        // The first n tokens must be concrete hex bytes; a "??" token would make Convert.ToByte
        // throw.
        string[] parts = sig.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        byte[] bytes = new byte[n];
        for (int i = 0; i < n; i++)
            bytes[i] = Convert.ToByte(parts[i], 16);
        return bytes;
    }

    static long DateAddr { get { return Gp + DateRva; } }

    // Every read of the date must point at the same global: the day word, then the year two bytes on.
    static string ResolveDate()
    {
        // Each match holds two RIP-relative reads, and each displacement counts from the end of
        // its own 7-byte instruction. For example, at=0x1000 with disp 0x20 at offset 3 gives
        // first=0x1027, which passes only if second is 0x1025. The masked second read is the day
        // word, and the year lies two bytes above it.
        var sel = Scan.Aob(Gp, DateSig, 8);
        if (sel.Count == 0)
            return "找不到读取当前游戏日期的代码（游戏可能更新了）";

        long found = -1;
        foreach (long at in sel)
        {
            byte[] b = Mem.Read(Gp + at, 14);
            if (b.Length < 14)
                return "读不到日期代码";
            long first = at + 7 + BitConverter.ToInt32(b, 3);
            long second = at + 14 + BitConverter.ToInt32(b, 10);
            if (first != second + 2)
                return "日期全局变量的布局不对（年不在日期字后面）";
            // All matches must agree on one address; DateRva takes the agreed day-word offset.
            if (found >= 0 && found != second)
                return "多处代码指向不同的日期全局变量";
            found = second;
        }
        DateRva = found;
        return null;
    }

    // The game's own vector-assign and pool-alloc functions, called from the source copy.
    static string ResolveEventHelpers()
    {
        // Only the first 512 bytes of the copy function are searched. Find takes the first
        // occurrence of a pattern ending in a call opcode and resolves its rel32 from the end of
        // the displacement. For example, an 8-byte pattern at i=0x40 with disp 0x100 gives
        // AssignRva+0x14C.
        byte[] code = Mem.Read(Gp + AssignRva, 512);

        long Find(byte[] pat)
        {
            // The bound keeps the four displacement bytes inside the buffer, and a short read
            // simply shrinks the search.
            for (int i = 0; i + pat.Length + 4 <= code.Length; i++)
            {
                bool match = true;
                for (int k = 0; match && k < pat.Length; k++)
                    match = code[i + k] == pat[k];
                if (match)
                {
                    int disp = BitConverter.ToInt32(code, i + pat.Length);
                    long target = AssignRva + i + pat.Length + 4L + disp;
                    // A target outside the code range rejects the pattern at once; later
                    // occurrences are not searched.
                    if (target < Scan.CodeLo || target >= Scan.CodeHi)
                        return -1;
                    return target;
                }
            }
            return -1;
        }

        // sar r8,4; mov rcx,rbx; call
        VecAssignRva = Find(new byte[] { 0x49, 0xC1, 0xF8, 0x04, 0x48, 0x89, 0xD9, 0xE8 });
        // mov ecx,0x18; call
        PoolAllocRva = Find(new byte[] { 0xB9, 0x18, 0x00, 0x00, 0x00, 0xE8 });
        if (VecAssignRva < 0)
            return "找不到游戏自己的 vector 赋值函数";
        if (PoolAllocRva < 0)
            return "找不到游戏自己的池分配函数";

        _vecAssign = Marshal.GetDelegateForFunctionPointer<VecAssignFn>(new IntPtr(Gp + VecAssignRva));
        _poolAlloc = Marshal.GetDelegateForFunctionPointer<PoolAllocFn>(new IntPtr(Gp + PoolAllocRva));
        return null;
    }

    /// <summary>
    /// The hook reads 128 bytes of the source object and skips the team and plan work on a short
    /// read. Exceptions are logged and swallowed, so the original copy always runs.
    /// </summary>
    static long AssignHook(nint dst, nint src)
    {
        try
        {
            Interlocked.Increment(ref _callsAssign);
            long s = src;
            if (s != 0)
            {
                byte[] b = Mem.Read(s, 128);
                if (b.Length == 128)
                {
                    Teams.Note(BitConverter.ToInt64(b, Plan.SHome));
                    Teams.Note(BitConverter.ToInt64(b, Plan.SAway));
                    Plan.OnSource(s, b);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("copy hook: " + e.Message);
        }
        return _origA(dst, src);
    }

    static long ArchiveHookFn(nint store, nint spGms, nint pId)
    {
        try
        {
            Interlocked.Increment(ref _callsArch);
            // spGms points to a pointer. Values below 0x10000 are skipped before being
            // dereferenced, and the object is accepted only if its first qword equals the module's
            // vtable address.
            long gms = Mem.U64(spGms);
            if (gms >= 0x10000 && Mem.U64(gms) == Gp + GmsVtableRva)
                Plan.OnArchive(gms);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("archive hook: " + e.Message);
        }
        return _origR(store, spGms, pId);
    }

    static long CompHook(long a1, long a2, long a3, long a4, long a5, long a6, long a7, long a8, long a9, long a10)
    {
        try
        {
            Interlocked.Increment(ref _callsComp);
            // a2 is read with the same 128-byte layout as the copy source, and a3 travels with it.
            // The roster is recorded only when both team IDs already have names. Plan.OnGms still
            // runs after a short read.
            if (a2 != 0 && a3 != 0)
            {
                Interlocked.Increment(ref _callsGms);
                byte[] b = Mem.Read(a2, 128);
                if (b.Length == 128)
                {
                    long home = BitConverter.ToInt64(b, Plan.SHome);
                    long away = BitConverter.ToInt64(b, Plan.SAway);
                    Teams.Note(home);
                    Teams.Note(away);
                    if (Teams.NameOf(home) != null && Teams.NameOf(away) != null)
                        Rosters.Record(home, away, a3);
                }
                Plan.OnGms(a2, a3, false);
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("comp hook: " + e.Message);
        }
        return _origC(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10);
    }

    static long StatsHook(nint mgr, nint gms)
    {
        try
        {
            Interlocked.Increment(ref _callsStats);
            // The source pointer is read from offset GSource of the gms object and passed with
            // true, whereas CompHook passes false.
            long g = gms;
            if (g != 0)
                Plan.OnGms(Mem.U64(g + Plan.GSource), g, true);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("stats hook: " + e.Message);
        }
        return _origS(mgr, gms);
    }

    /// <summary>
    /// Returns false until install has succeeded. The day is masked to 9 bits, like the game's own
    /// read. Years outside 1990 to 2200 or days outside 1 to 366 are treated as unreadable.
    /// </summary>
    public static bool GameDate(out int day, out int year)
    {
        day = year = 0;
        if (!Ok) return false;
        byte[] b = Mem.Read(DateAddr, 4);
        if (b.Length < 4) return false;
        day = BitConverter.ToUInt16(b, 0) & 0x1FF;
        year = BitConverter.ToUInt16(b, 2);
        return year >= 1990 && year <= 2200 && day >= 1 && day <= 366;
    }

    public static string DateText()
    {
        if (!GameDate(out int day, out int year)) return null;
        return DateText(day, year);
    }

    public static string DateText(int day, int year)
    {
        // Out-of-range values fall back to a plain text form, because DateTime would throw for
        // them. As a trace, day 60 gives 29 February in a leap year and 1 March otherwise, and day
        // 366 in a non-leap year rolls into the next year.
        if (year < 1 || year > 9000 || day < 1 || day > 366)
            return $"{year}年第{day}天";
        var date = new DateTime(year, 1, 1).AddDays(day - 1);
        return date.ToString("yyyy-MM-dd");
    }

    // A vector of 16-byte events: begin, end, capacity. Null when the vector looks broken.
    public static List<uint[]> ReadEvents(long vecPtr)
    {
        var list = new List<uint[]>();
        if (vecPtr == 0) return list;

        byte[] head = Mem.Read(vecPtr, 24);
        if (head.Length < 24) return null;
        long begin = BitConverter.ToInt64(head, 0);
        long end = BitConverter.ToInt64(head, 8);
        long cap = BitConverter.ToInt64(head, 16);
        if (begin == 0 && end == 0) return list;
        // The header must be ordered begin ≤ end ≤ cap, span a multiple of 16 bytes and hold at
        // most 64 events. For example, begin 0x1000 and end 0x1030 gives 3 events.
        if (end < begin || cap < end || (end - begin) % 16 != 0 || (end - begin) / 16 > 64)
            return null;

        int n = (int)((end - begin) / 16);
        byte[] data = Mem.Read(begin, n * 16);
        if (data.Length < n * 16) return null;
        for (int i = 0; i < n; i++)
            list.Add(new uint[]
            {
                BitConverter.ToUInt32(data, 16 * i),
                BitConverter.ToUInt32(data, 16 * i + 4),
                BitConverter.ToUInt32(data, 16 * i + 8),
                BitConverter.ToUInt32(data, 16 * i + 12),
            });
        return list;
    }

    /// <summary>
    /// p is the source object, and its event vector pointer is at offset SEvents. Each entry in ev
    /// must hold at least four values.
    /// </summary>
    public static void WriteEvents(long p, List<uint[]> ev)
    {
        if (_vecAssign == null || _poolAlloc == null)
            throw new InvalidOperationException("事件写入函数不可用");

        long vec = Mem.U64(p + Plan.SEvents);
        if (ev.Count == 0)
        {
            // Clearing sets end equal to begin, which empties the vector without freeing it.
            // Nothing is written when no vector exists.
            if (vec != 0)
                Mem.Write(vec + 8, BitConverter.GetBytes(Mem.U64(vec)));
            return;
        }

        if (vec == 0)
        {
            // A missing vector gets a 24-byte header from the game's own pool. The header is
            // zeroed and then linked into the source object before use.
            nint fresh = _poolAlloc(24);
            if (fresh == IntPtr.Zero)
                throw new InvalidOperationException("池分配返回空");
            if (!Mem.Write(fresh, new byte[24]) || !Mem.Write(p + Plan.SEvents, BitConverter.GetBytes((long)fresh)))
                throw new InvalidOperationException("写不进事件向量头");
            vec = fresh;
        }

        nint buf = Marshal.AllocHGlobal(16 * ev.Count);
        try
        {
            // Each event becomes four 32-bit words at 16-byte stride, and the int cast keeps the
            // bits unchanged.
            for (int i = 0; i < ev.Count; i++)
                for (int k = 0; k < 4; k++)
                    Marshal.WriteInt32(buf, 16 * i + 4 * k, (int)ev[i][k]);
            // The native buffer exists only for this call and is freed in finally, even if the
            // assign throws.
            _vecAssign(new IntPtr(vec), buf, ev.Count);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }
}
