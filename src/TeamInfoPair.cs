/*
 * Holds both teams' info tables as string maps, the opponent node's raw fields, a reason string
 * and a log.
 */
using System.Collections.Generic;

namespace FmFc
{
    /// <summary>我方 / 对方两队的信息表，外加对方节点的原始字段和过程日志。</summary>
    internal sealed class TeamInfoPair
    {
        public string Why;
        public Dictionary<string, string> Mine = new();
        public Dictionary<string, string> Opp = new();
        public Dictionary<string, string> OppNode = new();
        public string Log = "";
    }
}
