/*
 * Plain data holders: a diagnostic run result with its hits, an inbound goal record whose IDs
 * default to sentinel values, and a parsed goal record.
 */
using System;
using System.Collections.Generic;

namespace FmFc;

// ================================================================= diag
internal sealed class DiagResult
{
    public int Id;
    /// <summary>
    /// Stamped with local time when the instance is constructed, not when its fields are filled.
    /// </summary>
    public string At = DateTime.Now.ToString("MM-dd HH:mm:ss");
    public double Seconds;
    public double ScannedMb;
    public bool TimedOut;
    public string Verdict = "";
    public List<DiagHit> Hits = new();
}

/** Inbound goal-detail record. */
internal sealed class GoalIn
{
    public const uint Unknown = 0xFFFFFFFE;
    public const uint None    = 0xFFFFFFFF;
    public int Minute;
    public bool Og;
    /// <summary>
    /// Defaults to the Unknown sentinel, while Assist defaults to None.
    /// </summary>
    public uint Scorer = Unknown;
    public uint Assist = None;
    public string Pos;
}

/** Parsed goal. */
internal sealed class PGoal
{
    public int Minute;
    public bool Mine, Away;
    public uint Scorer;
    public uint Assist;
    public bool Og;
    public string Source = "";
}
