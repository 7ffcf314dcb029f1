// Stand-in for the game's native memory, continued: the image's code is executable, as the loader maps
// it, and the game's own vector assign and pool alloc (called from the fixture-result copy) work: at
// their places in the image a jump (x86-64 or arm64, as this process runs) to the functions below.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GameStub
{
    public sealed unsafe partial class GameMemory
    {
        const uint PageExecuteReadWrite = 0x40;

        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] static extern bool VirtualProtect(IntPtr addr, UIntPtr size, uint protect, out uint old);
        [DllImport("kernel32.dll")] static extern bool FlushInstructionCache(IntPtr process, IntPtr addr, UIntPtr size);

        /// <summary>Puts the helpers' jumps into the image, then makes it executable.</summary>
        void Executable()
        {
            Jump(VecAssignRva, (long)(delegate* unmanaged[Cdecl]<long, long, long, void>)&VecAssign);
            Jump(PoolAllocRva, (long)(delegate* unmanaged[Cdecl]<long, long>)&PoolAlloc);
            if (!VirtualProtect((IntPtr)Base, (UIntPtr)ImageSize, PageExecuteReadWrite, out _))
                throw new InvalidOperationException("the image cannot be made executable");
            FlushInstructionCache(GetCurrentProcess(), (IntPtr)Base, (UIntPtr)ImageSize);
        }

        // x86-64: jmp [rip+0], then the address; arm64: ldr x16, #8; br x16, then the address.
        void Jump(int rva, long to)
        {
            byte[] code = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? new byte[] { 0x50, 0x00, 0x00, 0x58, 0x00, 0x02, 0x1F, 0xD6 }
                : new byte[] { 0xFF, 0x25, 0, 0, 0, 0 };
            Marshal.Copy(code, 0, (IntPtr)(Base + rva), code.Length);
            W64(Base + rva + code.Length, to);
        }

        /// <summary>The vector (begin, end, capacity) takes count 16-byte elements from src; a buffer too
        /// small is replaced by one from the pool.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static void VecAssign(long vec, long src, long count)
        {
            long begin = *(long*)vec, bytes = 16 * count;
            if (*(long*)(vec + 16) - begin < bytes)
            {
                begin = Pool(bytes);
                *(long*)vec = begin;
                *(long*)(vec + 16) = begin + bytes;
            }
            Buffer.MemoryCopy((void*)src, (void*)begin, bytes, bytes);
            *(long*)(vec + 8) = begin + bytes;
        }

        /// <summary>Zeroed memory from the game's pool, which lives as long as the game.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static long PoolAlloc(long size) => Pool(size);

        static long Pool(long size) => (long)NativeMemory.AllocZeroed((nuint)size);
    }
}
