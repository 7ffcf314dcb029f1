namespace FmFc;

/// <summary>How far a player's identity was confirmed: by the game's binding layer and memory alike,
/// by memory alone, contradicted, matching several people, or not found.</summary>
internal enum IdentityVerdict { Verified, MemoryOnly, Mismatch, Ambiguous, NotFound }
