using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace FmFc.Tests;

/// <summary>TeamStatsWriter on memory laid out here, read and written through the kernel32 stand-in.</summary>
public class TeamStatsWriterTests
{
    [Fact]
    public void Writes_both_sides_keeping_goals_within_on_target_within_shots_and_redistributing_possession()
    {
        long gms = Marshal.AllocHGlobal(0x80), home = Marshal.AllocHGlobal(0x200), away = Marshal.AllocHGlobal(0x200);
        try
        {
            foreach (var p in new[] { home, away }) Marshal.Copy(new byte[0x200], 0, (IntPtr)p, 0x200);
            Marshal.WriteInt64((IntPtr)gms, 0x70, home);
            Marshal.WriteInt64((IntPtr)gms, 0x78, away);
            // Old blocked 5 on the away side; the shot split 2/6 there; completed passes 250/250 (DA) of 400/250 (D8).
            Marshal.WriteByte((IntPtr)away, 0x175, 5);
            Marshal.WriteByte((IntPtr)away, 0x171, 2);
            Marshal.WriteByte((IntPtr)away, 0x172, 6);
            Marshal.WriteInt16((IntPtr)home, 0xDA, 250); Marshal.WriteInt16((IntPtr)home, 0xD8, 400);
            Marshal.WriteInt16((IntPtr)away, 0xDA, 250); Marshal.WriteInt16((IntPtr)away, 0xD8, 250);

            var notes = new List<string>();
            var mine = new TeamStatsIn { Shots = 12, Sot = 2, Corners = 300, Possession = 40 };
            var opp = new TeamStatsIn { Xg = 1.5 };
            // Mine is away with 4 goals: on-target rises to 4.
            int items = TeamStatsWriter.Apply(gms, false, 4, 1, mine, opp, notes);

            Assert.Equal(12, Marshal.ReadByte((IntPtr)away, 0x16F));
            Assert.Equal(4, Marshal.ReadByte((IntPtr)away, 0x170));
            Assert.Equal(5, Marshal.ReadByte((IntPtr)away, 0x175));
            Assert.Equal(3, Marshal.ReadByte((IntPtr)away, 0x171));
            Assert.Equal(9, Marshal.ReadByte((IntPtr)away, 0x172));
            Assert.Equal(255, Marshal.ReadByte((IntPtr)away, 0x19D));
            Assert.Equal(1.5f, BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32((IntPtr)home, 0x60))));
            // Possession 40 (mine, away) against 60: the 500 completed passes split 300/200, and the
            // pass totals scale with them but never fall below the completed ones.
            Assert.Equal(300, Marshal.ReadInt16((IntPtr)home, 0xDA));
            Assert.Equal(480, Marshal.ReadInt16((IntPtr)home, 0xD8));
            Assert.Equal(200, Marshal.ReadInt16((IntPtr)away, 0xDA));
            Assert.Equal(200, Marshal.ReadInt16((IntPtr)away, 0xD8));
            Assert.Contains(notes, n => n.StartsWith("我方射正 2 小于进球 4"));
            Assert.Equal(5, items);
        }
        finally
        {
            Marshal.FreeHGlobal((IntPtr)gms); Marshal.FreeHGlobal((IntPtr)home); Marshal.FreeHGlobal((IntPtr)away);
        }
    }

    [Fact]
    public void Unreadable_stats_objects_are_not_written()
    {
        long gms = Marshal.AllocHGlobal(0x80);
        try
        {
            // The second pointer is below the mapped range: nothing is written, and nothing crashes.
            Marshal.WriteInt64((IntPtr)gms, 0x70, gms);
            Marshal.WriteInt64((IntPtr)gms, 0x78, 0x10008);
            var notes = new List<string>();
            Assert.Equal(0, TeamStatsWriter.Apply(gms, true, 1, 0, new TeamStatsIn { Shots = 3 }, null!, notes));
            Assert.Equal(new[] { "队统计对象读不到，没写" }, notes);
        }
        finally { Marshal.FreeHGlobal((IntPtr)gms); }
    }
}
