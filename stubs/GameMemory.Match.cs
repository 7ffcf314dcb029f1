// Stand-in for the game's native memory, continued: the team objects' fields and the objects of
// one match (the fixture result's source and the match stats object with both squads), as the
// plug-in's hooks see them when the game processes a match.
using System.Linq;

namespace GameStub
{
    /// <summary>The objects of one match: the fixture result's source and the match stats object (gms).</summary>
    public sealed record MatchObjects(TeamObject Home, TeamObject Away, long Source, long Gms);

    public sealed unsafe partial class GameMemory
    {
        // team: +8 team id, +16 / +24 full / short name (a cell that points at the length-prefixed text).
        public const int TId = 0x08, TFull = 0x10, TShort = 0x18;
        // source: +8 / +16 the home / away team. gms: +24 the source, +0x80 / +0x98 the home / away squad,
        // a vector (begin, end, capacity) of 8-byte entries: player id, slot (1–11 starters, 0 the bench).
        public const int SrcHome = 8, SrcAway = 16, GmsSource = 24, GmsSquadHome = 0x80, GmsSquadAway = 0x98;

        TeamObject Team(ClubSpec club)
        {
            var team = new TeamObject(club, Alloc(0x200));
            W32(team.Address + TId, (int)club.TeamId);
            W64(team.Address + TFull, Str(club.Name));
            W64(team.Address + TShort, Str(club.ShortName));
            return team;
        }

        public TeamObject Team(uint teamId) => Teams.First(t => t.Club.TeamId == teamId);

        /// <summary>Lays out a match between two clubs: the first eleven of each start, the rest are on the bench.</summary>
        public MatchObjects Fixture(TeamObject home, TeamObject away)
        {
            long src = Alloc(128), gms = Alloc(0x200);
            W64(src + SrcHome, home.Address);
            W64(src + SrcAway, away.Address);
            W64(gms + GmsSource, src);
            Squad(gms + GmsSquadHome, home.Club);
            Squad(gms + GmsSquadAway, away.Club);
            var match = new MatchObjects(home, away, src, gms);
            Result(match, (int)(home.Club.TeamId % 4), (int)(away.Club.TeamId % 3));
            return match;
        }

        // The game keeps a squad in no particular order: here the bench comes before the starters.
        void Squad(long vec, ClubSpec club)
        {
            var rows = club.Players.Select((p, i) => (p.Id, Slot: i < 11 ? i + 1 : 0)).Reverse().ToList();
            long begin = Alloc(8 * rows.Count);
            for (int i = 0; i < rows.Count; i++) { W32(begin + 8 * i, rows[i].Id); W32(begin + 8 * i + 4, rows[i].Slot); }
            W64(vec, begin);
            W64(vec + 8, begin + 8 * rows.Count);
            W64(vec + 16, begin + 8 * rows.Count);
        }
    }
}
