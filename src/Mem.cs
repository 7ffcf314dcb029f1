/*
 * Reads and writes memory of the current process through ReadProcessMemory and WriteProcessMemory
 * on the GetCurrentProcess pseudo-handle. A bad address makes the call fail and return an empty
 * array or false instead of faulting. The typed helpers build on Read and turn any short read into
 * a zero or an empty result. Base gives the load address of game_plugin.dll, which callers use to
 * turn RVAs into addresses.
 */
using System;
using System.Runtime.InteropServices;

namespace FmFc;

internal static class Mem
{
    private static readonly IntPtr Self = GetCurrentProcess();

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, IntPtr size, out IntPtr read);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteProcessMemory(IntPtr h, IntPtr addr, byte[] buf, IntPtr size, out IntPtr written);

    /// <summary>
    /// GetModuleHandleW returns null when the module is not loaded, so Base is 0 in that case.
    /// </summary>
    public static long Base => GetModuleHandleW("game_plugin.dll").ToInt64();

    /// <summary>任何非法指针都返回空数组(扫描时要能跳过无效区,不能异常)。</summary>
    public static byte[] Read(long addr, int len)
    {
        if (addr < 0x10000 || len <= 0) return Array.Empty<byte>();
        var buf = new byte[len];
        if (!ReadProcessMemory(Self, new IntPtr(addr), buf, new IntPtr(len), out var n)) return Array.Empty<byte>();
        // A partial read is shrunk to the bytes actually returned, so callers must check the
        // length.
        if (n.ToInt64() != len) Array.Resize(ref buf, (int)n.ToInt64());
        return buf;
    }
    public static long U64(long a)
    {
        var b = Read(a, 8);
        // A short read yields 0, which callers cannot tell apart from a stored zero.
        return b.Length != 8 ? 0L : BitConverter.ToInt64(b, 0);
    }
    public static uint U32(long a)
    {
        var b = Read(a, 4);
        return b.Length != 4 ? 0u : BitConverter.ToUInt32(b, 0);
    }

    public static bool Write(long addr, byte[] data)
    {
        if (addr < 0x10000 || data.Length == 0) return false;
        // Returns true only if every byte was written.
        return WriteProcessMemory(Self, new IntPtr(addr), data, new IntPtr(data.Length), out var n)
               && n.ToInt64() == data.Length;
    }
    public static bool WriteByte(long addr, byte v) => Write(addr, new[] { v });

    /// <summary>int32 长度前缀的 UTF-8 串;长度不在 1–200 或含控制字符时返回空串。</summary>
    public static string LStr(long a)
    {
        var h = Read(a, 4);
        if (h.Length < 4) return "";
        var len = BitConverter.ToInt32(h, 0);
        if (len <= 0 || len > 200) return "";
        var b = Read(a + 4, len);
        if (b.Length != len) return "";
        // Any byte below 32 rejects the whole string. UTF-8 multi-byte sequences use bytes of 0x80
        // and up, so they pass this check.
        foreach (var c in b) if (c < 32) return "";
        return System.Text.Encoding.UTF8.GetString(b);
    }
}
