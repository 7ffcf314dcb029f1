using System;
using System.Collections.Generic;

namespace FmFc;

// The player index build and the diagnostics (People.Build, FindQwords, Diagnose).
internal static partial class People
{
    const string IndexOwner = "filled by the issue \"The player index and the diagnostics (People.Build, FindQwords, Diagnose)\"";

    static List<long> FindQwords(IEnumerable<long> targets, int maxSeconds, int maxHits, out bool complete, out double seconds) =>
        throw new NotImplementedException(IndexOwner);

    public static Dictionary<int, DiagResult> Diagnose(int[] ids, int maxHits, int maxSeconds, bool force) =>
        throw new NotImplementedException(IndexOwner);

    /// <summary>Runs on its own thread, so it reports instead of throwing (an escaping exception would end the game).</summary>
    static void Build(DateTime started)
    {
        State = "不可用: " + IndexOwner;
        _indexing = false;
    }
}
