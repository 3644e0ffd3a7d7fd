namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Constant table of the scheme from V3.5.17 on: one of several in a POU, opened at a known code
    /// offset, so that it can be placed before its loads are out of reach
    /// </summary>
    public class NewConstantTable : ConstantTable
    {
        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="nStartOffset">Code offset at which the table is opened</param>
        public NewConstantTable(int nStartOffset)
        {
            StartOffset = nStartOffset;
        }

        /// <summary>
        /// Code offset at which the table was opened; no load of it lies before
        /// </summary>
        public int StartOffset { get; }
    }
}
