// Stand-in for the game's native memory, continued: the engine's own result in the objects of a match,
// as the game holds it when the hooks see the match (what Route A's plan reads and rewrites):
//   source +0x40 the match date (uint16 day of year, uint16 year, as the date global), +0x44 flags
//          (1 extra time, 2 penalties), +0x48 / +0x4C home / away goals (int32), +120 a pointer to the
//          event vector header (begin, end, capacity) of 16-byte events: minute, kind (1 shot, 2 goal,
//          3 own goal; +0x100 when it counts for the away side), player, assist (0xFFFFFFFF none)
//   gms    +0x70 / +0x78 the home / away team stats object (0x200 bytes; the fields TeamStatsWriter
//          reads: +0x60 xG float, +0xD8 / +0xDA passes / completed uint16, +0x16F shots, +0x170 on
//          target, +0x171 / +0x172 the shot split, +0x175 blocked, +0x19D corners, +0x1A0 fouls,
//          +0x1A2 / +0x1A3 yellow / red cards, bytes)
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GameStub
{
    public sealed unsafe partial class GameMemory
    {
        public const int SrcDate = 0x40, SrcFlags = 0x44, SrcHomeGoals = 0x48, SrcAwayGoals = 0x4C, SrcEvents = 120;
        public const int GmsStatsHome = 0x70, GmsStatsAway = 0x78;
        public const byte ExtraTime = 1, Penalties = 2;
        public const uint EvShot = 1, EvGoal = 2, EvOwnGoal = 3, EvAway = 0x100, NoAssist = 0xFFFFFFFF;

        /// <summary>The engine's result of the match, played on today's game date: the goals go to the
        /// last starters (the forwards), each side also has three shots wide, and the team stats follow.</summary>
        public void Result(MatchObjects m, int homeGoals, int awayGoals, byte flags = 0)
        {
            Marshal.WriteInt32((IntPtr)(m.Source + SrcDate), Marshal.ReadInt32((IntPtr)(Base + DateRva)));
            Marshal.WriteByte((IntPtr)(m.Source + SrcFlags), flags);
            W32(m.Source + SrcHomeGoals, homeGoals);
            W32(m.Source + SrcAwayGoals, awayGoals);
            var events = new List<uint[]>();
            foreach (var (club, goals, side) in new[] { (m.Home.Club, homeGoals, 0u), (m.Away.Club, awayGoals, EvAway) })
            {
                uint Starter(int i) => (uint)club.Players[i].Id;
                uint late = side == 0 ? 0u : 4u;   // the away side's events come a few minutes later
                for (int k = 0; k < goals; k++)
                    events.Add(new[] { (uint)(20 + 25 * k) + late, EvGoal | side, Starter(10 - k % 3), k % 2 == 0 ? Starter(7) : NoAssist });
                foreach (var (minute, i) in new[] { (10, 8), (40, 6), (75, 9) })
                    events.Add(new[] { (uint)minute + late, EvShot | side, Starter(i), NoAssist });
                long st = Alloc(0x200);
                W64(m.Gms + (side == 0 ? GmsStatsHome : GmsStatsAway), st);
                int shots = goals + 3;
                foreach (var (off, v) in new[] { (0x16F, shots), (0x170, goals + 1), (0x171, shots / 2), (0x172, shots - shots / 2),
                    (0x175, 1), (0x19D, 4), (0x1A0, 10), (0x1A2, 1) })
                    Marshal.WriteByte((IntPtr)(st + off), (byte)v);
                Marshal.WriteInt16((IntPtr)(st + 0xD8), (short)(side == 0 ? 420 : 380));
                Marshal.WriteInt16((IntPtr)(st + 0xDA), (short)(side == 0 ? 340 : 290));
                W32(st + 0x60, BitConverter.SingleToInt32Bits(0.3f + 0.8f * goals));
            }
            events.Sort((a, b) => a[0].CompareTo(b[0]));
            long buf = Alloc(16 * events.Count), head = Alloc(24);
            for (int i = 0; i < events.Count; i++)
                for (int k = 0; k < 4; k++) W32(buf + 16 * i + 4 * k, (int)events[i][k]);
            W64(head, buf);
            W64(head + 8, buf + 16 * events.Count);
            W64(head + 16, buf + 16 * events.Count);
            W64(m.Source + SrcEvents, head);
        }
    }
}
