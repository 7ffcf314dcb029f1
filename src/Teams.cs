using System;
using System.Collections.Generic;

namespace FmFc;

/// <summary>Clubs seen in the matches the game runs, and which of them is mine.</summary>
internal static class Teams
{
    const string Owner = "filled by the issue \"Clubs seen in matches, my club, squads seen (Teams, Rosters, SaveWatch)\"";

    internal sealed class Info
    {
        public string Full = "";
        public string Short = "";
        public uint Id;
    }

    public static void Note(long team) => throw new NotImplementedException(Owner);
    public static Info? NameOf(long team) => throw new NotImplementedException(Owner);
    public static Info? Read(long team) => throw new NotImplementedException(Owner);
    public static bool IsLive(long team) => throw new NotImplementedException(Owner);
    public static string MineShort() => throw new NotImplementedException(Owner);
    public static int NameScore(string a, string b) => throw new NotImplementedException(Owner);
    public static List<(string, string, uint, bool, bool)> List() => throw new NotImplementedException(Owner);
    public static void Revalidate() => throw new NotImplementedException(Owner);
    public static void SetClub(string club, uint id) => throw new NotImplementedException(Owner);
    public static List<long> PointersOf(string club, uint id) => throw new NotImplementedException(Owner);
    public static List<long> PointersByName(string club) => throw new NotImplementedException(Owner);
    public static HashSet<long> MineSet { get; } = new();
    public static int MineCount { get; private set; }
    public static int SeenCount { get; private set; }
    public static bool Ambiguous() => throw new NotImplementedException(Owner);
}

/// <summary>The squads seen in matches the game ran.</summary>
internal static class Rosters
{
    const string Owner = "filled by the issue \"Clubs seen in matches, my club, squads seen (Teams, Rosters, SaveWatch)\"";

    internal sealed class Roster
    {
        public List<uint> Ids = new();
        public int Starters;
        public DateTime At;
    }

    public static void Record(long home, long away, long gms) => throw new NotImplementedException(Owner);
    public static Roster? Latest(HashSet<long> mineTeams) => throw new NotImplementedException(Owner);
    public static int Stamp { get; private set; }
}

/// <summary>Notices when the game loads another save.</summary>
internal static class SaveWatch
{
    const string Owner = "filled by the issue \"Clubs seen in matches, my club, squads seen (Teams, Rosters, SaveWatch)\"";

    public static void Check(string why) => throw new NotImplementedException(Owner);
    public static int Changes { get; private set; }
    public static string? LastChange { get; private set; }
}
