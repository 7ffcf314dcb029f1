// The game's memory stand-in, its people part: a player id the game holds twice.
namespace GameStub
{
    public sealed unsafe partial class GameMemory
    {
        /// <summary>Lays out one more object defining this player, its contract at the given team (the
        /// game keeps such copies, e.g. of a player who changed clubs).</summary>
        public PlayerObject Duplicate(PlayerSpec p, TeamObject team) => Person(p, team);
    }
}
