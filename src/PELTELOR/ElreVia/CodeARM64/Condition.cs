namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// ARM64 condition codes, as encoded in B.cond, CSEL and CSINC
    /// </summary>
    public enum Condition
    {
        EQ = 0,
        NE = 1,
        HS = 2,
        LO = 3,
        MI = 4,
        PL = 5,
        VS = 6,
        VC = 7,
        HI = 8,
        LS = 9,
        GE = 10,
        LT = 11,
        GT = 12,
        LE = 13,
        AL = 14,
        NV = 15,
        /// <summary>
        /// No condition; not a valid code
        /// </summary>
        None = -1
    }
}
