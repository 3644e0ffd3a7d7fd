namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// One 64 bit value of a constant table, and the data area it is an address in
    /// </summary>
    public class ConstantTableEntry
    {
        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="ulValue">Value</param>
        /// <param name="iArea">Data area for the relocation, -1 for none</param>
        public ConstantTableEntry(ulong ulValue, int iArea)
        {
            Value = ulValue;
            Area = iArea;
        }

        /// <summary>
        /// The value
        /// </summary>
        public ulong Value { get; }

        /// <summary>
        /// The data area, -1 for none
        /// </summary>
        public int Area { get; }
    }
}
