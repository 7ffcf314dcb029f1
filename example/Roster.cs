using System;
using System.Collections.Generic;
using System.Linq;
using GameStub;

namespace FmFcExample;

/// <summary>The two clubs of the next match: the same players go into the game's memory and its binding graph.</summary>
static class Roster
{
    public const int ManagerId = 9001;
    public static readonly DateTime GameDate = new(2026, 3, 14);

    static readonly string[] First = { "Tom", "Ben", "Sam", "Leo", "Max", "Dan", "Joe", "Ian", "Ray", "Eli", "Guy", "Kai", "Ned", "Oli", "Pat", "Rob" };
    static readonly string[] Second = { "Ashby", "Brook", "Carter", "Dale", "Ellis", "Frost", "Grant", "Hale", "Irwin", "Jones", "Kerr", "Lane", "Moss", "Nash", "Owen", "Price" };
    // GK, four defenders, three midfielders, three forwards, then the bench.
    public static readonly string[] Positions = { "GK", "DL", "DC", "DC", "DR", "DM", "MC", "MC", "AML", "ST", "AMR", "GK", "DC", "MC", "ST", "ML" };

    public static readonly ClubSpec Home = Club("Home Club", "Home", 101, 1000, 0);
    public static readonly ClubSpec Away = Club("Away Club", "Away", 202, 2000, 5);
    // The other clubs of the match day; the two River City clubs share one name under different ids.
    static readonly ClubSpec RiverCity = Club("River City", "River", 303, 3000, 3), RiverCityB = Club("River City", "River B", 304, 4000, 7);
    static readonly ClubSpec NorthEnd = Club("North End", "North", 405, 5000, 9), Harbour = Club("Harbour Town", "Harbour", 506, 6000, 11);

    static ClubSpec Club(string name, string shortName, uint teamId, int firstId, int shift) =>
        new(name, shortName, teamId, Enumerable.Range(0, 16).Select(i => new PlayerSpec(
            firstId + i + 1, First[(i + shift) % 16], Second[(i + 2 * shift) % 16], i == 9 ? "Nino" : "",
            new DateTime(1994 + i % 9, 1 + i % 12, 1 + (i * 3) % 28), AlsoNonPlayer: i == 15)).ToList());

    /// <summary>Each player's ability and position ratings in the game's memory: his own position best, a keeper
    /// only in goal.</summary>
    public static void Cards(GameMemory memory)
    {
        foreach (var club in Clubs)
            for (int i = 0; i < club.Players.Count; i++)
            {
                string own = Positions[i];
                memory.Card(club.Players[i].Id, 90 + (i * 37 + (int)club.TeamId) % 70,
                    GameMemory.Positions.Select(p => p == own ? 18 : p == "GK" || own == "GK" ? 1 : 9).ToArray());
            }
    }

    public static string NameOf(PlayerSpec p) => p.CommonName.Length > 0 ? p.CommonName : p.FirstName + " " + p.SecondName;

    public static IEnumerable<ClubSpec> Clubs => new[] { Home, Away, RiverCity, RiverCityB, NorthEnd, Harbour };

    /// <summary>The fixtures of the match day that `play` plays: the next match first.</summary>
    public static readonly (ClubSpec Home, ClubSpec Away)[] Fixtures = { (Home, Away), (RiverCity, NorthEnd), (Harbour, RiverCityB) };
}
