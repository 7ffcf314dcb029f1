/*
 * Finds code and data inside the loaded module at base address gp. It parses the PE section table
 * once and reads each section in 1 MiB chunks. Load must run first, because Walk iterates the
 * cached Secs list. Vtables follows MSVC RTTI from a class name string to its type descriptor,
 * then to complete object locators, then to the vtable slots that point at them. Aob searches
 * executable, non-writable sections for a hex pattern with wildcards, and all results are RVAs
 * relative to gp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FmFc;

/// <summary>在已加载模块的 PE 节里扫描:RTTI 虚表、字节特征码。</summary>
internal static class Scan
{
    public struct Sec
    {
        public string Name;
        public long Va;
        public long Size;
        public bool Exec;
        public bool Write;
    }

    private const int Chunk = 0x100000;

    public static List<Sec> Secs;
    public static long CodeLo;
    public static long CodeHi;

    /// <summary>读 PE 头的节表;最大的只读可执行节记作代码区。</summary>
    public static bool Load(long gp)
    {
        // Secs is cached after the first success, so later calls return true without reading the
        // headers, even when given a different gp.
        if (Secs != null) return true;
        var hdr = Mem.Read(gp, 4096);
        if (hdr.Length < 1024 || hdr[0] != 'M' || hdr[1] != 'Z') return false;
        var pe = BitConverter.ToInt32(hdr, 0x3C);
        // e_lfanew beyond 0xE00 is rejected so the PE headers fall within the 4096 bytes read. The
        // loop below also stops at any table entry that would run past the buffer.
        if (pe <= 0 || pe > 0xE00) return false;
        int count = BitConverter.ToUInt16(hdr, pe + 6);
        int optSize = BitConverter.ToUInt16(hdr, pe + 20);
        // The section table follows the 4-byte signature, the 20-byte file header and the optional
        // header. Each entry is 40 bytes, with VirtualSize at 8, VirtualAddress at 12 and
        // Characteristics at 36.
        var table = pe + 24 + optSize;
        var list = new List<Sec>();
        for (var i = 0; i < count && table + 40 * i + 40 <= hdr.Length; i++)
        {
            var o = table + 40 * i;
            var flags = BitConverter.ToUInt32(hdr, o + 36);
            var sec = new Sec
            {
                Name = Encoding.ASCII.GetString(hdr, o, 8).TrimEnd('\0'),
                Size = BitConverter.ToUInt32(hdr, o + 8),
                Va = BitConverter.ToUInt32(hdr, o + 12),
                Exec = (flags & 0x20000000u) != 0,
                Write = (flags & 0x80000000u) != 0,
            };
            list.Add(sec);
            // The largest executable, non-writable section becomes the CodeLo..CodeHi RVA range.
            // The flag bits tested are IMAGE_SCN_MEM_EXECUTE and IMAGE_SCN_MEM_WRITE.
            if (sec.Exec && !sec.Write && sec.Size > CodeHi - CodeLo)
            {
                CodeLo = sec.Va;
                CodeHi = sec.Va + sec.Size;
            }
        }
        Secs = list;
        return true;
    }

    /// <summary>按块读选中的节(跳过 .reloc/.rsrc),块尾多读 overlap 字节;visit 返回 false 时停。</summary>
    private static void Walk(long gp, Func<Sec, bool> want, int overlap, Func<long, byte[], int, bool> visit)
    {
        foreach (var sec in Secs)
        {
            if (!want(sec) || sec.Name == ".reloc" || sec.Name == ".rsrc") continue;
            for (long off = 0; off < sec.Size; off += Chunk)
            {
                // Example: a 0x180000-byte section with overlap 8 reads 0x100008 bytes, then
                // 0x80000 bytes, with usable 0x100000, then 0x80000. A match starting in the
                // overlap is reported only by the next chunk, while the extra bytes let a match
                // near a chunk end be read whole.
                var len = (int)Math.Min(Chunk + overlap, sec.Size - off);
                var buf = Mem.Read(gp + sec.Va + off, len);
                // An unreadable chunk is skipped rather than ending the walk.
                if (buf.Length == 0) continue;
                var usable = Math.Min(buf.Length, (int)Math.Min(Chunk, sec.Size - off));
                if (!visit(sec.Va + off, buf, usable)) return;
            }
        }
    }

    /// <summary>按类名找虚表:类型描述符 → 完整对象定位符 → 虚表(RVA, 偏移)。</summary>
    public static Dictionary<string, List<(long Rva, uint Offset)>> Vtables(long gp, params string[] names)
    {
        var res = new Dictionary<string, List<(long Rva, uint Offset)>>();
        foreach (var n in names) res[n] = new List<(long Rva, uint Offset)>();

        var typeDescs = new Dictionary<uint, string>();
        foreach (var n in names)
        {
            var needle = Encoding.ASCII.GetBytes(n + "\0");
            Walk(gp, s => !s.Exec, needle.Length, (rva, b, usable) =>
            {
                var span = new ReadOnlySpan<byte>(b);
                var at = 0;
                while (at < usable)
                {
                    var hit = span.Slice(at).IndexOf((ReadOnlySpan<byte>)needle);
                    if (hit < 0 || at + hit >= usable) break;
                    // In x64 MSVC RTTI, the class name string sits 16 bytes into the type
                    // descriptor, after the vtable pointer and a spare field. So the hit minus 16
                    // is the descriptor's RVA.
                    typeDescs[(uint)(rva + at + hit - 16)] = n;
                    at += hit + 1;
                }
                return true;
            });
        }
        if (typeDescs.Count == 0) return res;

        var locators = new Dictionary<uint, (string Name, uint Offset)>();
        Walk(gp, s => !s.Exec && !s.Write, 24, (rva, b, usable) =>
        {
            for (var i = 0; i < usable && i + 24 <= b.Length; i += 4)
            {
                // A locator candidate needs signature 1, the type descriptor RVA at +12, and its
                // own RVA at +20. The subobject offset at +4 is kept with the name.
                if (BitConverter.ToUInt32(b, i) == 1
                    && typeDescs.TryGetValue(BitConverter.ToUInt32(b, i + 12), out var name)
                    && BitConverter.ToUInt32(b, i + 20) == (uint)(rva + i))
                    locators[(uint)(rva + i)] = (name, BitConverter.ToUInt32(b, i + 4));
            }
            return true;
        });
        if (locators.Count == 0) return res;

        Walk(gp, s => !s.Exec && !s.Write, 8, (rva, b, usable) =>
        {
            for (var i = 0; i < usable && i + 8 <= b.Length; i += 8)
            {
                // Slots hold absolute pointers, so gp is subtracted before comparing with locator
                // RVAs. The vtable starts at the slot after the one that points to the locator.
                var target = BitConverter.ToInt64(b, i) - gp;
                if (target > 0 && target <= uint.MaxValue && locators.TryGetValue((uint)target, out var loc))
                    res[loc.Name].Add((rva + i + 8, loc.Offset));
            }
            return true;
        });
        return res;
    }

    /// <summary>在只读可执行节里找字节特征码("48 8B ?? ..."),最多 max 个命中(RVA)。</summary>
    public static List<long> Aob(long gp, string pattern, int max)
    {
        // Example: "48 8B ?? 05" becomes [0x48, 0x8B, -1, 5]. The fixed lead 48 8B is found with
        // IndexOf, and the remaining bytes are checked one by one.
        var pat = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.StartsWith("?") ? -1 : Convert.ToInt32(p, 16)).ToArray();
        var lead = 0;
        while (lead < pat.Length && pat[lead] >= 0) lead++;
        if (lead == 0) throw new ArgumentException("pattern must start with a fixed byte");
        var needle = pat.Take(lead).Select(x => (byte)x).ToArray();
        var hits = new List<long>();
        Walk(gp, s => s.Exec && !s.Write, pat.Length, (rva, b, usable) =>
        {
            var span = new ReadOnlySpan<byte>(b);
            var at = 0;
            while (at < usable)
            {
                var hit = span.Slice(at).IndexOf((ReadOnlySpan<byte>)needle);
                if (hit < 0 || at + hit >= usable) break;
                var pos = at + hit;
                // A candidate too close to the buffer end to hold the whole pattern is rejected.
                var ok = pos + pat.Length <= b.Length;
                for (var i = lead; ok && i < pat.Length; i++)
                    ok = pat[i] < 0 || b[pos + i] == pat[i];
                if (ok)
                {
                    hits.Add(rva + pos);
                    // Returning false stops Walk once max hits are found. With max of 0 or less,
                    // the first hit is still added before the walk stops.
                    if (hits.Count >= max) return false;
                }
                at = pos + 1;
            }
            return true;
        });
        return hits;
    }
}
