/*
 * Holds one hit from the team-index diagnostics and formats it as one readable line. Line() prints
 * addresses in hex and shows "?" for an empty object class and a fallback text for an empty
 * contract team.
 */
namespace FmFc
{
    // 球队索引诊断的一条命中。
    internal sealed class DiagHit
    {
        public long Addr;
        public long Person;
        public long SubOffset;
        public long ObjStart;
        public string RegionType = "";
        public string Protect = "";
        public string Class = "";       // 头部类名
        public string ObjClass = "";
        public string Name = "";
        public string ContractTeam = "";
        /// <summary>
        /// When true, Line() appends WhyNotIndexed after a separator. When false, the reason is
        /// never shown, even if it was filled in.
        /// </summary>
        public bool KnownKind;    // 这个类 Build 本来会收
        public string WhyNotIndexed = ""; // 收不到为什么（给人看）

        // 一行可读
        public string Line() =>
            $"0x{Person:X} 类 {Class}（子对象偏移 0x{SubOffset:X}，对象头 0x{ObjStart:X}，对象类 {(ObjClass.Length > 0 ? ObjClass : "?")}）名字「{Name}」合同球队 {(ContractTeam.Length > 0 ? ContractTeam : "读不到")}；区域 {RegionType}/{Protect}"
            + (KnownKind ? "；这个类 Build 本来会收：" + WhyNotIndexed : "");
    }
}
