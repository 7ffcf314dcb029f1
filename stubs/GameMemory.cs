// Stand-in for the game's native memory: the module game_plugin.dll and the heap objects the
// plug-in reads. Written from the plug-in's reading code only (src/Scan.cs, Hooks.cs, People.cs,
// People.Lookup.cs, Mem.cs). The host creates it when it starts; it builds, in native memory of this
// process, a small PE image that it registers with the kernel32 stand-in as "game_plugin.dll":
//   headers  RVA 0x0000  "MZ", e_lfanew, "PE\0\0", file header, PE32+ optional header, 3 sections
//   .text    RVA 0x1000  read-only code: the copy function (AssignSig) with its two helper calls,
//                        the comp-stats recorder (CompSig), process_match_stats (StatsSig), the
//                        archiver (ArchiveSig), a reader of the date global (DateSig), small
//                        helpers. The bytes are for scanning; only the two helpers run (GameMemory.Helpers.cs).
//   .rdata   RVA 0x4000  read-only data: RTTI complete object locators and the vtables
//   .data    RVA 0x5000  writable data: the date global, RTTI type descriptors, a few globals
// and, on the native heap, one player object per player:
//   object  +0 vtable (ACTUAL_PLAYER +0, or ACTUAL_PLAYER_AND_NON_PLAYER +0), +8 id (int32)
//   person = object + 648 (ACTUAL_PLAYER) or + 896 (ACTUAL_PLAYER_AND_NON_PLAYER):
//     +0   vtable of that sub-object          +8   id (int32)
//     +80 / +88 / +96  first / second / common name: pointer to a cell holding a pointer to an
//                      int32 byte length followed by the UTF-8 bytes (0 when the name is empty)
//     +136 date of birth: uint16 day of year (1..366, low 9 bits), then uint16 year (the layout
//                         of the game date global)
//     +168 pointer to the FULL_CONTRACT object
//   contract +0 vtable (FULL_CONTRACT +0), +8 player id, +16 team (KTeam), +24 first team
//            (KFirstTeam); both point at the club's team object
//   team     a 0x200-byte block: +8 team id, +16 / +24 full / short name (GameMemory.Match.cs)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GameStub
{
    public sealed record PlayerSpec(int Id, string FirstName, string SecondName, string CommonName,
        DateTime DateOfBirth, bool AlsoNonPlayer = false);

    public sealed record ClubSpec(string Name, string ShortName, uint TeamId, IReadOnlyList<PlayerSpec> Players);

    /// <summary>A player laid out in memory: the object, its person sub-object, its contract.</summary>
    public sealed record PlayerObject(PlayerSpec Spec, ClubSpec Club, long Object, long Person, long Contract);

    public sealed record TeamObject(ClubSpec Club, long Address);

    public sealed unsafe partial class GameMemory : IDisposable
    {
        public const string ModuleName = "game_plugin.dll";
        public const string RtPlayer = ".?AVACTUAL_PLAYER@db@@";
        public const string RtPlayerAndNonPlayer = ".?AVACTUAL_PLAYER_AND_NON_PLAYER@db@@";
        public const string RtContract = ".?AVFULL_CONTRACT@db@@";
        public const int PlayerSub = 648, PlayerAndNonPlayerSub = 896;
        public const int PFirst = 80, PSecond = 88, PCommon = 96, PBirth = 136, PContract = 168;
        public const int KTeam = 16, KFirstTeam = 24;

        const int TextRva = 0x1000, TextSize = 0x3000, RdataRva = 0x4000, RdataSize = 0x1000;
        const int DataRva = 0x5000, DataSize = 0x1000, ImageSize = 0x6000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern void StubRegisterModuleW(string name, IntPtr moduleBase);

        readonly List<(IntPtr At, int Size)> _blocks = new();
        readonly byte[] _img = new byte[ImageSize];
        readonly Dictionary<string, int> _labels = new();
        readonly List<(int At, string Label, int Add)> _fixups = new();
        readonly Dictionary<(string, int), int> _vtables = new();

        /// <summary>The module base (what GetModuleHandleW("game_plugin.dll") answers).</summary>
        public long Base { get; }
        public IReadOnlyList<PlayerObject> Players { get; }
        public IReadOnlyList<TeamObject> Teams { get; }
        /// <summary>RVAs of the code the plug-in looks for, and of the date global.</summary>
        public int AssignRva => _labels["copy"];
        public int CompRva => _labels["comp"];
        public int StatsRva => _labels["stats"];
        public int ArchiveRva => _labels["archive"];
        public int DateCodeRva => _labels["datecode"];
        public int VecAssignRva => _labels["vec_assign"];
        public int PoolAllocRva => _labels["pool_alloc"];
        public int DateRva => _labels["date"];

        public PlayerObject Player(int id) => Players.First(p => p.Spec.Id == id);

        public static GameMemory Create(IEnumerable<ClubSpec> clubs, DateTime gameDate) => new(clubs.ToList(), gameDate);

        GameMemory(List<ClubSpec> clubs, DateTime gameDate)
        {
            Base = Alloc(ImageSize, 0x10000);
            Code();
            Headers();
            Rtti();
            Globals();
            foreach (var (at, label, add) in _fixups) I32(at, _labels[label] + add - (at + 4));
            Marshal.Copy(_img, 0, (IntPtr)Base, ImageSize);
            Executable();
            SetDate(gameDate);

            var teams = new List<TeamObject>();
            var players = new List<PlayerObject>();
            foreach (var club in clubs)
            {
                var team = Team(club);
                teams.Add(team);
                foreach (var p in club.Players) players.Add(Person(p, team));
            }
            Teams = teams;
            Players = players;
            StubRegisterModuleW(ModuleName, (IntPtr)Base);
        }

        /// <summary>Writes the game date into the date global: uint16 day of year, then uint16 year.</summary>
        public void SetDate(DateTime d) => Marshal.WriteInt32((IntPtr)(Base + DateRva), PackDate(d));

        static int PackDate(DateTime d) => d.DayOfYear | d.Year << 16;

        /// <summary>Unregisters the module and clears and frees every block (freed, a player object would still read as one); addresses handed out become invalid.
        /// The cleared image stays allocated, so no later image lies at its address: copies of old objects
        /// (in the runtime's heap) never carry a later image's vtables.</summary>
        public void Dispose()
        {
            StubRegisterModuleW(ModuleName, IntPtr.Zero);
            foreach (var (b, n) in _blocks) { new Span<byte>((void*)b, n).Clear(); if (b != (IntPtr)Base) NativeMemory.AlignedFree((void*)b); }
            _blocks.Clear();
        }

        long Alloc(int size, int align = 16)
        {
            var p = NativeMemory.AlignedAlloc((nuint)size, (nuint)align);
            new Span<byte>(p, size).Clear();
            _blocks.Add(((IntPtr)p, size));
            return (long)p;
        }

        // ---- the image, built in _img (RVA = index) and copied to Base once complete

        void U16(int rva, int v) => BitConverter.TryWriteBytes(_img.AsSpan(rva), (ushort)v);
        void I32(int rva, int v) => BitConverter.TryWriteBytes(_img.AsSpan(rva), v);
        void U64(int rva, long v) => BitConverter.TryWriteBytes(_img.AsSpan(rva), v);
        void Ascii(int rva, string s) => Encoding.ASCII.GetBytes(s).CopyTo(_img, rva);

        void Headers()
        {
            const int pe = 0x80;
            Ascii(0, "MZ");
            I32(0x3C, pe);
            Ascii(pe, "PE\0\0");
            U16(pe + 4, 0x8664);                 // machine: x64
            U16(pe + 6, 3);                      // number of sections
            U16(pe + 20, 0xF0);                  // size of the optional header (PE32+)
            U16(pe + 22, 0x2022);                // characteristics: executable, large-address aware, DLL
            const int opt = pe + 24;
            U16(opt, 0x20B);                     // PE32+ magic
            I32(opt + 4, TextSize);              // size of code
            I32(opt + 16, _labels["entry"]);      // entry point (DllMain)
            I32(opt + 20, TextRva);              // base of code
            U64(opt + 24, Base);                 // image base
            I32(opt + 32, 0x1000);               // section alignment
            I32(opt + 36, 0x200);                // file alignment
            U16(opt + 40, 6);                    // OS version 6.0
            U16(opt + 48, 6);                    // subsystem version 6.0
            I32(opt + 56, ImageSize);
            I32(opt + 60, 0x400);                // size of headers
            U16(opt + 68, 2);                    // subsystem: Windows GUI
            U16(opt + 70, 0x160);                // DLL characteristics: high entropy VA, dynamic base, NX
            I32(opt + 108, 16);                  // number of data directories
            var table = opt + 0xF0;
            Section(table, ".text", TextRva, TextSize, 0x60000020);       // code, execute, read
            Section(table + 40, ".rdata", RdataRva, RdataSize, 0x40000040); // initialised data, read
            Section(table + 80, ".data", DataRva, DataSize, 0xC0000040);    // initialised data, read, write
        }

        void Section(int at, string name, int rva, int size, uint flags)
        {
            Ascii(at, name);
            I32(at + 8, size);                   // virtual size
            I32(at + 12, rva);
            I32(at + 16, size);                  // raw size
            I32(at + 20, rva - 0xC00);           // raw pointer (file offset)
            I32(at + 36, (int)flags);
        }

        /// <summary>Emits code at rva: hex bytes, "name:" defines a label, "@name" or "@name+n" a rel32
        /// to it (a displacement that ends its instruction, so the target is relative to the next one).</summary>
        void Emit(int rva, string code)
        {
            foreach (var t in code.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (t.EndsWith(":")) _labels[t.TrimEnd(':')] = rva;
                else if (t.StartsWith("@"))
                {
                    var parts = t.Substring(1).Split('+');
                    _fixups.Add((rva, parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 0));
                    rva += 4;
                }
                else _img[rva++] = byte.Parse(t, NumberStyles.HexNumber);
            }
        }

        void Code()
        {
            _img.AsSpan(TextRva, TextSize).Fill(0xCC);   // int3 padding between functions
            // The fixture-result copy (AssignSig), with the vector assign (sar r8,4; mov rcx,rbx; call)
            // and the pool alloc (mov ecx,0x18; call) in its first 512 bytes.
            Emit(0x1100, @"copy: 55 41 56 56 57 53 48 83 EC 30 48 8D 6C 24 30 48 C7 45 F8 FE FF FF FF
                48 85 D2 0F 84 @copy_end 48 89 D7 48 89 CE E8 @copy_head
                8B 47 4C 89 46 4C 8B 47 48 89 46 48
                48 8D 5E 50  48 8B 57 50  4C 8B 47 58  49 29 D0
                49 C1 F8 04 48 89 D9 E8 @vec_assign
                48 83 7E 78 00 75 0E  B9 18 00 00 00 E8 @pool_alloc 48 89 46 78
                copy_end: 48 89 F0 48 83 C4 30 5B 5F 5E 41 5E 5D C3");
            // The comp-stats recorder (CompSig).
            Emit(0x1300, @"comp: 41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 18 01 00 00 0F 29 B4 24 00 01 00 00
                44 89 4C 24 7C 31 C0 0F 28 B4 24 00 01 00 00 48 81 C4 18 01 00 00
                5B 5D 5F 5E 41 5C 41 5D 41 5E 41 5F C3");
            // process_match_stats (StatsSig).
            Emit(0x1400, @"stats: 55 41 57 41 56 41 55 41 54 56 57 53 48 81 EC 78 03 00 00 48 8D AC 24 80 00 00 00
                66 44 0F 29 BD E0 02 00 00 44 0F 29 B5 D0 02 00 00 31 C0
                66 44 0F 28 BD E0 02 00 00 44 0F 28 B5 D0 02 00 00 48 81 C4 78 03 00 00
                5B 5F 5E 41 5C 41 5D 41 5E 41 5F 5D C3");
            // The archiver of finished matches (ArchiveSig).
            Emit(0x1500, @"archive: 41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 88 00 00 00 0F 29 74 24 70
                4D 89 C6 48 89 D3 48 89 CF 48 8B 05 @cookie 48 31 E0 48 89 44 24 68
                8B 05 @tls_index 8B 0D @tls_slot 65 48 8B 14 25 58 00 00 00 48 8B 0C CA 3B 81 B4 04 00 00
                0F 8F @archive_end 48 8D 0D @guard BA 18 00 00 00 E8 @pool_alloc
                48 89 C6 48 C7 40 08 00 00 00 00 48 8D 05 @typeinfo_vt 48 89 06 41 8B 06 89 46 10
                48 8D 54 24 58 48 89 F9 E8 @copy_head 4C 8B 74 24 58 4D 85 F6 0F 84 @archive_end
                archive_end: 0F 28 74 24 70 48 81 C4 88 00 00 00 5B 5D 5F 5E 41 5C 41 5D 41 5E 41 5F C3");
            // A reader of the date global (DateSig): movzx ecx,[year]; movzx eax,[day word]; and edx,0x1FF.
            Emit(0x1600, @"datecode: 0F B7 0D @date+2 0F B7 05 @date 89 C2 81 E2 FF 01 00 00 EB 1A
                B8 FF FF FF FF C3 CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC
                C1 E1 10 09 CA 89 D0 C3");
            // Helpers and the virtual functions the vtables point at.
            Emit(0x1700, "vec_assign: 48 89 5C 24 08 31 C0 48 8B 5C 24 08 C3");
            Emit(0x1720, "pool_alloc: 31 C0 C3");
            Emit(0x1740, "copy_head: 48 89 C8 C3");
            Emit(0x1760, "virt_dtor: 48 89 C8 C3");
            Emit(0x1780, "virt_id: 8B 41 08 C3");
            Emit(0x17A0, "virt_zero: 31 C0 C3");
            Emit(0x17C0, "entry: B8 01 00 00 00 C3");
        }

        void Rtti()
        {
            // .data: the type descriptors (+0 type_info vtable, +8 spare, +16 the mangled name).
            // .rdata: the type_info vtable, then per (class, offset) a complete object locator
            // (+0 signature 1, +4 offset, +8 constructor displacement, +12 type descriptor RVA,
            // +16 class hierarchy RVA, unused here, +20 its own RVA) and a vtable whose slot -1 holds
            // the locator's absolute address.
            int td = DataRva + 0x200, ro = RdataRva + 0x100;
            _labels["typeinfo_vt"] = ro;
            U64(ro, Base + _labels["virt_dtor"]);
            ro += 0x10;
            foreach (var (name, offsets) in new[] {
                (RtPlayer, new[] { 0, PlayerSub }),
                (RtPlayerAndNonPlayer, new[] { 0, PlayerAndNonPlayerSub }),
                (RtContract, new[] { 0 }) })
            {
                U64(td, Base + _labels["typeinfo_vt"]);
                Ascii(td + 16, name);
                foreach (var off in offsets)
                {
                    int col = ro;
                    I32(col, 1); I32(col + 4, off); I32(col + 12, td); I32(col + 20, col);
                    U64(col + 24, Base + col);
                    int vt = col + 32;
                    U64(vt, Base + _labels["virt_dtor"]);
                    U64(vt + 8, Base + _labels["virt_id"]);
                    U64(vt + 16, Base + _labels["virt_zero"]);
                    _vtables[(name, off)] = vt;
                    ro = vt + 0x20;
                }
                td += (16 + name.Length + 1 + 15) & ~15;
            }
        }

        void Globals()
        {
            _labels["date"] = DataRva + 0x100;
            _labels["cookie"] = DataRva + 0x10;
            _labels["tls_index"] = DataRva + 0x18;
            _labels["tls_slot"] = DataRva + 0x1C;
            _labels["guard"] = DataRva + 0x20;
            U64(_labels["cookie"], 0x2B992DDFA232L);
        }

        // ---- the heap

        PlayerObject Person(PlayerSpec p, TeamObject team)
        {
            var rtti = p.AlsoNonPlayer ? RtPlayerAndNonPlayer : RtPlayer;
            int sub = p.AlsoNonPlayer ? PlayerAndNonPlayerSub : PlayerSub;
            long obj = Alloc(sub + 0x200), person = obj + sub, contract = Alloc(0x40);
            W64(obj, Base + _vtables[(rtti, 0)]);
            W32(obj + 8, p.Id);
            W64(person, Base + _vtables[(rtti, sub)]);
            W32(person + 8, p.Id);
            W64(person + PFirst, Str(p.FirstName));
            W64(person + PSecond, Str(p.SecondName));
            W64(person + PCommon, Str(p.CommonName));
            W32(person + PBirth, PackDate(p.DateOfBirth));
            W64(person + PContract, contract);
            W64(contract, Base + _vtables[(RtContract, 0)]);
            W32(contract + 8, p.Id);
            W64(contract + KTeam, team.Address);
            W64(contract + KFirstTeam, team.Address);
            return new PlayerObject(p, team.Club, obj, person, contract);
        }

        /// <summary>A cell holding a pointer to [int32 byte length][UTF-8 bytes]; 0 for an empty name.</summary>
        long Str(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            var b = Encoding.UTF8.GetBytes(s);
            long cell = Alloc(16 + b.Length);
            W64(cell, cell + 8);
            W32(cell + 8, b.Length);
            Marshal.Copy(b, 0, (IntPtr)(cell + 12), b.Length);
            return cell;
        }

        static void W64(long a, long v) => Marshal.WriteInt64((IntPtr)a, v);
        static void W32(long a, int v) => Marshal.WriteInt32((IntPtr)a, v);
    }
}
