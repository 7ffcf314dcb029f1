// Stand-in for the game's native memory, continued: each player's ability and position ratings on his
// person sub-object, where the plug-in's export reads them.
using System;

namespace GameStub
{
    public sealed unsafe partial class GameMemory
    {
        // person: +0xB0 current ability (int16, 1–200); +0xB8 one rating byte (1–20) per position, in the
        // order of Positions.
        public const int PAbility = 0xB0, PRatings = 0xB8;
        public static readonly string[] Positions =
            { "GK", "SW", "DL", "DC", "DR", "DM", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST", "WBL", "WBR" };

        /// <summary>Writes a player's ability and his rating at each position (Positions order).</summary>
        public void Card(int playerId, int ability, params int[] ratings)
        {
            if (ratings.Length != Positions.Length) throw new ArgumentException("one rating per position");
            long person = Player(playerId).Person;
            *(short*)(person + PAbility) = (short)ability;
            for (int i = 0; i < ratings.Length; i++) *(byte*)(person + PRatings + i) = (byte)ratings[i];
        }
    }
}
